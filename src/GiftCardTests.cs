/*
 * Builds a throwaway mailbox in a temp directory and seeds it with two gift messages, one plain
 * message with the same text, and a received and a sent poker invite. It then shows the mail
 * reader and the poker window offscreen and checks their cards, artwork and buttons. Every HTTP
 * request goes through Offline, which answers 503, so the client can work only from what is on
 * disk. Private fields and Bind are reached by reflection to load a poker snapshot by hand. After
 * both windows close, a fresh store and a second snapshot check that the data survives a reload
 * and the JSON serializer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop {
    internal static class GiftCardTests {
        internal static void Run() {
            // The "N" Guid format gives 32 hex digits with no dashes, so each run gets its own
            // directory and runs never share mailbox files.
            string root = Path.Combine(Path.GetTempPath(), "PowerGiftCard-" + Guid.NewGuid().ToString("N"));
            try {
                var store = new MessengerStore(root);
                // The auth account id is "me", the same id that s.accountId is set to below; the
                // sent and received checks later depend on "me" being told apart from "peer".
                store.SaveAuth(new MailAuth { server = "https://fixture.invalid", accountId = "me", deviceId = "fixture", token = "isolated" });
                store.Change(s => {
                    s.accountId = "me"; s.bootstrapped = true; s.activeConversation = "thread";
                    s.friends.Add(new MailFriend { conversationId = "thread", account = new MailAccount { id = "peer", displayName = "小林" } });
                    s.conversations.Add(new MailConversation { id = "thread", peerAccountId = "peer" });
                    // For i=1 the message is a received fruit gift (strawberry, quantity 1). For
                    // i=2 it is a seed gift sent by "me". For i=3 it is received with gardenGift
                    // null and the same text, so two visible badges prove the badge follows gift
                    // metadata and not message text.
                    foreach (int i in new[] { 1, 2, 3 }) MessengerStore.Upsert(s, new MailMessage {
                        id = "gift-" + i, conversationId = "thread", seq = i.ToString(),
                        senderAccountId = i == 2 ? "me" : "peer", text = "赠送消息", createdAt = "2026-10-13T04:00:00Z",
                        gardenGift = i == 3 ? null : new MailGardenGift {
                            kind = i == 1 ? "fruit" : "seed", species = i == 1 ? "strawberry" : "dream",
                            name = i == 1 ? "草莓" : "梦境树", quantity = 1
                        }
                    });
                    // One invite object is shared by seq 4 from "peer" and seq 5 from "me", so the
                    // two cards differ only by sender.
                    var invite = new MailPokerInvite { tableId = "12345678-9abc-4def-8abc-123456789abc", smallBlind = 1, bigBlind = 2 };
                    MessengerStore.Upsert(s, new MailMessage { id = "poker-peer", conversationId = "thread", seq = "4", senderAccountId = "peer", text = "邀请你加入德州扑克，盲注 1/2。", createdAt = "2026-10-13T04:00:00Z", pokerInvite = invite });
                    MessengerStore.Upsert(s, new MailMessage { id = "poker-me", conversationId = "thread", seq = "5", senderAccountId = "me", text = "邀请你加入德州扑克，盲注 1/2。", createdAt = "2026-10-13T04:00:00Z", pokerInvite = invite });
                });
                using (var http = new Offline())
                using (var client = new MessengerClient(root, http)) {
                    using (var reader = new MailReader(client)) {
                        // A far-offscreen location still creates handles and runs layout without
                        // showing anything on a visible screen. DoEvents drains pending layout and
                        // paint messages before the controls are inspected.
                        reader.Size = new Size(620, 630); reader.Location = new Point(-10000, -10000);
                        reader.Show(); Application.DoEvents();
                        // history is a private Panel read by reflection; its PowerBubble children
                        // are the rendered message cards.
                        var history = (Panel)typeof(MailReader).GetField("history", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(reader);
                        // Find with searchAllChildren false searches only direct children. The [0]
                        // throws if any bubble lacks a giftBadge, so every bubble must carry the
                        // badge and only toggle its visibility.
                        var gifts = history.Controls.OfType<PowerBubble>().Where(b => b.Controls.Find("giftBadge", false)[0].Visible).ToArray();
                        if (gifts.Length != 2) throw new Exception("gift cards distinguish real gift metadata from ordinary text");
                        foreach (var gift in gifts) {
                            var picture = gift.Controls.OfType<PictureBox>().Single();
                            // Gift artwork must be exactly 128 pixels wide and lie wholly inside
                            // the bubble's client area.
                            if (picture.Image == null || picture.Image.Width != 128 || !gift.ClientRectangle.Contains(picture.Bounds))
                                throw new Exception("gift artwork must load and fit");
                        }
                        // Poker cards are picked out by a giftName label that reads the blinds, so
                        // invite cards and gift cards share the named label.
                        var pokerCards = history.Controls.OfType<PowerBubble>().Where(b => b.Controls.Find("giftName", false)[0].Text == "盲注 1/2").ToArray();
                        if (pokerCards.Length != 2) throw new Exception("poker invites render as cards");
                        var joins = pokerCards.Select(b => b.Controls.Find("pokerJoin", false)[0]).Where(b => b.Visible).ToArray();
                        // Exactly one join button may be visible: the one on the invite from
                        // "peer", not the one sent by "me".
                        if (joins.Length != 1 || joins[0].Text != "加入") throw new Exception("only the received poker card offers join");
                        foreach (var card in pokerCards) {
                            var picture = card.Controls.OfType<PictureBox>().Single();
                            var join = card.Controls.Find("pokerJoin", false)[0];
                            // Poker artwork only needs to be at least 64 pixels wide. Because &&
                            // binds tighter than ||, the join button is checked for fit only when
                            // it is visible.
                            if (picture.Image == null || picture.Image.Width < 64 || !card.ClientRectangle.Contains(picture.Bounds)
                                || join.Visible && !card.ClientRectangle.Contains(join.Bounds))
                                throw new Exception("poker artwork and join button must fit the card");
                        }
                        // The seed gift from i=2 must show its name, a seed suffix and "×1" for
                        // quantity 1.
                        if (!gifts.Any(b => b.Controls.Find("giftName", false)[0].Text == "梦境树种子 ×1"))
                            throw new Exception("seed name and quantity missing");
                        // The rendered reader is saved under Program.Root for visual inspection,
                        // and the using block disposes the bitmap.
                        using (var bitmap = new Bitmap(reader.Width, reader.Height)) { reader.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(Program.Root, "gift-cards-windows.png")); }
                        reader.RefreshMail(); Application.DoEvents();
                        // The bubble references were captured before RefreshMail, so none of them
                        // may be disposed; the refresh must update the existing cards instead of
                        // rebuilding them.
                        if (gifts.Any(b => b.IsDisposed)) throw new Exception("refresh must reuse gift cards");
                    }
                    using (var poker = new PokerWindow(client)) {
                        typeof(PokerWindow).GetField("polling", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(poker, true);
                        poker.Location = new Point(-12000, -12000); poker.Show(); Application.DoEvents();
                        // The snapshot is parsed with the store's own serializer. Seat 0 is "me"
                        // and also the actor, and fold, call and raise are all legal, so binding
                        // it should enable the fold button.
                        var state = MessengerStore.Json().Deserialize<PokerSnapshot>(
                            "{\"wallet\":4960,\"serverNow\":1728800000000,\"table\":{\"id\":\"12345678-9abc-4def-8abc-123456789abc\",\"hostId\":\"me\",\"smallBlind\":1,\"bigBlind\":2,\"minBuyIn\":40,\"maxBuyIn\":200,\"button\":0,\"pot\":4,\"streetLabel\":\"翻牌\",\"board\":[\"2c\",\"3d\",\"5h\"],\"actorSeat\":0,\"deadline\":1728800020000,\"handActive\":true,\"status\":\"轮到你了。30 秒内不行动，这一手算弃牌。\",\"you\":{\"seat\":0,\"chips\":38,\"ready\":true,\"hole\":[\"Ah\",\"Ad\"],\"inHand\":true},\"seats\":[{\"seat\":0,\"empty\":false,\"accountId\":\"me\",\"name\":\"我\",\"chips\":38,\"ready\":true,\"inHand\":true,\"isButton\":true,\"isActor\":true,\"bet\":2},{\"seat\":1,\"empty\":false,\"accountId\":\"peer\",\"name\":\"小林\",\"chips\":38,\"ready\":true,\"inHand\":true,\"bet\":2},{\"seat\":2,\"empty\":true},{\"seat\":3,\"empty\":true},{\"seat\":4,\"empty\":true},{\"seat\":5,\"empty\":true}],\"legal\":{\"fold\":true,\"call\":true,\"callAmount\":2,\"raise\":true,\"minTo\":4,\"maxTo\":40,\"allIn\":true},\"last\":{\"text\":\"小林 赢得 3。抽水 1。\",\"rake\":1}}}");
                        // The state, received and Bind members are private. Setting the snapshot
                        // and its receive tick, then invoking Bind, loads the table without any
                        // HTTP poll.
                        typeof(PokerWindow).GetField("state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(poker, state);
                        typeof(PokerWindow).GetField("received", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(poker, Environment.TickCount);
                        typeof(PokerWindow).GetMethod("Bind", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(poker, null);
                        poker.Refresh(); Application.DoEvents();
                        var fold = (Button)typeof(PokerWindow).GetField("fold", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(poker);
                        if (!fold.Enabled) throw new Exception("your turn must enable fold");
                        using (var bitmap = new Bitmap(poker.Width, poker.Height)) { poker.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(Program.Root, "poker-table-windows.png")); }
                        typeof(PokerWindow).GetField("left", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(poker, true);
                    }
                }
                // A new store over the same root reads back from disk. messages[0] is expected to
                // be gift-1, the strawberry fruit gift.
                var fresh = new MessengerStore(root);
                if (fresh.Snapshot().messages[0].gardenGift.species != "strawberry") throw new Exception("gift metadata must survive mailbox reload");
                if (fresh.Snapshot().messages.Find(m => m.id == "poker-peer").pokerInvite.tableId != "12345678-9abc-4def-8abc-123456789abc") throw new Exception("poker invite must survive mailbox reload");
                // The second snapshot checks its fields one by one after deserializing. serverNow
                // and deadline are beyond the Int32 range, so they are compared as long literals.
                var snap = MessengerStore.Json().Deserialize<PokerSnapshot>(
                    "{\"wallet\":12,\"serverNow\":1728800000000,\"table\":{\"smallBlind\":1,\"bigBlind\":2,\"pot\":3,\"actorSeat\":0,\"deadline\":1728800030000,\"handActive\":true,\"streetLabel\":\"翻牌前\",\"status\":\"轮到你了\",\"board\":[\"Ah\"],\"you\":{\"seat\":0,\"chips\":40,\"ready\":true,\"hole\":[\"Ah\",\"Ad\"]},\"seats\":[{\"seat\":0,\"empty\":false,\"name\":\"小林\",\"chips\":40,\"inHand\":true,\"isButton\":true}],\"legal\":{\"fold\":true,\"call\":true,\"callAmount\":1,\"raise\":true,\"minTo\":4,\"maxTo\":40,\"allIn\":true}}}");
                if (snap.serverNow != 1728800000000L || snap.table == null || snap.table.deadline != 1728800030000L || snap.table.you.hole.Count != 2 || !snap.table.legal.call || snap.table.legal.callAmount != 1 || snap.table.seats[0].name != "小林" || !snap.table.seats[0].inHand)
                    throw new Exception("poker snapshot fields must survive the Windows serializer");
            } finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
        /// <summary>
        /// Returns a completed 503 response for every request without touching the network, so
        /// every client call fails at once and the same way on each run.
        /// </summary>
        sealed class Offline : HttpMessageHandler {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token) {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            }
        }
    }
}
