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
    internal sealed class MailGroup { public string id = "", name = "", ownerId = "", announcement = "", avatarHash = "", nickname = "", joinSeq = "1", lastSeq = "0"; public bool active, closed, approval, muted; public bool mentionNotify = true; public MailReceipt myReceipt; public List<MailAccount> profiles = new List<MailAccount>(); public List<MailGroupMember> members = new List<MailGroupMember>(); public List<MailGroupInvite> pending = new List<MailGroupInvite>(); }
    internal sealed class MailReply { public string id = "", text = "", senderName = ""; }
    internal static class ChatGroups
    {
        internal static List<MailFriend> Contacts(MailState s)
        {
            // Each group is listed as a contact whose conversation id is the group id. An inactive
            // group shows as blocked.
            return s.friends.Concat(s.groups.Select(g => new MailFriend { kind = "group", group = g, account = new MailAccount { id = g.id, displayName = g.name, avatarHash = g.avatarHash }, conversationId = g.id, muted = g.muted, blocked = !g.active })).ToList();
        }
        internal static void Apply(MailState s, MailGroup g)
        {
            // The old copy is captured before removal so a joinSeq change can be detected.
            MailGroup old = s.groups.FirstOrDefault(x => x.id == g.id);
            // Keeps at most one group per id.
            s.groups.RemoveAll(x => x.id == g.id); s.groups.Add(g);
            s.conversations.RemoveAll(x => x.id == g.id);
            s.conversations.Add(new MailConversation { id = g.id, kind = "group", active = g.active, joinSeq = g.joinSeq, lastSeq = g.lastSeq, myReceipt = g.myReceipt });
            // A changed joinSeq means a new membership. Drop history before it, clear sent
            // receipts, and reset the read mark to the new receipt.
            if (old != null && old.joinSeq != g.joinSeq) { s.messages.RemoveAll(m => m.conversationId == g.id && MessengerStore.Compare(m.seq, g.joinSeq) < 0); s.sentRead.Remove(g.id); s.sentDelivered.Remove(g.id); if (g.myReceipt != null) s.read[g.id] = g.myReceipt.readThroughSeq; else s.read.Remove(g.id); }
            // The read mark only moves forward: it takes the max of the stored mark and the
            // receipt.
            if (g.myReceipt != null) s.read[g.id] = MessengerStore.Max(MessengerStore.ReadThrough(s, g.id), g.myReceipt.readThroughSeq);
        }
        /// <summary>
        /// Only groups can be inactive. Other conversations always count as active.
        /// </summary>
        internal static bool Active(MailConversation c) { return c.kind != "group" || c.active; }
    }
}
