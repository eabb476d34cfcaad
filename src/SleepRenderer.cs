/*
 * Composes sleeping-pose frames by drawing three drifting, fading "Z" letters under a character
 * frame taken from Sprites. Frame snaps the requested time to a 30-per-second grid inside a
 * 3.6-second loop and builds a cache key. A key matching the previous call returns the same
 * bitmap; otherwise a new bitmap is painted and the old one is disposed. Preview lays out both
 * poses on a sheet, and RunTests checks size, caching, transparency, loop phase and that the
 * shared sprite stays untouched.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace PowerDesktop
{
    internal sealed class SleepRenderer : IDisposable
    {
        /// <summary>
        /// One full rise of a letter; 3.6 s at 30 steps per second gives frame indices 0 to 107.
        /// </summary>
        private const double LoopSeconds = 3.6;
        private readonly Sprites sprites;
        /// <summary>
        /// The only composed bitmap kept; it is disposed when replaced or on Dispose, so callers
        /// must not dispose it or use it after a later call with a different key.
        /// </summary>
        private Bitmap cached;
        private string cachedKey;
        private bool disposed;
        private readonly FontFamily letterFamily = new FontFamily("Segoe UI");

        internal SleepRenderer(Sprites spriteSource) {
            if (spriteSource == null) throw new ArgumentNullException("spriteSource");
            sprites = spriteSource;
        }

        internal Bitmap Frame(string state, double seconds, int direction, double scale, out string key) {
            if (disposed) throw new ObjectDisposedException("SleepRenderer");
            if (state != "sleep" && state != "sleep-prone") throw new ArgumentException("SleepRenderer only draws sleeping states.", "state");
            if (scale <= 0.0 || double.IsNaN(scale) || double.IsInfinity(scale)) throw new ArgumentOutOfRangeException("scale");
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0.0;
            // Negative times clamp to 0 and larger ones wrap: 4.0 s gives 4.0 % 3.6 = 0.4, times
            // 30 = 12, so frame 12. The tiny addend stops a value like 11.9999999 from flooring
            // one frame low.
            int requestedIndex = (int)Math.Floor(Math.Max(0.0, seconds) % LoopSeconds * 30.0 + 0.0000001);
            // Caps the index in case rounding near a full loop yields 108.
            int quantized = Math.Min(107, requestedIndex);
            double quantizedTime = quantized / 30.0;
            string spriteKey;
            Bitmap upright = sprites.Frame(state, quantizedTime, direction, scale, out spriteKey);
            // Including the sprite key forces a recomposition whenever the sprite frame changes,
            // even at the same phase.
            key = "sleep-effect:" + state + ":" + quantized + ":" + scale.ToString("R", CultureInfo.InvariantCulture) + ":" + spriteKey;
            if (cachedKey == key) return cached;
            Bitmap next = new Bitmap(upright.Width, upright.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try {
                using (Graphics g = Graphics.FromImage(next)) {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Letters are placed in unscaled sprite units, so only they get the scale
                    // transform; restoring the state lets the already-scaled sprite be drawn pixel
                    // for pixel on top of them.
                    GraphicsState unscaled = g.Save();
                    g.ScaleTransform((float)scale, (float)scale);
                    DrawSleepLetters(g, state, quantizedTime);
                    g.Restore(unscaled);
                    g.DrawImageUnscaled(upright, 0, 0);
                }
            } catch {
                next.Dispose();
                throw;
            }
            if (cached != null) cached.Dispose();
            cached = next;
            cachedKey = key;
            return cached;
        }

        private void DrawSleepLetters(Graphics g, string state, double time) {
            PointF anchor = state == "sleep-prone" ? new PointF(79f, 135f) : new PointF(139f, 105f);
            for (int i = 0; i < 3; i++) {
                // Letters are offset by a third of a cycle. At time 0, letter 1 has cycle 1/3:
                // size about 11.7, 18.3 units above the anchor, and alpha 215 × sin(π/3)^0.7,
                // roughly 194.
                double cycle = (time / LoopSeconds + i / 3.0) % 1.0;
                float size = (float)(10.0 + 5.0 * cycle);
                float x = anchor.X + (float)(19.0 * cycle + 2.0 * Math.Sin(cycle * Math.PI * 2.0));
                float y = anchor.Y - (float)(55.0 * cycle);
                int alpha = (int)Math.Round(215.0 * Math.Pow(Math.Sin(Math.PI * cycle), 0.7));
                // Alpha falls to near zero at both ends of a cycle, so those letters are skipped.
                if (alpha < 2) continue;
                using (GraphicsPath letter = new GraphicsPath()) {
                    letter.AddString("Z", letterFamily, (int)FontStyle.Bold, size, new PointF(x, y), StringFormat.GenericTypographic);
                    using (Matrix rotation = new Matrix()) {
                        rotation.RotateAt((float)(-8.0 + 7.0 * cycle), new PointF(x + size * 0.4f, y + size * 0.5f));
                        letter.Transform(rotation);
                    }
                    // The outline is stroked before the fill, so the fill covers its inner half
                    // and leaves a light rim.
                    using (Pen ink = new Pen(Color.FromArgb(alpha, 255, 255, 255), 2.2f)) {
                        using (SolidBrush glyph = new SolidBrush(Color.FromArgb(alpha, 116, 112, 171))) {
                            ink.LineJoin = LineJoin.Round;
                            g.DrawPath(ink, letter);
                            g.FillPath(glyph, letter);
                        }
                    }
                }
            }
        }

        internal void Preview(string path) {
            // Two rows, one per pose, of six 192 by 240 panels stepping 0.6 s at scale 1; light
            // and dark backgrounds alternate so transparency shows against both.
            using (Bitmap sheet = new Bitmap(1152, 480, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(sheet))
            using (Font text = new Font("Microsoft YaHei UI", 10f)) {
                for (int row = 0; row < 2; row++) for (int i = 0; i < 6; i++) {
                    Rectangle panel = new Rectangle(i * 192, row * 240, 192, 240);
                    using (SolidBrush background = new SolidBrush(i % 2 == 0 ? Color.FromArgb(241, 239, 233) : Color.FromArgb(31, 36, 47))) g.FillRectangle(background, panel);
                    using (SolidBrush textBrush = new SolidBrush(i % 2 == 0 ? Color.FromArgb(40, 44, 53) : Color.FromArgb(230, 233, 240))) g.DrawString((row == 0 ? "抱膝睡觉" : "趴着睡觉") + " · " + (i * 0.6).ToString("0.0", CultureInfo.InvariantCulture) + "s", text, textBrush, panel.Left + 8f, panel.Top + 6f);
                    string key;
                    Bitmap frame = Frame(row == 0 ? "sleep" : "sleep-prone", i * 0.6, 0, 1.0, out key);
                    // Drawn at once because the next Frame call may dispose this cached bitmap.
                    g.DrawImageUnscaled(frame, panel.Left, panel.Top + 32);
                }
                sheet.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        internal string RunTests() {
            int passes = 0;
            string[] states = new string[] { "sleep", "sleep-prone" };
            // 2 poses × 4 scales × 6 times give 48 passes.
            foreach (string state in states) foreach (double scale in new double[] { 0.75, 1.0, 1.5, 2.0 }) foreach (double seconds in new double[] { 0.0, 0.6, 1.2, 1.8, 2.4, 3.0 }) {
                string spriteKey; Bitmap sprite = sprites.Frame(state, seconds, 0, scale, out spriteKey); int spriteHash = Hash(sprite);
                string key; Bitmap a = Frame(state, seconds, 0, scale, out key);
                Require(a.Width == (int)Math.Round(192.0 * scale) && a.Height == (int)Math.Round(208.0 * scale), "Sleep effect changed the pet canvas.");
                string key2; Bitmap stable = Frame(state, seconds, 0, scale, out key2); Require(object.ReferenceEquals(a, stable) && key == key2, "Sleep cache is not stable within a frame.");
                Require(Hash(a) != spriteHash, "Sleeping frame is missing its animated Z letters.");
                // Re-hashing the sprite after composing shows the overlay was drawn on a separate
                // bitmap.
                Require(Hash(sprite) == spriteHash, "Sleep overlay modified a shared character frame.");
                Color corner = a.GetPixel(0, 0); Require(corner.A == 0 && a.GetPixel(a.Width - 1, 0).A == 0, "Sleep effect paints an opaque window background.");
                // Adding one full loop must land on the same quantized frame, key and pixels.
                int pixelHash = Hash(a); string loopKey; Bitmap loop = Frame(state, seconds + LoopSeconds, 0, scale, out loopKey);
                Require(key == loopKey && Hash(loop) == pixelHash, "Sleep loop has inconsistent phase registration.");
                passes++;
            }
            return "PASS: " + passes + " sleep compositions across both poses and 4 sizes; animated Z letters, stable deterministic loop, unchanged sprite pixels, transparent canvas and bounded single-frame cache.";
        }
        /// <summary>
        /// Order-sensitive rolling hash of every pixel's ARGB value, used only for equality checks.
        /// </summary>
        private static int Hash(Bitmap image) { int h = 17; for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) h = h * 31 + image.GetPixel(x, y).ToArgb(); return h; }
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        public void Dispose() {
            // A second call does nothing; the Sprites instance is not disposed here.
            if (disposed) return;
            disposed = true;
            if (cached != null) { cached.Dispose(); cached = null; }
            letterFamily.Dispose();
        }
    }
}
