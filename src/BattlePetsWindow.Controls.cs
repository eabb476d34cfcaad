/*
 * Draws two custom controls for the adventure screens. AdventureChoice is a flat button painted as
 * a card for one buff, with its category, icon, name, description with a percentage, and a prompt
 * line. Its fill changes while the pointer is over it. AdventureArena paints a battle scene scaled
 * to cover the control and clipped to a rounded outline. It then draws, for each of the two pets
 * that is present, an info panel and a portrait placed on its own half of the scene. Each control
 * loads its bitmaps in the constructor and disposes them in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class AdventureChoice : Button
    {
        /// <summary>
        /// hover is set by the mouse enter and leave handlers and read by OnPaint to pick the card
        /// fill, and each change invalidates so the card repaints.
        /// </summary>
        private readonly AdventureBuff buff; private readonly Bitmap icon; private bool hover;
        internal AdventureChoice(AdventureBuff buff) { this.buff = buff; Text = buff.name; icon = BattleImages.Load("skills/" + buff.icon + ".png", 80); SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent's colour fills the corners outside the rounded card. The
            // rectangle is inset by 1 and shrunk by 3 so the one-pixel edge pen stays inside the
            // client area.
            Graphics g = e.Graphics; g.Clear(Parent.BackColor); g.SmoothingMode = SmoothingMode.AntiAlias; Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            using (GraphicsPath path = PowerTheme.Round(r, 12)) using (Brush fill = new SolidBrush(hover ? Color.FromArgb(250, 232, 212) : Color.FromArgb(255, 247, 232))) using (Pen edge = new Pen(PowerTheme.Line)) { g.FillPath(fill, path); g.DrawPath(edge, path); }
            TextRenderer.DrawText(g, buff.category, Font, new Rectangle(4, 10, Width - 8, 20), PowerTheme.Muted, TextFormatFlags.HorizontalCenter);
            if (icon != null) g.DrawImage(icon, new Rectangle((Width - 64) / 2, 34, 64, 64));
            using (Font bold = new Font(Font, FontStyle.Bold)) TextRenderer.DrawText(g, buff.name, bold, new Rectangle(4, 108, Width - 8, 24), PowerTheme.Ink, TextFormatFlags.HorizontalCenter);
            // The amount is shown as a percentage with at most one decimal: 0.15 prints "+15%",
            // 0.125 prints "+12.5%", and 0.1234 rounds to "+12.3%".
            TextRenderer.DrawText(g, buff.description + "\r\n+" + (buff.amount * 100).ToString("0.#") + "%", Font, new Rectangle(10, 136, Width - 20, 42), PowerTheme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            TextRenderer.DrawText(g, "选择此增益", Font, new Rectangle(4, 181, Width - 8, 21), PowerTheme.Muted, TextFormatFlags.HorizontalCenter);
        }
        /// <summary>
        /// The icon bitmap belongs to this button, so it is released here along with the control.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && icon != null) icon.Dispose(); base.Dispose(disposing); }
    }
    internal sealed class AdventureArena : Control
    {
        private readonly BattlePet own; private readonly BattlePet enemy; private readonly Bitmap background; private readonly Bitmap left; private readonly Bitmap right;
        internal AdventureArena(BattlePet own, BattlePet enemy)
        {
            // The scene image is copied into a new Bitmap inside the using, so the bitmap opened
            // from the file can be disposed, which frees its file handle. If the file is absent,
            // background stays null and OnPaint falls back to a plain fill.
            this.own = own; this.enemy = enemy; DoubleBuffered = true; string path = Path.Combine(BattlePetArt.Root, "battle-scene.png"); if (File.Exists(path)) using (Bitmap original = new Bitmap(path)) background = new Bitmap(original);
            if (own != null) left = BattlePetArt.Portrait(own.species); if (enemy != null) right = BattlePetArt.Portrait(enemy.species);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); Graphics g = e.Graphics; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale is the larger of the two ratios, so the image covers the whole control and
            // is centred, with the overflow cut off by the rounded clip. For a 400x300 control and
            // an 800x400 image, the scale is max(0.5, 0.75) = 0.75. The image is drawn at 600x300
            // from x = -100.
            using (GraphicsPath path = PowerTheme.Round(ClientRectangle, 14)) { g.SetClip(path); if (background != null) { float scale = Math.Max((float)Width / background.Width, (float)Height / background.Height); float w = background.Width * scale, h = background.Height * scale; g.DrawImage(background, (Width - w) / 2, (Height - h) / 2, w, h); } else g.Clear(Color.Beige);
            // Side 0 is the own pet, at 28% of the width, and side 1 is the enemy, at 73%. The
            // enemy uses visualScale clamped to at least 1 and is mirrored horizontally. With
            // scale 1.5 it is drawn 240x168, with its top 135 px above the 82% baseline. The info
            // panel is drawn even without a portrait. Save and Restore undo the transform so the
            // next side starts untransformed.
            for (int side = 0; side < 2; side++) { BattlePet pet = side == 0 ? own : enemy; Bitmap image = side == 0 ? left : right; if (pet == null) continue; float scale = side == 1 ? (float)Math.Max(1.0, pet.visualScale) : 1.0f; float centerX = Width * (side == 0 ? 0.28f : 0.73f), bottom = Height * 0.82f; Rectangle panel = new Rectangle(side == 0 ? 12 : Width / 2 + 8, 12, Width / 2 - 24, 59); using (Brush wash = new SolidBrush(Color.FromArgb(237, 255, 249, 236))) g.FillRectangle(wash, panel); TextRenderer.DrawText(g, (side == 0 ? "我方 · " : "敌方 · ") + pet.name + "  Lv." + pet.level, Font, new Rectangle(panel.X + 8, panel.Y + 9, panel.Width - 12, 22), side == 0 ? Color.FromArgb(32, 104, 166) : PowerTheme.Accent, TextFormatFlags.EndEllipsis); TextRenderer.DrawText(g, "气血 " + pet.stats["hp"], Font, new Point(panel.X + 8, panel.Y + 34), PowerTheme.Muted); if (image == null) continue; GraphicsState state = g.Save(); g.TranslateTransform(centerX, bottom - 90 * scale); if (side == 1) g.ScaleTransform(-1, 1); g.DrawImage(image, -80 * scale, 0, 160 * scale, 112 * scale); g.Restore(state); }}
        }
        /// <summary>
        /// All three bitmaps are owned by the arena. Any of them may be null when its file or pet
        /// was missing.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (background != null) background.Dispose();
                if (left != null) left.Dispose();
                if (right != null) right.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
