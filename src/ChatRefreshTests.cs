/*
 * Runs an end-to-end regression pass over the desktop chat window against a fake HTTP handler and
 * a temporary on-disk store. It asserts that refreshes reuse existing native controls and keep
 * focus, caret, selection, drafts and scroll position. Run seeds the store, builds a
 * MessengerClient over Transport and opens a real MailReader off-screen. It then repeatedly pushes
 * fake server events, calls SyncOnce, calls RefreshMail and pumps messages with
 * Application.DoEvents before each Check. TestNotificationFocus and ConfirmImage are called from
 * Run and share its client, reader and transport, and private members are reached through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// Holds the chat refresh checks plus small reflection and layout helpers. Run is the entry
    /// point and returns its summary string only when no Check threw.
    /// </summary>
    internal static class ChatRefreshTests
    {
        /// <summary>
        /// Used only to read the notification badge's extended style bits.
        /// </summary>
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window, int index);
        /// <summary>
        /// Reports the active window attached to the calling thread's message queue, which still
        /// answers on a desktop that has no foreground window.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetActiveWindow();
        /// <summary>
        /// Together with GetCurrentThreadId this finds the desktop the UI thread is attached to,
        /// and its name decides how focus is measured.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetThreadDesktop(uint thread);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        /// <summary>
        /// Reads a property of a user object; here it is given the thread desktop handle to obtain
        /// that desktop's name.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder value, int length, out int needed);
        static bool IsolatedDesktop()
        {
            // The capacity of 256 characters matches the 512 passed as length below, because the
            // API counts the buffer in bytes and each UTF-16 character takes two bytes.
            StringBuilder value = new StringBuilder(256); int needed;
            // Index 2 asks for the object's name; a false return stops the run rather than
            // guessing which kind of desktop is in use.
            Check(GetUserObjectInformation(GetThreadDesktop(GetCurrentThreadId()), 2, value, 512, out needed), "test desktop name is readable");
            // An ordinal prefix match keeps culture rules out of the decision; any desktop whose
            // name lacks the prefix is treated as interactive.
            return value.ToString().StartsWith("PowerDesktopQA-", StringComparison.Ordinal);
        }
        // Active-window API is valid only isolated; interactive uses the foreground.
        static IntPtr NativeActive()
        {
            // The isolated branch first asserts that no foreground window exists, so a test
            // desktop that unexpectedly became interactive fails loudly instead of mixing the two
            // ways of measuring.
            if (IsolatedDesktop())
            {
                Check(Native.GetForegroundWindow() == IntPtr.Zero, "isolated test desktop stays noninteractive");
                return GetActiveWindow();
            }
            // On an interactive desktop the foreground window is the one that receives keystrokes,
            // so the focus checks compare against it.
            return Native.GetForegroundWindow();
        }

        static void Check(bool ok, string label)
        {
            // Every assertion in the suite ends here; the label, often with live values appended,
            // becomes the exception message that stops the run.
            if (!ok) throw new Exception("Chat refresh test: " + label);
        }

        // Reading a WinForms control's private state is test-only and never
        // interacts with the account or any production storage.
        static T Field<T>(MailReader reader, string name)
        {
            // Looks up a private instance field by exact name on MailReader itself. If a field is
            // renamed, GetField returns null and the call fails with a NullReferenceException.
            return (T)typeof(MailReader).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reader);
        }

        static TextBox Body(Panel history, string text)
        {
            // Finds the one message text box with exactly this text across all bubbles. Single
            // throws when the text is missing or appears twice, so the messages in this run use
            // distinct texts.
            return history.Controls.OfType<PowerBubble>().SelectMany(b => b.Controls.OfType<TextBox>()).Single(b => b.Text == text);
        }

        static void Bottom(Panel history, string label)
        {
            // AutoScrollPosition.Y is zero or negative, so this is the scrollable height left
            // below the viewport. Example: content 1000 high, viewport 400 and scrolled to 600
            // give Y = -600, and remaining is 1000 - 400 - 600 = 0.
            int remaining = history.DisplayRectangle.Height - history.ClientSize.Height + history.AutoScrollPosition.Y;
            // Two pixels of slack absorb layout rounding; anything larger means the newest content
            // is not fully in view.
            Check(remaining <= 2, label + " (remaining=" + remaining + ")");
        }

        static Label Metadata(Panel history, TextBox body)
        {
            // The text box sits inside its bubble, so the bubble's bottom edge is what the status
            // label is aligned to.
            Control box = body.Parent;
            // The status label is a sibling of the bubble in the history panel, placed exactly
            // three pixels below it. Single fails if that gap changes or if two labels share the
            // row.
            return history.Controls.OfType<Label>().Single(l => l.Top == box.Bottom + 3);
        }

        static void Fits(Label meta, Panel history, string label)
        {
            // Asking for the preferred size at the current width with height 0 makes the label
            // compute its wrapped height. A clipped last line then shows up as Height below
            // preferred.Height.
            Size preferred = meta.GetPreferredSize(new Size(meta.Width, 0));
            Check(meta.Height >= preferred.Height, label + " reserves the entire text height");
            // Both edges are checked against the panel's client width, which excludes a vertical
            // scrollbar.
            Check(meta.Left >= 0 && meta.Right <= history.ClientSize.Width, label + " fits the viewport");
        }

        static void SetField(object instance, string name, object value)
        {
            // Unlike Field, this uses the instance's runtime type, so it reaches private fields
            // declared on that exact class but not ones inherited from a base class.
            instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(instance, value);
        }

        /// <summary>
        /// Builds a MessengerUI without its constructor and checks several notification cases.
        /// Refreshes, badge hide/show and pet drawing must leave focus and the draft alone, and
        /// another active window must keep focus. Mute and DND must hide the envelope without
        /// marking messages read, and an explicit badge click must activate the chat.
        /// </summary>
        static void TestNotificationFocus(MessengerClient client, MailReader reader,
                                          Transport transport, TextBox input, string dir)
        {
            // The session folder is inside the run's temp directory, so the final cleanup removes
            // it with the rest.
            using (PassivePet pet = new PassivePet())
            using (MailBadge badge = new MailBadge())
            using (MessengerSession session = new MessengerSession(Path.Combine(dir, "session-fixture")))
            {
                // The session gets the run's live client, so syncs made here change the same state
                // the chat window reads.
                SetField(session, "client", client);
                // The pet is shown before it becomes the badge's owner; the failure messages later
                // print both handles to tell which window took focus.
                pet.Show(); badge.Owner = pet;
                // GetUninitializedObject skips every constructor, so Refresh can only rely on the
                // fields set just below; any other field it reads is still null or zero.
                MessengerUI ui = (MessengerUI)FormatterServices.GetUninitializedObject(typeof(MessengerUI));
                SetField(ui, "owner", pet); SetField(ui, "session", session);
                SetField(ui, "badge", badge); SetField(ui, "reader", reader);
                // The anchor and area rectangles lie far outside any screen, so badge placement
                // runs in full without appearing where a user might click.
                SetField(ui, "anchor", new Rectangle(-10000, -10000, 192, 208));
                SetField(ui, "area", new Rectangle(-10100, -10100, 1000, 1000));
                // Refresh is private and takes no parameters, so it is invoked by reflection with
                // a null argument list.
                MethodInfo refresh = typeof(MessengerUI).GetMethod("Refresh",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                try
                {
                    // Counts LostFocus events on the chat input; any nonzero value means focus
                    // left, even if it came back before the check.
                    int losses = 0;
                    // Activate, focus, then pump messages, in that order: the window is active
                    // before the control asks for focus, and both are processed before Focused is
                    // read.
                    reader.Activate(); input.Focus(); Application.DoEvents();
                    Check(input.Focused, "full notification path begins with keyboard focus");
                    IntPtr hwnd = NativeActive();
                    // This handle is the baseline that every later iteration compares against.
                    Check(hwnd == reader.Handle, "chat is the native active window, actual=" + hwnd + " expected=" + reader.Handle);
                    input.LostFocus += delegate { losses++; };
                    // A draft with three characters selected from index 2 is the state that a
                    // refresh which rebuilt or reset the input would lose.
                    input.Text = "还在输入的草稿"; input.Select(2, 3);
                    Check(input.SelectionStart == 2 && input.SelectionLength == 3, "fixture selection starts at 2 with length 3");
                    // Twelve rounds of push, sync and refresh catch focus problems that appear
                    // only after the badge has been shown more than once.
                    for (int i = 0; i < 12; i++)
                    {
                        // Pre-incrementing keeps message numbers rising; Push also raises Sequence
                        // to at least this value.
                        string seq = (++transport.Sequence).ToString();
                        transport.Push("message.created", new MailMessage { id = "focus-incoming-" + seq, conversationId = "thread", seq = seq, senderAccountId = "peer", text = "焦点测试来信 " + i, createdAt = "2026-10-12T06:00:00Z" });
                        // SyncOnce is waited on synchronously so the pushed event is in the
                        // client's state before Refresh reads it.
                        client.SyncOnce().GetAwaiter().GetResult();
                        // Refresh builds the notification and unread badge from client state;
                        // DoEvents lets any window messages it posted run before the checks.
                        refresh.Invoke(ui, null); Application.DoEvents();
                        Check(input.Focused && NativeActive() == hwnd && losses == 0,
                            "incoming notification and unread badge keep native focus, iteration " + i
                            + " focused=" + input.Focused + " losses=" + losses
                            + " foreground=" + NativeActive() + " chat=" + reader.Handle + " badge=" + badge.Handle + " pet=" + pet.Handle + " active=" + (reader.ActiveControl == null ? "none" : reader.ActiveControl.GetType().Name));
                        // Text and selection must match exactly after every refresh, not only
                        // after the first.
                        Check(input.Text == "还在输入的草稿" && input.SelectionStart == 2 && input.SelectionLength == 3,
                            "full notification refresh keeps draft and caret, iteration " + i + " text=" + input.Text + " selection=" + input.SelectionStart + "," + input.SelectionLength);
                        // Index -20 reads the extended window style. Masking with 0x8000088
                        // requires all three bits named in the label to be set together, not just
                        // one of them.
                        Check((GetWindowLong(badge.Handle, -20) & 0x8000088) == 0x8000088,
                            "badge keeps native topmost, tool and no-activation styles");
                        // Hiding the badge and refreshing again makes it reappear, which exercises
                        // the reappearance path separately from the first display.
                        badge.Hide(); Application.DoEvents();
                        refresh.Invoke(ui, null); Application.DoEvents();
                        Check(input.Focused && NativeActive() == hwnd && losses == 0, "badge hide/show does not interrupt typing");

                        // Draws a pet-sized frame at the off-screen position; the next check makes
                        // sure that pet rendering leaves focus with the chat input.
                        using (Bitmap frame = new Bitmap(192, 208)) Native.Draw(pet.Handle, frame, -10000, -10000);
                        Check(input.Focused && NativeActive() == hwnd, "pet drawing does not steal keyboard focus");
                    }

                    // In the second phase another top-level form holds focus, and incoming
                    // messages must not pull activation back to the chat or the badge.
                    using (Form outside = new Form())
                    using (TextBox outsideInput = new TextBox())
                    {
                        // Placed off-screen like the other windows in this run.
                        outside.Location = new Point(-10000, -10000);
                        outside.Controls.Add(outsideInput);
                        outside.Show(); outside.Activate(); outsideInput.Focus(); Application.DoEvents();
                        Check(NativeActive() == outside.Handle, "other-window focus baseline");
                        // Four background notifications, each followed by a forced badge hide and
                        // reshow.
                        for (int i = 0; i < 4; i++)
                        {
                            string seq = (++transport.Sequence).ToString();
                            transport.Push("message.created", new MailMessage { id = "outside-focus-" + seq, conversationId = "thread", seq = seq, senderAccountId = "peer", text = "后台来信 " + i, createdAt = "2026-10-12T06:00:00Z" });
                            client.SyncOnce().GetAwaiter().GetResult();
                            refresh.Invoke(ui, null); Application.DoEvents();
                            Check(outsideInput.Focused && NativeActive() == outside.Handle, "background notification respects a different active window");
                            badge.Hide(); refresh.Invoke(ui, null); Application.DoEvents();
                            Check(outsideInput.Focused && NativeActive() == outside.Handle, "badge reappearance never pulls focus from another window");
                        }

                        // The unread count is taken after the background messages arrived. The
                        // mute and DND steps must hide the badge without changing this number.
                        int backgroundUnread = MessengerStore.Unread(client.Snapshot(), "thread");
                        Check(backgroundUnread > 0, "notification fixture has unread incoming messages");
                        // The fixture handler answers the resulting PATCH by echoing the muted and
                        // blocked flags from the request body.
                        client.FriendPreference("peer", true, false).GetAwaiter().GetResult();
                        refresh.Invoke(ui, null); Application.DoEvents();
                        // ui.Unread at zero covers the secondary hint. The store count is checked
                        // separately so that hiding is not mistaken for reading.
                        Check(!badge.Visible && ui.Unread == 0, "muting immediately hides envelope and boss hint");
                        Check(MessengerStore.Unread(client.Snapshot(), "thread") == backgroundUnread, "muting never marks messages read");
                        // DND is switched on before the friend is unmuted, so the next check shows
                        // that the global setting wins over a friend-level unmute.
                        client.SetDnd(true);
                        client.FriendPreference("peer", false, false).GetAwaiter().GetResult();
                        refresh.Invoke(ui, null); Application.DoEvents();
                        Check(!badge.Visible && ui.Unread == 0, "global DND overrides unmuted friends");
                        // Turning DND off with the friend already unmuted must bring back the same
                        // unread count, proving nothing was consumed while hidden.
                        client.SetDnd(false); refresh.Invoke(ui, null); Application.DoEvents();
                        Check(badge.Visible && ui.Unread == backgroundUnread, "unmuting restores existing unread notification");
                        // The constructor never ran, so the test itself connects OpenRequested to
                        // the private OpenInbox.
                        badge.OpenRequested += delegate { typeof(MessengerUI).GetMethod("OpenInbox", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ui, null); };
                        // Calling the protected OnMouseDown directly simulates a left click at
                        // (14,14) inside the badge without moving the real cursor.
                        typeof(MailBadge).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(badge, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 14, 14, 0) });
                        Application.DoEvents();
                        // Unlike passive refreshes, this user-initiated open must take activation
                        // from the outside form and return focus to the chat input.
                        Check(input.Focused && NativeActive() == reader.Handle, "explicit badge click still opens and activates chat, focus=" + input.Focused + " active=" + NativeActive() + " reader=" + reader.Handle + " activeControl=" + (reader.ActiveControl == null ? "none" : reader.ActiveControl.GetType().Name));
                    }
                }
                finally { SetField(session, "client", null); }
            }
        }

        /// <summary>
        /// A borderless, topmost form outside the taskbar that is shown without activation. It
        /// serves as the badge's owner, so showing the owner cannot explain focus changes.
        /// </summary>
        sealed class PassivePet : Form
        {
            internal PassivePet()
            {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
                TopMost = true; Location = new Point(-10000, -10000);
            }
            /// <summary>
            /// Keeps Show from taking activation away from the chat window.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
            /// <summary>
            /// Extra extended styles are OR-ed onto the base create parameters, so the form's own
            /// base styles stay in place.
            /// </summary>
            protected override CreateParams CreateParams
            { get { CreateParams box = base.CreateParams; box.ExStyle |= 0x00000080 | 0x00080000 | 0x08000000; return box; } }
        }

        /// <summary>
        /// Opens the real modal image preview through the private QueueImage and drives it from a
        /// timer, since the modal call blocks while the dialog is open. send picks the button and
        /// dismiss closes the form without pressing one. Afterwards only a confirmed send may add
        /// one outbox item, and the text draft must be unchanged.
        /// </summary>
        static void ConfirmImage(MailReader reader, MessengerClient client,
                                 MailImage image, bool send, bool dismiss)
        {
            // The outbox size and draft are captured before the dialog so both can be compared
            // after it closes.
            int before = client.Snapshot().outbox.Count;
            string draft = Field<TextBox>(reader, "input").Text;
            // Exceptions inside the tick handler are stored rather than thrown, because they would
            // otherwise surface inside the dialog's message loop; they are rethrown once
            // QueueImage returns.
            Exception failure = null; bool inspected = false;
            // A WinForms timer ticks on the UI thread, so its handler runs inside the modal
            // dialog's message loop and can reach the dialog.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60 })
            {
                timer.Tick += delegate
                {
                    // Stopping first makes the handler run once; Single requires exactly one
                    // confirmation dialog to be open.
                    timer.Stop(); MailImageConfirm form = Application.OpenForms.OfType<MailImageConfirm>().Single();
                    try
                    {
                        Check(client.Snapshot().outbox.Count == before, "image preview never queues before confirmation");
                        Check(form.Controls.Find("recipient", false).Single().Text.Contains("小林"), "preview binds recipient");
                        Check(((PictureBox)form.Controls.Find("preview", false).Single()).Image.Width == image.width, "preview shows encoded image");
                        // Saves a screenshot under the program root for visual inspection; it does
                        // not affect the outcome.
                        using (Bitmap shot = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size)); shot.Save(Path.Combine(Program.Root, "image-confirm.png")); }
                        inspected = true;
                        if (dismiss) form.Close();
                        else
                        {
                            // With send set this is the confirm button, otherwise the cancel
                            // button.
                            Button confirm = (Button)form.Controls.Find(send ? "sendImage" : "cancelImage", false).Single();
                            confirm.PerformClick();
                            // A second click on confirm checks that a repeated press still queues
                            // only one item, as the count after close requires.
                            if (send) confirm.PerformClick();
                        }
                    }
                    catch (Exception error) { failure = error; form.Close(); }
                };
                // The timer starts before the modal call, so its first tick, 60 ms later, lands
                // inside the dialog loop.
                timer.Start();
                typeof(MailReader).GetMethod("QueueImage", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(reader, new object[] { image });
            }
            // Rethrowing after the using block means the timer is disposed even when an assertion
            // failed.
            if (failure != null) throw failure;
            // This catches QueueImage returning without showing the dialog, in which case the tick
            // never ran its checks.
            Check(inspected, "real modal image preview opened");
            // The expected change is one for send and zero for cancel or close.
            Check(client.Snapshot().outbox.Count == before + (send ? 1 : 0),
                "cancel/close sends nothing; confirm queues exactly once");
            Check(Field<TextBox>(reader, "input").Text == draft, "image confirmation preserves text draft");
        }

        /// <summary>
        /// Fake HTTP endpoint handed to MessengerClient. It serves a fixed account, friend updates,
        /// an in-memory event log for sync, message and image uploads and image downloads, and it
        /// throws on any other request.
        /// </summary>
        sealed class Transport : HttpMessageHandler
        {
            /// <summary>
            /// The ordered server log; each event's one-based position is its cursor.
            /// </summary>
            internal readonly List<MailEvent> Events = new List<MailEvent>();
            /// <summary>
            /// Starts at 40 to match the forty messages Run seeds, so accepted messages continue
            /// from 41.
            /// </summary>
            internal int Sequence = 40;
            /// <summary>
            /// Uploaded images keyed by the accepted message id and served back by the images
            /// route.
            /// </summary>
            internal readonly Dictionary<string, MailImage> Images = new Dictionary<string, MailImage>();
            internal void Push(string type, object value)
            {
                // Only message payloads move Sequence; other event types leave it alone.
                MailMessage message = value as MailMessage;
                // int.Parse throws on a non-numeric seq. Math.Max keeps Sequence from moving
                // backwards when an older message is pushed again, as the expired image is later.
                if (message != null) Sequence = Math.Max(Sequence, int.Parse(message.seq));
                // The payload is round-tripped through the store's serializer, so data holds plain
                // dictionaries and lists like parsed JSON rather than the typed object.
                Events.Add(new MailEvent { cursor = (Events.Count + 1).ToString(), type = type,
                    data = MessengerStore.Json().Deserialize<Dictionary<string, object>>(
                        MessengerStore.Json().Serialize(value)) });
            }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                // Requests are routed by absolute path and, where it matters, by HTTP method.
                string p = request.RequestUri.AbsolutePath; object value;
                if (p == "/v1/me") value = new MailBootstrap { account = new MailAccount { id = "me", displayName = "帕瓦" } };
                else if (p == "/v1/friends/peer" && request.Method.Method == "PATCH")
                {
                    // The PATCH body's muted and blocked values are cast to bool; a missing key
                    // throws and fails the calling request.
                    JavaScriptSerializer serializer = MessengerStore.Json();
                    string body = await request.Content.ReadAsStringAsync();
                    Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(body);
                    value = new MailFriend { conversationId = "thread", muted = (bool)data["muted"],
                        blocked = (bool)data["blocked"], account = new MailAccount { id = "peer", displayName = "小林" } };
                }
                else if (p == "/v1/sync")
                {
                    // The query is split by hand with no URL decoding; cursors here are plain
                    // digits, so none is needed.
                    string[] parameters = request.RequestUri.Query.TrimStart('?').Split('&');
                    // Substring(6) drops the six characters of after=; Single fails if that
                    // parameter is absent or repeated.
                    string after = parameters.Single(item => item.StartsWith("after=")).Substring(6);
                    // Returns only events whose cursor comes after the requested one, and reports
                    // the log length as both next and through cursor. Example: with three events
                    // and after=1, cursors 2 and 3 are returned with nextCursor 3.
                    value = new MailSync { events = Events.Where(e => MessengerStore.Compare(e.cursor, after) > 0).ToList(),
                        nextCursor = Events.Count.ToString(), throughCursor = Events.Count.ToString() };
                }
                else if ((p == "/v1/conversations/thread/messages" || p == "/v1/conversations/thread/image-messages")
                    && request.Method == HttpMethod.Post)
                {
                    // Text, sticker and image sends share this branch; a body without text gets a
                    // placeholder text.
                    Dictionary<string, object> body = MessengerStore.Json().Deserialize<Dictionary<string, object>>
                        (await request.Content.ReadAsStringAsync());
                    // The id uses Sequence before the increment and seq uses it after. Example:
                    // Sequence 40 yields id accepted-40 and seq 41, leaving Sequence at 41.
                    MailMessage message = new MailMessage { id = "accepted-" + Sequence,
                        conversationId = "thread", seq = (++Sequence).ToString(), senderAccountId = "me",
                        clientMessageId = Convert.ToString(body["clientMessageId"]),
                        text = body.ContainsKey("text") ? Convert.ToString(body["text"]) : "[图片]",
                        createdAt = DateTimeOffset.UtcNow.ToString("o") };
                    // A sticker id in the body switches the kind and copies the id onto the
                    // message.
                    if (body.ContainsKey("stickerId")) { message.kind = "sticker"; message.stickerId = Convert.ToString(body["stickerId"]); }
                    if (body.ContainsKey("image"))
                    {
                        // The nested image dictionary is serialized and read back to obtain a
                        // typed MailImage.
                        MailImage upload = MessengerStore.Json().Deserialize<MailImage>
                            (MessengerStore.Json().Serialize(body["image"]));
                        byte[] uploaded = Convert.FromBase64String(upload.dataBase64);
                        // Width, height, hash and size are recomputed from the uploaded bytes,
                        // overriding whatever the client sent.
                        using (Bitmap native = MessengerMedia.Decode(uploaded)) { upload.width = native.Width; upload.height = native.Height; }
                        upload.sha256 = MessengerMedia.Hash(uploaded); upload.size = uploaded.Length;
                        // The stored copy keeps the base64 data for later downloads. The message
                        // gets a clone whose data is cleared, so the clone must be taken before
                        // the null assignment.
                        Images[message.id] = upload; message.kind = "image"; message.image = MessengerStore.Clone<MailImage>(upload);
                        message.image.dataBase64 = null;
                    }
                    value = message;
                }
                else if (p.StartsWith("/v1/conversations/thread/images/"))
                    value = Images[p.Substring(p.LastIndexOf('/') + 1)];
                else if (request.Method == HttpMethod.Put && (p == "/v1/devices/self/event-cursor"
                    || p == "/v1/conversations/thread/receipts")) value = new { };
                else throw new Exception("Unexpected fixture request: " + request.Method + " " + p);
                // Every handled route answers 200 with the serialized value; this handler produces
                // no error responses.
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(MessengerStore.Json().Serialize(value));
                return response;
            }
        }

        /// <summary>
        /// Seeds the store and drives one chat window through refresh, send, receipt, resize,
        /// rename, status, notification, image, emoji, recency and unread scenarios over shared
        /// state. It then deletes the temp directory and runs two further suites.
        /// </summary>
        internal static string Run()
        {
            // A fresh GUID-named folder under the temp path keeps each run's store separate.
            string dir = Path.Combine(Path.GetTempPath(),
                "PowerChat-refresh-" + Guid.NewGuid().ToString("N"));
            try
            {
                MessengerStore fixtureStore = new MessengerStore(dir);
                // The auth record points at a .invalid host, a reserved name that does not
                // resolve, and all requests go through Transport.
                fixtureStore.SaveAuth(new MailAuth { accountId = "me", deviceId = "fixture", server = "https://fixture.invalid", token = "fixture" });
                fixtureStore.Change(delegate (MailState s)
                {
                    // The state starts bootstrapped with thread as the active conversation, which
                    // the gift and heading checks below rely on.
                    s.accountId = "me"; s.bootstrapped = true; s.displayName = "帕瓦";
                    s.activeConversation = "thread";
                    s.friends.Add(new MailFriend { conversationId = "thread", alias = "同学",
                        account = new MailAccount { id = "peer", displayName = "小林" } });
                    s.conversations.Add(new MailConversation { id = "thread", peerAccountId = "peer" });
                    // Forty peer messages with seq 1 to 40 make the history tall enough to scroll.
                    // Message 1 has the unique text later used to find its bubble.
                    for (int i = 1; i <= 40; i++) MessengerStore.Upsert(s, new MailMessage { id = "received-" + i,
                        conversationId = "thread", seq = i.ToString(), senderAccountId = "peer",
                        text = i == 1 ? "保留原消息 😀" : "收到的消息 " + i, createdAt = "2026-10-10T08:00:00Z" });
                });
                using (Transport transport = new Transport())
                using (MessengerClient client = new MessengerClient(dir, transport))
                {
                    // Declared outside the try so the finally can dispose the reader whichever
                    // check fails.
                    MailReader reader = null;
                    try
            {
                    // The reader shares the client, so every SyncOnce below changes what
                    // RefreshMail displays.
                    reader = new MailReader(client);
                    // Off-screen but shown, so controls get the real native handles that the
                    // handle checks compare.
                    reader.Location = new Point(-10000, -10000); reader.Show(); Application.DoEvents();

                    int gifts = 0; string giftConversation = null;
                    // The handler counts calls, records the conversation id and asserts that the
                    // owner is this reader.
                    reader.GiftRequested += delegate (string id, Form owner) { gifts++; giftConversation = id; Check(owner == reader, "gift selection stays in this chat owner"); };
                    Field<Button>(reader, "gift").PerformClick();
                    Check(gifts == 1 && giftConversation == "thread", "chat gift button passes current conversation without sending a message");
                    Panel history = Field<Panel>(reader, "history");
                    TextBox composer = Field<TextBox>(reader, "input");
                    ListBox contacts = Field<ListBox>(reader, "contacts");
                    Label heading = Field<Label>(reader, "heading");
                    // The header shows the nickname followed by the alias in full-width
                    // parentheses.
                    Check(heading.Text == "小林（同学）", "nickname and alias displayed together");
                    TextBox originalBody = Body(history, "保留原消息 😀");
                    // Captured now; later equality proves this native window was never recreated.
                    IntPtr originalHandle = originalBody.Handle;
                    object originalContact = contacts.Items[0];
                    // The scroll position is set to 120 and then read back, since WinForms may
                    // clamp it; the negated Y is the distance scrolled.
                    history.AutoScrollPosition = new Point(0, 120); Application.DoEvents();
                    int originalVertical = -history.AutoScrollPosition.Y;
                    // Selections are placed in a message body and in the composer, so a refresh
                    // that resets text or recreates controls would be detected.
                    originalBody.Select(1, 3);
                    composer.Text = "下一条的草稿 😀"; composer.Select(2, 2);
                    composer.Focus(); Application.DoEvents();
                    Check(composer.Focused, "composer starts with real native keyboard focus");
                    int inputFocusLost = 0;
                    // Every later focus check in this run requires this counter to still be zero.
                    composer.LostFocus += delegate { inputFocusLost++; };
                    // Eight refreshes with no data change must leave handles, selections, contacts
                    // and scroll untouched.
                    for (int i = 0; i < 8; i++) { reader.RefreshMail(); Application.DoEvents(); }
                    Check(ReferenceEquals(originalBody, Body(history, originalBody.Text)) && originalBody.Handle == originalHandle && !originalBody.IsDisposed,
                          "repeated refresh retains native message handles");
                    Check(originalBody.SelectionStart == 1 && originalBody.SelectionLength == 3 && composer.SelectionStart == 2 && composer.SelectionLength == 2,
                          "message selection and composer caret retained");
                    Check(ReferenceEquals(originalContact, contacts.Items[0]) && -history.AutoScrollPosition.Y == originalVertical,
                          "unchanged contact and scroll retained"); Check(composer.Focused && inputFocusLost == 0, "unchanged refresh never interrupts keyboard focus");

                    composer.Text = "发送验证 😀";
                    // Send is clicked while scrolled up, and the history must jump to the bottom.
                    Field<Button>(reader, "send").PerformClick(); Application.DoEvents();
                    Bottom(history, "sending while reading history reaches latest message");
                    TextBox sentBody = Body(history, "发送验证 😀");
                    IntPtr sentHandle = sentBody.Handle;
                    composer.Text = "发送后的新草稿";
                    // Syncing lets the fixture accept the message; the composer text set just
                    // before must survive the acknowledgment.
                    client.SyncOnce().GetAwaiter().GetResult();
                    reader.RefreshMail(); Application.DoEvents();
                    // The pending bubble and its handle must be the same objects after
                    // acknowledgment.
                    Check(ReferenceEquals(sentBody, Body(history, "发送验证 😀")) && sentBody.Handle == sentHandle, "send acknowledgment reuses pending bubble");
                    Bottom(history, "send acknowledgment stays at bottom");

                    // Scrolls away from the bottom again, so the next checks show that incoming
                    // content does not pull the view down.
                    history.AutoScrollPosition = new Point(0, 120); Application.DoEvents();
                    originalVertical = -history.AutoScrollPosition.Y;
                    // The sent message got seq 41 because Sequence started at 40, so a receipt
                    // through 41 marks it delivered and read; message 42 is the next number.
                    transport.Push("receipt.updated", new MailReceipt
                    { conversationId = "thread", accountId = "peer", deliveredThroughSeq = "41", readThroughSeq = "41" });
                    transport.Push("message.created", new MailMessage { id = "new-42", conversationId = "thread",
                        seq = "42", senderAccountId = "peer", text = "新的回复", createdAt = "2026-10-10T08:01:00Z" });
                    client.SyncOnce().GetAwaiter().GetResult();
                    reader.RefreshMail(); Application.DoEvents();
                    Check(originalBody.Handle == originalHandle && sentBody.Handle == sentHandle && ReferenceEquals(originalContact, contacts.Items[0]), "incoming message and receipt retain existing controls");
                    // Any metadata label ending with the read mark satisfies this check.
                    Check(history.Controls.OfType<Label>().Any(l => l.Text.EndsWith("已读")), "read receipt updates existing metadata");
                    Check(composer.Text == "发送后的新草稿" && -history.AutoScrollPosition.Y == originalVertical, "incoming message preserves draft and reading position");
                    Check(originalBody.SelectionStart == 1 && originalBody.SelectionLength == 3, "selection survives append and receipt");
                    Check(composer.Focused && inputFocusLost == 0, "incoming message and receipt never interrupt keyboard focus");

                    // int.MaxValue is clamped to the bottom; from the bottom, new messages are
                    // expected to be followed.
                    history.AutoScrollPosition = new Point(0, int.MaxValue); Application.DoEvents();
                    // Messages 43 to 45 arrive in a single sync.
                    for (int i = 43; i <= 45; i++)
                        transport.Push("message.created", new MailMessage { id = "new-" + i, conversationId = "thread",
                            seq = i.ToString(), senderAccountId = "peer", text = "连续新消息 " + i, createdAt = "2026-10-10T08:02:00Z" });
                    client.SyncOnce().GetAwaiter().GetResult();
                    reader.RefreshMail(); Application.DoEvents();
                    Bottom(history, "incoming burst follows bottom after layout");
                    Check(composer.Focused && inputFocusLost == 0, "incoming burst never interrupts keyboard focus");
                    PowerBubble newest = (PowerBubble)Body(history, "连续新消息 45").Parent;
                    // The newest bubble must lie fully inside the client area, not merely near the
                    // bottom.
                    Check(newest.Top >= 0 && newest.Bottom <= history.ClientSize.Height, "latest bubble is fully inside viewport");

                    // Shrinking and then growing must both keep the latest message at the bottom.
                    reader.ClientSize = new Size(540, 420); Application.DoEvents();
                    Bottom(history, "shrinking window keeps latest message visible");
                    reader.ClientSize = new Size(540, 480); Application.DoEvents();
                    Bottom(history, "growing window keeps latest message visible");

                    // A friend update with a new display name and the same alias.
                    transport.Push("friend.updated", new MailFriend { conversationId = "thread", alias = "同学",
                        account = new MailAccount { id = "peer", displayName = "小林的新昵称" } });
                    client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail(); Application.DoEvents();
                    // The contact item must stay the same object with new text, and that text must
                    // equal the header.
                    Check(heading.Text == "小林的新昵称（同学）" && contacts.Items[0].ToString() == heading.Text && ReferenceEquals(originalContact, contacts.Items[0]),
                          "renamed nickname updates header and existing contact alongside alias");
                    // The same friend without an alias; the header must drop the parentheses.
                    transport.Push("friend.updated", new MailFriend { conversationId = "thread",
                        account = new MailAccount { id = "peer", displayName = "小林的新昵称" } });
                    client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail();
                    Check(heading.Text == "小林的新昵称" && contacts.Items[0].ToString() == heading.Text, "clearing alias removes parentheses");

                    // Resizing plus a refresh must reflow the bubbles in place.
                    reader.ClientSize = new Size(600, 500); reader.RefreshMail(); Application.DoEvents();
                    Check(originalBody.Handle == originalHandle && sentBody.Handle == sentHandle, "resize reflows without recreating messages");

                    // Back to the standard size and scrolled to the bottom before taking a
                    // screenshot.
                    reader.ClientSize = new Size(540, 480); history.AutoScrollPosition = new Point(0, int.MaxValue); reader.RefreshMail();
                    Application.DoEvents();
                    using (Bitmap preview = new Bitmap(reader.Width, reader.Height)) { reader.DrawToBitmap(preview, new Rectangle(Point.Empty, preview.Size)); preview.Save(Path.Combine(Program.Root, "chat-refresh-preview.png")); }
                    // A one-character message makes the bubble narrower than its status text.
                    composer.Text = "。";
                    Field<Button>(reader, "send").PerformClick();
                    Application.DoEvents();
                    TextBox shortBody = Body(history, "。");
                    IntPtr shortBodyHandle = shortBody.Handle;
                    // The status label is found by the three-pixel gap under the bubble; its
                    // handle is kept to prove the label is updated, not replaced.
                    Label statusLabel = Metadata(history, shortBody);
                    IntPtr statusHandle = statusLabel.Handle;
                    // The pending mark must show, and the label must be wider than the bubble, so
                    // its width is not tied to the bubble.
                    Check(statusLabel.Text.EndsWith("待发送") && statusLabel.Width > shortBody.Parent.Width, "short pending messages reserve independent metadata width");
                    Fits(statusLabel, history, "pending metadata");
                    client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail(); Application.DoEvents();
                    Check(statusLabel.Text.EndsWith("已发送"), "short message acknowledged as sent");
                    Fits(statusLabel, history, "sent metadata");
                    // The short message's accepted seq is read from the snapshot, because it
                    // depends on how many messages came before it.
                    string shortSeq = client.Snapshot().messages.Single(m => m.text == "。").seq;
                    foreach (string expectedStatus in new[] { "已送达", "已读" })
                    {
                        transport.Push("receipt.updated", new MailReceipt { conversationId = "thread", accountId = "peer",
                            deliveredThroughSeq = shortSeq, readThroughSeq = expectedStatus == "已读" ? shortSeq : "41" });
                        client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail(); Application.DoEvents();
                        Check(statusLabel.Text.EndsWith(expectedStatus), "short receipt changes to " + expectedStatus);
                        Fits(statusLabel, history, expectedStatus);
                        Check(shortBody.Handle == shortBodyHandle && statusLabel.Handle == statusHandle, "receipt reflow preserves existing handles");
                    }
                    // The smallest size tried here; the metadata must still fit and the view must
                    // stay at the bottom.
                    reader.ClientSize = new Size(440, 370); Application.DoEvents();
                    Fits(statusLabel, history, "minimum window metadata");
                    Bottom(history, "receipt layout follows bottom");
                    reader.ClientSize = new Size(540, 480); Application.DoEvents();

                    // Queued without a sync, so it stays in the outbox where an error can be
                    // attached.
                    client.Queue("thread", "失败短消息");
                    reader.RefreshMail();
                    // Found by its text; its clientMessageId is the key for the store edits below.
                    MailOutbox failed = client.Snapshot().outbox.Single(m => m.text == "失败短消息");
                    ((MessengerStore)typeof(MessengerClient).GetField("store", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client)).Change(delegate (MailState s)
                    {
                        // A long error is written directly through the client's private store to
                        // force a wrapped status label.
                        s.outbox.Single(delegate (MailOutbox m) { return m.clientMessageId == failed.clientMessageId; }).error
                            = "网络暂时无法连接，请稍后重新尝试发送。这是一条较长的错误提示，用于验证状态文字自动换行后仍完整显示。";
                    });
                    reader.RefreshMail(); Application.DoEvents();
                    Label errorLabel = Metadata(history, Body(history, "失败短消息"));
                    Fits(errorLabel, history, "wrapped failure metadata");
                    // A height above 19 pixels is taken as more than one line of text.
                    Check(errorLabel.Height > 19, "long errors reserve multiple lines");
                    ((MessengerStore)typeof(MessengerClient).GetField("store", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client)).Change(delegate (MailState s) { s.outbox.RemoveAll(delegate (MailOutbox m) { return m.clientMessageId == failed.clientMessageId; }); });
                    // The failed item was removed just above, so it does not distort the later
                    // outbox counts.
                    reader.RefreshMail(); Application.DoEvents();
                    using (Bitmap statusPreview = new Bitmap(reader.Width, reader.Height)) { reader.DrawToBitmap(statusPreview, new Rectangle(Point.Empty, statusPreview.Size)); statusPreview.Save(Path.Combine(Program.Root, "chat-status-preview.png")); }

                    // Notification lifecycle: focus, mute and DND.
                    TestNotificationFocus(client, reader, transport, composer, dir);

                    // Image workflow: draft must survive cancel and optimistic send.
                    composer.Text = "发图时保留的草稿";
                    // A solid 600 by 300 bitmap, encoded with the app's own media code.
                    using (Bitmap source = new Bitmap(600, 300))
                    using (Graphics graphics = Graphics.FromImage(source))
                    {
                        graphics.Clear(Color.FromArgb(130, 170, 210));
                        MailImage image = MessengerMedia.Encode(source);
                        // Three preview outcomes in order: cancel, close without a button, then
                        // confirm; only the last may add to the outbox.
                        ConfirmImage(reader, client, image, false, false);
                        ConfirmImage(reader, client, image, false, true);
                        ConfirmImage(reader, client, image, true, false);
                    }
                    // The confirmed image shows as a pending bubble at the bottom before any sync.
                    reader.RefreshMail(); Application.DoEvents();
                    Bottom(history, "optimistic image reaches bottom");
                    // At this point the single visible picture is the pending image.
                    PictureBox pendingImage = history.Controls.OfType<PowerBubble>().SelectMany(x => x.Controls.OfType<PictureBox>()).Single(x => x.Visible);
                    IntPtr pendingImageHandle = pendingImage.Handle;
                    Check(pendingImage.Image != null, "pending image is visible");
                    // After acknowledgment the same picture control must still hold an image.
                    client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail(); Application.DoEvents();
                    Check(pendingImage.Handle == pendingImageHandle && pendingImage.Image != null, "image acknowledgment keeps same picture and bubble");
                    // The draft must persist both in the box and in the stored drafts for thread.
                    Check(composer.Text == "发图时保留的草稿" && client.Snapshot().drafts["thread"] == composer.Text, "image sending preserves draft");

                    // Emoji picker: every item is a click→queue contract.
                    foreach (string chosen in MessengerMedia.Ids)
                    {
                        // The outbox size is read before each pick, so every click must add
                        // exactly one sticker.
                        int before = client.Snapshot().outbox.Count;
                        Button emojiButton = Field<Button>(reader, "emoji");
                        // The picker's callback queues the picked id as a sticker and refreshes
                        // the reader.
                        ToolStripDropDown picker = MessengerMedia.Picker(emojiButton, delegate(string picked)
                            { client.QueueSticker("thread", picked); reader.RefreshMail(); });
                        picker.Location = new Point(-10000, -10000);
                        // Clicks the item at the chosen id's position in MessengerMedia.Ids.
                        EmojiPickerTests.Click(picker, Array.IndexOf(MessengerMedia.Ids, chosen));
                        Check(client.Snapshot().outbox.Count == before + 1 && client.Snapshot().outbox.Last().stickerId == chosen, "picker click queues chosen emoji exactly once");
                        Application.DoEvents();
                        // Once messages are pumped the picker must be disposed, while the reader
                        // and draft remain.
                        Check(picker.IsDisposed && !reader.IsDisposed && composer.Text == "发图时保留的草稿", "picker is released after send without closing chat or clearing draft");
                    }
                    reader.RefreshMail(); Application.DoEvents();
                    // Thirteen visible pictures means the confirmed image plus one for each
                    // sticker queued in the loop.
                    Check(history.Controls.OfType<PowerBubble>().SelectMany(x => x.Controls.OfType<PictureBox>()).Count(x => x.Visible) == 13, "all twelve Power emojis render locally");
                    client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail(); Application.DoEvents();
                    // A single sync must clear the whole outbox of the image and every sticker.
                    Check(client.Snapshot().outbox.Count == 0, "image and emoji outbox acknowledged exactly once");

                    // The image message is pushed again with expired set and the same seq.
                    MailMessage expired = client.Snapshot().messages.Single(x => x.kind == "image");
                    expired.image.expired = true; transport.Push("message.created", expired);
                    client.SyncOnce().GetAwaiter().GetResult(); reader.RefreshMail(); Application.DoEvents();
                    // The existing picture control must be hidden and cleared, and a placeholder
                    // body must appear.
                    Check(!pendingImage.Visible && pendingImage.Image == null && Body(history, "图片已过期") != null,
                        "expiration removes image and shows tombstone without sequence loss");
                    using (Bitmap shot = new Bitmap(reader.Width, reader.Height)) { reader.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size)); shot.Save(Path.Combine(Program.Root, "chat-media-preview.png")); }

                    // New sync order and selected contact. Active 1-2 and caret retained.
                    MessengerStore store = (MessengerStore)typeof(MessengerClient).GetField("store", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client);
                    // The selection, draft and a caret at 1 with length 2 are captured before the
                    // reordering.
                    object selected = contacts.SelectedItem; string beforeText = composer.Text;
                    composer.Focus();
                    composer.Select(1, 2);
                    // A muted conversation with a message dated far ahead must sort first by
                    // recency.
                    store.Change(delegate (MailState s) {
                        s.friends.Add(new MailFriend { conversationId = "newer", muted = true,
                            account = new MailAccount { id = "new-peer", displayName = "最新联系人" } });
                        s.conversations.Add(new MailConversation { id = "newer" });
                        s.messages.Add(new MailMessage { id = "newer-1", conversationId = "newer",
                            senderAccountId = "new-peer", seq = "1", createdAt = "2099-01-01T00:00:00Z", text = "最新的消息" });
                    });
                    reader.RefreshMail(); Application.DoEvents();
                    Check(contacts.Items[0].ToString() == "最新联系人", "newer message moves contact to top");
                    // After reordering the same selected item object and the same composer state
                    // must remain.
                    Check(ReferenceEquals(selected, contacts.SelectedItem) && composer.Text == beforeText && composer.SelectionStart == 1 && composer.SelectionLength == 2 && composer.Focused, "reordering preserves active contact, draft, caret and focus");
                    MailUnreadBadge unreadBadge = Field<MailUnreadBadge>(reader, "unreadBadge");
                    // The window's unread badge counts the muted conversation's message.
                    Check(unreadBadge.Visible && unreadBadge.Count == 1, "top badge includes muted unread without desktop notification");
                    // A change that only touches the draft must not reorder the contacts.
                    store.Change(delegate (MailState s) { s.drafts["thread"] = "仅草稿不置顶"; });
                    reader.RefreshMail(); Check(contacts.Items[0].ToString() == "最新联系人", "drafts do not change recency");
                    // An outbox item dated after the newer conversation's message must move thread
                    // back to the top.
                    store.Change(delegate (MailState s) { s.outbox.Add(new MailOutbox { clientMessageId = "recency-pending",
                        conversationId = "thread", createdAt = "2099-01-02T00:00:00Z", text = "最新发出的消息" }); });
                    reader.RefreshMail();
                    Check(ReferenceEquals(contacts.Items[0], selected), "outgoing message also moves conversation to top");
                    store.Change(delegate (MailState s) {
                        // Marks newer as read through seq 1 and removes the pending item, so the
                        // unread count drops to zero.
                        s.read["newer"] = "1";
                        s.outbox.RemoveAll(m => m.clientMessageId == "recency-pending");
                    });
                    reader.RefreshMail();
                    Check(unreadBadge.Count == 0 && !unreadBadge.Visible, "reading clears top badge");
                        // The reader is closed inside the try, and the finally disposes it in
                        // either case.
                        reader.Close();
                    }
                    finally { if (reader != null) reader.Dispose(); }
                }
            }
            finally
            {
                // Before the recursive delete, the path must lie under the temp folder and carry
                // the fixture prefix; otherwise Check throws and nothing is deleted.
                string root = Path.GetFullPath(dir);
                Check(root.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(root).StartsWith("PowerChat-refresh-"), "fixture cleanup confined");
                Directory.Delete(root, true);
            }
            // These suites run only after this one passed and its directory was removed.
            GiftCardTests.Run();
            ChatSwitchTests.Run();
            // The wording depends on the desktop type, matching how focus was measured during the
            // run.
            return "PASS: muted/DND envelope filtering and native image preview cancellation/close/single-confirmation passed. Gift cards render local crop/seed art and persist after reload. Windows chat retains native handles, text selection, composer caret, contact instances and reading position; send from history, acknowledgment, incoming burst and resizing reach the actual bottom after layout; nickname(alias) tracks rename and alias removal; short-message pending/sent/delivered/read metadata and wrapped errors fit fully with stable handles; " + (IsolatedDesktop() ? "isolated desktop native active-window/input focus" : "interactive desktop native foreground/input focus") + " survives 12 incoming badge cycles and 4 notifications while a different window is active; explicit badge click selects and activates chat. No production access.";
        }
    }
}
