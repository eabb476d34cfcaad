/*
 * Renders account avatars, and uploads new ones through an interactive crop. When an account's
 * image is cached, Draw clips it to a rounded square. Otherwise it paints a colored tile with the
 * display name's first character and starts one background load, which verifies the hash, caches
 * the decoded bitmap and invalidates the owner control. A group without its own image is drawn as
 * up to four member tiles, and the "admin" frame adds a gold ring and a crown. Edit chains a file
 * picker, the AvatarCrop dialog, JPEG encoding and client.SetAvatar.
 */
namespace PowerDesktop {
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Collections.Generic;

    internal sealed class ChatAvatar : IDisposable {
        private readonly MessengerClient client;
        private readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        private readonly HashSet<string> pending = new HashSet<string>();
        private bool disposed;
        internal ChatAvatar(MessengerClient client) { this.client = client; }
        /// <summary>
        /// Hashes the id with a base-31 rolling hash and picks one of six pastel colors. For
        /// example, "ab" gives 97*31+98 = 3105, and 3105 % 6 = 3 selects the fourth color. A null
        /// id hashes like "" to 0 and gets the first color.
        /// </summary>
        internal static Color ColorFor(string id) {
            var colors = new[] { Color.FromArgb(234, 198, 189), Color.FromArgb(188, 218, 203), Color.FromArgb(201, 206, 233),
                Color.FromArgb(229, 210, 172), Color.FromArgb(214, 191, 224), Color.FromArgb(175, 210, 221) };
            uint hash = 0;
            foreach (char c in id ?? "") hash = unchecked(hash * 31 + c);
            return colors[hash % 6];
        }
        internal void Draw(Graphics g, Rectangle box, MailAccount a, Control owner, MailGroup group = null) {
            if (a == null) return;
            // A group tile is split only when the group has no image of its own. For a 30 px box,
            // cell is 14 and the cells start at offsets 0 and 15, leaving a 1 px gap. Members past
            // the fourth are not drawn.
            if (group != null && string.IsNullOrEmpty(a.avatarHash) && group.members.Count > 0) {
                int cell = (box.Width - 1) / 2;
                for (int i = 0; i < Math.Min(4, group.members.Count); i++)
                    Draw(g, new Rectangle(box.X + i % 2 * (cell + 1), box.Y + i / 2 * (cell + 1), cell, cell),
                        group.members[i].account, owner);
                return;
            }
            // The box is shrunk and bottom-aligned to leave room for the crown above it. For a
            // 30×30 box, padding is max(3, ceil(7.2)) = 8 and the side is min(30, 22) = 22, so the
            // tile is 22 px wide and centered with a 4 px offset.
            if (group == null && a.avatarFrame == "admin") {
                int padding = Math.Max(3, (int)Math.Ceiling(box.Height * .24F));
                int sideLength = Math.Min(box.Width, box.Height - padding);
                box = new Rectangle(box.X + (box.Width - sideLength) / 2, box.Bottom - sideLength,
                    sideLength, sideLength);
            }
            // The hash is part of the key, so a changed avatar gets a new cache entry; entries for
            // older hashes stay cached until Dispose.
            string key = a.id + ":" + a.avatarHash;
            Bitmap image;
            if (!string.IsNullOrEmpty(a.avatarHash) && cache.TryGetValue(key, out image)) {
                // Saving the graphics state lets Restore undo the rounded clip before the frame is
                // drawn.
                var saved = g.Save();
                using (var path = PowerTheme.Round(box, Math.Max(2F, box.Width / 5F))) g.SetClip(path);
                g.DrawImage(image, box);
                g.Restore(saved);
                if (group == null) DrawFrame(g, box, a.avatarFrame);
                return;
            }
            using (var brush = new SolidBrush(ColorFor(a.id)))
            using (var path = PowerTheme.Round(box, Math.Max(2F, box.Width / 5F))) g.FillPath(brush, path);
            // The glyph size is 37% of the tile width, with a minimum of 8.
            using (var font = new Font("Microsoft YaHei UI", Math.Max(8, box.Width * .37F), FontStyle.Bold)) {
                // GetNextTextElement takes a whole text element, so a surrogate pair or a
                // combining sequence is not cut in half.
                string text = string.IsNullOrEmpty(a.displayName) ? "帕" :
                    StringInfo.GetNextTextElement(a.displayName);
                TextRenderer.DrawText(g, text, font, box, Color.FromArgb(92, 65, 68),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (group == null) DrawFrame(g, box, a.avatarFrame);
            // HashSet.Add returns false while a load for this key is running, so each key has at
            // most one request in flight. After a failed load the key is released, so a later
            // repaint tries again.
            if (!string.IsNullOrEmpty(a.avatarHash) && pending.Add(key)) Load(a, key, owner);
        }
        internal static void DrawFrame(Graphics g, Rectangle box, string frame) {
            if (frame != "admin") return;
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The inset scales every frame dimension with the box. At 22 px the inset is about
            // 0.65 px, so the crown's base sits about 5.2 px above the box and its tip about 6.5
            // px above, within the 8 px padding reserved by Draw.
            float inset = box.Width / 34F;
            var ring = new RectangleF(box.X + inset, box.Y + inset, box.Width - inset * 2,
                box.Height - inset * 2);
            using (var path = PowerTheme.Round(ring, Math.Max(2F, box.Width / 5F)))
            using (var pen = new Pen(Color.FromArgb(218, 164, 49), Math.Max(1.5F, inset * 2.5F)))
                g.DrawPath(pen, path);
            float centerX = box.X + box.Width / 2F, baseY = box.Top - inset * 8;
            var crown = new PointF[] {
                new PointF(centerX - inset * 7, baseY), new PointF(centerX - inset * 4, baseY + inset * 3),
                new PointF(centerX, baseY - inset * 2), new PointF(centerX + inset * 4, baseY + inset * 3),
                new PointF(centerX + inset * 7, baseY), new PointF(centerX + inset * 5, baseY + inset * 6),
                new PointF(centerX - inset * 5, baseY + inset * 6)
            };
            using (var brush = new SolidBrush(Color.FromArgb(255, 224, 132))) g.FillPolygon(brush, crown);
            using (var pen = new Pen(Color.FromArgb(148, 88, 35), Math.Max(1, inset))) g.DrawPolygon(pen, crown);
            g.Restore(state);
        }
        internal void BindList(ListBox list, Func<object, MailAccount> account) {
            list.DrawMode = DrawMode.OwnerDrawFixed;
            // Each row holds a 30 px avatar at a 3 px offset, with the text starting at x+41.
            list.ItemHeight = 38;
            list.DrawItem += (sender, e) => {
                // DrawItem can be raised with index -1, for example on an empty list, so
                // out-of-range indices are skipped.
                if (e.Index < 0 || e.Index >= list.Items.Count) return;
                e.DrawBackground();
                object item = list.Items[e.Index];
                Draw(e.Graphics, new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 3, 30, 30), account(item), list);
                TextRenderer.DrawText(e.Graphics, item.ToString(), list.Font,
                    new Rectangle(e.Bounds.X + 41, e.Bounds.Y, e.Bounds.Width - 43, e.Bounds.Height), e.ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
        }
        /// <summary>
        /// This method is async void, so the empty catch keeps any failure (network, bad base64,
        /// decode) from escaping. On failure no image is cached and the placeholder stays.
        /// </summary>
        private async void Load(MailAccount a, string key, Control owner) {
            try {
                var image = await client.Avatar(a.id);
                byte[] data = Convert.FromBase64String(image.dataBase64);
                // Both the server-reported hash and a hash recomputed from the received bytes must
                // equal the hash the account expects; otherwise the result is discarded.
                if (image.sha256 != a.avatarHash || MessengerMedia.Hash(data) != a.avatarHash) return;
                var decoded = MessengerMedia.Decode(data);
                // If Dispose ran while the request was pending, the new bitmap is freed instead of
                // being cached. Invalidate(true) also repaints child controls.
                if (disposed) decoded.Dispose(); else { cache[key] = decoded; if (!owner.IsDisposed) owner.Invalidate(true); }
            } catch {
            } finally {
                // The key is removed on every path, including early return and exceptions, so
                // later paints can request the image again.
                pending.Remove(key);
            }
        }
        public void Dispose() {
            disposed = true;
            foreach (Bitmap image in cache.Values) image.Dispose();
            cache.Clear();
        }
        internal static MailImage EncodeAvatar(Bitmap image) {
            using (var stream = new MemoryStream()) {
                // First throws if the system has no JPEG encoder.
                ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(x => x.MimeType == "image/jpeg");
                using (EncoderParameters parameters = new EncoderParameters(1)) {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                    image.Save(stream, encoder, parameters);
                }
                byte[] data = stream.ToArray();
                // The size limit applies to the encoded bytes: 128 × 1024 = 131072.
                if (data.Length > 128 * 1024) throw new InvalidOperationException("头像图片过大，请重新裁剪。");
                // The 256×256 dimensions match the bitmap that AvatarCrop.Crop produces.
                return new MailImage {
                    mimeType = "image/jpeg", width = 256, height = 256, size = data.Length,
                    sha256 = MessengerMedia.Hash(data), dataBase64 = Convert.ToBase64String(data)
                };
            }
        }
        internal static async Task Edit(Form parent, MessengerClient client, string id) {
            // The account is captured before any dialog opens, so a switch made while the dialogs
            // are showing is caught after the crop and refused with an exception. Errors are not
            // caught here and propagate to the caller.
            string accountId = client.AccountId;
            using (var picker = new OpenFileDialog()) {
                picker.Title = "选择头像"; picker.Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp";
                if (picker.ShowDialog(parent) != DialogResult.OK) return;
                // The file limit is 20 × 1024 × 1024 bytes, checked before the image is decoded.
                if (new FileInfo(picker.FileName).Length > 20L * 1024 * 1024)
                    throw new InvalidOperationException("请选择小于 20 MB 的图片。");
                using (Image original = Image.FromFile(picker.FileName))
                using (var crop = new AvatarCrop(original)) {
                    if (crop.ShowDialog(parent) != DialogResult.OK) return;
                    if (client.AccountId != accountId) throw new InvalidOperationException("账号已切换，请重新选择。");
                    using (Bitmap image = crop.Crop()) await client.SetAvatar(id, EncodeAvatar(image));
                }
            }
        }
    }
    /// <summary>
    /// Modal crop dialog. A zoom slider (100–300, meaning 1× to 3×) and two pan sliders (0–100)
    /// select a square of the source image. Each slider change rebuilds the 256 px preview through
    /// PaintPreview.
    /// </summary>
    internal sealed class AvatarCrop : PowerWindow {
        private readonly Image source;
        private readonly PictureBox preview = new PictureBox();
        private readonly TrackBar zoom = new TrackBar { Minimum = 100, Maximum = 300, Value = 100, TickStyle = TickStyle.None };
        private readonly TrackBar panX = new TrackBar { Minimum = 0, Maximum = 100, Value = 50, TickStyle = TickStyle.None };
        private readonly TrackBar panY = new TrackBar { Minimum = 0, Maximum = 100, Value = 50, TickStyle = TickStyle.None };
        internal AvatarCrop(Image source) {
            this.source = source; Text = "裁剪头像"; ClientSize = new Size(330, 480);
            preview.SetBounds(37, 52, 256, 256); Controls.Add(preview);
            var bars = new[] { zoom, panX, panY };
            string[] labels = { "缩放", "水平", "垂直" };
            for (int i = 0; i < 3; i++) {
                var label = new Label { Text = labels[i] }; label.SetBounds(20, 320 + i * 34, 50, 25);
                bars[i].SetBounds(70, 315 + i * 34, 235, 30); bars[i].ValueChanged += (sender, e) => PaintPreview();
                Controls.Add(label); Controls.Add(bars[i]);
            }
            var ok = new PowerButton { Text = "确认保存", DialogResult = DialogResult.OK }; ok.SetBounds(180, 436, 125, 30);
            var cancel = new PowerButton { Text = "取消", DialogResult = DialogResult.Cancel }; cancel.SetBounds(30, 436, 90, 30);
            Controls.AddRange(new Control[] { ok, cancel }); AcceptButton = ok; CancelButton = cancel;
            PowerTheme.Style(this); PaintPreview();
        }
        /// <summary>
        /// The crop side is the source's shorter side divided by zoom/100, and pan places the
        /// square along the leftover span. For example, an 800×600 source at zoom 200 gives a side
        /// of 300; with both pans at 50 the square starts at (250, 150). The caller owns the
        /// returned bitmap.
        /// </summary>
        internal Bitmap Crop() {
            var result = new Bitmap(256, 256);
            float crop = Math.Min(source.Width, source.Height) * 100F / zoom.Value;
            using (var g = Graphics.FromImage(result)) {
                // Clearing to white first means transparent source pixels come out white in the
                // JPEG.
                g.Clear(Color.White); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, new RectangleF(0, 0, 256, 256), new RectangleF(
                    (source.Width - crop) * panX.Value / 100F, (source.Height - crop) * panY.Value / 100F, crop, crop), GraphicsUnit.Pixel);
            }
            return result;
        }
        /// <summary>
        /// The old preview is disposed only after it is replaced, so the PictureBox never holds a
        /// disposed image.
        /// </summary>
        private void PaintPreview() { Image old = preview.Image; preview.Image = Crop(); if (old != null) old.Dispose(); }
        protected override void Dispose(bool disposing) {
            // The bitmap from the last PaintPreview is disposed here and detached before the base
            // disposal runs.
            if (disposing && preview.Image != null) { preview.Image.Dispose(); preview.Image = null; }
            base.Dispose(disposing);
        }
    }
}
