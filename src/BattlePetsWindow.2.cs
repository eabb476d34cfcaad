using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace PowerDesktop {
internal sealed partial class BattlePetsWindow : PowerWindow {
 private FlowLayoutPanel FusionSkills(IEnumerable<BattleSkill> skills, int width, string species = null) {
  // Four tiles fit per row at 68 px each. For example, 5 skills need (5+3)/4 = 2 rows, which is
  // 136 px. No skills gives a height of 0.
  FlowLayoutPanel f = new FlowLayoutPanel { Width = width, Height = (skills.Count() + 3) / 4 * 68, WrapContents = true, Margin = Padding.Empty };
  foreach (var entry in skills) { var skill = catalog.skills.FirstOrDefault(v => v.id == entry.id); f.Controls.Add(new BattleButton { Text = skill == null ? entry.id : skill.name, Icon = BattleImages.Load("skills/" + entry.id + ".png", 48), Advanced = entry.tier == 2, Talent = IsTalent(species, entry.id), Size = new Size(82, 64), Margin = new Padding(2), TabStop = false }); }
  return f; }
 /// <summary>
 /// UseMnemonic is off so an ampersand in a pet name shows literally.
 /// </summary>
 private Label FusionLabel(string text, int x, int y, int width, int height) { return new Label { Text = text, Bounds = new Rectangle(x, y, width, height), UseMnemonic = false, ForeColor = PowerTheme.Ink }; }
 private Control FusionValues(string[] names, string[] values, int width) {
  // Names fill two columns row by row. values must have at least as many entries as names. Six
  // names give 3 rows, which is 60 px.
  TableLayoutPanel t = new TableLayoutPanel { Width = width, Height = (names.Length + 1) / 2 * 20, ColumnCount = 2, RowCount = (names.Length + 1) / 2, Margin = Padding.Empty };
  t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
  for (int i = 0; i < names.Length; i++) t.Controls.Add(new Label { Text = names[i] + "  " + values[i], Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false }, i % 2, i / 2);
  return t; }
 private Control FusionParent(BattlePet pet, string side, int height) {
  Panel panel = new Panel { Name = "fusionParent" + side, Size = new Size(370, height), BackColor = Color.FromArgb(255, 250, 244) };
  panel.Controls.Add(FusionLabel(pet.name + " · " + BattlePetArt.Origin(pet) + " · Lv." + pet.level, 12, 8, 346, 24));
  Bitmap b = BattlePetArt.Portrait(pet.species);
  // The bitmap is disposed together with the PictureBox. It does not dispose its Image on its own.
  PictureBox art = new PictureBox { Name = "fusionParentPortrait" + side, Image = b, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(123, 32, 124, 72) }; art.Disposed += (s, e) => { if (art.Image != null) art.Image.Dispose(); }; panel.Controls.Add(art);
  panel.Controls.Add(FusionLabel(BattlePetArt.Quality(pet.quality) + "品质    成长 " + pet.growth.ToString("F3"), 12, 108, 346, 22));
  panel.Controls.Add(FusionLabel("属性", 12, 134, 346, 22));
  string[] labels = { "气血", "魔法", "伤害", "防御", "灵力", "速度" };
  // pet.stats must hold all six keys, in the same order as labels.
  Control attrs = FusionValues(labels, new[] { "hp", "mp", "attack", "defense", "spirit", "speed" }.Select(k => pet.stats[k].ToString()).ToArray(), 346); attrs.Location = new Point(12, 156); panel.Controls.Add(attrs);
  panel.Controls.Add(FusionLabel("资质", 12, 220, 346, 22));
  Control grid = AptitudeGrid(pet, 346); grid.Location = new Point(12, 242); panel.Controls.Add(grid);
  panel.Controls.Add(FusionLabel("技能", 12, 384, 346, 22));
  FlowLayoutPanel skills = FusionSkills(pet.skills, 346, pet.species); skills.Location = new Point(10, 408); panel.Controls.Add(skills);
  return panel; }
 private void FusionComparison(Control box, BattlePet a, BattlePet b) {
  // Both parent panels get the height of the larger skill list, so they line up. For example, 5
  // and 2 skills give 420 + 2 × 68 = 556.
  int height = 420 + (Math.Max(a.skills.Count, b.skills.Count) + 3) / 4 * 68;
  Panel parents = new Panel { Name = "fusionComparison", Width = 756, Height = height, Margin = new Padding(0, 0, 0, 10) };
  // The right panel starts at 384, which is the 370 px width plus a 14 px gap.
  Control left = FusionParent(a, "Left", height), right = FusionParent(b, "Right", height); right.Left = 384;
  parents.Controls.Add(left); parents.Controls.Add(right); box.Controls.Add(parents); }
 /// <summary>
 /// A wild input keeps the preview level. Otherwise the result is a baby at Lv.0.
 /// </summary>
 private string FusionIdentity(FusionPreview data) { return data.origin == "wild" ? "包含野生宠物，结果为野生 · Lv." + data.level + "，属性点随机分配。" : "结果为宝宝 · Lv.0，属性点从头培养。"; }
 private void FusionOutcome(Control box, FusionPreview data) {
  // Skills are merged from the candidates and from every possible pet's required skills. One entry
  // per id is kept, with the highest tier. A skill listed at tier 1 and tier 2 therefore shows
  // once, as advanced.
  List<BattleSkill> skills = data.candidateSkills.Concat(data.possiblePets.SelectMany(p => p.requiredSkills)).GroupBy(s => s.id).Select(g => g.OrderByDescending(s => s.tier).First()).ToList();
  Panel panel = new Panel { Name = "fusionOutcome", Width = 756, Height = 150 + (skills.Count + 7) / 8 * 68, BackColor = Color.FromArgb(255, 250, 244), Margin = Padding.Empty };
  Label mystery = FusionLabel("?", 18, 15, 76, 76); mystery.Name = "fusionMystery"; mystery.Font = new Font(Font.FontFamily, 36, FontStyle.Bold); mystery.TextAlign = ContentAlignment.MiddleCenter; mystery.BackColor = Color.FromArgb(246, 231, 218); panel.Controls.Add(mystery);
  // possiblePets must not be empty here, because LINQ Min and Max throw on an empty sequence. The
  // growth range runs from the lowest minimum to the highest maximum.
  panel.Controls.Add(FusionLabel((data.origin == "wild" ? "野生" : "宝宝") + " · Lv." + data.level + "    成长范围 " + data.possiblePets.Min(p => p.growthMin).ToString("F3") + "～" + data.possiblePets.Max(p => p.growthMax).ToString("F3"), 112, 10, 620, 24));
  panel.Controls.Add(FusionLabel("资质范围", 112, 34, 620, 24));
  // Each aptitudeRanges entry is a pair of minimum and maximum. The shown range spans all
  // candidates.
  Control aptitudes = FusionValues(AptNames, AptKeys.Select(k => data.possiblePets.Min(p => p.aptitudeRanges[k][0]) + "～" + data.possiblePets.Max(p => p.aptitudeRanges[k][1])).ToArray(), 620); aptitudes.Location = new Point(112, 58); panel.Controls.Add(aptitudes);
  panel.Controls.Add(FusionLabel("可能出现的技能", 14, 126, 720, 22));
  // The helper sized this panel for 4 tiles per row. At 728 wide it holds 8, so the height is
  // recomputed. For example, 9 skills give 2 rows, which is 136 px.
  FlowLayoutPanel skillBox = FusionSkills(skills, 728, null); skillBox.Height = (skills.Count + 7) / 8 * 68; skillBox.Location = new Point(12, 148); panel.Controls.Add(skillBox);
  box.Controls.Add(panel); }
 private void ShowFusion() {
  // Two pets are required because the second picker defaults to index 1.
  if (state == null || state.pets.Count < 2) return;
  BattlePet completedPet = null;
  using (PowerWindow dialog = new PowerWindow { Text = "合宠", Name = "fusionDialog", ClientSize = new Size(820, Math.Min(860, Screen.FromControl(this).WorkingArea.Height - 40)), StartPosition = FormStartPosition.CenterParent }) {
   FusionPicker first = new FusionPicker { Name = "fusionFirst", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 58, 370, 30) };
   FusionPicker second = new FusionPicker { Name = "fusionSecond", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(404, 58, 370, 30) };
   // Both pickers list the same pets, with fusionTest pets first.
   foreach (var pet in state.pets.OrderByDescending(p => p.fusionTest)) { first.Items.Add(new FusionChoice { Pet = pet }); second.Items.Add(new FusionChoice { Pet = pet }); }
   // Both indexes are set before the SelectedIndexChanged handlers are attached, so no preview
   // request fires here. The guard above ensures index 1 exists.
   first.SelectedIndex = 0; second.SelectedIndex = 1;
   FlowLayoutPanel preview = new FlowLayoutPanel { Name = "fusionPreview", Bounds = new Rectangle(20, 98, 780, dialog.ClientSize.Height - 214), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
   Label warning = new Label { Name = "fusionWarning", Bounds = new Rectangle(22, dialog.ClientSize.Height - 108, 772, 54), ForeColor = PowerTheme.Accent, Text = "合宠将消耗两只宠物，请确认结果身份与等级。" };
   BattleButton submit = new BattleButton { Name = "fusionSubmit", Text = "合宠", Primary = true, Enabled = false, Bounds = new Rectangle(488, dialog.ClientSize.Height - 46, 286, 34) }, cancel = new BattleButton { Text = "取消", Bounds = new Rectangle(22, dialog.ClientSize.Height - 46, 150, 34) };
   dialog.Controls.AddRange(new Control[] { first, second, preview, warning, submit, cancel }); cancel.Click += (s, e) => dialog.Close();
   int sequence = 0; bool confirmed = false; bool submitting = false; FusionPreview data = null; string firstId = "", secondId = "";
   Action<string, int> line = delegate(string text, int y) { Panel row = new Panel { Width = preview.ClientSize.Width - 24, Height = 50 }; row.Controls.Add(new Label { Text = text, Bounds = new Rectangle(Math.Max(0, row.Width - 214), y, 214, 50), ForeColor = PowerTheme.Accent, TextAlign = ContentAlignment.MiddleRight }); preview.Controls.Add(row); };
   Func<Task> refresh = async delegate() {
    FusionChoice left = first.SelectedItem as FusionChoice, right = second.SelectedItem as FusionChoice;
    // State is reset before any await, so submit is disabled and the old preview data is cleared
    // the moment the selection changes.
    sequence++; int current = sequence; confirmed = false; data = null; firstId = left == null ? "" : left.Pet.id; secondId = right == null ? "" : right.Pet.id; preview.Controls.Clear(); warning.Text = "合宠将消耗两只宠物，请确认结果身份与等级。"; submit.Enabled = false;
    if (left == null || right == null || !left.Pet.choice || !right.Pet.choice || firstId == secondId) { line("请选择两只不同的可选宠物", 10); return; }
    line("正在本地验证候选结果...", 10);
    // When the selection changed during the await, sequence has moved past current and this
    // response is dropped. Only a valid preview sets confirmed and enables submit.
    try { var result = await PostPreview("/api/fusion/preview", new { firstPetId = firstId, secondPetId = secondId }); if (current != sequence) return; data = result.ok ? result.data : null; preview.Controls.Clear(); if (!result.ok) line(result.message, 10); else if (!data.valid) line(data.message + (data.reasonCode == "no_candidate_pet" ? "（未检测到可保留资质的候选结果）" : ""), 10); else { FusionComparison(preview, data.aPet, data.bPet); FusionOutcome(preview, data); line(data.possiblePets.Count + " 种候选结果 · " + data.candidateSkills.Count + " 个可继承技能 · " + FusionIdentity(data), 18); confirmed = true; submit.Enabled = true; } }
    catch (Exception error) { if (current == sequence) { preview.Controls.Clear(); line(error.Message, 10); } }
   };
   first.SelectedIndexChanged += delegate { var task = refresh(); }; second.SelectedIndexChanged += delegate { var task = refresh(); };
   // Before posting, the ids the last preview was built for are compared with the current picker
   // selection, so a stale preview cannot be confirmed. The submitting flag blocks a second post
   // while the first is still awaited.
   submit.Click += async (s, e) => { if (!confirmed || submitting || firstId != ((FusionChoice)first.SelectedItem).Pet.id || secondId != ((FusionChoice)second.SelectedItem).Pet.id) { warning.ForeColor = PowerTheme.Accent; warning.Text = "选择已变化，请重新查看结果预览"; return; } submitting = true; submit.Enabled = false; try { completedPet = Pet(await Post("/api/fusion", new { firstPetId = firstId, secondPetId = secondId })); dialog.Close(); } catch (Exception error) { warning.Text = error.Message; submit.Enabled = true; } finally { submitting = false; } };
   // Closing is cancelled while a fusion request is in flight, so the dialog is not disposed under
   // the awaiting handler. The first preview runs on Shown, not when SelectedIndex is set.
   dialog.FormClosing += (_, e) => { if (submitting) e.Cancel = true; }; dialog.Shown += async delegate { await refresh(); }; PowerTheme.Style(dialog); dialog.ShowDialog(this); }
  if (completedPet != null && Current) ShowFusionResult(completedPet); }
 private void ShowFusionResult(BattlePet pet) {
  int height = 420 + (pet.skills.Count + 3) / 4 * 68;
  // 160 px is added for the header and buttons, capped at 40 px under the work area.
  using (PowerWindow result = new PowerWindow { Name = "fusionResultDialog", Text = "合宠成功", ClientSize = new Size(430, Math.Min(height + 160, Screen.FromControl(this).WorkingArea.Height - 40)), StartPosition = FormStartPosition.CenterParent }) {
   result.Controls.Add(FusionLabel("已放入宠物背包", 22, 54, 390, 26));
   Panel scroll = new Panel { Bounds = new Rectangle(22, 88, 390, result.ClientSize.Height - 150), AutoScroll = true }; scroll.Controls.Add(FusionParent(pet, "Result", height)); result.Controls.Add(scroll);
   BattleButton close = new BattleButton { Name = "fusionResultClose", Text = "关闭", Bounds = new Rectangle(22, result.ClientSize.Height - 46, 174, 34) }; close.Click += (s, e) => result.Close();
   BattleButton view = new BattleButton { Name = "fusionResultView", Text = "查看宠物", Primary = true, Bounds = new Rectangle(212, result.ClientSize.Height - 46, 196, 34) };
   view.Click += delegate { petId = pet.id; petTab = "skills"; tab = "pets"; Render(); result.Close(); };
   result.Controls.AddRange(new Control[] { close, view }); PowerTheme.Style(result); result.ShowDialog(this); } }
 private void HatchResult(BattlePet pet) {
  var panel = Card("孵化成功 · " + pet.name); panel.Name = "hatchReveal"; int innerWidth = panel.Width - 30; panel.Controls.Add(Label(BattlePetArt.Origin(pet) + " · " + BattlePetArt.Quality(pet.quality) + "品质 · Lv." + pet.level + "    成长 " + pet.growth.ToString("F3"), 26));
  Panel summary = new Panel { Width = innerWidth, Height = 132, Margin = new Padding(0, 0, 0, 8) };
  summary.Controls.Add(new BattleScene(pet.species, null) { Bounds = new Rectangle(0, 0, 158, 128) });
  summary.Controls.Add(new Label { Text = "属性", Bounds = new Rectangle(176, 2, innerWidth - 176, 24), Font = new Font(Font, FontStyle.Bold) });
  string[] keys = { "hp", "mp", "attack", "defense", "spirit", "speed" }, names = { "气血", "魔法", "伤害", "防御", "灵力", "速度" };
  int pairWidth = (innerWidth - 176) / 2;
  // Stats fill two columns row by row. For example, index 3 lands in column 1, row 1, at y 62.
  for (int index = 0; index < keys.Length; index++) summary.Controls.Add(new Label { Name = "hatchStat-" + keys[index], Text = names[index] + "  " + pet.stats[keys[index]], Bounds = new Rectangle(176 + index % 2 * pairWidth, 33 + index / 2 * 29, pairWidth, 26) });
  panel.Controls.Add(summary);
  panel.Controls.Add(Label("资质", 25)); panel.Controls.Add(AptitudeGrid(pet, innerWidth));
  panel.Controls.Add(Label("技能", 25)); BattleFlow skills = new BattleFlow { Name = "hatchSkills", Width = innerWidth, AutoSize = true, Margin = Padding.Empty };
  Label detail = new Label { Name = "hatchSkillDetail", Width = innerWidth, Height = 76, Margin = new Padding(0, 8, 0, 0), UseMnemonic = false, ForeColor = PowerTheme.Ink };
  foreach (var owned in pet.skills) {
   // Skills not found in the catalog are left out here, unlike in FusionSkills, which shows the
   // id.
   BattleSkill skill = catalog.skills.FirstOrDefault(s => s.id == owned.id); if (skill == null) continue;
   // Selecting a tile clears the highlight on all other tiles. Four tiles fit per row.
   var tile = new BattleButton { Name = "hatchSkill-" + owned.id, Text = skill.name, Icon = BattleImages.Load("skills/" + owned.id + ".png", 64), Talent = IsTalent(pet.species, owned.id), Advanced = owned.tier == 2, Width = (innerWidth - 24) / 4, Height = 82, Margin = new Padding(3) }; Action select = delegate { foreach (var other in skills.Controls.OfType<BattleButton>()) { other.Selected = other == tile; other.Invalidate(); } detail.Text = (owned.tier == 2 ? "高级 · " : "") + skill.name + " · " + skill.type + "\r\n" + skill.description; }; tile.Click += delegate { select(); }; skills.Controls.Add(tile);
   // The first tile shown is selected so the detail label is not blank.
   if (skills.Controls.Count == 1) select(); }
  if (skills.Controls.Count == 0) detail.Text = "暂无技能"; panel.Controls.Add(skills); panel.Controls.Add(detail); }
 private void ShowGrowthItems(string id) {
  // The countdown is paused while this modal is open and re-armed after it closes.
  StopAdventureCountdown();
  using (PowerWindow dialog = new PowerWindow { Text = "养成道具", Name = "growthItemDialog", ClientSize = new Size(610, 710), StartPosition = FormStartPosition.CenterParent }) {
   PictureBox portrait = new PictureBox { Bounds = new Rectangle(18, 50, 96, 67), SizeMode = PictureBoxSizeMode.Zoom };
   Label petTitle = new Label { Bounds = new Rectangle(128, 61, 450, 48) };
   ComboBox filter = new ComboBox { Bounds = new Rectangle(18, 130, 204, 28), DropDownStyle = ComboBoxStyle.DropDownList };
   filter.Items.AddRange(new object[] { "全部道具", "经验口粮", "基因药物", "洗宠", "属性重置" }); filter.SelectedIndex = 0;
   BattleFlow list = new BattleFlow { Bounds = new Rectangle(18, 174, 226, 450), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
   PictureBox art = new PictureBox { Bounds = new Rectangle(365, 163, 84, 84), SizeMode = PictureBoxSizeMode.Zoom };
   Label itemName = new Label { Bounds = new Rectangle(264, 256, 328, 28), TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font, FontStyle.Bold) };
   Label desc = new Label { Bounds = new Rectangle(262, 293, 330, 45), TextAlign = ContentAlignment.MiddleCenter };
   Label preview = new Label { Bounds = new Rectangle(262, 344, 330, 100), TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font.FontFamily, 11), BackColor = Color.FromArgb(246, 235, 220), ForeColor = PowerTheme.Accent };
   Label quota = new Label { Bounds = new Rectangle(260, 456, 332, 42), TextAlign = ContentAlignment.MiddleCenter, ForeColor = PowerTheme.Muted };
   BattleButton use = new BattleButton { Name = "useGrowthItem", Text = "使用 1 个", Primary = true, Bounds = new Rectangle(278, 585, 298, 38) };
   Label feedback = new Label { Name = "itemFeedback", Bounds = new Rectangle(24, 639, 560, 56), ForeColor = PowerTheme.Accent, TextAlign = ContentAlignment.MiddleCenter };
   dialog.Controls.AddRange(new Control[] { portrait, petTitle, filter, list, art, itemName, desc, preview, quota, use, feedback });
   string selected = ""; bool sending = false, confirmingReset = false;
   NumericUpDown amount = new NumericUpDown { Name = "itemQuantity", Bounds = new Rectangle(326, 505, 128, 28), Minimum = 1, Maximum = 100000, Value = 1, TextAlign = HorizontalAlignment.Center };
   BattleButton less = new BattleButton { Text = "−", Name = "itemQuantityMinus", Bounds = new Rectangle(276, 502, 42, 32) }, more = new BattleButton { Text = "＋", Name = "itemQuantityPlus", Bounds = new Rectangle(462, 502, 42, 32) }; Panel quick = new Panel { Bounds = new Rectangle(276, 543, 298, 32) };
   dialog.Controls.AddRange(new Control[] { amount, less, more, quick });
   int revision = 0; bool adjusting = false; GrowthItemBatchResult batch = null;
   Func<Task> updateQuantity = async delegate {
    ItemView item = (ItemView)list.Controls.OfType<BattleButton>().FirstOrDefault(b => ((BattleButton)b).Tag is ItemView && ((ItemView)((BattleButton)b).Tag).id == selected)?.Tag; int count = item == null ? 0 : (int)Math.Max(0, Math.Floor(item.count));
    // revision is bumped before the await, which makes any earlier pending preview stale. Maximum
    // stays at least 1 because Minimum is 1. For example, a count of 3.7 gives Maximum 3, and a
    // count of 0 gives Maximum 1.
    amount.Maximum = Math.Max(1, count); revision++; adjusting = true; amount.Value = Math.Max(1, Math.Min(count, (int)amount.Value)); adjusting = false;
    // The server may report a different actualQuantity. It is clamped back into 1..count under
    // adjusting, so it does not trigger another preview. A response whose token is older than
    // revision is ignored.
    preview.Text = "正在预览..."; int token = revision; try { var result = await PostPreview("/api/items/" + selected + "/use/preview", new { petId = id, quantity = (int)amount.Value }, dialog); if (token != revision || selected == "") return; adjusting = true; amount.Value = Math.Max(1, Math.Min(count, (int)result.data.actualQuantity)); adjusting = false; preview.Text = result.data.preview; quota.Text = "剩余配额：喂养 " + result.data.resources.feedQuota + "  技能 " + result.data.resources.skillQuota + "  特性 " + result.data.resources.traitQuota; use.Enabled = result.ok; use.Text = result.ok ? "使用 " + amount.Value + " 个" : "配额不足"; } catch (Exception error) { if (token == revision && selected != "") { preview.Text = error.Message; quota.Text = "剩余配额：喂养 0  技能 0  特性 0"; use.Enabled = false; use.Text = "无法使用"; } }
   };
   // Only user edits start a preview. Changes made by code are wrapped in adjusting and skipped
   // here.
   amount.ValueChanged += delegate { if (!adjusting && amount.Value == 0 && amount.Maximum >= 1) amount.Value = 1; if (!adjusting) { var task = updateQuantity(); } };
   // Both buttons clamp to the allowed range because setting Value outside Minimum..Maximum throws
   // ArgumentOutOfRangeException.
   less.Click += delegate { amount.Value = Math.Max(amount.Minimum, amount.Value - 1); }; more.Click += delegate { amount.Value = Math.Min(amount.Maximum, amount.Value + 1); };
   // The quick buttons are 1, 5, 10 and 0, where 0 means the owned maximum. The value is clamped
   // to the owned count but never below 1. For example, choosing 10 with 3 owned sets 3.
   int offset = 0; foreach (int chosenValue in new[] { 1, 5, 10, 0 }) { int chosen = chosenValue; BattleButton b2 = new BattleButton { Name = "itemQuantityQuick-" + chosen, Text = chosen == 0 ? "最大" : chosen.ToString(), Bounds = new Rectangle(offset, 0, 68, 30) }; b2.Click += async delegate { int count = (int)Math.Max(0, Math.Floor(state.items.FirstOrDefault(v => v.id == selected)?.count ?? 0)); amount.Value = chosen == 0 ? Math.Max(1, count) : Math.Max(1, Math.Min(count, chosen)); var task = updateQuantity(); }; quick.Controls.Add(b2); offset += 75; }
   Action draw = null; draw = delegate {
    list.Controls.Clear(); var filterName = filter.SelectedItem == null ? "全部道具" : filter.SelectedItem.ToString();
    // item4Cost is 0 or 1. The tile is tinted when a usable, owned item meets four balances that
    // sum below that cost.
    foreach (var item in state.items.Where(v => filterName == "全部道具" || v.kind == filterName).OrderBy(v => v.sort)) { int item4Cost = item.usable ? Math.Min(1, (int)Math.Floor(item.count)) : 0; var tag = item; BattleButton b = new BattleButton { Text = item.name + " × " + FormatCoins(item.count), Icon = BattleImages.Load("items/" + item.id + ".png", 30), Tag = item, BackColor = item4Cost > 0 && state.player.balances.item1 + state.player.balances.item2 + state.player.balances.item3 + state.player.balances.item4 < item4Cost ? Color.FromArgb(248, 232, 232) : Color.White, Border = selected == item.id ? PowerTheme.Accent : PowerTheme.Line, Width = 218, Height = 58, Margin = new Padding(2) };
     // Maximum is set before Value so that Value 1 is always in range. Both are wrapped in
     // adjusting, so only the awaited updateQuantity call previews.
     b.Click += async delegate { selected = item.id; confirmingReset = false; foreach (var v in list.Controls.OfType<BattleButton>()) { v.Border = v == b ? PowerTheme.Accent : PowerTheme.Line;} art.Image = BattleImages.Load("items/" + item.id + ".png", 76); itemName.Text = item.name; desc.Text = item.description; bool inactive = !item.usable || (int)Math.Floor(item.count) < 1; quota.Text = "剩余配额：喂养 " + item.remaining.feedQuota + "  技能 " + item.remaining.skillQuota + "  特性 " + item.remaining.traitQuota; adjusting = true; amount.Maximum = Math.Max(1, (int)Math.Floor(item.count)); amount.Value = 1; adjusting = false; use.Enabled = !inactive; use.Text = inactive ? "无法使用" : (item.id == "ItemEndodermPotion" ? "确认洗宠" : "使用 1 个"); await updateQuantity(); }; list.Controls.Add(b);
     // While nothing is selected, the first button added is clicked. That sets selected, so later
     // items are not clicked. A selection hidden by the filter stays selected.
     if (selected == "") { BattleButton first = list.Controls.OfType<BattleButton>().FirstOrDefault(); if (first != null) first.PerformClick(); } }
   if (list.Controls.Count == 0) list.Controls.Add(Label("暂无道具", 11));
   };
   // The reset potion takes two clicks. The first only arms confirmingReset and returns before the
   // try. The second sends confirmReset true. The delayed reopen runs on the thread pool, so it
   // marshals back with BeginInvoke and reopens only if the dialog is still open on the same pet.
   filter.SelectedIndexChanged += delegate { draw(); }; use.Click += async delegate { if (selected == "" || sending || !use.Enabled) return; use.Enabled = false; bool reset = selected == "ItemEndodermPotion"; if (reset && !confirmingReset) { confirmingReset = true; feedback.ForeColor = PowerTheme.Accent; feedback.Text = "将把 " + petTitle.Text + " 的属性随机分给图鉴；再次点击确认。"; use.Text = "确认洗宠"; use.Enabled = true; return; } if (reset) { feedback.ForeColor = PowerTheme.Accent; feedback.Text = "确认后不可撤销"; } sending = true; try { batch = await Post("/api/items/" + selected + "/use", new { petId = id, quantity = (int)amount.Value, confirmReset = reset }); if (batch.results.Any(r => !r.compensated)) { await RefreshState(); itemName.Text = Items(batch).Trim(); desc.Text = "不会生成宠物，道具已返还。"; preview.Text = ""; feedback.ForeColor = PowerTheme.Accent; feedback.Text = "不会生成宠物，道具已返还。"; use.Text = "使用 1 个"; use.Enabled = true; confirmingReset = false; return; } await RefreshState(); if (dialog.IsDisposed || petId != id) { SaveState(); return; } ReloadPet(id); feedback.ForeColor = Color.FromArgb(63, 134, 82); string itemNames = Items(batch).Trim(); feedback.Text = "已使用 " + itemNames + "；至多 1 秒后刷新属性。"; itemName.Text = itemNames; desc.Text = "属性建议"; preview.Text = batch.guidance; quota.Text = "剩余配额：喂养 " + (int)batch.remaining.feedQuota + "  技能 " + (int)batch.remaining.skillQuota + "  特性 " + (int)batch.remaining.traitQuota; SaveState(); (reset ? Task.Delay(800) : Task.Delay(500)).ContinueWith(_ => BeginInvoke((Action)(() => { if (!dialog.IsDisposed && petId == id) { dialog.Close(); ShowGrowthItems(id); } }))); } catch (Exception error) { feedback.ForeColor = PowerTheme.Accent; feedback.Text = GameMessage(error.Message); use.Text = "重新尝试"; use.Enabled = true; } finally { sending = false; if (!feedback.Text.Contains("洗宠")) confirmingReset = false; } };
   draw(); dialog.ShowDialog(this);
   // The images loaded into the PictureBoxes are released here because the boxes do not dispose
   // them.
   if (portrait.Image != null) portrait.Image.Dispose(); if (art.Image != null) art.Image.Dispose();
  } ArmAdventureCountdown(); }
}
}
