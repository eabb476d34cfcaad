/*
 * A messaging client that keeps a local store in step with an HTTPS server. A background polling
 * loop and a WebSocket loop run side by side, and the WebSocket loop only wakes the polling loop.
 * Each polling pass runs under one semaphore and does a full sync: it bootstraps when needed,
 * pages through events, fills message gaps, sends the outbox and then reports receipts. UI methods
 * queue messages and record read marks through the store right away. Draft and chat-selection
 * edits are held in memory and saved on a short timer instead. Every store write goes through one
 * lock and fails once the client's lifetime is cancelled, so StopAsync can wait for the last write
 * before teardown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PowerDesktop {
    internal sealed class MessengerClient : IDisposable {
        /// <summary>
        /// Raised from whichever thread changed state, including the background loops, so handlers
        /// cannot assume they run on the UI thread.
        /// </summary>
        internal event Action Changed;
        private readonly MessengerStore store;
        private readonly HttpClient http;
        /// <summary>
        /// Serializes every store write and the UI-state flush. StopAsync briefly takes it to wait
        /// out a write that is already running.
        /// </summary>
        private readonly object mutationGate = new object();
        /// <summary>
        /// Has a maximum count of 1, so several Wake calls made before the loop waits collapse into
        /// one early wakeup.
        /// </summary>
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Serializes SyncOnce with group commands, avatar and nickname changes, so their results
        /// never interleave with a sync pass. StopAsync checks that it can be taken before
        /// returning.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards draftChanges, selectedChat, uiRevision and uiStopped.
        /// </summary>
        private readonly object uiGate = new object();
        /// <summary>
        /// Pending draft text per conversation that has not yet been written to the store. Snapshot
        /// overlays it so readers see it immediately.
        /// </summary>
        private readonly Dictionary<string, string> draftChanges = new Dictionary<string, string>();
        internal readonly string ProfileDirectory;
        private string selectedChat;
        /// <summary>
        /// Bumped on every pending UI edit and after every flush. Snapshot compares it before and
        /// after reading the store to detect a race.
        /// </summary>
        private long uiRevision;
        private readonly Timer uiSave;
        private bool uiStopped;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// When a handler is injected, the socket loop never starts and the polling loop waits 1
        /// second instead of 60.
        /// </summary>
        private readonly bool testTransport;
        private readonly object mediaGate = new object();
        private readonly Dictionary<string, byte[]> mediaCache = new Dictionary<string, byte[]>();
        private string status = "未登录";
        private MailAuth auth;
        private Task runner;
        private Task socketRunner;
        /// <summary>
        /// Completed with true when the socket reports ready, or with false after a failed attempt.
        /// Run waits on it for at most 5 seconds before a sync, and once set it stays set, so later
        /// passes don't wait.
        /// </summary>
        private readonly TaskCompletionSource<bool> firstSocketAttempt = new TaskCompletionSource<bool>();
        private ClientWebSocket activeSocket;
        /// <summary>
        /// Read by both background loops. A 401 response, a close code of 4401, a revoke event or
        /// revoking this device sets it, which stops syncing and reconnecting.
        /// </summary>
        private volatile bool revoked;
        /// <summary>
        /// UTC ticks before which no request may start. A 429 response sets it, and it is accessed
        /// through Interlocked.
        /// </summary>
        private long retryNotBefore;
        private void Notify() { var a = Changed; if (a != null) a(); }
        private void SetStatus(string value) { if (value != status) { status = value; Notify(); } }
        internal MessengerClient(string directory) : this(directory, null) { }
        /// <summary>
        /// Passing a handler replaces the real HTTP stack and disables the WebSocket loop.
        /// </summary>
        internal MessengerClient(string directory, HttpMessageHandler transport) {
            testTransport = transport != null;
            // No socket loop will ever complete this, so it is resolved up front to keep Run from
            // waiting 5 seconds on each pass.
            if (testTransport) firstSocketAttempt.TrySetResult(false);
            ProfileDirectory = directory; store = new MessengerStore(directory);
            uiSave = new Timer(delegate {
                // If a save fails, it is retried after 2 seconds unless StopUiSave has already
                // stopped the timer.
                try { FlushUiState(); } catch (Exception) { lock (uiGate) { if (!uiStopped) uiSave.Change(2000, Timeout.Infinite); } }
            }, null, Timeout.Infinite, Timeout.Infinite);
            // A credential that can't be decrypted leaves the client unconfigured with a re-login
            // status. The field is set directly because nobody can have subscribed yet.
            try {
                auth = store.LoadAuth();
            } catch (InvalidDataException) {
                auth = null;
                status = "登录凭据无法解密，请重新登录。";
            }
            // Redirects and cookies are off. The 65-second timeout and the 16 MiB buffer limit
            // apply to every request, including injected test handlers.
            http = new HttpClient(transport ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(65), MaxResponseContentBufferSize = 16 * 1024 * 1024 };
            // This is a process-wide setting that adds TLS 1.2 for every connection in the
            // process, not just this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The result is discarded: this only validates the saved server and throws
            // ArgumentException if it isn't an acceptable HTTPS origin.
            if (auth != null) { NormalizeServer(auth.server); status = "正在连接"; }
        }
        internal string Status { get { return status; } }
        internal bool Configured { get { return auth != null; } }
        internal string Server { get { return auth != null ? auth.server : ""; } }
        internal string DeviceId { get { return auth != null ? auth.deviceId : ""; } }
        internal string AccountId { get { return auth != null ? auth.accountId : ""; } }
        /// <summary>
        /// The store snapshot is read outside uiGate. If a flush or edit bumped uiRevision in the
        /// meantime, the overlay could double-apply or miss values, so the loop retries. The
        /// continue inside the lock releases it before retrying.
        /// </summary>
        internal MailState Snapshot() { long base0; MailState v; while (true) { lock (uiGate) { base0 = uiRevision; } MailState s = store.Snapshot(); lock (uiGate) { if (base0 != uiRevision) continue; foreach (var kv in draftChanges) s.drafts[kv.Key] = kv.Value; if (selectedChat != null) s.activeConversation = selectedChat; v = s; } break; } return v; }
        /// <summary>
        /// Copies the pending edits under uiGate, writes them inside the mutation lock, then
        /// removes only the entries that are unchanged since the copy. Edits made during the write
        /// stay pending.
        /// </summary>
        internal void FlushUiState() {
            lock (mutationGate) {
                Dictionary<string, string> drafts; string selected;
                lock (uiGate) { drafts = new Dictionary<string, string>(draftChanges); selected = selectedChat; }
                // Nothing is pending, so no store write happens.
                if (drafts.Count == 0 && selected == null) return;
                store.Change(delegate(MailState s) { foreach (var kv in drafts) s.drafts[kv.Key] = kv.Value; if (selected != null) s.activeConversation = selected; });
                // The revision bump forces any Snapshot that straddled this write to retry, so it
                // doesn't show stale store data without the overlay.
                lock (uiGate) { foreach (var kv in drafts) { string v; if (draftChanges.TryGetValue(kv.Key, out v) && v == kv.Value) draftChanges.Remove(kv.Key); } if (selectedChat == selected) selectedChat = null; uiRevision++; }
            }
        }
        /// <summary>
        /// Stops the debounce timer for good and then writes whatever is still pending. Later Draft
        /// and SelectChat calls are ignored.
        /// </summary>
        private void StopUiSave() { lock (uiGate) { if (!uiStopped) { uiStopped = true; uiSave.Change(Timeout.Infinite, Timeout.Infinite); } } FlushUiState(); }
        /// <summary>
        /// Throws OperationCanceledException after shutdown begins, so background work can't write
        /// to the store once StopAsync holds and releases the lock.
        /// </summary>
        private void Mutate(Action<MailState> change) { lock (mutationGate) { lifetime.Token.ThrowIfCancellationRequested(); store.Change(change); } }
        /// <summary>
        /// Same as Mutate, but the change runs only when the predicate holds. The result reports
        /// whether it ran.
        /// </summary>
        private bool MutateIf(Func<MailState, bool> needed, Action<MailState> change) { lock (mutationGate) { lifetime.Token.ThrowIfCancellationRequested(); return store.ChangeIf(needed, change); } }

        /// <summary>
        /// Only the first call starts the loop; later calls do nothing.
        /// </summary>
        internal void Start() { if (runner == null) runner = Task.Run(Run); }
        /// <summary>
        /// Checking CurrentCount first and then catching SemaphoreFullException covers the race
        /// where two callers release at once. Disposal is ignored too.
        /// </summary>
        internal void Wake() { try { if (wake.CurrentCount == 0) wake.Release(); } catch (ObjectDisposedException) { } catch (SemaphoreFullException) { } }

        /// <summary>
        /// Accepts only absolute https URLs without user info, query or fragment. Returns the
        /// origin plus the path with trailing slashes and a final /v1 removed, because Request
        /// appends /v1 itself. For example, path /api/v1/ becomes /api.
        /// </summary>
        internal static string NormalizeServer(string value) {
            Uri u; if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out u) || u.Scheme != "https" || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0) throw new ArgumentException("请输入 HTTPS 服务器地址，不含用户名、查询参数或片段。");
            var path = u.AbsolutePath.TrimEnd('/');
            if (path.EndsWith("/v1", StringComparison.Ordinal)) path = path.Substring(0, path.Length - 3);
            return u.GetLeftPart(UriPartial.Authority) + path;
        }
        /// <summary>
        /// Core HTTP call. Every request first honours the shared 429 back-off, then uses the
        /// bearer token unless anonymous. Failures become MailApiException with a status, a retry
        /// delay in seconds and an optional server code.
        /// </summary>
        private async Task<T> Request<T>(string method, string endpoint, object body = null, bool anonymous = false, string server = null, CancellationToken? requestToken = null, int reportPing = -1) {
            // The wait can be cancelled through the request token. If the back-off time has
            // already passed, wait is zero or negative and there is no delay.
            var token = requestToken ?? lifetime.Token; long blockedUntil = Interlocked.Read(ref retryNotBefore); long wait = blockedUntil - DateTime.UtcNow.Ticks;
            if (wait > 0) await Task.Delay(TimeSpan.FromTicks(wait), token).ConfigureAwait(false);
            var origin = server ?? (auth != null ? auth.server : "");
            if (string.IsNullOrEmpty(origin)) throw new InvalidOperationException("请先连接服务器。");
            var req = new HttpRequestMessage(new HttpMethod(method), origin + "/v1" + endpoint);
            try {
            if (!anonymous) { if (auth == null) throw new InvalidOperationException("请先连接服务器。"); req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.token); }
            req.Headers.TryAddWithoutValidation("X-Power-Chat", "2");
            // The ping header is sent only when the caller passes a non-negative value.
            if (reportPing >= 0) req.Headers.TryAddWithoutValidation("X-Power-Ping", reportPing.ToString());
            if (body != null) req.Content = new StringContent(MessengerStore.Json().Serialize(body), Encoding.UTF8, "application/json");
            using (var response = await http.SendAsync(req, token).ConfigureAwait(false)) {
            if (!response.IsSuccessStatusCode) {
                int after = 30; RetryConditionHeaderValue retry = response.Headers.RetryAfter;
                // Retry-After can be a delta or an absolute date and defaults to 30 seconds. For
                // example, a delta of 2.3 seconds rounds up to 3, and a date already in the past
                // gives a negative value that the next line raises to 1.
                if (retry != null) { if (retry.Delta != null) after = (int)Math.Ceiling(retry.Delta.Value.TotalSeconds); else if (retry.Date != null) after = (int)Math.Ceiling((retry.Date.Value - DateTimeOffset.UtcNow).TotalSeconds); }
                // Keeps the retry delay between 1 second and one day.
                after = Math.Max(1, Math.Min(86400, after));
                // A 401 on an authenticated call marks the device revoked, which stops both
                // background loops. Anonymous calls never do this.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !anonymous) { revoked = true; }
                // A 429 delays every later request made through this client, not only this
                // endpoint.
                if (response.StatusCode == (HttpStatusCode)429) Interlocked.Exchange(ref retryNotBefore, DateTime.UtcNow.AddSeconds(after).Ticks);
                string failureCode = "";
                // The error body is parsed on a best-effort basis. Only a string code shorter than
                // 100 characters is kept, and any parse failure leaves the code empty.
                try { var err = MessengerStore.Json().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); object code; if (err != null && err.TryGetValue("code", out code) && code is string && ((string)code).Length < 100) failureCode = (string)code; } catch { }
                throw new MailApiException((int)response.StatusCode, after, failureCode);
            }
            // Even when the caller passed its own linked token, a response that arrives after
            // shutdown is dropped here. An empty or whitespace body yields default(T), which is
            // null for reference types.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false); lifetime.Token.ThrowIfCancellationRequested();
            return String.IsNullOrWhiteSpace(text) ? default(T) : MessengerStore.Json().Deserialize<T>(text);
            }
            } finally { req.Dispose(); }
        }
        /// <summary>
        /// Every call is capped at 8 seconds and also ends on shutdown. Only API errors are
        /// translated, with an empty code becoming unavailable; cancellations pass through
        /// unchanged.
        /// </summary>
        internal async Task<GardenReply> GardenRequest(string path, object body) {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                linked.CancelAfter(TimeSpan.FromSeconds(8));
                try {
                    return await Request<GardenReply>(body == null ? "GET" : "POST", "/garden" + path, body, false, null, linked.Token).ConfigureAwait(false);
                } catch (MailApiException e) {
                    throw new GardenApiException(e.Status, String.IsNullOrEmpty(e.Code) ? "unavailable" : e.Code);
                }
            }
        }
        /// <summary>
        /// Capped at 12 seconds. Any POST wakes the sync loop so the resulting server state is
        /// pulled soon.
        /// </summary>
        internal async Task<T> BattlePets<T>(string path, object body = null) {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                linked.CancelAfter(TimeSpan.FromSeconds(12));
                T result = await Request<T>(body == null ? "GET" : "POST", "/battle-pets" + path, body, false, null, linked.Token).ConfigureAwait(false);
                if (body != null) Wake();
                return result;
            }
        }
        /// <summary>
        /// Uses the same 8-second cap and error mapping as GardenRequest, and forwards the optional
        /// ping value to the request header.
        /// </summary>
        internal async Task<PokerSnapshot> Poker(string path, object body, int reportPing = -1) {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                linked.CancelAfter(TimeSpan.FromSeconds(8));
                try { return await Request<PokerSnapshot>(body == null ? "GET" : "POST", "/poker" + path, body, false, null, linked.Token, reportPing).ConfigureAwait(false); }
                catch (MailApiException e) { throw new PokerApiException(e.Status, String.IsNullOrEmpty(e.Code) ? "unavailable" : e.Code); }
            }
        }
        internal void SetDnd(bool enabled) { Mutate(s => s.dnd = enabled); Notify(); }
        internal string Queue(string conversation, string text) { return QueueMedia(conversation, text, "text", null, null); }
        internal string QueueSticker(string conversation, string id) { return QueueMedia(conversation, MessengerMedia.StickerText(id), "sticker", id, null); }
        /// <summary>
        /// 1048576 bytes is a 1 MiB limit on the declared image size. The image must also carry
        /// inline base64 data.
        /// </summary>
        internal string QueueImage(string conversation, MailImage image) { if (image == null || image.size > 1048576 || image.dataBase64 == null) throw new ArgumentException("图片无效。"); return QueueMedia(conversation, "[图片]", "image", null, image); }
        /// <summary>
        /// Validates the text, checks that the conversation is a contact that isn't blocked, and
        /// appends an outbox entry with a fresh client id. It then wakes the loop so SendOutbox
        /// picks the entry up.
        /// </summary>
        private string QueueMedia(string conversation, string text, string kind, string stickerId, MailImage image, string[] mentions = null, string replyTo = null) {
            MessengerStore.ValidateText(text); if (auth == null) throw new InvalidOperationException("请先连接服务器。");
            // Pending draft edits are written first. Otherwise the Snapshot overlay would keep
            // showing the old draft over the empty draft set below.
            FlushUiState();
            string id = Guid.NewGuid().ToString();
            Mutate(s => {
                var friend = ChatGroups.Contacts(s).FirstOrDefault(x => x.conversationId == conversation);
                if (friend == null || friend.blocked) throw new InvalidOperationException("当前好友无法通信。");
                // The limit counts image entries across all conversations, including entries
                // already marked with an error.
                if (kind == "image" && s.outbox.Count(x => x.kind == "image") >= 10) throw new InvalidOperationException("已有 10 张图片等待发送，请等发送完成后再添加。");
                s.outbox.Add(new MailOutbox { mentions = mentions ?? new string[0], replyTo = replyTo, conversationId = conversation, clientMessageId = id, text = text, kind = kind, stickerId = stickerId, image = image, createdAt = DateTimeOffset.UtcNow.ToString("o") });
                // Only text messages clear the conversation's draft; stickers and images leave it
                // as it is.
                if (kind == "text") s.drafts[conversation] = "";
            }); Notify(); Wake(); return id;
        }
        internal string QueueGroup(string conversation, string text, string[] mentions, string replyTo) { return QueueMedia(conversation, text, "text", null, null, mentions, replyTo); }
        /// <summary>
        /// A null id creates a group; otherwise the body is posted as an action on that group. The
        /// returned group is applied locally under the operation lock.
        /// </summary>
        internal async Task<MailGroup> GroupCommand(string id, object body) {
            await operation.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try {
                var g = await Request<MailGroup>("POST", id == null ? "/groups" : "/groups/" + Uri.EscapeDataString(id) + "/actions", body).ConfigureAwait(false);
                Mutate(s => ChatGroups.Apply(s, g)); Notify(); Wake(); return g;
            } finally { operation.Release(); }
        }
        internal async Task<MailImage> Avatar(string id) { return await Request<MailImage>("GET", "/avatars/" + Uri.EscapeDataString(id)).ConfigureAwait(false); }
        internal async Task SetAvatar(string id, MailImage image) {
            await operation.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try {
                await Request<object>("PUT", "/avatars/" + Uri.EscapeDataString(id), new { mimeType = image.mimeType, dataBase64 = image.dataBase64 }).ConfigureAwait(false);
                // Only changing your own avatar updates the stored hash; other ids change only on
                // the server.
                if (id == AccountId) Mutate(s => s.avatarHash = image.sha256);
                Notify(); Wake();
            } finally { operation.Release(); }
        }
        /// <summary>
        /// Resolves image bytes in this order: expired images throw 410, inline data is decoded,
        /// then the in-memory cache, then the server. Fetched bytes must match the declared size
        /// and SHA-256 hash before they are cached.
        /// </summary>
        internal async Task<byte[]> ImageBytes(string conversation, string id, MailImage image) {
            if (image.expired) throw new MailApiException(410, 0, "");
            if (image.dataBase64 != null) return Convert.FromBase64String(image.dataBase64);
            lock (mediaGate) { byte[] cached; if (mediaCache.TryGetValue(id, out cached)) return cached; }
            MailImage result = await Request<MailImage>("GET", "/conversations/" + Uri.EscapeDataString(conversation) + "/images/" + Uri.EscapeDataString(id)).ConfigureAwait(false);
            // 1398104 is the base64 length of 1 MiB: ceil(1048576 / 3) * 4 = 349526 * 4.
            if (result.dataBase64 == null || result.dataBase64.Length > 1398104) throw new InvalidDataException("图片数据无效。");
            byte[] bytes = Convert.FromBase64String(result.dataBase64);
            if (bytes.Length != image.size || bytes.Length > 1048576 || MessengerMedia.Hash(bytes) != image.sha256) throw new InvalidDataException("图片校验未通过。");
            // At 48 entries the whole cache is cleared instead of evicting one entry, so memory
            // stays bounded.
            lock (mediaGate) { if (mediaCache.Count >= 48) mediaCache.Clear(); mediaCache[id] = bytes; }
            return bytes;
        }
        internal void Draft(string conversation, string text) {
            // Text over 1000 code points is dropped silently, and no error is reported.
            if (MessengerStore.CodePoints(text) > 1000) return;
            MailState s = Snapshot(); String old;
            // Drafts for unknown conversations, and drafts equal to what Snapshot already shows,
            // are ignored.
            if (!ChatGroups.Contacts(s).Any(f => f.conversationId == conversation) || (s.drafts.TryGetValue(conversation, out old) && old == text)) return;
            // Every edit restarts the 350 ms timer, so typing is saved once it pauses.
            lock (uiGate) { if (uiStopped) return; draftChanges[conversation] = text; uiRevision++; uiSave.Change(350, Timeout.Infinite); }
        }
        /// <summary>
        /// Same debounced path as Draft. The newest selection wins, and nothing is recorded after
        /// StopUiSave.
        /// </summary>
        internal void SelectChat(string conversation) {
            if (Snapshot().activeConversation == conversation) return;
            lock (uiGate) { if (uiStopped) return; selectedChat = conversation; uiRevision++; uiSave.Change(350, Timeout.Infinite); }
        }
        /// <summary>
        /// Writes, notifies and wakes only when through is ahead of the current read position, so
        /// repeated calls with the same value cost nothing.
        /// </summary>
        internal void MarkChatViewed(string conversation, string through) { if (MutateIf(s => MessengerStore.Compare(through, MessengerStore.ReadThrough(s, conversation)) > 0, s => MessengerStore.MarkChatViewed(s, conversation, through))) { Notify(); Wake(); } }
        internal void MarkViewed(string conversation, string seq) { Mutate(s => MessengerStore.MarkViewed(s, conversation, seq)); Notify(); Wake(); }
        internal async Task<MailCode> FriendCode() { return await Request<MailCode>("GET", "/friend-invite").ConfigureAwait(false); }
        internal async Task<MailDevices> Devices() { return await Request<MailDevices>("GET", "/devices").ConfigureAwait(false); }
        /// <summary>
        /// Revoking this device's own id stops the background loops and asks the user to log in
        /// again.
        /// </summary>
        internal async Task RevokeDevice(string id) { await Request<object>("DELETE", "/devices/" + Uri.EscapeDataString(id)).ConfigureAwait(false); if (id == DeviceId) { revoked = true; SetStatus("本设备已撤销，请重新登录。"); } }
        internal async Task RequestFriend(string code) { if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("请输入好友邀请码。"); await Request<MailRequest>("POST", "/friend-requests", new { code }).ConfigureAwait(false); Wake(); }
        internal async Task Decide(string id, string decision) { await Request<MailRequest>("PATCH", "/friend-requests/" + Uri.EscapeDataString(id), new { decision }).ConfigureAwait(false); Wake(); }
        /// <summary>
        /// The local friend entry is updated only when the response names the same account. Either
        /// way the loop is woken to sync.
        /// </summary>
        internal async Task FriendPreference(string accountId, bool muted, bool blocked) { var updated = await Request<MailFriend>("PATCH", "/friends/" + Uri.EscapeDataString(accountId), new { muted, blocked }).ConfigureAwait(false); if (updated != null && updated.account != null && updated.account.id == accountId) { Mutate(s => { var f = s.friends.FirstOrDefault(x => x.account.id == accountId); if (f != null) { f.muted = updated.muted; f.blocked = updated.blocked; } }); Notify(); } Wake(); }
        internal async Task SetNickname(string name) {
            if (name == null) name = ""; name = name.Trim(); ValidateName(name, false);
            await operation.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try {
                var me = await Request<MailBootstrap>("PATCH", "/me", new { displayName = name }).ConfigureAwait(false);
                // A response for a different account is rejected before anything is stored.
                if (me.account == null || me.account.id != auth.accountId) throw new InvalidDataException("昵称响应身份不匹配。");
                Mutate(s => s.displayName = me.account.displayName); Notify(); Wake();
            } finally { operation.Release(); }
        }
        internal async Task SetAlias(string id, string value) { if (value == null) value = ""; value = value.Trim(); ValidateName(value, true); await Request<MailFriend>("PATCH", "/friends/" + Uri.EscapeDataString(id), new { alias = value }).ConfigureAwait(false); Wake(); }
        /// <summary>
        /// A nickname is required and an alias may be empty. Both are limited to 40 code points,
        /// must not contain control characters, and must have every surrogate correctly paired.
        /// </summary>
        private static void ValidateName(string name, bool optional) {
            if ((!optional && String.IsNullOrWhiteSpace(name)) || MessengerStore.CodePoints(name) > 40) throw new ArgumentException("昵称需要 1–40 个字符；好友备注可留空。");
            foreach (char c in name) if (Char.IsControl(c)) throw new ArgumentException("名字不能包含换行或控制字符。");
            for (int i = 0; i < name.Length; i++) {
                // A high surrogate must be followed directly by a low one, which the increment
                // skips over. A high surrogate at the end, or a low surrogate standing alone,
                // throws.
                if (Char.IsHighSurrogate(name[i])) { if (++i >= name.Length || !Char.IsLowSurrogate(name[i])) throw new ArgumentException("名字字符不完整。"); }
                else if (Char.IsLowSurrogate(name[i])) throw new ArgumentException("名字字符不完整。");
            }
        }
        /// <summary>
        /// SendOutbox skips entries with an error, so clearing it puts the entry back in the queue
        /// for the next pass.
        /// </summary>
        internal void RetryFailed(string clientId) { Mutate(s => { var q = s.outbox.FirstOrDefault(x => x.clientMessageId == clientId); if (q != null) q.error = ""; }); Wake(); Notify(); }

        /// <summary>
        /// Each pass ensures the socket loop is running, waits up to 5 seconds for its first
        /// attempt, and runs SyncOnce. It then sleeps until Wake or until the delay ends; the delay
        /// depends on the outcome.
        /// </summary>
        private async Task Run() {
            int failures = 0; Random jitter = new Random();
            while (!lifetime.IsCancellationRequested) {
                int delay = testTransport ? 1 : 60;
                if (auth != null && !revoked) {
                    if (!testTransport) {
                        // Restarts the socket loop whenever it has ended, for example after a
                        // revoke is cleared or after the credential changes.
                        if (socketRunner == null || socketRunner.IsCompleted) socketRunner = Task.Run(SocketLoop);
                    }
                    try { await Task.WhenAny(firstSocketAttempt.Task, Task.Delay(5000, lifetime.Token)).ConfigureAwait(false); await SyncOnce().ConfigureAwait(false); failures = 0; SetStatus("已连接"); Notify(); }
                    catch (OperationCanceledException) { if (lifetime.IsCancellationRequested) break; SetStatus("连接超时，信件保留在本机"); failures++; }
                    catch (MailApiException e) {
                        // A 410 resets the bootstrapped flag so the next pass rebuilds from a full
                        // bootstrap after 1 second. A 401 waits 60 seconds without counting a
                        // failure. Other errors use the server's 429 delay or min(30,
                        // 2^min(failures,5)): 2, 4, 8, 16 and then 30 seconds.
                        if (e.Status == 410) { Mutate(s => s.bootstrapped = false); delay = 1; }
                        else if (e.Status == 401) { SetStatus(e.Message); delay = 60; }
                        else { SetStatus(e.Message); failures++; delay = e.Status == 429 ? e.RetrySeconds : Math.Min(30, 1 << Math.Min(failures, 5)); }
                    }
                    catch (Exception) { SetStatus("暂时离线，信件保留在本机"); failures++; }
                }
                // A pass that left the delay at 60 with failures counted, such as a timeout or
                // network error, backs off as min(30, 2^(failures-1)): 1, 2, 4, 8, 16 and then 30
                // seconds.
                if (failures > 0 && delay == 60) delay = Math.Min(30, 1 << Math.Min(failures - 1, 5));
                // Up to 299 ms of random jitter is added only while failing. A Wake ends the wait
                // early, and a timeout simply starts the next pass.
                try { await wake.WaitAsync(TimeSpan.FromMilliseconds(delay * 1000 + (failures > 0 ? jitter.Next(300) : 0)), lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        /// <summary>
        /// The order matters: local state catches up first, queued messages are sent next, and
        /// receipts come last so they cover what this pass received.
        /// </summary>
        internal async Task SyncOnce() {
            await operation.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try { await Synchronize().ConfigureAwait(false); await SendOutbox().ConfigureAwait(false); await Receipts().ConfigureAwait(false); } finally { operation.Release(); }
        }

        /// <summary>
        /// Fetches the full account state and backfills each active conversation from its
        /// contiguous point up to lastSeq. Everything is stored in one mutation, so a gap or an
        /// identity mismatch stores nothing.
        /// </summary>
        private async Task Bootstrap() {
            var boot = await Request<MailBootstrap>("GET", "/bootstrap").ConfigureAwait(false);
            if (boot.account.id != auth.accountId) throw new InvalidDataException("服务器身份不匹配。");
            var history = new List<MailMessage>();
            // Groups are added as group conversations, so the history backfill and receipts handle
            // them like direct chats.
            foreach (var g in boot.groups) boot.conversations.Add(new MailConversation { id = g.id, kind = "group", active = g.active, joinSeq = g.joinSeq, lastSeq = g.lastSeq, myReceipt = g.myReceipt });
            foreach (var c in boot.conversations.Where(ChatGroups.Active)) {
                string after = MessengerStore.Contiguous(store.Snapshot(), c.id);
                // For groups the backfill starts no earlier than joinSeq - 1. For example, joinSeq
                // 50 gives at least 49, so the first message requested is 50.
                if (c.kind == "group") after = MessengerStore.Max(after, (long.Parse(c.joinSeq) - 1).ToString());
                while (MessengerStore.Compare(after, c.lastSeq) < 0) { var page = await Request<MailPage>("GET", "/conversations/" + Uri.EscapeDataString(c.id) + "/messages?afterSeq=" + after + "&limit=100").ConfigureAwait(false);
                     // An empty page before lastSeq is reached would loop forever, so it aborts
                     // the bootstrap.
                     if (page.messages.Count == 0) throw new InvalidDataException("历史消息不完整。");
                     // Every message must be exactly the next sequence: after 7 only 8 is
                     // accepted. Any gap or message from another conversation aborts.
                     foreach (var m in page.messages) { if (m.conversationId != c.id || m.seq != MessengerStore.Increment(after)) throw new InvalidDataException("历史消息序号缺失。"); history.Add(m); after = m.seq; }
                }
            }
            Mutate(s => {
                s.profileRevision = boot.profileRevision;
                s.accountId = boot.account.id; s.username = boot.account.username; s.friendCode = boot.account.friendCode; s.displayName = boot.account.displayName;
                s.friends = boot.friends; s.requests = boot.friendRequests; s.conversations = boot.conversations; s.avatarHash = boot.account.avatarHash; s.avatarFrame = boot.account.avatarFrame;
                foreach (var g in boot.groups) ChatGroups.Apply(s, g);
                foreach (var m in history) MessengerStore.Upsert(s, m);
                // The read position becomes the maximum of the local value and the server receipt,
                // so neither side's progress is lost.
                foreach (var c in s.conversations) if (c.myReceipt != null) s.read[c.id] = MessengerStore.Max(MessengerStore.ReadThrough(s, c.id), c.myReceipt.readThroughSeq);
                s.cursor = boot.snapshotCursor; s.bootstrapped = true;
            });
        }

        /// <summary>
        /// Bootstraps when needed, rebootstraps when the profile revision changed, copies the name
        /// and avatar, pages through events, then fills message gaps per conversation.
        /// </summary>
        private async Task Synchronize() {
            if (!store.Snapshot().bootstrapped) await Bootstrap().ConfigureAwait(false);
            var me = await Request<MailBootstrap>("GET", "/me").ConfigureAwait(false);
            if (me.account == null || me.account.id != auth.accountId) throw new InvalidDataException("服务器身份不匹配。");
            if (store.Snapshot().profileRevision != me.profileRevision) await Bootstrap().ConfigureAwait(false);
            if (store.Snapshot().displayName != me.account.displayName || store.Snapshot().avatarHash != me.account.avatarHash || store.Snapshot().avatarFrame != me.account.avatarFrame) { Mutate(s => { s.displayName = me.account.displayName; s.avatarHash = me.account.avatarHash; s.avatarFrame = me.account.avatarFrame; }); Notify(); }
            string through = null;
            bool hasMore;
            do {
                string after = store.Snapshot().cursor;
                // The first page has no through value; each later page sends back the
                // throughCursor returned by the previous page.
                var page = await Request<MailSync>("GET", "/sync?after=" + after + "&limit=200" + (through == null ? "" : "&through=" + through)).ConfigureAwait(false);
                // A cursor going backwards, or a page that claims more without advancing, is
                // rejected so the loop can't spin forever.
                if (MessengerStore.Compare(page.nextCursor, after) < 0 || (page.hasMore && page.nextCursor == after)) throw new InvalidDataException("同步游标没有推进。");
                through = page.throughCursor;
                bool revoke = false;
                // A page with no events and an unchanged cursor skips the store write.
                if (page.events.Count > 0 || page.nextCursor != after) Mutate(s => {
                    string expected = after;
                    // Event cursors must rise strictly within (after, nextCursor]. For example,
                    // with after 10 and nextCursor 13, cursors 11, 12 and 13 pass, while 10 or 14
                    // throws.
                    foreach (var e in page.events) { if (MessengerStore.Compare(e.cursor, expected) <= 0 || MessengerStore.Compare(e.cursor, page.nextCursor) > 0) throw new InvalidDataException("事件顺序无效。"); MessengerStore.Apply(s, e); expected = e.cursor; if (e.type == "device.revoked" && e.data.ContainsKey("deviceId") && Convert.ToString(e.data["deviceId"]) == auth.deviceId) revoke = true; }
                    s.cursor = page.nextCursor; });
                // A revoke event for this device is turned into a 401 so Run handles it like an
                // expired login.
                if (revoke) { revoked = true; throw new MailApiException(401, 60, ""); }
                // The stored cursor is reported to the server after each page, before the next
                // page is requested.
                await Request<object>("PUT", "/devices/self/event-cursor", new { cursor = page.nextCursor }).ConfigureAwait(false);
                hasMore = page.hasMore;
            } while (hasMore);
            // lastSeq comes from the snapshot taken here. Each page must raise the contiguous
            // point, otherwise the pass throws instead of refetching the same range.
            foreach (var c in store.Snapshot().conversations.Where(ChatGroups.Active)) {
                string expected = MessengerStore.Contiguous(store.Snapshot(), c.id);
                MailPage page;
                while (MessengerStore.Compare(expected, c.lastSeq) < 0) {
                    page = await Request<MailPage>("GET", "/conversations/" + Uri.EscapeDataString(c.id) + "/messages?afterSeq=" + expected + "&limit=100").ConfigureAwait(false);
                    if (page.messages.Count == 0) throw new InvalidDataException("收件序号缺失。");
                    string before = expected;
                    Mutate(s => { foreach (var m in page.messages) { if (m.conversationId != c.id) throw new InvalidDataException("会话不匹配。"); MessengerStore.Upsert(s, m); } });
                    expected = MessengerStore.Contiguous(store.Snapshot(), c.id);
                    if (MessengerStore.Compare(expected, before) <= 0) throw new InvalidDataException("收件缺口尚未补齐。");
                }
            }
        }

        /// <summary>
        /// Sends each entry without an error, choosing the endpoint and body by kind, and checks
        /// that the echoed message matches. A 400, 403, 404, 409 or 413 marks the entry with an
        /// error so it stops retrying; any other failure propagates and ends the pass with the
        /// entry still queued.
        /// </summary>
        private async Task SendOutbox() {
            // The array is a copy, so entries queued during sending wait for the next pass.
            var queued = store.Snapshot().outbox.Where(x => string.IsNullOrEmpty(x.error)).ToArray();
            foreach (var item in queued) {
                try {
                    string endpoint = "/messages"; object body;
                    if (item.kind == "image") { endpoint = "/image-messages"; body = new { clientMessageId = item.clientMessageId, image = new { mimeType = item.image.mimeType, dataBase64 = item.image.dataBase64 } }; }
                    else if (item.kind == "sticker") body = new { clientMessageId = item.clientMessageId, text = item.text, kind = "sticker", stickerId = item.stickerId };
                    else if ((item.mentions != null && item.mentions.Length > 0) || !string.IsNullOrEmpty(item.replyTo)) { var body2 = new Dictionary<string, object> { { "clientMessageId", item.clientMessageId }, { "text", item.text } }; if (item.mentions != null && item.mentions.Length > 0) body2["mentions"] = item.mentions; if (!string.IsNullOrEmpty(item.replyTo)) body2["replyTo"] = item.replyTo; body = body2; }
                    else body = new { clientMessageId = item.clientMessageId, text = item.text };
                    var result = await Request<MailMessage>("POST", "/conversations/" + Uri.EscapeDataString(item.conversationId) + endpoint, body).ConfigureAwait(false);
                    // The server's echo must repeat the client id, text, conversation and this
                    // account as sender before it is stored.
                    if (result.clientMessageId != item.clientMessageId || result.text != item.text || result.conversationId != item.conversationId || result.senderAccountId != auth.accountId) throw new InvalidDataException("发送回执不匹配。");
                    Mutate(s => MessengerStore.Upsert(s, result));
                }
                catch (MailApiException e) { if (e.Status != 400 && e.Status != 403 && e.Status != 404 && e.Status != 409 && e.Status != 413) throw; Mutate(s => { var q = s.outbox.FirstOrDefault(x => x.clientMessageId == item.clientMessageId); if (q != null) q.error = e.Message; }); }
            }
        }

        /// <summary>
        /// For each active conversation it reports delivered and read positions, but only when
        /// either has moved past what was last sent. The sent values are recorded after a
        /// successful PUT.
        /// </summary>
        private async Task Receipts() {
            var s = store.Snapshot();
            foreach (var c in s.conversations.Where(ChatGroups.Active)) {
                string delivered = MessengerStore.Contiguous(s, c.id), read = MessengerStore.ReadThrough(s, c.id);
                // The read position is never reported ahead of the delivered one; for example,
                // read 12 with delivered 9 reports 9 for both.
                if (MessengerStore.Compare(read, delivered) > 0) read = delivered;
                string prevD, prevR; s.sentDelivered.TryGetValue(c.id, out prevD); s.sentRead.TryGetValue(c.id, out prevR);
                if (MessengerStore.Compare(delivered, prevD) <= 0 && MessengerStore.Compare(read, prevR) <= 0) continue;
                await Request<object>("PUT", "/conversations/" + Uri.EscapeDataString(c.id) + "/receipts", new { deliveredThroughSeq = delivered, readThroughSeq = read }).ConfigureAwait(false);
                Mutate(m => { m.sentDelivered[c.id] = delivered; m.sentRead[c.id] = read; });
            }
        }

        /// <summary>
        /// Connects, authenticates by sending the token as the first text frame, and reads
        /// notifications. Each ready or sync.available wakes Run, and the socket carries no data of
        /// its own. Any error or close leads to a reconnect with back-off until shutdown or revoke.
        /// </summary>
        private async Task SocketLoop() {
            int failures = 0; Random jitter = new Random();
            while (!lifetime.IsCancellationRequested && !revoked && auth != null) {
                try {
                    using (var ws = new ClientWebSocket()) {
                        activeSocket = ws; ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        // Substring(5) drops the https scheme name, which NormalizeServer
                        // requires, so the same host and path are used over wss.
                        await ws.ConnectAsync(new Uri("wss" + auth.server.Substring(5) + "/v1/events"), lifetime.Token).ConfigureAwait(false);
                        var payload = Encoding.UTF8.GetBytes(MessengerStore.Json().Serialize(new Dictionary<string, string> { { "type", "authenticate" }, { "token", auth.token } }));
                        await ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, lifetime.Token).ConfigureAwait(false);
                        byte[] buffer = new byte[16 * 1024];
                        while (ws.State == WebSocketState.Open && !lifetime.IsCancellationRequested) {
                            using (MemoryStream msg = new MemoryStream()) {
                                WebSocketReceiveResult result;
                                // Frames are joined until EndOfMessage. Binary frames or messages
                                // over 16 KiB throw, which drops the connection and reconnects.
                                do { result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token).ConfigureAwait(false); if (result.MessageType == WebSocketMessageType.Close) break; if (result.MessageType != WebSocketMessageType.Text || msg.Length + result.Count > 16 * 1024) throw new InvalidDataException("实时通知格式无效。"); msg.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
                                // Close code 4401 means the login was rejected, so reconnecting
                                // stops. Any other close leaves the outer loop to reconnect.
                                if (result.MessageType == WebSocketMessageType.Close) { if (result.CloseStatus == (WebSocketCloseStatus)4401) { revoked = true; SetStatus("登录已失效，请重新登录。"); } break; }
                                var frame = MessengerStore.Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(msg.ToArray())); object type;
                                // Only ready resets the back-off and releases Run's first-sync
                                // wait.
                                if (frame.TryGetValue("type", out type) && (Convert.ToString(type) == "ready" || Convert.ToString(type) == "sync.available")) { if (Convert.ToString(type) == "ready") { failures = 0; firstSocketAttempt.TrySetResult(true); } Wake(); }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { if (lifetime.IsCancellationRequested) break; }
                catch (Exception) { }
                finally { activeSocket = null; }
                // A connection that ended before ready still releases Run's wait; once the task is
                // completed this has no further effect.
                firstSocketAttempt.TrySetResult(false);
                // failures++ is a post-increment, so waits run 1, 2, 4, 8, 16 and then 30 seconds
                // plus up to 299 ms of jitter. A ready message resets the sequence to 1 second.
                try { await Task.Delay(Math.Min(30000, 1000 * (1 << Math.Min(failures++, 5))) + jitter.Next(300), lifetime.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }

        internal void DeleteCredential() { store.DeleteAuth(); auth = null; }
        /// <summary>
        /// Returns a copy, so callers can't change the credential this client uses.
        /// </summary>
        internal MailAuth AuthForSession() { return auth != null ? MessengerStore.Clone(auth) : null; }
        /// <summary>
        /// Saves UI state, cancels the lifetime and waits out any store write. It then cancels
        /// HTTP, aborts the socket, and waits up to 5 seconds each for both loops and for the
        /// operation lock, throwing IOException if either is still busy.
        /// </summary>
        internal async Task StopAsync() {
            await Task.Run(StopUiSave).ConfigureAwait(false); lifetime.Cancel();
            // Entering and leaving the lock waits for a Mutate already running. Later Mutate calls
            // throw because the lifetime is now cancelled.
            bool mutationStopped = false; try { Monitor.Enter(mutationGate, ref mutationStopped); } finally { if (mutationStopped) Monitor.Exit(mutationGate); }
            http.CancelPendingRequests();
            ClientWebSocket socket = activeSocket;
            if (socket != null) try { socket.Abort(); } catch (ObjectDisposedException) { }
            // Loops that never started are skipped, so WhenAll sees only real tasks.
            Task workers = Task.WhenAll(new[] { runner, socketRunner }.Where(t => t != null));
            Task finished = await Task.WhenAny(workers, Task.Delay(5000)).ConfigureAwait(false);
            // Task.Delay here has no token, so the 5-second limit holds even though the lifetime
            // is already cancelled.
            if (finished != workers) throw new IOException("旧账号连接尚未停止，请稍后重试切换。");
            try { await workers.ConfigureAwait(false); } catch (OperationCanceledException) { }
            // Taking and releasing the lock proves that no GroupCommand, SetAvatar or SetNickname
            // call still holds it.
            bool stopped = await operation.WaitAsync(5000).ConfigureAwait(false);
            if (!stopped) throw new IOException("旧账号同步尚未停止，请稍后重试切换。");
            operation.Release();
        }
        /// <summary>
        /// The same teardown as StopAsync, but it doesn't wait for the loops or the operation lock.
        /// </summary>
        public void Dispose() { StopUiSave(); uiSave.Dispose(); lifetime.Cancel(); http.Dispose(); ClientWebSocket socket = activeSocket; if (socket != null) try { socket.Abort(); } catch (ObjectDisposedException) { } }
    }
}
