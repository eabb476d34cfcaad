/*
 * A borderless, rounded window base with a hand-drawn border, a title line, a divider and a
 * top-right close button. Escape also closes it. It answers the window's hit-test message so that
 * the strip above the divider drags the window, and, when AllowResize is set, a 7-pixel edge band
 * resizes it. Layout uses fixed pixel offsets, which is why automatic scaling is turned off.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal class PowerWindow : Form
    {
        /// <summary>
        /// The close button sits in the top-right corner. OnSizeChanged repositions it, and
        /// clicking it closes the form.
        /// </summary>
        private readonly Button dismiss = new PowerButton();
        /// <summary>
        /// When true, WndProc turns the 7-pixel edge band into resize handles. Otherwise only the
        /// title strip is treated as a caption.
        /// </summary>
        internal bool AllowResize;

        internal PowerWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = PowerTheme.Paper;
            ForeColor = PowerTheme.Ink;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Microsoft YaHei UI", 9);
            dismiss.Text = "×";
            dismiss.Font = new Font("Segoe UI", 14);
            dismiss.FlatStyle = FlatStyle.Flat;
            dismiss.FlatAppearance.BorderSize = 0;
            dismiss.BackColor = BackColor;
            dismiss.ForeColor = PowerTheme.Muted;
            dismiss.Size = new Size(28, 28);
            dismiss.Cursor = Cursors.Hand;
            dismiss.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            dismiss.Click += ((object sender, EventArgs e) => Close());
            Controls.Add(dismiss);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The 28 px button is placed 36 px from the right edge and 7 px from the top, leaving
            // an 8 px margin.
            if (dismiss != null) dismiss.Location = new Point(ClientSize.Width - 36, 7);
            // The rounded clip region is rebuilt only when both sides exceed 40 px. The old region
            // is disposed after the new one is assigned.
            if (Width > 40 && Height > 40)
                using (GraphicsPath path = PowerTheme.Round(
                    new RectangleF(0, 0, Width, Height), 16))
                { Region previous = Region; Region = new Region(path); if (previous != null) previous.Dispose(); }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 0.75 px inset keeps the full 1.5 px pen stroke inside the client area.
            using (GraphicsPath path = PowerTheme.Round(new RectangleF(.75F, .75F,
                ClientSize.Width - 1.5F, ClientSize.Height - 1.5F), 16))
            using (Pen border = new Pen(PowerTheme.Line, 1.5F)) e.Graphics.DrawPath(border, path);
            // The title box leaves 68 px on the right for the close button and clamps to zero
            // width on very narrow windows. Longer titles end in an ellipsis.
            TextRenderer.DrawText(e.Graphics, Text, Font,
                new Rectangle(16, 12, Math.Max(0, ClientSize.Width - 68), 22),
                PowerTheme.Accent, TextFormatFlags.EndEllipsis);
            // The divider sits at y = 39, the same boundary WndProc uses for the draggable strip.
            using (Pen line = new Pen(Color.FromArgb(245, 221, 222)))
                e.Graphics.DrawLine(line, 12, 39, ClientSize.Width - 12, 39);
        }

        /// <summary>
        /// This handles the Win32 non-client hit-test message, and only when default handling
        /// answers client (1). LParam packs screen X and Y as signed 16-bit values. For example,
        /// with Width 400 and AllowResize set, point (398, 3) gives 14, the top-right corner.
        /// Without AllowResize it stays 1, because x ≥ 356 is excluded from the caption strip.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x84 && m.Result == (IntPtr)1)
            {
                Point p = PointToClient(new Point((short)((long)m.LParam & 0xFFFF),
                    (short)(((long)m.LParam >> 16) & 0xFFFF)));
                int hit = 1;
                if (AllowResize)
                {
                    bool left = p.X < 7, right = p.X >= Width - 7;
                    bool top = p.Y < 7, bottom = p.Y >= Height - 7;
                    hit = left ? (top ? 13 : bottom ? 16 : 10) :
                        right ? (top ? 14 : bottom ? 17 : 11) : top ? 12 : bottom ? 15 : 1;
                }
                // Client points above y = 39, away from the close-button area, become caption (2),
                // so dragging them moves the window.
                if (hit == 1 && p.Y < 39 && p.X < Width - 44) hit = 2;
                m.Result = (IntPtr)hit;
            }
        }

        /// <summary>
        /// ProcessCmdKey sees keys before the focused child control does, so Escape closes the
        /// window wherever focus is.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            if (key == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, key);
        }
    }
}
