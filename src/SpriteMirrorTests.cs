/*
 * Checks that the two drag animations render as exact horizontal mirror images in both
 * orientations, and that mirroring neither alters cached frames nor touches other states. Run
 * walks every frame of drag-struggle and drag-calm at four scales. It requests both orientations
 * from Sprites.Frame, compares their pixel buffers byte by byte, and hashes the unmirrored bitmap
 * before and after to catch shared-bitmap changes. Preview draws a labelled 2×2 sheet of those
 * frames for visual inspection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace PowerDesktop
{
    internal static class SpriteMirrorTests
    {
        internal static string Run(Sprites sprites)
        {
            int pairs = 0;
            foreach (string state in new[] { "drag-struggle", "drag-calm" })
                foreach (double scale in new[] { 0.75, 1.0, 1.25, 2.0 })
                {
                    double time = 0;
                    foreach (int d in sprites.Items[state].Durations)
                    {
                        string sourceKey, backKey;
                        // Sampling 1 ms past each frame's start lands Index on that frame. With
                        // durations 160, 140 the times are 0.001 (frame 0) and 0.161 (161 - 160 =
                        // 1, frame 1).
                        Bitmap source = sprites.Frame(state, time + 0.001, 0, scale, 0, false, out sourceKey);
                        int before = Hash(source);
                        Bitmap mirrored = sprites.Frame(state, time + 0.001, 0, scale, 0, true, out backKey);
                        // Distinct keys are required so the left and right versions occupy
                        // separate cache entries.
                        Require(sourceKey != backKey, "Opposite orientations share a renderer cache key.");
                        AssertMirrored(source, mirrored);
                        // Frame returns shared cached bitmaps, so an unchanged hash shows the
                        // mirrored request did not flip the cached original in place.
                        Require(before == Hash(source), "Mirroring changed the original cached frame.");
                        pairs++;
                        time += d / 1000.0;
                    }
                }
            string idleOriginalKey, idleMirroredKey;
            Bitmap idle = sprites.Frame("idle", 0, 0, 1, 0, false, out idleOriginalKey);
            Bitmap idleMirrored = sprites.Frame("idle", 0, 0, 1, 0, true, out idleMirroredKey);
            // Idle must yield the same key and the very same cached object whatever the mirror
            // flag.
            Require(idleOriginalKey == idleMirroredKey && ReferenceEquals(idle, idleMirrored),
                "Drag mirroring leaked into a normal animation.");
            return "PASS: " + pairs + " exact RGBA mirror pairs across both drag animations and 4 sizes; original caches preserved; normal states unaffected.";
        }

        /// <summary>
        /// Each pixel (x, y) of the original must equal pixel (width - 1 - x, y) of the mirror in
        /// all four premultiplied channels. At width 192, x = 0 pairs with x = 191.
        /// </summary>
        internal static void AssertMirrored(Bitmap original, Bitmap mirrored)
        {
            Require(original.Size == mirrored.Size, "Mirroring changed frame size.");
            byte[] left = Pixels(original), right = Pixels(mirrored);
            int width = original.Width, height = original.Height;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int channel = 0; channel < 4; channel++)
                        Require(left[(y * width + x) * 4 + channel] ==
                                right[(y * width + width - 1 - x) * 4 + channel],
                            "Mirrored frame differs from the exact horizontal RGBA reflection.");
        }

        /// <summary>
        /// Copies the image into a tightly packed buffer of 4 bytes per pixel, in premultiplied
        /// ARGB as requested from LockBits. Each row starts at y * Stride, which skips any row
        /// padding.
        /// </summary>
        private static byte[] Pixels(Bitmap bitmap)
        {
            byte[] bytes = new byte[bitmap.Width * bitmap.Height * 4];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                for (int y = 0; y < bitmap.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride),
                        bytes, y * bitmap.Width * 4, bitmap.Width * 4);
            }
            finally { bitmap.UnlockBits(data); }
            return bytes;
        }

        /// <summary>
        /// A 17/31 rolling hash over the pixel bytes with wrapping overflow; it is used only to
        /// detect a change, not to prove two images equal.
        /// </summary>
        private static int Hash(Bitmap bitmap)
        {
            int result = 17;
            foreach (byte value in Pixels(bitmap)) result = unchecked(result * 31 + value);
            return result;
        }

        internal static void Preview(Sprites sprites, string path)
        {
            // Two 192 px columns by two 240 px rows, each with a 32 px label band above the frame.
            using (Bitmap canvas = new Bitmap(384, 480))
            using (Graphics graphics = Graphics.FromImage(canvas))
            using (Font font = new Font("Microsoft YaHei UI", 12))
            {
                graphics.Clear(Color.FromArgb(34, 38, 46));
                string[] states = { "drag-struggle", "drag-calm" };
                for (int row = 0; row < 2; row++)
                    for (int column = 0; column < 2; column++)
                    {
                        string key;
                        // Column 0 requests mirror = true and column 1 the unmirrored frame, at
                        // 0.2 s and scale 1.
                        Bitmap frame = sprites.Frame(states[row], 0.2, 0, 1, 0, column == 0, out key);
                        graphics.DrawString((row == 0 ? "挣扎" : "乖巧") + " · " +
                                            (column == 0 ? "向左拖" : "向右拖"),
                                            font, Brushes.White, column * 192 + 14, row * 240 + 8);
                        graphics.DrawImageUnscaled(frame, column * 192, row * 240 + 32);
                    }
                canvas.Save(path, ImageFormat.Png);
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
