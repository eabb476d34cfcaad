/*
 * Cuts a 4 × 4 sprite sheet of full-scene frames into separate bitmaps, then composites one of
 * them for any moment of a 10.8-second animation at any scale. Frame quantizes the time, reuses a
 * single cached bitmap while the time step and scale stay the same, and otherwise redraws through
 * Paint. Paint maps the time to a cell with SceneIndex, fades that cell out near the end, and then
 * fades in an "idle" animation taken from the Sprites instance. Preview writes labelled contact
 * sheets to disk, and RunTests checks sizes, caching, transparency, phase boundaries and the spin
 * acceleration.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace PowerDesktop
{
    // The 1536 x 1280 asset contains 4 x 4 complete full-scene frames.
    internal sealed class HammerSpinRenderer : IDisposable
    {
        /// <summary>
        /// Each sheet cell and each rendered frame at scale 1.0 is 384 × 320 logical units.
        /// </summary>
        internal const int LogicalWidth = 384;
        internal const int LogicalHeight = 320;
        internal const int OffsetX = -96;
        internal const int OffsetY = -112;
        internal const double Duration = 10.8;
        const int Columns = 4;
        const int Rows = 4;
        const int FrameCount = 16;
        /// <summary>
        /// Phase start times in seconds: slow spin, fast spin, stop, fall, lying on the floor,
        /// fade-out, and the return to the idle sprite.
        /// </summary>
        const double SlowStart = 0.70;
        const double FastStart = 3.40;
        const double StopStart = 5.00;
        const double FallStart = 5.70;
        const double FloorStart = 6.15;
        const double FadeStart = 9.80;
        const double ReturnStart = 10.30;
        /// <summary>
        /// The slow spin speeds up evenly from the initial to the final rate between SlowStart and
        /// FastStart.
        /// </summary>
        const double InitialRevolutionsPerSecond = 0.7142857142857143;
        const double FinalRevolutionsPerSecond = 1.8181818181818181;

        /// <summary>
        /// The 16 cells cut from the sheet, indexed row by row; SceneIndex returns indices 0–15
        /// into this array.
        /// </summary>
        readonly Bitmap[] cells = new Bitmap[FrameCount];
        readonly Sprites sprites;
        /// <summary>
        /// A single-entry cache: the last bitmap Frame returned and the key it was built for.
        /// </summary>
        Bitmap cached;
        string cachedKey;
        bool disposed;

        /// <summary>
        /// Throws on a null sprite source, and throws InvalidDataException if the sheet is not
        /// exactly 1536 × 1280 or if any cell is empty or lacks a transparent background.
        /// </summary>
        internal HammerSpinRenderer(string assetsRoot, Sprites spriteSource)
        {
            if (spriteSource == null) throw new ArgumentNullException("spriteSource");
            sprites = spriteSource;
            string path = Path.Combine(assetsRoot, "hammer-spin.png");
            using (var sheet = new Bitmap(path))
            {
                // 4 × 384 = 1536 and 4 × 320 = 1280, so a sheet of any other size would slice
                // cells out of place.
                if (sheet.Width != Columns * LogicalWidth || sheet.Height != Rows * LogicalHeight)
                    throw new InvalidDataException("hammer-spin.png 应为 1536 × 1280 的 4 × 4 完整场景帧图集。");
                try
                {
                    for (int index = 0; index < cells.Length; index++)
                    {
                        var rect = new Rectangle((index % Columns) * LogicalWidth, (index / Columns) * LogicalHeight, LogicalWidth, LogicalHeight);
                        // Cloning into premultiplied ARGB gives AlphaBounds the byte layout it
                        // reads and keeps each cell valid after the sheet's using block disposes
                        // the sheet.
                        cells[index] = sheet.Clone(rect, PixelFormat.Format32bppPArgb);
                        int transparent;
                        Rectangle bounds = AlphaBounds(cells[index], out transparent);
                        if (bounds.IsEmpty) throw new InvalidDataException("血锤转圈的第 " + (index + 1) + " 帧为空。");
                        // A cell must have at least 6144 pixels with alpha 0 and four fully
                        // transparent corners; otherwise the catch below disposes every cell
                        // cloned so far.
                        if (transparent < 6144 || !TransparentCorners(cells[index]))
                            throw new InvalidDataException("血锤转圈的第 " + (index + 1) + " 帧需要真实透明背景与透明四角。");
                    }
                }
                catch { foreach (var bitmap in cells) if (bitmap != null) bitmap.Dispose(); throw; }
            }
        }

        /// <summary>
        /// The returned bitmap stays owned by the renderer. It is disposed by the next call with a
        /// different key or by Dispose, so callers should draw it at once and must not dispose it.
        /// </summary>
        internal Bitmap Frame(double seconds, double scale, out string key)
        {
            if (disposed) throw new ObjectDisposedException("HammerSpinRenderer");
            // NaN and infinite times fall back to the first frame, but a bad scale is rejected
            // because it would give an invalid canvas size.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0.0;
            if (scale <= 0.0 || double.IsNaN(scale) || double.IsInfinity(scale)) throw new ArgumentOutOfRangeException("scale");
            // The time is clamped to [0, 10.8] and counted in 1/30-second steps; for example 1.234
            // s gives floor(37.02) = 37, which is redrawn at 37/30 ≈ 1.2333 s.
            int turns30 = (int)Math.Floor(Math.Min(Duration, Math.Max(0.0, seconds)) * 30);
            // The "R" format writes the scale in round-trip form, so two scales that differ in any
            // bit never share a cache key.
            key = "hammer-spin:" + turns30 + ":" + scale.ToString("R", CultureInfo.InvariantCulture);
            if (key == cachedKey) return cached;
            // The canvas is the logical size times the scale, rounded and at least 1 pixel; 0.75
            // gives 288 × 240 and 1.5 gives 576 × 480.
            var output = new Bitmap(Math.Max(1, (int)Math.Round(LogicalWidth * scale)), Math.Max(1, (int)Math.Round(LogicalHeight * scale)), PixelFormat.Format32bppPArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(output))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // After this transform, Paint draws in 384 × 320 logical coordinates at every
                    // scale.
                    g.ScaleTransform((float)scale, (float)scale);
                    Paint(g, turns30 / 30.0);
                }
            }
            catch { output.Dispose(); throw; }
            // The old bitmap is released only after the new one rendered without an exception, so
            // a failed draw leaves the previous cache entry intact.
            if (cached != null) cached.Dispose();
            cached = output; cachedKey = key;
            return cached;
        }

        /// <summary>
        /// Revolutions since SlowStart under constant acceleration: r = v0·t + ½·a·t², where a =
        /// (1.8182 − 0.7143) / 2.7 ≈ 0.4089 rev/s².
        /// </summary>
        static double SlowRevolutions(double elapsed)
        {
            double acceleration = (FinalRevolutionsPerSecond - InitialRevolutionsPerSecond) / (FastStart - SlowStart);
            return InitialRevolutionsPerSecond * elapsed + 0.5 * acceleration * elapsed * elapsed;
        }

        /// <summary>
        /// Maps a time to a cell. Index 0 is shown before the spin, 1–6 during the slow spin, 7–10
        /// during the fast spin, 11 while stopped, 12 while falling, and 13–15 cycle while on the
        /// floor.
        /// </summary>
        static int SceneIndex(double time)
        {
            if (time < SlowStart) return 0;
            // Each revolution passes through six cells. At 1.0 s, elapsed = 0.3 and r ≈ 0.2143 +
            // 0.0184 = 0.2327, so floor(1.396) = 1 and the result is cell 2.
            if (time < FastStart) return 1 + ((int)Math.Floor(SlowRevolutions(time - SlowStart) * 6.0) % 6);
            // Four cells per 0.35-second revolution; at 3.5 s, 0.1 / 0.35 · 4 ≈ 1.14 floors to 1,
            // giving cell 8.
            if (time < StopStart) return 7 + ((int)Math.Floor((time - FastStart) / 0.35 * 4.0) % 4);
            if (time < FallStart) return 11;
            if (time < FloorStart) return 12;
            // Cycles through three cells every 0.28 s, with no upper time limit; at 6.5 s, 0.35 /
            // 0.28 = 1.25 gives cell 14.
            return 13 + ((int)Math.Floor((time - FloorStart) / 0.28) % 3);
        }

        /// <summary>
        /// Receives a time already clamped to [0, Duration] by Frame.
        /// </summary>
        void Paint(Graphics g, double time)
        {
            if (time >= ReturnStart)
            {
                // The idle sprite fades in from 0 at 10.30 s to full opacity at 10.70 s, and the
                // scene cell is no longer drawn.
                double opacity = Smooth((time - ReturnStart) / 0.4);
                Animation idle;
                idle = sprites.Items["idle"];
                // The idle frame lands at (96, 112), the same magnitudes as OffsetX and OffsetY,
                // at a fixed 192 × 208 size.
                Bitmap frame = idle.Frames[idle.Index(time - ReturnStart, true)];
                DrawImage(g, frame, new RectangleF(96f, 112f, 192f, 208f), opacity);
                return;
            }
            // Despite the variable name, this opacity falls from 1 at 9.80 s to 0 at 10.30 s, so
            // the scene is fully gone just as the idle sprite starts to appear.
            double fadeIn = time < FadeStart ? 1.0 : 1.0 - Smooth((time - FadeStart) / 0.5);
            DrawImage(g, cells[SceneIndex(time)], new RectangleF(0f, 0f, LogicalWidth, LogicalHeight), fadeIn);
        }

        /// <summary>
        /// Skips the draw entirely at zero opacity; otherwise it scales the source's alpha by the
        /// opacity clamped to [0, 1].
        /// </summary>
        static void DrawImage(Graphics g, Bitmap bitmap, RectangleF destination, double opacity)
        {
            if (opacity <= 0.0) return;
            using (var attributes = new ImageAttributes())
            {
                var matrix = new ColorMatrix();
                // An identity ColorMatrix with Matrix33 set multiplies only the alpha channel.
                matrix.Matrix33 = (float)Clamp(opacity);
                attributes.SetColorMatrix(matrix);
                // Mirrored tiling gives bicubic sampling real pixels beyond the source edge
                // instead of a blank border, which would otherwise tint the frame's outer edge.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // The three points are the upper-left, upper-right and lower-left corners, which
                // define the destination rectangle.
                PointF[] corners = { new PointF(destination.Left, destination.Top), new PointF(destination.Right, destination.Top), new PointF(destination.Left, destination.Bottom) };
                g.DrawImage(bitmap, corners, new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel, attributes);
            }
        }

        static double Clamp(double value) { return Math.Max(0.0, Math.Min(1.0, value)); }
        /// <summary>
        /// Smoothstep, 3x² − 2x³ on the clamped input: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with a
        /// flat slope at both ends.
        /// </summary>
        static double Smooth(double value) { double x = Clamp(value); return x * x * (3.0 - 2.0 * x); }

        /// <summary>
        /// Checks only the four corner pixels for alpha 0.
        /// </summary>
        static bool TransparentCorners(Bitmap bitmap)
        {
            Color a = bitmap.GetPixel(0, 0);
            Color b = bitmap.GetPixel(bitmap.Width - 1, 0);
            Color c = bitmap.GetPixel(0, bitmap.Height - 1);
            Color d = bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1);
            return a.A == 0 && b.A == 0 && c.A == 0 && d.A == 0;
        }

        /// <summary>
        /// Returns the bounding box of pixels with alpha above 4, or Rectangle.Empty when there are
        /// none, and counts pixels with alpha exactly 0. Alpha values of 1–4 count toward neither.
        /// </summary>
        static Rectangle AlphaBounds(Bitmap bitmap, out int transparentPixels)
        {
            var full = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            transparentPixels = 0;
            try
            {
                byte[] row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        // In 32bpp PArgb the bytes of each pixel are stored B, G, R, A, so offset
                        // 3 holds the alpha.
                        byte alpha = row[x * 4 + 3];
                        if (alpha == 0) transparentPixels++;
                        if (alpha <= 4) continue;
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                }
            }
            finally { bitmap.UnlockBits(data); }
            // Right stays −1 unless some pixel counted, so a blank bitmap never passes this test.
            return right >= left ? Rectangle.FromLTRB(left, top, right + 1, bottom + 1) : Rectangle.Empty;
        }

        /// <summary>
        /// Renders 16 sample times into a 4 × 4 labelled contact sheet saved as PNG, then writes a
        /// three-frame detail sheet next to it with "-detail" added to the name.
        /// </summary>
        internal void Preview(string path)
        {
            double[] times = { 0.20, 0.75, 0.97, 1.17, 1.34, 1.52, 1.67, 2.90, 3.43, 3.52, 3.61, 3.70, 5.25, 5.90, 6.70, 8.10 };
            string[] labels = { "得意举锤", "起转", "侧身", "转向背面", "背身", "另一侧", "转回正面", "越转越快", "高速抡锤", "高速侧身", "高速背身", "高速转回", "转晕 · 圈圈眼", "脚软倒下", "瘫倒 · 头顶星星", "躺平缓神" };
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Each tile has a 32-pixel caption strip above its 384 × 320 frame.
            const int tileH = 32 + LogicalHeight;
            using (var sheet = new Bitmap(Columns * LogicalWidth, Rows * tileH, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(sheet))
            using (var font = new Font("Microsoft YaHei UI", 11f))
            {
                g.Clear(Color.FromArgb(42, 44, 52));
                for (int index = 0; index < times.Length; index++)
                {
                    int x = (index % Columns) * LogicalWidth;
                    int y = (index / Columns) * tileH;
                    // Tile backgrounds alternate dark and light in a checkerboard, so transparent
                    // and semi-transparent edges show against both.
                    using (var checker = new SolidBrush(((index % Columns + index / Columns) % 2 == 0) ? Color.FromArgb(47, 51, 62) : Color.FromArgb(233, 234, 237)))
                        g.FillRectangle(checker, x, y + 32, LogicalWidth, LogicalHeight);
                    g.DrawString((index + 1).ToString("00", CultureInfo.InvariantCulture) + "  " + labels[index] + " · " + times[index].ToString("0.00", CultureInfo.InvariantCulture) + " s", font, Brushes.White, x + 8, y + 5);
                    string key;
                    // The frame is drawn before the next Frame call, which would dispose this
                    // cached bitmap.
                    g.DrawImageUnscaled(Frame(times[index], 1.0, out key), x, y + 32);
                }
                sheet.Save(full, ImageFormat.Png);
            }
            PreviewDetail(Path.Combine(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full) + "-detail.png"));
        }

        /// <summary>
        /// Draws three frames on two solid backgrounds and one gradient background, under captions,
        /// in a single row.
        /// </summary>
        void PreviewDetail(string path)
        {
            double[] times = { 3.43, 5.25, 6.70 };
            string[] labels = { "越转越快", "停下来才发现晕了", "瘫倒 · 头顶转星星" };
            using (var sheet = new Bitmap(times.Length * LogicalWidth, LogicalHeight + 30, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(sheet))
            using (var font = new Font("Microsoft YaHei UI", 12f, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(238, 239, 242));
                for (int index = 0; index < times.Length; index++)
                {
                    var destination = new Rectangle(index * LogicalWidth, 30, LogicalWidth, LogicalHeight);
                    if (index < 2)
                    {
                        using (var stage = new SolidBrush(index == 0 ? Color.FromArgb(38, 42, 51) : Color.FromArgb(232, 233, 235)))
                            g.FillRectangle(stage, destination);
                    }
                    else using (var window = new LinearGradientBrush(destination, Color.FromArgb(44, 104, 128), Color.FromArgb(121, 73, 128), 28.0f))
                        g.FillRectangle(window, destination);
                    g.DrawString(labels[index], font, Brushes.DimGray, index * LogicalWidth + 14, 8);
                    string key;
                    g.DrawImageUnscaled(Frame(times[index], 1.0, out key), index * LogicalWidth, 30);
                }
                sheet.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Each sample time is rendered at four scales. Every frame is checked for canvas size,
        /// cache reuse, non-empty alpha and transparent corners, and the run returns a summary or
        /// throws InvalidOperationException on the first failure.
        /// </summary>
        internal string RunTests()
        {
            double[] scales = { 0.75, 1.0, 1.5, 2.0 };
            double[] samples = { 0.0, SlowStart, 0.97, 1.60, 2.80, FastStart, 4.10, 4.98, StopStart, 5.60, FallStart, 6.14, FloorStart, 7.10, 8.35, 9.79, 9.99, 10.29, ReturnStart, 10.40, Duration };
            int exercised = 0;
            foreach (double scale in scales)
                foreach (double seconds in samples)
                {
                    string key;
                    Bitmap bitmap = Frame(seconds, scale, out key);
                    if (bitmap.Width != Math.Max(1, (int)Math.Round(LogicalWidth * scale)) || bitmap.Height != Math.Max(1, (int)Math.Round(LogicalHeight * scale))) throw new InvalidOperationException("血锤转圈画布尺寸不正确。");
                    string again;
                    // A second call with the same arguments must return the very same object and
                    // key.
                    if (!ReferenceEquals(bitmap, Frame(seconds, scale, out again)) || again != key) throw new InvalidOperationException("血锤转圈帧缓存未复用。");
                    // Around 10.30 s both layers are at or near zero opacity, so an empty frame is
                    // expected there and the check is skipped.
                    if (seconds < 10.24 || seconds >= 10.35)
                    {
                        int transparent;
                        if (AlphaBounds(bitmap, out transparent).IsEmpty) throw new InvalidOperationException("血锤转圈出现意外空帧：" + seconds);
                    }
                    if (!TransparentCorners(bitmap)) throw new InvalidOperationException("血锤转圈四角需要透明。");
                    exercised++;
                }
            string first, second;
            // The clone survives after rendering 3.9 s evicts the cache, so the redraw of 7.1 s
            // can be compared pixel for pixel with the earlier render.
            using (Bitmap snapshot = (Bitmap)Frame(7.1, 1.0, out first).Clone())
            {
                Frame(3.9, 1.0, out second);
                Bitmap reference = Frame(7.1, 1.0, out second);
                if (first != second || !SamePixels(snapshot, reference)) throw new InvalidOperationException("血锤转圈暂停重绘不确定。");
            }
            // Checks that each phase begins exactly at its start constant, and that 0.69 s still
            // shows cell 0.
            if (SceneIndex(0.69) != 0 || SceneIndex(SlowStart) != 1 || SceneIndex(FastStart) != 7 || SceneIndex(StopStart) != 11 || SceneIndex(FallStart) != 12 || SceneIndex(FloorStart) != 13)
                throw new InvalidOperationException("血锤转圈的阶段切换不正确。");
            double previous = 0.0;
            // With positive acceleration, the revolutions covered in each successive half-second
            // must grow.
            for (double start = 0.0; start < 2.5; start += 0.5)
            {
                double step = SlowRevolutions(start + 0.5) - SlowRevolutions(start);
                if (step <= previous) throw new InvalidOperationException("血锤转圈未持续加速。");
                previous = step;
            }
            return "Hammer spin renderer: 16 integrated scenes; " + exercised + " phase/scale/cache/alpha checks, acceleration and deterministic redraw passed.";
        }

        /// <summary>
        /// Compares raw premultiplied bytes row by row over the first bitmap's size, so both
        /// bitmaps need the same dimensions.
        /// </summary>
        static bool SamePixels(Bitmap first, Bitmap second)
        {
            var full = new Rectangle(0, 0, first.Width, first.Height);
            BitmapData a = first.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData b = null;
            try
            {
                // Locked inside the try so that the finally block still unlocks the first bitmap
                // if this call throws.
                b = second.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                byte[] left = new byte[first.Width * 4];
                byte[] right = new byte[first.Width * 4];
                for (int y = 0; y < first.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(a.Scan0, y * a.Stride), left, 0, left.Length);
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(b.Scan0, y * b.Stride), right, 0, right.Length);
                    for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
                }
                return true;
            }
            finally
            {
                if (b != null) second.UnlockBits(b);
                first.UnlockBits(a);
            }
        }

        /// <summary>
        /// Safe to call more than once; after it, Frame throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (cached != null) cached.Dispose();
            foreach (var bitmap in cells) if (bitmap != null) bitmap.Dispose();
        }
    }
}
