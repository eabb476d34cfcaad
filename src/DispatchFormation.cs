/*
 * A dialog lets the user pick up to three pets for one dispatch task. It shows which of the task's
 * conditions the picked team meets and previews the bonus rewards that unlocks, then submits the
 * team through a supplied async callback. UpdateState takes each new BattleState: it may close the
 * dialog, prunes the selection, rebuilds the pet picker only when its fingerprint key changes, and
 * hands off to UpdateSelection to refresh slots, badges, rewards and buttons. While Send awaits
 * the callback, the sending flag blocks toggling, closing and re-entry. The other classes are
 * owner-drawn controls and shared paint helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class DispatchFormation : PowerWindow
    {
        /// <summary>
        /// Replaced on every UpdateState; UpdateSelection and the retry after a failed send read
        /// this latest snapshot.
        /// </summary>
        BattleState state;
        readonly DispatchTask task;
        readonly Func<DispatchTask, List<string>, Task<string>> submit;
        /// <summary>
        /// Pet ids in pick order, which decides the slot each pet fills; Toggle keeps the count at
        /// three or fewer.
        /// </summary>
        readonly List<string> selected = new List<string>();
        readonly BattleFlow body = new BattleFlow();
        readonly Panel slots = new Panel();
        readonly Label matched, count, feedback;
        /// <summary>
        /// One view per task condition, at the same index as task.conditions; UpdateSelection
        /// writes results by that shared index.
        /// </summary>
        readonly List<DispatchConditionView> conditions = new List<DispatchConditionView>();
        readonly DispatchRewards basic = new DispatchRewards();
        readonly DispatchRewards bonus = new DispatchRewards();
        readonly BattleFlow picker = new BattleFlow();
        readonly BattleButton start, cancel;
        /// <summary>
        /// True only while the submit callback is being awaited.
        /// </summary>
        bool sending;
        /// <summary>
        /// Serialized fingerprints of what the picker and the slots last showed, so each is rebuilt
        /// only when its content key changes.
        /// </summary>
        string petsKey = "", slotsKey = "";

        internal DispatchFormation(BattleState state, DispatchTask task, Func<DispatchTask, List<string>, Task<string>> submit)
        {
            this.state = state;
            this.task = task;
            this.submit = submit;
            Name = "dispatchFormation";
            Text = task.name + " · 选择队伍";
            Font = new Font("Microsoft YaHei UI", 10F);
            // Height is 730 or the primary screen's working height minus 40, whichever is smaller.
            ClientSize = new Size(600, Math.Min(730, Screen.PrimaryScreen.WorkingArea.Height - 40));
            StartPosition = FormStartPosition.CenterParent;

            // Leaves 50 px at the top for the painted title and 76 px at the bottom for feedback
            // and buttons; at height 730 the scrolling body is 604 px tall.
            body.SetBounds(20, 50, 560, ClientSize.Height - 126);
            body.AutoScroll = true;
            body.FlowDirection = FlowDirection.TopDown;
            body.WrapContents = false;
            Controls.Add(body);

            var row = new Panel { Width = 540, Height = 24 };
            DispatchArt.Label(row, "耗时 " + DispatchArt.Duration(task.durationMs), 0, 0, 260, 24, false);
            count = DispatchArt.Label(row, "", 350, 0, 190, 24, false);
            count.TextAlign = ContentAlignment.TopRight;
            body.Controls.Add(row);
            slots.Size = new Size(540, 118); slots.Margin = new Padding(0, 4, 0, 8);
            body.Controls.Add(slots);
            var condRow = new Panel { Width = 540, Height = 24 };
            DispatchArt.Label(condRow, "派遣加成", 0, 0, 250, 26, true);
            matched = DispatchArt.Label(condRow, "", 350, 3, 190, 24, false);
            matched.TextAlign = ContentAlignment.TopRight;
            body.Controls.Add(condRow);
            // This local shadows the conditions field, which is why the loop adds views through
            // this.conditions.
            var conditions = new DispatchPanel { Width = 540, Height = 94, Margin = new Padding(0, 0, 0, 8) };
            for (var i = 0; i < task.conditions.Count; i++)
            {
                // Rows sit 27 px apart, so three conditions end at 7 + 2 * 27 + 26 = 87 px, inside
                // the 94 px panel.
                var view = new DispatchConditionView { Bounds = new Rectangle(12, 7 + i * 27, 516, 26) };
                this.conditions.Add(view);
                conditions.Controls.Add(view);
            }
            body.Controls.Add(conditions);
            DispatchArt.Label(body, "奖励预览", 0, 0, 540, 24, true);

            {
                var rewards = new Panel { Width = 540, Height = 122, Margin = new Padding(0, 0, 0, 8) };
                var basicPanel = new DispatchPanel { Bounds = new Rectangle(0, 0, 266, 120) };
                var bonusPanel = new DispatchPanel { Bounds = new Rectangle(274, 0, 266, 120) };
                DispatchArt.Label(basicPanel, "基础奖励", 12, 8, 250, 24, false);
                DispatchArt.Label(bonusPanel, "加成奖励", 12, 8, 250, 24, false);
                basic.SetBounds(8, 29, 250, 86); bonus.SetBounds(8, 29, 250, 86);
                // Base rewards never change, so they are set once; the bonus list is refilled on
                // every selection change.
                basic.Set(task.baseRewards);
                basicPanel.Controls.Add(basic); bonusPanel.Controls.Add(bonus);
                rewards.Controls.AddRange(new Control[] { basicPanel, bonusPanel });
                body.Controls.Add(rewards);
            }

            DispatchArt.Label(body, "选择宠物", 0, 0, 540, 24, true);
            picker.Size = new Size(540, 144); picker.AutoScroll = true; picker.WrapContents = true;
            picker.FlowDirection = FlowDirection.LeftToRight;
            body.Controls.Add(picker);
            // Children still at the default Padding(3) get no margin; explicit margins keep their
            // top and bottom but lose left and right, so everything lines up at the body's left
            // edge.
            foreach (Control control in body.Controls)
            {
                control.Margin = control.Margin == new Padding(3)
                    ? Padding.Empty : new Padding(0, control.Margin.Top, 0, control.Margin.Bottom);
            }
            feedback = DispatchArt.Label(this, "", 22, ClientSize.Height - 75, 556, 23, false);
            feedback.ForeColor = PowerTheme.Accent;
            start = DispatchArt.Button(this, "开始派遣", 22, ClientSize.Height - 48, 356,
                async () => await Send(), true);
            start.Name = "dispatch-start";
            cancel = DispatchArt.Button(this, "取消", 390, ClientSize.Height - 48, 188, Close, false);
            // Rejects every close request, including the cancel button and UpdateState's Close,
            // while a submit is pending.
            FormClosing += (sender, e) => { if (sending) e.Cancel = true; };
            // Fills the picker, slots and condition badges for the first time.
            UpdateState(state);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The title is painted into the top strip that the body leaves free.
            DispatchPaint.Title(e.Graphics, Text, ClientSize.Width);
        }

        internal void UpdateState(BattleState next)
        {
            state = next;
            // The dialog closes if the task is no longer listed or has already started. During a
            // send, closing waits: Send closes on success, and on failure it calls UpdateState
            // again, which reaches this check.
            if (state.dispatch.tasks.All(t => t.id != task.id) ||
                state.dispatch.tasks.Any(t => t.id == task.id && t.started))
            {
                if (!sending) Close();
                return;
            }
            // Drops picks whose pet is gone or now occupied elsewhere; UpdateSelection looks each
            // id up with First, which would throw for a missing pet.
            selected.RemoveAll(id => state.pets.All(p => p.id != id) || state.dispatch.occupiedPetIds.Contains(id));
            // The key covers only the tile fields and the occupied ids, so other state changes
            // keep the existing tiles.
            var petsNext = DispatchArt.Key(new
            {
                pets = state.pets.Select(p => new { p.id, p.species, p.name, p.level, p.quality }),
                state.dispatch.occupiedPetIds
            });
            if (petsNext != petsKey)
            {
                petsKey = petsNext;
                picker.SuspendLayout();
                DispatchArt.Clear(picker);
                foreach (var pet in state.pets)
                {
                    var tile = new DispatchPetTile(pet, false)
                    {
                        Size = new Size(168, 66), Margin = new Padding(0, 0, 6, 6),
                        Occupied = state.dispatch.occupiedPetIds.Contains(pet.id)
                    };
                    // Occupied pets appear but cannot be clicked.
                    tile.Enabled = !tile.Occupied;
                    tile.Click += (sender, e) => Toggle(pet.id);
                    picker.Controls.Add(tile);
                }
                picker.ResumeLayout();
            }
            UpdateSelection();
        }

        void Toggle(string id)
        {
            if (sending) return;
            // Removing a pick always works; a fourth pick is refused with a message and leaves the
            // selection unchanged.
            if (selected.Contains(id)) selected.Remove(id);
            else if (selected.Count < 3) selected.Add(id);
            else { feedback.Text = "最多派遣 3 只宠物"; return; }
            feedback.Text = "";
            UpdateSelection();
        }
        void UpdateSelection()
        {
            // Maps the ids back to current pet objects, keeping pick order.
            var chosen = selected.Select(id => state.pets.First(p => p.id == id)).ToList();
            count.Text = "已选择 " + chosen.Count + " / 3";
            // Slots are rebuilt only when the picked pets, their order or their shown fields
            // change.
            var slotsNext = DispatchArt.Key(chosen.Select(p => new { p.id, p.name, p.species, p.level, p.quality }));
            if (slotsNext != slotsKey)
            {
                slotsKey = slotsNext;
                slots.SuspendLayout();
                DispatchArt.Clear(slots);
                for (var i = 0; i < 3; i++)
                {
                    if (i < chosen.Count)
                    {
                        var pet = chosen[i];
                        // Slot x positions are 0, 182 and 364; with 176 px width that leaves 6 px
                        // gaps and ends at 540.
                        var tile = new DispatchPetTile(pet, true) { Bounds = new Rectangle(i * 182, 0, 176, 116) };
                        tile.Click += (sender, e) => Toggle(pet.id);
                        slots.Controls.Add(tile);
                    }
                    else slots.Controls.Add(new DispatchEmptySlot { Bounds = new Rectangle(i * 182, 0, 176, 116) });
                }
                slots.ResumeLayout();
            }
            int matchCount = 0;
            for (var i = 0; i < task.conditions.Count; i++)
            {
                var condition = task.conditions[i];
                // A condition counts as met when any picked pet satisfies it. For quality, the
                // pet's rank in DispatchArt.Qualities must be at least the required rank. For
                // species, the names must match. Any other kind looks for a skill with the
                // condition's value as its id.
                var met = chosen.Any(p => condition.kind == "quality" ? Array.IndexOf(DispatchArt.Qualities, p.quality) >= Array.IndexOf(DispatchArt.Qualities, condition.value)
                    : condition.kind == "species" ? p.species == condition.value : p.skills.Any(s => s.id == condition.value));
                if (met) matchCount++;
                conditions[i].Text = condition.label; conditions[i].Met = met; conditions[i].Invalidate();
            }
            matched.Text = "已满足 " + matchCount + " / " + task.conditions.Count;
            // Bonus rewards depend only on how many conditions are met, not on which: meeting any
            // two of three shows the first two bonus entries.
            bonus.Set(task.bonusRewards.Take(matchCount));
            foreach (var tile in picker.Controls.OfType<DispatchPetTile>())
            {
                var isChosen = selected.Contains(tile.Pet.id);
                if (tile.Chosen != isChosen) { tile.Chosen = isChosen; tile.Invalidate(); }
                // Every picker tile is disabled while sending, so no pick can change mid-submit.
                tile.Enabled = !sending && !tile.Occupied;
            }
            // Start needs at least one pick, no pending send, and fewer running jobs than
            // maxTeams.
            start.Enabled = !sending && chosen.Count > 0 && state.dispatch.jobs.Count < state.dispatch.maxTeams;
            cancel.Enabled = !sending;
        }

        async Task Send()
        {
            // Ignores repeat clicks during a pending send and sends nothing with an empty team.
            if (sending || selected.Count == 0) return;
            sending = true;
            // Runs before the await so buttons and tiles are disabled while it is pending.
            UpdateSelection();
            string error;
            // A copy of the selection is sent. A null result means success, and any other string
            // is shown as the error; exceptions become an error text too.
            try { error = await submit(task, selected.ToList()); }
            catch (Exception ex) { error = BattlePetArt.Error(ex); }
            sending = false;
            // Skips touching controls if the form was disposed during the await.
            if (IsDisposed) return;
            // On failure, re-applies the latest state; this re-enables controls and closes the
            // dialog if the task started meanwhile.
            if (error == null) Close(); else { feedback.Text = error; UpdateState(state); }
        }
    }

    internal static class DispatchPaint
    {
        internal static void Title(Graphics g, string text, int width)
        {
            // Paper strip behind the title, stopping 60 px short of the right edge.
            using (var fill = new SolidBrush(PowerTheme.Paper)) g.FillRectangle(fill, 12, 6, width - 60, 29);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Four filled ellipses in the pawFill colour at the left of the title, drawn with
            // anti-aliasing.
            using (var pawFill = new SolidBrush(Color.FromArgb(187, 80, 90)))
            { g.FillEllipse(pawFill, 18, 18, 16, 12); g.FillEllipse(pawFill, 15, 12, 6, 7); g.FillEllipse(pawFill, 22, 8, 6, 8); g.FillEllipse(pawFill, 29, 11, 6, 7); }
            // Text starts at x 43 to clear the icon and is cut with an ellipsis when too long.
            using (var font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold))
                TextRenderer.DrawText(g, text, font, new Rectangle(43, 7, width - 92, 28), PowerTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
        internal static void Surface(Graphics g, Rectangle bounds, int radius, Color top, Color bottom)
        {
            // A 90-degree gradient fills the rounded shape from top colour to bottom colour, then
            // a light outline is drawn over it.
            using (var path = PowerTheme.Round(bounds, radius))
            using (var fill = new LinearGradientBrush(bounds, top, bottom, 90F))
            using (var pen = new Pen(Color.FromArgb(232, 184, 176)))
            { g.FillPath(fill, path); g.DrawPath(pen, path); }
        }
        internal static void Badge(Graphics g, Rectangle r, Color color, bool check)
        {
            using (var fill = new SolidBrush(check ? color : Color.White))
            using (var pen = new Pen(check ? color : Color.FromArgb(175, 167, 174), 2F))
            { g.FillEllipse(fill, r); g.DrawEllipse(pen, r); }
            // The check is a three-point polyline placed by fractions of the badge rectangle, so
            // it scales with the badge size.
            if (check)
                using (var pen = new Pen(Color.White, 2.4F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, new[] { new PointF(r.X + r.Width * .25F, r.Y + r.Height * .51F),
                        new PointF(r.X + r.Width * .43F, r.Y + r.Height * .70F),
                        new PointF(r.X + r.Width * .77F, r.Y + r.Height * .31F) });
        }
    }
    internal sealed class DispatchEmptySlot : Control
    {
        internal DispatchEmptySlot() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The surface is inset by 1 px on each side so its outline stays inside the control.
            DispatchPaint.Surface(g, new Rectangle(1, 1, Width - 3, Height - 3), 12,
                Color.FromArgb(255, 252, 246), Color.FromArgb(255, 243, 232));
            using (var path = PowerTheme.Round(new Rectangle(12, 10, Width - 25, Height - 21), 10))
            using (var pen = new Pen(Color.FromArgb(222, 179, 170)) { DashStyle = DashStyle.Dash })
                g.DrawPath(pen, path);
            using (var pen = new Pen(Color.FromArgb(191, 143, 139), 3F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { g.DrawLine(pen, Width / 2 - 12, Height / 2, Width / 2 + 12, Height / 2); g.DrawLine(pen, Width / 2, Height / 2 - 12, Width / 2, Height / 2 + 12); }
        }
    }
    internal sealed class DispatchImage : Control
    {
        readonly Bitmap bitmap;
        /// <summary>
        /// Color.Empty keeps a thin default border; any other colour draws a 2 px frame in that
        /// colour.
        /// </summary>
        internal Color Frame = Color.Empty;
        internal DispatchImage(string name, int size)
        {
            // When the loaded bitmap is null, only the background and the frame are drawn.
            bitmap = BattleImages.Load("dispatch/" + name + ".png", size);
            Size = new Size(size, size);
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
            using (var path = PowerTheme.Round(bounds, 10))
            {
                // The clip is saved and restored, so the image is clipped to the rounded shape but
                // the border is drawn unclipped.
                var previous = g.Save();
                g.SetClip(path);
                using (var background = new SolidBrush(Color.FromArgb(255, 244, 232))) g.FillPath(background, path);
                if (bitmap != null) g.DrawImage(bitmap, bounds);
                g.Restore(previous);
                using (var border = new Pen(Frame.IsEmpty ? Color.FromArgb(223, 190, 177) : Frame,
                    Frame.IsEmpty ? 1F : 2F)) g.DrawPath(border, path);
            }
        }
        /// <summary>
        /// The control owns the loaded bitmap and releases it when disposed.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && bitmap != null) bitmap.Dispose(); base.Dispose(disposing); }
    }
    internal sealed class DispatchPanel : Panel
    {
        internal DispatchPanel() { DoubleBuffered = true; BackColor = Color.FromArgb(255, 247, 239); }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Below 24 px the rounded region is not updated. Otherwise the panel is clipped to a
            // rounded shape, and the old region is disposed only after the new one is set.
            if (Width < 24 || Height < 24) return;
            using (var path = PowerTheme.Round(new Rectangle(0, 0, Width, Height), 14))
            { var old = Region; Region = new Region(path); if (old != null) old.Dispose(); }
            Invalidate();
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Skips painting when the inset rectangle would be empty or negative.
            if (Width < 3 || Height < 3) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            DispatchPaint.Surface(e.Graphics, new Rectangle(1, 1, Width - 3, Height - 3), 13,
                Color.FromArgb(255, 252, 246), Color.FromArgb(253, 235, 227));
        }
    }
    internal sealed class DispatchConditionView : Control
    {
        /// <summary>
        /// Set by the owner, which must call Invalidate afterwards for the badge to redraw.
        /// </summary>
        internal bool Met;
        internal DispatchConditionView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The badge is filled green with a check when Met, and is a white ring otherwise.
            DispatchPaint.Badge(e.Graphics, new Rectangle(1, 3, 18, 18), Color.FromArgb(112, 169, 82), Met);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(29, 0, Width - 30, Height),
                PowerTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
