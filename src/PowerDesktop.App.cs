/*
 * Defines the messenger's data model, the exception for failed server calls, and two helpers over
 * the local MailState. The Mail classes are public-field bags, many with empty-string defaults and
 * pre-created lists. MailState gathers friends, groups, conversations, messages, the outbox, and
 * per-conversation drafts and read marks. MailActivity scans one conversation's messages and
 * outbox entries for the newest. ChatGroups merges groups into the contact list and folds an
 * updated group into the state, pruning history when its join point moves. Sequence numbers are
 * strings, compared and maxed through MessengerStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class MailGroupMember { public MailAccount account = new MailAccount(); public string nickname = ""; public override string ToString() { return string.IsNullOrEmpty(nickname) ? account.displayName : nickname; } }
    internal sealed class MailGroupInvite { public MailAccount account = new MailAccount(), inviter = new MailAccount(); public override string ToString() { return account.displayName + "（" + inviter.displayName + " 邀请）"; } }
    /// <summary>
    /// joinSeq starts at "1" and lastSeq at "0". When ChatGroups.Apply receives a group whose
    /// joinSeq differs from the stored one, local messages below the new joinSeq are dropped.
    /// </summary>
    internal sealed class MailGroup { public string id = "", name = "", ownerId = "", announcement = "", avatarHash = "", nickname = "", joinSeq = "1", lastSeq = "0"; public bool active, closed, approval, muted; public bool mentionNotify = true; public MailReceipt myReceipt; public List<MailAccount> profiles = new List<MailAccount>(); public List<MailGroupMember> members = new List<MailGroupMember>(); public List<MailGroupInvite> pending = new List<MailGroupInvite>(); }
    internal sealed class MailReply { public string id = "", text = "", senderName = ""; }
    internal sealed class MailBattleInvite
    {
        public string id;
        public string sender;
        public string recipient;
        public string status;
        public string battleId;
        public string petName;
        public string species;
        public string mode;
        public long expires;
        public int level;
        /// <summary>
        /// True only when id parses as a GUID and status is one of the five listed values. A null
        /// id or null status fails.
        /// </summary>
        public bool Valid
        {
            get
            {
                Guid parsed;
                return Guid.TryParse(id, out parsed) && new[] { "pending", "accepted", "rejected", "cancelled", "expired" }.Contains(status);
            }
        }
        public string StatusLabel
        {
            get
            {
                // Any status other than the first four, including "expired", null or unknown text,
                // gets the expired label.
                return status == "pending" ? "等待回应"
                    : status == "accepted" ? "已同意"
                    : status == "rejected" ? "已拒绝"
                    : status == "cancelled" ? "已取消"
                    : "已过期";
            }
        }
    }
    internal sealed class MailAccount { public string id = "", username = "", friendCode = "", displayName = "", avatarHash = "", avatarFrame = ""; }
    internal sealed class MailAuth { public string server = "", token = "", accountId = "", deviceId = "", username = "", friendCode = "", displayName = ""; }
    internal sealed class MailAuthResult { public MailAccount account; public MailDevice device; public string deviceToken = ""; }
    internal sealed class MailDevice { public string id = "", name = "", platform = ""; public bool revoked; }
    internal sealed class MailDevices { public List<MailDevice> items = new List<MailDevice>(); }
    internal sealed class MailCode { public string code = ""; }
    internal sealed class MailReceipt { public string conversationId = "", accountId = "", deliveredThroughSeq = "0", readThroughSeq = "0"; }
    internal sealed class MailConversation { public string id = "", kind = "direct", peerAccountId = "", joinSeq = "1", lastSeq = "0"; public bool active; public MailReceipt myReceipt, peerReceipt; }
    /// <summary>
    /// With an alias, Name is the display name followed by the alias in full-width parentheses;
    /// otherwise it is the display name alone.
    /// </summary>
    internal sealed class MailFriend { public MailAccount account = new MailAccount(); public string conversationId = "", alias = "", kind = "", username = ""; public bool muted, blocked; public MailGroup group; public string Name { get { return string.IsNullOrEmpty(alias) ? account.displayName : account.displayName + "（" + alias + "）"; } } }
    internal sealed class MailRequest { public string id = "", state = ""; public MailAccount inviter = new MailAccount(), requester = new MailAccount(); }
    internal sealed class MailImage { public string mimeType = "", sha256 = ""; public int width, height, size; public string dataBase64; public bool expired; }
    /// <summary>
    /// Valid needs kind "seed" or "fruit" and a non-empty species. Title adds the seed word only
    /// for seeds, so a seed named X with quantity 3 reads X种子 ×3.
    /// </summary>
    internal sealed class MailGardenGift { public string kind = "", species = "", name = ""; public int quantity; public string Title { get { return name + (kind == "seed" ? "种子 ×" : " ×") + quantity; } } public bool Valid { get { return (kind == "seed" || kind == "fruit") && !string.IsNullOrEmpty(species); } } }
    /// <summary>
    /// Valid needs a GUID tableId and both blinds above zero. Title shows them as small/big.
    /// </summary>
    internal sealed class MailPokerInvite { public string tableId = ""; public int smallBlind, bigBlind; public string Title { get { return "盲注 " + smallBlind + "/" + bigBlind; } } public bool Valid { get { Guid parsed; return Guid.TryParse(tableId, out parsed) && smallBlind > 0 && bigBlind > 0; } } }
    /// <summary>
    /// None of these fields has an initializer, so any of them may be null until set. seq is held
    /// as a string.
    /// </summary>
    internal sealed class MailMessage { public string id, conversationId, seq, senderAccountId, senderName, clientMessageId, text, kind, stickerId, createdAt; public bool system; public string[] mentions; public MailReply reply; public MailImage image; public MailGardenGift gardenGift; public MailPokerInvite pokerInvite; public MailBattleInvite battleInvite; }
    internal sealed class MailOutbox { public string clientMessageId, conversationId, text, kind, stickerId, replyTo, createdAt, error = ""; public string[] mentions; public MailImage image; }
    internal sealed class MailEvent { public string cursor, type; public Dictionary<string, object> data = new Dictionary<string, object>(); }
    internal sealed class MailSync { public List<MailEvent> events = new List<MailEvent>(); public string nextCursor, throughCursor; public bool hasMore; }
    internal sealed class MailPage { public List<MailMessage> messages = new List<MailMessage>(); }
    internal sealed class MailBootstrap { public MailAccount account; public MailDevice device; public string profileRevision = "", snapshotCursor = "0"; public List<MailFriend> friends = new List<MailFriend>(); public List<MailRequest> friendRequests = new List<MailRequest>(); public List<MailConversation> conversations = new List<MailConversation>(); public List<MailGroup> groups = new List<MailGroup>(); }
    /// <summary>
    /// drafts, read, sentDelivered and sentRead are keyed by conversation id. cursor starts at "0".
    /// </summary>
    internal sealed class MailState { public string accountId = "", username = "", friendCode = "", displayName = "", avatarHash = "", avatarFrame = "", profileRevision = "", cursor = "0", activeConversation = ""; public bool bootstrapped, dnd; public List<MailFriend> friends = new List<MailFriend>(); public List<MailRequest> requests = new List<MailRequest>(); public List<MailConversation> conversations = new List<MailConversation>(); public List<MailGroup> groups = new List<MailGroup>(); public List<MailMessage> messages = new List<MailMessage>(); public List<MailOutbox> outbox = new List<MailOutbox>(); public Dictionary<string, string> drafts = new Dictionary<string, string>(), read = new Dictionary<string, string>(), sentDelivered = new Dictionary<string, string>(), sentRead = new Dictionary<string, string>(); }
    internal sealed class MailApiException : Exception
    {
        /// <summary>
        /// Status holds the status code, with RetrySeconds and Code kept beside the localized
        /// message that Text picks.
        /// </summary>
        internal readonly int Status, RetrySeconds; internal readonly string Code;
        internal MailApiException(int status, int retrySeconds, string code) : base(Text(status)) { Status = status; RetrySeconds = retrySeconds; Code = code; }
        /// <summary>
        /// Maps a status to the user-facing message. 0, 5xx and any other unlisted status fall to
        /// the default, which says the letter stays on this machine.
        /// </summary>
        static string Text(int status)
        {
            switch (status)
            {
                case 400: return "信件内容无效，无法发送。";
                case 401: return "登录已失效，请重新登录。";
                case 403: return "对方暂时无法接收，或你没有权限。";
                case 404: return "会话不存在或已结束。";
                case 409: return "状态已变化，请刷新后再试。";
                case 410: return "内容已过期。";
                case 413: return "内容太大，无法发送。";
                case 429: return "操作太频繁，请稍后再试。";
                default: return "服务器暂时不可用，信件保留在本机。";
            }
        }
    }
    /// <summary>
    /// The latest message or outbox entry of one conversation, by createdAt. Drafts do not count;
    /// an unparseable time counts as 0, and equal times give equal At.
    /// </summary>
    internal sealed class MailActivity
    {
        /// <summary>
        /// At is Unix milliseconds and Preview is the entry's text. With no entries, At stays 0 and
        /// Preview stays null.
        /// </summary>
        internal long At; internal string Preview;
        internal static MailActivity Latest(MailState s, string conversation)
        {
            MailActivity latest = new MailActivity();
            foreach (var entry in MessengerStore.Messages(s, conversation).Select(m => new { m.createdAt, m.text }).Concat(s.outbox.Where(o => o.conversationId == conversation).Select(o => new { o.createdAt, o.text })))
            {
                // A time without an offset is read as UTC. Null or unparseable text yields 0.
                DateTimeOffset at; long ms = DateTimeOffset.TryParse(entry.createdAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out at) ? at.ToUnixTimeMilliseconds() : 0;
                // The null check accepts the first entry whatever its time. Messages are
                // enumerated before outbox entries, and >= lets the later one win a tie. A message
                // and an outbox entry both at 1000 ms therefore leave the outbox text. Null text
                // becomes empty.
                if (latest.Preview == null || ms >= latest.At) { latest.At = ms; latest.Preview = entry.text ?? ""; }
            }
            return latest;
        }
    }
    internal static class ChatGroups
    {
        /// <summary>
        /// Returns a new list: the friends unchanged, then one synthetic contact per group. Its
        /// account id and conversation id are the group id, and it is marked blocked while the
        /// group is inactive.
        /// </summary>
        internal static List<MailFriend> Contacts(MailState s)
        {
            return s.friends.Concat(s.groups.Select(g => new MailFriend { kind = "group", group = g, account = new MailAccount { id = g.id, displayName = g.name, avatarHash = g.avatarHash }, conversationId = g.id, muted = g.muted, blocked = !g.active })).ToList();
        }
        internal static void Apply(MailState s, MailGroup g)
        {
            MailGroup old = s.groups.FirstOrDefault(x => x.id == g.id);
            // Removing every entry with this id before adding leaves one copy per group, now at
            // the end of the list.
            s.groups.RemoveAll(x => x.id == g.id); s.groups.Add(g);
            s.conversations.RemoveAll(x => x.id == g.id);
            // The conversation is rebuilt from the group's fields on each call, so it follows the
            // latest group record.
            s.conversations.Add(new MailConversation { id = g.id, kind = "group", active = g.active, joinSeq = g.joinSeq, lastSeq = g.lastSeq, myReceipt = g.myReceipt });
            // Applies only to a group already known whose joinSeq changed. Messages below the new
            // joinSeq are dropped, both sent-receipt marks are cleared, and the read mark is reset
            // to the receipt or removed.
            if (old != null && old.joinSeq != g.joinSeq) { s.messages.RemoveAll(m => m.conversationId == g.id && MessengerStore.Compare(m.seq, g.joinSeq) < 0); s.sentRead.Remove(g.id); s.sentDelivered.Remove(g.id); if (g.myReceipt != null) s.read[g.id] = g.myReceipt.readThroughSeq; else s.read.Remove(g.id); }
            // Sets the read mark to the larger of the current mark and the receipt. A local "5"
            // with receipt "3" stays "5", unless joinSeq changed, in which case the line above has
            // already reset it to "3".
            if (g.myReceipt != null) s.read[g.id] = MessengerStore.Max(MessengerStore.ReadThrough(s, g.id), g.myReceipt.readThroughSeq);
        }
        /// <summary>
        /// Direct conversations always count as active; groups count only while their active flag
        /// is set.
        /// </summary>
        internal static bool Active(MailConversation c) { return c.kind != "group" || c.active; }
    }
}
