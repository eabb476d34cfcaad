/*
 * Loads a 4 × 4 atlas of full-scene frames, checks that every cell has visible content and a
 * transparent background, and renders a timed blood-hammer animation into a scaled, transparent
 * bitmap. Frame quantizes a time to a 30-per-second sample, and Paint uses SceneIndex to choose an
 * atlas cell for that time; near the end it fades the scene out and fades an idle sprite animation
 * in. The last rendered bitmap is cached under a key built from sample and scale, so a call with
 * the same key returns the same object. That bitmap stays owned by the renderer, which disposes it
 * when a different key is rendered or on Dispose. Preview writes labeled contact sheets, and
 * RunTests checks canvas sizes, cache reuse, transparency and deterministic redraw.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class HammerV2Renderer : IDisposable
    {
        /// <summary>
        /// Size of each atlas cell and of the unscaled canvas, so the atlas must be exactly 1536 ×
        /// 1280.
        /// </summary>
        internal const int LogicalWidth = 384;
        internal const int LogicalHeight = 320;
        /// <summary>
        /// Paint uses these negated, placing the 192 × 208 idle sprite at (96, 112) inside the 384
        /// × 320 canvas.
        /// </summary>
        internal const int OffsetX = -96;
        internal const int OffsetY = -112;
        internal static readonly RectangleF PeekRectangle = new RectangleF(136f, 176f, 112f, 84f);
        /// <summary>
        /// Playback clamp in seconds: any later time renders sample 252, the same as 8.4 s.
        /// </summary>
        internal const double Duration = 8.4;
        private const int Columns = 4;
        private const int Rows = 4;
        private const int FrameCount = Columns * Rows;

        /// <summary>
        /// Independent clones of the atlas cells, owned here and disposed on constructor failure or
        /// in Dispose.
        /// </summary>
        private readonly Bitmap[] cells = new Bitmap[FrameCount];
        private readonly Sprites sprites;
        /// <summary>
        /// Single-entry cache: only the most recent frame and its key are kept.
        /// </summary>
        private Bitmap cached;
        private string cachedKey;
        private bool disposed;

        internal HammerV2Renderer(string assetsRoot, Sprites spriteSource)
        {
            if (spriteSource == null) throw new ArgumentNullException("spriteSource");
            sprites = spriteSource;
            string path = Path.Combine(assetsRoot, "blood-hammer-v2.png");
            // The atlas is disposed once the constructor finishes, so each cell is cloned into its
            // own premultiplied-ARGB bitmap.
            using (Bitmap atlas = new Bitmap(path))
            {
                if (atlas.Width != LogicalWidth * Columns || atlas.Height != LogicalHeight * Rows)
                    throw new InvalidDataException("blood-hammer-v2.png 应为 1536 × 1280 的 4 × 4 完整场景帧图集。");
                try
                {
                    for (int i = 0; i < FrameCount; i++)
                    {
                        // Cells are read row-major; for example i = 5 gives column 1, row 1, with
                        // source origin (384, 320).
                        Rectangle source = new Rectangle((i % Columns) * LogicalWidth, (i / Columns) * LogicalHeight, LogicalWidth, LogicalHeight);
                        cells[i] = atlas.Clone(source, PixelFormat.Format32bppPArgb);
                        int transparentPixels;
                        // A cell counts as empty when no pixel has alpha above 4.
                        if (AlphaBounds(cells[i], out transparentPixels).IsEmpty)
                            throw new InvalidDataException("血锤 v2 的第 " + (i + 1) + " 帧为空。");
                        // 6144 fully transparent pixels is 5 % of a cell's 122,880 pixels, and all
                        // four corners must also be fully transparent.
                        if (transparentPixels < 6144 || !TransparentCorners(cells[i]))
                            throw new InvalidDataException("血锤 v2 的第 " + (i + 1) + " 帧需要真实透明背景与透明四角。");
                    }
                }
                catch
                {
                    // Disposes every cell cloned so far, so a rejected atlas leaves no bitmaps
                    // behind before the exception is rethrown.
                    foreach (Bitmap cell in cells) if (cell != null) cell.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a renderer-owned bitmap that callers must not dispose; it becomes invalid as
        /// soon as a call with a different key renders a new frame.
        /// </summary>
        internal Bitmap Frame(double seconds, double scale, out string key)
        {
            if (disposed) throw new ObjectDisposedException("HammerV2Renderer");
            // Non-finite times fall back to the first sample instead of failing.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0.0;
            if (scale <= 0.0 || double.IsNaN(scale) || double.IsInfinity(scale)) throw new ArgumentOutOfRangeException("scale");
            double clamped = Math.Min(Duration, Math.Max(0.0, seconds));
            // Quantizes to 1/30 s; for example 1.27 s gives 38.1, floored to sample 38.
            int sample = (int)Math.Floor(clamped * 30.0);
            // The round-trip format keeps distinct scales from sharing a key, while all times
            // inside the same 1/30 s share one.
            key = "blood-hammer-v2:" + sample + ":" + scale.ToString("R", CultureInfo.InvariantCulture);
            if (key == cachedKey) return cached;
            // For example, scale 0.75 gives 288 × 240; Math.Max keeps tiny scales at least 1 pixel
            // wide and high.
            int width = Math.Max(1, (int)Math.Round(LogicalWidth * scale));
            int height = Math.Max(1, (int)Math.Round(LogicalHeight * scale));
            Bitmap frame = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(frame))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // After this transform, Paint works in logical 384 × 320 coordinates whatever
                    // the output size.
                    g.ScaleTransform((float)scale, (float)scale);
                    // Paints the quantized time rather than the raw seconds, so the cached bitmap
                    // matches every time that maps to the same key.
                    Paint(g, sample / 30.0);
                }
            }
            catch
            {
                frame.Dispose();
                throw;
            }
            // The previous frame is replaced only after the new one has painted; if painting
            // throws, the old cache entry stays valid.
            if (cached != null) cached.Dispose();
            cached = frame;
            cachedKey = key;
            return cached;
        }

        /// <summary>
        /// Maps a time to an atlas cell through ordered ranges. The sequence is not monotonic: cell
        /// 11 returns for 3.50–4.10, 4.36–5.30 and 5.70–6.30, and cells 12 and 13 also recur. For
        /// example, 4.2 s gives 12 and 5.5 s gives 13. Every time from 7.00 on gives cell 15.
        /// </summary>
        private static int SceneIndex(double time)
        {
            if (time < 0.34) return 0;
            if (time < 0.72) return 1;
            if (time < 1.13) return 2;
            if (time < 1.40) return 3;
            if (time < 1.55) return 4;
            if (time < 1.92) return 5;
            if (time < 2.33) return 6;
            if (time < 2.70) return 7;
            if (time < 3.15) return 8;
            if (time < 3.32) return 9;
            if (time < 3.50) return 10;
            if (time < 4.10) return 11;
            if (time < 4.36) return 12;
            if (time < 5.30) return 11;
            if (time < 5.70) return 13;
            if (time < 6.30) return 11;
            if (time < 6.53) return 12;
            if (time < 6.80) return 13;
            if (time < 7.00) return 14;
            return 15;
        }

        /// <summary>
        /// From 7.2 s the scene fades out over 0.5 s; for example, 7.45 s gives Smooth(0.5) = 0.5,
        /// so the blend is 0.5. From 7.7 s on, only the idle sprite is drawn, fading in over 0.38 s
        /// with its animation clock starting at zero. Near 7.7 s both opacities are close to zero,
        /// so those frames are almost empty.
        /// </summary>
        private void Paint(Graphics g, double time)
        {
            if (time >= 7.7)
            {
                double opacity = Smooth((time - 7.7) / 0.38);
                Animation idle = sprites.Items["idle"];
                Bitmap phase = idle.Frames[idle.Index(time - 7.7, true)];
                // Draws the sprite at its native 192 × 208 size, positioned at (96, 112) in
                // logical coordinates.
                DrawImage(g, phase, new RectangleF(-OffsetX, -OffsetY, 192f, 208f), opacity);
                return;
            }
            double blend = time >= 7.2 ? 1.0 - Smooth((time - 7.2) / 0.50) : 1.0;
            DrawImage(g, cells[SceneIndex(time)], new RectangleF(0f, 0f, LogicalWidth, LogicalHeight), blend);
        }

        /// <summary>
        /// Opacity is applied by scaling the alpha channel through Matrix33, clamped to 0–1;
        /// non-positive opacity draws nothing.
        /// </summary>
        private static void DrawImage(Graphics g, Bitmap bitmap, RectangleF destination, double opacity)
        {
            if (opacity <= 0.0) return;
            using (ImageAttributes attributes = new ImageAttributes())
            {
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix33 = (float)Clamp(opacity);
                attributes.SetColorMatrix(matrix);
                // Mirrored wrapping makes bicubic sampling at the image border reuse edge pixels
                // instead of blending in pixels from outside the image.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // These three points are the destination's upper-left, upper-right and lower-left
                // corners, which GDI+ uses to define the target parallelogram.
                PointF[] points = {
                    new PointF(destination.Left, destination.Top),
                    new PointF(destination.Right, destination.Top),
                    new PointF(destination.Left, destination.Bottom)
                };
                g.DrawImage(bitmap, points, new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel, attributes);
            }
        }

        private static double Clamp(double value) { return Math.Max(0.0, Math.Min(1.0, value)); }
        /// <summary>
        /// Smoothstep, 3t² − 2t³, applied to the clamped input; for example 0.25 gives 0.15625 and
        /// 0.5 gives 0.5.
        /// </summary>
        private static double Smooth(double value) { double t = Clamp(value); return t * t * (3.0 - 2.0 * t); }

        /// <summary>
        /// True only when all four corner pixels have alpha exactly 0.
        /// </summary>
        private static bool TransparentCorners(Bitmap bitmap)
        {
            return bitmap.GetPixel(0, 0).A == 0 && bitmap.GetPixel(bitmap.Width - 1, 0).A == 0 &&
                bitmap.GetPixel(0, bitmap.Height - 1).A == 0 && bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1).A == 0;
        }

        /// <summary>
        /// Counts pixels with alpha exactly 0 into transparentPixels and returns the tight bounds
        /// of pixels with alpha above 4, with exclusive right and bottom edges. Returns
        /// Rectangle.Empty when no such pixel exists.
        /// </summary>
        private static Rectangle AlphaBounds(Bitmap bitmap, out int transparentPixels)
        {
            Rectangle bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 32bppPArgb puts alpha in byte 3 of each 4-byte pixel.
            BitmapData data = bitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            transparentPixels = 0;
            try
            {
                byte[] row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Each row starts at Scan0 plus y × Stride, because the stride can include
                    // padding beyond Width × 4 bytes.
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int alpha = row[x * 4 + 3];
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
            // For example, visible pixels only at x 10–20 on row 5 give the rectangle (10, 5, 11,
            // 1).
            return right >= left ? Rectangle.FromLTRB(left, top, right + 1, bottom + 1) : Rectangle.Empty;
        }

        /// <summary>
        /// Builds a 4 × 4 sheet of 384 × 352 tiles, each with a 32-pixel label strip above a
        /// 320-pixel frame. Tile backgrounds alternate dark and light in a checker pattern, and
        /// each listed time falls within one scene range. A detail sheet is then written beside the
        /// main one.
        /// </summary>
        internal void Preview(string path)
        {
            double[] times = { 0.15, 0.50, 0.90, 1.27, 1.47, 1.72, 2.10, 2.50, 2.90, 3.23, 3.40, 3.83, 4.20, 5.50, 6.90, 7.10 };
            string[] names = { "准备", "举锤", "蓄力", "挥下", "击碎", "撑住碎边", "钻进破洞", "沉入屏幕后", "空洞", "悄悄冒头", "露出半张脸", "双手搭边", "得意眨眼", "张嘴大笑", "缩回去", "留下破洞" };
            string output = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            using (Bitmap sheet = new Bitmap(LogicalWidth * 4, 352 * 4, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(sheet))
            using (Font font = new Font("Microsoft YaHei UI", 11f))
            {
                g.Clear(Color.FromArgb(42, 44, 52));
                for (int i = 0; i < times.Length; i++)
                {
                    int x = (i % 4) * LogicalWidth;
                    int y = (i / 4) * 352;
                    using (SolidBrush grid = new SolidBrush((((i % 4) + (i / 4)) % 2 == 0) ? Color.FromArgb(47, 51, 62) : Color.FromArgb(233, 234, 237)))
                        g.FillRectangle(grid, x, y + 32, LogicalWidth, LogicalHeight);
                    g.DrawString((i + 1).ToString("00", CultureInfo.InvariantCulture) + "  " + names[i] + " · " + times[i].ToString("0.00", CultureInfo.InvariantCulture) + " s", font, Brushes.White, x + 8, y + 5);
                    string key;
                    // The frame is drawn before the next Frame call, which would dispose it.
                    g.DrawImageUnscaled(Frame(times[i], 1.0, out key), x, y + 32);
                }
                sheet.Save(output, ImageFormat.Png);
            }
            // For example, out/sheet.png also produces out/sheet-detail.png.
            PreviewDetail(Path.Combine(Path.GetDirectoryName(output), Path.GetFileNameWithoutExtension(output) + "-detail.png"));
        }

        /// <summary>
        /// Renders at scale 1.5 (576 × 480), then crops the 480 × 400 region at (48, 80) and draws
        /// it into a 384 × 320 panel, a 0.8 reduction. The panels use dark, light and gradient
        /// backgrounds.
        /// </summary>
        private void PreviewDetail(string path)
        {
            double[] times = { 3.95, 3.95, 4.20 };
            string[] names = { "完整场景 · 深色背景", "完整场景 · 浅色背景", "得意眨眼 · 彩色背景" };
            using (Bitmap sheet = new Bitmap(LogicalWidth * 3, 350, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(sheet))
            using (Font font = new Font("Microsoft YaHei UI", 12f, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(238, 239, 242));
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                for (int i = 0; i < 3; i++)
                {
                    Rectangle bounds = new Rectangle(i * LogicalWidth, 30, LogicalWidth, LogicalHeight);
                    if (i < 2)
                        using (SolidBrush panel = new SolidBrush(i == 0 ? Color.FromArgb(38, 42, 51) : Color.FromArgb(232, 233, 235))) g.FillRectangle(panel, bounds);
                    else
                        using (LinearGradientBrush panel = new LinearGradientBrush(bounds, Color.FromArgb(44, 104, 128), Color.FromArgb(121, 73, 128), 28f)) g.FillRectangle(panel, bounds);
                    g.DrawString(names[i], font, Brushes.DimGray, i * LogicalWidth + 14, 8);
                    string key;
                    // The first two panels share a time and scale, so the second call returns the
                    // cached bitmap.
                    Bitmap frame = Frame(times[i], 1.5, out key);
                    g.DrawImage(frame, new Rectangle(i * LogicalWidth, 30, LogicalWidth, LogicalHeight), new Rectangle(48, 80, 480, 400), GraphicsUnit.Pixel);
                }
                sheet.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Runs 20 times at each of 4 scales, so 80 samples, then checks that a frame redrawn after
        /// cache eviction is identical.
        /// </summary>
        internal string RunTests()
        {
            double[] times = { 0.0, 0.5, 0.9, 1.27, 1.47, 1.72, 2.10, 2.50, 2.90, 3.23, 3.40, 3.83, 4.20, 5.50, 6.90, 7.10, 7.40, 7.69, 7.90, 8.4 };
            double[] scales = { 0.75, 1.0, 1.5, 2.0 };
            int samples = 0;
            foreach (double scale in scales)
            {
                foreach (double time in times)
                {
                    string key;
                    Bitmap frame = Frame(time, scale, out key);
                    // Rounding must match Frame's own size rule; the smallest scale tested here
                    // still exceeds the 1-pixel minimum.
                    if (frame.Width != (int)Math.Round(LogicalWidth * scale) || frame.Height != (int)Math.Round(LogicalHeight * scale))
                        throw new InvalidOperationException("血锤 v2 画布尺寸不正确。");
                    string key2;
                    // A repeated call must return the same object and the same key.
                    if (!ReferenceEquals(frame, Frame(time, scale, out key2)) || key2 != key)
                        throw new InvalidOperationException("血锤 v2 帧缓存未复用。");
                    int transparent;
                    // Skips the emptiness check from 7.6 s to 7.8 s, where both fade opacities are
                    // near zero.
                    if (time < 7.6 || time >= 7.8)
                    {
                        if (AlphaBounds(frame, out transparent).IsEmpty) throw new InvalidOperationException("血锤 v2 出现意外空帧：" + time);
                    }
                    if (!TransparentCorners(frame)) throw new InvalidOperationException("血锤 v2 四角需要透明。");
                    samples++;
                }
            }
            string paused;
            // Cloned because the cached bitmap is disposed when Frame(5.5) replaces it.
            using (Bitmap first = (Bitmap)Frame(4.2, 1.0, out paused).Clone())
            {
                string changed;
                Frame(5.5, 1.0, out changed);
                Bitmap again = Frame(4.2, 1.0, out changed);
                // The redrawn 4.2 s frame must have the same key and byte-identical pixels as the
                // clone taken earlier.
                if (paused != changed || !SamePixels(first, again)) throw new InvalidOperationException("血锤 v2 暂停重绘不确定。");
            }
            return "Blood hammer v2 renderer: 16 integrated scenes; " + samples + " phase/scale/cache/alpha checks and deterministic redraw passed.";
        }

        /// <summary>
        /// Compares raw premultiplied bytes row by row within the first bitmap's bounds, so the
        /// second bitmap must be at least that large.
        /// </summary>
        private static bool SamePixels(Bitmap first, Bitmap second)
        {
            Rectangle bounds = new Rectangle(0, 0, first.Width, first.Height);
            BitmapData a = first.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData b = null;
            try
            {
                b = second.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                byte[] ra = new byte[first.Width * 4], rb = new byte[first.Width * 4];
                for (int y = 0; y < first.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(a.Scan0, y * a.Stride), ra, 0, ra.Length);
                    Marshal.Copy(IntPtr.Add(b.Scan0, y * b.Stride), rb, 0, rb.Length);
                    for (int i = 0; i < ra.Length; i++) if (ra[i] != rb[i]) return false;
                }
                return true;
            }
            finally
            {
                // Unlocks the second bitmap only if its lock succeeded, then always unlocks the
                // first.
                if (b != null) second.UnlockBits(b);
                first.UnlockBits(a);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; afterwards Frame throws ObjectDisposedException, and any bitmap
        /// it returned earlier has been disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (cached != null) cached.Dispose();
            foreach (Bitmap bitmap in cells) if (bitmap != null) bitmap.Dispose();
        }
    }
}
