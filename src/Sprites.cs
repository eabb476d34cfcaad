/*
 * Loads the pet's animation frames, each a 192×208 premultiplied-ARGB bitmap, from a fixed-size
 * atlas and from per-animation horizontal strips, and serves scaled copies on demand. Animation
 * maps elapsed seconds to a frame index using per-frame millisecond durations. Sprites.Frame
 * resolves a state name (folding jump variants into jump and unknown states into idle), picks the
 * frame, and caches the scaled bitmap under a key of state, frame, two-decimal scale and
 * orientation. Callers get the shared cached bitmap, which ClearScaleCache or Dispose will
 * release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace PowerDesktop
{
    /// <summary>
    /// Frames and Durations are parallel arrays: Durations[i] is how many milliseconds frame i is
    /// shown. Dispose owns and releases the frames.
    /// </summary>
    internal sealed class Animation : IDisposable
    {
        internal Bitmap[] Frames;
        internal int[] Durations;
        internal Animation(Bitmap[] frames, int[] durations) { Frames = frames; Durations = durations; }
        /// <summary>
        /// Finds the frame whose span contains the elapsed milliseconds. For idle (total 4100 ms),
        /// 5.0 s wraps to 900 ms, giving frame 0, and 1.9 s gives 1900 - 1800 = 100 &lt; 110, frame
        /// 1. Without looping, time is clamped to total - 1, so the last frame holds.
        /// </summary>
        internal int Index(double time, bool loop)
        {
            int total = 0;
            foreach (int d in Durations) total += d;
            int ms = loop ? (int)((time * 1000) % total) : (int)Math.Min(total - 1, time * 1000);
            for (int i = 0; i < Durations.Length; i++) { if (ms < Durations[i]) return i; ms -= Durations[i]; }
            return 0;
        }
        public void Dispose() { foreach (Bitmap b in Frames) b.Dispose(); }
    }

    internal sealed class Sprites : IDisposable
    {
        /// <summary>
        /// Source animations keyed by state name; Dictionary.Add makes a repeated key throw during
        /// loading.
        /// </summary>
        internal Dictionary<string, Animation> Items = new Dictionary<string, Animation>();
        /// <summary>
        /// Scaled frames keyed by the string Frame builds; this object owns and disposes them.
        /// </summary>
        private readonly Dictionary<string, Bitmap> scaled = new Dictionary<string, Bitmap>();
        /// <summary>
        /// These equal the 192×208 cell size that the cropping code uses as literals.
        /// </summary>
        internal int PixelWidth = 192, PixelHeight = 208;

        internal Sprites(string root)
        {
            using (Bitmap atlas = new Bitmap(Path.Combine(root, "power-atlas.png")))
            {
                // 1536×2288 is a grid of 8 columns by 11 rows of 192×208 cells; rows 0–8 hold the
                // row animations and rows 9–10 the sixteen look frames.
                if (atlas.Width != 1536 || atlas.Height != 2288)
                    throw new InvalidDataException("power-atlas.png 应为 1536 × 2288。");

                AddRow(atlas, "idle", 0, 6, new[] { 1800, 110, 110, 140, 140, 1800 });
                AddRow(atlas, "hop-right", 1, 8, new[] { 120, 120, 120, 120, 120, 120, 120, 160 });
                AddRow(atlas, "hop-left", 2, 8, new[] { 120, 120, 120, 120, 120, 120, 120, 160 });
                AddRow(atlas, "wave", 3, 4, new[] { 250, 240, 240, 450 });
                AddRow(atlas, "jump", 4, 5, new[] { 160, 140, 280, 170, 400 });
                AddRow(atlas, "angry", 5, 8, new[] { 180, 230, 300, 300, 500, 250, 400, 600 });
                AddRow(atlas, "waiting", 6, 6, new[] { 220, 200, 200, 250, 240, 650 });
                AddRow(atlas, "think", 7, 6, new[] { 220, 280, 350, 350, 350, 600 });
                AddRow(atlas, "review", 8, 6, new[] { 350, 350, 400, 400, 350, 650 });
                Bitmap[] looks = new Bitmap[16];
                // Look frame i comes from column i % 8 of row 9 + i / 8, so frame 10 is column 2
                // of row 10.
                for (int i = 0; i < 16; i++) looks[i] = Crop(atlas, (i % 8) * 192, (9 + i / 8) * 208);
                // Look frames are selected by direction in Frame, not by time.
                Items.Add("look", new Animation(looks, new int[16]));
            }
            // Strips load after the atlas is released. walk-left is derived, so its line must stay
            // after walk-right has loaded.
            LoadStrip(root, "walk-right", new[] { 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75 });
            AddMirrored("walk-right", "walk-left");
            LoadStrip(root, "sleep", new[] { 900, 900, 900, 900 });
            LoadStrip(root, "sleep-prone", new[] { 900, 900, 900, 900 });
            LoadStrip(root, "stretch", new[] { 300, 300, 450, 650, 300, 500 });
            LoadStrip(root, "perch", new[] { 1050, 500, 220, 500 });
            LoadStrip(root, "peek-left", new[] { 1100, 800, 120, 1100 });
            LoadStrip(root, "peek-right", new[] { 1100, 800, 120, 1100 });
            LoadStrip(root, "drag-struggle", new[] { 160, 140, 160, 160, 140, 160 });
            LoadStrip(root, "drag-calm", new[] { 600, 180, 600, 700 });
            LoadStrip(root, "eat", new[] { 260, 280, 280, 650, 300, 600, 420, 410 }, "eat-motion.png");
        }

        /// <summary>
        /// Clone yields an independent bitmap, so frames outlive the atlas or strip disposed by the
        /// using block.
        /// </summary>
        private static Bitmap Crop(Bitmap image, int x, int y)
        {
            return image.Clone(new Rectangle(x, y, 192, 208), PixelFormat.Format32bppPArgb);
        }

        private void AddRow(Bitmap atlas, string key, int row, int count, int[] times)
        {
            Bitmap[] frames = new Bitmap[count];
            for (int i = 0; i < count; i++) frames[i] = Crop(atlas, i * 192, row * 208);
            Items.Add(key, new Animation(frames, times));
        }

        private void LoadStrip(string root, string key, int[] times)
        {
            LoadStrip(root, key, times, key + "-strip.png");
        }

        /// <summary>
        /// A strip must be exactly 192 px per listed duration by 208 px; eat, with 8 durations,
        /// must be 1536 wide. A missing file raises FileNotFoundException before any decoding.
        /// </summary>
        private void LoadStrip(string root, string key, int[] times, string file)
        {
            string file2 = Path.Combine(root, file);
            if (!System.IO.File.Exists(file2)) throw new FileNotFoundException("缺少动作素材：" + key, file2);
            using (Bitmap strip = new Bitmap(file2))
            {
                if (strip.Width != 192 * times.Length || strip.Height != 208)
                    throw new InvalidDataException(key + " 素材尺寸不正确。");
                Bitmap[] frames = new Bitmap[times.Length];
                for (int i = 0; i < frames.Length; i++) frames[i] = Crop(strip, i * 192, 0);
                Items.Add(key, new Animation(frames, times));
            }
        }

        /// <summary>
        /// Builds a left-facing animation by flipping clones of each source frame and copying the
        /// durations. If any step fails, the clones made so far are disposed before the exception
        /// is rethrown.
        /// </summary>
        private void AddMirrored(string sourceKey, string key)
        {
            Animation source = Items[sourceKey];
            Bitmap[] frames = new Bitmap[source.Frames.Length];
            try
            {
                for (int i = 0; i < frames.Length; i++)
                {
                    frames[i] = source.Frames[i].Clone(
                        new Rectangle(0, 0, 192, 208), PixelFormat.Format32bppPArgb);
                    frames[i].RotateFlip(RotateFlipType.RotateNoneFlipX);
                }
                Items.Add(key, new Animation(frames, (int[])source.Durations.Clone()));
            }
            catch
            {
                foreach (Bitmap frame in frames) if (frame != null) frame.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Both shorter overloads forward with motionProgress 0 and mirror false.
        /// </summary>
        internal Bitmap Frame(string state, double time, int direction, double scale, out string key)
        {
            return Frame(state, time, direction, scale, 0, out key);
        }

        internal Bitmap Frame(string state, double time, int direction, double scale,
                              double motionProgress, out string key)
        {
            return Frame(state, time, direction, scale, motionProgress, false, out key);
        }

        internal Bitmap Frame(string state, double time, int direction, double scale,
                              double motionProgress, bool mirror, out string key)
        {
            // Only the drag reactions have true left/right cache variants. Idle,
            // walking and other grounded animations must keep their existing keys
            // even if a legacy caller still supplies a mirror flag.
            mirror = mirror && (state == "drag-struggle" || state == "drag-calm");
            // Plain jump shares the cross-jump flag, so it is always frame 2 and lowered.
            // jump-ready is frame 0, and jump-land shows frame 3 for its first 0.17 s, then frame
            // 4.
            bool crossJump = state == "jump" || state == "cross-jump";
            bool jumpReady = state == "jump-ready";
            bool jumpLanding = state == "jump-land";
            if (crossJump || jumpReady || jumpLanding) state = "jump";
            Animation animation;
            // Unknown states fall back to idle, and the key then records idle, so they share
            // idle's cache entries.
            if (!Items.TryGetValue(state, out animation)) { animation = Items["idle"]; state = "idle"; }
            // States missing from this list play once and hold their last frame.
            bool loops = state == "idle" || state == "walk-left" || state == "walk-right" ||
                         state == "hop-left" || state == "hop-right" || state == "waiting" ||
                         state == "sleep" || state == "sleep-prone" || state == "perch" ||
                         state == "peek-left" || state == "peek-right" ||
                         state == "drag-struggle" || state == "drag-calm";
            // Look clamps direction to 0–15, so -3 gives frame 0 and 20 gives frame 15.
            int frame = crossJump ? 2 :
                        jumpReady ? 0 :
                        jumpLanding ? (time < 0.17 ? 3 : 4) :
                        state == "look" ? Math.Max(0, Math.Min(15, direction)) :
                        animation.Index(time, loops);
            // Drag-calm frame 1 at scale 1.25, mirrored, gives "drag-calm:1:1.25:left". Non-drag
            // states always end in ":right", and scales that match to two decimals share an entry.
            key = state + ":" + frame + ":" + scale.ToString("0.00", CultureInfo.InvariantCulture) +
                  (mirror ? ":left" : ":right");
            Bitmap bitmap;
            if (scaled.TryGetValue(key, out bitmap)) return bitmap;
            // Size rounds the scaled cell; at 1.25 this is 240×260.
            bitmap = new Bitmap((int)Math.Round(192 * scale), (int)Math.Round(208 * scale), PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // SourceCopy writes the pixels, alpha included, instead of blending them onto the
                // empty bitmap.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                if (crossJump)
                {
                    // Lower the cross-jump frame by 27 logical pixels.
                    graphics.TranslateTransform(0, (float)(27.0 * scale));
                }
                using (ImageAttributes wrap = new ImageAttributes())
                {
                    // TileFlipXY mirrors the sampling beyond the source edges, so the bicubic
                    // filter does not blend transparent outside pixels into the border.
                    wrap.SetWrapMode(WrapMode.TileFlipXY);
                    graphics.DrawImage(animation.Frames[frame], new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        0, 0, 192, 208, GraphicsUnit.Pixel, wrap);
                }
            }
            // Flipping happens after scaling, on the new bitmap only, so the source frame and the
            // right-facing entry stay untouched.
            if (mirror) bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
            scaled.Add(key, bitmap);
            return bitmap;
        }

        /// <summary>
        /// Every bitmap Frame returned earlier is disposed here, and later calls render fresh ones.
        /// </summary>
        internal void ClearScaleCache()
        {
            foreach (Bitmap b in scaled.Values) b.Dispose();
            scaled.Clear();
        }

        /// <summary>
        /// Draws up to six frames of each listed state in 240 px rows, labelled by name; frames
        /// beyond the sixth are left out.
        /// </summary>
        internal void Preview(string path)
        {
            string[] rows = { "idle", "walk-right", "walk-left", "hop-right", "hop-left",
                "wave", "jump", "angry", "think", "sleep", "sleep-prone", "stretch", "perch",
                "peek-left", "peek-right", "drag-struggle", "drag-calm" };
            using (Bitmap canvas = new Bitmap(192 * 6, rows.Length * 240))
            using (Graphics g = Graphics.FromImage(canvas))
            using (Font font = new Font("Microsoft YaHei UI", 12))
            {
                g.Clear(Color.FromArgb(32, 34, 40));
                for (int r = 0; r < rows.Length; r++)
                {
                    g.DrawString(rows[r], font, Brushes.White, 8, r * 240 + 5);
                    Animation a = Items[rows[r]];
                    for (int i = 0; i < Math.Min(6, a.Frames.Length); i++)
                        g.DrawImageUnscaled(a.Frames[i], i * 192, r * 240 + 30);
                }
                canvas.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// The scaled cache is cleared first, then each animation disposes its source frames.
        /// </summary>
        public void Dispose()
        {
            ClearScaleCache();
            foreach (Animation a in Items.Values) a.Dispose();
        }
    }
}
