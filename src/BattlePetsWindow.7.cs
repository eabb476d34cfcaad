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
        private async void OpenRelease(BattlePet pet)
        {
            PowerWindow dialog = new PowerWindow(){Text = "放生宠物", Width = 440, Height = 204, StartPosition = FormStartPosition.CenterParent, Themed = false, MinimizeBox = false, MaximizeBox = false, SurfaceColor = PowerTheme.Surface};
            Label prompt = new Label(){Text = "请输入“你快滚吧”确认放生。", Left = 26, Top = 48, Width = 388, Height = 26};
            TextBox input = new TextBox(){Left = 26, Top = 82, Width = 194, Height = 30, BorderStyle = BorderStyle.None, BackColor = PowerTheme.Surface, ForeColor = PowerTheme.Ink, Font = Font};
            BattleButton submit = new BattleButton(){Text = "确认放生", Top = 124, Width = 104, Height = 34, Color = Color.FromArgb(232, 61, 65)};
            BattleButton cancel = BattleButton.CreateFeedback("取消", 148, 124, 104, 34);
            dialog.Controls.Add(new BattleRoundedPanel(){Left = 18, Top = 74, Width = 204, Height = 46, Radius = 14, Color = BattleTheme.Surface, BorderColor = BattleTheme.Soft, BorderWidth = 3, Feather = 3});
            DisableToolTip(input);
            Label feedback = new Label(){Text = "放生后将永久移除这只宠物", Left = 234, Top = 70, Width = 180, Height = 54, ForeColor = BattleTheme.Weak};
            dialog.Controls.AddRange(new Control[] { prompt, input, feedback, submit, cancel });
            dialog.CancelButton = cancel;
            cancel.Click += (sender, e) => dialog.Close();
            bool sending = false;
            void Update()
            {
                // This is an exact comparison with no trimming, so extra spaces around the phrase
                // keep submit disabled.
                bool confirmed = input.Text == "你快滚吧";
                submit.Enabled = !sending && confirmed;
                feedback.Text = confirmed ? "确认后将永久移除这只宠物。" : "请输入指定文字后确认放生。";
            }
            input.TextChanged += (sender, e) => Update();
            async void Submit(object sender, EventArgs e)
            {
                // Stops a second send when Submit fires again before the first request finishes.
                if (sending || !submit.Enabled)
                {
                    return;
                }
                sending = true;
                input.Enabled = cancel.Enabled = submit.Enabled = false;
                Dictionary<string, object> payload = With("petId", pet.id);
                // Sends the name as it was when the dialog opened, along with the typed phrase.
                payload["expectedName"] = pet.name;
                payload["confirmation"] = input.Text;
                if (await Send("release", payload))
                {
                    // The dialog may already be closed and disposed by the time the request
                    // returns. Its controls must not be touched then.
                    if (dialog.IsDisposed)
                    {
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                    return;
                }
                if (dialog.IsDisposed)
                {
                    return;
                }
                sending = false;
                input.Enabled = cancel.Enabled = true;
                Update();
                // This must come after Update(), because Update() rewrites feedback.Text and would
                // hide the failure message.
                feedback.Text = notice.Text;
            }
            submit.Click += Submit;
            // While a request is in flight, closing is refused unless Current is false or the
            // result is already OK. The IsDisposed checks after the await cover the cases where
            // the window still closes.
            dialog.FormClosing += (sender, e) => { if (sending && Current && dialog.DialogResult != DialogResult.OK){e.Cancel=true;} };
            dialog.Shown += (sender, e) => { input.Focus(); };
            // ShowDialog blocks until the dialog closes. State is refreshed only after a
            // successful release.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                await RefreshState();
            }
        }


        private async void OpenRename(BattlePet pet)
        {
            PowerWindow dialog = new PowerWindow(){Text = "重命名", Width = 440, Height = 206, StartPosition = FormStartPosition.CenterParent, Themed = false, MinimizeBox = false, MaximizeBox = false, SurfaceColor = PowerTheme.Surface};
            Label prompt = new Label(){Text = "输入 1 至 7 个字符。", Left = 26, Top = 48, Width = 388, Height = 26};
            TextBox input = new TextBox(){Text = pet.name, Left = 26, Top = 82, Width = 194, Height = 30, BorderStyle = BorderStyle.None, BackColor = PowerTheme.Surface, ForeColor = PowerTheme.Ink, Font = Font};
            BattleButton submit = new BattleButton(){Text = "修改", Top = 124, Width = 104, Height = 34};
            BattleButton cancel = BattleButton.CreateFeedback("取消", 148, 124, 104, 34);
            dialog.Controls.Add(new BattleRoundedPanel(){Left = 18, Top = 74, Width = 204, Height = 46, Radius = 14, Color = BattleTheme.Surface, BorderColor = BattleTheme.Soft, BorderWidth = 3, Feather = 3});
            DisableToolTip(input);
            Label feedback = new Label(){Left = 234, Top = 70, Width = 180, Height = 54, ForeColor = BattleTheme.Weak};
            dialog.Controls.AddRange(new Control[] { prompt, input, feedback, submit, cancel });
            dialog.CancelButton = cancel;
            cancel.Click += (sender, e) => dialog.Close();
            bool sending = false;
            // The name is trimmed and normalized to NFC, so validation and the payload see the
            // same string. If Normalize throws (for example on an unpaired surrogate), the result
            // is an empty string.
            Func<string> name = () => { try { return input.Text.Trim().Normalize(NormalizationForm.FormC); } catch { return ""; } };
            void Update()
            {
                string value = name();
                int length = PetNameLength(value);
                // The name must be 1 to 7 long as counted by PetNameLength. Control, format,
                // line-separator and paragraph-separator characters are rejected, so invisible or
                // layout-changing characters cannot pass.
                submit.Enabled = !sending && length > 0 && length <= 7 && !Regex.IsMatch(value, "[\\p{Cc}\\p{Cf}\\p{Zl}\\p{Zp}]");
                feedback.Text = length + " / 7 字";
            }
            input.TextChanged += (sender, e) => Update();
            async void Submit(object sender, EventArgs e)
            {
                if (sending || !submit.Enabled)
                {
                    return;
                }
                sending = true;
                input.Enabled = cancel.Enabled = submit.Enabled = false;
                Dictionary<string, object> payload = With("petId", pet.id);
                payload["expectedName"] = pet.name;
                payload["name"] = name();
                if (await Send("rename", payload))
                {
                    if (dialog.IsDisposed)
                    {
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                    return;
                }
                if (dialog.IsDisposed)
                {
                    return;
                }
                sending = false;
                input.Enabled = cancel.Enabled = true;
                Update();
                // This must follow Update(), which resets feedback to the length counter and would
                // overwrite the error.
                feedback.Text = notice.Text;
            }
            submit.Click += Submit;
            // Same close guard as the release dialog: no close while the rename request runs,
            // unless Current is false or the result is OK.
            dialog.FormClosing += (sender, e) => { if (sending && Current && dialog.DialogResult != DialogResult.OK){e.Cancel=true;} };
            dialog.Shown += (sender, e) => { input.Focus(); input.SelectAll(); };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                await RefreshState();
            }
        }

        private async void Render(PowerWindow dialog)
        {
            Label searchLabel = new Label(){Text = "搜索", Left = 18, Top = 54, Width = 174, Height = 20};
            PowerBubble searchHost = new PowerBubble();
            TextBox search = PowerBubble.Editor(searchHost, "输入宠物名称");
            ComboBox filter = new ComboBox(){Left = 18, Top = 118, Width = 174, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList};
            filter.Items.Add("all");
            foreach (string type in new[] { "金", "木", "水", "火", "土" })
            {
                filter.Items.Add(type);
            }
            filter.SelectedIndex = 0;
            Label count = new Label(){Left = 18, Top = 156, Width = 174, Height = 24, ForeColor = PowerTheme.Muted};
            BattleFlow list = new BattleFlow(){Left = 15, Top = 184, BackColor = PowerTheme.Panel};
            BattleFlow detail = new BattleFlow(){Left = 213, Top = 54, BackColor = PowerTheme.Field};
            string selected = null;
            void RenderDetail()
            {
                detail.SuspendLayout();
                // Iterate over a copy, because disposing a child removes it from Controls and
                // would skip entries in the live collection.
                foreach (Control child in detail.Controls.Cast<Control>().ToArray())
                {
                    child.Dispose();
                }
                BattleSpecies species = System.Linq.Enumerable.FirstOrDefault(catalog.species, s => s.id == selected);
                int innerWidth = detail.ClientSize.Width - 28;
                if (species == null)
                {
                    detail.Controls.Add(new Label(){Text = "没有符合条件的宠物", Width = innerWidth, Height = 40});
                    detail.ResumeLayout();
                    return;
                }
                detail.Controls.Add(new Label(){Name = "catalogPetName", Text = species.name, Font = new Font(Font.FontFamily, 17, FontStyle.Bold), Width = innerWidth, Height = 34, UseMnemonic = false});
                int owned = System.Linq.Enumerable.Count(state.pets, p => p.species == species.id);
                detail.Controls.Add(new Label(){Text = species.bias + (owned > 0 ? " · 已拥有 " + owned + " 只" : ""), Width = innerWidth, Height = 25, ForeColor = PowerTheme.Muted});
                BattleScene scene = new BattleScene(species.id, null){Width = innerWidth, Height = 120, Margin = new Padding(0,0,0,8)};
                detail.Controls.Add(scene);
                // A cap of 0 or below means no data. Otherwise it shows three decimals, so 1.25
                // becomes "1.250".
                detail.Controls.Add(new Label(){Name = "catalogGrowth", Text = species.growthCap > 0 ? "成长上限  " + species.growthCap.ToString("F3") : "成长上限  暂无数据", Width = innerWidth, Height = 28});
                detail.Controls.Add(new Label(){Text = "资质上限", Width = innerWidth, Height = 23, Font = new Font(Font, FontStyle.Bold)});
                if (species.aptitudeCaps.Count > 0)
                {
                    TableLayoutPanel grid = new TableLayoutPanel(){Width = innerWidth, Height = 135, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty};
                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    // The grid has 2 columns and 3 rows, so only six keys fit. Index i goes to
                    // column i % 2 and row i / 2; for example, i = 3 lands in column 1, row 1.
                    for (int i = 0; i < AptKeys.Length; i++)
                    {
                        string key = AptKeys[i];
                        int value = species.aptitudeCaps.ContainsKey(key) ? species.aptitudeCaps[key] : 0;
                        // Each bar is scaled against the highest cap for this key across the whole
                        // catalog, with a missing key counted as 0. The sequence is never empty
                        // here, because species was found in catalog.species.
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
                BattleFlow skills = new BattleFlow(){Width = innerWidth, AutoSize = true, WrapContents = true, Margin = Padding.Empty};
                Label description = new Label(){Name = "catalogPetSkillDetail", Width = innerWidth, Height = 92, ForeColor = PowerTheme.Ink, UseMnemonic = false};
                foreach (BattleBirth birth in species.birth)
                {
                    BattleSkill skill = System.Linq.Enumerable.FirstOrDefault(catalog.skills, s => s.id == birth.id);
                    if (skill == null)
                    {
                        continue;
                    }
                    BattleBirth entry = birth;
                    // Four tiles fit per row. With innerWidth 400, each tile is (400 - 24) / 4 =
                    // 94 px wide.
                    BattleButton tile = new BattleButton(){Name = "catalogBirth-" + skill.id, Text = skill.name, Icon = BattleImages.Load("skills/" + skill.id + ".png", 64), Talent = birth.required, Special = skill.Special, Size = new Size((innerWidth - 24) / 4, 94), Margin = new Padding(3), AccessibleDescription = (birth.required ? "天赋 · " : "") + (skill.Special ? "特殊技能" : "")};
                    Action choose = () => { foreach (BattleButton other in skills.Controls.OfType<BattleButton>()){other.Selected=other==tile; other.Invalidate();} description.Text = skill.name + (entry.required ? " · 天赋" : "") + (skill.Special ? " · 特殊技能" : "") + "\r\n" + skill.description; };
                    tile.Click += (sender,e) => choose();
                    skills.Controls.Add(tile);
                    // Selects the first skill automatically, so the description is filled whenever
                    // at least one skill resolves.
                    if (skills.Controls.Count == 1) choose();
                }
                detail.Controls.Add(skills);
                detail.Controls.Add(description);
                detail.Controls.Add(new Label(){Text = "获取途径  宠物蛋孵化、合宠", Width = innerWidth, Height = 27, ForeColor = PowerTheme.Muted});
                detail.ResumeLayout();
                detail.AutoScrollPosition = Point.Empty;
            }
            void Draw()
            {
                // Index 0 ("all") skips the element test. The search matches the trimmed text
                // anywhere in the name, ignoring case, and a null name counts as empty.
                BattleSpecies[] species = catalog.species.Where(s => (filter.SelectedIndex == 0 || s.bias == Convert.ToString(filter.SelectedItem)) && (string.IsNullOrWhiteSpace(search.Text) || (s.name ?? "").IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
                // Keeps the current selection if it is still in the filtered set; otherwise it
                // picks the first match, or null when nothing matches.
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
                    tile.Click += (sender, e) => { selected = item.id; foreach (BattleButton child in list.Controls.OfType<BattleButton>()){child.Selected = ReferenceEquals(child, tile); child.Invalidate();} RenderDetail(); };
                    list.Controls.Add(tile);
                }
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
                // The list fills the height below its top at 184, with an 18 px margin. A 600 px
                // client height gives 600 - 202 = 398.
                list.SetBounds(15, 184, 194, dialog.ClientSize.Height - 202);
                // Detail starts at x = 213 and leaves 17 px on the right, so an 800 px client
                // width gives 570.
                detail.SetBounds(213, 54, dialog.ClientSize.Width - 230, dialog.ClientSize.Height - 70);
                // Every layout pass of the dialog rebuilds both the list and the detail panel.
                Draw();
            }
            void DrawList(object sender, EventArgs e) { Draw(); }
            search.TextChanged += DrawList; filter.SelectedIndexChanged += DrawList; dialog.Layout += (sender,e)=>Layout();
            // This first call populates the list and detail before the dialog is shown.
            dialog.Controls.AddRange(new Control[]{searchLabel,searchHost,filter,count,list,detail}); Layout();
            dialog.ShowDialog(this);
            // ShowDialog blocks, so these lines run only after the catalogue dialog has closed.
            toolTip.Active = true;
            ApplyUiText();
        }

        private async void OpenWheel(MessengerSession session)
        {
            // The wheel window is disposed when it closes, and state is refreshed whatever result
            // it returned.
            using (BattleWheelWindow dialog = new BattleWheelWindow(session))
            {
                dialog.ShowDialog(this);
            }
            await RefreshState();
        }
    }
}
