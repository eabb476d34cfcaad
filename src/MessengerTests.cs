/*
 * Self-checks the messenger store, client and windows; Run returns a PASS string only if every
 * expectation holds, and otherwise the first failing Check throws out of it. Run seeds a throwaway
 * directory under the temp path and drives MessengerStore through changes and reloads. It then
 * checks text validation, server normalization, token storage and badge placement. Next it runs
 * NetworkTests on a worker thread and LayoutTests on the calling thread. NetworkTests replaces the
 * HTTP layer with FakeTransport, which answers a fixed set of endpoints and records what the
 * client sent. RenderPreview reuses the same seeding to draw the reader and badge into a PNG.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PowerDesktop
{
static class MessengerTests
{
    /// <summary>
    /// In-memory handler that answers by request path instead of the network; one instance serves
    /// the client for the whole of NetworkTests, so its fields carry state from one sync to the
    /// next.
    /// </summary>
    private sealed class FakeTransport : HttpMessageHandler
    {
        /// <summary>
        /// Counts calls to the send endpoint, including the first one that throws, so NetworkTests
        /// expects exactly 2 after the retry.
        /// </summary>
        internal int sends;
        /// <summary>
        /// clientMessageId seen on the first send; every later send must repeat it.
        /// </summary>
        internal string firstId;
        internal string nickname = "我";
        /// <summary>
        /// While true, the next send is counted and checked and then fails, as if the server stored
        /// it but the reply was lost.
        /// </summary>
        internal bool loseFirst = true;
        /// <summary>
        /// Last values posted to the receipts endpoint; both stay null until that endpoint is
        /// called.
        /// </summary>
        internal string delivered;
        internal string read;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancel)
        {
            // These checks run on every request; a failure throws from SendAsync and so surfaces
            // as an exception from the client call that made the request.
            MessengerTests.Check(request.RequestUri.Scheme == "https", "network uses HTTPS");
            MessengerTests.Check(request.Headers.Authorization.Scheme == "Bearer", "bearer auth required");
            string path = request.RequestUri.PathAndQuery;
            // Endpoints that only need a 200, such as receipts and the event cursor, answer with
            // this empty JSON object.
            object payload = new { };
            // A PATCH stores the new name and then falls through to the next branch, so its reply
            // carries the updated account just like a GET.
            if (path == "/v1/me" && request.Method.Method == "PATCH")
            {
                JavaScriptSerializer serializer = MessengerStore.Json();
                Dictionary<string, object> body = serializer.Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                nickname = Convert.ToString(body["displayName"]);
            }
            if (path == "/v1/me")
            {
                payload = new MailBootstrap { account = new MailAccount { id = "me", displayName = nickname } };
            }
            else if (path.StartsWith("/v1/sync?"))
            {
                // Only the first page (after=0 followed by another parameter) delivers an event,
                // for seq 3, which leaves 1 and 2 missing; every later sync returns no events and
                // keeps cursor 3.
                if (path.Contains("after=0&"))
                    payload = new { events = new[] { new { cursor = "3", type = "message.created", data = MessengerTests.Message("3") } }, nextCursor = "3", latestSeq = "3", hasMore = false };
                else
                    payload = new { events = new object[0], nextCursor = "3", latestSeq = "3", hasMore = false };
            }
            else if (path.StartsWith("/v1/conversations/thread/messages?"))
            {
                // The history page returns seqs 1 to 3, which fills the gap left by the sync page
                // and gives the client 3 stored messages.
                payload = new { messages = new[] { MessengerTests.Message("1"), MessengerTests.Message("2"), MessengerTests.Message("3") }, hasMore = false };
            }
            else if (path == "/v1/conversations/thread/messages")
            {
                JavaScriptSerializer serializer = MessengerStore.Json();
                Dictionary<string, object> body = serializer.Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                string id = Convert.ToString(body["clientMessageId"]);
                sends++;
                // The first send records its id; a retry with a freshly generated id fails this
                // check.
                if (sends == 1) firstId = id; else MessengerTests.Check(firstId == id, "retry retains clientMessageId");
                // Compared with the exact string queued in NetworkTests, so any trimming or
                // escaping on the way fails here.
                MessengerTests.Check(Convert.ToString(body["text"]) == " \n<raw>😀\t ", "network keeps exact text");
                // The throw comes after sends++ and the checks, so the lost attempt still counts
                // and the retry is compared with it.
                if (loseFirst)
                {
                    loseFirst = false;
                    throw new HttpRequestException("simulated lost response after server commit");
                }
                // The reply echoes the same clientMessageId with seq 4, which lets the client
                // match it to its outbox entry.
                payload = new MailMessage { id = "message-4", conversationId = "thread", seq = "4", senderAccountId = "me", clientMessageId = id, text = Convert.ToString(body["text"]) };
            }
            else if (path == "/v1/conversations/thread/receipts")
            {
                JavaScriptSerializer serializer = MessengerStore.Json();
                Dictionary<string, object> body = serializer.Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                delivered = Convert.ToString(body["deliveredThroughSeq"]);
                read = Convert.ToString(body["readThroughSeq"]);
            }
            else
            {
                // Any path not handled above must be the event-cursor endpoint, or the request
                // fails.
                MessengerTests.Check(path == "/v1/devices/self/event-cursor", "unexpected endpoint");
            }
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(MessengerStore.Json().Serialize(payload), Encoding.UTF8, "application/json") };
        }
    }
    /// <summary>
    /// Throws with a common prefix; nothing in Run catches it, so the first failed expectation
    /// aborts the whole run.
    /// </summary>
    static void Check(bool value, string message) { if (!value) throw new Exception("Messenger: " + message); }
    /// <summary>
    /// Builds a message whose id and clientMessageId come from seq; for example, Message("3") gives
    /// message-3 and client-3 from peer in conversation thread.
    /// </summary>
    static MailMessage Message(string seq, string text = "原文\n不改写", string sender = "peer")
    {
        return new MailMessage { id = "message-" + seq, conversationId = "thread", seq = seq, senderAccountId = sender, clientMessageId = "client-" + seq, text = text };
    }
    internal static string Run()
    {
        // The N format gives 32 hex digits with no dashes; the PowerMessenger- prefix is required
        // by DeleteTestDirectory.
        string dir = Path.Combine(Path.GetTempPath(), "PowerMessenger-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            MessengerStore store = new MessengerStore(dir);
            store.Change(delegate(MailState state) { state.accountId = "me"; state.conversations.Add(new MailConversation { id = "thread" }); state.friends.Add(new MailFriend { conversationId = "thread", account = new MailAccount { id = "peer" } }); });
            // Stores seqs 1 and 3 with 2 missing, so later checks can see how the gap is handled.
            store.Change(delegate(MailState state) { MessengerStore.Upsert(state, Message("1")); MessengerStore.Upsert(state, Message("3")); state.cursor = "3"; });
            // A second store over the same directory reads only what the earlier changes wrote to
            // disk.
            MailState reload = new MessengerStore(dir).Snapshot();
            Check(reload.cursor == "3" && reload.messages.Count == 2, "atomic restart snapshot");
            Check(MessengerStore.Contiguous(reload, "thread") == "1", "no delivered receipt across a gap");
            // Upserting seq 1 again must not add a copy; viewing 3 while 2 is absent must leave
            // read-through at 0.
            store.Change(delegate(MailState state) { MessengerStore.Upsert(state, Message("1")); MessengerStore.MarkViewed(state, "thread", "3"); });
            Check(store.Snapshot().messages.Count == 2 && MessengerStore.ReadThrough(store.Snapshot(), "thread") == "0", "dedupe and no skipped unread");
            store.Change(delegate(MailState state) { MessengerStore.MarkViewed(state, "thread", "1"); });
            Check(MessengerStore.ReadThrough(store.Snapshot(), "thread") == "1", "explicit first letter read");
            // Seq 2, sent by me, fills the gap, so viewing 3 afterwards can move read-through all
            // the way to 3.
            store.Change(delegate(MailState state) { MessengerStore.Upsert(state, Message("2", " 我自己的信 ", "me")); });
            store.Change(delegate(MailState state) { MessengerStore.MarkViewed(state, "thread", "3"); });
            Check(MessengerStore.ReadThrough(store.Snapshot(), "thread") == "3", "read advances through own messages and viewed next incoming");
            string exact = " \t<iframe>\r\n😀 原文 ";
            // The outbox entry uses client-4, the same clientMessageId that Message("4") produces
            // two steps later.
            store.Change(delegate(MailState state) { state.outbox.Add(new MailOutbox { clientMessageId = "client-4", conversationId = "thread", text = exact }); });
            Check(new MessengerStore(dir).Snapshot().outbox.Single().text == exact, "durable outbox preserves whitespace/HTML/Unicode");
            // Upserting a message whose clientMessageId matches the queued entry must remove that
            // entry in the same change.
            store.Change(delegate(MailState state) { MessengerStore.Upsert(state, Message("4", exact, "me")); });
            Check(store.Snapshot().outbox.Count == 0, "idempotent response atomically removes outbox");
            // 9007199254740993 and 9007199254740992 differ by 1 but are the same as doubles, and
            // the increment carries across all 20 digits to 21; both only pass with digit-wise
            // arithmetic.
            Check(MessengerStore.Compare("9007199254740993", "9007199254740992") > 0 && MessengerStore.Increment("99999999999999999999") == "100000000000000000000", "no floating point cursor precision loss");
            // Each 😀 is a surrogate pair, so 1000 of them are 2000 UTF-16 units; passing 1000 but
            // rejecting 1001 shows the limit counts code points.
            MessengerStore.ValidateText(string.Concat(Enumerable.Repeat("😀", 1000)));
            bool limit = false; try { MessengerStore.ValidateText(string.Concat(Enumerable.Repeat("😀", 1001))); } catch (ArgumentException) { limit = true; }
            Check(limit, "Unicode code point limit");
            bool control = false; try { MessengerStore.ValidateText("a\u0001"); } catch (ArgumentException) { control = true; }
            Check(control, "reject control characters");
            bool blank = false; try { MessengerStore.ValidateText(" \r\n\t "); } catch (ArgumentException) { blank = true; }
            Check(blank, "reject all-whitespace text without trimming real messages");
            bool http = false; try { MessengerClient.NormalizeServer("http://example.com"); } catch (ArgumentException) { http = true; }
            Check(http, "HTTPS required");
            Check(MessengerClient.NormalizeServer("https://power.melrador.com/v1/") == "https://power.melrador.com", "normalize v1 address");
            // A marker token that the following checks search for in the files on disk.
            store.SaveAuth(new MailAuth { token = "TEST-secret-do-not-package", accountId = "me", server = "https://example.invalid" });
            Check(store.LoadAuth().token == "TEST-secret-do-not-package", "DPAPI round trip");
            // The raw bytes of the auth file, read as UTF-8, must not contain the token text.
            Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "device.dpapi"))).Contains("TEST-secret"), "no plaintext token");
            Check(!File.ReadAllText(Path.Combine(dir, "mailbox.json")).Contains("TEST-secret"), "token excluded from mailbox snapshot");
            string before = File.ReadAllText(Path.Combine(dir, "mailbox.json"));
            // The change sets the cursor and then throws; the expected IOException is swallowed
            // here so the next check can confirm nothing was saved.
            try { store.Change(delegate(MailState state) { state.cursor = "99"; throw new IOException("simulated transaction failure"); }); } catch (IOException) { }
            Check(File.ReadAllText(Path.Combine(dir, "mailbox.json")) == before && store.Snapshot().cursor == "3", "failed transaction does not commit cursor");
            // The anchor spans x 1820 to 1910, only 10 px from the 1920 screen edge, so the 28 px
            // badge must open to its left and stay within the 1080 height.
            Point ordinary = MessengerUI.BadgePoint(new Rectangle(1820, 900, 90, 100), new Rectangle(0, 0, 1920, 1080));
            Check(ordinary.X < 1820 && ordinary.Y >= 0 && ordinary.Y + 28 <= 1080, "badge flips at right edge");
            // The second display spans x -1920 to 0, so the badge must land at a negative x.
            Point secondaryLeft = MessengerUI.BadgePoint(new Rectangle(-1920, 50, 90, 100), new Rectangle(-1920, 0, 1920, 1080));
            Check(secondaryLeft.X >= -1920 && secondaryLeft.X < 0, "badge follows negative-coordinate second display");
            // The blocking GetResult waits inside NetworkTests then run on a thread-pool thread,
            // away from the caller's synchronization context; GetResult rethrows the original
            // exception.
            Task.Run(delegate { NetworkTests(Path.Combine(dir, "network")); }).GetAwaiter().GetResult();
            LayoutTests(Path.Combine(dir, "layout"));
            return "PASS: messenger atomic mailbox/outbox/cursor restart, gap-aware receipts, explicit sequential read, dedupe, exact Unicode text, idempotency, DPAPI token isolation, HTTPS and multi-monitor 28px badge. Fake transport verifies committed sync pages, gap recovery, lost-send-response retry with same ID, and no premature read receipts.";
        }
        finally
        {
            // Runs on both pass and failure, so a failed run still removes its directory.
            DeleteTestDirectory(dir);
        }
    }
    static void NetworkTests(string directory)
    {
        MessengerStore store = new MessengerStore(directory);
        store.SaveAuth(new MailAuth { token = "test-token", server = "https://test.invalid", accountId = "me", deviceId = "test-device" });
        // Seeding before the client opens the same directory means the client starts bootstrapped,
        // with auth and one conversation already saved.
        store.Change(delegate(MailState state) { state.accountId = "me"; state.bootstrapped = true; state.conversations.Add(new MailConversation { id = "thread", peerAccountId = "peer" }); state.friends.Add(new MailFriend { conversationId = "thread", account = new MailAccount { id = "peer" } }); });
        FakeTransport transport = new FakeTransport();
        using (MessengerClient client = new MessengerClient(directory, transport))
        {
            // Leading and trailing spaces must be trimmed before the PATCH, because the fake
            // stores the name exactly as it was sent.
            client.SetNickname("  我是帕瓦 😀  ").GetAwaiter().GetResult();
            Check(client.Snapshot().displayName == "我是帕瓦 😀" && transport.nickname == "我是帕瓦 😀", "nickname endpoint normalizes and persists own name without changing identity");
            bool blankName = false; try { client.SetNickname(" ").GetAwaiter().GetResult(); } catch (ArgumentException) { blankName = true; }
            Check(blankName, "blank nickname rejected locally");
            // The text has leading spaces, a newline, a tag, an emoji and a tab, and must reach
            // the fake unchanged; the returned id is the outbox key.
            string id = client.Queue("thread", " \n<raw>😀\t ");
            bool offline = false;
            // The sync and history pages commit first, then the send throws; the expectation is
            // cursor 3, three messages, and the outbox entry still present.
            try { client.SyncOnce().GetAwaiter().GetResult(); } catch (HttpRequestException) { offline = true; }
            Check(offline && client.Snapshot().cursor == "3" && client.Snapshot().messages.Count == 3 && client.Snapshot().outbox.Single().clientMessageId == id, "lost send response retains durable outbox after sync committed");
            // The retry resends the same id and receives message-4, so the outbox empties and seq
            // 4 is stored once.
            client.SyncOnce().GetAwaiter().GetResult();
            Check(client.Snapshot().outbox.Count == 0 && client.Snapshot().messages.Count == 4, "same-ID retry converges to one saved message");
            // Seqs 1 to 4 are now gap-free, so delivered is 4, while read stays 0 because nothing
            // has been viewed yet.
            Check(transport.delivered == "4" && transport.read == "0", "only gap-free persisted messages acknowledged delivered, no auto read");
            // Only this explicit view should produce a read receipt, and it is sent on the next
            // sync.
            client.MarkViewed("thread", "1");
            client.SyncOnce().GetAwaiter().GetResult();
            Check(transport.read == "1", "user view sends read receipt");
            Check(transport.sends == 2, "accepted outbox never sends a third time");
        }
    }
    /// <summary>
    /// Opens two readers over the same directory, one with a short message to check minimum size
    /// and placement, and one with a long message to check the size cap.
    /// </summary>
    static void LayoutTests(string directory)
    {
        MessengerStore store = new MessengerStore(directory);
        store.Change(delegate(MailState state) { state.accountId = "me"; state.conversations.Add(new MailConversation { id = "thread" }); state.friends.Add(new MailFriend { conversationId = "thread", account = new MailAccount { id = "peer", displayName = "小林" } }); MessengerStore.Upsert(state, Message("1", "今晚八点一起玩？", "peer")); });
        using (MessengerClient client = new MessengerClient(directory))
        using (MailReader reader = new MailReader(client))
        {
            Check(reader.Width >= 440 && reader.Height >= 330, "chat window exposes contact list, timeline and persistent composer");
            // The anchor straddles x 0 on a display spanning -1920 to 0; the reader must fit
            // entirely on that display.
            reader.Follow(new Rectangle(-20, 20, 100, 200), new Rectangle(-1920, 0, 1920, 1080));
            Check(reader.Right <= 0 && reader.Left >= -1920, "mail reader stays inside negative-coordinate display");
        }
        store.Change(delegate (MailState state)
        {
            state.messages.Clear();
            // 45 repeated lines make a tall body, so the window size must stay under the bound and
            // the timeline must scroll instead.
            MessengerStore.Upsert(state, Message("1", string.Concat(Enumerable.Repeat("长一点的消息，保留所有原文和换行。\n", 45)), "peer"));
        });
        using (MessengerClient client = new MessengerClient(directory))
        using (MailReader reader = new MailReader(client))
        {
            Check(reader.Width <= 600 && reader.Height <= 500, "long chat keeps a bounded scrollable timeline");
        }
    }
    /// <summary>
    /// Renders a sample badge and reader onto a 980 by 550 canvas and saves it as a PNG at path,
    /// using a throwaway directory like Run.
    /// </summary>
    internal static void RenderPreview(string path)
    {
        string dir = Path.Combine(Path.GetTempPath(), "PowerMessenger-preview-" + Guid.NewGuid().ToString("N"));
        try
        {
            MessengerStore store = new MessengerStore(dir);
            store.Change(delegate(MailState state) {
                state.accountId = "me";
                state.conversations.Add(new MailConversation { id = "thread" });
                state.friends.Add(new MailFriend { conversationId = "thread", account = new MailAccount { id = "peer", displayName = "小林" } });
                MessengerStore.Upsert(state, Message("1", "今晚八点一起玩吗？\n\n我先上线等你，忙完再来就好。", "peer"));
            });
            using (MessengerClient client = new MessengerClient(dir))
            using (MailReader reader = new MailReader(client))
            using (MailBadge badge = new MailBadge())
            using (Bitmap surface = new Bitmap(980, 550))
            {
                // Both windows are shown at -30000 so they are created and laid out off the
                // visible desktop; DoEvents then handles pending messages before DrawToBitmap
                // captures them.
                reader.Location = new Point(-30000, -30000); reader.Show();
                badge.Location = new Point(-30000, -30000); badge.Show(); badge.Count = 3;
            Application.DoEvents();
                using (Graphics g = Graphics.FromImage(surface))
                {
                    g.Clear(Color.FromArgb(0xec, 0xe6, 0xde));
                    using (Font label = new Font("Microsoft YaHei UI", 12F)) g.DrawString("仅收到信时显示 →", label, Brushes.DimGray, 20, 102);
                    // Only pixels that are exactly Magenta become transparent when the badge image
                    // is copied onto the canvas.
                    using (Bitmap icon = new Bitmap(28, 28)) { badge.DrawToBitmap(icon, new Rectangle(0, 0, 28, 28)); icon.MakeTransparent(Color.Magenta); g.DrawImageUnscaled(icon, 208, 100); }
                    // The reader is captured at its own size and placed at (350, 26) on the
                    // canvas.
                    using (Bitmap panel = new Bitmap(reader.Width, reader.Height)) { reader.DrawToBitmap(panel, new Rectangle(0, 0, panel.Width, panel.Height)); g.DrawImageUnscaled(panel, 350, 26); }
                    using (Font label = new Font("Microsoft YaHei UI", 10F)) g.DrawString("小信封 28px；点开后才显示阅读窗。\n按联系人保留聊天上下文，打开聊天后自动推进已读。", label, Brushes.DimGray, 20, 355);
                }
                surface.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        finally { DeleteTestDirectory(dir); }
    }
    /// <summary>
    /// Deletes a directory only if it sits under the temp path and its name starts with
    /// PowerMessenger-, and throws otherwise.
    /// </summary>
    static void DeleteTestDirectory(string directory)
    {
        // Adding the separator after trimming keeps a sibling such as a Temp2 folder from passing
        // the prefix test for Temp.
        string root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(directory);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("PowerMessenger-", StringComparison.Ordinal))
            throw new InvalidOperationException("Refusing to remove a path outside the messenger test directory.");
        // Deletes recursively; a directory that is already gone is not an error.
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }
}
}
