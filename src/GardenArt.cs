/*
 * Draws the garden's plant, produce and fertilizer pictures as 128-by-128 transparent bitmaps, and
 * connects the garden to a local test server. Draw picks a scene from a growth-stage string and
 * passes the species picture to Feature. Feature builds that picture from small shape helpers such
 * as Star, Blossom, Leaf and Cloud. Icon wraps a Draw result in a one-image ICO file.
 * LoopbackGardenAuthority sends JSON requests to a local service and throws GardenApiException,
 * which maps error codes and HTTP statuses to user messages, on any non-success reply; FromFixture
 * chooses between it and an authority that refuses every send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Win32;
using PowerDesktop;

namespace PowerDesktop {
    internal static class GardenArt {
        /// <summary>
        /// The three arrays are parallel: a species' index in Species selects its display name in
        /// Names and its base colour in Colors, so all three must keep the same order and the same
        /// 15 entries.
        /// </summary>
        internal static readonly string[] Species = new string[] { "tomato", "strawberry", "mint", "daisy", "clover", "candy", "lantern", "snow", "moon", "bell", "star", "cloud", "lotus", "coral", "dream" };
        private static readonly string[] Names = new string[] { "番茄", "草莓", "薄荷", "小雏菊", "幸运四叶草", "糖果花", "萤灯草", "雪绒花", "月牙花", "铃铛藤", "星星果", "云朵棉", "琉璃莲", "彩虹珊瑚", "梦境树" };
        private static readonly Color[] Colors = new Color[] { Color.FromArgb(239, 91, 79), Color.FromArgb(242, 100, 135), Color.FromArgb(86, 182, 136), Color.FromArgb(255, 240, 202), Color.FromArgb(103, 186, 116), Color.FromArgb(243, 141, 192), Color.FromArgb(255, 193, 79), Color.FromArgb(214, 234, 245), Color.FromArgb(241, 213, 108), Color.FromArgb(190, 148, 222), Color.FromArgb(255, 206, 94), Color.FromArgb(231, 241, 255), Color.FromArgb(125, 212, 214), Color.FromArgb(247, 142, 153), Color.FromArgb(175, 150, 220) };
        /// <summary>
        /// Any unknown or null species becomes "tomato", so later IndexOf lookups on Species always
        /// find a match.
        /// </summary>
        internal static string Safe(string species) { return Species.Contains(species) ? species : "tomato"; }
        internal static string Name(string species) { return Names[Array.IndexOf(Species, Safe(species))]; }
        private static void Oval(Graphics g, Color color, float x, float y, float w, float h) { using (var b = new SolidBrush(color)) g.FillEllipse(b, x, y, w, h); }
        private static void Line(Graphics g, Color color, float width, float x, float y, float xx, float yy) { using (var p = new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(p, x, y, xx, yy); }
        private static void Polygon(Graphics g, Color color, PointF[] points) { using (var b = new SolidBrush(color)) g.FillPolygon(b, points); }
        /// <summary>
        /// Builds a five-pointed star from 10 vertices 36 degrees apart, starting straight up and
        /// alternating the full radius with 45% of it; for radius 12 the inner vertices sit at 5.4.
        /// </summary>
        private static void Star(Graphics g, Color color, float x, float y, float radius) { var p = new PointF[10]; for (int i = 0; i < 10; i++) { double a = -Math.PI / 2 + i * Math.PI / 5; float r = i % 2 == 0 ? radius : radius * .45f; p[i] = new PointF(x + (float)Math.Cos(a) * r, y + (float)Math.Sin(a) * r); } Polygon(g, color, p); }
        /// <summary>
        /// A wide base oval 2s across and s tall, centred on x with its top at y, plus two s-by-s
        /// puffs raised over its left and right halves.
        /// </summary>
        private static void Cloud(Graphics g, Color color, float x, float y, float s) { Oval(g, color, x - s, y, s * 2, s); Oval(g, color, x - s * .7f, y - s * .45f, s, s); Oval(g, color, x - s * .05f, y - s * .3f, s, s); }
        /// <summary>
        /// Six size-by-size petals are centred on a ring of radius 0.65*size at 60-degree steps,
        /// then a yellow centre 0.6*size across covers their inner ends.
        /// </summary>
        private static void Blossom(Graphics g, Color color, float x, float y, float size) { for (int i = 0; i < 6; i++) { double a = i * Math.PI / 3; Oval(g, color, x + (float)Math.Cos(a) * size * .65f - size * .5f, y + (float)Math.Sin(a) * size * .65f - size * .5f, size, size); } Oval(g, Color.FromArgb(255, 204, 89), x - size * .3f, y - size * .3f, size * .6f, size * .6f); }
        /// <summary>
        /// The graphics state is saved before translating and rotating by 25 degrees, so the
        /// caller's transform is back in place afterwards; the oval extends left of the anchor for
        /// a left leaf and right of it otherwise, with a vein line along its middle.
        /// </summary>
        private static void Leaf(Graphics g, float x, float y, bool left, Color color) { var original = g.Save(); g.TranslateTransform(x, y); g.RotateTransform(left ? -25 : 25); Oval(g, color, left ? -31 : 0, -11, 32, 18); Line(g, Color.FromArgb(85, 147, 110), 1.5f, left ? -26 : 4, -2, left ? -3 : 27, -2); g.Restore(original); }
        private static void Feature(Graphics g, string species, float x, float y, float s, bool flower) {
            // species must already be one of Species: an unknown value gives index -1, and the
            // array lookup throws before anything is drawn. Because of that, the default branch
            // below is reached only by "daisy", the one species without its own case.
            var color = Colors[Array.IndexOf(Species, species)];
            // Translating and then scaling means the case coordinates below are in unscaled units
            // around the origin; with s = 1.45 the 36-unit tomato becomes about 52 pixels wide.
            var original = g.Save(); g.TranslateTransform(x, y); g.ScaleTransform(s, s);
            switch (species) {
                case "tomato": Oval(g, color, -18, -16, 36, 33); Star(g, Color.FromArgb(90, 157, 92), 0, -17, 12); Oval(g, Color.FromArgb(150, 255, 255, 255), -10, -9, 5, 10); break;
                case "strawberry":
                    Polygon(g, color, new PointF[] { new PointF(-20, -14), new PointF(19, -14), new PointF(16, 4), new PointF(0, 23), new PointF(-16, 4) });
                    Star(g, Color.FromArgb(100, 169, 103), 0, -17, 13);
                    // Five seeds in two rows: i % 3 gives columns at x -10, -1 and 8, and i / 3
                    // gives rows at y -6 and 6, so the second row holds only two seeds.
                    for (int i = 0; i < 5; i++) Oval(g, Color.FromArgb(255, 231, 170), -10 + i % 3 * 9, -6 + i / 3 * 12, 3, 5);
                    break;
                case "mint": Leaf(g, 0, 0, true, color); Leaf(g, 0, -10, false, color); Leaf(g, 0, 17, false, color); break;
                case "clover":
                    // Each of the four rotations draws two side-by-side ovals that form one leaf,
                    // placing leaves at 0, 90, 180 and 270 degrees.
                    for (int i = 0; i < 4; i++) { var before = g.Save(); g.RotateTransform(i * 90); Oval(g, color, -15, -28, 20, 22); Oval(g, color, -5, -28, 20, 22); g.Restore(before); }
                    Oval(g, Color.FromArgb(243, 211, 112), -3, -3, 6, 6); break;
                case "lantern": Oval(g, Color.FromArgb(50, 255, 196, 80), -29, -32, 58, 61); using (var b = new SolidBrush(color)) g.FillRectangle(b, -15, -22, 30, 39); Oval(g, color, -15, -28, 30, 15); Oval(g, color, -15, 9, 30, 15); Line(g, Color.FromArgb(155, 119, 76), 3, -15, -19, 15, -19); Line(g, Color.FromArgb(155, 119, 76), 2, 0, 23, 0, 31); break;
                case "snow": Blossom(g, Color.FromArgb(249, 253, 255), 0, 0, 18); Star(g, Color.FromArgb(179, 214, 235), 0, 0, 12); break;
                // With alternate fill, the area where the two circles overlap is left unfilled,
                // which leaves a crescent.
                case "moon": using (var path = new GraphicsPath(FillMode.Alternate)) { path.AddEllipse(-23, -23, 46, 46); path.AddEllipse(-8, -30, 43, 43); using (var b = new SolidBrush(color)) g.FillPath(b, path); } Star(g, Color.FromArgb(255, 235, 157), 26, 11, 6); break;
                case "bell": Polygon(g, color, new PointF[] { new PointF(-12, -20), new PointF(12, -20), new PointF(18, 10), new PointF(-18, 10) }); Oval(g, color, -21, 3, 42, 13); Oval(g, Color.FromArgb(248, 215, 122), -4, 10, 8, 8); break;
                case "star": Star(g, color, 0, 0, 25); Oval(g, Color.FromArgb(130, 255, 255, 255), -7, -12, 7, 9); break;
                case "cloud": Cloud(g, color, 0, -5, 25); Oval(g, Color.FromArgb(154, 197, 233), -14, 23, 5, 9); Oval(g, Color.FromArgb(154, 197, 233), 10, 28, 5, 9); break;
                // Five translucent petals fan out from -48 to 48 degrees in 24-degree steps, with
                // the state restored before each next rotation.
                case "lotus": for (int i = -2; i <= 2; i++) { var before = g.Save(); g.RotateTransform(i * 24); Oval(g, Color.FromArgb(180, color), -10, -39, 20, 43); g.Restore(before); } Oval(g, Color.FromArgb(255, 225, 139), -10, -4, 20, 11); break;
                // Five stalks fan out from a shared base at (0, 28) to x -30, -15, 0, 15 and 30;
                // the outer stalks reach higher, to y -31 at i = 0 and 4, -28 at i = 1 and 3, and
                // -25 in the centre.
                case "coral": for (int i = 0; i < 5; i++) { var petal = new[] { Color.FromArgb(242, 153, 177), Color.FromArgb(252, 202, 117), Color.FromArgb(150, 210, 165), Color.FromArgb(149, 199, 234), Color.FromArgb(193, 171, 228) }[i]; float cx = (i - 2) * 15.0f; Line(g, petal, 8, 0, 28, cx, -25 - Math.Abs(i - 2) * 3); Line(g, petal, 6, cx, -12, cx + 9, -24); Oval(g, petal, cx - 6, -35, 12, 12); } break;
                case "dream": Cloud(g, color, 0, -5, 32); Cloud(g, Color.FromArgb(235, 169, 205), -21, 2, 18); Cloud(g, Color.FromArgb(153, 185, 227), 21, 2, 18); Star(g, Color.FromArgb(255, 230, 157), -12, 10, 8); Star(g, Color.FromArgb(207, 248, 242), 16, -12, 7); break;
                case "candy": Blossom(g, color, 0, 0, 18); Oval(g, Color.FromArgb(143, 214, 218), -9, -9, 18, 18); break;
                default: Blossom(g, color, 0, 0, 18); break;
            }
            // Restoring here undoes the translate and scale, so later shapes start again from the
            // caller's transform.
            g.Restore(original);
        }
        internal static Bitmap Fertilizer(string id) {
            var bitmap = new Bitmap(128, 128, PixelFormat.Format32bppArgb);
            // Any id other than the two named ones, null included, falls back to tier 1; the tier
            // sets both the accent colour and the number of stars.
            int tier = id == "fertilizer_advanced" ? 3 : id == "fertilizer_medium" ? 2 : 1;
            var accent = tier == 3 ? Color.FromArgb(185, 113, 146) : tier == 2 ? Color.FromArgb(103, 151, 183) : Color.FromArgb(113, 165, 115);
            using (var g = Graphics.FromImage(bitmap)) {
                g.Clear(Color.Transparent); g.SmoothingMode = SmoothingMode.AntiAlias;
                Oval(g, Color.FromArgb(22, 105, 76, 54), 22, 111, 84, 10);
                using (var sack = new GraphicsPath()) { sack.AddPolygon(new[] { new PointF(36, 35), new PointF(92, 35), new PointF(102, 104), new PointF(93, 114), new PointF(35, 114), new PointF(26, 104) }); using (var fill = new SolidBrush(Color.FromArgb(243, 222, 188))) g.FillPath(fill, sack); using (var stroke = new Pen(Color.FromArgb(198, 161, 125), 2)) g.DrawPath(stroke, sack); }
                Polygon(g, accent, new[] { new PointF(37, 16), new PointF(91, 16), new PointF(86, 36), new PointF(42, 36) });
                Line(g, Color.FromArgb(151, 118, 84), 4, 35, 36, 93, 36);
                Oval(g, Color.FromArgb(255, 250, 230), 43, 48, 42, 42);
                Line(g, accent, 4, 64, 79, 64, 60);
                Leaf(g, 64, 67, true, accent); Leaf(g, 64, 58, false, accent);
                // Stars are 18 pixels apart and centred on x = 64: tier 3 gives x 46, 64 and 82,
                // tier 2 gives 55 and 73, and tier 1 a single star at 64.
                for (int i = 0; i < tier; i++) Star(g, accent, 64 + (i - (tier - 1) / 2f) * 18, 101, 6);
            }
            return bitmap;
        }
        /// <summary>
        /// Returns a new bitmap that the caller owns. "seedbag" and "fruit" draw only the species
        /// picture, on a packet or enlarged. Every other stage string draws a pot, and stages other
        /// than "seed" add a stem and two leaves, with "grown", "bud", "flower" and "ripe" each
        /// adding parts.
        /// </summary>
        internal static Bitmap Draw(string species, string stage) {
            // Normalising first keeps the Colors lookups and Feature calls below from throwing on
            // unknown species.
            species = Safe(species);
            var bitmap = new Bitmap(128, 128, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap)) {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
                if (stage == "seedbag") { using (var paper = new SolidBrush(Color.FromArgb(255, 236, 199))) g.FillRectangle(paper, 27, 12, 74, 102); Line(g, Color.FromArgb(204, 168, 121), 3, 28, 28, 100, 28); Feature(g, species, 64, 72, .72f, false); Line(g, Color.FromArgb(204, 168, 121), 3, 30, 112, 98, 112); }
                else if (stage == "fruit") Feature(g, species, 64, 64, 1.45f, false);
                else {
                    Oval(g, Color.FromArgb(28, 90, 61, 47), 18, 112, 92, 10);
                    Polygon(g, Color.FromArgb(216, 159, 127), new[] { new PointF(29, 96), new PointF(99, 96), new PointF(91, 118), new PointF(37, 118) });
                    Oval(g, Color.FromArgb(234, 184, 152), 26, 88, 76, 18); Oval(g, Color.FromArgb(115, 84, 65), 32, 91, 64, 10);
                    if (stage == "seed") { Oval(g, Color.FromArgb(241, 204, 142), 56, 82, 15, 15); Star(g, Colors[Array.IndexOf(Species, species)], 79, 69, 6); }
                    else {
                        // A sprout's stem stops at y 66; other stages reach y 37, so the bud,
                        // flower or ripe picture drawn around y 25 to 36 sits on top of it.
                        bool small = stage == "sprout"; float stem = small ? 66 : 37;
                        Color stemColor = species == "moon" ? Color.FromArgb(107, 122, 172) : Color.FromArgb(91, 159, 115);
                        Line(g, stemColor, small ? 5 : 7, 64, 96, 64, stem);
                        Leaf(g, 64, small ? 77 : 77, true, Color.FromArgb(126, 192, 142)); Leaf(g, 64, small ? 67 : 58, false, Color.FromArgb(104, 174, 129));
                        if (stage == "grown") { Leaf(g, 64, 40, true, Color.FromArgb(145, 202, 151)); Leaf(g, 64, 85, false, stemColor); }
                        if (stage == "bud") { Oval(g, stemColor, 53, 25, 22, 29); Oval(g, Colors[Array.IndexOf(Species, species)], 58, 28, 12, 18); }
                        if (stage == "flower") Blossom(g, Colors[Array.IndexOf(Species, species)], 64, 31, 12);
                        // Coral and dream are drawn at 0.9 instead of 0.8. Tomato, strawberry and
                        // star also get a side branch towards x 37 and a second, smaller fruit at
                        // (35, 72).
                        if (stage == "ripe") { Feature(g, species, 63, 36, species == "coral" || species == "dream" ? .9f : .8f, false); if (species == "tomato" || species == "strawberry" || species == "star") { Line(g, stemColor, 3, 64, 65, 37, 66); Feature(g, species, 35, 72, .55f, false); } }
                    }
                }
            }
            return bitmap;
        }
        /// <summary>
        /// Writes the species and stage picture to file as a Windows ICO holding one PNG-encoded
        /// image, replacing any existing file.
        /// </summary>
        internal static void Icon(string species, string stage, string file) {
            using (var bitmap = Draw(species, stage)) using (var png = new MemoryStream()) {
                bitmap.Save(png, ImageFormat.Png); byte[] data = png.ToArray();
                using (var output = new BinaryWriter(File.Create(file))) {
                    // ICO header: reserved 0, type 1 for an icon, and one image. Then the 16-byte
                    // directory entry: width and height 128, no palette, a reserved byte, one
                    // colour plane, 32 bits per pixel, and the PNG byte count. The image offset is
                    // 22 because the image follows the 6-byte header and the 16-byte entry.
                    output.Write((ushort)0); output.Write((ushort)1); output.Write((ushort)1); output.Write((byte)128); output.Write((byte)128); output.Write((byte)0); output.Write((byte)0); output.Write((ushort)1); output.Write((ushort)32); output.Write(data.Length); output.Write(22); output.Write(data);
                }
            }
        }
    }
    // ---------- Garden presentation and account adapters ----------

    public sealed class GardenReply { public GardenState State; public string Message; public string CropId; public GardenWheelResult WheelResult; }

    /// <summary>
    /// Keeps the HTTP status and server error code and uses a message chosen from them as the
    /// exception message.
    /// </summary>
    internal sealed class GardenApiException : Exception {
        internal readonly int Status; internal readonly string Code;
        internal GardenApiException(int status, string code) : base(Text(status, code)) { Status = status; Code = code; }
        /// <summary>
        /// A recognised code decides the message first; only unrecognised codes fall back to the
        /// status, and statuses without their own case get the default message.
        /// </summary>
        private static string Text(int status, string code) {
            switch (code) {
                case "wheel_changed": return "免费次数或价格已变化，请确认刷新后的价格再抽。";
                case "fertilizer_required": return "没有这类肥料，可以到商店购买。";
                case "already_ripe": return "作物已经成熟，无需使用肥料。";
                case "invalid_item": return "道具不存在，请刷新商店。";
                case "item_locked": return "等级不足，尚未解锁该道具。";
                case "gift_limit": return "今天已赠送 5 个，明天再来吧。";
                case "relation_unavailable": return "好友关系不可用，无法赠送。";
                case "plot_locked": return "这块地尚未解锁。";
                case "plot_occupied": return "这块地已被种植，请重新选择。";
                case "inventory_full": return "背包已满，请先整理背包。";
                case "seed_locked": return "等级不足，收获植物获得经验后解锁。";
                case "coins_required": return "金币不足，出售背包里的收获物可获得金币。";
                case "invalid_seed": return "种子不存在，请刷新商店。";
                case "seeds_required": return "所选种子不足，可以去商店购买。";
                case "not_ripe": return "植物还没成熟，稍后再来收获。";
                case "care_cooldown": return "刚刚照料过，等几秒再来吧。";
                case "already_harvested":
                case "item_consumed": return "这份收获物已经收获或使用过了。";
                case "garden_full": return "当前地块已满，收获腾出地块，升级可解锁更多。";
                case "idempotency_conflict": return "上次操作记录冲突，请重新连接。";
            }
            switch (status) {
                case 401: return "请先登录信使，再打开菜园。";
                case 404: return "服务器尚未开放菜园，或植物已不存在。";
                case 409: return "植物或道具状态已变化，请刷新后再操作。";
                case 429: return "操作频繁，请稍后重试。";
                default: return "连接服务器后才能操作，正在保留上次请求。";
            }
        }
    }
    /// <summary>
    /// Used when no connection file exists: AccountId is empty, and because Send is not async it
    /// throws InvalidOperationException at the call itself instead of returning a faulted task.
    /// </summary>
    internal sealed class UnavailableGardenAuthority : IGardenAuthority { public string AccountId { get { return ""; } } public Task<GardenReply> Send(string path, object body) { throw new InvalidOperationException("连接服务器后才能照料和种植。"); } }
    public sealed class GardenTestConnection { public string Url; public string Token; public string AccountId; }
    internal sealed class LoopbackGardenAuthority : IGardenAuthority, IDisposable {
        private readonly HttpClient http;
        private readonly GardenTestConnection connection;
        public string AccountId { get { return connection.AccountId; } }
        internal LoopbackGardenAuthority(GardenTestConnection config, HttpMessageHandler handler = null) {
            Uri uri;
            if (config == null || !Uri.TryCreate(config.Url, UriKind.Absolute, out uri) || uri.Scheme != "http" || (uri.Host != "127.0.0.1" && uri.Host != "[::1]" && uri.Host != "::1") || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "" || string.IsNullOrEmpty(config.Token)) throw new InvalidDataException("测试菜园仅允许本机隔离服务。");
            connection = config;
            // Without a supplied handler, redirects and cookies are off. Requests time out after 8
            // seconds, and response bodies are capped at 4194304 bytes (4 MiB), the same limit
            // Send uses for JSON.
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 4194304 };
        }
        /// <summary>
        /// A null body sends a GET; otherwise the body is serialised to JSON and sent as a POST.
        /// </summary>
        public async Task<GardenReply> Send(string path, object body) {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, connection.Url.TrimEnd('/') + "/v1/garden" + path)) {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", connection.Token);
                if (body != null) request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request).ConfigureAwait(false)) {
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) {
                        // The code stays "unavailable" when the error body is empty, is not a JSON
                        // object or has no "code" field; parse failures are swallowed so the
                        // status still reaches the caller.
                        var code = "unavailable"; try { var error = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw); if (error.ContainsKey("code")) code = Convert.ToString(error["code"]); } catch {}
                        throw new GardenApiException((int)response.StatusCode, code);
                    }
                    // Raising MaxJsonLength to the 4 MiB response cap lets any body the client
                    // accepted be deserialised.
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
                    return serializer.Deserialize<GardenReply>(raw);
                }
            }
        }
        /// <summary>
        /// Disposing the HttpClient also disposes its handler, including one passed to the
        /// constructor.
        /// </summary>
        public void Dispose() { http.Dispose(); }
        /// <summary>
        /// Looks for garden-test-connection.json in the parent directory of root, so root
        /// "C:\app\data" checks "C:\app\garden-test-connection.json". A missing file yields the
        /// refusing authority, while a present but malformed or non-loopback file throws.
        /// </summary>
        internal static IGardenAuthority FromFixture(string root) {
            var path = Path.Combine(Path.GetDirectoryName(root), "garden-test-connection.json");
            return File.Exists(path) ? new LoopbackGardenAuthority(new JavaScriptSerializer().Deserialize<GardenTestConnection>(File.ReadAllText(path))) : (IGardenAuthority)new UnavailableGardenAuthority();
        }
    }

    public sealed class GardenPending { public string Path; public Dictionary<string, object> Body; }
    /// <summary>
    /// ProjectedIds starts as an empty list rather than null.
    /// </summary>
    public sealed class GardenViewReceipt { public bool DesktopHidden; public List<string> ProjectedIds = new List<string>(); }
}
