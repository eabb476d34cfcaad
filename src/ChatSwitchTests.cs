/*
 * Runs an end-to-end test of conversation switching in the chat reader, using a throwaway store
 * directory. Run seeds a friend chat "a" and a group "b" with drafts, a text message and an image
 * message whose pixel data must be fetched. It then opens a MailReader over a MessengerClient
 * whose HTTP handler holds each image request open, so the test decides the order in which
 * responses arrive. Private fields and methods are reached by reflection. Any failed expectation
 * throws through Check, and the finally block deletes the directory only when it is a temp folder
 * with the expected prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal static class ChatSwitchTests
    {
        /// <summary>
        /// Records each request in Pending in arrival order and returns a task that stays
        /// incomplete until Complete is called, so index 0 is the first image request the reader
        /// made. A request that is not a GET under an images path throws inside SendAsync.
        /// </summary>
        private sealed class DelayedImages : HttpMessageHandler
        {
            internal readonly List<TaskCompletionSource<HttpResponseMessage>> Pending = new List<TaskCompletionSource<HttpResponseMessage>>();
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                Check(request.Method == HttpMethod.Get && request.RequestUri.AbsolutePath.Contains("/images/"),
                    "fixture only serves images");
                TaskCompletionSource<HttpResponseMessage> pending = new TaskCompletionSource<HttpResponseMessage>();
                Pending.Add(pending);
                return pending.Task;
            }
            /// <summary>
            /// Resolves the index-th held request with a 200 response whose body is the image
            /// serialized through the store's own JSON serializer. TaskCompletionSource.SetResult
            /// throws if the same index is completed twice.
            /// </summary>
            internal void Complete(int index, MailImage image)
            {
                Pending[index].SetResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(MessengerStore.Json().Serialize(image))
                });
            }
        }

        private static void Check(bool ok, string message) { if (!ok) throw new Exception("Chat switch: " + message); }
        /// <summary>
        /// Reads a non-public instance field by exact name. A misspelled name makes GetField return
        /// null, so the call fails rather than returning a default.
        /// </summary>
        private static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }
        /// <summary>
        /// Pumps the Windows Forms message loop in 5 ms steps for up to 3 seconds, so continuations
        /// posted back to the UI thread can run. If the condition is still false, Check throws.
        /// </summary>
        private static void PumpUntil(Func<bool> ready)
        {
            Stopwatch patience = Stopwatch.StartNew();
            while (!ready() && patience.ElapsedMilliseconds < 3000) { Application.DoEvents(); Thread.Sleep(5); }
            Check(ready(), "deferred image completed");
        }

        internal static void Run()
        {
            // A fresh GUID per run keeps parallel or repeated runs from sharing a mailbox file.
            string directory = Path.Combine(Path.GetTempPath(), "PowerChat-switch-" + Guid.NewGuid().ToString("N"));
            try
            {
                MailImage image;
                using (Bitmap pixels = new Bitmap(30, 30))
                using (Graphics graphics = Graphics.FromImage(pixels)) { graphics.Clear(Color.SeaGreen); image = MessengerMedia.Encode(pixels); }
                MessengerStore store = new MessengerStore(directory);
                store.SaveAuth(new MailAuth { accountId = "me", server = "https://fixture.invalid", token = "fixture" });
                store.Change(delegate(MailState state)
                {
                    state.accountId = "me"; state.activeConversation = "a"; state.displayName = "测试";
                    state.friends.Add(new MailFriend { conversationId = "a", account = new MailAccount { id = "peer", displayName = "私聊好友" } });
                    state.groups.Add(new MailGroup { id = "b", name = "模拟群", active = true,
                        members = new List<MailGroupMember> { new MailGroupMember { account = new MailAccount { id = "peer", displayName = "群成员" } } } });
                    foreach (string group in new[] { "a", "b" })
                    {
                        state.read[group] = "2"; state.conversations.Add(new MailConversation { id = group });
                        state.drafts[group] = group + " 的草稿";
                        // Clearing the inline data forces the reader to download the image. That
                        // download is what fills handler.Pending.
                        MailImage clone = MessengerStore.Clone(image); clone.dataBase64 = null;
                        state.messages.Add(new MailMessage { id = group + "-image", conversationId = group, seq = "1", senderAccountId = "peer", text = "[图片]", kind = "image", image = clone, createdAt = "2026-10-14T08:00:00Z" });
                        state.messages.Add(new MailMessage { id = group + "-text", conversationId = group, seq = "2", senderAccountId = "peer", senderName = group == "b" ? "群昵称" : "", text = group + " 的文字", createdAt = "2026-10-14T08:00:00Z" });
                    }
                });
                using (DelayedImages handler = new DelayedImages())
                using (MessengerClient client = new MessengerClient(directory, handler))
                using (MailReader reader = new MailReader(client))
                {
                    // Show plus one DoEvents performs the first render of chat "a", which issues
                    // exactly one image request.
                    reader.Show(); Application.DoEvents();
                    Panel history = Field<Panel>(reader, "history");
                    ListBox contacts = Field<ListBox>(reader, "contacts");
                    TextBox input = Field<TextBox>(reader, "input");
                    // Native handles are captured so the switch can be checked to reuse the same
                    // bubble windows instead of creating new ones.
                    HashSet<IntPtr> firstHandles = new HashSet<IntPtr>(history.Controls.OfType<PowerBubble>().Select(b => b.Handle));
                    Check(handler.Pending.Count == 1, "first chat image awaits response");
                    // Selecting index 1 switches to group "b". The text typed for "a" is expected
                    // to be saved before b's draft is loaded.
                    input.Text = "a 修改后的草稿"; contacts.SelectedIndex = 1; Application.DoEvents();
                    Check(input.Text == "b 的草稿" && client.Snapshot().drafts["a"] == "a 修改后的草稿", "switch restores target draft and persists old draft");
                    Check(firstHandles.SetEquals(history.Controls.OfType<PowerBubble>().Select(b => b.Handle)), "switch reuses actual native bubble handles");
                    Check(!history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<TextBox>()).Any(t => t.Text == "a 的文字"), "recycled rows contain no previous chat text");
                    Check(history.Controls.OfType<Label>().Any(l => l.Visible && l.Text == "群昵称"), "group sender updated");
                    Check(handler.Pending.Count == 2, "new chat starts its own image request");
                    // The new chat's request, index 1, is completed first. The loop then pumps
                    // until exactly one bubble shows a picture.
                    handler.Complete(1, image); PumpUntil(() => history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<PictureBox>()).Any(p => p.Image != null));
                    PictureBox currentImage = history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<PictureBox>()).Single(p => p.Image != null);
                    Image currentContent = currentImage.Image;
                    // The stale request for chat "a" resolves after the row was recycled. About
                    // 100 ms of pumping gives any wrong continuation time to run, and the
                    // reference comparison catches a replacement even though the bytes match.
                    handler.Complete(0, image);
                    for (int index = 0; index < 20; index++) { Application.DoEvents(); Thread.Sleep(5); }
                    Check(object.ReferenceEquals(currentContent, currentImage.Image), "late old response cannot overwrite recycled row, even with identical image hash");
                    TextBox bubbleText = history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<TextBox>()).Single(t => t.Text == "b 的文字");
                    // The reused bubble's first context-menu item is expected to set replyTo to
                    // the id of the message it now displays.
                    bubbleText.ContextMenuStrip.Items[0].PerformClick();
                    Check(Field<string>(reader, "replyTo") == "b-text", "reused reply menu targets current message");
                    contacts.SelectedIndex = 0; Application.DoEvents();
                    Check(input.Text == "a 修改后的草稿" && Field<string>(reader, "replyTo") == null, "return restores draft and clears reply context");
                    string mailboxFile = Path.Combine(directory, "mailbox.json");
                    // The mailbox file is backdated so that any rewrite, even one with equal
                    // content, would change its timestamp.
                    DateTime original = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    File.SetLastWriteTimeUtc(mailboxFile, original);
                    // Each call repeats a value already stored: the current draft, the active
                    // chat, and read position "2". None of them should touch the disk.
                    client.Draft("a", input.Text); client.SelectChat("a"); client.MarkChatViewed("a", "2");
                    Check(File.GetLastWriteTimeUtc(mailboxFile) == original, "unchanged draft/selection/read state performs no disk replacement");
                    // A second MessengerStore reads the directory independently, which proves the
                    // flushed draft reached the file.
                    client.Draft("a", "重启后保留"); client.FlushUiState(); Check(new MessengerStore(directory).Snapshot().drafts["a"] == "重启后保留", "real draft edits remain durable");

                    // Appends 1000 messages, seq 3 to 1002, to chat "a" through the client's
                    // private store. With the 4 seeded messages this gives the 1004 checked below.
                    Field<MessengerStore>(client, "store").Change(delegate(MailState state)
                    {
                        for (int number = 3; number <= 1002; number++) state.messages.Add(new MailMessage { id = "long-" + number, conversationId = "a", seq = number.ToString(), senderAccountId = "peer", text = "history " + number });
                    });
                    reader.RefreshMail(); Application.DoEvents();
                    Check(history.Controls.OfType<PowerBubble>().Count() <= 60, "long history keeps at most 60 native bubbles");
                    Field<Button>(reader, "older").PerformClick(); Application.DoEvents();
                    Check(history.Controls.OfType<PowerBubble>().Count() <= 60, "paging reuses the bounded bubble pool");
                    // Jumping to the oldest added message must load whichever page contains it.
                    typeof(MailReader).GetMethod("JumpToMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(reader, new object[] { "long-3" });
                    Check(history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<TextBox>()).Any(t => t.Text == "history 3"), "quoted old messages remain reachable across pages");
                    Field<Button>(reader, "latest").PerformClick(); Application.DoEvents();
                    Check(history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<TextBox>()).Any(t => t.Text == "history 1002"), "return to latest history");
                    Check(client.Snapshot().messages.Count == 1004, "paging never deletes stored messages");
                }
                // Read floor 10 with peer messages 11, 13 and 14. Marking up to 14 should stop at
                // 11 because seq 12 is absent.
                MailState bulk = new MailState(); bulk.read["g"] = "10";
                foreach (string replica in new[] { "11", "13", "14" }) bulk.messages.Add(new MailMessage { conversationId = "g", seq = replica, senderAccountId = "peer" });
                MessengerStore.MarkChatViewed(bulk, "g", "14"); Check(bulk.read["g"] == "11", "bulk read stops at missing message and respects group join floor");
                // Once 12 exists, even as the user's own message, marking to 13 should advance
                // through 12 to 13. A later mark to 10 must leave 13 in place.
                bulk.messages.Add(new MailMessage { conversationId = "g", seq = "12", senderAccountId = "me" });
                MessengerStore.MarkChatViewed(bulk, "g", "13"); Check(bulk.read["g"] == "13", "bulk read advances in order only through rendered target");
                MessengerStore.MarkChatViewed(bulk, "g", "10"); Check(bulk.read["g"] == "13", "bulk read never regresses");
            }
            finally
            {
                // Deletion requires both that the full path lies under the temp path and that the
                // folder name carries the test prefix.
                string full = Path.GetFullPath(directory);
                if (full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("PowerChat-switch-"))
                    Directory.Delete(full, true);
            }
        }
    }
}
