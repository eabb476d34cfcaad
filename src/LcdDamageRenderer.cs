/*
 * Paints a shattered-screen effect around a fixed irregular opening in two passes. DrawBack lays
 * down driver columns, ink stains and glass cracks. It then strokes and fills the opening over
 * them, adds an inner shadow and a bottom glow clipped to the opening, and fades in rim
 * highlights. DrawFront adds a raised lower lip on top. Every alpha passes through A, so one
 * opacity value fades all layers, and each pass saves and restores the Graphics state so its
 * smoothing, transform and clip changes stay local.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PowerDesktop
{
    internal static class LcdDamageRenderer
    {
        internal const float ForegroundLipY = 264f;
        /// <summary>
        /// Bounding box of the opening vertices: x runs 118 to 265 and y 173 to 275, giving width
        /// 147 and height 102. It is fixed and does not follow the growth scaling in DrawBack.
        /// </summary>
        internal static readonly RectangleF OpeningBounds = new RectangleF(118f, 173f, 147f, 102f);
        /// <summary>
        /// Returns a new path on every call, which the caller must dispose; DrawBack transforms its
        /// copy in place.
        /// </summary>
        internal static GraphicsPath CreateOpeningPath()
        {
            var path = new GraphicsPath();
            path.AddPolygon(opening);
            return path;
        }

        /// <summary>
        /// Clamps growth and opacity to 0..1, with NaN counting as 0, and draws nothing if either
        /// is 0. Later fills cover earlier layers, so the opening fill hides whatever drivers, ink
        /// or glass lie inside the outline.
        /// </summary>
        internal static void DrawBack(Graphics g, double seconds, double growth,
            double opacity)
        {
            growth = Clamp(growth);
            opacity = Clamp(opacity);
            if (growth <= 0 || opacity <= 0) return;
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawDrivers(g, seconds, growth, opacity);
            // Ink and glass fade by the product, so growth 0.5 and opacity 0.8 draw them at 40% of
            // their alphas.
            DrawInk(g, growth * opacity);
            DrawGlass(g, growth * opacity);
            using (var outerPath = CreateOpeningPath())
            using (var matrix = new Matrix())
            {
                // Shrinks the outline about (192, 224) while it grows; at growth 0.5 the vertex
                // (120, 211) maps to (156, 217.5).
                if (growth < 1) {
                    matrix.Translate(192f, 224f);
                    matrix.Scale((float)growth, (float)growth);
                    matrix.Translate(-192f, -224f);
                    outerPath.Transform(matrix);
                }
                // Both strokes are drawn before the fill, which covers their inner halves, so only
                // the outer 4 and 1.5 pixels remain visible.
                using (var border = new Pen(C(90, 3, 5, 12, opacity), 8))
                {
                    border.LineJoin = LineJoin.Round;
                    g.DrawPath(border, outerPath);
                }
                using (var rim = new Pen(C(225, 45, 49, 62, opacity), 3))
                {
                    rim.LineJoin = LineJoin.Bevel;
                    g.DrawPath(rim, outerPath);
                }
                var bounds = outerPath.GetBounds();
                using (var upholstery = new LinearGradientBrush(bounds,
                    C(255, 2, 4, 11, opacity), C(255, 29, 32, 48, opacity), 78))
                    g.FillPath(upholstery, outerPath);
                using (var inner = new Pen(C(69, 178, 205, 213, opacity), .7f))
                    g.DrawPath(inner, outerPath);
                var clipState = g.Save();
                g.SetClip(outerPath, CombineMode.Intersect);
                // A 9-pixel stroke shifted 4 pixels down and clipped to the opening leaves a dark
                // band inside the top edge. The shift is undone straight after so later drawing is
                // not offset.
                using (var shadow = new Pen(C(180, 0, 2, 9, opacity), 9))
                {
                    g.TranslateTransform(0, 4);
                    g.DrawPath(shadow, outerPath);
                    g.TranslateTransform(0, -4);
                }
                // The path gradient runs from alpha 104 at (195, 284) to 0 at the ellipse edge,
                // and the clip trims it to the opening.
                using (var contact = new GraphicsPath())
                {
                    contact.AddEllipse(130, 240, 126, 72);
                    using (var glow = new PathGradientBrush(contact))
                    {
                        glow.CenterPoint = P(195f, 284f);
                        glow.CenterColor = C(104, 57, 72, 100, opacity);
                        glow.SurroundColors = new[] { C(0, 57, 72, 100,
                            opacity) };
                        g.FillPath(glow, contact);
                    }
                }
                g.Restore(clipState);
            }
            // Highlights fade in over the last quarter of growth: (growth - 0.75) * 4 is 0 at 0.75
            // and 1 at 1, so growth 0.875 gives half opacity. They are drawn at unscaled
            // coordinates.
            if (growth > .75) DrawRimHighlights(g, opacity * (growth - .75) * 4);
            g.Restore(state);
        }

        /// <summary>
        /// Each column's alpha is width factor times spread factor times life factor, and columns
        /// that reach 0 are skipped. Aliasing is off and pixel offset is Half for the thin
        /// rectangles.
        /// </summary>
        static void DrawDrivers(Graphics g, double seconds, double growth,
            double opacity)
        {
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // Scan flash is 0 before 1.4 seconds, 1 at 1.4, then falls linearly to 0 at 1.62; at
            // 1.51 it is 0.5.
            double scan = Math.Max(0, 1 - (seconds - 1.4) / .22);
            if (seconds < 1.4) scan = 0;
            for (int i = 0; i < Columns.GetLength(0); ++i)
            {
                float l = Columns[i, 0], w = Columns[i, 1],
                    top = Columns[i, 2], baseY = Columns[i, 3];
                // Sine hump over the index: column 0 gets about 0.52 and column 14 exactly 1.
                double width = .46 + .54 * Math.Sin((i + 1) * Math.PI / 30);
                // Columns spread out from x = 192 as growth rises. At growth 0.5, column 15
                // (centre 197.5) gets 0.85 - 5.5/150 ≈ 0.81, while column 0 (centre 68.5) gets
                // only about 0.03.
                double expanse = Clamp(growth * 1.7 -
                    Math.Abs(l + w / 2 - 192) / 150);
                // Below opacity 0.999, columns fade in staggered by (i*11)%19/70, so column 1
                // trails by 11/70 ≈ 0.16.
                double life = opacity >= .999 ? 1 :
                    Clamp(opacity * 1.35 - ((i * 11) % 19) / 70.0);
                double alpha = width * expanse * life;
                if (alpha <= 0) continue;
                double pulse = .88 + .12 * Math.Sin(seconds * .63 + i * 1.81);
                // Columns 2, 9, 16, 20 and 23 get a denser backing and keep only their first two
                // stripes.
                bool hasBack = (i % 7 == 2) || i == 20;
                using (var cassette = new SolidBrush(C(hasBack ? 172 : 59,
                    10, 14, 26, alpha)))
                    g.FillRectangle(cassette, l, top, w, baseY - top);
                for (int j = 0; j < w; ++j)
                {
                    // h is a fixed hash of column and stripe, so the pattern repeats identically
                    // every frame. Every third stripe and any stripe with h divisible by 5 is left
                    // as a gap.
                    int h = i * 37 + j * 17;
                    if (j % 3 == 2 || h % 5 == 0) continue;
                    if (hasBack && j > 1) continue;
                    var colour = rgb[(i * 3 + j / 3) % rgb.Length];
                    float lineWidth = j % 3 == 0 ? 1.15f : .55f;
                    float topY = top + (h % 3 == 0 ? h % 19 : 0);
                    float bottom = baseY - (h % 4 == 0 ? h % 14 : 0);
                    int edge = j % 3 == 0 ? 223 : 133;
                    using (var fill = new SolidBrush(Color.FromArgb(A(edge,
                        alpha * pulse), colour)))
                        g.FillRectangle(fill, l + j, topY, lineWidth,
                            bottom - topY);
                    if (h % 7 == 0)
                        using (var bite = new SolidBrush(C(190, 221, 239, 243,
                            alpha))) g.FillRectangle(bite, l + j, topY,
                            .5f, Math.Min(17, bottom - topY));
                }
                for (float y = top + (i % 4) * 2; y < baseY; y += 9 + i % 3)
                    using (var dark = new SolidBrush(C(51, 2, 7, 19, alpha)))
                        g.FillRectangle(dark, l, y, w, .7f);
                // Break height per group: 176 for columns 0 to 11, 281 for 12 to 19, and 193 for
                // the rest. It is drawn only inside the column's span, and its coloured edge
                // shifts 3 pixels left in the first group and 3 right in the others.
                float mark = i < 12 ? 176f : i < 20 ? 281f : 193f;
                if (mark > top && mark < baseY)
                {
                    using (var tear = new SolidBrush(C(212, 7, 10, 18, alpha)))
                        g.FillRectangle(tear, l, mark, w, 3 + i % 3);
                    var perf = rgb[(i + 1) % rgb.Length];
                    using (var edge = new SolidBrush(Color.FromArgb(A(147, alpha),
                        perf))) g.FillRectangle(edge, l - (i < 12 ? 3 : -3),
                        mark - 1, w + 2, .8f);
                }
                // During the flash, every third column gets a pale line at y = 190, or at its top
                // if that lies lower.
                if (scan > 0 && i % 3 == 0)
                    using (var reveal = new SolidBrush(C(160, 231, 239, 247,
                        alpha * scan))) g.FillRectangle(reveal,
                        l + (i % 2 == 0 ? -6 : 5), Math.Max(top, 190),
                        w + 8, 1.2f);
            }
            Line(g, 112, 111, 112, 197, C(145, 238, 90, 128, growth*opacity),
                .65f);
            Line(g, 116, 133, 116, 199, C(170, 65, 220, 225,
                growth*opacity), .65f);
            Line(g, 251, 97, 251, 178, C(163, 228, 212, 108,
                growth*opacity), .8f);
            Line(g, 254, 113, 254, 182, C(135, 204, 77, 174,
                growth*opacity), .65f);
            Line(g, 293, 176, 293, 285, C(115, 107, 146, 232,
                growth*opacity), .65f);
            g.Restore(state);
        }

        /// <summary>
        /// The 3-pixel outline is drawn before the fill, so only its outer half shows as a tinted
        /// halo.
        /// </summary>
        static void DrawInk(Graphics g, double opacity)
        {
            using (var stain = new GraphicsPath())
            {
                stain.AddClosedCurve(new[]{P(112,224),P(107,207),P(113,192),P(124,193),P(129,181),
                    P(147,178),P(157,186),P(148,224),P(130,244),P(117,249)}, .35f);
                stain.AddClosedCurve(new[]{P(219,181),P(232,171),P(252,180),P(254,193),P(269,198),
                    P(275,218),P(267,237),P(248,243),P(230,216)}, .4f);
                stain.AddClosedCurve(new[]{P(142,254),P(155,269),P(172,277),P(191,274),P(209,282),
                    P(221,274),P(241,275),P(250,259),P(214,244),P(179,244)}, .3f);
                using (var bloom = new Pen(C(130, 76, 42, 104, opacity), 3))
                    g.DrawPath(bloom, stain);
                using (var fill = new SolidBrush(C(237, 7, 10, 20, opacity)))
                    g.FillPath(fill, stain);
            }
            Line(g,111,207,113,223,C(173,56,132,167,opacity),.7f);
            Line(g,269,207,272,219,C(150,149,49,121,opacity),.7f);
            Line(g,194,279,205,281,C(90,80,124,198,opacity),.7f);
        }

        /// <summary>
        /// Each crack is drawn dark and 1.9 pixels wide, then thin and light shifted by -0.45 in x
        /// and y to suggest an edge; every third crack gets the brighter edge. A splinter leaves
        /// the third point, going left for even indices and right for odd, and up for the first six
        /// cracks and down for the rest.
        /// </summary>
        static void DrawGlass(Graphics g, double opacity)
        {
            for (int i = 0; i < fractures.Length; ++i)
            {
                var pts = fractures[i];
                using (var depth = new Pen(C(133, 13, 22, 34, opacity), 1.9f))
                    g.DrawLines(depth, pts);
                var thicknessState = g.Save();
                g.TranslateTransform(-.45f, -.45f);
                using (var edge = new Pen(C(i % 3 == 0 ? 205 : 156, 222, 240,
                    244, opacity), .65f)) g.DrawLines(edge, pts);
                g.Restore(thicknessState);
                var end = pts[2];
                var splinter = P(end.X + (i % 2 == 0 ? -14 : 14),
                    end.Y + (i < 6 ? -9 : 7));
                using (var edge = new Pen(C(126, 202, 224, 235, opacity), .55f))
                    g.DrawLine(edge, end, splinter);
            }
            Facet(g, new[] {
                P(127,195), P(137,181), P(146,180), P(138,191)
            }, opacity, 92);
            Facet(g, new[] {
                P(217,173), P(230,166), P(237,181), P(224,184)
            }, opacity, 80);
            Facet(g, new[] {
                P(257,217), P(273,220), P(265,234), P(265,226)
            }, opacity, 100);
            Facet(g, new[] {
                P(118,238), P(109,245), P(126,253), P(132,244)
            }, opacity, 88);
        }

        static void DrawRimHighlights(Graphics g, double opacity)
        {
            Stroke(g, new[]{P(127,195), P(138,191), P(146,180), P(156,182)}, C(223, 231, 247, 248, opacity), 1.05f);
            Stroke(g, new[]{P(169,176), P(186,174), P(197,176)},
                C(148, 177, 217, 230, opacity), .85f);
            Stroke(g, new[]{P(224,184), P(240,182), P(244,194)},
                C(176, 233, 239, 242, opacity), .9f);
            Stroke(g, new[]{P(258,204), P(256,216), P(263,225)},
                C(221, 239, 249, 246, opacity), .8f);
            Stroke(g, new[]{P(120,212), P(124,223)}, C(145, 179, 210, 230, opacity), .65f);
        }

        /// <summary>
        /// Independent of growth. The polyline front follows the opening's lower edge. A reversed
        /// copy shifted 4.4 pixels down and 3.5% further from x = 192 closes it into a thin band,
        /// so (132, 244) becomes (129.9, 248.4).
        /// </summary>
        internal static void DrawFront(Graphics g, double seconds, double opacity)
        {
            opacity = Clamp(opacity);
            if (opacity <= 0) return;
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var front = new[] {
                P(132,244), P(131,256), P(145,260), P(155,271),
                P(166,269), P(183,274), P(196,270), P(214,275), P(225,266),
                P(242,267), P(248,255), P(260,249), P(257,239)
            };
            var points = new PointF[front.Length * 2];
            for (int i = 0; i < front.Length; ++i)
            {
                points[i] = front[i];
                var source = front[front.Length - 1 - i];
                points[front.Length + i] = P(source.X + (source.X-192)*.035f,
                    source.Y + 4.4f);
            }
            using (var volume = new GraphicsPath())
            {
                volume.AddPolygon(points);
                using (var depth = new LinearGradientBrush(
                    new RectangleF(127, 237, 136, 45),
                    C(241,82,108,124,opacity), C(242,22,29,43,opacity), 90))
                g.FillPath(depth, volume);
            }
            using (var outline = new Pen(C(184, 210, 232, 236, opacity), .8f))
                g.DrawLines(outline, front);
            Stroke(g, new[] {
                P(145,260), P(155,271), P(166,269)
            }, C(243, 230, 243, 240, opacity), 1.05f);
            Stroke(g, new[] {
                P(196,270), P(214,275), P(225,266)
            }, C(138,117,200,224,opacity), .7f);
            Facet(g, new[] {
                P(237,266), P(245,254), P(250,261), P(245,270)
            }, opacity, 112);
            g.Restore(state);
        }

        /// <summary>
        /// Fills a shard with the given alpha but outlines only its first edge, points[0] to
        /// points[1].
        /// </summary>
        static void Facet(Graphics g, PointF[] points, double opacity, int alpha)
        {
            using (var fill = new SolidBrush(C(alpha, 123, 160, 178, opacity)))
                g.FillPolygon(fill, points);
            using (var edge = new Pen(C(168, 209, 233, 238, opacity), .65f))
                g.DrawLine(edge, points[0], points[1]);
        }

        static void Line(Graphics g, float x1, float y1, float x2, float y2,
            Color color, float width)
        {
            using (var pen = new Pen(color, width)) g.DrawLine(pen, x1, y1, x2, y2);
        }
        static void Stroke(Graphics g, PointF[] points, Color color, float width)
        {
            using (var pen = new Pen(color, width)) g.DrawLines(pen, points);
        }
        static PointF P(float x, float y) { return new PointF(x, y); }
        /// <summary>
        /// Scales a 0 to 255 alpha by the clamped opacity and rounds, so A(180, 0.5) is 90 and NaN
        /// opacity gives 0.
        /// </summary>
        static int A(int alpha, double opacity)
        {
            return (int)Math.Round(alpha * Clamp(opacity));
        }
        static Color C(int alpha, int red, int green, int blue, double opacity)
        {
            return Color.FromArgb(A(alpha, opacity), red, green, blue);
        }
        /// <summary>
        /// NaN is mapped to 0 explicitly because Math.Max and Math.Min would return NaN.
        /// </summary>
        static double Clamp(double value)
        {
            return double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
        }

        static readonly PointF[] opening = new[] {
            P(120,211), P(127,195), P(138,191), P(146,180),
            P(160,183), P(167,176), P(186,174), P(202,177), P(216,173),
            P(224,184), P(241,182), P(245,195), P(258,203), P(256,216),
            P(265,226), P(257,239), P(260,249), P(248,255), P(242,267),
            P(225,266), P(214,275), P(196,270), P(183,274), P(166,269),
            P(155,271), P(145,260), P(131,256), P(132,244), P(118,238),
            P(124,224)
        };
        /// <summary>
        /// Each row is {left x, width, top y, bottom y}; the row index is the i behind every
        /// per-column variation in DrawDrivers.
        /// </summary>
        static readonly float[,] Columns = new float[,] {
            {66,5,205,246},    {71,5,193,259},    {76,8,177,274},
            {84,9,164,281},    {93,9,159,271},    {102,8,151,274},
            {110,8,136,270},   {118,8,146,288},   {126,8,121,299},
            {134,11,137,285},  {145,8,116,274},   {153,8,103,281},
            {161,12,121,290},  {173,9,144,297},   {182,11,155,291},
            {193,9,148,281},   {202,10,139,278},  {212,9,151,293},
            {221,9,133,287},   {230,9,123,296},   {239,8,111,298},
            {247,9,141,304},   {256,11,135,282},  {267,10,149,291},
            {277,8,170,280},   {285,10,166,277},  {295,8,187,265},
            {303,8,199,253},   {311,8,209,242}
        };
        static readonly Color[] rgb = {
            Color.FromArgb(249, 61, 91), Color.FromArgb(57, 217, 225),
            Color.FromArgb(244, 196, 71), Color.FromArgb(96, 125, 248),
            Color.FromArgb(195, 82, 206), Color.FromArgb(135, 207, 149),
            Color.FromArgb(221, 234, 239)
        };
        static readonly PointF[][] fractures = new[] {
            new[]{P(133,202), P(108,188), P(98,173), P(81,164), P(61,145)},
            new[]{P(150,185), P(137,158), P(146,142), P(142,121), P(127,99)},
            new[]{P(174,177), P(174,151), P(164,138), P(167,114)},
            new[]{P(213,178), P(225,157), P(215,137), P(220,116),
                P(218,94)},
            new[]{P(243,193), P(264,180), P(274,164), P(301,149), P(323,136)},
            new[]{P(257,222), P(283,213), P(299,218), P(318,204), P(333,207)},
            new[]{P(252,245), P(276,251), P(287,267), P(315,281)},
            new[]{P(236,265), P(254,284), P(259,296), P(275,309)},
            new[]{P(193,270), P(187,287), P(193,297), P(181,309)},
            new[]{P(145,261), P(128,278), P(116,281), P(101,304)},
            new[]{P(123,237), P(100,242), P(85,235), P(59,244)},
            new[]{P(126,216), P(100,209), P(83,213), P(65,201)}
        };
    }
}
