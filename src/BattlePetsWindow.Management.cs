/*
 * Builds the pet window's modal dialogs and attribute panels, and wires the window itself. Each
 * dialog is created per call, shown modally over this window and disposed on return. Server
 * changes go through Send or the helper classes ResetAccept and AllocationCard. allocationKey and
 * allocationDraft keep a pet's unsaved point draft across rebuilds until the pet or its allocation
 * revision changes. Current is checked before late callbacks act, so work stops once the window is
 * disposed or the session has moved to another client or generation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed partial class BattlePetsWindow : PowerWindow
    {
        /// <summary>
        /// Shows the result of an adventure run. It returns true only if the window is still
        /// current and the countdown did not abort. A win with no pending wild encounter confirms
        /// itself after five seconds; a loss or an encounter waits for the user.
        /// </summary>
        private bool ShowAdventureReward(AdventureRun run)
        {
            StopAdventureCountdown();
            // Any status other than "lost" counts as a win, including unknown statuses.
            var win = run.status != "lost";
            // Disposed when the method returns, after ShowDialog. The shared dialog type carries
            // the name adventureRewardDialog and the centred start position.
            using var dialog = new SharedAdventureRewardDialog
            {
                Text = win ? "恭喜获得" : "本轮探险结束", ClientSize = new Size(510, 470)
            };
            var title = new Label
            {
                Text = win ? "恭喜获得" : "本轮探险结束", Bounds = new Rectangle(18, 64, 474, 43),
                Font = new Font(Font.FontFamily, 23, FontStyle.Bold), ForeColor = Color.FromArgb(167, 99, 49),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Every fifth floor gets the boss suffix: floor 10 shows it, floor 7 does not. A win
            // adds the success text; a loss shows how many floors were cleared.
            var progress = new Label
            {
                Bounds = new Rectangle(20, 113, 470, 30), TextAlign = ContentAlignment.MiddleCenter,
                Text = $"第 {run.floor} 层{(run.floor % 5 == 0 ? " · 首领" : "")}" + (win ? " · 挑战成功！" : $" · 已通过 {run.cleared} 层")
            };
            var flow = new BattleFlow { Bounds = new Rectangle(22, 157, 466, 175), AutoScroll = true };
            var reward = run.lastReward;
            if (win && reward != null)
            {
                // Experience comes first as a tile with the id "experience", followed by the item
                // rewards.
                var rewards = new List<AdventureItem>
                {
                    new AdventureItem { id = "experience", name = reward.petName + " · 经验", quantity = reward.xp }
                };
                rewards.AddRange(reward.items);
                // Each tile takes 140 px plus 4 px margin on each side, so 148 px. One tile gets
                // (466-148)/2 = 159 px left padding and two tiles get (466-296)/2 = 85. Three or
                // more start at the left edge and the flow scrolls.
                if (rewards.Count < 3) flow.Padding = new Padding((466 - rewards.Count * 148) / 2, 0, 0, 0);
                foreach (var item in rewards)
                    flow.Controls.Add(new BattleItemTile(item.id, item.name, item.quantity, true, false)
                    {
                        Size = new Size(140, 152), Margin = new Padding(4)
                    });
            }
            // A loss shows the retry hint. A win shows the level change and free points only when
            // levelAfter exceeds levelBefore; otherwise the text is empty.
            var detail = new Label
            {
                Bounds = new Rectangle(20, 344, 470, 55), TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = PowerTheme.Accent, Text = !win ? "整备后再来挑战吧。" :
                    reward != null && reward.levelAfter > reward.levelBefore
                        ? $"升级！Lv.{reward.levelBefore} → {reward.levelAfter}\r\n获得 {reward.freePoints} 点可分配属性"
                        : ""
            };
            // Added only on a win. When there was no level-up, the text begins with the line
            // break, so the note sits on the second line.
            if (win && run.pendingItems.Count > 0) detail.Text += "\r\n背包已满，部分奖励已暂存。";
            var confirm = new BattleButton
            {
                Name = "adventureRewardConfirm", Text = win ? "收下奖励" : "返回整备", Primary = true,
                Bounds = new Rectangle(34, 414, 442, 38)
            };
            // Both a user click and the countdown's PerformClick end here, closing the dialog with
            // OK.
            confirm.Click += (_, __) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
            dialog.Controls.AddRange(new Control[] { title, progress, flow, detail, confirm });
            dialog.AcceptButton = confirm;
            // A pending wild encounter on a win grows the dialog and turns off the auto-confirm.
            // The Shown handler checks found, so the user has to choose.
            var found = win && run.wildEncounter?.status == "pending";
            if (found)
            {
                // The height is capped at 740 and at the screen's working area minus 40.
                dialog.ClientSize = new Size(510, Math.Min(740, Screen.FromControl(this).WorkingArea.Height - 40));
                // The encounter control's callback closes the dialog without setting a result.
                var encounter = WildEncounterControl(run.wildEncounter, 466, () => dialog.Close());
                // The encounter runs from y=399 to 58 px above the bottom (399 + 58 = 457), with a
                // minimum of 160 px. At height 740 it is 283 px tall and ends at 682, 10 px above
                // the confirm button at 692.
                encounter.Bounds = new Rectangle(22, 399, 466, Math.Max(160, dialog.ClientSize.Height - 457));
                dialog.Controls.Add(encounter);
                confirm.Top = dialog.ClientSize.Height - 48;
                confirm.Text = "稍后处理";
            }
            var aborted = false;
            // Ticks every 200 ms only to refresh the label. The remaining time comes from the
            // stopwatch rather than a tick count, so late ticks do not stretch the five seconds.
            using var countdown = new Timer { Interval = 200 };
            var elapsed = new System.Diagnostics.Stopwatch();
            dialog.Shown += (_, __) => { if (win && !found) { confirm.Text = "收下奖励 · 5 秒"; elapsed.Start(); countdown.Start(); } };
            countdown.Tick += (_, __) =>
            {
                // If the window has become stale or hidden, the dialog is closed and aborted is
                // set, so the caller gets false.
                if (!Current || !Visible) { aborted = true; countdown.Stop(); dialog.Close(); return; }
                // Seconds are rounded up and floored at 0. After 0.3 s it shows ceil(4.7) = 5,
                // after 4.1 s it shows 1, and at 5.0 s it shows 0, which confirms.
                var remaining = Math.Max(0, (int)Math.Ceiling(5 - elapsed.Elapsed.TotalSeconds));
                confirm.Text = $"收下奖励 · {remaining} 秒";
                if (remaining == 0) { countdown.Stop(); confirm.PerformClick(); }
            };
            // Stops the timer whichever way the dialog closes, so no tick runs against a closed
            // dialog.
            dialog.FormClosed += (_, __) => countdown.Stop();
            dialog.ShowDialog(this);
            // The dialog result is not consulted, so closing through the encounter or the title
            // bar still returns true when the window is current.
            return Current && !aborted;
        }

        /// <summary>
        /// Checks locally for a resetter item and allocated points. If either is missing, it writes
        /// the reason to notice and returns false without a dialog. Otherwise it returns true only
        /// when the confirmation closed with OK. dialogOwner lets it open over another dialog
        /// instead of this window.
        /// </summary>
        private async Task<bool> ResetPetPoints(BattlePet pet, IWin32Window dialogOwner = null)
        {
            // A missing inventory key leaves have at 0, which fails the check.
            state.inventory.TryGetValue("point_reset", out var have);
            if (have < 1) { notice.Text = "需要潜能重塑剂 ×1，可通过探险获得。"; return false; }
            var allocated = pet.allocated.Values.Sum();
            if (allocated < 1) { notice.Text = "没有可重置的已分配点数。"; return false; }
            using var confirm = new PowerWindow
            {
                Name = "pointResetConfirm", Text = "重置加点", ClientSize = new Size(420, 210),
                StartPosition = FormStartPosition.CenterParent
            };
            confirm.Controls.Add(new Label
            {
                Text = $"消耗潜能重塑剂 ×1，返还「{pet.name}」\r\n已分配的 {allocated} 点属性点？",
                Bounds = new Rectangle(24, 65, 372, 65), TextAlign = ContentAlignment.MiddleCenter
            });
            var accept = new BattleButton
            {
                Name = "confirmPointReset", Text = "确认重置", Primary = true, Bounds = new Rectangle(222, 151, 168, 36)
            };
            var cancel = new BattleButton { Text = "取消", Bounds = new Rectangle(30, 151, 168, 36) };
            // ResetAccept sends the reset and closes the dialog with OK only when it went through;
            // ResetConfirm closes it with Cancel.
            accept.Click += new ResetAccept
            {
                dialog = new ResetConfirm { confirm = confirm }, scope = new ResetScope { window = this, pet = pet }, accept = accept
            }.accept_Click;
            cancel.Click += new ResetConfirm { confirm = confirm }.cancel_Click;
            confirm.Controls.AddRange(new Control[]{accept,cancel});
            // Escape is routed to cancel.
            confirm.CancelButton = cancel;
            return confirm.ShowDialog(dialogOwner ?? this) == DialogResult.OK;
        }

        /// <summary>
        /// Resets the draft to zero for every point key only when the pet id or its
        /// allocationRevision differs from the stored key, for example "p1:3" becoming "p1:4".
        /// Repeated calls for the same pet and revision keep what the user typed.
        /// </summary>
        private void EnsureAllocation(BattlePet pet)
        {
            var key = pet.id + ":" + pet.allocationRevision;
            if (key == allocationKey) return;
            allocationKey = key;
            allocationDraft = PointKeys.ToDictionary(k => k, _ => 0);
        }

        private BattleAptitudeBar AptitudeBar(BattlePet pet, string key, string label, int width)
        {
            // Without a gene preview the bar's maximum is the species' aptitude cap from the catalog.
            var species = catalog == null ? null : catalog.species.FirstOrDefault(s => s.id == pet.species);
            // The cap comes from the gene preview named "gene_" plus the key if the pet has one.
            // Otherwise it is the species cap, and 0 when neither is found.
            var cap = pet.genePreviews.TryGetValue("gene_" + key, out var preview) ? (int)preview.cap
                : species != null && species.aptitudeCaps.TryGetValue(key, out var speciesCap) ? speciesCap : 0;
            return new BattleAptitudeBar
            {
                Name = "aptitude-" + key, Caption = label, Value = pet.aptitudes[key], Maximum = cap, Width = width,
                Margin = new Padding(0, 0, 0, 8), AccessibleName = label + "资质",
                AccessibleDescription = pet.aptitudes[key] + " / " + cap
            };
        }

        /// <summary>
        /// Fixed two-column, three-row layout for six bars. Index i goes to column i % 2 and row i
        /// / 2, so index 3 lands at (1,1) and index 5 at (1,2).
        /// </summary>
        private Control AptitudeGrid(BattlePet pet, int width)
        {
            var grid = new TableLayoutPanel
            {
                Width = width, Height = 138, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (var index = 0; index < AptKeys.Length; index++)
                grid.Controls.Add(AptitudeBar(pet, AptKeys[index], AptNames[index], width / 2 - 10),
                    index % 2, index / 2);
            return grid;
        }

        /// <summary>
        /// Builds the attribute card: current stats with a gain label each, one input per point
        /// key, status text, save and reset. The draft and key are read right after
        /// EnsureAllocation, so the AllocationCard built here works on the same draft the inputs
        /// were filled from.
        /// </summary>
        private void PetAttributes(BattlePet pet)
        {
            EnsureAllocation(pet);
            var draft = allocationDraft;
            var key = allocationKey;
            var card = Card("属性");
            var stats = Row(card);
            stats.AutoSize = false;
            // The stats row follows the content width minus 64. Each stat panel takes (width - 12)
            // / 2, so two fit per row and the six stats form three rows.
            stats.Width = content.ClientSize.Width - 64;
            stats.Height = 102;
            var gains = new Dictionary<string, Label>();
            // keys and names are parallel arrays. The stat gain labels are stored by these keys
            // for the preview to fill.
            var keys = new[] { "hp", "mp", "attack", "defense", "speed", "spirit" };
            var names = new[] { "气血", "魔法", "伤害", "防御", "速度", "灵力" };
            for (var index = 0; index < keys.Length; index++)
            {
                var stat = new FlowLayoutPanel
                {
                    Width = (stats.Width - 12) / 2, Height = 30, WrapContents = false,
                    Margin = new Padding(0, 0, 4, 4)
                };
                stat.Controls.Add(new Label
                {
                    Text = names[index] + "  " + pet.stats[keys[index]], AutoSize = true,
                    Margin = new Padding(0, 4, 8, 0), ForeColor = PowerTheme.Ink
                });
                var gain = new Label
                {
                    Name = "allocationGain-" + keys[index], AutoSize = true, Margin = new Padding(0, 4, 0, 0),
                    ForeColor = Color.FromArgb(35, 134, 70)
                };
                gains[keys[index]] = gain;
                stat.Controls.Add(gain);
                stats.Controls.Add(stat);
            }
            var remaining = Label("", 26);
            remaining.Name = "allocationRemaining";
            card.Controls.Add(remaining);
            var inputs = new Dictionary<string, NumericUpDown>();
            foreach (var key2 in PointKeys)
            {
                // PointKeys and PointNames are parallel, so the key's index picks its display
                // name.
                var index = Array.IndexOf(PointKeys, key2);
                var row = Row(card);
                row.Margin = new Padding(0, 2, 0, 2);
                row.Controls.Add(new Label { Text = PointNames[index] + "    " + pet.points[key2], Width = 180, Height = 28 });
                // Minimum and Maximum are set before Value in the initializer because
                // NumericUpDown throws when Value falls outside its range. The draft is clamped to
                // freePoints in case free points dropped since it was typed.
                var input = new NumericUpDown
                {
                    Name = "point-" + key2, Minimum = 0, Maximum = pet.freePoints, Width = 90,
                    Value = Math.Min(draft[key2], pet.freePoints)
                };
                inputs[key2] = input;
                row.Controls.Add(input);
            }
            var status = Label("", 24);
            status.Name = "allocationStatus";
            status.ForeColor = PowerTheme.Muted;
            card.Controls.Add(status);
            var actions = Row(card);
            var save = new BattleButton
            {
                Name = "saveAllocation", Text = "确认加点", Enabled = false,
                Size = new Size(112, 34), Margin = new Padding(3)
            };
            actions.Controls.Add(save);
            // AllocationCard asks /allocation-preview after every change (a late reply for an older
            // draft is dropped) and shows the gains; saving sends allocate with the previewed revision.
            var allocation = new AllocationCard
            {
                draft = draft, key = key, card = card, gains = gains, keys = keys, remaining = remaining, inputs = inputs,
                status = status, save = save, window = this, pet = pet
            };
            // Inputs call through update rather than refresh directly; the returned task is
            // discarded, so previews run without being awaited.
            allocation.update = allocation.refresh;
            foreach (var input in inputs.Values) input.ValueChanged += (_, __) => { _ = allocation.update(); };
            save.Click += allocation.save_Click;
            state.inventory.TryGetValue("point_reset", out var resetters);
            // Enabled under the same two conditions ResetPetPoints checks: at least one resetter
            // held and at least one point allocated.
            Button(actions, "重置加点", async () => await ResetPetPoints(pet), resetters > 0 && pet.allocated.Values.Sum() > 0);
            card.Controls.Add(Label("重置消耗：潜能重塑剂 ×1 · 持有 " + resetters, 24));
            // Runs one preview at build time, so the gains and remaining points reflect a draft
            // kept from an earlier build.
            _ = allocation.update();
        }

        /// <summary>
        /// Does nothing until both the catalog and the state have loaded.
        /// </summary>
        private void ShowPetCatalog()
        {
            if (catalog == null || state == null) return;
            using var dialog = new PowerWindow
            {
                Name = "petCatalog", Text = "宠物图鉴", ClientSize = new Size(800, 730),
                MinimumSize = new Size(640, 680), AllowResize = true, StartPosition = FormStartPosition.CenterParent
            };
            // The search, type filter, species list and detail are built by RenderCatalog, which
            // shows the dialog.
            RenderCatalog(dialog);
        }

        /// <summary>
        /// Counts code points rather than UTF-16 units: a valid surrogate pair counts once, and a
        /// lone surrogate counts as one. "ab😀" has Length 4 but counts as 3.
        /// </summary>
        private static int PetNameLength(string value)
        {
            var length = 0;
            for (var index = 0; index < value.Length; index++)
            {
                if (char.IsHighSurrogate(value[index]) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1])) index++;
                length++;
            }
            return length;
        }

        /// <summary>
        /// Both buttons sit at the top right of the stage, placed from its width.
        /// </summary>
        private void AddPetManagement(Panel stage, BattlePet pet, int width)
        {
            var rename = new BattleButton { Name = "renamePet", Text = "改名", Bounds = new Rectangle(width - 138, 12, 64, 30) };
            var release = new BattleButton { Name = "releasePet", Text = "放生", Bounds = new Rectangle(width - 68, 12, 64, 30) };
            rename.Click += (_, __) => ManagePet(pet, false);
            release.Click += (_, __) => ManagePet(pet, true);
            stage.Controls.AddRange(new Control[] { rename, release });
        }

        /// <summary>
        /// One dialog serves both rename and release. Input is validated live and the request is
        /// sent on submit. Success closes the dialog with OK; a failure keeps it open with the
        /// error shown. Closing is refused while a request is in flight.
        /// </summary>
        private void ManagePet(BattlePet pet, bool release)
        {
            using var dialog=new PowerWindow
            {
                Name = release ? "releasePetDialog" : "renamePetDialog", Text = release ? "放生宠物" : "宠物改名",
                ClientSize = new Size(430, 326), StartPosition = FormStartPosition.CenterParent
            };
            var avatar = new PictureBox
            {
                Bounds = new Rectangle(20, 52, 96, 68), SizeMode = PictureBoxSizeMode.Zoom,
                Image = BattlePetArt.Portrait(pet.species)
            };
            var title = new Label
            {
                Text = pet.name + " · " + BattlePetArt.Origin(pet) + "  Lv." + pet.level, UseMnemonic = false,
                AutoEllipsis = true, Bounds = new Rectangle(128, 69, 278, 32),
                Font = new Font(Font, FontStyle.Bold)
            };
            var prompt = new Label
            {
                Text = release ? "放生后无法找回。请输入“你快滚吧”确认。" : "给它起个新名字吧，最多 7 个字。",
                Bounds = new Rectangle(24, 130, 382, 38)
            };
            // MaxLength counts UTF-16 units and is far above the 7-code-point limit, so the name
            // limit is enforced by update rather than by the box.
            var input = new TextBox
            {
                Name = "petManagementInput", Text = release ? "" : pet.name, MaxLength = 64,
                Bounds = new Rectangle(26, 176, 378, 29)
            };
            var feedback = new Label
            {
                Name = "petManagementFeedback", Bounds = new Rectangle(24, 215, 382, 38), ForeColor = PowerTheme.Accent
            };
            var save = new BattleButton
            {
                Name = "petManagementSubmit", Text = release ? "确认放生" : "保存名字", Primary = true,
                Bounds = new Rectangle(224, 270, 180, 35)
            };
            var cancel = new BattleButton { Text = "取消", Bounds = new Rectangle(26, 270, 180, 35) };
            // Shared by update, the submit handler and FormClosing.
            var sending = false;
            // The release phrase must match exactly; a new name is trimmed and normalized to NFC, so
            // validation and the request see the same string (an unpaired surrogate gives "").
            Func<string> name = () => { if (release) return input.Text; try { return input.Text.Trim().Normalize(System.Text.NormalizationForm.FormC); } catch { return ""; } };
            Action update = () =>
            {
                // Rename needs 1 to 7 code points; release needs the exact confirmation phrase.
                // Everything is disabled while a request is in flight.
                // Control, format and line/paragraph separator characters are refused, so no hidden
                // or layout-changing character can pass.
                save.Enabled = !sending && (release ? name() == "你快滚吧" : name().Length > 0 && PetNameLength(name()) <= 7 &&
                    !System.Text.RegularExpressions.Regex.IsMatch(name(), "[\\p{Cc}\\p{Cf}\\p{Zl}\\p{Zp}]"));
                cancel.Enabled = !sending;
                dialog.ControlBox = !sending;
                if (sending) return;
                // Release shows a hint until the phrase matches. For rename, length over 7 is
                // checked before empty, and an empty text means valid.
                var typed = release ? (name() == "你快滚吧" ? "" : "请输入“你快滚吧”确认放生。")
                    : PetNameLength(name()) > 7 ? "宠物名称最多 7 个字。"
                    : name().Length < 1 ? "请输入新名字。" : "";
                // While the saving text is shown it is left in place; the finally block puts in
                // the error when there is one.
                if (feedback.Text != "正在保存…") feedback.Text = typed;
            };
            input.TextChanged += (_, __) => update();
            // Setting DialogResult closes the modal dialog.
            cancel.Click += (_,__)=>dialog.DialogResult=DialogResult.Cancel;
            save.Click += async(_, __) =>
            {
                sending = true;
                feedback.Text = "正在保存…";
                update();
                // The name as it was when the dialog opened goes with the request, so a pet renamed
                // meanwhile is refused (pet_name_changed) instead of overwritten.
                var payload = With("petId", pet.id);
                payload["expectedName"] = pet.name;
                // Release sends the typed phrase as the confirmation; rename sends the normalized
                // name.
                if (release) payload["confirmation"] = name(); else payload["name"] = name();
                string error = null;
                try
                {
                    if (await Send(release ? "release" : "rename", payload))
                    {
                        // Cleared first: the closing guard below refuses while a request is in flight.
                        sending = false;
                        if (!dialog.IsDisposed) dialog.DialogResult = DialogResult.OK;
                        return;
                    }
                    // The failure text is read back from notice.
                    error = notice.Text;
                }
                finally
                {
                    sending = false;
                    // Also runs after the success return, which sets sending to false first. The
                    // Current check keeps a stale window from touching its controls.
                    if (Current && !dialog.IsDisposed) update();
                    // The failure message goes in after update(), which would put the validation
                    // text there.
                    if (error != null && !dialog.IsDisposed) feedback.Text = error;
                }
            };
            // Blocks every way of closing, including the title bar, Escape and DialogResult, while
            // the request is in flight.
            dialog.FormClosing += (_, args) => { if (sending) args.Cancel = true; };
            dialog.Controls.AddRange(new Control[]{avatar,title,prompt,input,feedback,save,cancel});
            dialog.CancelButton=cancel;
            update();
            // Rename selects the prefilled name, so typing replaces it; release starts with an
            // empty box.
            dialog.Shown += (_, __) => { if (release) input.Focus(); else { input.Focus(); input.SelectAll(); } };
            dialog.ShowDialog(this);
            // Disposing the dialog does not dispose the PictureBox's Image, so the portrait is
            // released here.
            avatar.Image?.Dispose();
        }

        /// <summary>
        /// Captures the session's current client and generation, which Current later compares
        /// against. combat chooses between the battle tabs and the pet house tabs with wheel,
        /// catalog and dispatch.
        /// </summary>
        internal BattlePetsWindow(MessengerSession session, bool combat)
        {
            this.session = session;client = session.Current;generation=session.Generation;
            this.combat = combat;
            avatars = new ChatAvatar(client);
            Text = (combat?"帕瓦 · 宠物对战":"帕瓦 · 宠物屋");
            ClientSize = new Size(640, 820);
            MinimumSize=new Size(580,640);AllowResize = true;
            ShowInTaskbar = true;
            // Favorites are kept per profile directory and account id.
            favorites=new BattleFavorites(client.ProfileDirectory,client.Snapshot().accountId);
            navigation.SetBounds(16,48,600,38);
            if (!combat)
            {
                AddButton(navigation,"孵化",ShowHatchTab,0);
                AddButton(navigation,"宠物",ShowPetsTab,110);
            }
            else
            {
                AddButton(navigation,"对战",ShowAllPets,0);
                AddButton(navigation,"本地收藏",ShowFavoritePets,110);
            }
            // On the favorites page Refresh only redraws from local data; elsewhere it polls the
            // server.
            AddButton(navigation,"刷新",async()=>{if(favoritesPage)Render();else await Poll();},220);
            notice.SetBounds(20,90,590,32);notice.ForeColor = PowerTheme.Accent;notice.Text = "正在读取…";
            content.SetBounds(16,124,ClientSize.Width-32,ClientSize.Height-140);content.FlowDirection = FlowDirection.TopDown;
            content.WrapContents = false;content.AutoScroll = true;
            Controls.AddRange(new Control[]{navigation,notice,content});
            Resize += WindowResized;
            if (!combat) AddButton(navigation,"转盘",()=>OpenWheel(session),330);
            if (!combat) AddButton(navigation, "宠物图鉴", ShowPetCatalog, 440);
            if(!combat)AddButton(navigation,"派遣",OpenDispatch,550);
            // The house view has six buttons. They are re-laid at a 94 px step and 88 px wide,
            // replacing the offsets passed to AddButton; 6 × 94 = 564 fits the 600 px bar.
            if (!combat) { var index=0;foreach(var item in navigation.Controls.OfType<Button>()) {item.Left=index++*94;item.Width=88;} }
            InitAdventure();
            // Refreshes right after the window first appears and again whenever it becomes
            // visible, besides the two-second poll.
            Shown += (_, __) => RefreshNow();
            poll.Interval = 2000;
            // Poll skips while an action is sent or a poll runs, and reports its own errors, so the
            // timer keeps running.
            poll.Tick += (_, __) => RecoverPoll();
            VisibleChanged += (_,__)=>RefreshIfVisible();
            poll.Start();
            PowerTheme.Style(this);
        }

        /// <summary>
        /// False once the window is disposed or disposing, or once the session has switched to
        /// another client or generation since construction.
        /// </summary>
        private bool Current => !IsDisposed && !Disposing && session.Current == client && session.Generation == generation;
    }
}
