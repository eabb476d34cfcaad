/*
 * Builds the skill-book dialog for one pet. The books query joins the catalog's book skills with
 * the inventory counts and applies the tier filter. draw rebuilds the page grid and then calls
 * drawOwned and drawDetail. Tile, chip and paging clicks change the captured locals and call draw
 * again. Learning takes two clicks on use: the first arms a confirmation, and the second awaits
 * Send("learn"). The returned handler, attached to changed, closes the dialog when Current is
 * false and otherwise redraws when stateKey has moved on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop
{
    sealed partial class BattlePetsWindow : PowerWindow
    {
        /// <summary>
        /// Wires the skill-book dialog built by ShowSkillBooks for one pet: twenty books a page,
        /// the filter chips, the owned skills and the two-click learn. All paging, filter and
        /// selection state lives in locals captured by the lambdas below, so each dialog keeps its
        /// own state. Returns the handler it put on changed, for the caller to take off.
        private EventHandler BuildBookUi(string petId, PowerWindow dialog, Label petName, Label ownedHeading, BattleFlow ownedGrid, FlowLayoutPanel filters, BattleFlow grid, BattleButton previous, Label pageText, BattleButton next, PictureBox art, Label title, Label stock, Label description, Label feedback, BattleButton use)
        {
            string[] labels = { "全部", "普通", "高级" };
            int filter = 0; int page = 0; string selected = ""; string shownKey = null; string ownedKey = null;
            bool sending = false; bool confirmed = false; BookChoice chosen = null; Action drawOwned = null;
            // Each book skill yields a tier 1 entry, plus a tier 2 entry if it is advanced, with
            // Id "book:<skill>:<tier>". Only entries with a positive inventory count are kept.
            // Filter 0 keeps every tier, and filters 1 and 2 keep only that tier. For example, an
            // advanced skill with only its tier 2 book in stock, 3 copies, yields one choice with
            // Tier 2 and Count 3.
            Func<List<BookChoice>> books = () => catalog.skills
                .Where(s => s.book)
                .SelectMany(s => new[] { 1, 2 }.Where(t => t == 1 || s.advanced).Select(t => new BookChoice { Id = "book:" + s.id + ":" + t, Skill = s, Tier = t }))
                .Where(b => state.inventory.ContainsKey(b.Id) && state.inventory[b.Id] > 0 && (filter == 0 || b.Tier == filter))
                .Select(b => { b.Count = state.inventory[b.Id]; return b; }).ToList();
            Action drawDetail = null; Action draw = null;
            draw = () => {
                if (dialog.IsDisposed) return;
                // Recording the key shown lets redraw skip rebuilding when the state has not
                // changed since this draw.
                shownKey = stateKey;
                BattlePet pet = state.pets.FirstOrDefault(p => p.id == petId);
                if (pet == null) { dialog.Close(); return; }
                petName.Text = pet.name + " · " + BattlePetArt.Origin(pet) + " · Lv." + pet.level + "\r\n上方已学技能，下方选择技能书";
                // Twenty tiles per page, with the page count rounded up and never below 1: 41
                // books give 3 pages, and none gives 1. The page is clamped, so if stock drops to
                // 20 while on the second page, page becomes 0.
                drawOwned(); List<BookChoice> all = books(); int pages = Math.Max(1, (all.Count + 19) / 20); page = Math.Max(0, Math.Min(page, pages - 1));
                // A selection survives a redraw only if that book is still somewhere in the
                // filtered list, not only on the current page. Otherwise the selection and any
                // pending confirmation are dropped.
                chosen = all.FirstOrDefault(b => b.Id == selected); if (chosen == null) { selected = ""; confirmed = false; }
                grid.SuspendLayout();
                // Old tiles are disposed as well as removed, since every redraw replaces them.
                foreach (Control old in grid.Controls.Cast<Control>().ToArray()) { grid.Controls.Remove(old); old.Dispose(); }
                foreach (BookChoice book in all.Skip(page * 20).Take(20))
                {
                    BattleBookTile tile = new BattleBookTile(book.Skill, book.Tier, book.Count) { Name = "book-" + book.Id, Tag = book.Id, Selected = book.Id == selected, Size = new Size(78, 84), Margin = new Padding(3, 2, 3, 2) };
                    // Clicks are ignored while a learn request is in flight. Selecting a book
                    // resets the confirmation and re-marks every tile by comparing its Tag with
                    // the new selection.
                    tile.Click += (_, __) => { if (sending) return; chosen = book; selected = book.Id; confirmed = false; feedback.Text = ""; foreach (BattleBookTile other in grid.Controls.OfType<BattleBookTile>()) { other.Selected = Convert.ToString(other.Tag) == selected; other.Invalidate(); } drawDetail(); };
                    grid.Controls.Add(tile);
                }
                if (all.Count == 0) grid.Controls.Add(new Label { Text = "暂无此类技能书", Size = new Size(410, 80), TextAlign = ContentAlignment.MiddleCenter });
                // Both paging buttons stay disabled while sending. After a learn finishes, this is
                // where they are re-enabled.
                grid.ResumeLayout(); pageText.Text = (page + 1) + " / " + pages + " 页 · " + all.Count + " 种"; previous.Enabled = !sending && page > 0; next.Enabled = !sending && page + 1 < pages;
                // Chip Tags hold their filter index, so the chip whose index equals filter shows
                // as selected.
                foreach (BattleButton chip in filters.Controls) chip.Selected = (int)chip.Tag == filter; filters.Invalidate(true); drawDetail();
            };
            drawOwned = () => {
                BattlePet pet = state.pets.FirstOrDefault(p => p.id == petId); if (pet == null) return;
                // The key lists species and every skill id:tier, such as "x:a:1|b:2", so the owned
                // grid is rebuilt only when those change.
                string key = pet.species + ":" + string.Join("|", pet.skills.Select(s => s.id + ":" + s.tier)); if (key == ownedKey) return; ownedKey = key;
                ownedHeading.Text = "已学技能 · " + pet.skills.Count + " 个";
                ownedGrid.SuspendLayout();
                foreach (Control old in ownedGrid.Controls.Cast<Control>().ToArray()) { ownedGrid.Controls.Remove(old); old.Dispose(); }
                foreach (BattleSkill entry in pet.skills)
                {
                    BattleSkill skill = catalog.skills.FirstOrDefault(s => s.id == entry.id);
                    // Skills the catalog lacks get no tile, though the heading count above still
                    // includes them.
                    if (skill == null) continue;
                    string tag = entry.id + ":" + entry.tier;
                    ownedGrid.Controls.Add(new BattleOwnedSkillTile(skill, entry.tier, IsTalent(pet.species, entry.id)) { Name = "bookOwned-" + tag, Tag = tag, Size = new Size(72, 60), Margin = new Padding(3, 1, 3, 1) });
                }
                if (pet.skills.Count == 0) ownedGrid.Controls.Add(new Label { Text = "尚未学会技能", Size = new Size(390, 42) });
                ownedGrid.ResumeLayout();
            };
            drawDetail = () => {
                // A book counts as already known when the pet has the same skill at an equal or
                // higher tier. Owning tier 2 makes a tier 1 book already known.
                BattlePet pet = state.pets.FirstOrDefault(p => p.id == petId); bool already = pet != null && chosen != null && pet.skills.Any(s => s.id == chosen.Skill.id && s.tier >= chosen.Tier);
                // The previous picture is disposed before it is replaced, so changing the
                // selection does not leak bitmaps.
                if (art.Image != null) { art.Image.Dispose(); art.Image = null; } if (chosen != null) art.Image = BattleImages.Load("skills/" + chosen.Skill.id + ".png", 64);
                title.Text = chosen == null ? "选择一本技能书" : (chosen.Tier == 2 ? "高级 · " : "") + chosen.Skill.name;
                stock.Text = chosen == null ? "" : chosen.Skill.type + " · 持有 " + chosen.Count; description.Text = chosen == null ? "点击左侧图标查看技能详情。" : chosen.Skill.description;
                // The label follows a fixed precedence: sending first, then already known, then
                // confirmed, then the default.
                use.Enabled = !sending && chosen != null && pet != null && !already; use.Text = sending ? "正在学习…" : already ? "已掌握" : confirmed ? "确认学习" : "学习技能";
                // The already-known hint is written only into empty feedback, so the result text
                // copied in after a learn is not overwritten.
                if (already && string.IsNullOrEmpty(feedback.Text)) feedback.Text = "已掌握同级或更高级技能。"; else if (confirmed) feedback.Text = "学习可能随机替换已有技能。\r\n再次点击确认，或选择其他技能书取消。";
            };
            use.Click += async (s, e) => {
                // The first click only arms confirmed and redraws the detail, which shows the
                // warning. Only a second click with the same selection sends.
                if (sending || chosen == null) return; if (!confirmed) { confirmed = true; feedback.Text = ""; drawDetail(); return; }
                // The choice is captured before the await, because clicks and redraws can change
                // chosen meanwhile.
                BookChoice choice = chosen; sending = true; confirmed = false; filters.Enabled = grid.Enabled = previous.Enabled = next.Enabled = false; drawDetail();
                Dictionary<string, object> body = With("petId", petId); body["skillId"] = choice.Skill.id; body["tier"] = choice.Tier;
                await Send("learn", body);
                // If the dialog was disposed during the await, nothing more is touched. Otherwise
                // the inputs are re-enabled, the result text from notice is copied to feedback,
                // and draw refreshes the paging buttons.
                if (dialog.IsDisposed) return; sending = false; filters.Enabled = grid.Enabled = true; feedback.Text = notice.Text; draw();
            };
            for (int index = 0; index < labels.Length; index++) {
                // value copies index, because the for-loop variable is shared across iterations.
                // Capturing index directly would give 3 for every chip.
                BattleButton chip = new BattleButton { Text = labels[index], Name = "booksFilter" + index, Size = new Size(90, 30), Margin = new Padding(3, 0, 4, 0), Tag = index }; int value = index;
                chip.Click += (s, e) => { filter = value; page = 0; selected = ""; confirmed = false; feedback.Text = ""; draw(); }; filters.Controls.Add(chip);
            }
            // Paging clears the selection and confirmation, because the selected tile may not be
            // on the new page.
            previous.Click += (s, e) => { page--; selected = ""; confirmed = false; feedback.Text = ""; draw(); }; next.Click += (s, e) => { page++; selected = ""; confirmed = false; feedback.Text = ""; draw(); };
            // Closing is cancelled while a learn is in flight and Current holds. The redraw
            // handler closes the dialog once Current is false, and otherwise rebuilds only when
            // not sending and the state key differs from the one last drawn.
            dialog.FormClosing += (s, e) => { if (sending && Current) e.Cancel = true; }; EventHandler redraw = (s, e) => { if (!Current) dialog.Close(); else if (!sending && shownKey != stateKey) { confirmed = false; draw(); } }; changed += redraw;
            // The first draw fills the grids before the dialog is shown to the caller.
            draw();
            return redraw;
        }
    }
}
