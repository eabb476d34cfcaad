// Stand-in for the messenger server, {server}/v1, that MessengerSession and MessengerClient speak
// (src/MessengerSession.cs, src/MessengerClient.cs; shapes from src/PowerDesktop.App.cs): accounts
// and devices, friend codes and requests, direct and group conversations with gap-free seqs,
// messages (text, sticker, image, reply, mentions, system, garden-gift cards), receipts, avatars,
// the per-account sync feed with cursors and the /v1/events WebSocket. Everything is in memory.
//
// Accounts: a new username registers on its first POST /v1/sessions (that password is kept as a
// salted PBKDF2 hash); afterwards a wrong password is 401, five misses in 5 minutes are 429. Every
// account joins the default community group (owner 帕瓦官方, avatarFrame "admin"). A device token
// is also bound in Accounts, so it authorises /v1/garden (and the other areas) as the same account.
// Feed events: message.created, message.updated, receipt.updated, friend.updated, group.updated,
// device.revoked. Cursors and seqs are decimal strings. Refusals are non-2xx {"code":"..."}.
//
// Tests: POST /setup/messenger/group-fixture answers GroupChatTests' group-fixture.json {origin,
// communityId, communityOwnerId, auths:[3 MailAuthResult]} for three new mutual friends; with
// --connections DIR the same is written to DIR/messenger/group-fixture.json once the server listens.
// For the other areas: Post/Update (chat messages), Friends, Profile, DirectConversation, Members,
// CreateFriends.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace PowerServer {
    static class Messenger {
        // ---------- wire shapes: the client's field names (src/PowerDesktop.App.cs) ----------
        public sealed class AccountView { public string id, username, friendCode, displayName, avatarHash, avatarFrame; }
        public sealed class DeviceView { public string id, name, platform; public bool revoked; }
        public sealed class AuthResult { public AccountView account; public DeviceView device; public string deviceToken; }
        sealed class ReceiptView { public string conversationId, accountId, deliveredThroughSeq, readThroughSeq; }
        sealed class FriendView { public AccountView account; public string conversationId, alias, kind = "", username; public bool muted, blocked; }
        sealed class RequestView { public string id, state; public AccountView inviter, requester; }
        sealed class ConversationView { public string id, kind = "direct", peerAccountId, joinSeq = "1", lastSeq; public bool active = true; public ReceiptView myReceipt, peerReceipt; }
        sealed class MemberView { public AccountView account; public string nickname; }
        sealed class InviteView { public AccountView account, inviter; }
        sealed class GroupView {
            public string id, name, ownerId, announcement, avatarHash, nickname, joinSeq, lastSeq;
            public bool active, closed, approval, muted, mentionNotify;
            public ReceiptView myReceipt; public List<AccountView> profiles; public List<MemberView> members; public List<InviteView> pending;
        }
        public sealed class ImageInfo { public string mimeType, sha256; public int width, height, size; public bool expired; }
        public sealed class ReplyView { public string id, text, senderName; }
        public sealed class GiftCard { public string kind, species, name; public int quantity; }
        /// <summary>MailMessage. pokerInvite and battleInvite take any object of the client's
        /// MailPokerInvite / MailBattleInvite shape. Change a stored message only through Update.</summary>
        public sealed class ChatMessage {
            public string id, conversationId, seq, senderAccountId, senderName, clientMessageId, text, kind, stickerId, createdAt;
            public bool system; public string[] mentions = Array.Empty<string>();
#pragma warning disable CS0649 // set by the poker and battle-pet areas
            public ReplyView reply; public ImageInfo image; public GiftCard gardenGift; public object pokerInvite, battleInvite;
#pragma warning restore CS0649
        }

        // ---------- state ----------
        sealed class Account {
            public string Id, Username, FriendCode, DisplayName, AvatarHash = "", AvatarFrame = "";
            public byte[] Salt, Hash; public long Revision = 1, TrimmedThrough;
            public readonly List<long> Misses = new();
            public readonly List<FeedEvent> Feed = new();
            public readonly Dictionary<string, Link> Friends = new();          // by friend account id
            public readonly Dictionary<string, Device> Devices = new();        // by device id
            public readonly HashSet<string> Groups = new();                    // ever a member
            public readonly RequestLog<string> Creates = new();                // group creation requestIds
        }
        sealed class Link { public string ConversationId, Alias = ""; public bool Muted, Blocked; }
        sealed class Device { public string Id, AccountId, Name, Platform, Installation, Token; public bool Revoked; public long Cursor; }
        sealed record FeedEvent(long Cursor, string Type, JsonNode Data);
        sealed class Request { public string Id, Inviter, Requester, State = "pending"; }
        sealed class Member { public long JoinSeq = 1, LeftSeq, Delivered, Read; public bool Active = true, Muted, MentionNotify = true; public string Nickname = ""; }
        sealed class Conversation {
            public string Id, Kind, Name = "", OwnerId = "", Announcement = "", AvatarHash = ""; public bool Approval, Closed;
            public string[] Parties;                                            // direct: the two accounts
            public readonly Dictionary<string, Member> Members = new();        // group: current and former
            public readonly List<(string Account, string Inviter)> Pending = new();
            public readonly List<ChatMessage> Messages = new();                // Messages[i].seq == i + 1
            public readonly Dictionary<string, ChatMessage> Sent = new();      // sender \n clientMessageId
            public readonly RequestLog<string> Log = new();                    // account \n requestId
        }
        sealed class Blob { public string Mime, Sha, ConversationId; public byte[] Bytes; public long At; }
        sealed class Listener { public string DeviceId; public volatile bool Revoked; public readonly Channel<bool> Wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite }); }

        static readonly object Gate = new();
        static readonly Dictionary<string, Account> accounts = new(), byName = new(StringComparer.OrdinalIgnoreCase), byCode = new();
        static readonly Dictionary<string, Device> byToken = new();
        static readonly Dictionary<string, Conversation> conversations = new();
        static readonly Dictionary<string, Request> requests = new();
        static readonly Dictionary<string, Blob> images = new();                // by message id
        static readonly Dictionary<string, (string Mime, byte[] Bytes)> avatars = new();   // by sha256
        static readonly Dictionary<string, List<Listener>> listeners = new();
        static long cursor;
        static Account official; static Conversation community;

        const int FeedKept = 5000, MaxText = 1000, MaxName = 40, MaxImage = 1048576, MaxAvatar = 512 * 1024, MaxGroup = 200, MissLimit = 5;
        const long ImageRetentionMs = 14L * 86400000, ImageBudget = 256L * 1048576, MissWindowMs = 300000;
        static readonly string[] Stickers = { "happy", "smug", "sad", "cry", "angry", "surprised", "love", "sleep", "confused", "ok", "cheer", "heart" };
        static readonly JsonSerializerOptions Wire = new(Api.Json) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        // ---------- routes ----------
        public static void Map(WebApplication app, string connections = null) {
            lock (Gate) if (official == null) {
                official = NewAccount("power-official", Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), "帕瓦官方");
                official.AvatarFrame = "admin";
                community = new Conversation { Id = Guid.NewGuid().ToString(), Kind = "group", Name = "帕瓦社区", OwnerId = official.Id, Announcement = "欢迎来到帕瓦社区！在这里认识新朋友，分享你和帕瓦的日常。" };
                conversations[community.Id] = community;
                Join(community, official);
            }
            Garden.GiftRecipient = GiftRecipient;
            Garden.GiftSent = GiftSent;
            app.UseWebSockets();

            On(app, "POST", "/v1/sessions", Login, anonymous: true);
            On(app, "GET", "/v1/me", (a, d, c, b) => Me(a, d));
            On(app, "PATCH", "/v1/me", (a, d, c, b) => { a.DisplayName = Name(Api.Str(b, "displayName"), false, "invalid_name"); Profiled(a); return Me(a, d); });
            On(app, "GET", "/v1/bootstrap", (a, d, c, b) => Bootstrap(a, d));
            On(app, "GET", "/v1/sync", Sync);
            On(app, "GET", "/v1/devices", (a, d, c, b) => new { items = a.Devices.Values.Select(View).ToList() });
            On(app, "DELETE", "/v1/devices/{id}", (a, d, c, b) => { Revoke(a, a.Devices.GetValueOrDefault(Route(c, "id")) ?? throw new ApiError(404, "not_found")); return new { }; });
            On(app, "PUT", "/v1/devices/self/event-cursor", (a, d, c, b) => { d.Cursor = Math.Max(d.Cursor, Math.Min(cursor, Number(Api.Str(b, "cursor")))); return new { cursor = d.Cursor.ToString() }; });
            On(app, "GET", "/v1/friend-invite", (a, d, c, b) => new { code = a.FriendCode });
            On(app, "POST", "/v1/friend-requests", (a, d, c, b) => RequestFriend(a, Api.Str(b, "code")));
            On(app, "PATCH", "/v1/friend-requests/{id}", (a, d, c, b) => Decide(a, Route(c, "id"), Api.Str(b, "decision")));
            On(app, "PATCH", "/v1/friends/{id}", (a, d, c, b) => SetFriend(a, Route(c, "id"), b));
            On(app, "GET", "/v1/conversations/{cid}/messages", History);
            On(app, "POST", "/v1/conversations/{cid}/messages", (a, d, c, b) => Send(a, Conv(Route(c, "cid")), b));
            On(app, "POST", "/v1/conversations/{cid}/image-messages", (a, d, c, b) => SendImage(a, Conv(Route(c, "cid")), b));
            On(app, "GET", "/v1/conversations/{cid}/images/{mid}", (a, d, c, b) => Image(a, Conv(Route(c, "cid")), Route(c, "mid")));
            On(app, "PUT", "/v1/conversations/{cid}/receipts", (a, d, c, b) => Receipt(a, Conv(Route(c, "cid")), b));
            On(app, "GET", "/v1/avatars/{id}", (a, d, c, b) => Avatar(Route(c, "id")));
            On(app, "PUT", "/v1/avatars/{id}", (a, d, c, b) => SetAvatar(a, Route(c, "id"), b));
            On(app, "POST", "/v1/groups", (a, d, c, b) => CreateGroup(a, b));
            On(app, "POST", "/v1/groups/{id}/actions", (a, d, c, b) => GroupAction(a, Conv(Route(c, "id")), b));
            app.Map("/v1/events", Events);
            app.MapPost("/setup/messenger/group-fixture", (HttpContext c) => Api.Write(c, 200, JsonSerializer.Serialize(GroupFixture(Api.HttpBase.TrimEnd('/')), Wire)));
            if (connections != null) app.Lifetime.ApplicationStarted.Register(() => {
                var http = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Select(x => new Uri(x)).First(u => u.Scheme == "http");
                string folder = Path.Combine(Path.GetFullPath(connections), "messenger"); Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "group-fixture.json");
                File.WriteAllText(file, JsonSerializer.Serialize(GroupFixture($"http://127.0.0.1:{http.Port}"), Wire));
                Console.WriteLine("messenger group fixture: " + file);
            });
        }

        delegate object Handler(Account account, Device device, HttpContext c, JsonObject body);
        /// <summary>One route: the body read first (POST/PUT/PATCH), then the handler under the lock
        /// with the caller's account and device, and its result as JSON.</summary>
        static void On(WebApplication app, string method, string pattern, Handler handler, bool anonymous = false) =>
            app.MapMethods(pattern, new[] { method }, async (HttpContext c) => {
                JsonObject body = method is "POST" or "PUT" or "PATCH" ? await Api.Body(c) : null;
                string reply;
                lock (Gate) {
                    Device device = anonymous ? null : Caller(c);
                    reply = JsonSerializer.Serialize(handler(device == null ? null : accounts[device.AccountId], device, c, body), Wire);
                }
                await Api.Write(c, 200, reply);
            });
        static Device Caller(HttpContext c) {
            string header = c.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && byToken.TryGetValue(header[7..].Trim(), out var d) && !d.Revoked) return d;
            throw new ApiError(401, "unauthorized");
        }
        static string Route(HttpContext c, string name) => (string)c.Request.RouteValues[name];
        static Conversation Conv(string id) => conversations.GetValueOrDefault(id ?? "") ?? throw new ApiError(404, "conversation_not_found");

        // ---------- small rules ----------
        static long Now() => Api.Now();
        static string Stamp(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        /// <summary>A seq or cursor: a decimal string (or number) of at most 18 digits; null is 0.</summary>
        static long Number(string value) {
            if (string.IsNullOrEmpty(value)) return 0;
            if (value.Length > 18 || !value.All(char.IsAsciiDigit)) throw new ApiError(400, "invalid_cursor");
            return long.Parse(value);
        }
        static int CodePoints(string s) { int n = 0; for (int i = 0; i < s.Length; i++, n++) if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++; return n; }
        /// <summary>The client's own text rule (MessengerStore.ValidateText), byte-exact, never trimmed.</summary>
        static string Text(string text) {
            if (string.IsNullOrWhiteSpace(text) || text.Any(ch => char.IsControl(ch) && ch is not ('\r' or '\n' or '\t'))) throw new ApiError(400, "invalid_text");
            if (CodePoints(text) > MaxText) throw new ApiError(413, "text_too_long");
            return text;
        }
        static string Name(string name, bool optional, string code) {
            name = (name ?? "").Trim();
            if ((!optional && name.Length == 0) || CodePoints(name) > MaxName || name.Any(char.IsControl)) throw new ApiError(400, code);
            return name;
        }
        static bool? Bool(JsonObject o, string name) {
            var v = o?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
            if (v == null) return null;
            if (v.TryGetValue(out bool b)) return b;
            if (v.TryGetValue(out string s) && bool.TryParse(s, out b)) return b;
            throw new ApiError(400, "invalid_request");
        }
        static string[] Ids(JsonObject o, string name) {
            var node = o?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            if (node == null) return Array.Empty<string>();
            if (node is not JsonArray list || list.Any(x => x is not JsonValue v || !v.TryGetValue(out string _))) throw new ApiError(400, "invalid_request");
            return list.Select(x => x.GetValue<string>()).Distinct().ToArray();
        }
        static string NewCode() {
            const string letters = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
            string code; do code = string.Concat(Enumerable.Range(0, 8).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)])); while (byCode.ContainsKey(code));
            return code;
        }
        static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 20000, HashAlgorithmName.SHA256, 32);
        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        /// <summary>PNG or JPEG by its bytes: the mime type and size from the header, or null.</summary>
        static (string Mime, int Width, int Height)? Sniff(byte[] b) {
            int Be16(int i) => b[i] << 8 | b[i + 1];
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && Encoding.ASCII.GetString(b, 12, 4) == "IHDR")
                return ("image/png", Be16(16) << 16 | Be16(18), Be16(20) << 16 | Be16(22));
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
                for (int i = 2; i + 9 < b.Length;) {
                    if (b[i] != 0xFF) return null;
                    byte marker = b[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    if (marker is 0x01 or (>= 0xD0 and <= 0xD8)) { i += 2; continue; }
                    if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) return ("image/jpeg", Be16(i + 7), Be16(i + 5));
                    i += 2 + Be16(i + 2);
                }
            return null;
        }
        /// <summary>{mimeType, dataBase64} checked: decodable, within the limit, really that PNG/JPEG.</summary>
        static (byte[] Bytes, string Mime, int Width, int Height) Picture(JsonObject image, int limit) {
            if (image == null) throw new ApiError(400, "invalid_image");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(Api.Str(image, "dataBase64") ?? ""); } catch (FormatException) { throw new ApiError(400, "invalid_image"); }
            if (bytes.Length > limit) throw new ApiError(413, "image_too_large");
            var found = bytes.Length == 0 ? null : Sniff(bytes);
            if (found is not var (mime, w, h) || w <= 0 || h <= 0 || w > 20000 || h > 20000) throw new ApiError(400, "invalid_image");
            string declared = Api.Str(image, "mimeType");
            if (declared != null && !string.Equals(declared, mime, StringComparison.OrdinalIgnoreCase)) throw new ApiError(400, "invalid_image");
            return (bytes, mime, w, h);
        }

        // ---------- views ----------
        static AccountView View(Account a) => new() { id = a.Id, username = a.Username, friendCode = a.FriendCode, displayName = a.DisplayName, avatarHash = a.AvatarHash, avatarFrame = a.AvatarFrame };
        static DeviceView View(Device d) => new() { id = d.Id, name = d.Name, platform = d.Platform, revoked = d.Revoked };
        static RequestView View(Request r) => new() { id = r.Id, state = r.State, inviter = View(accounts[r.Inviter]), requester = View(accounts[r.Requester]) };
        static FriendView FriendOf(Account me, string friendId) {
            var link = me.Friends[friendId]; var f = accounts[friendId];
            return new() { account = View(f), conversationId = link.ConversationId, alias = link.Alias, username = f.Username, muted = link.Muted, blocked = link.Blocked };
        }
        static ReceiptView ReceiptOf(Conversation c, string account) {
            var m = c.Members.GetValueOrDefault(account);
            return new() { conversationId = c.Id, accountId = account, deliveredThroughSeq = (m?.Delivered ?? 0).ToString(), readThroughSeq = (m?.Read ?? 0).ToString() };
        }
        static ConversationView DirectOf(Account me, Conversation c) {
            string peer = c.Parties.First(p => p != me.Id);
            return new() { id = c.Id, peerAccountId = peer, lastSeq = c.Messages.Count.ToString(), myReceipt = ReceiptOf(c, me.Id), peerReceipt = ReceiptOf(c, peer) };
        }
        /// <summary>The group as one member sees it: own nickname, flags, joinSeq and receipt; a former
        /// member sees it inactive, ending where they left.</summary>
        static GroupView GroupOf(Account me, Conversation g) {
            var m = g.Members[me.Id];
            string Nick(string id) => g.Members.TryGetValue(id, out var x) && x.Nickname.Length > 0 ? x.Nickname : "";
            return new() {
                id = g.Id, name = g.Name, ownerId = g.OwnerId, announcement = g.Announcement, avatarHash = g.AvatarHash, nickname = m.Nickname,
                joinSeq = m.JoinSeq.ToString(), lastSeq = (m.Active ? g.Messages.Count : m.LeftSeq).ToString(),
                active = m.Active, closed = g.Closed, approval = g.Approval, muted = m.Muted, mentionNotify = m.MentionNotify, myReceipt = ReceiptOf(g, me.Id),
                members = g.Members.Where(x => x.Value.Active).Select(x => new MemberView { account = View(accounts[x.Key]), nickname = Nick(x.Key) }).ToList(),
                profiles = g.Members.Where(x => !x.Value.Active).Select(x => View(accounts[x.Key])).ToList(),
                pending = g.Pending.Select(p => new InviteView { account = View(accounts[p.Account]), inviter = View(accounts[p.Inviter]) }).ToList(),
            };
        }
        static object Me(Account a, Device d) => new { account = View(a), device = View(d), profileRevision = a.Revision.ToString() };
        static object Bootstrap(Account a, Device d) => new {
            account = View(a), device = View(d), profileRevision = a.Revision.ToString(), snapshotCursor = cursor.ToString(),
            friends = a.Friends.Keys.Select(f => FriendOf(a, f)).ToList(),
            friendRequests = requests.Values.Where(r => r.State == "pending" && (r.Inviter == a.Id || r.Requester == a.Id)).Select(View).ToList(),
            conversations = a.Friends.Values.Select(l => DirectOf(a, conversations[l.ConversationId])).ToList(),
            groups = a.Groups.Select(id => GroupOf(a, conversations[id])).ToList(),
        };

        // ---------- feed ----------
        /// <summary>Appends one event to an account's feed (cursors rise across all feeds) and wakes
        /// its sockets. Old events are dropped past FeedKept; a cursor before them gets 410.</summary>
        static void Emit(string account, string type, object data) {
            var a = accounts[account];
            a.Feed.Add(new FeedEvent(++cursor, type, JsonSerializer.SerializeToNode(data, Wire)));
            if (a.Feed.Count > FeedKept) { int drop = a.Feed.Count - FeedKept + FeedKept / 5; a.TrimmedThrough = a.Feed[drop - 1].Cursor; a.Feed.RemoveRange(0, drop); }
            Wake(account);
        }
        /// <summary>Friends, requests, conversations or memberships changed: the next /me makes the
        /// client bootstrap again.</summary>
        static void Touch(Account a) { a.Revision++; Wake(a.Id); }
        static void Wake(string account) { if (listeners.TryGetValue(account, out var list)) foreach (var l in list) l.Wake.Writer.TryWrite(true); }

        static object Sync(Account a, Device d, HttpContext c, JsonObject body) {
            long after = Number(c.Request.Query["after"]);
            int limit = int.TryParse(c.Request.Query["limit"], out int n) ? Math.Clamp(n, 1, 500) : 200;
            if (after > cursor || after < a.TrimmedThrough) throw new ApiError(410, "cursor_expired");
            string t = c.Request.Query["through"];
            long through = string.IsNullOrEmpty(t) ? cursor : Math.Clamp(Number(t), after, cursor);
            var page = a.Feed.SkipWhile(e => e.Cursor <= after).TakeWhile(e => e.Cursor <= through).Take(limit + 1).ToList();
            bool more = page.Count > limit;
            if (more) page.RemoveAt(limit);
            return new {
                events = page.Select(e => new { cursor = e.Cursor.ToString(), type = e.Type, data = e.Data }),
                nextCursor = (more ? page[^1].Cursor : through).ToString(), throughCursor = through.ToString(), hasMore = more,
            };
        }

        // ---------- accounts and devices ----------
        static Account NewAccount(string username, string password, string displayName) {
            var a = new Account { Id = Guid.NewGuid().ToString(), Username = username, DisplayName = displayName, FriendCode = NewCode(), Salt = RandomNumberGenerator.GetBytes(16) };
            a.Hash = Derive(password, a.Salt);
            accounts[a.Id] = byName[username] = byCode[a.FriendCode] = a;
            if (community != null) Join(community, a);
            return a;
        }
        static Device NewDevice(Account a, string installation, string name, string platform) {
            var d = a.Devices.Values.FirstOrDefault(x => installation.Length > 0 && x.Installation == installation);
            if (d == null) a.Devices[(d = new Device { Id = Guid.NewGuid().ToString(), AccountId = a.Id, Installation = installation }).Id] = d;
            else if (d.Token != null) { byToken.Remove(d.Token); Accounts.Unbind(d.Token); Disconnect(d); }
            d.Name = name; d.Platform = platform; d.Revoked = false; d.Token = Token();
            byToken[d.Token] = d; Accounts.Bind(d.Token, a.Id);
            return d;
        }
        /// <summary>POST /v1/sessions: registers a new username, else checks the password. The same
        /// installationId keeps its device id and gets a new token.</summary>
        static object Login(Account _, Device __, HttpContext c, JsonObject body) {
            string username = Api.Str(body, "username")?.Trim(), password = Api.Str(body, "password"), installation = Api.Str(body, "installationId") ?? "";
            var device = body.FirstOrDefault(p => string.Equals(p.Key, "device", StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
            string deviceName = (device == null ? null : Api.Str(device, "name"))?.Trim(), platform = (device == null ? null : Api.Str(device, "platform")) ?? "windows";
            if (string.IsNullOrEmpty(username) || username.Length > 64 || username.Any(char.IsControl) || string.IsNullOrEmpty(password) || password.Length > 1024 || installation.Length > 100)
                throw new ApiError(400, "invalid_request");
            deviceName = string.IsNullOrEmpty(deviceName) ? "未命名设备" : deviceName[..Math.Min(64, deviceName.Length)];
            long now = Now();
            if (byName.TryGetValue(username, out var a)) {
                a.Misses.RemoveAll(t => now - t > MissWindowMs);
                if (a.Misses.Count >= MissLimit) {
                    c.Response.Headers.RetryAfter = Math.Max(1, (a.Misses[0] + MissWindowMs - now + 999) / 1000).ToString();
                    throw new ApiError(429, "too_many_attempts");
                }
                if (!CryptographicOperations.FixedTimeEquals(Derive(password, a.Salt), a.Hash)) { a.Misses.Add(now); throw new ApiError(401, "invalid_credentials"); }
                a.Misses.Clear();
            } else a = NewAccount(username, password, username.Length > MaxName ? username[..MaxName] : username);
            var d = NewDevice(a, installation, deviceName, platform[..Math.Min(32, platform.Length)]);
            return new AuthResult { account = View(a), device = View(d), deviceToken = d.Token };
        }
        /// <summary>Ends a device: its token stops working everywhere, its sockets close with 4401 and
        /// the account's other devices see device.revoked.</summary>
        static void Revoke(Account a, Device d) {
            if (d.Revoked) return;
            d.Revoked = true; byToken.Remove(d.Token); Accounts.Unbind(d.Token); Disconnect(d);
            Emit(a.Id, "device.revoked", new { deviceId = d.Id });
        }
        /// <summary>Closes (4401) the sockets opened with a device's token that no longer works.</summary>
        static void Disconnect(Device d) {
            if (listeners.TryGetValue(d.AccountId, out var list)) foreach (var l in list.Where(l => l.DeviceId == d.Id)) { l.Revoked = true; l.Wake.Writer.TryWrite(true); }
        }
        /// <summary>A changed name or avatar reaches every friend and every group the account is in.</summary>
        static void Profiled(Account a) {
            foreach (var f in a.Friends.Keys) if (accounts[f].Friends.ContainsKey(a.Id)) Emit(f, "friend.updated", FriendOf(accounts[f], a.Id));
            foreach (var id in a.Groups) GroupChanged(conversations[id]);
        }

        // ---------- friends ----------
        static bool Friends(string a, string b) => accounts.TryGetValue(a, out var x) && x.Friends.TryGetValue(b, out var l1) && !l1.Blocked
            && accounts.TryGetValue(b, out var y) && y.Friends.TryGetValue(a, out var l2) && !l2.Blocked;
        static object RequestFriend(Account a, string code) {
            code = new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var target = byCode.GetValueOrDefault(code) ?? throw new ApiError(404, "friend_code_not_found");
            if (target == a) throw new ApiError(400, "own_friend_code");
            if (a.Friends.ContainsKey(target.Id)) throw new ApiError(409, "already_friends");
            var same = requests.Values.FirstOrDefault(r => r.State == "pending" && r.Inviter == target.Id && r.Requester == a.Id);
            if (same != null) return View(same);
            // Both asked each other: the earlier request is accepted.
            var reverse = requests.Values.FirstOrDefault(r => r.State == "pending" && r.Inviter == a.Id && r.Requester == target.Id);
            if (reverse != null) return Decide(a, reverse.Id, "accept");
            if (requests.Values.Count(r => r.State == "pending" && r.Requester == a.Id) >= 100) throw new ApiError(429, "too_many_requests");
            var request = new Request { Id = Guid.NewGuid().ToString(), Inviter = target.Id, Requester = a.Id };
            requests[request.Id] = request;
            Touch(a); Touch(target);
            return View(request);
        }
        /// <summary>accept/reject by the code's owner, cancel by the one who asked.</summary>
        static object Decide(Account a, string id, string decision) {
            var r = requests.GetValueOrDefault(id ?? "");
            if (r == null || (r.Inviter != a.Id && r.Requester != a.Id)) throw new ApiError(404, "request_not_found");
            if (r.State != "pending") throw new ApiError(409, "request_closed");
            if (decision is "accept" or "reject" ? r.Inviter != a.Id : decision == "cancel" ? r.Requester != a.Id : throw new ApiError(400, "invalid_decision"))
                throw new ApiError(403, "not_allowed");
            r.State = decision switch { "accept" => "accepted", "reject" => "rejected", _ => "cancelled" };
            if (decision == "accept") MakeFriends(accounts[r.Inviter], accounts[r.Requester]);
            Touch(accounts[r.Inviter]); Touch(accounts[r.Requester]);
            return View(r);
        }
        /// <summary>The friend pair and their direct conversation (the old one, if they had one).</summary>
        static void MakeFriends(Account x, Account y) {
            if (x.Friends.ContainsKey(y.Id)) return;
            var c = conversations.Values.FirstOrDefault(v => v.Kind == "direct" && v.Parties.Contains(x.Id) && v.Parties.Contains(y.Id));
            if (c == null) {
                c = new Conversation { Id = Guid.NewGuid().ToString(), Kind = "direct", Parties = new[] { x.Id, y.Id } };
                c.Members[x.Id] = new Member(); c.Members[y.Id] = new Member();
                conversations[c.Id] = c;
            }
            x.Friends[y.Id] = new Link { ConversationId = c.Id }; y.Friends[x.Id] = new Link { ConversationId = c.Id };
            Touch(x); Touch(y);
        }
        /// <summary>PATCH /v1/friends/{id}: alias, muted and blocked, each only when sent. Only the
        /// caller's own devices hear of it.</summary>
        static object SetFriend(Account a, string id, JsonObject body) {
            var link = a.Friends.GetValueOrDefault(id ?? "") ?? throw new ApiError(404, "not_friend");
            string alias = Api.Str(body, "alias");
            bool? muted = Bool(body, "muted"), blocked = Bool(body, "blocked");
            if (alias != null) link.Alias = Name(alias, true, "invalid_alias");
            if (muted != null) link.Muted = muted.Value;
            if (blocked != null) link.Blocked = blocked.Value;
            var view = FriendOf(a, id);
            Emit(a.Id, "friend.updated", view);
            return view;
        }

        // ---------- conversations ----------
        /// <summary>Who may write into a conversation now; throws the refusal otherwise.</summary>
        static void CheckSender(Conversation c, string sender) {
            if (c.Kind == "direct") {
                if (!c.Parties.Contains(sender)) throw new ApiError(404, "conversation_not_found");
                if (!Friends(c.Parties[0], c.Parties[1])) throw new ApiError(403, "blocked");
            } else {
                if (!c.Members.TryGetValue(sender, out var m)) throw new ApiError(404, "conversation_not_found");
                if (c.Closed) throw new ApiError(403, "group_closed");
                if (!m.Active) throw new ApiError(403, "not_member");
            }
        }
        /// <summary>Who hears of the conversation's messages: both parties, or the current members.</summary>
        static IEnumerable<string> Audience(Conversation c) => c.Kind == "direct" ? c.Parties : c.Members.Where(m => m.Value.Active).Select(m => m.Key).ToList();
        static string SenderName(Conversation c, string sender) =>
            c.Members.TryGetValue(sender, out var m) && m.Nickname.Length > 0 ? m.Nickname : accounts.TryGetValue(sender, out var a) ? a.DisplayName : "";
        /// <summary>Gives the message the next seq, stores it and sends message.created to everyone in
        /// the conversation (the sender's other devices too).</summary>
        static ChatMessage Append(Conversation c, ChatMessage m) {
            m.id ??= Guid.NewGuid().ToString(); m.conversationId = c.Id; m.seq = (c.Messages.Count + 1).ToString(); m.createdAt ??= Stamp(Now());
            c.Messages.Add(m);
            if (m.senderAccountId.Length > 0 && m.clientMessageId != null) c.Sent[m.senderAccountId + "\n" + m.clientMessageId] = m;
            foreach (var to in Audience(c)) Emit(to, "message.created", m);
            return m;
        }
        static ChatMessage SystemMessage(Conversation c, string text) => Append(c, new ChatMessage { senderAccountId = "", senderName = "", text = text, system = true });
        /// <summary>The first message under this clientMessageId, so a resend returns it; the same id
        /// with other content is idempotency_conflict.</summary>
        static ChatMessage Resent(Conversation c, Account a, string clientId, string text) {
            if (string.IsNullOrEmpty(clientId) || clientId.Length > 100) throw new ApiError(400, "client_message_id_required");
            if (!c.Sent.TryGetValue(a.Id + "\n" + clientId, out var first)) return null;
            if (first.text != text) throw new ApiError(409, "idempotency_conflict");
            return first;
        }
        static object Send(Account a, Conversation c, JsonObject body) {
            CheckSender(c, a.Id);
            string clientId = Api.Str(body, "clientMessageId"), text = Api.Str(body, "text"), kind = Api.Str(body, "kind") ?? "text";
            var again = Resent(c, a, clientId, text);
            if (again != null) return again;
            Text(text);
            var m = new ChatMessage { senderAccountId = a.Id, senderName = SenderName(c, a.Id), clientMessageId = clientId, text = text, kind = kind };
            if (kind == "sticker") {
                m.stickerId = Api.Str(body, "stickerId");
                if (!Stickers.Contains(m.stickerId)) throw new ApiError(400, "invalid_sticker");
            } else if (kind != "text") throw new ApiError(400, "invalid_kind");
            if (c.Kind == "group") m.mentions = Ids(body, "mentions").Where(id => c.Members.TryGetValue(id, out var x) && x.Active).Take(50).ToArray();
            string replyTo = Api.Str(body, "replyTo");
            if (!string.IsNullOrEmpty(replyTo)) {
                long floor = c.Kind == "group" ? c.Members[a.Id].JoinSeq : 1;
                var quoted = c.Messages.FirstOrDefault(x => x.id == replyTo && long.Parse(x.seq) >= floor) ?? throw new ApiError(400, "invalid_reply");
                m.reply = new ReplyView { id = quoted.id, text = quoted.text, senderName = quoted.senderName };
            }
            return Append(c, m);
        }
        static object SendImage(Account a, Conversation c, JsonObject body) {
            CheckSender(c, a.Id);
            string clientId = Api.Str(body, "clientMessageId");
            var again = Resent(c, a, clientId, "[图片]");
            if (again != null) return again;
            var (bytes, mime, w, h) = Picture(body.FirstOrDefault(p => string.Equals(p.Key, "image", StringComparison.OrdinalIgnoreCase)).Value as JsonObject, MaxImage);
            string sha = Sha(bytes);
            var m = Append(c, new ChatMessage {
                senderAccountId = a.Id, senderName = SenderName(c, a.Id), clientMessageId = clientId, text = "[图片]", kind = "image",
                image = new ImageInfo { mimeType = mime, width = w, height = h, size = bytes.Length, sha256 = sha },
            });
            images[m.id] = new Blob { Mime = mime, Sha = sha, Bytes = bytes, ConversationId = c.Id, At = Now() };
            ExpireImages();
            return m;
        }
        /// <summary>Images older than the retention, or the oldest ones past the memory budget, are
        /// dropped; their messages turn expired (message.updated) and downloads answer 410.</summary>
        static void ExpireImages() {
            long now = Now(), total = images.Values.Sum(b => (long)b.Bytes.Length);
            foreach (var (id, blob) in images.OrderBy(x => x.Value.At).ToList()) {
                if (now - blob.At < ImageRetentionMs && total <= ImageBudget) break;
                images.Remove(id); total -= blob.Bytes.Length;
                Update(blob.ConversationId, id, m => m.image.expired = true);
            }
        }
        /// <summary>Who may read a conversation's seq range: a party, or a member from their joinSeq
        /// (through where they left).</summary>
        static (long From, long Through) Readable(Conversation c, Account a) {
            if (!c.Members.TryGetValue(a.Id, out var m) || (c.Kind == "direct" && !a.Friends.ContainsKey(c.Parties.First(p => p != a.Id)))) throw new ApiError(404, "conversation_not_found");
            return c.Kind == "direct" ? (1, c.Messages.Count) : (m.JoinSeq, m.Active ? c.Messages.Count : m.LeftSeq);
        }
        static object History(Account a, Device d, HttpContext c, JsonObject body) {
            var conv = Conv(Route(c, "cid"));
            var (from, through) = Readable(conv, a);
            long after = Math.Max(Number(c.Request.Query["afterSeq"]), from - 1);
            int limit = int.TryParse(c.Request.Query["limit"], out int n) ? Math.Clamp(n, 1, 200) : 100;
            int count = (int)Math.Max(0, Math.Min(limit, through - after));
            return new { messages = conv.Messages.GetRange((int)Math.Min(after, conv.Messages.Count), count), hasMore = after + count < through };
        }
        static object Image(Account a, Conversation c, string messageId) {
            var (from, through) = Readable(c, a);
            var m = c.Messages.FirstOrDefault(x => x.id == messageId && x.image != null) ?? throw new ApiError(404, "image_not_found");
            long seq = long.Parse(m.seq);
            if (seq < from || seq > through) throw new ApiError(404, "image_not_found");
            ExpireImages();
            if (m.image.expired || !images.TryGetValue(m.id, out var blob)) throw new ApiError(410, "image_expired");
            return new { mimeType = blob.Mime, dataBase64 = Convert.ToBase64String(blob.Bytes), sha256 = blob.Sha, size = blob.Bytes.Length, m.image.width, m.image.height };
        }
        /// <summary>Receipts only move forward; read never passes delivered, delivered never passes the
        /// last readable seq. A direct chat's peer and the caller's devices get receipt.updated.</summary>
        static object Receipt(Account a, Conversation c, JsonObject body) {
            var (_, through) = Readable(c, a);
            var m = c.Members[a.Id];
            long delivered = Math.Min(Number(Api.Str(body, "deliveredThroughSeq")), through), read = Math.Min(Number(Api.Str(body, "readThroughSeq")), delivered);
            if (delivered > m.Delivered || read > m.Read) {
                m.Delivered = Math.Max(m.Delivered, delivered); m.Read = Math.Max(m.Read, read);
                var view = ReceiptOf(c, a.Id);
                Emit(a.Id, "receipt.updated", view);
                if (c.Kind == "direct") Emit(c.Parties.First(p => p != a.Id), "receipt.updated", view);
            }
            return ReceiptOf(c, a.Id);
        }

        // ---------- avatars ----------
        static object Avatar(string id) {
            string hash = accounts.TryGetValue(id ?? "", out var a) ? a.AvatarHash : conversations.TryGetValue(id ?? "", out var g) && g.Kind == "group" ? g.AvatarHash : throw new ApiError(404, "not_found");
            if (string.IsNullOrEmpty(hash) || !avatars.TryGetValue(hash, out var blob)) throw new ApiError(404, "no_avatar");
            return new { mimeType = blob.Mime, dataBase64 = Convert.ToBase64String(blob.Bytes), sha256 = hash };
        }
        static object SetAvatar(Account a, string id, JsonObject body) {
            Conversation g = null;
            if (id != a.Id) {
                g = conversations.GetValueOrDefault(id ?? "");
                if (g == null || g.Kind != "group") throw new ApiError(403, "forbidden");
                if (g.OwnerId != a.Id || g.Closed || !g.Members[a.Id].Active) throw new ApiError(403, "owner_only");
            }
            var (bytes, mime, _, _) = Picture(body, MaxAvatar);
            string hash = Sha(bytes);
            avatars[hash] = (mime, bytes);
            if (g == null) { a.AvatarHash = hash; Profiled(a); } else { g.AvatarHash = hash; GroupChanged(g); }
            return new { sha256 = hash };
        }

        // ---------- groups ----------
        /// <summary>Every current member (and anyone listed, e.g. just removed) gets group.updated
        /// with the group as they see it.</summary>
        static void GroupChanged(Conversation g, params string[] also) {
            foreach (var id in g.Members.Where(m => m.Value.Active).Select(m => m.Key).Concat(also).Distinct().ToList()) Emit(id, "group.updated", GroupOf(accounts[id], g));
        }
        /// <summary>Joins (or rejoins) from the next seq: a rejoin is a new membership, new joinSeq.</summary>
        static void Join(Conversation g, Account a) {
            long next = g.Messages.Count + 1;
            g.Members[a.Id] = new Member { JoinSeq = next, Delivered = next - 1, Read = next - 1 };
            g.Pending.RemoveAll(p => p.Account == a.Id);
            a.Groups.Add(g.Id); Touch(a);
        }
        static void Leave(Conversation g, string account) {
            var m = g.Members[account]; m.Active = false; m.LeftSeq = g.Messages.Count;
            Touch(accounts[account]);
        }
        static Account Friend(Account a, string id) {
            if (!Friends(a.Id, id ?? "")) throw new ApiError(403, "not_friend");
            return accounts[id];
        }
        static Account ActiveMember(Conversation g, string id) =>
            id != null && g.Members.TryGetValue(id, out var m) && m.Active ? accounts[id] : throw new ApiError(404, "member_not_found");
        static string Who(Conversation g, Account a) => SenderName(g, a.Id);

        static object CreateGroup(Account a, JsonObject body) {
            string requestId = Api.RequestId(body);
            string fingerprint = "create\n" + Api.Canonical(body);
            if (a.Creates.TryReplay(requestId, fingerprint, out string done)) return GroupOf(a, conversations[done]);
            var members = Ids(body, "members").Where(id => id != a.Id).Select(id => Friend(a, id)).ToList();
            if (members.Count < 2) throw new ApiError(400, "members_required");
            if (members.Count + 1 > MaxGroup) throw new ApiError(413, "group_too_large");
            string name = Name(Api.Str(body, "name"), true, "invalid_name");
            if (name.Length == 0) { name = string.Join("、", members.Prepend(a).Take(3).Select(x => x.DisplayName)); if (CodePoints(name) > MaxName) name = name[..MaxName]; }
            var g = new Conversation { Id = Guid.NewGuid().ToString(), Kind = "group", Name = name, OwnerId = a.Id };
            conversations[g.Id] = g;
            foreach (var x in members.Prepend(a)) Join(g, x);
            GroupChanged(g);
            SystemMessage(g, $"{a.DisplayName} 创建了群聊“{name}”，邀请了 {string.Join("、", members.Select(x => x.DisplayName))}");
            a.Creates.Add(requestId, fingerprint, g.Id);
            return GroupOf(a, g);
        }
        /// <summary>POST /v1/groups/{id}/actions: settings, remove, transfer, invite, approve, dissolve,
        /// leave. A requestId seen before (same body) answers the group as it is now.</summary>
        static object GroupAction(Account a, Conversation g, JsonObject body) {
            if (g.Kind != "group" || !g.Members.TryGetValue(a.Id, out var me)) throw new ApiError(404, "group_not_found");
            string requestId = Api.RequestId(body), action = Api.Str(body, "action");
            string key = a.Id + "\n" + requestId, fingerprint = Api.Canonical(body);
            if (g.Log.TryReplay(key, fingerprint, out _)) return GroupOf(a, g);
            if (g.Closed) throw new ApiError(409, "group_closed");
            if (!me.Active) throw new ApiError(403, "not_member");
            bool owner = g.OwnerId == a.Id;
            void OwnerOnly() { if (!owner) throw new ApiError(403, "owner_only"); }
            switch (action) {
                case "settings": {
                    string nickname = Api.Str(body, "nickname"), name = Api.Str(body, "name"), announcement = Api.Str(body, "announcement");
                    bool? muted = Bool(body, "muted"), mention = Bool(body, "mentionNotify"), approval = Bool(body, "approval");
                    if (name != null) name = Name(name, false, "invalid_name");
                    if (announcement != null && (CodePoints(announcement) > MaxText || announcement.Any(ch => char.IsControl(ch) && ch is not ('\r' or '\n' or '\t')))) throw new ApiError(400, "invalid_announcement");
                    bool renamed = name != null && name != g.Name, announced = announcement != null && announcement != g.Announcement;
                    if (renamed || announced || (approval != null && approval != g.Approval)) OwnerOnly();
                    if (nickname != null) me.Nickname = Name(nickname, true, "invalid_name");
                    if (muted != null) me.Muted = muted.Value;
                    if (mention != null) me.MentionNotify = mention.Value;
                    if (approval != null) g.Approval = approval.Value;
                    if (renamed) g.Name = name;
                    if (announced) g.Announcement = announcement;
                    GroupChanged(g);
                    if (renamed) SystemMessage(g, $"{Who(g, a)} 将群名改为“{name}”");
                    if (announced && announcement.Trim().Length > 0) SystemMessage(g, $"{Who(g, a)} 更新了群公告");
                    break;
                }
                case "remove": {
                    OwnerOnly();
                    var target = ActiveMember(g, Api.Str(body, "accountId"));
                    if (target == a) throw new ApiError(409, "owner_cannot_leave");
                    Leave(g, target.Id);
                    GroupChanged(g, target.Id);
                    SystemMessage(g, $"{Who(g, a)} 将 {target.DisplayName} 移出了群聊");
                    break;
                }
                case "transfer": {
                    OwnerOnly();
                    var target = ActiveMember(g, Api.Str(body, "accountId"));
                    if (target == a) throw new ApiError(409, "already_owner");
                    g.OwnerId = target.Id;
                    GroupChanged(g);
                    SystemMessage(g, $"{Who(g, a)} 将群主转让给了 {Who(g, target)}");
                    break;
                }
                case "invite": {
                    var invited = Ids(body, "memberIds").Where(id => !(g.Members.TryGetValue(id, out var m) && m.Active)).Select(id => Friend(a, id)).ToList();
                    if (Ids(body, "memberIds").Length == 0) throw new ApiError(400, "members_required");
                    if (g.Members.Count(m => m.Value.Active) + invited.Count > MaxGroup && g != community) throw new ApiError(413, "group_too_large");
                    if (g.Approval && !owner) {
                        foreach (var x in invited.Where(x => !g.Pending.Any(p => p.Account == x.Id))) g.Pending.Add((x.Id, a.Id));
                        GroupChanged(g);
                    } else if (invited.Count > 0) {
                        foreach (var x in invited) Join(g, x);
                        GroupChanged(g);
                        SystemMessage(g, $"{Who(g, a)} 邀请 {string.Join("、", invited.Select(x => x.DisplayName))} 加入了群聊");
                    }
                    break;
                }
                case "approve": {
                    OwnerOnly();
                    string id = Api.Str(body, "accountId");
                    int index = g.Pending.FindIndex(p => p.Account == id);
                    if (index < 0) throw new ApiError(404, "invite_not_found");
                    var (invitee, inviter) = g.Pending[index];
                    if (Bool(body, "accept") == true) {
                        Join(g, accounts[invitee]);
                        GroupChanged(g);
                        SystemMessage(g, $"{accounts[inviter].DisplayName} 邀请 {accounts[invitee].DisplayName} 加入了群聊");
                    } else { g.Pending.RemoveAt(index); GroupChanged(g); }
                    break;
                }
                case "dissolve": {
                    OwnerOnly();
                    if (g == community) throw new ApiError(403, "forbidden");
                    SystemMessage(g, "群聊已解散");
                    var members = g.Members.Where(m => m.Value.Active).Select(m => m.Key).ToArray();
                    foreach (var id in members) Leave(g, id);
                    g.Closed = true; g.Pending.Clear();
                    GroupChanged(g, members);
                    break;
                }
                case "leave": {
                    if (owner) throw new ApiError(409, "owner_must_transfer");
                    Leave(g, a.Id);
                    GroupChanged(g, a.Id);
                    SystemMessage(g, $"{a.DisplayName} 退出了群聊");
                    break;
                }
                default: throw new ApiError(400, "invalid_action");
            }
            g.Log.Add(key, fingerprint, action);
            return GroupOf(a, g);
        }

        // ---------- /v1/events ----------
        /// <summary>The client sends {"type":"authenticate","token"} first; the server answers
        /// {"type":"ready"}, then {"type":"sync.available"} whenever the account's feed or profile
        /// changes. A bad token or a revoked device closes with 4401.</summary>
        static async Task Events(HttpContext c) {
            if (!c.WebSockets.IsWebSocketRequest) { await Api.Write(c, 400, new { code = "websocket_required" }); return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[16 * 1024];
            Listener listener = null; string account = null;
            try {
                using (var first = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted)) {
                    first.CancelAfter(TimeSpan.FromSeconds(10));
                    string frame = await Receive(ws, buffer, first.Token);
                    string token = null;
                    try { var o = frame == null ? null : JsonNode.Parse(frame) as JsonObject; if (o != null && Api.Str(o, "type") == "authenticate") token = Api.Str(o, "token"); } catch (JsonException) { }
                    lock (Gate) if (token != null && byToken.TryGetValue(token, out var d) && !d.Revoked) {
                        listener = new Listener { DeviceId = d.Id }; account = d.AccountId;
                        (listeners.TryGetValue(account, out var list) ? list : listeners[account] = new()).Add(listener);
                    }
                }
                if (listener == null) { await ws.CloseAsync((WebSocketCloseStatus)4401, "unauthorized", CancellationToken.None); return; }
                await SendText(ws, "{\"type\":\"ready\"}", c.RequestAborted);
                var closed = Drain(ws, buffer, c.RequestAborted);
                while (true) {
                    var woken = listener.Wake.Reader.WaitToReadAsync(c.RequestAborted).AsTask();
                    if (await Task.WhenAny(woken, closed) == closed || !await woken) break;
                    listener.Wake.Reader.TryRead(out _);
                    if (listener.Revoked) { await ws.CloseAsync((WebSocketCloseStatus)4401, "revoked", CancellationToken.None); break; }
                    await SendText(ws, "{\"type\":\"sync.available\"}", c.RequestAborted);
                }
                if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            } catch (Exception e) when (e is WebSocketException or OperationCanceledException or InvalidDataException) {
            } finally {
                if (listener != null) lock (Gate) listeners[account].Remove(listener);
            }
        }
        /// <summary>One text message of at most 16 KiB, or null when the peer closes.</summary>
        static async Task<string> Receive(WebSocket ws, byte[] buffer, CancellationToken token) {
            using var text = new MemoryStream();
            WebSocketReceiveResult r;
            do {
                r = await ws.ReceiveAsync(buffer, token);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                if (r.MessageType != WebSocketMessageType.Text || text.Length + r.Count > buffer.Length) throw new InvalidDataException();
                text.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(text.ToArray());
        }
        /// <summary>Reads (and ignores) whatever the client sends until it closes.</summary>
        static async Task Drain(WebSocket ws, byte[] buffer, CancellationToken token) {
            try { while (await Receive(ws, buffer, token) != null) { } } catch (Exception e) when (e is WebSocketException or OperationCanceledException or InvalidDataException) { }
        }
        static Task SendText(WebSocket ws, string text, CancellationToken token) => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, token);

        // ---------- for the garden (Garden.GiftRecipient / GiftSent) ----------
        /// <summary>The friend on the other side of a direct conversation the sender is in, while
        /// neither blocks the other; null otherwise (groups included).</summary>
        static string GiftRecipient(string from, string conversationId) {
            lock (Gate) {
                var c = conversations.GetValueOrDefault(conversationId ?? "");
                if (c == null || c.Kind != "direct" || !c.Parties.Contains(from)) return null;
                string peer = c.Parties.First(p => p != from);
                return Friends(from, peer) ? peer : null;
            }
        }
        /// <summary>A gift that went through shows in the chat: a gardenGift card for seeds and fruit,
        /// a plain line for anything else (fertilizer).</summary>
        static void GiftSent(string from, string conversationId, string kind, string species, string name) {
            try {
                if (kind is "seed" or "fruit" && !string.IsNullOrEmpty(species))
                    Post(conversationId, from, $"送你{name}{(kind == "seed" ? "种子" : "")} ×1", m => m.gardenGift = new GiftCard { kind = kind, species = species, name = name, quantity = 1 });
                else Post(conversationId, from, $"送你{name} ×1");
            } catch (ApiError) { }
        }

        // ---------- for the other areas (poker, battle pets) ----------
        /// <summary>Posts a message as senderAccountId into a conversation (the sender must be allowed
        /// to write there: ApiError otherwise) and emits message.created. fill sets the card fields
        /// (pokerInvite, battleInvite, gardenGift...); text is the preview line.</summary>
        public static ChatMessage Post(string conversationId, string senderAccountId, string text, Action<ChatMessage> fill = null) {
            lock (Gate) {
                var c = Conv(conversationId);
                CheckSender(c, senderAccountId);
                var m = new ChatMessage { senderAccountId = senderAccountId, senderName = SenderName(c, senderAccountId), text = Text(text), kind = "text" };
                fill?.Invoke(m);
                return Append(c, m);
            }
        }
        /// <summary>Changes a stored message (e.g. a battle invite's status) and emits message.updated
        /// to everyone in the conversation. id, conversationId and seq stay.</summary>
        public static ChatMessage Update(string conversationId, string messageId, Action<ChatMessage> change) {
            lock (Gate) {
                var c = Conv(conversationId);
                var m = c.Messages.FirstOrDefault(x => x.id == messageId) ?? throw new ApiError(404, "message_not_found");
                string id = m.id, seq = m.seq;
                change(m);
                m.id = id; m.seq = seq; m.conversationId = c.Id;
                foreach (var to in Audience(c)) Emit(to, "message.updated", m);
                return m;
            }
        }
        /// <summary>An account's friends: id, direct conversation, and whether either side blocks.</summary>
        public static List<(string AccountId, string ConversationId, bool Blocked)> Friends(string accountId) {
            lock (Gate) return accounts.TryGetValue(accountId ?? "", out var a)
                ? a.Friends.Select(f => (f.Key, f.Value.ConversationId, !Friends(a.Id, f.Key))).ToList() : new();
        }
        /// <summary>The MailAccount shape of an account (PokerSeat.account, battle results), or null.</summary>
        public static AccountView Profile(string accountId) { lock (Gate) return accounts.TryGetValue(accountId ?? "", out var a) ? View(a) : null; }
        public static string DirectConversation(string a, string b) { lock (Gate) return accounts.TryGetValue(a ?? "", out var x) && x.Friends.TryGetValue(b ?? "", out var l) ? l.ConversationId : null; }
        /// <summary>Who is in a conversation now: both parties, or the current group members.</summary>
        public static List<string> Members(string conversationId) { lock (Gate) return conversations.TryGetValue(conversationId ?? "", out var c) ? Audience(c).ToList() : new(); }
        /// <summary>New accounts, one per display name, all friends of each other, each with one device
        /// ("fixture"): their login results (MailAuthResult).</summary>
        public static List<AuthResult> CreateFriends(params string[] displayNames) {
            lock (Gate) {
                string tag = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                var made = displayNames.Select((name, i) => NewAccount($"fixture-{tag}-{i + 1}", Token(), name)).ToList();
                foreach (var x in made) foreach (var y in made) if (x != y) MakeFriends(x, y);
                return made.Select(a => { var d = NewDevice(a, Guid.NewGuid().ToString(), "fixture", "windows"); return new AuthResult { account = View(a), device = View(d), deviceToken = d.Token }; }).ToList();
            }
        }
        /// <summary>GroupChatTests' group-fixture.json: three new mutual friends and the community.</summary>
        static object GroupFixture(string origin) {
            var auths = CreateFriends("帕瓦", "小西", "小林");
            lock (Gate) return new { origin, communityId = community.Id, communityOwnerId = official.Id, auths };
        }
    }
}
