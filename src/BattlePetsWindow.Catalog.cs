/*
 * Builds a modal species catalog with name search and type filter, and opens a wheel dialog.
 * RenderCatalog adds a search box, type filter, count label, tile list and detail panel to the
 * given dialog, then defines three local functions that share the selected species id. Layout
 * positions the controls and calls Draw. Draw filters the species, keeps or resets the selection,
 * rebuilds the tiles and calls RenderDetail, which rebuilds the detail panel. Typing, changing the
 * filter and resizing rerun this chain, while a tile click runs only RenderDetail. OpenWheel shows
 * a wheel dialog and awaits Poll once it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;

namespace PowerDesktop
{
    internal sealed partial class BattlePetsWindow : PowerWindow
    {
        /// <summary>
        /// The pet catalog inside dialog (built by ShowPetCatalog): name search, type filter, the
        /// species tiles and the selected species' growth cap, aptitude caps and birth skills.
        /// Shows the dialog.
        /// </summary>
        private void RenderCatalog(PowerWindow dialog)
        {
            Label searchLabel = new Label(){Text = "搜索", Left = 18, Top = 54, Width = 174, Height = 20};
            PowerBubble searchHost = new PowerBubble();
            // The text box is borderless and sits inside the bubble host, so its bounds are
            // relative to the host.
            TextBox search = new TextBox(){BorderStyle = BorderStyle.None, Bounds = new Rectangle(6, 6, 160, 18), AccessibleName = "搜索宠物名称"};
            searchHost.Controls.Add(search);
            ComboBox filter = new ComboBox(){Left = 18, Top = 118, Width = 174, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList};
            filter.Items.Add("全部类型");
            // The types are the catalog's own species biases, in catalog order.
            foreach (string type in catalog.species.Select(s => s.bias).Where(b => !string.IsNullOrEmpty(b)).Distinct())
            {
                filter.Items.Add(type);
            }
            // This is set before the change handlers are attached, so it does not trigger a Draw
            // on its own.
            filter.SelectedIndex = 0;
            Label count = new Label(){Left = 18, Top = 156, Width = 174, Height = 24, ForeColor = PowerTheme.Muted};
            BattleFlow list = new BattleFlow(){Left = 15, Top = 184, BackColor = PowerTheme.Panel, AutoScroll = true};
            BattleFlow detail = new BattleFlow(){Left = 213, Top = 54, BackColor = PowerTheme.Field, AutoScroll = true};
            // This is the id of the species shown in detail, shared by Draw, RenderDetail and the
            // tile click handlers; null means nothing is selected.
            string selected = null;
            void RenderDetail()
            {
                detail.SuspendLayout();
                // The children are copied with ToArray first, because disposing a control removes
                // it from this same collection during the loop.
                foreach (Control child in detail.Controls.Cast<Control>().ToArray())
                {
                    child.Dispose();
                }
                BattleSpecies species = System.Linq.Enumerable.FirstOrDefault(catalog.species, s => s.id == selected);
                // For example, a detail client width of 500 gives 472 pixels for each row of
                // content.
                int innerWidth = detail.ClientSize.Width - 28;
                if (species == null)
                {
                    detail.Controls.Add(new Label(){Text = "没有符合条件的宠物", Width = innerWidth, Height = 40});
                    detail.ResumeLayout();
                    return;
                }
                detail.Controls.Add(new Label(){Name = "catalogPetName", Text = species.name, Font = new Font(Font.FontFamily, 17, FontStyle.Bold), Width = innerWidth, Height = 34, UseMnemonic = false});
                // The owned count comes from the player's pets whose species id matches, and it is
                // shown only when at least one is owned.
                int owned = System.Linq.Enumerable.Count(state.pets, p => p.species == species.id);
                detail.Controls.Add(new Label(){Text = species.bias + (owned > 0 ? " · 已拥有 " + owned + " 只" : ""), Width = innerWidth, Height = 25, ForeColor = PowerTheme.Muted});
                BattleScene scene = new BattleScene(species.id, null){Width = innerWidth, Height = 120, Margin = new Padding(0,0,0,8)};
                detail.Controls.Add(scene);
                // A cap of zero or below shows the no-data text, and F3 prints three decimals, so
                // 1.2 shows as 1.200.
                detail.Controls.Add(new Label(){Name = "catalogGrowth", Text = species.growthCap > 0 ? "成长上限  " + species.growthCap.ToString("F3") : "成长上限  暂无数据", Width = innerWidth, Height = 28});
                detail.Controls.Add(new Label(){Text = "资质上限", Width = innerWidth, Height = 23, Font = new Font(Font, FontStyle.Bold)});
                if (species.aptitudeCaps.Count > 0)
                {
                    TableLayoutPanel grid = new TableLayoutPanel(){Width = innerWidth, Height = 135, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty};
                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    // Each key goes to column i % 2 and row i / 2, so index 4 lands in column 0,
                    // row 2. The three set rows give six cells.
                    for (int i = 0; i < AptKeys.Length; i++)
                    {
                        string key = AptKeys[i];
                        int value = species.aptitudeCaps.ContainsKey(key) ? species.aptitudeCaps[key] : 0;
                        // Each bar is scaled against the highest cap for the same key across the
                        // whole catalog, with missing keys counting as 0. The catalog cannot be
                        // empty here, because the species was just found in it.
                        int max = System.Linq.Enumerable.Max(catalog.species, s => s.aptitudeCaps.ContainsKey(key) ? s.aptitudeCaps[key] : 0);
                        grid.Controls.Add(new BattleAptitudeBar(){Name="catalogApt-"+key, Caption=AptNames[i], Value=value, Maximum=max, HideMaximum=true, Width=innerWidth/2-12, AccessibleName=AptNames[i]+"资质上限", AccessibleDescription=value.ToString()}, i % 2, i / 2);
                    }
                    detail.Controls.Add(grid);
                }
                else
                {
                    detail.Controls.Add(new Label(){Text = "资质上限  暂无数据", Width = innerWidth, Height = 30});
                }
                detail.Controls.Add(new Label(){Text = "天生技能", Width = innerWidth, Height = 23, Font = new Font(Font, FontStyle.Bold)});
                BattleFlow skills = new BattleFlow(){Width = innerWidth, AutoSize = true, MaximumSize = new Size(innerWidth, 0), WrapContents = true, Margin = Padding.Empty};
                Label description = new Label(){Name = "catalogPetSkillDetail", Width = innerWidth, Height = 92, ForeColor = PowerTheme.Ink, UseMnemonic = false};
                foreach (BattleBirth birth in species.birth)
                {
                    // Birth entries whose skill id is not in the catalog's skill list are skipped
                    // without a tile.
                    BattleSkill skill = System.Linq.Enumerable.FirstOrDefault(catalog.skills, s => s.id == birth.id);
                    if (skill == null)
                    {
                        continue;
                    }
                    BattleBirth entry = birth;
                    BattleButton tile = new BattleButton(){Name = "catalogBirth-" + skill.id, Text = skill.name, Icon = BattleImages.Load("skills/" + skill.id + ".png", 64), Talent = birth.required, Special = skill.Special, Size = new Size((innerWidth - 24) / 4, 94), Margin = new Padding(3), AccessibleDescription = (birth.required ? "天赋 · " : "") + (skill.Special ? "特殊技能" : "")};
                    // choose marks only this tile as selected, repaints every tile, and writes the
                    // name, tags and description into the shared label.
                    Action choose = () => { foreach (BattleButton other in skills.Controls.OfType<BattleButton>()){other.Selected=other==tile; other.Invalidate();} description.Text = skill.name + (entry.required ? " · 天赋" : "") + (skill.Special ? " · 特殊技能" : "") + "\r\n" + skill.description; };
                    tile.Click += (sender,e) => choose();
                    skills.Controls.Add(tile);
                    // The first tile added is selected at once, so the description never starts
                    // blank when the species has a known skill.
                    if (skills.Controls.Count == 1) choose();
                }
                detail.Controls.Add(skills);
                detail.Controls.Add(description);
                detail.Controls.Add(new Label(){Text = "获取途径  宠物蛋孵化、合宠", Width = innerWidth, Height = 27, ForeColor = PowerTheme.Muted});
                detail.ResumeLayout();
                // Each rebuild scrolls the detail panel back to the top.
                detail.AutoScrollPosition = Point.Empty;
            }
            void Draw()
            {
                // Index 0 (all types) skips the type test. The search matches the trimmed text
                // anywhere in the name, ignoring case, and a null name counts as empty.
                BattleSpecies[] species = catalog.species.Where(s => (filter.SelectedIndex == 0 || s.bias == Convert.ToString(filter.SelectedItem)) && (string.IsNullOrWhiteSpace(search.Text) || (s.name ?? "").IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
                // The current selection is kept while it still passes the filter. Otherwise it
                // moves to the first match, or to null when nothing matches, which makes
                // RenderDetail show the empty message.
                if (!System.Linq.Enumerable.Any(species, s => s.id == selected))
                {
                    selected = species.Length > 0 ? species[0].id : null;
                }
                list.SuspendLayout();
                foreach (Control child in list.Controls.Cast<Control>().ToArray())
                {
                    child.Dispose();
                }
                foreach (BattleSpecies item in species)
                {
                    BattleButton tile = new BattleButton(){Name = "catalogSpecies-" + item.id, Text = item.name, Icon = BattleImages.Portrait(item.id), Selected = selected == item.id, Size = new Size(80,76), Margin = new Padding(3)};
                    // A click changes only the selection marks and the detail panel. The list
                    // itself is not rebuilt.
                    tile.Click += (sender, e) => { selected = item.id; foreach (BattleButton child in list.Controls.OfType<BattleButton>()){child.Selected = ReferenceEquals(child, tile); child.Invalidate();} RenderDetail(); };
                    list.Controls.Add(tile);
                }
                // The count shows how many species pass the current filter and search, not the
                // catalog total.
                count.Text = "共 " + species.Length + " 种宠物";
                list.ResumeLayout();
                RenderDetail();
            }
            void Layout()
            {
                searchLabel.SetBounds(18, 54, 174, 20);
                searchHost.SetBounds(18, 77, 174, 30);
                filter.SetBounds(18, 118, 174, 28);
                count.SetBounds(18, 156, 174, 24);
                // The list fills the height left below the count. For example, a 600-pixel client
                // gives 398.
                list.SetBounds(15, 184, 194, dialog.ClientSize.Height - 202);
                detail.SetBounds(213, 54, dialog.ClientSize.Width - 230, dialog.ClientSize.Height - 70);
                Draw();
            }
            void DrawList(object sender, EventArgs e) { Draw(); }
            // Both the search box and the filter use the same handler, and a resize reruns Layout,
            // which redraws everything at the new size.
            search.TextChanged += DrawList; filter.SelectedIndexChanged += DrawList; dialog.Resize += (sender,e)=>Layout();
            // Calling Layout here makes the first Draw happen before the dialog is shown.
            dialog.Controls.AddRange(new Control[]{searchLabel,searchHost,filter,count,list,detail}); Layout();
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// This is async void, so nothing awaits it, and an exception from Poll goes to the
        /// synchronization context.
        /// </summary>
        private async void OpenWheel(MessengerSession session)
        {
            // The using block disposes the wheel dialog as soon as its modal loop ends, before
            // Poll runs.
            using (BattleWheelWindow dialog = new BattleWheelWindow(session))
            {
                dialog.ShowDialog(this);
            }
            await Poll();
        }
    }
}
