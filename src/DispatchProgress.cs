/*
 * Draws a custom progress row: a small clock icon in the theme accent, an ellipsized caption, and
 * below them a rounded track whose gradient fill covers Fraction of the width.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerDesktop {
internal sealed class DispatchProgress : Control {
    /// <summary>
    /// Read only when painting, clamped there to 0..1.
    /// </summary>
    internal double Fraction;
    internal string Caption = "";
    private readonly Font captionFont =
        new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
    internal DispatchProgress() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var p = new Pen(PowerTheme.Accent, 1.7f)) {
            g.DrawEllipse(p, 2, 3, 16, 16); g.DrawLine(p, 10, 6, 10, 11); g.DrawLine(p, 10, 11, 14, 13);
        }
        TextRenderer.DrawText(g, Caption, captionFont, new Rectangle(22, 0, Width - 22, 25), PowerTheme.Ink,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        Rectangle b = new Rectangle(1, 31, Width - 3, 10);
        using (GraphicsPath tr = PowerTheme.Round(b, 5f))
        using (var trBrush = new SolidBrush(Color.FromArgb(247, 215, 207)))
        using (var fill = new LinearGradientBrush(b, Color.FromArgb(210, 120, 128), PowerTheme.Accent, 0f)) {
            g.FillPath(trBrush, tr);
            // Clipping to the rounded track gives the fill's square end rounded corners. For
            // example, Fraction 0.5 on a 203-pixel control fills 100 pixels.
            GraphicsState gs = g.Save(); g.SetClip(tr);
            g.FillRectangle(fill, 1, 31, (float)((Width - 3) * Math.Max(0, Math.Min(1, Fraction))), 10);
            g.Restore(gs);
        }
    }
    protected override void Dispose(bool disposing) {
        // The control created the caption font, so it disposes it.
        if (disposing) captionFont.Dispose();
        base.Dispose(disposing);
    }
}
}
