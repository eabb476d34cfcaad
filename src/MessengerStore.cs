using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PowerDesktop
{
    /// <summary>
    /// One profile's mailbox: mailbox.json (the whole MailState) and device.dpapi (the encrypted
    /// MailAuth). Every change is made on a copy and written atomically before it is kept.
    /// </summary>
    internal sealed class MessengerStore
    {
        readonly object gate = new object();
        readonly string mailbox, device;
        MailState state;

        internal MessengerStore(string directory)
        {
            Directory.CreateDirectory(directory);
            mailbox = Path.Combine(directory, "mailbox.json"); device = Path.Combine(directory, "device.dpapi");
            state = File.Exists(mailbox) ? Json().Deserialize<MailState>(File.ReadAllText(mailbox, Encoding.UTF8)) : new MailState();
        }
        internal MailState Snapshot() { lock (gate) return Clone(state); }
        /// <summary>
        /// If the change throws, neither the file nor the kept state moves.
        /// </summary>
        internal void Change(Action<MailState> change)
        {
            lock (gate)
            {
                MailState next = Clone(state); change(next);
                AtomicWrite(mailbox, Encoding.UTF8.GetBytes(Json().Serialize(next)));
                state = next;
            }
        }
        /// <summary>
        /// Nothing is written when needed says no, so an unchanged state keeps the file untouched.
        /// </summary>
        internal bool ChangeIf(Func<MailState, bool> needed, Action<MailState> change)
        {
            lock (gate) { if (!needed(state)) return false; Change(change); return true; }
        }

        /// <summary>
        /// Null when no credential was saved. A file that cannot be decrypted or read (another user,
        /// a lost key, tampering) throws InvalidDataException.
        /// </summary>
        internal MailAuth LoadAuth()
        {
            if (!File.Exists(device)) return null;
            try { return Json().Deserialize<MailAuth>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(device), null, DataProtectionScope.CurrentUser))); }
            catch (Exception e) when (e is CryptographicException || e is ArgumentException || e is InvalidOperationException) { throw new InvalidDataException("登录凭据无法解密。", e); }
        }
        internal void SaveAuth(MailAuth auth) { AtomicWrite(device, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(auth)), null, DataProtectionScope.CurrentUser)); }
        internal void DeleteAuth() { File.Delete(device); }

        /// <summary>
        /// The default 2 MiB limit is too small for a mailbox holding queued images.
        /// </summary>
        internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        /// <summary>
        /// Writes a temp file beside the target, then swaps it in. File.Replace needs an existing
        /// target (Mono throws otherwise), so a first write moves the file instead.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] bytes)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        internal static T Clone<T>(T value) { return MailCopy.Copy(value); }

        /// <summary>
        /// Seqs and cursors are decimal strings of any length, compared digit by digit; null and ""
        /// count as "0".
        /// </summary>
        internal static int Compare(string a, string b)
        {
            a = Digits(a); b = Digits(b);
            return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
        }
        static string Digits(string value) { value = (value ?? "").TrimStart('0'); return value.Length == 0 ? "0" : value; }
        internal static string Increment(string value)
        {
            char[] digits = Digits(value).ToCharArray(); int i = digits.Length - 1;
            while (i >= 0 && digits[i] == '9') digits[i--] = '0';
            if (i < 0) return "1" + new string(digits);
            digits[i]++; return new string(digits);
        }
        internal static string Max(string a, string b) { return Compare(a, b) >= 0 ? a : b; }

        /// <summary>
        /// A group's history starts at joinSeq, so its floor is joinSeq − 1; a direct chat starts
        /// at 0.
        /// </summary>
        static string Floor(MailState s, string conversation)
        {
            MailConversation c = s.conversations.FirstOrDefault(x => x.id == conversation);
            return c != null && c.kind == "group" ? (long.Parse(c.joinSeq) - 1).ToString() : "0";
        }
        static Dictionary<string, MailMessage> BySeq(MailState s, string conversation)
        {
            Dictionary<string, MailMessage> map = new Dictionary<string, MailMessage>();
            foreach (MailMessage m in s.messages) if (m.conversationId == conversation) map[Digits(m.seq)] = m;
            return map;
        }
        /// <summary>
        /// The highest n with every seq up to n stored: messages 1 and 3 give "1".
        /// </summary>
        internal static string Contiguous(MailState s, string conversation)
        {
            Dictionary<string, MailMessage> stored = BySeq(s, conversation); string n = Floor(s, conversation);
            while (stored.ContainsKey(Increment(n))) n = Increment(n);
            return n;
        }
        internal static string ReadThrough(MailState s, string conversation) { string read; return s.read.TryGetValue(conversation, out read) ? read : "0"; }
        /// <summary>
        /// Read moves over own messages and over the viewed one, never over a gap or an unseen
        /// incoming message: {1,3} viewing 3 stays "0".
        /// </summary>
        internal static void MarkViewed(MailState s, string conversation, string seq)
        {
            Dictionary<string, MailMessage> stored = BySeq(s, conversation); string read = ReadThrough(s, conversation); MailMessage next;
            while (stored.TryGetValue(Increment(read), out next) && (next.senderAccountId == s.accountId || Compare(next.seq, seq) == 0)) read = Increment(read);
            s.read[conversation] = read;
        }
        /// <summary>
        /// Read moves in order through stored messages up to through, from at least the group join
        /// floor, and never back: read 10 with {11,13,14} through 14 gives "11".
        /// </summary>
        internal static void MarkChatViewed(MailState s, string conversation, string through)
        {
            Dictionary<string, MailMessage> stored = BySeq(s, conversation); string read = Max(ReadThrough(s, conversation), Floor(s, conversation));
            while (stored.ContainsKey(Increment(read)) && Compare(Increment(read), through) <= 0) read = Increment(read);
            s.read[conversation] = read;
        }
        internal static int Unread(MailState s, string conversation)
        {
            string read = ReadThrough(s, conversation);
            return s.messages.Count(m => m.conversationId == conversation && m.senderAccountId != s.accountId && !m.system && Compare(m.seq, read) > 0);
        }
        internal static List<MailMessage> Messages(MailState s, string conversation)
        {
            return s.messages.Where(m => m.conversationId == conversation).OrderBy(m => m.seq, Comparer<string>.Create(Compare)).ToList();
        }
        /// <summary>
        /// Replaces by id or adds, drops the outbox entry it confirms and raises the conversation's
        /// lastSeq, so a later sync fetches any gap before it.
        /// </summary>
        internal static void Upsert(MailState s, MailMessage message)
        {
            int index = s.messages.FindIndex(m => m.id == message.id);
            if (index >= 0) s.messages[index] = message; else s.messages.Add(message);
            if (!string.IsNullOrEmpty(message.clientMessageId)) s.outbox.RemoveAll(o => o.clientMessageId == message.clientMessageId);
            MailConversation c = s.conversations.FirstOrDefault(x => x.id == message.conversationId);
            if (c != null) c.lastSeq = Max(c.lastSeq, message.seq);
        }
        /// <summary>
        /// Applies one sync event. device.revoked is handled by the client; unknown types are
        /// ignored.
        /// </summary>
        internal static void Apply(MailState s, MailEvent e)
        {
            switch (e.type)
            {
                case "message.created":
                case "message.updated":
                    Upsert(s, Json().ConvertToType<MailMessage>(e.data)); break;
                case "receipt.updated":
                    MailReceipt receipt = Json().ConvertToType<MailReceipt>(e.data);
                    MailConversation c = s.conversations.FirstOrDefault(x => x.id == receipt.conversationId);
                    if (receipt.accountId == s.accountId) { if (c != null) c.myReceipt = receipt; s.read[receipt.conversationId] = Max(ReadThrough(s, receipt.conversationId), receipt.readThroughSeq); }
                    else if (c != null) c.peerReceipt = receipt;
                    break;
                case "friend.updated":
                    MailFriend friend = Json().ConvertToType<MailFriend>(e.data);
                    int index = s.friends.FindIndex(f => f.account.id == friend.account.id);
                    if (index >= 0) s.friends[index] = friend;
                    break;
                case "group.updated":
                    ChatGroups.Apply(s, Json().ConvertToType<MailGroup>(e.data)); break;
            }
        }
        /// <summary>
        /// Text is sent exactly as typed, so it is checked, never trimmed: not blank, at most 1000
        /// code points, and no control characters other than \r, \n and \t.
        /// </summary>
        internal static void ValidateText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("不能发送空白信件。");
            if (CodePoints(text) > 1000) throw new ArgumentException("信件最多 1000 个字符。");
            if (text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new ArgumentException("信件不能包含控制字符。");
        }
        /// <summary>
        /// A surrogate pair counts once, and so does a lone surrogate.
        /// </summary>
        internal static int CodePoints(string text)
        {
            int count = 0;
            for (int i = 0; i < text.Length; i++, count++) if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++;
            return count;
        }
    }
}
