using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace PowerDesktop
{
    /// <summary>
    /// Boss mode: the pet runs off an exterior screen edge in 2 s ("run"), then stays out of sight
    /// ("hidden"). Its head shows ("peek") for 5 s every 30 s; while mail is unread, a hand holding
    /// the envelope shows instead ("mail") for 3 s every 10 s. Both cadences count start to start
    /// from the moment their schedule began, so a change of unread state restarts the clock.
    /// </summary>
    internal sealed class BossMode
    {
        private const double RunOut = 2, Slide = .4;
        private double started, fromX, since;
        private bool mailing;

        internal bool Enabled { get; private set; }
        internal string Phase { get; private set; } = "hidden";
        // Frame left at the pet's Y: "run" glides from the pet to just past the edge, "hidden" stays there, "peek"/"mail" ease in over 0.4 s to show half the body/116 px (scaled) of the hand, then ease out.
        internal double X { get; private set; }
        // True when the pet hides past the left edge of Area; the hand is then drawn mirrored.
        internal bool Left { get; private set; }
        internal Rectangle Area { get; private set; }
        internal int Unread { get; private set; }

        /// <summary>
        /// Picks the edge to hide behind. An edge is exterior when the strip just past it, where the
        /// body will wait, overlaps no other screen. Exterior edges of the pet's own screen (the one
        /// nearest its centre) win, the nearer first; other screens are a fallback.
        /// </summary>
        internal void Enable(double now, double x, double y, double scale, Rectangle[] screens)
        {
            int w = (int)Math.Round(192 * scale), h = (int)Math.Round(208 * scale);
            double cx = x + w / 2.0, cy = y + h / 2.0;
            Rectangle home = screens.OrderBy(s => Distance(s, cx, cy)).First();
            var edge = (from s in screens from left in new[] { true, false }
                        let strip = new Rectangle(left ? s.Left - w : s.Right, (int)Math.Round(y), w, h)
                        where !screens.Any(o => o != s && o.IntersectsWith(strip))
                        orderby s == home ? 0 : 1, Math.Abs((left ? s.Left : s.Right) - cx)
                        select new { s, left }).FirstOrDefault() ?? new { s = home, left = cx - home.Left < home.Right - cx };
            Area = edge.s; Left = edge.left;
            Enabled = true; Phase = "run"; started = now; fromX = X = x; since = now + RunOut; mailing = false; Unread = 0;
        }

        internal void Disable() { Enabled = false; Phase = "hidden"; }

        internal void Update(double now, int unread, double scale)
        {
            if (!Enabled) return;
            Unread = unread;
            double w = Math.Round(192 * scale), hidden = Left ? Area.Left - w - 1 : Area.Right + 1;
            if ((unread > 0) != mailing) { mailing = unread > 0; since = Math.Max(now, started + RunOut); }
            if (now < started + RunOut) { Phase = "run"; X = fromX + (hidden - fromX) * Math.Max(0, now - started) / RunOut; return; }
            double period = mailing ? 10 : 30, shown = mailing ? 3 : 5, elapsed = now - since, local = elapsed % period;
            bool show = elapsed >= period && local < shown;
            Phase = !show ? "hidden" : mailing ? "mail" : "peek";
            double reach = mailing ? Math.Round(116 * scale) : w / 2, target = Left ? Area.Left - w + reach : Area.Right - reach;
            double p = show ? Math.Min(1, Math.Min(local, shown - local) / Slide) : 0;
            X = hidden + (target - hidden) * p * p * (3 - 2 * p);
        }

        private static double Distance(Rectangle r, double x, double y)
        {
            double dx = Math.Max(0, Math.Max(r.Left - x, x - r.Right)), dy = Math.Max(0, Math.Max(r.Top - y, y - r.Bottom));
            return dx * dx + dy * dy;
        }
    }

    /// <summary>
    /// The hand that boss mode pushes out from the screen edge: a navy sleeve and hand
    /// (assets/boss-mail-hand.png, drawn at 2×) holding the messenger envelope, with a red unread
    /// badge. Unmirrored, the arm comes in from the right edge.
    /// </summary>
    internal static class BossHand
    {
        private static readonly RectangleF Envelope = new RectangleF(12, 70, 80, 50);
        private static readonly PointF Shoulder = new PointF(230, 131), Badge = new PointF(24, 68);
        private static Bitmap art;

        /// <summary>
        /// A new 192 × 208 (scaled) transparent frame the caller disposes. t waves the arm a few
        /// degrees about the off-screen shoulder. Mirroring flips the picture exactly; the badge is
        /// then drawn upright at the flipped spot so its count stays readable ("99+" above 99).
        /// </summary>
        internal static Bitmap Draw(double t, int unread, double scale, bool mirrored)
        {
            if (art == null) art = MessengerArt.Asset("boss-mail-hand.png", 384, 416);
            int w = (int)Math.Round(192 * scale), h = (int)Math.Round(208 * scale);
            Bitmap frame = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            try
            {
                PointF[] badge = { Badge };
                using (Graphics g = Graphics.FromImage(frame))
                using (Matrix wave = new Matrix())
                {
                    wave.Scale((float)scale, (float)scale);
                    wave.RotateAt((float)(2.5 * Math.Sin(t * 2 * Math.PI / .9)), Shoulder);
                    wave.TransformPoints(badge);
                    g.Clear(Color.Transparent); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.Transform = wave;
                    MessengerArt.DrawEnvelope(g, Envelope);
                    g.DrawImage(art, new RectangleF(0, 0, 192, 208));
                }
                if (mirrored) { frame.RotateFlip(RotateFlipType.RotateNoneFlipX); badge[0].X = w - badge[0].X; }
                if (unread > 0)
                    using (Graphics g = Graphics.FromImage(frame))
                    using (Font font = new Font("Segoe UI", (float)(12 * scale), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (SolidBrush red = new SolidBrush(Color.FromArgb(226, 52, 68)))
                    using (Pen rim = new Pen(Color.White, (float)(2 * scale)))
                    using (GraphicsPath pill = new GraphicsPath())
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        string text = unread > 99 ? "99+" : unread.ToString();
                        float bh = (float)(22 * scale), bw = Math.Max(bh, g.MeasureString(text, font).Width + (float)(6 * scale));
                        RectangleF r = new RectangleF(badge[0].X - bw / 2, badge[0].Y - bh / 2, bw, bh);
                        pill.AddArc(r.Left, r.Top, bh, bh, 90, 180); pill.AddArc(r.Right - bh, r.Top, bh, bh, 270, 180); pill.CloseFigure();
                        g.FillPath(red, pill); g.DrawPath(rim, pill);
                        g.DrawString(text, font, Brushes.White, r, centre);
                    }
                return frame;
            }
            catch { frame.Dispose(); throw; }
        }

        /// <summary>
        /// Throws unless both art files load and the drawn hand shows the envelope at (50, 112), the
        /// sleeve at (105, 135) and a transparent corner.
        /// </summary>
        internal static void VerifyAssets()
        {
            using (Bitmap hand = Draw(0, 1, 1, false))
                if (hand.GetPixel(50, 112).A <= 24 || hand.GetPixel(105, 135).A <= 24 || hand.GetPixel(0, 0).A != 0)
                    throw new InvalidDataException("boss-mail-hand.png / messenger-envelope.png 素材不完整。");
        }
    }
}
