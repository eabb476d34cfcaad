/*
 * Drives the adventure mode's actions: growing a pet in a modal window, fighting a floor,
 * abandoning the run, and replaying a battle result. The adventure countdown is stopped before
 * each action and re-armed afterwards. The flags adventureGrowing, adventureTransition,
 * adventureOpening and adventureCompleting make each method return early if called again while it
 * is still running. A fight that Send accepts opens its result as playback. When playback ends,
 * the battle is acknowledged through adventure-review before the normal view is rendered again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PowerDesktop {
    internal sealed partial class BattlePetsWindow : PowerWindow {
        private async System.Threading.Tasks.Task AdventureGrowth() {
            StopAdventureCountdown();
            adventureGrowing = true;
            try {
                // A second BattlePetsWindow is shown modally on the pets tab for the selected pet,
                // and Poll runs once that window closes.
                using (BattlePetsWindow view = new BattlePetsWindow(session, false)) { view.tab = "pets"; view.petId = state.selected; view.ShowDialog(this); }
                await Poll();
            } finally {
                adventureGrowing = false;
                // The countdown is re-armed only while this window is still Current.
                if (Current) ArmAdventureCountdown();
            }
        }
        private async System.Threading.Tasks.Task AdventureFight() {
            if (busy || adventureTransition || !Current) return;
            StopAdventureCountdown();
            AdventureRun run = state.adventure.run;
            // A fight is only sent when the run is in the ready phase, so a missing run or any
            // other phase does nothing.
            if (run == null || run.phase != "ready") return;
            adventureTransition = true;
            navigation.Enabled = content.Enabled = false;
            try {
                Dictionary<string,object> body = AdventureBody(); body["floor"] = run.floor;
                // The battle id is read from state again rather than from the local run, so it
                // reflects whatever state holds once Send returns.
                if (await Send("adventure-fight", body)) await OpenAdventureResult(state.adventure.run.battleId, true);
                else await Poll();
            } finally {
                adventureTransition = false;
                if (Current) { navigation.Enabled = content.Enabled = true; if (playback == null) Render(); }
            }
        }
        private async void AdventureAbandon() {
            StopAdventureCountdown();
            // Cancelling re-arms the countdown, but confirming leaves it stopped.
            if (MessageBox.Show(this, "结束本轮后，需要从第 1 层重新出发。已获得的奖励会保留。", "结束探险", MessageBoxButtons.OKCancel) == DialogResult.OK) await Send("adventure-abandon", AdventureBody());
            else ArmAdventureCountdown();
        }
        private async System.Threading.Tasks.Task OpenAdventureResult(string id, bool live) {
            if (adventureOpening || !Current) return;
            adventureOpening = true;
            StopAdventureCountdown();
            Action onComplete = null;
            try {
                try {
                    BattleResult result = await client.BattlePets<BattleResult>("/adventure-battles/" + Uri.EscapeDataString(id), null);
                    // Current is checked again after the await because the window may have stopped
                    // being current during the request.
                    if (!Current) return;
                    BattlePlayback next = CreatePlayback(result, live, null);
                    content.SuspendLayout();
                    try {
                        ClosePlayback(); Clear(); playback = next; content.Controls.Add(playback);
                    } finally { content.ResumeLayout(); }
                    playback.SetSaved(favorites.Contains(id));
                    playback.Favorite += delegate {
                        try { favorites.Save(result); playback.SetSaved(true); notice.Text = "已收藏到本地。"; }
                        catch { notice.Text = "本地收藏失败。"; }
                    };
                    // The handler is created once and kept in onComplete. Live battles finish
                    // through review, while saved replays just return to the normal view.
                    playback.Return += onComplete ?? (onComplete = async delegate { if (live) await FinishAdventurePlayback(id); else { ClosePlayback(); Render(); } });
                    // BeginInvoke runs the follow-up on the UI thread. A nonzero winner is handled
                    // as a defeat.
                    if (live) playback.Completed += delegate { if (Current) BeginInvoke(new Action(async delegate {
                        if (result.winner != 0) await AcknowledgeAdventureDefeat(id);
                        else await FinishAdventurePlayback(id);
                    })); };
                    notice.Text = "探险 · 第 " + result.adventure.floor + " 层"; content.AutoScrollPosition = Point.Empty;
                } catch (Exception error) { if (Current) notice.Text = BattlePetArt.Error(error); }
            } finally { adventureOpening = false; }
        }
        private async System.Threading.Tasks.Task AcknowledgeAdventureDefeat(string id) {
            if (!Current || busy) return;
            AdventureRun run = state.adventure.run;
            // An id that does not match the current lost run in its battle phase is ignored, which
            // makes stale or repeated calls harmless.
            if (run == null || run.battleId != id || run.status != "lost" || run.phase != "battle") return;
            Dictionary<string,object> body = AdventureBody(); body["battleId"] = id;
            if (await Send("adventure-review", body)) notice.Text = "挑战失败 · 第 " + run.floor + " 层，可重播或收藏本场。";
        }
        private async System.Threading.Tasks.Task FinishAdventurePlayback(string id) {
            if (adventureCompleting || !Current) return;
            adventureCompleting = true;
            try {
                AdventureRun run = state.adventure.run;
                if (run == null || run.battleId != id) { ClosePlayback(); Render(); return; }
                // A lost run is always reviewed. A won run is reviewed only when
                // ShowAdventureReward returns true.
                if ((run.status == "lost" || ShowAdventureReward(run)) && Current) {
                    Dictionary<string,object> body = AdventureBody(); body["battleId"] = id;
                    // If the review fails, the playback stays open and the countdown is not
                    // re-armed.
                    if (await Send("adventure-review", body)) { ClosePlayback(); Render(); ArmAdventureCountdown(); }
                }
            } finally { adventureCompleting = false; }
        }
    }
}
