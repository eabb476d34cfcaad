using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace PowerDesktop
{
    /// <summary>
    /// The messenger's envelope art, shared by the mail badge beside the pet and the boss-mode
    /// hand, so both show the same envelope.
    /// </summary>
    internal static class MessengerArt
    {
        private static Bitmap envelope;

        /// <summary>
        /// Draws assets/messenger-envelope.png (160 × 100, a 1.6 : 1 envelope) stretched into r.
        /// </summary>
        internal static void DrawEnvelope(Graphics g, RectangleF r)
        {
            if (envelope == null) envelope = Asset("messenger-envelope.png", 160, 100);
            GraphicsState state = g.Save();
            g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(envelope, r);
            g.Restore(state);
        }

        /// <summary>
        /// Loads an install asset as a private 32-bit copy (the file stays unlocked for updates). A
        /// missing file, a wrong size or an opaque top-left corner throws.
        /// </summary>
        internal static Bitmap Asset(string name, int width, int height)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", name);
            if (!File.Exists(file)) throw new FileNotFoundException("缺少素材：" + name, file);
            using (Bitmap source = new Bitmap(file))
            {
                if (source.Width != width || source.Height != height || source.GetPixel(0, 0).A != 0)
                    throw new InvalidDataException(name + " 应为 " + width + " × " + height + " 的透明图。");
                return source.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format32bppPArgb);
            }
        }
    }
}
