/*
 * Tests the password-based messenger session against an in-process fake HTTP handler, and renders
 * a preview image of the logged-out and logged-in mail windows. Run makes a uniquely named temp
 * folder and runs RunAsync on the thread pool, blocking until it ends. It then deletes the folder,
 * but only after checking where the folder is. RunAsync walks one ordered scenario in which each
 * step relies on files left by earlier steps: a pre-existing top-level store, logins and switches,
 * a refused login, restart, logout, a cancelled in-flight request and a same-account reload.
 * FakeAccounts keeps the login count, the first installation id and which account stalls, and
 * every session built on it shares that state.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PowerDesktop
{
    internal static class MessengerSessionTests
    {
        /// <summary>
        /// Throws on the first false condition, so a run stops at the first broken expectation, and
        /// Run's finally block still removes the temp folder.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new Exception("Messenger session: " + message);
        }

        /// <summary>
        /// Writes straight into an account profile's store, bypassing the session, to simulate a
        /// letter queued earlier. The folder is accounts/ProfileKey(server, account), the same path
        /// the test later uses to look for the token file.
        /// </summary>
        private static void SeedQueue(string directory, string server, string account, string text)
        {
            string folder = Path.Combine(directory, "accounts", MessengerSession.ProfileKey(server, account));
            MessengerStore store = new MessengerStore(folder);
            store.Change(delegate (MailState state) {
                state.friends.Add(new MailFriend { conversationId = "test-thread", account = new MailAccount { id = "test-peer" } });
                state.outbox.Add(new MailOutbox { clientMessageId = "client-" + account, conversationId = "test-thread", text = text });
            });
        }

        internal static string Run()
        {
            // The "N" GUID format gives 32 hex digits with no dashes, so each run gets a fresh
            // folder and never sees files from another run.
            string directory = Path.Combine(Path.GetTempPath(), "PowerMessenger-session-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Task.Run moves the async work off the caller's context before blocking, so
                // awaits inside never need to resume on the blocked thread.
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException.
                Task.Run(() => RunAsync(directory)).GetAwaiter().GetResult();
                return "PASS: password session profiles isolate accounts and servers; installation UUID persists; duplicate login keeps profile/device; logout clears active token and keeps outbox; legacy identity is never auto-selected; restart, failed login and cancellation during account switch are safe; passwords never persist.";
            }
            finally
            {
                string full = Path.GetFullPath(directory);
                // The temp path is normalised to end in exactly one separator, so a sibling folder
                // such as "Temp2" cannot pass a "Temp" prefix test.
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // A recursive delete runs only when the folder lies under the temp path and its
                // leaf name carries this run's prefix. Throwing here replaces any exception coming
                // from the try block.
                if (!full.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
                    !Path.GetFileName(full).StartsWith("PowerMessenger-session-", StringComparison.Ordinal))
                    throw new InvalidOperationException("Unsafe session test cleanup.");
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        }

        /// <summary>
        /// Builds two sessions in separate subfolders, one that never logs in and one logged in as
        /// alpha. It draws both windows onto an 820x615 board and saves it as a PNG at path.
        /// </summary>
        internal static void RenderPreview(string path)
        {
            string directory = Path.Combine(Path.GetTempPath(), "PowerMessenger-login-preview-" + Guid.NewGuid().ToString("N"));
            FakeAccounts signedOut = new FakeAccounts();
            try
            {
                using (MessengerSession loggedOut = new MessengerSession(Path.Combine(directory, "out"), signedOut.Transport))
                using (MessengerSession loggedIn = new MessengerSession(Path.Combine(directory, "in"), new FakeAccounts().Transport))
                {
                    // The login runs on the thread pool and is awaited by blocking, so no
                    // continuation needs the calling thread while it waits.
                    Task.Run(() => loggedIn.Login("https://test.invalid", "alpha", "fake-test-password")).GetAwaiter().GetResult();
                    using (MailManager form = new MailManager(loggedOut))
                    using (MailManager form2 = new MailManager(loggedIn))
                    using (Bitmap board = new Bitmap(820, 615))
                    using (Graphics graphics = Graphics.FromImage(board))
                    {
                        // Placing both forms far off-screen lets Show create handles and lay out
                        // controls without a visible window. DoEvents then handles the pending
                        // layout and paint messages before the capture.
                        form.Location = form2.Location = new Point(-30000, -30000);
                        form.Show(); form2.Show(); Application.DoEvents();
                        graphics.Clear(Color.FromArgb(239, 235, 230));
                        using (Bitmap a = new Bitmap(form.Width, form.Height))
                        using (Bitmap b = new Bitmap(form2.Width, form2.Height))
                        {
                            form.DrawToBitmap(a, new Rectangle(Point.Empty, a.Size));
                            form2.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
                            // Images are drawn unscaled at x=16 and x=424, so a form wider than
                            // 408 pixels overlaps the right-hand one, and anything past 820 pixels
                            // is clipped.
                            graphics.DrawImageUnscaled(a, 16, 12);
                            graphics.DrawImageUnscaled(b, 424, 12);
                        }
                        board.Save(path, ImageFormat.Png);
                    }
                }
            }
            finally
            {
                string full = Path.GetFullPath(directory);
                // Same guard as in Run, with this method's own folder prefix.
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
                    !Path.GetFileName(full).StartsWith("PowerMessenger-login-preview-", StringComparison.Ordinal))
                    throw new InvalidOperationException("Unsafe preview cleanup.");
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        }

        private async static Task RunAsync(string directory)
        {
            FakeAccounts fake = new FakeAccounts();
            // Preserve a signed-in API-key archive from an earlier phase.  The
            // password session must not read, adopt, upload, or delete it.
            MessengerStore legacy = new MessengerStore(directory);
            legacy.Change(delegate (MailState state) {
                state.accountId = "legacy-account";
                state.outbox.Add(new MailOutbox { clientMessageId = "legacy", text = "legacy-private-letter" });
            });
            legacy.SaveAuth(new MailAuth { server = "https://test.invalid", token = "legacy-token", accountId = "legacy-account" });
            string legacyArchive = File.ReadAllText(Path.Combine(directory, "mailbox.json"));
            string installation;

            using (MessengerSession session = new MessengerSession(directory, fake.Transport))
            {
                // A fresh session over a folder that holds only the top-level store must report
                // itself unconfigured with an empty outbox.
                Check(!session.Configured && session.Snapshot().outbox.Count == 0, "legacy token not automatically selected");
                // Saved so the restart step can confirm the installation id persisted.
                installation = session.InstallationId;
                await session.Login("https://test.invalid", "alpha", "fake-test-password");
                Check(session.Snapshot().username == "alpha" && session.Snapshot().friendCode == "FIXED-alpha", "account identity and fixed code available immediately");
                // Seeds the letter under "test-account-alpha", the account id the fake returns for
                // username alpha, so it lands in alpha's profile folder.
                SeedQueue(directory, "https://test.invalid", "test-account-alpha", "only alpha sees this");

                // Same account login is now intentionally non-destructive.  The
                // previous device/session is restored, the durable letter remains.
                await session.Login("https://test.invalid", "alpha", "fake-test-password");
                // A count of 1 is exactly the seeded letter. The device id comes from the fake's
                // "device-" + name.
                Check(session.Snapshot().outbox.Count == 1 && session.Current.DeviceId == "device-alpha", "repeat login restores same account queue and device");

                // The generation must strictly increase on an account switch.
                int old = session.Generation;
                await session.Login("https://test.invalid", "beta", "fake-test-password");
                Check(session.Generation > old && session.Snapshot().accountId == "test-account-beta" && session.Snapshot().outbox.Count == 0 && session.Snapshot().friends.Count == 0, "switch does not inherit old letters or friends");

                bool rejected = false;
                // The fake answers username "bad" with 401 Unauthorized, and Login is expected to
                // surface that as InvalidOperationException.
                try { await session.Login("https://test.invalid", "bad", "fake-test-password"); }
                catch (InvalidOperationException) { rejected = true; }
                Check(rejected && session.Snapshot().username == "beta", "failed login keeps current account");

                await session.Login("https://test.invalid", "alpha", "fake-test-password");
                Check(session.Snapshot().outbox.Single().text == "only alpha sees this", "switch back restores own durable outbox");
                MailCode code = await session.Current.FriendCode();
                Check(code.code == "FIXED-alpha", "permanent code GET");

                // gamma's folder holds another account's mailbox, so the switch is refused after
                // alpha's client was stopped; alpha must still answer.
                new MessengerStore(Path.Combine(directory, "accounts", MessengerSession.ProfileKey("https://test.invalid", "test-account-gamma"))).Change(delegate (MailState s) { s.accountId = "test-account-other"; });
                bool mismatched = false;
                try { await session.Login("https://test.invalid", "gamma", "fake-test-password"); }
                catch (InvalidDataException) { mismatched = true; }
                // FriendCode goes to /v1/friend-invite, where the fake derives the account from
                // the bearer token, so "FIXED-alpha" shows that alpha's token is still the one in
                // use.
                Check(mismatched && (await session.Current.FriendCode()).code == "FIXED-alpha", "refused switch keeps the current account working");
            }

            // Reuses the same directory and fake, so the fake's installation check and the
            // comparison with the saved id both cover the restart.
            using (MessengerSession restarted = new MessengerSession(directory, fake.Transport))
            {
                Check(restarted.Configured && restarted.Snapshot().username == "alpha" && restarted.InstallationId == installation && restarted.Snapshot().outbox.Count == 1, "restart uses active profile only");
                await restarted.Logout();
                Check(!restarted.Configured && restarted.Snapshot().outbox.Count == 0, "logout removes visible mailbox");
                // The profile's token file is device.dpapi, and logout is expected to remove it.
                string tokenFile = Path.Combine(directory, "accounts", MessengerSession.ProfileKey("https://test.invalid", "test-account-alpha"), "device.dpapi");
                Check(!File.Exists(tokenFile), "logout deletes account token");
            }

            using (MessengerSession loggedOut = new MessengerSession(directory, fake.Transport))
            {
                Check(!loggedOut.Configured, "restart after logout stays logged out");
                // Alpha's seeded letter was left on disk by logout, so logging back in shows it
                // again.
                await loggedOut.Login("https://test.invalid", "alpha", "fake-test-password");
                // Retained outbox remains for the correct account.
                Check(loggedOut.Snapshot().outbox.Count == 1, "logout retained old outbox for correct account");
                // A different server host gives a different ProfileKey folder, so the same account
                // id sees an empty outbox there.
                await loggedOut.Login("https://other.test.invalid", "alpha", "fake-test-password");
                // Credentials are account/server profiles; an old/other account
                // never inherits them.
                Check(loggedOut.Snapshot().outbox.Count == 0, "same account id on different server remains isolated");
            }

            // Uses a separate subfolder and a separate fake whose bootstrap and me requests for
            // alpha stall until cancelled.
            string cancelDirectory = Path.Combine(directory, "cancel");
            FakeAccounts delayed = new FakeAccounts();
            delayed.DelayedAccount = "alpha";
            using (MessengerSession session = new MessengerSession(cancelDirectory, delayed.Transport))
            {
                await session.Login("https://test.invalid", "alpha", "fake-test-password");
                session.Start();
                // The 2500 ms delay bounds the wait, so the test fails instead of hanging if the
                // worker never reaches the request.
                Task reached = await Task.WhenAny(delayed.Started.Task, Task.Delay(2500));
                Check(reached == delayed.Started.Task, "old worker reached delayed network request");
                await session.Login("https://test.invalid", "beta", "fake-test-password");
                // The fake sets Cancelled only inside its cancellation handler, so this proves the
                // stalled request was cancelled during the switch.
                Check(delayed.Cancelled && session.Snapshot().username == "beta" && session.Snapshot().messages.Count == 0, "old in-flight request cancelled before new account selected");
                await session.Logout();
            }

            string reloginDirectory = Path.Combine(directory, "relogin-race");
            FakeAccounts same = new FakeAccounts();
            same.DelayedAccount = "alpha";
            using (MessengerSession oldPortable = new MessengerSession(reloginDirectory, same.Transport))
            {
                await oldPortable.Login("https://test.invalid", "alpha", "fake-test-password");
                SeedQueue(reloginDirectory, "https://test.invalid", "test-account-alpha", "already queued");
                await oldPortable.Login("https://test.invalid", "alpha", "fake-test-password");
                // Runs while the old worker is being stopped. It clears DelayedAccount so later
                // alpha requests answer at once, and writes a letter straight into alpha's profile
                // to simulate a final commit landing after the session's in-memory load.
                same.OnCancelled = delegate {
                    same.DelayedAccount = null;
                    MessengerStore restored = new MessengerStore(Path.Combine(reloginDirectory, "accounts", MessengerSession.ProfileKey("https://test.invalid", "test-account-alpha")));
                    restored.Change(delegate (MailState s) { s.outbox.Add(new MailOutbox { clientMessageId = "final-commit", conversationId = "test-thread", text = "committed while stopping" }); });
                };
                oldPortable.Start();
                Task reachedSame = await Task.WhenAny(same.Started.Task, Task.Delay(2500));
                Check(reachedSame == same.Started.Task, "same-account old sync in flight");
                // Keeps the running client so the test can show it is blocked once the same
                // account is reloaded.
                MessengerClient oldReader = oldPortable.Current;

                /* State A already owns in-memory visible friends/pending when same-
                 * account credentials are reloaded.  Re-entering the profile must
                 * replace that whole memory snapshot, not keep the original load. */
                await oldPortable.Login("https://test.invalid", "alpha", "fake-test-password");
                // Both the earlier seeded letter and the one written during cancellation must
                // appear, which shows the reload read the profile after the old worker stopped.
                List<MailOutbox> reloadedQueue = oldPortable.Snapshot().outbox;
                Check(reloadedQueue.Any(x => x.text == "committed while stopping") &&
                    oldPortable.Snapshot().outbox.Any(x => x.text == "already queued"),
                    "same-account re-login reloads final old-worker snapshot after stop");
                bool staleBlocked = false;
                // Both a queue write and a preference write on the old client are expected to
                // throw OperationCanceledException.
                try { oldReader.Queue("test-thread", "stale reader write"); }
                catch (OperationCanceledException) { staleBlocked = true; }
                Check(staleBlocked, "stopped client's old reader cannot mutate any mailbox");
                staleBlocked = false;
                try { oldReader.SetDnd(true); }
                catch (OperationCanceledException) { staleBlocked = true; }
                Check(staleBlocked, "stopped client blocks preference writes");
                await oldPortable.Logout();
            }

            // The top-level archive must match the text captured before any session ran.
            Check(File.ReadAllText(Path.Combine(directory, "mailbox.json")) == legacyArchive, "legacy archive unchanged");
            // Scans every file under the root, including the cancel and relogin-race subfolders,
            // decoded as UTF-8, for the literal test password.
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                Check(!Encoding.UTF8.GetString(File.ReadAllBytes(file)).Contains("fake-test-password"), "password not persisted in any profile or metadata file");
        }

        /// <summary>
        /// Account server state shared by every transport handler it hands out.
        /// </summary>
        private sealed class FakeAccounts
        {
            /// <summary>
            /// Counts successful Auth calls so each device token is distinct, for example alpha's
            /// first login gives "fake-token-alpha-1".
            /// </summary>
            internal int Logins;
            /// <summary>
            /// The first installationId seen; every later login through the same FakeAccounts must
            /// send the same value.
            /// </summary>
            internal string Installation;
            /// <summary>
            /// Account name whose bootstrap and me requests wait until they are cancelled; null
            /// stalls none.
            /// </summary>
            internal string DelayedAccount;
            internal bool Cancelled;
            internal Action OnCancelled;
            /// <summary>
            /// Completed by the first stalled request. TrySetResult keeps later stalls from
            /// throwing.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Started = new TaskCompletionSource<bool>();

            internal MailAuthResult Auth(string name)
            {
                return new MailAuthResult
                {
                    account = new MailAccount { id = "test-account-" + name, username = name, displayName = name, friendCode = "FIXED-" + name },
                    device = new MailDevice { id = "device-" + name },
                    deviceToken = "fake-token-" + name + "-" + (++Logins)
                };
            }

            internal HttpMessageHandler Transport()
            {
                // Returns a new handler on each call, but all of them read and write the same
                // owner.
                return new FakeTransport(this);
            }

            private sealed class FakeTransport : HttpMessageHandler
            {
                private readonly FakeAccounts owner;

                internal FakeTransport(FakeAccounts owner)
                {
                    this.owner = owner;
                }

                protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
                {
                    // Routes on the path alone, ignoring the query. The HTTP method is checked
                    // only for device deletion.
                    string path = request.RequestUri.AbsolutePath;
                    object result;
                    if (path == "/v1/sessions")
                    {
                        JavaScriptSerializer serializer = MessengerStore.Json();
                        var body = serializer.Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync());
                        // The body is read by indexer, so a request missing username, password or
                        // installationId throws KeyNotFoundException.
                        string username = Convert.ToString(body["username"]);
                        Check(Convert.ToString(body["password"]) == "fake-test-password", "test password request");
                        string installation = Convert.ToString(body["installationId"]);
                        Guid parsed;
                        Check(Guid.TryParse(installation, out parsed), "installation UUID");
                        if (owner.Installation == null) owner.Installation = installation;
                        else Check(owner.Installation == installation, "same installation across logins");
                        // Rejection comes after the password and installation checks, so a refused
                        // login still has both validated.
                        if (username == "bad")
                        {
                            HttpResponseMessage bad = new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
                            bad.Content = new StringContent("{}");
                            return bad;
                        }
                        result = owner.Auth(username);
                    }
                    else if (path == "/v1/bootstrap" || path == "/v1/me")
                    {
                        string token = request.Headers.Authorization.Parameter;
                        // The token "fake-token-alpha-1" splits on '-' into fake, token, alpha and
                        // 1, so index 2 is the account name.
                        string account = token.Split('-')[2];
                        if (owner.DelayedAccount == account)
                        {
                            owner.Started.TrySetResult(true);
                            // A delay with an infinite timeout ends only by cancellation. The
                            // catch records it, runs the hook, then rethrows so the caller sees
                            // the cancellation.
                            try { await Task.Delay(Timeout.Infinite, cancellation); }
                            catch (OperationCanceledException) { owner.Cancelled = true; var c = owner.OnCancelled; if (c != null) c(); throw; }
                        }
                        // Returns the same identity that Auth gives the account, with snapshot
                        // cursor "0".
                        result = new MailBootstrap { account = new MailAccount { id = "test-account-" + account, username = account, displayName = account, friendCode = "FIXED-" + account }, device = new MailDevice { id = "device-" + account }, snapshotCursor = "0" };
                    }
                    else if (path == "/v1/sync")
                    {
                        // An empty page with cursors "0" and hasMore false.
                        result = new MailSync { nextCursor = "0", throughCursor = "0", hasMore = false };
                    }
                    else if (path == "/v1/devices/self/event-cursor")
                    {
                        result = new { };
                    }
                    else if (path == "/v1/friend-invite")
                    {
                        string token = request.Headers.Authorization.Parameter;
                        string account = token.Split('-')[2];
                        result = new { code = "FIXED-" + account };
                    }
                    else if (path.StartsWith("/v1/devices/") && request.Method == HttpMethod.Delete)
                    {
                        result = new { };
                    }
                    else throw new Exception("Unexpected fake account request.");
                    HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                    // Every routed result is serialized with the store's JSON serializer and
                    // returned as a 200 UTF-8 JSON response.
                    response.Content = new StringContent(MessengerStore.Json().Serialize(result), Encoding.UTF8, "application/json");
                    return response;
                }
            }
        }
    }
}
