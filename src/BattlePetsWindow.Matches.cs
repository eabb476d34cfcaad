/*
 * Runs the battle window's player actions: using items from a dialog, skill popups, friend and
 * formation invites, queueing, starter choice and opening replays. Most actions post through Send.
 * A replay is fetched, acknowledged and then handed to LoadPlayback. The fields
 * playbackGeneration, fetchingResult and loadingPlayback are shared across these awaits. After
 * each await the code checks Current and compares a captured generation, so late results are
 * dropped once the user has moved on or a newer playback has started.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop {
    internal sealed partial class BattlePetsWindow : PowerWindow {
        /// <summary>
        /// Holds the context of one item row in an item dialog. Use has an event-handler signature,
        /// so it can be attached to the row's button.
        /// </summary>
        private sealed class ItemUse {
            public BattlePetsWindow owner;
            public string type;
            public string id;
            public string target;
            public KeyValuePair<string, int> pair;
            public Control items;
            public PowerWindow dialog;
            public string itemId;
            public string name;
            public bool acceleratorConfirmed;
            public Control itemRow;
            public Control use;

            public async void Use(object sender, EventArgs args) {
                // Skill books ask before sending; choosing Cancel stops here.
                if (type == "books" && MessageBox.Show(dialog, "学习技能可能随机覆盖已有技能，确定使用？", "学习技能",
                        MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                // The hatch accelerator takes two clicks when it would skip cultivation. The first
                // click only shows a warning.
                if (type == "egg" && itemId == "hatch_accelerator" && !acceleratorConfirmed) {
                    var egg = owner.state.eggs.FirstOrDefault(e => e.id == id);
                    if (egg != null) {
                        // Projects the egg's phase with 60·60·1000 added to serverNow. For
                        // example, with start 0, readyAt 10,000,000, serverNow 5,000,000 and
                        // phaseCount 4, the result is floor(8,600,000 / 10,000,000 × 4) = 3.
                        // Math.Max keeps the divisor at least 1 when readyAt equals start.
                        long start = egg.timelineStartedAt > 0 ? egg.timelineStartedAt : egg.startedAt;
                        int phase = (int)Math.Floor((double)(owner.state.serverNow + 60L * 60L * 1000L - start) /
                                                    Math.Max(1L, egg.readyAt - start) * owner.catalog.phaseCount);
                        // Only worth asking while this phase still has cultivation left to lose.
                        if (phase > egg.phase && egg.preview != null && egg.preview.actions.Any(a => a.remaining > 0)) {
                            // The flag makes the next click skip this check. The row's first label
                            // and the button text are rewritten into a confirmation prompt, and
                            // nothing is sent yet.
                            acceleratorConfirmed = true;
                            itemRow.Controls.OfType<Label>().First().Text =
                                name + " ×" + pair.Value + "\r\n加速将进入下一阶段或完成孵化，当前阶段剩余的培养次数将无法使用。";
                            use.Text = "确认加速";
                            return;
                        }
                    }
                }
                var body = owner.With(type == "egg" ? "eggId" : "petId", id);
                // Maps the row type to an endpoint: egg becomes item, food becomes feed, and
                // anything else becomes learn.
                string action = type == "egg" ? "item" : type == "food" ? "feed" : "learn";
                if (type == "books") {
                    // Book ids carry the skill at index 1 and the tier at index 2. int.Parse
                    // throws on a non-numeric tier.
                    var parts = itemId.Split(':');
                    body["skillId"] = parts[1];
                    body["tier"] = int.Parse(parts[2]);
                }
                else {
                    body["itemId"] = itemId;
                }
                if (type == "egg") body["target"] = target;
                // Disables the item list while the request is in flight, so repeated clicks cannot
                // send it twice.
                items.Enabled = false;
                var done = await owner.Send(action, body);
                // The dialog may have been closed during the await, so it is not touched
                // afterwards.
                if (dialog.IsDisposed) return;
                if (done) dialog.Close();
                else items.Enabled = true;
            }
        }

        private void ShowPopup(BattleSkill skill, BattleSkill entry) {
            // The using block disposes the modal popup after ShowDialog returns. A tier-2 entry
            // gets a prefix on the title.
            using (var popup = new PowerWindow {Text = (entry.tier == 2 ? "高级 · " : "") + skill.name,
                ClientSize = new Size(380, 240), StartPosition = FormStartPosition.CenterParent}) {
                popup.Controls.Add(new Label {Text = skill.description, Bounds = new Rectangle(20, 58, 340, 160),
                    ForeColor = PowerTheme.Ink});
                popup.ShowDialog(this);
            }
        }

        private async Task InviteFriend(MailFriend friend) {
            await Send("invite", With("conversationId", friend.conversationId));
        }

        private async Task InviteFormation(MailFriend friend) {
            // Choose returns null when nothing is picked. Current is rechecked because the window
            // may no longer be current after the modal dialog closes.
            var ids = BattleFormationDialog.Choose(this, state.pets, state.kofLineup);
            if (ids == null || !Current) return;
            var body = With("conversationId", friend.conversationId);
            body["mode"] = "kof";
            body["petIds"] = ids;
            await Send("invite", body);
        }

        private async void Match() {
            // Toggles queueing: with no queue it sends match, otherwise cancel, then polls to
            // refresh.
            await Send(state.queue == null ? "match" : "cancel", BattlePetArt.Body());
            await Poll();
        }

        private async void Cancel() {
            await Send("cancel", BattlePetArt.Body());
        }

        private async Task ChooseStarter(BattlePet p) {
            // Clears the selected skill before choosing a starter.
            skillId = "";
            await Send("select", With("petId", p.id));
        }

        /// <summary>
        /// Opens a PvP replay (lobby records, a pending battle, the chat's 查看战斗, tests): fetches
        /// it, acknowledges it so a pending battle is not opened again, and plays it.
        /// </summary>
        internal async void OpenResult(string id) {
            // Because && binds tighter than ||, replaying the playback already shown is ignored,
            // as is any request made while a load or fetch is running.
            if (loadingPlayback || fetchingResult != null || playback != null && playback.ResultId == id) return;
            int version = playbackGeneration;
            fetchingResult = id;
            try {
                notice.Text = "正在读取战报…";
                BattleResult loaded = await client.BattlePets<BattleResult>("/battles/" + Uri.EscapeDataString(id), null);
                if (!Current || version != playbackGeneration) return;
                // Acknowledging returns fresh state, which replaces the current state and its key
                // before playback starts.
                BattleState acked = await client.BattlePets<BattleState>("/ack", With("battleId", id));
                if (!Current || version != playbackGeneration) return;
                state = acked;
                stateKey = StateKey(acked);
                favoritesPage = false;
                fetchingResult = null;
                LoadPlayback(loaded);
            } catch (Exception ex) {
                if (Current && version == playbackGeneration)
                    notice.Text = ex is MailApiException api && (api.Status == 404 || api.Status == 410)
                        ? "战报仅保留最近 5 场，旧战报请到本地收藏查看。"
                        : BattlePetArt.Error(ex);
            } finally {
                // Clears the marker only if no newer playback has taken over; on success it was
                // already cleared.
                if (version == playbackGeneration) fetchingResult = null;
            }
        }

        /// <summary>
        /// Plays a replay. Art decoded already (a local favourite, read from disk on the click) is
        /// used as it is, so the playback is shown before this returns; otherwise the art is
        /// decoded off the UI thread first.
        /// </summary>
        private async void LoadPlayback(BattleResult result, BattleArtBundle ready = null) {
            // A second load while one is running is dropped, and art handed in is disposed because
            // nothing will own it.
            if (loadingPlayback) { if (ready != null) ready.Dispose(); return; }
            // Bumping the generation invalidates any fetch or decode still in flight. unchecked
            // lets the counter wrap instead of throwing.
            int version = unchecked(++playbackGeneration);
            loadingPlayback = true;
            notice.Text = "正在准备战斗…";
            BattleArtBundle art = ready;
            try {
                // The predicate lets the loader tell whether the result is still wanted. A null
                // result means it was abandoned.
                if (art == null) art = await BattleArtBundle.LoadAsync(result, () => Current && version == playbackGeneration);
                if (art == null) return;
                loadingPlayback = false;
                if (playback != null) {
                    playback.Dispose();
                    playback = null;
                }
                Clear();
                playback = CreatePlayback(result, false, art);
                // Ownership of the art passes to the playback here, so the catch below will not
                // dispose it.
                art = null;
                notice.Text = "";
                content.Controls.Add(playback);
                playback.SetSaved(favorites.Contains(result.id));
                // Save failures are caught and shown as a notice rather than breaking playback.
                playback.Favorite += () => {
                    try {
                        favorites.Save(result);
                        playback.SetSaved(true);
                        notice.Text = "已收藏完整战报到本地。";
                    }
                    catch {
                        notice.Text = "收藏失败，请检查本地存储空间和目录权限。";
                    }
                };
                playback.Return += ReturnFromPlayback;
            }
            catch {
                // Disposes art that never reached a playback.
                if (art != null) art.Dispose();
                if (Current && version == playbackGeneration) {
                    loadingPlayback = false;
                    notice.Text = "战斗资源加载失败，请重试。";
                }
            }
        }
    }
}
