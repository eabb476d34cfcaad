/*
 * Keeps the window's pet state, catalog and egg countdown current by polling the battle pets
 * service, and submits player actions through Send. The busy and polling flags keep a poll from
 * starting while another poll or a submission is running. Both paths discard results if Current
 * turns false during an await.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed partial class BattlePetsWindow : PowerWindow
    {
        private async void RecoverPoll()
        {
            await Poll();
        }

        private async void RefreshNow()
        {
            await Poll();
        }

        private async void RefreshIfVisible()
        {
            if (Visible) await Poll();
        }

        // サーバーの状態を取り込み、孵化表示を進めて、変化があれば描き直す
        private async Task Poll()
        {
            // A hidden, minimized or disposed window makes no request.
            if (busy || polling || IsDisposed || !Visible || WindowState == FormWindowState.Minimized) return;
            if (!Current)
            {
                Close();
                return;
            }
            polling = true;
            try
            {
                try
                {
                    BattleState next = await client.BattlePets<BattleState>("", null);
                    // The catalog is fetched once, then reused from the cached field on later
                    // polls.
                    BattleCatalog loaded = catalog ?? await client.BattlePets<BattleCatalog>("/catalog", null);
                    // Current can change while awaiting, so it is rechecked before stale results
                    // overwrite state.
                    if (!Current) return;
                    state = next;
                    catalog = loaded;
                    // Only the first egg with a nonzero start time drives the countdown and
                    // progress bar.
                    BattleEgg egg = state.eggs.FirstOrDefault(e => e.startedAt > 0L);
                    if (egg != null)
                    {
                        // Example: readyAt 90000 and serverNow 30000 give 60000 ms, shown as
                        // 00:01:00; Math.Max shows an overdue egg as 00:00:00.
                        foreach (Control countdown in content.Controls.Find("eggCountdown", true))
                            countdown.Text = BattlePetArt.Quality(egg.quality) + " · 孵化剩余 " + TimeSpan.FromMilliseconds(Math.Max(0L, egg.readyAt - state.serverNow)).ToString("hh\\:mm\\:ss");
                    }
                    if (egg != null)
                    {
                        foreach (BattleProgress progress in content.Controls.Find("incubationProgress", true).OfType<BattleProgress>())
                            UpdateIncubation(progress, egg, state.serverNow, catalog.phaseCount);
                    }
                    string key = StateKey(next);
                    // Rendering and the changed event happen only when the state key differs, and
                    // rendering waits while playback runs.
                    if (key != stateKey)
                    {
                        stateKey = key;
                        if (playback == null) Render();
                        changed?.Invoke(this, EventArgs.Empty);
                    }
                    if (notice.Text == "正在读取…") notice.Text = "";
                    // A pending battle opens only on the combat view, with no adventure or
                    // favorites page and no playback.
                    if (combat && !adventurePage && !favoritesPage && playback == null && !string.IsNullOrEmpty(state.pendingBattle)) OpenResult(state.pendingBattle);
                    if (queuedResult != null)
                    {
                        string result = queuedResult;
                        // Clearing the field before opening means a queued result is shown once.
                        queuedResult = null;
                        OpenResult(result);
                    }
                }
                catch (Exception error)
                {
                    if (Current) notice.Text = BattlePetArt.Error(error);
                }
            }
            finally
            {
                polling = false;
            }
        }

        private async Task<bool> Send(string action, Dictionary<string, object> body)
        {
            // Returning false tells the caller nothing was submitted.
            if (busy || !Current) return false;
            busy = true;
            notice.Text = "正在提交，请稍候…";
            content.Enabled = false;
            try
            {
                BattleState next = await client.BattlePets<BattleState>("/" + action, body);
                if (!Current) return false;
                state = next;
                // Saving the key here stops the next poll from re-rendering this same state.
                stateKey = StateKey(next);
                if (action == "claim" || action == "start") content.AutoScrollPosition = Point.Empty;
                notice.Text = next.outcome != null && next.outcome.ContainsKey("message") ? Convert.ToString(next.outcome["message"]) : "已完成";
                if (playback == null) Render();
                changed?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception error)
            {
                if (Current) notice.Text = BattlePetArt.Error(error);
                return false;
            }
            finally
            {
                busy = false;
                // Content stays disabled while an adventure transition is in progress.
                if (!IsDisposed) content.Enabled = !adventureTransition;
            }
        }
    }
}
