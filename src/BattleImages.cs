using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// Loads the battle-pet art under BattlePetArt.Root. Every call returns a new bitmap that the
    /// caller owns and disposes; decoded thumbnails are kept in a small cache so a grid of icons
    /// decodes each file once. A missing or unreadable file gives null.
    /// </summary>
    internal static class BattleImages
    {
        private const int Capacity = 160;
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        private static readonly LinkedList<string> order = new LinkedList<string>();

        /// <summary>
        /// The image at relPath fitted into size×size (aspect kept, centred, transparent margin).
        /// </summary>
        internal static Bitmap Load(string relPath, int size)
        {
            return Cached(relPath + "|" + size, () =>
            {
                using (Bitmap original = Read(relPath)) return original == null ? null : Fit(original, size, size);
            });
        }

        /// <summary>
        /// The species' square portrait, as the rosters and catalog show it.
        /// </summary>
        internal static Bitmap Portrait(string species) { return Load("portraits/" + species + ".png", 96); }

        /// <summary>
        /// The species' portrait at its own size, for the stages and arenas.
        /// </summary>
        internal static Bitmap ScenePortrait(string species)
        {
            return Cached("portraits/" + species + ".png|scene", () => Read("portraits/" + species + ".png"));
        }

        /// <summary>
        /// The egg's art fitted into w×h: eggs/{quality}.png when present, else an egg drawn in the
        /// quality's colour with a band for its style.
        /// </summary>
        internal static Bitmap Egg(BattleEgg egg, int w, int h)
        {
            Bitmap art = Cached("eggs/" + egg.quality + ".png|" + w + "x" + h, () =>
            {
                using (Bitmap original = Read("eggs/" + egg.quality + ".png")) return original == null ? null : Fit(original, w, h);
            });
            if (art != null) return art;
            Bitmap drawn = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(drawn))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color shell = egg.quality == "gold" ? Color.FromArgb(240, 196, 92) : egg.quality == "purple" ? Color.FromArgb(186, 150, 222) :
                    egg.quality == "blue" ? Color.FromArgb(140, 186, 232) : Color.FromArgb(244, 236, 226);
                RectangleF body = new RectangleF(w * .2F, h * .06F, w * .6F, h * .88F);
                using (Brush fill = new LinearGradientBrush(body, ControlPaint.Light(shell), shell, 60F)) g.FillEllipse(fill, body);
                using (Pen band = new Pen(ControlPaint.Dark(shell, .05F), Math.Max(2, h / 14)))
                {
                    float y = body.Top + body.Height * (.45F + .08F * (egg.style % 3));
                    g.DrawArc(band, body.Left + 2, y - body.Height * .1F, body.Width - 4, body.Height * .2F, 10, 160);
                }
                using (Pen edge = new Pen(ControlPaint.Dark(shell, .2F), 1.5F)) g.DrawEllipse(edge, body);
            }
            return drawn;
        }

        private static Bitmap Read(string relPath)
        {
            string path = Path.Combine(BattlePetArt.Root, relPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return null;
            try { using (Bitmap file = new Bitmap(path)) return new Bitmap(file); } catch { return null; }
        }

        private static Bitmap Fit(Image source, int w, int h)
        {
            Bitmap result = new Bitmap(Math.Max(1, w), Math.Max(1, h));
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                float scale = Math.Min((float)w / source.Width, (float)h / source.Height);
                float sw = source.Width * scale, sh = source.Height * scale;
                g.DrawImage(source, (w - sw) / 2, (h - sh) / 2, sw, sh);
            }
            return result;
        }

        /// <summary>
        /// Returns a copy of the cached master, decoding it first when absent. The oldest masters
        /// are freed past the capacity; copies already handed out stay valid.
        /// </summary>
        private static Bitmap Cached(string key, Func<Bitmap> decode)
        {
            lock (gate)
            {
                Bitmap master;
                if (cache.TryGetValue(key, out master)) { order.Remove(key); order.AddLast(key); return new Bitmap(master); }
            }
            Bitmap fresh = decode();
            if (fresh == null) return null;
            lock (gate)
            {
                Bitmap master;
                if (cache.TryGetValue(key, out master)) { fresh.Dispose(); return new Bitmap(master); }
                cache[key] = fresh; order.AddLast(key);
                while (order.Count > Capacity) { string old = order.First.Value; order.RemoveFirst(); cache[old].Dispose(); cache.Remove(old); }
                return new Bitmap(fresh);
            }
        }
    }
}
