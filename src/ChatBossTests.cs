/*
 * Runs a scripted self-test of boss mode, the hand artwork and the messenger's local persistence,
 * and draws a preview sheet of the hand. Run first steps BossMode through a fixed timeline of
 * Update calls, each with a time in seconds, an unread count and a scale, and asserts the phase
 * after each step. It then checks the rendered hand bitmaps. Last, it builds a throwaway data
 * folder and reopens it through MessengerClient, MailReader and a fresh MessengerStore. Every
 * assertion goes through Check, so the pass summary is returned only when every step holds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace PowerDesktop
{
    internal static class ChatBossTests
    {
        internal static string Run()
        {
            BossMode b = new BossMode();
            Rectangle[] screens = { new Rectangle(-1920, 0, 1920, 1080), new Rectangle(0, 0, 1920, 1080) };
            b.Enable(0, 1600, 842, 1, screens);
            // The right display's left edge at x=0 touches the other display, so the assertion
            // requires the boss to use its outer edge at x=1920 instead.
            Check(!b.Left && b.Area.Right == 1920, "choose exterior edge, not screen seam");
            b.Update(2, 0, 1); Check(b.Phase == "hidden" && b.X >= 1920, "run fully outside");
            b.Update(31.99, 0, 1); Check(b.Phase == "hidden", "no early head");
            // Enabled at 0, the head shows at 32, stays through 36.999 and is gone at 37, a
            // 5-second peek. The next head at 62 is 30 seconds after 32, counted start to start.
            b.Update(32, 0, 1); Check(b.Phase == "peek", "30-second head cadence");
            b.Update(36.999, 0, 1); Check(b.Phase == "peek", "head lasts 5 seconds");
            b.Update(37, 0, 1); Check(b.Phase == "hidden", "head retracts");
            b.Update(62, 0, 1); Check(b.Phase == "peek", "head interval is start-to-start");
            // Unread 7 at 63 switches to the mail schedule. The head hides at once, the hand shows
            // at 73 (10 s later) and leaves at 76 (3 s). The next hand is at 83, and the badge
            // must follow the live count of 12.
            b.Update(63, 7, 1); Check(b.Phase == "hidden", "unread cancels head immediately");
            b.Update(72.99, 7, 1); Check(b.Phase == "hidden", "no early hand");
            b.Update(73, 7, 1); Check(b.Phase == "mail", "10-second mail cadence");
            b.Update(75.99, 12, 1); Check(b.Phase == "mail" && b.Unread == 12, "3-second hand with live badge");
            b.Update(76, 12, 1); Check(b.Phase == "hidden", "hand retracts");
            b.Update(83, 12, 1); Check(b.Phase == "mail", "hand interval start-to-start");
            // Unread dropping to 0 at 84 hides the hand and restarts the head schedule, so the
            // next head comes at 84 + 30 = 114.
            b.Update(84, 0, 1); Check(b.Phase == "hidden", "read returns to head schedule");
            b.Update(114, 0, 1); Check(b.Phase == "peek", "head resumes after unread clears");
            b.Disable(); Check(!b.Enabled, "mode exits");
            b.Enable(0, -1780, 600, 1.5, screens);
            Check(b.Left && b.Area.Left == -1920, "negative display exterior left");
            // 288 is the 192-pixel hand bitmap width times the 1.5 scale, so the whole scaled body
            // must sit left of the outer edge at -1920.
            b.Update(3, 1, 1.5); Check(b.X + 288 < -1920, "scaled body fully outside");
            using (Bitmap hand = BossHand.Draw(.15, 123, 1, true))
                Check(hand.Width == 192 && hand.Height == 208 && hand.GetPixel(0, 0).A == 0, "transparent mirrored hand and readable badge");
            BossHand.VerifyAssets();
            using (Bitmap left = BossHand.Draw(0, 5, 1, false), right = BossHand.Draw(0, 5, 1, true))
            {
                // In rows 105 to 174, column x of the plain render must equal column 191 - x of
                // the mirrored one, so this band stays in place when the art is flipped.
                for (int y = 105; y < 175; y++) for (int x = 0; x < 192; x++)
                    Check(left.GetPixel(x, y).ToArgb() == right.GetPixel(191 - x, y).ToArgb(), "art mirrors without moving the grip");
                Check(left.GetPixel(50, 112).A > 24 && left.GetPixel(105, 135).A > 24 && left.GetPixel(0, 0).A == 0, "held envelope, navy sleeve and transparent surround loaded");
            }

            string dataDir = Path.Combine(Path.GetTempPath(), "PowerMessenger-chat-" + Guid.NewGuid().ToString("N"));
            try
            {
                MessengerStore store = new MessengerStore(dataDir);
                store.SaveAuth(new MailAuth { accountId = "me", server = "https://fixture.invalid", token = "fixture" });
                store.Change(s =>
                {
                    s.accountId = "me";
                    foreach (string id in new[] { "a", "b" })
                    {
                        s.friends.Add(new MailFriend { conversationId = id, account = new MailAccount { id = id, displayName = id } });
                        s.conversations.Add(new MailConversation { id = id });
                    }
                    for (int i = 1; i <= 3; i++)
                        MessengerStore.Upsert(s, new MailMessage { id = "a" + i, conversationId = "a", seq = i.ToString(), senderAccountId = "a", text = i == 2 ? "<raw> 😀\n上下文" : "消息" + i });
                    MessengerStore.Upsert(s, new MailMessage { id = "b1", conversationId = "b", seq = "1", senderAccountId = "b", text = "另一个聊天" });
                });
                using (MessengerClient client = new MessengerClient(dataDir))
                {
                    client.Draft("a", "A 草稿 😀"); client.Draft("b", "B 草稿"); client.SelectChat("b");
                    using (MailReader reader = new MailReader(client))
                    {
                        Check(reader.ClientSize.Width >= 440, "contacts and composer present");
                        reader.Follow(new Rectangle(-1850, 200, 192, 208), screens[0]);
                        Check(reader.Left >= -1920 && reader.Right <= 0, "chat stays on chosen negative display");
                    }
                    client.MarkChatViewed("a", "2");
                    // Viewing a through seq 2 must cap its read mark at "2" even though seq 3
                    // exists, and b, never viewed, must still read "0".
                    Check(MessengerStore.ReadThrough(client.Snapshot(), "a") == "2" && MessengerStore.ReadThrough(client.Snapshot(), "b") == "0", "read only rendered chosen chat and cap");
                    string client1 = client.Queue("a", "原文 😀\n保留");
                    var restored = new MessengerStore(dataDir).Snapshot();
                    // Queue is expected to empty a's draft while b's draft and the selection
                    // survive, and to leave one outbox entry carrying the returned id.
                    Check(restored.drafts["a"] == "" && restored.drafts["b"] == "B 草稿" && restored.activeConversation == "b" && restored.messages.Count == 4 && restored.outbox.Single().clientMessageId == client1, "restart preserves timelines, selected chat, independent draft and pending send");
                }
            }
            finally
            {
                string full = Path.GetFullPath(dataDir);
                // Recursive deletion runs only when the full path lies under the temp folder and
                // keeps the test prefix. Otherwise Check throws before Directory.Delete.
                Check(full.StartsWith(Path.GetFullPath(Path.GetTempPath())) && Path.GetFileName(full).StartsWith("PowerMessenger-chat-"), "test deletion confined");
                Directory.Delete(full, true);
            }
            return "PASS: contact timelines/local draft/account context; cumulative read cap and untouched other chat; boss exterior dual screens/scale, exact 30/5 and 10/3 rhythms, immediate unread switch, live count and transparent hand.";
        }

        internal static void Preview(string file)
        {
            using (Bitmap sheet = new Bitmap(800, 310)) using (Graphics g = Graphics.FromImage(sheet)) using (Font title = new Font("Microsoft YaHei UI", 12)) using (Font label = new Font("Microsoft YaHei UI", 9))
            {
                g.Clear(Color.FromArgb(243, 235, 227));
                using (SolidBrush wall = new SolidBrush(Color.FromArgb(217, 214, 216))) g.FillRectangle(wall, 360, 60, 80, 215);
                g.DrawString("右侧屏边 · 未读 5", title, Brushes.DimGray, 20, 20); g.DrawString("左侧屏边 · 未读 99+", title, Brushes.DimGray, 460, 20);
                g.DrawString("屏幕外", label, Brushes.DimGray, 371, 82);
                // Each panel saves the graphics state and clips to its own rectangle, so the
                // scale-2 hand is cut at the screen line. It then restores, so the clip does not
                // reach later drawing.
                GraphicsState clip = g.Save(); g.SetClip(new Rectangle(20, 60, 340, 215)); using (Bitmap rightFirst = BossHand.Draw(0, 5, 2, false)) g.DrawImageUnscaled(rightFirst, 140, -10); g.Restore(clip);
                clip = g.Save(); g.SetClip(new Rectangle(440, 60, 340, 215)); using (Bitmap leftBusy = BossHand.Draw(0, 123, 2, true)) g.DrawImageUnscaled(leftBusy, 276, -10); g.Restore(clip);
                using (Pen r = new Pen(Color.FromArgb(151, 141, 149))) { g.DrawLine(r, 360, 60, 360, 275); g.DrawLine(r, 440, 60, 440, 275); }
                MessengerArt.DrawEnvelope(g, new RectangleF(24, 246, 40, 25)); g.DrawString("同款消息提示信封", label, Brushes.DimGray, 72, 250);
                g.DrawString("2倍放大预览 · 身体藏在屏幕外，仅露手臂与信封", label, Brushes.DimGray, 20, 284);
                sheet.Save(file, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Throws on the first false condition with the label in its message, which stops Run
        /// before it can return the pass text.
        /// </summary>
        private static void Check(bool ok, string label) { if (!ok) throw new Exception("Chat/boss test: " + label); }
    }
}
