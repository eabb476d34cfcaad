/*
 * Builds the battle-pets window's hatch tab and pets tab as cards of controls from state and
 * catalog, plus the modal skill catalog. The hatch tab shows the newly hatched pet, the one
 * started egg with its cultivation actions, outlook and records, then a tile per waiting egg; its
 * buttons call Send with the egg id or open the item picker. The pets tab shares petId, petTab and
 * skillId across renders and keys its roster-and-stage header on a serialized snapshot, so only
 * the sub-tab body below it is rebuilt when nothing the header shows has changed. The catalog
 * dialog pauses the adventure countdown while it is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed partial class BattlePetsWindow : PowerWindow
    {
        /// <summary>
        /// The pets tab's roster, stage and action row, kept across renders while petShellKey
        /// still matches, so sub-tabs and idle polls reuse the scene and its native window.
        /// </summary>
        private List<Control> petHeader = new List<Control>();

        /// <summary>
        /// The hatch tab: the pet just hatched (state.hatchDisplayPetId), the egg in the incubator
        /// with its countdown, cultivation actions, outlook and records, then the waiting eggs.
        /// </summary>
        private void RenderHatch()
        {
            BattlePet born = state.pets.FirstOrDefault(p => p.id == state.hatchDisplayPetId);
            if (born != null) HatchResult(born);
            // Only the first started egg is treated as the incubating one; all other eggs count as
            // waiting below.
            BattleEgg active = state.eggs.FirstOrDefault(EggStarted);
            if (active != null) Incubation(active);
            FlowLayoutPanel list = Card("我的宠物蛋");
            BattleEgg[] waiting = state.eggs.Where(e => !EggStarted(e)).ToArray();
            // The message is added, but the empty flow panel below is still placed after it.
            if (waiting.Length == 0) list.Controls.Add(Label("暂无待孵化的宠物蛋，探险、派遣和转盘都可能获得。", 30));
            BattleFlow eggs = new BattleFlow { Name = "eggList", Width = CardWidth - 30, AutoSize = true, MaximumSize = new Size(CardWidth - 30, 0), WrapContents = true, Margin = Padding.Empty };
            foreach (BattleEgg item in waiting)
            {
                // Copied per iteration so each tile's click handler sends its own egg's id.
                BattleEgg egg = item;
                Panel tile = new Panel { Size = new Size(124, 172), Margin = new Padding(3), BackColor = PowerTheme.Bubble };
                tile.Controls.Add(new EggPicture(egg) { Location = new Point(12, 6) });
                tile.Controls.Add(new Label { Text = BattlePetArt.Quality(egg.quality) + "宠物蛋", Bounds = new Rectangle(4, 100, 116, 22), TextAlign = ContentAlignment.MiddleCenter });
                // Starting is disabled while any egg is incubating, matching the one-egg-at-a-time
                // hint added below.
                BattleButton start = new BattleButton { Text = "开始孵化", Bounds = new Rectangle(10, 128, 104, 34), Enabled = active == null };
                start.Click += async (sender, e) => await Send("start", With("eggId", egg.id));
                tile.Controls.Add(start);
                eggs.Controls.Add(tile);
            }
            list.Controls.Add(eggs);
            // The hint appears only when the start buttons are actually greyed out by a running
            // incubation.
            if (active != null && waiting.Length > 0) list.Controls.Add(Label("孵化器同时只能孵化一枚蛋，领取宠物后再开始下一枚。", 26));
        }

        /// <summary>
        /// The incubating egg: picture, countdown and phase bar (Poll moves both along), the
        /// phase's cultivation actions (or 领取宠物 once ready), the item button, the outlook and
        /// the cultivation records.
        /// </summary>
        private void Incubation(BattleEgg egg)
        {
            FlowLayoutPanel card = Card("孵化中");
            int width = CardWidth - 30;
            Panel top = new Panel { Width = width, Height = 96, Margin = Padding.Empty };
            top.Controls.Add(new EggPicture(egg) { Location = new Point(0, 2) });
            // The remaining time is readyAt minus the server clock, clamped at zero and shown as
            // hours, minutes and seconds; for example 3,723,000 ms left reads 01:02:03, and a past
            // readyAt reads 00:00:00.
            top.Controls.Add(new Label
            {
                Name = "eggCountdown", Bounds = new Rectangle(116, 4, width - 116, 24), UseMnemonic = false,
                Text = BattlePetArt.Quality(egg.quality) + " · 孵化剩余 " + TimeSpan.FromMilliseconds(Math.Max(0L, egg.readyAt - state.serverNow)).ToString("hh\\:mm\\:ss")
            });
            BattleProgress progress = new BattleProgress { Name = "incubationProgress", Bounds = new Rectangle(116, 32, width - 116, 36) };
            UpdateIncubation(progress, egg, state.serverNow, catalog.phaseCount);
            top.Controls.Add(progress);
            // phase is zero-based, so one is added for display, and Math.Min caps the shown
            // number: with phaseCount 4 and phase 4 the label reads 4 / 4, not 5 / 4.
            top.Controls.Add(new Label
            {
                Bounds = new Rectangle(116, 70, width - 116, 24), ForeColor = PowerTheme.Muted,
                Text = "第 " + Math.Min(catalog.phaseCount, egg.phase + 1) + " / " + catalog.phaseCount + " 阶段 · 每阶段可培养 " + catalog.operationsPerPhase + " 次"
            });
            card.Controls.Add(top);
            // A readyAt of zero means no finish time is set, so such an egg never counts as ready
            // however far the clock has moved.
            bool ready = egg.readyAt > 0 && state.serverNow >= egg.readyAt;
            FlowLayoutPanel actions = Row(card);
            // Without a preview there are no cultivation actions, so only the item button is
            // offered.
            List<BattleOperation> operations = egg.preview == null ? new List<BattleOperation>() : egg.preview.actions;
            // Once ready the cultivation and item buttons are replaced by the claim button alone,
            // marked as the primary action.
            if (ready) Button(actions, "领取宠物", async () => await Send("claim", With("eggId", egg.id)), true).Primary = true;
            else
            {
                foreach (BattleOperation item in operations)
                {
                    // Copied per iteration so each button's lambda sends its own action id.
                    BattleOperation operation = item;
                    // Every action gets a button; the server's available flag decides whether it
                    // is enabled rather than hiding it.
                    Button(actions, operation.label, async () => await Send("cultivate", With("eggId", egg.id, "action", operation.id)), operation.available);
                }
                Button(actions, "使用道具", () => ShowItems("egg", egg.id, "hatching"), true);
            }
            // One line per action: what it does, what is left this phase, its cost or why not.
            if (!ready)
                foreach (BattleOperation operation in operations)
                {
                    // For example an action with limit 3, remaining 1 and a cost gives
                    // "label：summary · 本阶段剩余 1 / 3 · cost"; a limit of zero leaves out the
                    // remaining count.
                    string line = operation.label + "：" + operation.summary;
                    if (operation.limit > 0) line += " · 本阶段剩余 " + operation.remaining + " / " + operation.limit;
                    if (!string.IsNullOrEmpty(operation.cost)) line += " · " + operation.cost;
                    // The reason is appended only for unavailable actions, which are also greyed.
                    if (!operation.available && !string.IsNullOrEmpty(operation.reason)) line += " · " + operation.reason;
                    Label text = Label(line, 24); text.ForeColor = operation.available ? PowerTheme.Ink : PowerTheme.Muted; card.Controls.Add(text);
                }
            BattleEggPreview preview = egg.preview;
            FlowLayoutPanel outlook = Card("孵出预期");
            if (preview == null) outlook.Controls.Add(Label("孵化开始后显示预期。", 26));
            else
            {
                // A goal of zero or less hides the quality progress line.
                if (preview.goal > 0) outlook.Controls.Add(Label("品质进度 " + egg.qualityProgress + " / " + preview.goal, 24));
                if (!string.IsNullOrEmpty(preview.tendency)) outlook.Controls.Add(Label("资质倾向 · " + preview.tendency, 24));
                if (!string.IsNullOrEmpty(preview.growth)) outlook.Controls.Add(Label("成长 · " + preview.growth, 24));
                if (!string.IsNullOrEmpty(preview.skill)) outlook.Controls.Add(Label("技能 · " + preview.skill, 24));
                outlook.Controls.Add(Label("成长加成 +" + egg.care.ToString("0.000") + " · 资质加成 +" + egg.enlighten.ToString("0.0"), 24));
                foreach (BattleAptPreview aptitude in preview.aptitudes)
                    outlook.Controls.Add(Label(aptitude.name + "  " + aptitude.text + (string.IsNullOrEmpty(aptitude.bonus) ? "" : "  " + aptitude.bonus), 24));
                // The note gets a double-height label so a longer server note has room for a
                // second line.
                if (!string.IsNullOrEmpty(preview.note)) { Label note = Label(preview.note, 44); note.ForeColor = PowerTheme.Muted; outlook.Controls.Add(note); }
            }
            FlowLayoutPanel records = Card("培养记录");
            if (egg.records.Count == 0) records.Controls.Add(Label("还没有培养记录。", 26));
            // Newest first and at most twelve; at is Unix milliseconds shown in local time, and
            // the phase is shown one-based.
            foreach (BattleCultivation record in egg.records.OrderByDescending(r => r.at).Take(12))
                records.Controls.Add(Label(DateTimeOffset.FromUnixTimeMilliseconds(record.at).LocalDateTime.ToString("MM-dd HH:mm") + " · 第 " + (record.phase + 1) + " 阶段 · " + record.text + (string.IsNullOrEmpty(record.cost) ? "" : " · " + record.cost), 24));
        }

        /// <summary>
        /// The pets tab: a roster to pick the pet shown, the pet's stage (scene, name, rename and
        /// release, sub-tabs), the actions, then the sub-tab 属性, 资质 or 技能. The header part is
        /// rebuilt only when what it shows changed.
        /// </summary>
        private void RenderPets()
        {
            // With no pets the header cache is not touched; any pet arriving later gives a
            // different key, so the next render rebuilds the header.
            if (state.pets.Count == 0)
            {
                Clear();
                Card("我的宠物").Controls.Add(Label("还没有宠物，先去孵化一只吧。", 30));
                return;
            }
            // Keeps the shown pet across renders while it still exists; otherwise falls back to
            // the active pet if it is in the list, then to the first pet.
            if (petId == null || !state.pets.Any(p => p.id == petId)) petId = state.pets.Any(p => p.id == state.selected) ? state.selected : state.pets[0].id;
            BattlePet pet = state.pets.First(p => p.id == petId);
            // Any unknown or empty tab value falls back to the skills sub-tab.
            if (petTab != "attributes" && petTab != "aptitudes") petTab = "skills";
            // The key covers everything the roster and stage display (the whole pet, which pet is
            // active, the card width and each pet's id, name, species and origin); skillId and
            // petTab are left out, so switching sub-tab or skill never rebuilds the header.
            string shell = MessengerStore.Json().Serialize(new
            {
                pet, state.selected, width = CardWidth, count = state.pets.Count,
                roster = state.pets.Select(p => p.id + ":" + p.name + ":" + p.species + ":" + p.origin)
            });
            // Reuse also requires every saved header control to be undisposed and still a child of
            // content; if something else cleared the content, the header is rebuilt.
            if (shell == petShellKey && petHeader.All(c => !c.IsDisposed && c.Parent == content))
            {
                // ToArray snapshots the list first because disposing a control removes it from
                // content.Controls during the loop; only the previous sub-tab body is removed.
                foreach (Control item in content.Controls.Cast<Control>().Where(c => !petHeader.Contains(c)).ToArray()) item.Dispose();
            }
            else
            {
                Clear();
                PetRoster(pet);
                PetStage(pet);
                // Taken right after the roster and stage are built, so the snapshot holds exactly
                // the header controls that later renders keep.
                petHeader = content.Controls.Cast<Control>().ToList();
                petShellKey = shell;
            }
            // petTabs is the panel made by PetStage, either just now or on the render that built
            // the kept header; each tab's Tag holds its key.
            foreach (BattleButton item in petTabs.Controls.OfType<BattleButton>()) item.Selected = (string)item.Tag == petTab;
            if (petTab == "attributes") PetAttributes(pet);
            else if (petTab == "aptitudes") PetAptitudes(pet);
            else PetSkills(pet);
        }

        private void PetRoster(BattlePet shown)
        {
            FlowLayoutPanel card = Card("我的宠物 · " + state.pets.Count + " 只");
            BattleFlow roster = new BattleFlow { Name = "petRoster", Width = CardWidth - 30, Height = 108, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty };
            foreach (BattlePet item in state.pets)
            {
                BattlePet pet = item;
                BattleButton button = new BattleButton { Name = "pet-" + pet.id, Text = pet.name, OriginTag = BattlePetArt.Origin(pet), Icon = BattleImages.Portrait(pet.species), Selected = pet.id == shown.id, Size = new Size(76, 86), Margin = new Padding(3) };
                // Choosing another pet clears skillId so the new pet's skill tab starts on its
                // first tile.
                button.Click += (sender, e) => { petId = pet.id; skillId = ""; Render(); };
                roster.Controls.Add(button);
                // Scrolling is queued with BeginInvoke so it runs after the roster has been laid
                // out; it is skipped before the window has a handle, and the disposed check covers
                // a render that replaced the roster in the meantime.
                if (pet.id == shown.id && IsHandleCreated) BeginInvoke(new Action(() => { if (!roster.IsDisposed) roster.ScrollControlIntoView(button); }));
            }
            card.Controls.Add(roster);
        }

        private void PetStage(BattlePet pet)
        {
            int width = CardWidth;
            Panel stage = new Panel { Name = "petStage", Width = width, Height = 176, Margin = new Padding(0, 0, 0, 8), BackColor = PowerTheme.Surface };
            stage.Controls.Add(new BattleScene(pet.species, null) { Bounds = new Rectangle(12, 12, 180, 150) });
            // Text starts right of the 180-wide scene; textWidth keeps the name 150 px clear of
            // the right edge for the management controls, so a 700 px card leaves 344 px and a
            // longer name is ellipsized.
            int left = 206, textWidth = width - left - 150;
            stage.Controls.Add(new Label { Name = "petDisplayName", Text = pet.name, Bounds = new Rectangle(left, 12, textWidth, 30), Font = new Font(Font.FontFamily, 14, FontStyle.Bold), UseMnemonic = false, AutoEllipsis = true, ForeColor = PowerTheme.Ink });
            AddPetManagement(stage, pet, width - 12);
            string line = BattlePetArt.Origin(pet) + " · " + BattlePetArt.Quality(pet.quality) + "品质 · Lv." + pet.level + (pet.id == state.selected ? " · 出战中" : "");
            stage.Controls.Add(new Label { Text = line, Bounds = new Rectangle(left, 46, width - left - 12, 22), ForeColor = PowerTheme.Muted, UseMnemonic = false });
            stage.Controls.Add(new Label
            {
                Text = "成长 " + pet.growth.ToString("F3") + " · 经验 " + pet.experience + (pet.nextExperience > 0 ? " / " + pet.nextExperience : "") + " · 可分配 " + pet.freePoints + " 点",
                Bounds = new Rectangle(left, 70, width - left - 12, 22), ForeColor = PowerTheme.Muted, UseMnemonic = false
            });
            // Kept in a field so RenderPets can update the tab highlight without rebuilding the
            // stage.
            petTabs = new FlowLayoutPanel { Name = "petTabs", Bounds = new Rectangle(left, 124, width - left - 12, 40), WrapContents = false, Margin = Padding.Empty };
            foreach (string[] entry in new[] { new[] { "attributes", "属性" }, new[] { "aptitudes", "资质" }, new[] { "skills", "技能" } })
            {
                string key = entry[0];
                // Tag carries the tab key that RenderPets compares with petTab to mark the
                // selected tab.
                BattleButton button = new BattleButton { Text = entry[1], Tag = key, Size = new Size(72, 34), Margin = new Padding(0, 0, 6, 0) };
                button.Click += (sender, e) => { petTab = key; Render(); };
                petTabs.Controls.Add(button);
            }
            stage.Controls.Add(petTabs);
            // Draws the rounded border inset by half a pixel so the one-pixel line stays inside
            // the panel's bounds.
            stage.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Drawing2D.GraphicsPath path = PowerTheme.Round(new RectangleF(.5F, .5F, stage.Width - 1.5F, stage.Height - 1.5F), 12))
                using (Pen pen = new Pen(PowerTheme.Line)) e.Graphics.DrawPath(pen, path);
            };
            content.Controls.Add(stage);
            // The action row is added straight to content, not to the stage, and becomes part of
            // the cached header.
            FlowLayoutPanel actions = Row(content);
            actions.Margin = new Padding(0, 0, 0, 10);
            // Fusion needs at least two pets, so the button is disabled when there is only one.
            Button(actions, "合宠", ShowFusion, state.pets.Count >= 2);
            Button(actions, "养成道具", () => ShowItems("food", pet.id, null), true);
            Button(actions, "学习技能", () => ShowItems("books", pet.id, null), true);
            Button(actions, "技能图鉴", ShowSkillCatalog, true);
            // Offered only for pets that are not already the active one.
            if (pet.id != state.selected) Button(actions, "设为出战", async () => await ChooseStarter(pet), true);
        }

        private void PetAptitudes(BattlePet pet)
        {
            FlowLayoutPanel card = Card("资质");
            card.Controls.Add(AptitudeGrid(pet, CardWidth - 30));
            BattleSpecies species = catalog.species.FirstOrDefault(s => s.id == pet.species);
            // The cap is appended only when the species is in the catalog and defines a positive
            // cap.
            card.Controls.Add(Label("成长 " + pet.growth.ToString("F3") + (species != null && species.growthCap > 0 ? " / 上限 " + species.growthCap.ToString("F3") : ""), 26));
            // The yearly gene quota is shared by the six aptitude potions; one preview shows it.
            BattleGenePreview gene = pet.genePreviews.Values.FirstOrDefault(g => g.limit > 0);
            if (gene != null) { Label quota = Label("资质药今年剩余 " + gene.remaining + " / " + gene.limit + " 次", 26); quota.ForeColor = PowerTheme.Muted; card.Controls.Add(quota); }
        }

        /// <summary>
        /// The learned skills as tiles; choosing one only moves the highlight and the detail text,
        /// nothing else is rebuilt.
        /// </summary>
        private void PetSkills(BattlePet pet)
        {
            // Built fresh on each render, below the kept header.
            FlowLayoutPanel card = Card("已学技能");
            int width = CardWidth - 30;
            BattleFlow tiles = new BattleFlow { Name = "petSkills", Width = width, AutoSize = true, MaximumSize = new Size(width, 0), WrapContents = true, Margin = Padding.Empty };
            Label detail = new Label { Name = "petSkillDetail", Width = width, Height = 84, Margin = new Padding(0, 8, 0, 0), UseMnemonic = false, ForeColor = PowerTheme.Ink };
            foreach (BattleSkill owned in pet.skills)
            {
                // Owned skills missing from the catalog get no tile and cannot be chosen.
                BattleSkill skill = catalog.skills.FirstOrDefault(s => s.id == owned.id);
                if (skill == null) continue;
                // Copied per iteration so each tile's choose action refers to its own skill.
                BattleSkill entry = owned;
                BattleButton tile = new BattleButton { Name = "petSkill-" + owned.id, Text = skill.name, Tag = owned.id, Icon = BattleImages.Load("skills/" + owned.id + ".png", 48), Advanced = owned.tier == 2, Talent = IsTalent(pet.species, owned.id), Size = new Size(112, 92), Margin = new Padding(3) };
                // Choosing touches only the highlight, the detail label and skillId, which
                // survives later renders because it is not part of the header key.
                Action choose = () =>
                {
                    skillId = entry.id;
                    foreach (BattleButton other in tiles.Controls.OfType<BattleButton>()) other.Selected = other == tile;
                    detail.Text = (entry.tier == 2 ? "高级 · " : "") + skill.name + " · " + skill.type + (IsTalent(pet.species, entry.id) ? " · 天赋" : "") + "\r\n" + skill.description;
                };
                tile.Click += (sender, e) => choose();
                tiles.Controls.Add(tile);
                // The first tile is chosen as it is added, then a later tile whose id equals
                // skillId overrides it, so the remembered skill wins when the pet still has it.
                if (entry.id == skillId || tiles.Controls.Count == 1) choose();
            }
            card.Controls.Add(tiles);
            // Set after the loop since choose would otherwise have replaced it.
            if (tiles.Controls.Count == 0) detail.Text = "还没有学会技能，可用技能书学习。";
            card.Controls.Add(detail);
        }

        /// <summary>
        /// Every skill of the catalog with its icon; choosing one shows its type, description and
        /// whether books teach it. Skills no book teaches are marked special.
        /// </summary>
        private void ShowSkillCatalog()
        {
            if (catalog == null) return;
            // The countdown is paused for as long as the modal dialog blocks, and re-armed after
            // it closes.
            StopAdventureCountdown();
            using (PowerWindow dialog = new PowerWindow { Name = "skillCatalog", Text = "技能图鉴", ClientSize = new Size(760, 640), StartPosition = FormStartPosition.CenterParent })
            {
                BattleFlow grid = new BattleFlow { Name = "skillCatalogGrid", Bounds = new Rectangle(16, 52, 480, 572), AutoScroll = true };
                PictureBox art = new PictureBox { Bounds = new Rectangle(590, 60, 64, 64), SizeMode = PictureBoxSizeMode.Zoom };
                Label count = new Label { Bounds = new Rectangle(510, 132, 234, 22), ForeColor = PowerTheme.Muted, TextAlign = ContentAlignment.MiddleCenter, Text = "共 " + catalog.skills.Count + " 个技能" };
                Label detail = new Label { Name = "skillCatalogDetail", Bounds = new Rectangle(510, 162, 234, 380), UseMnemonic = false, ForeColor = PowerTheme.Ink };
                Label legend = new Label { Bounds = new Rectangle(510, 552, 234, 66), ForeColor = PowerTheme.Muted, Text = "标有「特殊」的是特殊技能：没有技能书，只能天生获得或合宠继承。" };
                // Holds the first tile's choose action so the dialog opens with that skill shown;
                // it stays null for an empty catalog.
                Action first = null;
                foreach (BattleSkill item in catalog.skills)
                {
                    BattleSkill skill = item;
                    BattleButton tile = new BattleButton { Name = "catalogSkill-" + skill.id, Text = skill.name, Tag = skill.id, Icon = BattleImages.Load("skills/" + skill.id + ".png", 48), Special = skill.Special, Size = new Size(106, 92), Margin = new Padding(3) };
                    Action choose = () =>
                    {
                        foreach (BattleButton other in grid.Controls.OfType<BattleButton>()) other.Selected = other == tile;
                        // Load hands back a new bitmap owned by the caller, so the previous one is
                        // disposed before it is replaced.
                        if (art.Image != null) art.Image.Dispose();
                        art.Image = BattleImages.Load("skills/" + skill.id + ".png", 64);
                        detail.Text = skill.name + (skill.Special ? " · 特殊技能" : "") + "\r\n" + skill.type + "\r\n\r\n" + skill.description + "\r\n\r\n" +
                            (skill.book ? "可用技能书学习" + (skill.advanced ? "，另有高级技能书" : "") : "没有技能书");
                    };
                    tile.Click += (sender, e) => choose();
                    grid.Controls.Add(tile);
                    if (first == null) first = choose;
                }
                dialog.Controls.AddRange(new Control[] { grid, art, count, detail, legend });
                // Run after the controls are in the dialog so the first tile's highlight and
                // detail are set before it is shown.
                if (first != null) first();
                dialog.ShowDialog(this);
                // The last loaded image belongs to this method and is disposed once the dialog has
                // closed.
                if (art.Image != null) art.Image.Dispose();
            }
            ArmAdventureCountdown();
        }
    }
}
