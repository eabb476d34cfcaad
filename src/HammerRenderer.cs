/*
 * Draws a timed hit animation into transparent bitmaps, one frame at a time. The constructor cuts
 * eight pose cels out of an atlas and records each cel's foot anchor and opaque bounds. Frame
 * turns a time into one of 253 frame numbers at 30 per second, renders through Paint in logical
 * 384x320 coordinates scaled by the caller's factor, and keeps the last result in a single-entry
 * cache. Paint picks a phase from the time and combines cels drawn by DrawCell and DrawImage,
 * procedural effects, and the back and front layers from LcdDamageRenderer. Preview and RunTests
 * only drive Frame, and Dispose releases the cache and the cels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace PowerDesktop
{
    /// <summary>
    /// Hit animation: the actor swings its hammer, is struck, sinks into a
    /// cracked screen opening with scattered shards, peeks out of it, and the
    /// idle sprite returns. The hammer atlas supplies the eight pose cels.
    /// </summary>
    internal sealed class HammerRenderer : IDisposable
    {
        /// <summary>
        /// Logical canvas size; Frame multiplies both by the scale, so scale 0.75 gives a 288x240
        /// bitmap.
        /// </summary>
        internal const int LogicalWidth = 384;
        internal const int LogicalHeight = 320;
        internal const int OffsetX = -96;
        internal const int OffsetY = -112;
        /// <summary>
        /// 8.4 s at 30 frames per second is frame 252, the upper clamp used in Frame.
        /// </summary>
        internal const double Duration = 8.4;

        /// <summary>
        /// Reference box for untrimmed poses; DrawCell divides its width by 256 to get the cel
        /// scale, and puts the foot point at its horizontal centre, 90.625% down.
        /// </summary>
        internal static RectangleF ActorRectangle = new RectangleF(64f, 76f, 256f, 256f);
        /// <summary>
        /// Box that the trimmed peek poses 6 and 7 are fitted into, centred and bottom-aligned.
        /// </summary>
        internal static RectangleF PeekRectangle = new RectangleF(136f, 176f, 112f, 84f);
        internal static PointF HoleCenter = new PointF(192f, 224f);
        internal static SizeF HoleSize = new SizeF(138f, 100f);
        /// <summary>
        /// Logical pixels per source-artwork pixel for untrimmed cels, so a 396-wide source pose
        /// becomes about 158 logical pixels in ActorRectangle.
        /// </summary>
        internal static float ArtworkScale = 0.40f;
        // The eight animation stages in the atlas, in image order, measured in
        // pixels of the 1774-wide source artwork.
        internal static Rectangle[] SourceRectangles = new Rectangle[]
        {
            new Rectangle(36, 55, 396, 428), new Rectangle(466, 10, 402, 474),
            new Rectangle(905, 64, 407, 422), new Rectangle(1312, 23, 456, 476),
            new Rectangle(19, 482, 418, 397), new Rectangle(479, 486, 395, 391),
            new Rectangle(895, 535, 436, 324), new Rectangle(1338, 535, 431, 323)
        };

        // Foot contact point of each pose in source pixels; each cel is
        // anchored to it when drawn.
        internal static PointF[] PoseFeet = new PointF[]
        {
            new PointF(270f, 476f),  new PointF(682f, 475f),  new PointF(1057f, 477f), new PointF(1456f, 491f),
            new PointF(282f, 872f),  new PointF(715f, 870f),  new PointF(1112f, 851f), new PointF(1554f, 850f)
        };

        /// <summary>
        /// Atlas pixels per source pixel (atlas width / 1774); for example a 3548-wide atlas gives
        /// 2, which turns every source rectangle and foot point into atlas coordinates.
        /// </summary>
        private readonly float artworkRatio;
        private readonly Sprites sprites;
        /// <summary>
        /// Per-pose data with matching indices: cells holds the cropped bitmaps, content their
        /// opaque bounds in cel pixels, and anchors the foot point in cel pixels.
        /// </summary>
        private readonly Bitmap[] cells = new Bitmap[8];
        private readonly Rectangle[] content = new Rectangle[8];
        private readonly PointF[] anchors = new PointF[8];
        /// <summary>
        /// Single-entry frame cache; the returned bitmap stays owned here and is disposed when a
        /// different key is rendered or on Dispose.
        /// </summary>
        private Bitmap cached;
        private string cachedKey;
        private bool disposed;

        internal HammerRenderer(string assetsRoot, Sprites spriteSource)
        {
            sprites = spriteSource;
            string atlasPath = Path.Combine(assetsRoot, "blood-hammer-atlas.png");
            using (var atlas = new Bitmap(atlasPath))
            {
                // Rejects atlases whose width/height ratio differs from 2 by more than 0.005,
                // because all source coordinates are scaled by width alone.
                if (Math.Abs(atlas.Width / (double)atlas.Height - 2.0) > 0.005)
                    throw new InvalidDataException("blood-hammer-atlas.png 应保留原始 2:1 画布比例。");
                artworkRatio = atlas.Width / 1774f;
                try
                {
                    for (int i = 0; i < cells.Length; i++)
                    {
                        Rectangle source = SourceRectangles[i];
                        // Scales the source rectangle into atlas pixels, rounding outward with
                        // Floor and Ceiling so no edge pixel is lost, and clamps the right and
                        // bottom edges to the atlas.
                        Rectangle crop = Rectangle.FromLTRB(
                            (int)Math.Floor(source.Left * artworkRatio),
                            (int)Math.Floor(source.Top * artworkRatio),
                            Math.Min(atlas.Width, (int)Math.Ceiling(source.Right * artworkRatio)),
                            Math.Min(atlas.Height, (int)Math.Ceiling(source.Bottom * artworkRatio)));
                        cells[i] = atlas.Clone(crop, PixelFormat.Format32bppPArgb);
                        // The foot point is scaled the same way and then made relative to the crop
                        // origin, so it can be used directly as an offset inside the cel.
                        anchors[i] = new PointF(
                            PoseFeet[i].X * artworkRatio - crop.X,
                            PoseFeet[i].Y * artworkRatio - crop.Y);
                        // An empty cel would make DrawCell's trimmed fit divide by zero, so a
                        // fully transparent cel stops construction.
                        content[i] = AlphaBounds(cells[i]);
                        if (content[i].IsEmpty)
                            throw new InvalidDataException("血锤动作的第 " + (i + 1) + " 帧为空。");
                    }
                }
                catch
                {
                    // Disposes whichever cels were already cloned before rethrowing; the atlas
                    // itself is released by the using block.
                    foreach (Bitmap bitmap in cells)
                        if (bitmap != null) bitmap.Dispose();
                    throw;
                }
            }
        }

        internal Bitmap Frame(double seconds, double scale, out string key)
        {
            if (disposed) throw new ObjectDisposedException("HammerRenderer");
            // Non-finite times fall back to the first frame, while a bad scale cannot be repaired
            // and throws.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0;
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                throw new ArgumentOutOfRangeException("scale");
            // Quantises time to 30 fps and clamps it to 0..252; for example 1.45 s gives
            // floor(43.5) = 43, so Paint receives 43/30 ≈ 1.433 s.
            int frame = Math.Min(252, (int)Math.Floor(Math.Max(0, seconds) * 30.0));
            // The key combines frame number and the round-trip invariant form of the scale, so
            // requests that land on the same frame and scale return the identical bitmap instance.
            key = "blood-hammer:" + frame + ":" + scale.ToString("R", CultureInfo.InvariantCulture);
            if (key == cachedKey) return cached;

            // Bitmap size is the rounded scaled canvas, never below 1x1.
            var bitmap = new Bitmap(Math.Max(1, (int)Math.Round(LogicalWidth * scale)),
                                    Math.Max(1, (int)Math.Round(LogicalHeight * scale)),
                                    PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Scaling the Graphics lets Paint and every helper work in logical coordinates at
                // any output size.
                g.ScaleTransform((float)scale, (float)scale);
                Paint(g, frame / 30.0);
            }
            // Replacing the cache disposes the previous bitmap, so callers must not hold a frame
            // across a call that renders a new key.
            if (cached != null) cached.Dispose();
            cached = bitmap;
            cachedKey = key;
            return cached;
        }

        /// <summary>
        /// Phases by time: below 1.4 the swing poses 0–3, 1.4–1.6 impact pose 4, 1.6–2.05 recoil
        /// pose 5, 2.05–2.7 sinking into the opening, 3.15–7.2 peeking poses 6 and 7, and from 7.7
        /// the idle sprite. Between 2.7 and 3.15 and between 7.2 and 7.7 only the damage layers are
        /// drawn.
        /// </summary>
        private void Paint(Graphics g, double time)
        {
            if (time < 1.4)
            {
                // Pose thresholds at 0.42, 0.80 and 1.12 s; pose 3 lasts the final 0.28 s before
                // the hit.
                int pose = time < 0.42 ? 0 : time < 0.80 ? 1 : time < 1.12 ? 2 : 3;
                // A half-sine lift of up to 2 logical pixels during pose 0, subtracted from Y so
                // the actor rises.
                float alarm = time < 0.42 ? (float)(Math.Sin(time / 0.42 * Math.PI) * 2) : 0;
                float torsoRotation = pose == 3 ? (float)(3 * Ease((time - 1.12) / 0.28))
                    : pose == 2 ? -3f : 0f;
                double swingProgress = pose == 3 ? Ease((time - 1.12) / 0.28) : 0;
                if (pose == 3) DrawSwing(g, Clamp((time - 1.12) / 0.28));
                // At full swing pose 3 is moved 45 right and 20 up, combined with the eased 0→3
                // degree tilt.
                DrawCell(g, pose, Move(ActorRectangle, (float)(45 * swingProgress), -alarm - (float)(20 * swingProgress)), torsoRotation, 1, false);
                if (time < 0.30) DrawSummon(g, time / 0.30);
                return;
            }

            // hit eases from 0 to 1 between 1.4 and 1.6 s; returnProgress eases from 0 to 1
            // between 7.2 and 7.7 s and is passed to DrawBack as 1 − returnProgress.
            double hit = Ease((time - 1.4) / 0.2);
            double returnProgress = time >= 7.2 ? Ease((time - 7.2) / 0.5) : 0;
            if (time < 7.7) LcdDamageRenderer.DrawBack(g, time, hit, 1 - returnProgress);

            if (time < 1.6)
            {
                double impact = Clamp((time - 1.4) / 0.2);
                // Three full oscillations (sin of impact·6π) whose 4-pixel amplitude fades
                // linearly to zero by the end of the impact.
                float wobble = (float)(Math.Sin(impact * Math.PI * 6) * (1 - impact) * 4);
                // Pose 4 sits 74 right and 46 up; the recoil phase starts from exactly this
                // offset.
                DrawCell(g, 4, Move(ActorRectangle, 74 + wobble, -46), 0, 1, false);
                DrawImpact(g, impact);
            }
            else if (time < 2.05)
            {
                double p = Clamp((time - 1.6) / 0.45);
                double e = Ease(p);
                // Eases the offset from (74, −46) back to zero with an extra 8-pixel upward hop at
                // the midpoint, while the tilt relaxes linearly from −4 degrees.
                DrawCell(g, 5, Move(ActorRectangle, (float)(74 * (1 - e)),
                    (float)(-46 * (1 - e) - 8 * Math.Sin(p * Math.PI))), (float)(-4 * (1 - p)), 1, false);
            }
            else if (time < 2.7)
            {
                // While sinking the actor shrinks to 78% about its horizontal centre and drops
                // 135; at p = 1 the box is x 92.16, y 211, 199.68 wide.
                double p = Ease((time - 2.05) / 0.65);
                RectangleF actor = ActorRectangle;
                float scale = (float)(1 - p * 0.22);
                actor = new RectangleF(actor.X + actor.Width * (1 - scale) / 2, actor.Y + (float)(p * 135),
                                       actor.Width * scale, actor.Height * scale);
                // The clip is the opening path plus a full-width band ending 7 pixels below the
                // opening's top, so the sinking actor stays visible above the screen and inside
                // the hole but is hidden elsewhere below that line.
                GraphicsState save = g.Save();
                using (GraphicsPath opening = LcdDamageRenderer.CreateOpeningPath())
                using (var clip = new Region(opening))
                {
                    clip.Union(new RectangleF(0, 0, LogicalWidth, LcdDamageRenderer.OpeningBounds.Top + 7));
                    g.SetClip(clip, CombineMode.Intersect);
                }
                // Opacity 1 − p⁵ stays near full until the end of the sink, and the tilt makes a
                // 4-degree sine bump.
                DrawCell(g, 5, actor, (float)(Math.Sin(p * Math.PI) * 4), 1 - Math.Pow(p, 5), false);
                g.Restore(save);
                // Drawn after restoring the clip so the front layer covers the sunken actor.
                LcdDamageRenderer.DrawFront(g, time, 1);
            }
            else if (time >= 3.15 && time < 7.2)
            {
                // enter fades in over 0.40 s from 3.15 and leave fades out over 0.40 s from 6.8;
                // their product drives both opacity and the 116-pixel vertical rise.
                double enter = Ease((time - 3.15) / 0.40);
                double leave = time >= 6.8 ? Ease((time - 6.8) / 0.40) : 0;
                double visibleProgress = enter * (1 - leave);
                // A slow 1.2-pixel sway runs only between full entry and the start of leaving.
                double sway = time > 3.55 && time < 6.8 ? Math.Sin((time - 3.55) * 2.6) * 1.2 : 0;
                // Pose 7 appears in two short windows (4.08–4.30, 5.63–5.87) and stays from 6.25;
                // pose 6 otherwise.
                int peek = (time > 4.08 && time < 4.30) || (time > 5.63 && time < 5.87) || time > 6.25
                    ? 7 : 6;
                RectangleF actor = Move(PeekRectangle, 0, (float)((1 - visibleProgress) * 116 + sway));
                // Draw a faint shadow inside the opening, then the actor above the
                // lower edge, then the front layer, and finally the two parts of
                // the actor that overlap the front edge.
                GraphicsState floorState = g.Save();
                using (GraphicsPath floor = LcdDamageRenderer.CreateOpeningPath())
                    g.SetClip(floor, CombineMode.Intersect);
                // Shadow pass: the same pose 4 pixels lower, drawn dark at 24% of the visible
                // opacity and clipped to the opening.
                DrawCell(g, peek, Move(actor, 0, 4), 0, visibleProgress * 0.24, true, true);
                g.Restore(floorState);

                GraphicsState living = g.Save();
                // The main actor is cut off below y = 265 so the lower body reads as inside the
                // screen.
                g.SetClip(new RectangleF(0, 0, LogicalWidth, 256 + 9), CombineMode.Intersect);
                DrawCell(g, peek, actor, 0, visibleProgress, true);
                g.Restore(living);

                LcdDamageRenderer.DrawFront(g, time, 1);

                GraphicsState holeWindow = g.Save();
                // After the front layer, only two 33x21 patches at the actor's bottom corners, 8
                // pixels in from each side and above y = 268, are redrawn over it.
                using (var visibleParts = new Region(new RectangleF(actor.Left + 8, actor.Bottom - 21, 33, 21)))
                {
                    visibleParts.Union(new RectangleF(actor.Right - 41, actor.Bottom - 21, 33, 21));
                    visibleParts.Intersect(new RectangleF(0, 0, LogicalWidth, 256 + 12));
                    g.SetClip(visibleParts, CombineMode.Intersect);
                }
                DrawCell(g, peek, actor, 0, visibleProgress, true);
                g.Restore(holeWindow);
            }
            // Shards fly from 1.4 to 2.2 s; times below 1.4 already returned, so p starts at 0.
            if (time < 2.2) DrawShards(g, Clamp((time - 1.4) / 0.8));

            if (time >= 7.7)
            {
                // The idle sprite fades in over 0.38 s while sliding up 10 pixels; its target
                // origin (96, 112) equals the negated OffsetX and OffsetY.
                double ret = Ease((time - 7.7) / 0.38);
                Animation idle = sprites.Items["idle"];
                // The frame number comes from the sprite's own Index using time since 7.7 s; only
                // its top-left 192x208 pixels are drawn.
                Bitmap frame = idle.Frames[idle.Index(time - 7.7, true)];
                DrawImage(g, frame, new RectangleF(96, 112 + (float)((1 - ret) * 10), 192, 208),
                          new Rectangle(0, 0, 192, 208), ret, false);
                if (time < 8.1) DrawReturnSparkles(g, (time - 7.7) / 0.40);
            }
        }

        /// <summary>
        /// Two placement modes: trim fits the opaque bounds into the target, otherwise the whole
        /// cel is scaled from the artwork and pinned at its foot anchor.
        /// </summary>
        private void DrawCell(Graphics g, int index, RectangleF target, float rotation, double opacity, bool trim, bool shadow = false)
        {
            Rectangle source = trim ? content[index] : new Rectangle(0, 0, cells[index].Width, cells[index].Height);
            if (trim)
            {
                // Fit the trimmed content into the target, centred and bottom-aligned.
                float fit = Math.Min(target.Width / source.Width, target.Height / source.Height);
                float width = source.Width * fit, height = source.Height * fit;
                target = new RectangleF(target.X + (target.Width - width) / 2,
                                        target.Bottom - height, width, height);
            }
            else
            {
                // Draw the whole cel at the artwork scale, anchored to each
                // pose's foot contact.
                float sourceScale = ArtworkScale / artworkRatio;
                // With a 256-wide target this equals ArtworkScale / artworkRatio, turning atlas
                // pixels into logical ones; other widths scale proportionally.
                float scale = sourceScale * target.Width / 256f;
                float x = target.X + target.Width / 2;
                // The foot lands at 232/256 of the target height, so ActorRectangle puts it at
                // (192, 308).
                float y = target.Y + target.Height * 0.90625f;
                target = new RectangleF(x - anchors[index].X * scale, y - anchors[index].Y * scale,
                    cells[index].Width * scale, cells[index].Height * scale);
            }
            GraphicsState state = g.Save();
            // Rotation pivots about a point 20 pixels above the bottom centre of the placed cel,
            // keeping the feet roughly in place.
            if (rotation != 0)
            {
                g.TranslateTransform(target.X + target.Width / 2, target.Bottom - 20);
                g.RotateTransform(rotation);
                g.TranslateTransform(-(target.X + target.Width / 2), -(target.Bottom - 20));
            }
            DrawImage(g, cells[index], target, source, opacity, shadow);
            g.Restore(state);
        }

        private static void DrawImage(Graphics g, Bitmap image, RectangleF target, Rectangle source,
                                      double opacity, bool shadow = false)
        {
            // Zero or negative opacity draws nothing at all, which skips creating the attributes.
            if (opacity <= 0) return;
            using (var attributes = new ImageAttributes())
            {
                var matrix = new ColorMatrix();
                // Matrix33 multiplies source alpha by the clamped opacity; the other diagonal
                // entries keep colour unless shadow mode zeroes them.
                matrix.Matrix33 = (float)Clamp(opacity);
                if (shadow)
                {
                    // Zero the colour channels and add a small bluish constant
                    // so the cel is drawn as a dark shadow.
                    matrix.Matrix00 = matrix.Matrix11 = matrix.Matrix22 = 0f;
                    matrix.Matrix40 = 0.015f;
                    matrix.Matrix41 = 0.020f;
                    matrix.Matrix42 = 0.035f;
                }
                attributes.SetColorMatrix(matrix);
                // Mirror at the edges so resampling does not blend in outside pixels.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // GDI+ takes upper-left, upper-right and lower-left corners, mapping the source
                // rectangle onto the axis-aligned target.
                var points = new[] {
                    new PointF(target.Left, target.Top), new PointF(target.Right, target.Top),
                    new PointF(target.Left, target.Bottom)
                };
                g.DrawImage(image, points, source, GraphicsUnit.Pixel, attributes);
            }
        }

        private static void DrawSwing(Graphics g, double p)
        {
            // strength rises and falls as a half sine across the swing.
            double strength = Math.Sin(p * Math.PI);
            // The strike poses already show the hammer's path; add only a slight tail.
            float tail = (float)(40 + p * 105);
            // Fourteen short arcs start at 211 degrees and each span tail/14 + 1 degrees so they
            // overlap; alpha grows with local² and width from about 2 to 9, making the leading end
            // bold.
            for (int frame = 0; frame < 14; frame++)
            {
                float local = (frame + .5f) / 14f;
                int alpha = Alpha(172, strength * local * local);
                using (var pen = new Pen(Color.FromArgb(alpha, 183, 20, 42), 2f + local * 7f))
                {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    g.DrawArc(pen, 134, 113, 214, 170, 211 + tail * frame / 14f, tail / 14f + 1);
                }
            }
            // A thin light highlight over the last 20% of the tail.
            using (var pen = new Pen(Color.FromArgb(Alpha(210, strength), 255, 164, 153), 1.2f))
                g.DrawArc(pen, 134, 113, 214, 170, 211 + tail * .8f, tail * .2f);
        }

        private static void DrawImpact(Graphics g, double p)
        {
            // strength decays from 1 to 0 with exponent 1.8, fading faster early; radius grows
            // from 15 to 59.
            double strength = Math.Pow(1 - p, 1.8);
            var center = new PointF(HoleCenter.X, HoleCenter.Y - 4);
            float radius = (float)(15 + p * 44);
            using (var glow = new GraphicsPath())
            {
                glow.AddEllipse(center.X - radius, center.Y - radius * .65f, radius * 2, radius * 1.3f);
                using (var brush = new PathGradientBrush(glow))
                {
                    brush.CenterColor = Color.FromArgb(Alpha(225, strength), 249, 253, 255);
                    brush.SurroundColors = new[] { Color.FromArgb(0, 166, 213, 235) };
                    g.FillPath(brush, glow);
                }
            }
            double[] angles = { -0.22, 0.48, 1.55, 2.51, 3.40, 4.12, 4.80, 5.51 };
            for (int i = 0; i < angles.Length; i++)
            {
                // Rays 0, 3 and 6 reach 1.55 radii and are thicker; the others reach 1.05.
                float reach = radius * (i % 3 == 0 ? 1.55f : 1.05f);
                var end = new PointF(center.X + (float)Math.Cos(angles[i]) * reach,
                                     center.Y + (float)Math.Sin(angles[i]) * reach * .7f);
                using (var pen = new Pen(Color.FromArgb(Alpha(245, strength), 245, 252, 255),
                                           i % 3 == 0 ? 1.3f : .7f))
                    g.DrawLine(pen, center, end);
            }
            // Chromatic fringe lines across the impact.
            Color[] fringe = { Color.FromArgb(238, 73, 92), Color.FromArgb(72, 211, 224),
                               Color.FromArgb(242, 220, 115) };
            // Three short horizontal lines, 8 pixels apart, each shifted and lengthened a little
            // more.
            for (int i = 0; i < 3; i++) using (var pen = new Pen(Color.FromArgb(Alpha(150, strength), fringe[i]), 1))
                g.DrawLine(pen, center.X - 17 - i * 7, center.Y - 8 + i * 8,
                           center.X + 22 + i * 5, center.Y - 8 + i * 8);
        }
        private static void DrawShards(Graphics g, double p)
        {
            if (p >= 1) return;
            // Quarter-sine fade-in over the first quarter, multiplied by 1 − p; for example p =
            // 0.125 gives 0.707 × 0.875 ≈ 0.62.
            double fade = Math.Sin(Math.Min(1, p * 4) * Math.PI / 2) * (1 - p);
            for (int i = 0; i < 9; i++)
            {
                // Nine shards fan out at angles stepping −0.35 rad, drift 65–93 pixels further,
                // and fall by p²·65 to suggest gravity.
                double angle = -0.28 - i * 0.35;
                double distance = 40 + p * (65 + i % 3 * 14);
                float x = HoleCenter.X + (float)(Math.Cos(angle) * distance);
                float y = HoleCenter.Y - 20 + (float)(Math.Sin(angle) * distance + p * p * 65);
                GraphicsState state = g.Save();
                g.TranslateTransform(x, y);
                g.RotateTransform((float)(i * 49 + p * 140));
                // Shard size cycles over four values from 5 to 8.9, and each spins by its own base
                // angle plus 140 degrees over the effect.
                float size = 5 + i % 4 * 1.3f;
                var shard = new[] { new PointF(-size, -size * .8f), new PointF(size * .55f, -size * .55f),
                                    new PointF(size * .9f, size), new PointF(-size * .35f, size * .5f) };
                using (var brush = new SolidBrush(Color.FromArgb(Alpha(150, fade), 206, 229, 247)))
                    g.FillPolygon(brush, shard);
                using (var pen = new Pen(Color.FromArgb(Alpha(240, fade), 244, 251, 255), 1))
                    g.DrawPolygon(pen, shard);
                g.Restore(state);
            }
        }

        private static void DrawSummon(Graphics g, double p)
        {
            // Two opposing arcs near the feet pulse with a half-sine alpha over the first 0.30 s.
            using (var pen = new Pen(Color.FromArgb(Alpha(150, Math.Sin(p * Math.PI)), 193, 38, 59), 1.8f))
            {
                g.DrawArc(pen, 151, 260, 82, 24, 15, 130);
                g.DrawArc(pen, 153, 258, 78, 25, 194, 119);
            }
        }

        private static void DrawReturnSparkles(Graphics g, double p)
        {
            // p stays below 1 under the caller's time limit; Clamp keeps the sine non-negative
            // regardless.
            int a = Alpha(185, Math.Sin(Clamp(p) * Math.PI));
            for (int i = 0; i < 5; i++)
            {
                // Five small crosses at x 116–260, alternating between two heights and rising 16
                // pixels.
                float x = 116 + i * 36, y = 275 - (i % 2) * 27 - (float)p * 16;
                using (var pen = new Pen(Color.FromArgb(a, 225, 214, 238), 1.3f))
                {
                    g.DrawLine(pen, x - 3, y, x + 3, y);
                    g.DrawLine(pen, x, y - 4, x, y + 4);
                }
            }
        }

        /// <summary>
        /// Scans every pixel for alpha ≥ 12 and returns the tightest enclosing rectangle, or
        /// Rectangle.Empty when none qualify; a single pixel at (5, 7) gives (5, 7, 1, 1).
        /// </summary>
        private static Rectangle AlphaBounds(Bitmap bitmap)
        {
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y).A >= 12)
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
            return right < left ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
        /// <summary>
        /// RectangleF is a struct, so the caller's rectangle is left unchanged.
        /// </summary>
        private static RectangleF Move(RectangleF rect, float x, float y) { rect.Offset(x, y); return rect; }
        private static PointF SafePoint(float x, float y)
        {
            return new PointF(Math.Max(12, Math.Min(LogicalWidth - 12, x)),
                              Math.Max(12, Math.Min(LogicalHeight - 9, y)));
        }
        private static double Clamp(double value) { return Math.Max(0, Math.Min(1, value)); }
        /// <summary>
        /// Cubic ease-out on the clamped input; for example Ease(0.5) = 0.875.
        /// </summary>
        private static double Ease(double value)
        {
            double p = Clamp(value);
            return 1 - Math.Pow(1 - p, 3);
        }
        /// <summary>
        /// Scales a maximum alpha by clamped opacity; for example Alpha(172, 0.5) = 86.
        /// </summary>
        private static int Alpha(int maximum, double opacity)
        {
            return Math.Max(0, Math.Min(255, (int)Math.Round(maximum * Clamp(opacity))));
        }

        /// <summary>
        /// Renders 16 sample times onto a 4x4 sheet of 384x350 cells with a 30-pixel label strip,
        /// then writes a detail sheet named "-detail.png" beside it.
        /// </summary>
        internal void Preview(string path)
        {
            double[] sample = { .10, .55, .95, 1.28, 1.43, 1.80, 2.35, 2.85, 3.4, 4.2,
                                5.2, 6.6, 6.98, 7.4, 7.87, 8.30 };
            using (var sheet = new Bitmap(LogicalWidth * 4, 350 * 4, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(sheet))
            using (var font = new Font("Microsoft YaHei UI", 11))
            {
                g.Clear(Color.FromArgb(42, 44, 52));
                for (int i = 0; i < sample.Length; i++)
                {
                    int x = (i % 4) * LogicalWidth, y = (i / 4) * 350;
                    // Backgrounds alternate dark and light in a checkerboard so transparency shows
                    // on both.
                    using (var background = new SolidBrush(((i % 4 + i / 4) % 2) == 0
                        ? Color.FromArgb(64, 67, 79) : Color.FromArgb(223, 223, 231)))
                        g.FillRectangle(background, x, y + 30, LogicalWidth, LogicalHeight);
                    g.DrawString(sample[i].ToString("0.00", CultureInfo.InvariantCulture) + " s", font,
                                 Brushes.White, x + 8, y + 4);
                    string key;
                    // Frame replaces its cache on each call, but the bitmap is drawn before the
                    // next call, so it is still valid.
                    g.DrawImageUnscaled(Frame(sample[i], 1, out key), x, y + 30);
                }
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                // Creates the output directory; PreviewDetail writes into the same directory
                // afterwards.
                Directory.CreateDirectory(directory);
                sheet.Save(path, ImageFormat.Png);
            }
            PreviewDetail(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),
                Path.GetFileNameWithoutExtension(path) + "-detail.png"));
        }

        private void PreviewDetail(string path)
        {
            // Three times rendered at scale 1.5 (576x480 frames); the 480x360 region at (48, 120)
            // is scaled into a 384x288 panel.
            double[] stages = { 2.85, 3.95, 6.4 };
            string[] labels = { "液晶坏线与破口", "探头 · 手指搭在碎边", "眯眼 · 彩线缓慢变化" };
            using (var detail = new Bitmap(LogicalWidth * 3, 330, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(detail))
            using (var font = new Font("Microsoft YaHei UI", 12, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(238, 239, 242));
                for (int i = 0; i < stages.Length; i++)
                {
                    var stageRect = new Rectangle(i * LogicalWidth, 30, LogicalWidth, 300);
                    if (i < 2) using (var bg = new SolidBrush(i == 0 ? Color.FromArgb(38, 42, 51)
                        : Color.FromArgb(232, 233, 235))) g.FillRectangle(bg, stageRect);
                    else using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(stageRect,
                        Color.FromArgb(44, 104, 128), Color.FromArgb(121, 73, 128), 28)) g.FillRectangle(bg, stageRect);
                    g.DrawString(labels[i], font, Brushes.DimGray, i * LogicalWidth + 14, 8);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    string key;
                    g.DrawImage(Frame(stages[i], 1.5, out key), new Rectangle(i * LogicalWidth, 35,
                        LogicalWidth, 288), new Rectangle(48, 120, 480, 360), GraphicsUnit.Pixel);
                }
                detail.Save(path, ImageFormat.Png);
            }
        }
        /// <summary>
        /// Renders 16 times at 4 scales, 64 checks in all: bitmap size, cache reuse with an
        /// identical key, non-empty alpha except between 7.60 and 7.80, and transparent top
        /// corners.
        /// </summary>
        internal string RunTests()
        {
            double[] samples = { 0, 0.70, 1.30, 1.40, 1.45, 1.59, 2.40, 2.90, 3.40,
                                 5.10, 6.90, 7.19, 7.40, 7.69, 7.90, Duration };
            double[] scales = { 0.75, 1.0, 1.5, 2.0 };
            int count = 0;
            foreach (var scale in scales)
            {
                foreach (double sample in samples)
                {
                    string key;
                    Bitmap frame = Frame(sample, scale, out key);
                    if (frame.Width != (int)Math.Round(LogicalWidth * scale) || frame.Height != (int)Math.Round(LogicalHeight * scale))
                        throw new InvalidOperationException("血锤画布尺寸不正确。");
                    string again;
                    // An immediate second request with the same inputs must return the same
                    // instance and key.
                    if (!object.ReferenceEquals(frame, Frame(sample, scale, out again)) || again != key)
                        throw new InvalidOperationException("血锤帧缓存未复用。");
                    bool intentionalBlankReturn = sample >= 7.60 && sample < 7.80;
                    if (!intentionalBlankReturn && AlphaBounds(frame).IsEmpty)
                        throw new InvalidOperationException("血锤出现意外空帧：" + sample);
                    Color corner = frame.GetPixel(0, 0);
                    if (corner.A != 0 || frame.GetPixel(frame.Width - 1, 0).A != 0)
                        throw new InvalidOperationException("血锤透明背景不正确。");
                    count++;
                }
            }
            return "Blood hammer renderer: " + count + " phase/scale/cache/alpha checks passed.";
        }
        /// <summary>
        /// Repeated calls do nothing; afterwards Frame throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (cached != null) cached.Dispose();
            foreach (Bitmap cell in cells) if (cell != null) cell.Dispose();
        }
    }
}
