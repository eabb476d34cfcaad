/*
 * Builds the fusion dialogs and panels of the battle-pets window, along with the hatch-reveal card
 * and the growth-item dialog. ShowFusion lays out the two pet pickers, the preview area and the
 * buttons, then hands them to the closure objects FusionScope, FusionDialogScope and FusionForm,
 * whose handlers it attaches. After the modal dialog closes, it shows any pet left in
 * fusion.completedPet with ShowFusionResult. FusionLabel, FusionValues, FusionSkills and
 * FusionParent build fixed-position panels that the parent comparison, the outcome panel and the
 * result dialog all reuse. ShowGrowthItems stops the adventure countdown, runs a modal dialog
 * driven by ItemForm, and then arms the countdown again.
 */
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
 /// <summary>
 /// Height is rounded up to whole rows of four tiles at 68 px each, so 5 skills give (5+3)/4 = 2
 /// rows, or 136 px. A null species goes straight to IsTalent.
 /// </summary>
 private FlowLayoutPanel FusionSkills(IEnumerable<BattleSkill> skills, int width, string species = null) {
  FlowLayoutPanel f = new FlowLayoutPanel { Width = width, Height = (skills.Count() + 3) / 4 * 68, WrapContents = true, Margin = Padding.Empty };
  // A skill id missing from the catalog still gets a tile, showing the raw id as its text. Tier 2
  // marks the tile as Advanced.
  foreach (var entry in skills) { var skill = catalog.skills.FirstOrDefault(v => v.id == entry.id); f.Controls.Add(new BattleButton { Text = skill == null ? entry.id : skill.name, Icon = BattleImages.Load("skills/" + entry.id + ".png", 48), Advanced = entry.tier == 2, Talent = IsTalent(species, entry.id), Size = new Size(82, 64), Margin = new Padding(2), TabStop = false }); }
  return f; }
 /// <summary>
 /// UseMnemonic is off so an '&amp;' in a pet or skill name shows literally instead of becoming an
 /// access key.
 /// </summary>
 private Label FusionLabel(string text, int x, int y, int width, int height) { return new Label { Text = text, Bounds = new Rectangle(x, y, width, height), UseMnemonic = false, ForeColor = PowerTheme.Ink }; }
 /// <summary>
 /// Names and values pair by index, so values must be at least as long as names. Cell i goes to
 /// column i % 2 and row i / 2, so six names fill 3 rows of 20 px, and five names also take 3 rows
 /// with the last cell left empty.
 /// </summary>
 private Control FusionValues(string[] names, string[] values, int width) {
  TableLayoutPanel t = new TableLayoutPanel { Width = width, Height = (names.Length + 1) / 2 * 20, ColumnCount = 2, RowCount = (names.Length + 1) / 2, Margin = Padding.Empty };
  t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
  for (int i = 0; i < names.Length; i++) t.Controls.Add(new Label { Text = names[i] + "  " + values[i], Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false }, i % 2, i / 2);
  return t; }
 private Control FusionParent(BattlePet pet, string side, int height) {
  // The side suffix (Left, Right or Result) keeps control names distinct, and the height comes
  // from the caller so both halves of a comparison match.
  Panel panel = new Panel { Name = "fusionParent" + side, Size = new Size(370, height), BackColor = Color.FromArgb(255, 250, 244) };
  panel.Controls.Add(FusionLabel(pet.name + " · " + BattlePetArt.Origin(pet) + " · Lv." + pet.level, 12, 8, 346, 24));
  Bitmap b = BattlePetArt.Portrait(pet.species);
  // The box owns the bitmap Portrait returned and disposes it together with itself.
  PictureBox art = new PictureBox { Name = "fusionParentPortrait" + side, Image = b, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(123, 32, 124, 72) }; art.Disposed += (s, e) => { if (art.Image != null) art.Image.Dispose(); }; panel.Controls.Add(art);
  panel.Controls.Add(FusionLabel(BattlePetArt.Quality(pet.quality) + "品质    成长 " + pet.growth.ToString("F3"), 12, 108, 346, 22));
  panel.Controls.Add(FusionLabel("属性", 12, 134, 346, 22));
  string[] labels = { "气血", "魔法", "伤害", "防御", "灵力", "速度" };
  // The label array and the key array are in the same order, so each Chinese label sits next to
  // its stat.
  Control attrs = FusionValues(labels, new[] { "hp", "mp", "attack", "defense", "spirit", "speed" }.Select(k => pet.stats[k].ToString()).ToArray(), 346); attrs.Location = new Point(12, 156); panel.Controls.Add(attrs);
  panel.Controls.Add(FusionLabel("资质", 12, 220, 346, 22));
  Control grid = AptitudeGrid(pet, 346); grid.Location = new Point(12, 242); panel.Controls.Add(grid);
  panel.Controls.Add(FusionLabel("技能", 12, 384, 346, 22));
  // Skills start at y = 408, which is why callers size this panel as 420 plus 68 px per row of
  // four tiles.
  FlowLayoutPanel skills = FusionSkills(pet.skills, 346, pet.species); skills.Location = new Point(10, 408); panel.Controls.Add(skills);
  return panel; }
 private void FusionComparison(Control box, BattlePet a, BattlePet b) {
  // Uses the longer skill list of the two parents. With 6 and 3 skills the larger gives (6+3)/4 =
  // 2 rows, so 420 + 136 = 556 px.
  int height = 420 + (Math.Max(a.skills.Count, b.skills.Count) + 3) / 4 * 68;
  Panel parents = new Panel { Name = "fusionComparison", Width = 756, Height = height, Margin = new Padding(0, 0, 0, 10) };
  // The left panel is 370 px wide, so placing the right one at x = 384 leaves a 14 px gap.
  Control left = FusionParent(a, "Left", height), right = FusionParent(b, "Right", height); right.Left = 384;
  parents.Controls.Add(left); parents.Controls.Add(right); box.Controls.Add(parents); }
 /// <summary>
 /// Only the origin "wild" gives a wild result at the preview level; every other origin gives a
 /// Lv.0 baby.
 /// </summary>
 private string FusionIdentity(FusionPreview data) { return data.origin == "wild" ? "包含野生宠物，结果为野生 · Lv." + data.level + "，属性点随机分配。" : "结果为宝宝 · Lv.0，属性点从头培养。"; }
 private void FusionOutcome(Control box, FusionPreview data) {
  // Merges the candidate skills with every possible pet's required skills and keeps one entry per
  // id with its highest tier. An id seen at tier 1 and at tier 2 shows as tier 2, and ids keep the
  // order in which they first appear.
  List<BattleSkill> skills = data.candidateSkills.Concat(data.possiblePets.SelectMany(p => p.requiredSkills)).GroupBy(s => s.id).Select(g => g.OrderByDescending(s => s.tier).First()).ToList();
  // This panel fits eight tiles per row, so 9 skills give (9+7)/8 = 2 rows and a height of 150 +
  // 136 = 286.
  Panel panel = new Panel { Name = "fusionOutcome", Width = 756, Height = 150 + (skills.Count + 7) / 8 * 68, BackColor = Color.FromArgb(255, 250, 244), Margin = Padding.Empty };
  Label mystery = FusionLabel("?", 18, 15, 76, 76); mystery.Name = "fusionMystery"; mystery.Font = new Font(Font.FontFamily, 36, FontStyle.Bold); mystery.TextAlign = ContentAlignment.MiddleCenter; mystery.BackColor = Color.FromArgb(246, 231, 218); panel.Controls.Add(mystery);
  // possiblePets must not be empty, because Min and Max throw on an empty sequence. The growth
  // range runs from the smallest growthMin to the largest growthMax.
  panel.Controls.Add(FusionLabel((data.origin == "wild" ? "野生" : "宝宝") + " · Lv." + data.level + "    成长范围 " + data.possiblePets.Min(p => p.growthMin).ToString("F3") + "～" + data.possiblePets.Max(p => p.growthMax).ToString("F3"), 112, 10, 620, 24));
  panel.Controls.Add(FusionLabel("资质范围", 112, 34, 620, 24));
  // Each aptitude range runs from the lowest lower bound ([0]) to the highest upper bound ([1])
  // across all possible pets. AptNames and AptKeys pair by index.
  Control aptitudes = FusionValues(AptNames, AptKeys.Select(k => data.possiblePets.Min(p => p.aptitudeRanges[k][0]) + "～" + data.possiblePets.Max(p => p.aptitudeRanges[k][1])).ToArray(), 620); aptitudes.Location = new Point(112, 58); panel.Controls.Add(aptitudes);
  panel.Controls.Add(FusionLabel("可能出现的技能", 14, 126, 720, 22));
  // This overrides the four-per-row height FusionSkills set, because 728 px holds eight tiles of
  // 82 px plus 4 px margin (8 × 86 = 688).
  FlowLayoutPanel skillBox = FusionSkills(skills, 728, null); skillBox.Height = (skills.Count + 7) / 8 * 68; skillBox.Location = new Point(12, 148); panel.Controls.Add(skillBox);
  box.Controls.Add(panel); }
 private void ShowFusion() {
  // Fusion needs two pets, so the dialog never opens with fewer.
  if (state == null || state.pets.Count < 2) return;
  BattlePet completedPet = null;
  // Height is capped at 860 and at the screen's working area minus 40, and the lower controls
  // below are placed from this height so they stay visible.
  using (PowerWindow dialog = new PowerWindow { Text = "合宠", Name = "fusionDialog", ClientSize = new Size(820, Math.Min(860, Screen.FromControl(this).WorkingArea.Height - 40)), StartPosition = FormStartPosition.CenterParent }) {
   FusionPicker first = new FusionPicker { Name = "fusionFirst", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 58, 370, 30) };
   FusionPicker second = new FusionPicker { Name = "fusionSecond", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(404, 58, 370, 30) };
   // Both pickers list the same pets sorted by fusionTest, descending, and each picker gets its
   // own FusionChoice wrappers.
   foreach (var pet in state.pets.OrderByDescending(p => p.fusionTest)) { first.Items.Add(new FusionChoice { Pet = pet }); second.Items.Add(new FusionChoice { Pet = pet }); }
   // The guard above ensures index 1 exists, so the two pickers start on different pets.
   first.SelectedIndex = 0; second.SelectedIndex = 1;
   FlowLayoutPanel preview = new FlowLayoutPanel { Name = "fusionPreview", Bounds = new Rectangle(20, 98, 780, dialog.ClientSize.Height - 214), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
   Label warning = new Label { Name = "fusionWarning", Bounds = new Rectangle(22, dialog.ClientSize.Height - 108, 772, 54), ForeColor = PowerTheme.Accent, Text = "合宠将消耗两只宠物，请确认结果身份与等级。" };
   // Submit starts disabled.
   BattleButton submit = new BattleButton { Name = "fusionSubmit", Text = "合宠", Primary = true, Enabled = false, Bounds = new Rectangle(488, dialog.ClientSize.Height - 46, 286, 34) }, cancel = new BattleButton { Text = "取消", Bounds = new Rectangle(22, dialog.ClientSize.Height - 46, 150, 34) };
   // The closure classes hold the dialog's state and handlers: FusionForm previews the pair on every
   // change, arms the confirmation on the first submit and sends the fusion on the second.
   FusionScope fusion = new FusionScope { window = this }; FusionDialogScope scope = new FusionDialogScope { fusion = fusion, dialog = dialog };
   FusionForm form = new FusionForm { dialogScope = scope, fusion = fusion, first = first, second = second, preview = preview, warning = warning, submit = submit, cancel = cancel, firstId = "", secondId = "" };
   form.line = form.AddLine; form.refresh = form.RefreshPreview;
   dialog.Controls.AddRange(new Control[] { first, second, preview, warning, submit, cancel }); cancel.Click += scope.CloseDialog;
   first.SelectedIndexChanged += form.FirstChanged; second.SelectedIndexChanged += form.SecondChanged; submit.Click += form.Submit;
   // ShowDialog blocks until the dialog closes, so completedPet is read only after the handlers
   // finish. The using block then disposes the dialog.
   dialog.FormClosing += form.Closing; dialog.Shown += form.Retry; PowerTheme.Style(dialog); dialog.ShowDialog(this); completedPet = fusion.completedPet; }
  // The result dialog opens only when a fusion completed and Current is still true after the modal
  // dialog.
  if (completedPet != null && Current) ShowFusionResult(completedPet); }
 private void ShowFusionResult(BattlePet pet) {
  // Same height formula as the FusionParent layout, so the result panel fits its skill rows.
  int height = 420 + (pet.skills.Count + 3) / 4 * 68;
  using (PowerWindow result = new PowerWindow { Name = "fusionResultDialog", Text = "合宠成功", ClientSize = new Size(430, Math.Min(height + 160, Screen.FromControl(this).WorkingArea.Height - 40)), StartPosition = FormStartPosition.CenterParent }) {
   result.Controls.Add(FusionLabel("已放入宠物背包", 22, 54, 390, 26));
   // The 370-px result panel sits in a 390-px scrolling panel, so long skill lists scroll inside
   // the capped dialog.
   Panel scroll = new Panel { Bounds = new Rectangle(22, 88, 390, result.ClientSize.Height - 150), AutoScroll = true }; scroll.Controls.Add(FusionParent(pet, "Result", height)); result.Controls.Add(scroll);
   BattleButton close = new BattleButton { Name = "fusionResultClose", Text = "关闭", Bounds = new Rectangle(22, result.ClientSize.Height - 46, 174, 34) }; close.Click += (s, e) => result.Close();
   BattleButton view = new BattleButton { Name = "fusionResultView", Text = "查看宠物", Primary = true, Bounds = new Rectangle(212, result.ClientSize.Height - 46, 196, 34) };
   // Sets petId, petTab and tab before Render so the pets tab opens on this pet's skills, then
   // closes the dialog.
   view.Click += delegate { petId = pet.id; petTab = "skills"; tab = "pets"; Render(); result.Close(); };
   result.Controls.AddRange(new Control[] { close, view }); PowerTheme.Style(result); result.ShowDialog(this); } }
 private void HatchResult(BattlePet pet) {
  // innerWidth keeps 30 px of the card's width free for its padding.
  var panel = Card("孵化成功 · " + pet.name); panel.Name = "hatchReveal"; int innerWidth = panel.Width - 30; panel.Controls.Add(Label(BattlePetArt.Origin(pet) + " · " + BattlePetArt.Quality(pet.quality) + "品质 · Lv." + pet.level + "    成长 " + pet.growth.ToString("F3"), 26));
  Panel summary = new Panel { Width = innerWidth, Height = 132, Margin = new Padding(0, 0, 0, 8) };
  summary.Controls.Add(new BattleScene(pet.species, null) { Bounds = new Rectangle(0, 0, 158, 128) });
  summary.Controls.Add(new Label { Text = "属性", Bounds = new Rectangle(176, 2, innerWidth - 176, 24), Font = new Font(Font, FontStyle.Bold) });
  string[] keys = { "hp", "mp", "attack", "defense", "spirit", "speed" }, names = { "气血", "魔法", "伤害", "防御", "灵力", "速度" };
  int pairWidth = (innerWidth - 176) / 2;
  // Two stats per row: index % 2 picks the column and index / 2 the row at a 29 px pitch. Speed,
  // at index 5, lands in column 1 at y = 33 + 2 × 29 = 91.
  for (int index = 0; index < keys.Length; index++) summary.Controls.Add(new Label { Name = "hatchStat-" + keys[index], Text = names[index] + "  " + pet.stats[keys[index]], Bounds = new Rectangle(176 + index % 2 * pairWidth, 33 + index / 2 * 29, pairWidth, 26) });
  panel.Controls.Add(summary);
  panel.Controls.Add(Label("资质", 25)); panel.Controls.Add(AptitudeGrid(pet, innerWidth));
  panel.Controls.Add(Label("技能", 25)); BattleFlow skills = new BattleFlow { Name = "hatchSkills", Width = innerWidth, AutoSize = true, MaximumSize = new Size(innerWidth, 0), Margin = Padding.Empty };
  Label detail = new Label { Name = "hatchSkillDetail", Width = innerWidth, Height = 76, Margin = new Padding(0, 8, 0, 0), UseMnemonic = false, ForeColor = PowerTheme.Ink };
  foreach (var owned in pet.skills) {
   // Unlike FusionSkills, a skill missing from the catalog is skipped here and gets no tile.
   BattleSkill skill = catalog.skills.FirstOrDefault(s => s.id == owned.id); if (skill == null) continue;
   // Selecting a tile clears Selected on every other tile and repaints each one, then writes the
   // tier, name, type and description into the detail label.
   var tile = new BattleButton { Name = "hatchSkill-" + owned.id, Text = skill.name, Icon = BattleImages.Load("skills/" + owned.id + ".png", 64), Talent = IsTalent(pet.species, owned.id), Advanced = owned.tier == 2, Width = (innerWidth - 24) / 4, Height = 82, Margin = new Padding(3) }; Action select = delegate { foreach (var other in skills.Controls.OfType<BattleButton>()) { other.Selected = other == tile; other.Invalidate(); } detail.Text = (owned.tier == 2 ? "高级 · " : "") + skill.name + " · " + skill.type + "\r\n" + skill.description; }; tile.Click += delegate { select(); }; skills.Controls.Add(tile);
   // The first tile added is selected at once, so the detail label starts with a description.
   if (skills.Controls.Count == 1) select(); }
  // With no known skills the detail label shows a placeholder instead.
  if (skills.Controls.Count == 0) detail.Text = "暂无技能"; panel.Controls.Add(skills); panel.Controls.Add(detail); }
 private void ShowGrowthItems(string id) {
  // The countdown stays stopped while this modal dialog is open and is armed again after the using
  // block.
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
   // The quantity is held between 1 and 100000.
   NumericUpDown amount = new NumericUpDown { Name = "itemQuantity", Bounds = new Rectangle(326, 505, 128, 28), Minimum = 1, Maximum = 100000, Value = 1, TextAlign = HorizontalAlignment.Center };
   BattleButton less = new BattleButton { Text = "−", Name = "itemQuantityMinus", Bounds = new Rectangle(276, 502, 42, 32) }, more = new BattleButton { Text = "＋", Name = "itemQuantityPlus", Bounds = new Rectangle(462, 502, 42, 32) }; Panel quick = new Panel { Bounds = new Rectangle(276, 543, 298, 32) };
   dialog.Controls.AddRange(new Control[] { amount, less, more, quick });
   // ItemForm holds the dialog's state and handlers: Draw lists the growth items under the filter,
   // the quantity and the quick buttons ask /feed-preview again, and use sends feed (or the resets).
   ItemForm form = new ItemForm { dialogScope = new ItemDialogScope { dialog = dialog }, petScope = new ItemPetScope { window = this, id = id }, portrait = portrait, petTitle = petTitle, filter = filter, list = list, art = art, itemName = itemName, desc = desc, preview = preview, quota = quota, use = use, feedback = feedback, selected = "", amount = amount, less = less, more = more, quick = quick };
   // The quick buttons are 1, 5, 10 and 0, where 0 means the allowed maximum.
   int offset = 0; foreach (int chosenValue in new[] { 1, 5, 10, 0 }) { int chosen = chosenValue; BattleButton b2 = new BattleButton { Name = "itemQuantityQuick-" + chosen, Text = chosen == 0 ? "最大" : chosen.ToString(), Bounds = new Rectangle(offset, 0, 68, 30) }; b2.Click += new QuickAmount { items = form, chosen = chosen }.quick_Click; quick.Controls.Add(b2); offset += 75; }
   form.Bind();
   form.Draw(); dialog.ShowDialog(this);
   // A PictureBox does not dispose its Image, so whatever images remain after the dialog closes
   // are disposed here.
   if (portrait.Image != null) portrait.Image.Dispose(); if (art.Image != null) art.Image.Dispose();
  } ArmAdventureCountdown(); }
}
}
