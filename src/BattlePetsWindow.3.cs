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
        private bool ShowAdventureReward(AdventureRun run)
        {
            StopAdventureCountdown();
            // Any status other than "lost" counts as a win.
            var win = run.status != "lost";
            // Disposed when the method returns, after ShowDialog.
            using var dialog = new PowerWindow
            {
                Name = "adventureRewardDialog", Text = win ? "恭喜获得" : "本轮探险结束",
                ClientSize = new Size(510, 470), StartPosition = FormStartPosition.CenterParent
            };
            var title = new Label
            {
                Text = win ? "恭喜获得" : "本轮探险结束", Bounds = new Rectangle(18, 64, 474, 43),
                Font = new Font(Font.FontFamily, 23, FontStyle.Bold), ForeColor = Color.FromArgb(167, 99, 49),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var progress = new Label
            {
                Bounds = new Rectangle(20, 113, 470, 30), TextAlign = ContentAlignment.MiddleCenter,
                Text = $"第 {run.floor} 层{(run.floor % 5 == 0 ? " · 首领" : "")}" + (win ? " · 挑战成功！" : $" · 已通过 {run.cleared} 层")
            };
            var flow = new BattleFlow { Bounds = new Rectangle(22, 157, 466, 175), AutoScroll = true };
            var reward = run.lastReward;
            if (win && reward != null)
            {
                var rewards = new List<AdventureItem>
                {
                    new AdventureItem { id = "experience", name = reward.petName + " · 经验", quantity = reward.xp }
                };
                rewards.AddRange(reward.items);
                // Fewer than three tiles are centred by left padding; each tile takes 140 plus 2×4
                // margin = 148. One tile gives (466−148)/2 = 159, two give 85.
                if (rewards.Count < 3) flow.Padding = new Padding((466 - rewards.Count * 148) / 2, 0, 0, 0);
                foreach (var item in rewards)
                    flow.Controls.Add(new BattleItemTile(item.id, item.name, item.quantity, true, false)
                    {
                        Size = new Size(140, 152), Margin = new Padding(4)
                    });
            }
            var detail = new Label
            {
                Bounds = new Rectangle(20, 344, 470, 55), TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = PowerTheme.Accent, Text = !win ? "整备后再来挑战吧。" :
                    reward != null && reward.levelAfter > reward.levelBefore
                        ? $"升级！Lv.{reward.levelBefore} → {reward.levelAfter}\r\n获得 {reward.freePoints} 点可分配属性"
                        : ""
            };
            if (win && run.pendingItems.Count > 0) detail.Text += "\r\n背包已满，部分奖励已暂存。";
            var confirm = new BattleButton
            {
                Name = "adventureRewardConfirm", Text = win ? "收下奖励" : "返回整备", Primary = true,
                Bounds = new Rectangle(34, 414, 442, 38)
            };
            confirm.Click += (_, __) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
            dialog.Controls.AddRange(new Control[] { title, progress, flow, detail, confirm });
            dialog.AcceptButton = confirm;
            var found = win && run.wildEncounter?.status == "pending";
            if (found)
            {
                // The dialog grows to fit the encounter, up to 740 px or the work area minus 40.
                dialog.ClientSize = new Size(510, Math.Min(740, Screen.FromControl(this).WorkingArea.Height - 40));
                var encounter = WildEncounterControl(run.wildEncounter, 466, () => dialog.Close());
                // The encounter runs from y 399 to 58 px above the bottom (399 + H − 457), leaving
                // room for the button placed 48 px from the bottom; it is never shorter than 160.
                encounter.Bounds = new Rectangle(22, 399, 466, Math.Max(160, dialog.ClientSize.Height - 457));
                dialog.Controls.Add(encounter);
                confirm.Top = dialog.ClientSize.Height - 48;
                confirm.Text = "稍后处理";
            }
            var aborted = false;
            using var countdown = new Timer { Interval = 200 };
            var elapsed = new System.Diagnostics.Stopwatch();
            // The auto-confirm countdown only runs after a win with no pending wild encounter; an
            // encounter needs an explicit choice.
            dialog.Shown += (_, __) => { if (win && !found) { confirm.Text = "收下奖励 · 5 秒"; elapsed.Start(); countdown.Start(); } };
            countdown.Tick += (_, __) =>
            {
                // If the window goes stale or hidden while the dialog is open, the dialog closes
                // itself and the method reports false.
                if (!Current || !Visible) { aborted = true; countdown.Stop(); dialog.Close(); return; }
                // Remaining time comes from the stopwatch, not from counting ticks. Example: 0.3 s
                // elapsed shows 5, 4.1 s shows 1, and from 5 s on it shows 0 and confirms.
                var remaining = Math.Max(0, (int)Math.Ceiling(5 - elapsed.Elapsed.TotalSeconds));
                confirm.Text = $"收下奖励 · {remaining} 秒";
                // Confirms through the button so the normal click handler closes the dialog.
                if (remaining == 0) { countdown.Stop(); confirm.PerformClick(); }
            };
            // Stops the timer on every way out, so a queued tick cannot click the button of a
            // closed dialog.
            dialog.FormClosed += (_, __) => countdown.Stop();
            dialog.ShowDialog(this);
            // False when the session changed or the dialog was closed by the countdown guard.
            return Current && !aborted;
        }

        private async Task<bool> ResetPetPoints(BattlePet pet, IWin32Window dialogOwner = null)
        {
            // A missing inventory entry leaves the count at 0.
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
            accept.Click += async (_, __) =>
            {
                try
                {
                    var payload = await client.BattlePostAsync("/api/desktop/battle/pets/" + Uri.EscapeDataString(pet.id) + "/points/reset",
                        new
                        {
                            revision = state.revision, version = state.version, petRevision = state.revision,
                            actionId = state.revision.ToString("x") + ":points:reset:" + pet.id
                        });
                    // Marks success so ShowDialog returns OK, before the refresh awaits.
                    confirm.DialogResult = DialogResult.OK;
                    notice.Text = "已重置属性点。";
                    if (Current) await Refresh();
                    if (Current) confirm.Close();
                }
                catch (Exception exception)
                {
                    // When the client reports journal page 1, the reset is treated as applied and
                    // state is re-read instead of the error being shown.
                    var was = client.BattleHasJournalPage(1);
                    if (was)
                    {
                        confirm.DialogResult = DialogResult.OK;
                        var current = await client.BattleGetAsync("/api/desktop/battle/state");
                        if (Current) ApplyResult(current, "已重置属性点。");
                        if (Current) confirm.Close();
                        return;
                    }
                    notice.Text = exception.Message;
                    // For a failure that is not a state conflict, the outcome is looked up by the
                    // same actionId that was sent, so the string built here must stay identical to
                    // the one in the request.
                    if (!client.BattleStateConflict(exception))
                        try
                        {
                            var missed = await client.BattleActionStatusAsync(state.revision.ToString("x") + ":points:reset:" +
                                                                              pet.id);
                            if (missed != null)
                            {
                                confirm.DialogResult = DialogResult.OK;
                                ApplyResult(missed["state"] as Dictionary<string, object>, "已重置属性点。");
                                if (Current) confirm.Close();
                                return;
                            }
                        }
                        catch
                        {
                        }

                    if (!Current) return;
                    await Refresh();
                    // Last check: after a refresh, the newest history entry for this pet at the
                    // current revision counts as proof that the reset went through.
                    if (Current && state.history.Count > 0)
                    {
                        var latest = state.history.First();
                        if (latest.petId == pet.id && latest.petRevision == state.revision)
                        {
                            confirm.DialogResult = DialogResult.OK;
                            notice.Text = "已重置属性点。";
                            if (Current) confirm.Close();
                        }
                    }
                }
            };
            cancel.Click += (_, __) => confirm.DialogResult = DialogResult.Cancel;
            confirm.Controls.AddRange(new Control[]{accept,cancel});
            confirm.CancelButton = cancel;
            return confirm.ShowDialog(dialogOwner ?? this) == DialogResult.OK;
        }

        private void EnsureAllocation(BattlePet pet)
        {
            // The draft is keyed by pet id and allocation revision, so it survives re-renders of
            // the same pet and is rebuilt with zeros only when the pet changes or the server
            // advances its allocation revision.
            var key = pet.id + ":" + pet.allocationRevision;
            if (key == allocationKey) return;
            allocationKey = key;
            allocationDraft = PointKeys.ToDictionary(k => k, _ => 0);
        }

        private BattleAptitudeBar AptitudeBar(BattlePet pet, string key, string label, int width)
        {
            // Without a gene preview the bar's maximum is 0.
            var cap = pet.genePreviews.TryGetValue("gene_" + key, out var preview) ? (int)preview.cap : 0;
            return new BattleAptitudeBar
            {
                Name = "aptitude-" + key, Caption = label, Value = pet.aptitudes[key], Maximum = cap, Width = width,
                Margin = new Padding(0, 0, 0, 8), AccessibleName = label + "资质",
                AccessibleDescription = pet.aptitudes[key] + " / " + cap
            };
        }

        private Control AptitudeGrid(BattlePet pet, int width)
        {
            var grid = new TableLayoutPanel
            {
                Width = width, Height = 138, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Bars fill left to right, then down; three rows hold up to six keys.
            for (var index = 0; index < AptKeys.Length; index++)
                grid.Controls.Add(AptitudeBar(pet, AptKeys[index], AptNames[index], width / 2 - 10),
                    index % 2, index / 2);
            return grid;
        }

        private void PetAttributes(BattlePet pet)
        {
            EnsureAllocation(pet);
            var draft = allocationDraft;
            var key = allocationKey;
            var card = Card("属性");
            var stats = Row(card);
            stats.AutoSize = false;
            stats.Width = content.ClientSize.Width - 64;
            stats.Height = 102;
            var gains = new Dictionary<string, Label>();
            var keys = new[] { "hp", "mp", "attack", "defense", "speed", "spirit" };
            var names = new[] { "气血", "魔法", "伤害", "防御", "速度", "灵力" };
            for (var index = 0; index < keys.Length; index++)
            {
                // Two stats per row: half the row width minus the gap.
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
                var index = Array.IndexOf(PointKeys, key2);
                var row = Row(card);
                row.Margin = new Padding(0, 2, 0, 2);
                row.Controls.Add(new Label { Text = PointNames[index] + "    " + pet.points[key2], Width = 180, Height = 28 });
                // Each box is limited to the pet's free points on its own.
                var input = new NumericUpDown
                {
                    Name = "point-" + key2, Minimum = 0, Maximum = pet.freePoints, Width = 90,
                    Value = draft[key2]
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
            FlowLayoutPanel preview = null;
            long sequence = 0;
            Func<Task> update = null;
            update = async () =>
            {
                // Nothing to do once the content was cleared or detached by a re-render.
                if (content.Controls.Count == 0 || !Controls.Contains(content)) return;
                sequence++;
                // Each call advances the counter and keeps the value it ends on; a preview
                // response is applied only if no later call has started since, so a slow reply
                // never overwrites a newer one.
                var current = ++sequence;
                var total = inputs.Values.Sum(item => (int)item.Value);
                remaining.Text = "可分配 " + (pet.freePoints - total) + "    已选 " + total + " 点";
                save.Enabled = total > 0;
                preview?.Controls.Clear();
                // All gain labels share the widest measured width so the columns line up.
                var maximum = gains.Values.Max(item => Measure(item.Text, item.Font).Width);
                foreach (var item in gains.Values) item.Width = 0;
                foreach (var item in gains.Values) item.Width = maximum;
                foreach (var item in keys) gains[item].Text = keys.Contains(item) ? "＋0" : "＋0";
                if (status.Text == "测算中…") status.Text = "";
                // With nothing selected no request is sent and every gain stays at +0.
                if (total == 0) return;
                var body = new
                {
                    allocation = inputs.Where(item => item.Value.Value > 0).ToDictionary(item => item.Key, item => (int)item.Value.Value),
                    revision = pet.allocationRevision, petRevision = state.revision
                };
                status.Text = "测算中…";
                try
                {
                    var result = await client.BattlePostAsync("/api/desktop/battle/pets/" + Uri.EscapeDataString(pet.id) + "/points/preview", body);
                    // Besides staleness, the allocation key is compared so a preview that returns
                    // after a save, or after another pet was shown, is dropped.
                    if (!Current || content.Controls.Count == 0 || !Controls.Contains(content) || current != sequence || allocationKey != key) return;
                    foreach (var item in keys) gains[item].Text = "＋" + Number(result.after[item]-result.before[item]);
                    PetStat(result.before, result.after);
                    status.Text = "最终属性已刷新。";
                }
                catch (Exception exception)
                {
                    if (!Current || current != sequence) return;
                    status.Text = exception.Message;
                    // If the client recovered from a state conflict, the view is rebuilt from the
                    // new state.
                    if (await client.BattleRecoverStateConflictAsync(exception, refresh: false)) Render();
                }
            };
            // Each change starts a new preview; the sequence check discards older replies.
            foreach (var input in inputs.Values) input.ValueChanged += (_, __) => { _ = update(); };
            save.Click += async (_, __) =>
            {
                var body = new
                {
                    allocation = inputs.Where(item => item.Value.Value > 0).ToDictionary(item => item.Key, item => (int)item.Value.Value),
                    revision = pet.allocationRevision, petRevision = state.revision,
                    actionId = state.revision+":points:"+pet.allocationRevision
                };
                status.Text = "正在保存…";
                try
                {
                    var result = await client.BattlePostAsync("/api/desktop/battle/pets/" + Uri.EscapeDataString(pet.id) + "/points", body);
                    if (!Current) return;
                    ApplyResult(result, "属性点已保存。");
                    if (!Current) return;
                    // Clearing the key makes the next EnsureAllocation start a fresh zero draft
                    // even if the revision did not change.
                    allocationKey = "";
                }
                catch (Exception exception)
                {
                    if (!Current) return;
                    status.Text = exception.Message;
                    if (await client.BattleRecoverStateConflictAsync(exception, refresh: false)) Render();
                }
            };
            state.inventory.TryGetValue("point_reset", out var resetters);
            Button(actions, "重置加点", async () => await ResetPetPoints(pet), resetters > 0 && pet.allocated.Values.Sum() > 0);
            Button(actions, "养成道具", () => ShowTonic((BattleTonic)null, pet, false), true);
            card.Controls.Add(Label("重置消耗：潜能重塑剂 ×1 · 持有 " + resetters, 24));
            // Runs once so the labels and save button reflect the draft values set above.
            _ = update();
        }

        private void ShowPetCatalog()
        {
            // The catalogue cannot be shown without both the catalogue and game state.
            if (catalog == null || state == null) return;
            using var dialog = new PowerWindow
            {
                Name = "petCatalog", Text = "宠物图鉴", ClientSize = new Size(800, 730),
                MinimumSize = new Size(640, 680), AllowResize = true, StartPosition = FormStartPosition.CenterParent
            };
            var search = new TextBox
            {
                Name = "petCatalogSearch", AccessibleName = "搜索宠物名称", BorderStyle = BorderStyle.None,
                Bounds = new Rectangle(8, 6, 158, 18)
            };
            var searchHost = new PowerBubble();
            searchHost.Controls.Add(search);
            var searchLabel = new Label { Text = "搜索宠物名称", ForeColor = PowerTheme.Muted };
            var filter = new ComboBox
            {
                Name = "petCatalogFilter", DropDownStyle = ComboBoxStyle.DropDownList
            };
            filter.Items.Add("全部类型"); 
            // Filter entries after the first are raw bias ids, compared directly with each
            // species' bias when filtering.
            foreach (var item in catalog.species.Select(s => s.bias).Distinct()) filter.Items.Add(item);
            filter.SelectedIndex=0;
            var count = new Label { Name = "petCatalogCount", ForeColor = PowerTheme.Muted };
            var list = new BattleFlow { Name = "petCatalogList", AutoScroll = true };
            var detail = new BattleFlow
            {
                Name = "petCatalogDetail", AutoScroll = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(4)
            };
            dialog.Controls.AddRange(new Control[] { searchLabel, searchHost, filter, count, list, detail });
            // Starts on the species of the selected pet, else of the first pet, else on the first
            // catalogue species.
            var selected = (catalog.species.FirstOrDefault(s => s.id == (state.pets.FirstOrDefault(p => p.id == state.selected)
                ?? state.pets.FirstOrDefault() ?? new BattlePet()).species) ?? catalog.species.FirstOrDefault())?.id;
            Action drawDetail = null, drawList = null, layout = null;
            drawDetail = () =>
            {
                detail.SuspendLayout();
                detail.Controls.Clear();
                var species = catalog.species.FirstOrDefault(s => s.id == selected);
                // An unknown selection leaves the detail pane empty.
                if (species == null) { detail.ResumeLayout(); return; }
                var bias = catalog.biases.FirstOrDefault(b => b.id == species.bias);
                var type = bias?.name ?? species.bias;
                // The detail content is never narrower than 260 px.
                var width = Math.Max(260, detail.ClientSize.Width - 12);
                detail.Controls.Add(new Label
                {
                    Width = width, Height = 30, BorderStyle = BorderStyle.FixedSingle, BackColor = PowerTheme.Bubble,
                    Tag = species, Cursor = Cursors.Hand, Text = "  检查  ▾", TextAlign = ContentAlignment.MiddleLeft
                });
                var preview = new Label
                {
                    Width = width, Height = 158, BorderStyle = BorderStyle.FixedSingle, BackColor = PowerTheme.Bubble,
                    Text = BattlePetArt.SpeciesName(catalog, species.id) + "\r\n" + type + " · 最高 " + species.levelCap + " 级" +
                           (string.IsNullOrWhiteSpace(species.description) ? "" : "\r\n" + species.description),
                    Font = new Font(Font.FontFamily,13),ForeColor=PowerTheme.Ink
                };
                detail.Controls.Add(preview);
                var attributes = new TableLayoutPanel
                {
                    Width = width, Height = 128, ColumnCount = 2, RowCount = 3
                };
                attributes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                attributes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (var i = 0; i < AptKeys.Length; i++)
                {
                    var aptitude = AptKeys[i];
                    // The cap is the sum of baseCap × coefficient over all contributions,
                    // truncated. Example: 100×0.5 + 81×0.5 = 90.5 → 90.
                    var cap = (int)species.geneContributions["gene_" + aptitude].Sum(item => item.baseCap * item.coefficient);
                    attributes.Controls.Add(new BattleAptitudeBar
                    {
                        Name = "catalogAptitude-" + aptitude, Caption = AptNames[i], Value = 0,
                        Maximum = cap, MaximumPreview = true, Width = width / 2 - 12, Margin = new Padding(0, 0, 0, 8),
                        AccessibleName = AptNames[i] + "资质上限", AccessibleDescription = cap.ToString()
                    }, i % 2, i / 2);
                }
                detail.Controls.Add(attributes);
                Action<string, Dictionary<string, object>[]> addRoute = (title, items) =>
                {
                    if (items == null || items.Length == 0) return;
                    detail.Controls.Add(new Label
                    {
                        Width = width, Height = 30, BorderStyle = BorderStyle.FixedSingle, BackColor = PowerTheme.Bubble,
                        TextAlign = ContentAlignment.MiddleLeft, Text = "  " + title
                    });
                    for (var index = 0; index < items.Length; index++)
                    {
                        var kind = items[index];
                        var id = Text(kind["id"]);
                        var name = Text(kind["name"]);
                        var revision = Text(kind["imageRevision"]);
                        var combine = Text(kind["evolutionKind"]) == "use";
                        // Stone and tonic items get a generic label and no image load; others load
                        // their image by id and revision.
                        var isBatu = id.StartsWith("stone_");
                        var isTonic = id.StartsWith("tonic_");
                        var itemBubble = new PowerBubble { Width = width, Height = 58, BackColor = Color.FromArgb(255, 253, 246) };
                        if (isBatu || isTonic) itemBubble.Padding = new Padding(8);
                        PictureBox itemImage = null;
                        itemImage = new PictureBox
                        {
                            Bounds = new Rectangle(9, 9, 40, 40), SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = Color.White
                        };
                        itemBubble.Controls.Add(itemImage);
                        if (!isBatu && !isTonic) _ = LoadItemImageAsync(itemImage, id, revision, true);
                        itemBubble.Controls.Add(new Label
                        {
                            Bounds = new Rectangle(57, 8, 320, 42),
                            Text = (isBatu ? "化龙片" : isTonic ? "药水" : name) + (combine ? "（需合成）" : "") +
                                   " → " + BattlePetArt.SpeciesName(catalog, Text(kind["speciesId"]))
                        });
                        detail.Controls.Add(itemBubble);
                    }
                };
                var routes = new[]
                {
                    new{title="开局路线",value=species.routes.basic},
                    new{title="高资质路线",value=species.routes.@long},
                    new{title="低资质路线",value=species.routes.lower}
                };
                for (var index = 0; index < routes.Length; index++)
                {
                    var route = routes[index];
                    // Routes with fewer than two forms are not shown.
                    if (route.value.forms == null || route.value.forms.Length < 2) continue;
                    detail.Controls.Add(new Label
                    {
                        Width = width, Height = 44, ForeColor = Color.FromArgb(87, 60, 42),
                        Text = route.title + "\r\n50级 " + route.value.forms[0].name + " → 90级 " +
                               route.value.finalSpeciesName + " · " + route.value.forms[0].level +
                               "级尝试 · " + route.value.forms[0].probability
                    });
                    if (route.value.alternatives !=null) addRoute("50级进化路径", route.value.alternatives);
                    addRoute("90级进化物", route.value.finalItems);
                }
                detail.Controls.Add(new Label
                {
                    Width = width, Height = 54, TextAlign = ContentAlignment.MiddleCenter,
                    Text = "购入：金币 " + species.purchase.price + " · " + species.purchase.requiredLevel + "级起"
                });
                detail.ResumeLayout();
            };
            drawList = () =>
            {
                list.SuspendLayout();
                list.Controls.Clear();
                var keyword = search.Text.Trim();
                var index = filter.SelectedIndex;
                // Index 0 is "all types". A name must score above 0 in BattlePetArt.Search and,
                // when a keyword is given, also contain it ignoring case.
                var filtered = catalog.species.Where(item => (index <= 0 || item.bias == filter.SelectedItem?.ToString()) &&
                                                              BattlePetArt.Search(BattlePetArt.SpeciesName(catalog, item.id), keyword, 3) > 0 &&
                                                              (keyword.Length==0 ||
                                                               BattlePetArt.SpeciesName(catalog, item.id)
                                                                   .IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
                    .OrderByDescending(item => item.levelCap)
                    .ThenBy(item => PetNameLength(BattlePetArt.SpeciesName(catalog, item.id))).ToArray();
                count.Text = $"{filtered.Length} / {catalog.species.Count} · 按最高可达等级降序，再按名称笔画升序";
                if (filtered.Length == 0) list.Controls.Add(new Label { Width = 190, Text = "无匹配宠物" });
                foreach (var item in filtered)
                {
                    var bubble = new BattleBubble(null, selected == item.id) { Size = new Size(190, 112), Tag = item };
                    var typeName = catalog.biases.FirstOrDefault(type => type.id == item.bias)?.name ?? item.bias;
                    var basic = item.routes?.basic?.finalSpeciesName ?? "";
                    var basicImage = item.routes?.basic?.finalSpeciesImage;
                    // "？？？" is treated as an unknown form: no name suffix and no sprite load.
                    var basicKnown = !string.IsNullOrEmpty(basic) && basic != "？？？";
                    var image = new PictureBox
                    {
                        Bounds = new Rectangle(8, 8, 42, 42), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(255, 253, 246)
                    };
                    bubble.Controls.Add(new Label { Bounds = new Rectangle(60, 6, 122, 52), Font = new Font(Font, FontStyle.Bold), Text = BattlePetArt.SpeciesName(catalog, item.id) + "\r\n" + typeName });
                    bubble.Controls.Add(image);
                    bubble.Controls.Add(new Label
                    {
                        Bounds = new Rectangle(8, 82, 174, 24), ForeColor = PowerTheme.Muted,
                        Text = "Lv." + item.levelCap + (basicKnown ? " · " + basic : "")
                    });
                    if (basicKnown && !string.IsNullOrWhiteSpace(Text(basicImage)))
                    {
                        var future = avatars.PetSpritesAsync(new Dictionary<string, string[]> { { basic, new[] { Text(basicImage) } } }, true);
                        // Runs on the UI thread; the tile's image may already be disposed by a
                        // later redraw, which is why it is checked.
                        _ = future.ContinueWith(task =>
                        {
                            if (task.Status != TaskStatus.RanToCompletion || !Current || IsDisposed || image.IsDisposed) return;
                            if (task.Result.TryGetValue(basic, out var sprite) && sprite != null) image.Image = sprite.ToPetBitmap();
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    // The list is redrawn so the highlight moves to the new selection.
                    bubble.Click += (_, __) => { selected = item.id; drawList.Invoke(); drawDetail.Invoke(); };
                    list.Controls.Add(bubble);
                }
                list.ResumeLayout();
            };
            layout = () =>
            {
                search.Bounds = new Rectangle(8, 6, searchHost.Width - 16, 18);
                searchHost.Bounds = new Rectangle(16, 16, 178, 32);
                searchLabel.Bounds = new Rectangle(searchHost.Bounds.Right + 8, 20, 130, 24);
                filter.Bounds = new Rectangle(dialog.ClientSize.Width - 158, 17, 142, 32);
                count.Bounds = new Rectangle(350, 22, dialog.ClientSize.Width - 526, 24);
                // Usable width is held between 590 and 694; the list keeps at least 452 px or 44
                // %, but the detail pane keeps 296 px of it. Example: client width 800 gives width
                // 694, list 398, detail 280.
                var width = Math.Max(590, Math.Min(694, dialog.ClientSize.Width - 16));
                var leftWidth = Math.Min(Math.Max(452, width * 44 / 100), width - 296);
                var rightX = 16 + leftWidth + 16;
                var top = 56;
                // The panes are never shorter than 66 px.
                var availableHeight = Math.Max(66, dialog.ClientSize.Height - top - 16);
                list.Bounds = new Rectangle(16, top, leftWidth, availableHeight);
                detail.Bounds = new Rectangle(rightX, top, width - leftWidth - 16, availableHeight);
                drawList.Invoke();
                drawDetail.Invoke();
            };
            search.TextChanged += (_, __) => drawList.Invoke();
            filter.SelectedIndexChanged += (_, __) => drawList.Invoke();
            dialog.Resize += (_, __) => layout.Invoke();
            PowerTheme.Style(dialog);
            layout.Invoke();
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Counts code points: a surrogate pair counts as one, so an emoji adds 1 where
        /// string.Length adds 2.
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

        private void AddPetManagement(Panel stage, BattlePet pet, int width)
        {
            var rename = new BattleButton { Name = "renamePet", Text = "改名", Bounds = new Rectangle(width - 138, 0, 64, 30) };
            var release = new BattleButton { Name = "releasePet", Text = "放生", Bounds = new Rectangle(width - 68, 0, 64, 30) };
            rename.Click += (_, __) => ManagePet(pet, false);
            release.Click += (_, __) => ManagePet(pet, true);
            stage.Controls.AddRange(new Control[] { rename, release });
        }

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
            var sending = false;
            // The release phrase must match exactly; a new name is trimmed.
            Func<string> name = () => release ? input.Text : input.Text.Trim();
            Action update = () =>
            {
                // Rename needs 1 to 7 code points; release needs the exact confirmation phrase.
                // Everything is disabled while a request is in flight.
                save.Enabled = !sending && (release ? name() == "你快滚吧" : name().Length > 0 && PetNameLength(name()) <= 7);
                cancel.Enabled = !sending;
                dialog.ControlBox = !sending;
                if (sending) return;
                var typed = release ? (name() == "你快滚吧" ? "" : "请输入“你快滚吧”确认放生。")
                    : PetNameLength(name()) > 7 ? "宠物名称最多 7 个字。"
                    : name().Length < 1 ? "请输入新名字。" : "";
                // The saving message is not replaced by validation text.
                if (feedback.Text != "正在保存…") feedback.Text = typed;
            };
            input.TextChanged += (_, __) => update();
            cancel.Click += (_,__)=>dialog.DialogResult=DialogResult.Cancel;
            save.Click += async(_, __) =>
            {
                sending = true;
                feedback.Text = "正在保存…";
                update();
                try
                {
                    var result = await client.BattlePostAsync(
                        release ? "/api/desktop/battle/pets/" + Uri.EscapeDataString(pet.id) + "/release"
                            : "/api/desktop/battle/pets/" + Uri.EscapeDataString(pet.id) + "/rename",
                        release ? (object)new { confirmation = name(), revision = state.revision, version = state.version, petRevision = pet.allocationRevision, actionId = state.revision + ":pet:" + pet.id + ":" + name() } : new { name = name(), revision = state.revision, version = state.version, petRevision = pet.allocationRevision, actionId = state.revision + ":pet:" + pet.id + ":" + name() });
                    if (!Current) return;
                    ApplyResult(result, release ? "宠物已放生。" : "宠物名字已更新。");
                    if (Current) dialog.DialogResult = DialogResult.OK;
                }
                catch (Exception exception)
                {
                    if (!Current) return;
                    feedback.Text = exception.Message;
                    if (await client.BattleRecoverStateConflictAsync(exception, refresh: false)) Render();
                }
                finally
                {
                    sending = false;
                    if (Current) update();
                }
            };
            // The dialog cannot be closed while a request is in flight.
            dialog.FormClosing += (_, args) => { if (sending) args.Cancel = true; };
            dialog.Controls.AddRange(new Control[]{avatar,title,prompt,input,feedback,save,cancel});
            dialog.CancelButton=cancel;
            update();
            dialog.Shown += (_, __) => { if (release) input.Focus(); else { input.Focus(); input.SelectAll(); } };
            dialog.ShowDialog(this);
            // The PictureBox does not dispose its Image, so the portrait bitmap is disposed here.
            avatar.Image?.Dispose();
        }

        internal BattlePetsWindow(MessengerSession session, bool combat)
        {
            // The client and generation captured here are what Current compares against.
            this.session = session;client = session.Current;generation=session.Generation;
            this.combat = combat;
            avatars = new ChatAvatar(client);
            Text = (combat?"帕瓦 · 宠物对战":"帕瓦 · 宠物屋");
            ClientSize = new Size(640, 820);
            MinimumSize=new Size(580,640);AllowResize = true;
            ShowInTaskbar = true;
            favorites=new BattleFavorites(client.ProfileDirectory,client.Snapshot().accountId);
            navigation.SetBounds(16,48,600,38);
            if (!combat)
            {
                AddButton(navigation,"孵化",()=>{tab="hatch";content.AutoScrollPosition=Point.Empty;Render();},0);
                AddButton(navigation,"宠物",()=>{tab="pets";content.AutoScrollPosition=Point.Empty;Render();},110);
            }
            else
            {
                AddButton(navigation,"对战",()=>{ClosePlayback();favoritesPage=false;adventurePage=false;StopAdventureCountdown();Render();},0);
                AddButton(navigation,"本地收藏",()=>{ClosePlayback();favoritesPage=true;adventurePage=false;StopAdventureCountdown();Render();},110);
            }
            AddButton(navigation,"刷新",async()=>{if(favoritesPage)Render();else await Refresh();},220);
            notice.SetBounds(20,90,590,32);notice.ForeColor = PowerTheme.Accent;notice.Text = "正在读取…";
            content.SetBounds(16,124,608,620);content.FlowDirection = FlowDirection.TopDown;
            content.WrapContents = false;content.AutoScroll = true;
            Controls.AddRange(new Control[]{navigation,notice,content});
            Resize += (_,__)=>{
                notice.Width = Math.Max(0,ClientSize.Width-40);
                content.SetBounds(16,124,ClientSize.Width-32,ClientSize.Height-140);
                // During playback only the playback control is resized; a full render would
                // rebuild it.
                if(playback!=null)playback.Size=new Size(content.ClientSize.Width-24,playback.PreferredHeight);
                else if(state!=null)Render();
            };
            if (!combat) AddButton(navigation,"转盘",()=>Dispatch(),330);
            if (!combat) AddButton(navigation, "宠物图鉴", ShowPetCatalog, 440);
            if(!combat)AddButton(navigation,"派遣",OpenDispatch,550);
            // In the non-combat layout all navigation buttons are re-spaced at 94 px, overriding
            // the offsets passed above.
            if (!combat) { var index=0;foreach(var item in navigation.Controls.OfType<Button>()) {item.Left=index++*94;item.Width=88;} }
            InitAdventure();
            Shown += async (_, __) => await Refresh();
            poll.Interval = 2000;
            // Skips the state fetch while a purchase is pending. The response is applied only if
            // no other update changed the state key during the request; poll errors are ignored so
            // the timer keeps running.
            poll.Tick += async (_, __) => { try { if (state == null || state.pendingBought < 1) { var baseline = stateKey; var current = await client.BattleGetAsync("/api/desktop/battle/state"); if (Current && !IsDisposed && stateKey == baseline) ApplyResult(current, ""); } } catch { } if (playback != null)playback.SetLatency(Text(client.ProfileSettings()["BattleLatency"]));else await PollEmojiAsync(); };
            VisibleChanged += async(_,__)=>{if(Visible)await Refresh();};
            poll.Start();
            PowerTheme.Style(this);
        }

        /// <summary>
        /// True only while this window is alive and the session still holds the client and
        /// generation captured in the constructor. Every await is followed by this check before the
        /// UI or state is touched.
        /// </summary>
        private bool Current => !IsDisposed && !Disposing && session.Current == client && session.Generation == generation;
    }
}
