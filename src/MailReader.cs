/*
 * Shows a contact list beside a paged message history and a composer, all redrawn from snapshots
 * that MessengerClient returns. RefreshMail is the central pass: it settles which conversation is
 * shown, refreshes the contact rows, turns stored messages and pending outbox entries into Item
 * records, and slices out a page of at most HistoryPageSize items. That page is then matched by
 * key to reusable Bubble controls, and the rows are laid out again only when the set or a geometry
 * changed. Composer actions (text, image, sticker, mention, reply) queue work through the client
 * and then call RefreshMail again. Battle invite cards poll preparation data on a timer and answer
 * asynchronously, checking the account and conversation again after each await. Read receipts are
 * sent only while the newest page is scrolled to the bottom and the window holds focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PowerDesktop
{
    // Desktop conversation independent of the message center.
    sealed class MailReader : PowerWindow
    {
        /// <summary>
        /// Upper bound on rendered items; the older/newer handlers, JumpToMessage and RefreshMail
        /// all do their page arithmetic with it, so changing it shifts every paging step.
        /// </summary>
        const int HistoryPageSize = 60;
        /// <summary>
        /// Card fonts are shared by every bubble's labels and disposed in Dispose, so no bubble
        /// label may keep using them after the form is gone.
        /// </summary>
        readonly Font giftHeadingFont = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
        readonly Font giftNameFont = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        readonly Font giftCaptionFont = new Font("Microsoft YaHei UI", 8);
        readonly Font metaFont = new Font("Microsoft YaHei UI", 7.5f);
        /// <summary>
        /// Avatar painter shared by contact rows, bubble avatars and mention menu icons; disposed
        /// with the form.
        /// </summary>
        readonly ChatAvatar avatars;
        /// <summary>
        /// One ListBox row; RefreshContacts updates these objects in place so the selected row
        /// object survives reordering, and ToString supplies the friend's name as the row text.
        /// </summary>
        sealed class Contact { internal MailFriend Friend; internal int Unread; internal long LastAt; internal string Preview;
            public override string ToString() { return Friend.Name; }
        }
        /// <summary>
        /// One renderable history entry built either from a stored message or an outbox entry. The
        /// whole list is serialized into the render key, so a change in any field forces a redraw.
        /// Own messages with a client id get the key "mine:"+clientMessageId, the same key their
        /// outbox entry used, so a message keeps its bubble when it moves from pending to stored.
        /// </summary>
        sealed class Item {
            public string Key, Text, Status, Stamp, Retry, Kind, StickerId, MessageId;
            public MailAccount Account;
            public string Sender, Quote, QuoteId;
            public bool System;
            public MailImage Image;
            public MailGardenGift Gift;
            public MailPokerInvite Poker;
            public MailBattleInvite Battle;
            public string BattleSelf;
            public bool Mine;
        }
        /// <summary>
        /// Controls and cached state for one history row. Box, Meta, Retry, Avatar, Sender and
        /// Quote are children of the history panel, while the body, picture, card labels and
        /// buttons live inside Box. MediaGeneration lets asynchronous image loads detect that the
        /// row was recycled while they were waiting.
        /// </summary>
        sealed class Bubble {
            internal long MediaGeneration;
            internal ContextMenuStrip Menu;
            internal PictureBox Avatar;
            internal MailAccount Account;
            internal Label Sender, Quote;
            internal string MessageId, QuoteId;
            internal PowerBubble Box;
            internal TextBox Body;
            internal PictureBox Picture;
            internal string MediaKey;
            internal Label Meta, GiftHeading, GiftName, GiftNote, GiftBadge;
            internal Button Retry, Join, BattleAccept, BattleReject;
            internal MailBattleInvite Battle;
            internal string Text, RetryId, JoinTable;
            internal int JoinSmall, JoinBig;
            internal bool Mine, RetryShown;
            internal int LayoutWidth;
        }
        sealed class HistoryPanel : Panel
        {
            /// <summary>
            /// Records whether BeginBatch actually froze painting, so EndBatch only unfreezes what
            /// it froze.
            /// </summary>
            bool frozen;
            /// <summary>
            /// Set by RespondBattle while a response is in flight so that focusing a card button
            /// does not make the panel jump to it.
            /// </summary>
            internal bool PreserveFocusScroll;
            [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
            internal HistoryPanel() { DoubleBuffered = true; }
            protected override Point ScrollToControl(Control activeControl)
            {
                // Returning the current display origin keeps the scroll position unchanged when a
                // child gains focus.
                return PreserveFocusScroll ? DisplayRectangle.Location : base.ScrollToControl(activeControl);
            }
            /// <summary>
            /// Must be paired with EndBatch; RefreshMail does this in try/finally. Painting is
            /// frozen only when the handle exists and the panel is visible, because sending to a
            /// window that isn't shown would create or touch a handle needlessly.
            /// </summary>
            internal void BeginBatch()
            {
                SuspendLayout();
                frozen = IsHandleCreated && Visible;
                if (frozen) SendMessage(Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
            }
            internal void EndBatch(Action restoreScroll)
            {
                // The scroll restore runs after layout but before painting resumes, so the user
                // sees only the final position and never the intermediate jump to the top.
                try { ResumeLayout(true); PerformLayout(); if (restoreScroll != null) restoreScroll(); }
                finally
                {
                    if (frozen)
                    {
                        SendMessage(Handle, 0x000B, new IntPtr(1), IntPtr.Zero);
                        // Painting was suppressed for the panel and its children during the batch,
                        // so the whole subtree is invalidated to repaint at once.
                        Invalidate(true);
                        frozen = false;
                    }
                }
            }
        }
        readonly MessengerClient client;
        readonly ListBox contacts = new ListBox();
        readonly HistoryPanel history = new HistoryPanel();
        readonly PowerBubble composer = new PowerBubble();
        /// <summary>
        /// Hidden bubbles kept for reuse; they stay parented to the history panel and are only
        /// disposed in Dispose.
        /// </summary>
        readonly Queue<Bubble> spareBubbles = new Queue<Bubble>();
        /// <summary>
        /// Visible bubbles keyed by Item.Key for the page currently drawn.
        /// </summary>
        readonly Dictionary<string, Bubble> bubbles = new Dictionary<string, Bubble>();
        readonly Label empty = new Label();
        readonly ToolTip names = new ToolTip();
        readonly TextBox input = new TextBox();
        readonly Label heading = new Label(), status = new Label();
        readonly Button send = new PowerButton(), settings = new PowerButton(), photo = new PowerButton(), emoji = new PowerButton(), gift = new PowerButton();
        readonly Label contactsHeading = new Label();
        readonly MailUnreadBadge unreadBadge = new MailUnreadBadge();
        internal event Action SettingsRequested;
        internal event Action<string, Form> GiftRequested;
        internal event Action<string, int, int> PokerJoinRequested;
        internal event Action<string> BattleViewRequested;
        readonly Button jumpMention = new PowerButton { Text = "@我" }, newGroup = new PowerButton { Text = "＋" }, groupDetails = new PowerButton { Text = "···" }, mention = new PowerButton { Text = "@" }, replyContext = new PowerButton { Visible = false };
        readonly Dictionary<string, string> mentionIds = new Dictionary<string, string>();
        /// <summary>
        /// Message id the next group message replies to; cleared on send, on contact switch and by
        /// clicking the reply bar.
        /// </summary>
        string replyTo;
        /// <summary>
        /// Ticks every two seconds into RefreshPreparation, which applies its own throttle and skip
        /// conditions.
        /// </summary>
        readonly Timer battlePoll = new Timer { Interval = 2000 };
        /// <summary>
        /// Last battle preparation fetched for this account; OwnBattleName reads it to label cards,
        /// and it is reset to null when a fetch fails.
        /// </summary>
        BattlePreparation preparation;
        bool preparing, respondingBattle;
        DateTime nextPreparation;
        /// <summary>
        /// historyStart of -1 means the view follows the newest page; otherwise it is the index of
        /// the first shown item. historyTotal is the item count from the last render, used by the
        /// paging buttons and by the pinning rule in RefreshMail.
        /// </summary>
        int historyStart = -1, historyTotal;
        readonly Button older = new PowerButton { Text = "更早消息" }, newer = new PowerButton { Text = "更新消息" }, latest = new PowerButton { Text = "回到最新" };
        /// <summary>
        /// drawn and contactKey hold the last render keys; clearing drawn forces a full rebuild.
        /// renderedThrough is the seq of the last stored message rendered, "0" when there is none,
        /// and is what Acknowledge reports as read.
        /// </summary>
        string conversation = "", drawn = "", contactKey = "", renderedThrough = "0";
        /// <summary>
        /// Remembers which conversation historyStart belongs to, so switching chats resets paging
        /// to the latest page.
        /// </summary>
        string historyConversation = "";
        /// <summary>
        /// rendering blocks re-entrant RefreshMail calls and contact selection events during a
        /// pass; loadingDraft suppresses the TextChanged handler for programmatic writes; scrollEnd
        /// asks the next render to jump to the bottom.
        /// </summary>
        bool rendering, loadingDraft, scrollEnd = true;

        // Builds the standalone mail reader and wires contacts, history, and sending.
        internal MailReader(MessengerClient client)
        {
            this.client = client;
            avatars = new ChatAvatar(client);
            Text = "帕瓦 · 聊天"; Font = new Font("Microsoft YaHei UI", 9); AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(580, 480); AllowResize = true; MinimumSize = new Size(560, 420);
            ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            BackColor = PowerTheme.Paper; ForeColor = PowerTheme.Ink;
            contacts.DrawMode = DrawMode.OwnerDrawFixed; contacts.ItemHeight = 52; contacts.BorderStyle = BorderStyle.None; contacts.BackColor = Color.FromArgb(250, 239, 233);
            contacts.DrawItem += DrawContact;
            // The tooltip shows the hovered row's full name (rows ellipsize it); it is reassigned
            // only when the text differs so that it isn't reset on every mouse move.
            contacts.MouseMove += delegate(object sender, MouseEventArgs e) { int i = contacts.IndexFromPoint(e.Location); string tip = i < 0 ? "" : ((Contact)contacts.Items[i]).Friend.Name; if (names.GetToolTip(contacts) != tip) names.SetToolTip(contacts, tip); };
            history.AutoScroll = true; history.BackColor = BackColor;
            // Scrolling may bring the bottom into view, which is one of the conditions Acknowledge
            // needs.
            history.Scroll += delegate { Acknowledge(); };
            empty.SetBounds(14, 24, 300, 45); empty.ForeColor = PowerTheme.Muted; history.Controls.Add(empty);
            history.Controls.AddRange(new Control[] { older, newer, latest });
            // From the latest view the base is historyTotal-60, clamped at 0, and the new start is
            // one page earlier, again clamped. Example: total 150 gives base 90 and start 30;
            // pressing again gives 0.
            older.Click += delegate { PageHistory(Math.Max(0, (historyStart < 0 ? Math.Max(0, historyTotal - HistoryPageSize) : historyStart) - HistoryPageSize)); };
            // Moves one page forward, but when the next start would fall inside the last page it
            // returns to -1 and follows the latest. Example: start 30, total 150: next 90 >= 90,
            // so it becomes -1.
            newer.Click += delegate { int next = historyStart + HistoryPageSize; PageHistory(next >= historyTotal - HistoryPageSize ? -1 : next); };
            latest.Click += delegate { PageHistory(-1); };
            input.Multiline = true; input.AcceptsReturn = true; input.ScrollBars = ScrollBars.Vertical; input.MaxLength = 2000; input.BorderStyle = BorderStyle.None;
            composer.BackColor = Color.FromArgb(255, 253, 249);
            composer.Controls.Add(input);
            heading.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            send.Text = "发送"; photo.Text = "图片"; emoji.Text = "表情";
            photo.Click += delegate { ChooseImage(); };
            emoji.Click += delegate {
                // The sticker goes to whatever conversation is current when the choice is made;
                // errors from opening the picker and from queueing are both shown in the status
                // label.
                try { MessengerMedia.Picker(emoji, delegate(string id) {
                    try { client.QueueSticker(conversation, id); scrollEnd = true; RefreshMail(); }
                    catch (Exception x) { status.Text = x.Message; } });
                } catch (Exception x) { status.Text = x.Message; }
            };
            gift.Text = "赠送"; gift.Name = "gardenGift";
            // Gifts are raised only with a selected conversation; this form is passed along as the
            // owner window.
            gift.Click += delegate { if (GiftRequested != null && !string.IsNullOrEmpty(conversation)) GiftRequested(conversation, this); };
            settings.Text = "信使设置"; settings.Click += delegate { if (SettingsRequested != null) SettingsRequested(); };
            contactsHeading.Text = "聊天"; contactsHeading.ForeColor = PowerTheme.Muted;
            Controls.AddRange(new Control[] { contacts, heading, history, composer, send, photo, emoji, gift, status, settings, contactsHeading, unreadBadge });
            Controls.AddRange(new Control[] { newGroup, groupDetails, mention, replyContext, jumpMention });
            // Jumps to the newest message whose mentions list contains this account's id; nothing
            // happens when there is none.
            jumpMention.Click += delegate { MailState state = client.Snapshot(); MailMessage target = MessengerStore.Messages(state, conversation).LastOrDefault(x => x.mentions != null && x.mentions.Contains(state.accountId)); if (target != null) JumpToMessage(target.id); };
            // After the group dialog returns OK the new group becomes current, the input is
            // cleared without running the draft handler, and clearing drawn forces a complete
            // redraw.
            newGroup.Click += delegate { using (GroupWindow gw = new GroupWindow(client, null)) { if (gw.ShowDialog(this) == DialogResult.OK) { conversation = gw.SelectedConversation; client.SelectChat(conversation); loadingDraft = true; input.Clear(); loadingDraft = false; drawn = ""; RefreshMail(); } } };
            groupDetails.Click += delegate { MailGroup group = client.Snapshot().groups.FirstOrDefault(x => x.id == conversation); if (group != null) using (GroupWindow gw = new GroupWindow(client, group)) { gw.ShowDialog(this); RefreshMail(); } };
            mention.Click += delegate { ChooseMention(); };
            replyContext.Click += delegate { replyTo = null; replyContext.Visible = false; LayoutChat(); };
            PowerTheme.Style(this);
            LayoutChat();
            // Ignored while rendering because RefreshContacts sets SelectedIndex itself. The old
            // conversation's draft is saved before switching, and reply and mention state is
            // dropped because it belongs to the old chat.
            contacts.SelectedIndexChanged += delegate {
                if (rendering) return;
                Contact c = contacts.SelectedItem as Contact; if (c == null) return;
                SaveDraft(); replyTo = null; mentionIds.Clear(); replyContext.Visible = false; conversation = c.Friend.conversationId; client.SelectChat(conversation);
                // The stored draft is loaded under loadingDraft so the TextChanged handler doesn't
                // truncate it or save it straight back.
                loadingDraft = true; input.Text = client.Snapshot().drafts.TryGetValue(conversation, out string draft) ? draft : ""; loadingDraft = false; drawn = "";
                scrollEnd = true; RefreshMail(); input.Focus();
            };
            // The text is limited to 1000 code points; MaxLength only caps at 2000 UTF-16 units.
            // The loop counts a surrogate pair as one step. Example: 1200 BMP characters stop at
            // chars 1000, so the text is cut to 1000 and the caret is clamped to 1000.
            input.TextChanged += delegate {
                if (loadingDraft) return;
                string original = input.Text; int chars = 0, count = 0;
                while (chars < original.Length && count < 1000) { chars += char.IsHighSurrogate(original[chars]) && chars + 1 < original.Length && char.IsLowSurrogate(original[chars + 1]) ? 2 : 1; count++; }
                if (chars < original.Length) { int cursor = Math.Min(input.SelectionStart, chars); loadingDraft = true; input.Text = original.Substring(0, chars); input.SelectionStart = cursor; loadingDraft = false; }
                SaveDraft();
                // In an active group a trailing '@' is removed and the mention menu opens instead;
                // the chosen member is then inserted as "@name ".
                if (input.Text.EndsWith("@") && client.Snapshot().groups.Any(g => g.id == conversation && g.active)) { loadingDraft = true; input.Text = input.Text.Substring(0, input.Text.Length - 1); input.SelectionStart = input.Text.Length; loadingDraft = false; ChooseMention(); }
            };
            input.KeyDown += delegate(object sender, KeyEventArgs e) {
                // Ctrl+V with an image on the clipboard bypasses the text paste and goes through
                // QueueImage, including its confirmation dialog.
                if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage()) {
                    e.SuppressKeyPress = true;
                    try { using (Image pasted = Clipboard.GetImage()) QueueImage(MessengerMedia.Encode(pasted)); }
                    catch (Exception x) { status.Text = x.Message; }
                }
                else if (e.KeyCode == Keys.Return && !e.Shift && !e.Control && !e.Alt) { e.SuppressKeyPress = true; Send(); }
            };
            battlePoll.Tick += delegate { RefreshPreparation(); }; battlePoll.Start();
            send.Click += delegate { Send(); };
            // Scrolls to the end only after the form is first shown, because before that the panel
            // has no real size to scroll.
            Shown += delegate { ScrollToEnd(); RefreshPreparation(); };
            Activated += delegate { Acknowledge(); };
            FormClosing += delegate { SaveDraft(); };
            RefreshMail();
        }
        /// <summary>
        /// Resolves a sender in order: own account built from state fields, friends, members of any
        /// group, group profiles, and finally a bare account with the id and name carried by the
        /// message.
        /// </summary>
        MailAccount AccountFor(MailState s, string id, string name)
        {
            if (id == s.accountId) return new MailAccount { id = id, displayName = s.displayName, avatarHash = s.avatarHash, avatarFrame = s.avatarFrame };
            MailFriend friend = s.friends.FirstOrDefault(x => x.account.id == id); if (friend != null) return friend.account;
            MailGroupMember member = s.groups.SelectMany(g => g.members).FirstOrDefault(x => x.account.id == id); if (member != null) return member.account;
            MailAccount profile = s.groups.SelectMany(g => g.profiles).FirstOrDefault(a => a.id == id);
            return profile ?? new MailAccount { id = id, displayName = name };
        }
        /// <summary>
        /// Clearing drawn forces a rebuild. A start of -1 returns to the bottom through scrollEnd;
        /// any other start is shown from the top of the panel after the render.
        /// </summary>
        void PageHistory(int start) { historyStart = start; drawn = ""; scrollEnd = start < 0; RefreshMail(); if (start >= 0) history.AutoScrollPosition = Point.Empty; }
        /// <summary>
        /// The index comes from stored messages, which precede outbox entries in RefreshMail's
        /// list, so it matches the item index. Near the end the view follows the latest; otherwise
        /// it starts 30 items earlier. Example: index 100 of 300 gives start 70. Setting
        /// historyConversation first stops RefreshMail from resetting the page.
        /// </summary>
        void JumpToMessage(string id)
        {
            List<MailMessage> all = MessengerStore.Messages(client.Snapshot(), conversation);
            int index = all.FindIndex(m => m.id == id); if (index < 0) return;
            historyConversation = conversation; historyStart = index >= all.Count - HistoryPageSize ? -1 : Math.Max(0, index - 30);
            drawn = ""; scrollEnd = false; RefreshMail();
            // The scroll happens after RefreshMail has placed the bubble, so its position is
            // current.
            Bubble bubble = bubbles.Values.FirstOrDefault(x => x.MessageId == id); if (bubble != null) history.ScrollControlIntoView(bubble.Box);
        }
        void ChooseMention()
        {
            // Only active groups offer mentions; own account is excluded from the list.
            MailGroup group = client.Snapshot().groups.FirstOrDefault(x => x.id == conversation && x.active); if (group == null) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (MailGroupMember member in group.members.Where(x => x.account.id != client.AccountId))
            {
                Bitmap mark = new Bitmap(28, 28);
                using (Graphics g = Graphics.FromImage(mark)) avatars.Draw(g, new Rectangle(0,0,28,28), member.account, mention);
                // Clicking a member records the mapping used by Send and inserts "@name " at the
                // caret.
                menu.Items.Add(member.ToString(), mark, delegate { mentionIds[member.account.id] = member.ToString(); input.SelectedText = "@" + member + " "; input.Focus(); });
            }
            // Each item owns its avatar bitmap, so the icons and the menu are disposed together
            // once the menu closes; BeginInvoke defers this until the closing event has finished.
            menu.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e) { BeginInvoke((Action)delegate { foreach (ToolStripItem it in menu.Items) if (it.Image != null) it.Image.Dispose(); menu.Dispose(); }); };
            // Opens above the mention button, shifted up 24 px per member and by at most 300 px.
            menu.Show(mention, new Point(0, -Math.Min(300, group.members.Count * 24)));
        }
        // Preserves composer state across refreshes and inputs.
        void SaveDraft() { if (string.IsNullOrEmpty(conversation)) return; try { client.Draft(conversation, input.Text); } catch (Exception) { } }
        /// <summary>
        /// Group sends include mentions still present in the text and the reply target; direct
        /// chats send plain text. On success reply and mention state is cleared, the input is
        /// emptied without running the draft handler, and the view jumps to the bottom. On failure
        /// the input is kept and the error is shown.
        /// </summary>
        void Send()
        {
            if (string.IsNullOrEmpty(conversation)) return;
            try
            {
                if (client.Snapshot().groups.Any(g => g.id == conversation))
                    client.QueueGroup(conversation, input.Text, mentionIds.Where(x => input.Text.Contains("@" + x.Value)).Select(x => x.Key).ToArray(), replyTo);
                else client.Queue(conversation, input.Text);
                replyTo = null; mentionIds.Clear(); replyContext.Visible = false; LayoutChat(); loadingDraft = true; input.Clear(); loadingDraft = false; status.Text = ""; scrollEnd = true; RefreshMail(); input.Focus();
            }
            catch (Exception x) { status.Text = x.Message; }
        }
        void ChooseImage()
        {
            if (string.IsNullOrEmpty(conversation)) return;
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "发送图片", Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif", Multiselect = false })
                if (dialog.ShowDialog(this) == DialogResult.OK) try { QueueImage(MessengerMedia.FromFile(dialog.FileName)); } catch (Exception x) { status.Text = x.Message; }
        }
        /// <summary>
        /// Conversation and account are captured before the modal confirmation. Unknown or blocked
        /// conversations return silently. If the window closed, the chat or account changed, or the
        /// client is no longer configured while the dialog was open, it throws; both callers catch
        /// that and show the message.
        /// </summary>
        void QueueImage(MailImage image)
        {
            string target = conversation, account = client.AccountId;
            MailFriend expected = ChatGroups.Contacts(client.Snapshot()).FirstOrDefault(x => x.conversationId == target);
            if (expected == null || expected.blocked) return;
            using (MailImageConfirm confirm = new MailImageConfirm(image, expected.Name))
            {
                if (confirm.ShowDialog(this) != DialogResult.OK) return;
                if (IsDisposed || conversation != target || client.AccountId != account || !client.Configured) throw new InvalidOperationException("聊天或账号已切换，请重新选择图片。");
                client.QueueImage(target, image);
            }
            status.Text = ""; scrollEnd = true; RefreshMail(); input.Focus();
        }
        /// <summary>
        /// Paints a 52 px row: background (highlighted when selected), 33 px avatar, name with a
        /// blocked suffix, preview line, and an unread badge that caps at "99+".
        /// </summary>
        void DrawContact(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= contacts.Items.Count) return;
            Contact c = (Contact)contacts.Items[e.Index]; bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? PowerTheme.Rose : contacts.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
            avatars.Draw(e.Graphics, new Rectangle(e.Bounds.X + 7, e.Bounds.Y + 9, 33, 33), c.Friend.account, contacts, c.Friend.group);
            TextRenderer.DrawText(e.Graphics, c.Friend.Name + (c.Friend.blocked ? " · 已拉黑" : ""), Font, new Rectangle(e.Bounds.X + 48, e.Bounds.Y + 7, e.Bounds.Width - 72, 21), ForeColor, TextFormatFlags.EndEllipsis);
            using (Font small = new Font(Font.FontFamily, 8)) TextRenderer.DrawText(e.Graphics, c.Preview ?? "还没有消息", small, new Rectangle(e.Bounds.X + 48, e.Bounds.Y + 30, e.Bounds.Width - 56, 18), PowerTheme.Muted, TextFormatFlags.EndEllipsis);
            if (c.Unread > 0)
            {
                Rectangle badge = new Rectangle(e.Bounds.Right - 27, e.Bounds.Top + 6, 22, 19);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(218, 57, 67))) e.Graphics.FillEllipse(brush, badge);
                using (Font small = new Font("Segoe UI", 8, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, c.Unread > 99 ? "99+" : c.Unread.ToString(), small, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        // Keeps the selectable contact rows synchronized with account state.
        void RefreshContacts(MailState s)
        {
            // Group previews are prefixed with the last sender's name unless the last message is a
            // system message. Rows sort by latest activity, newest first, with ties broken by
            // ordinal conversation id so the order stays stable.
            List<Contact> list = ChatGroups.Contacts(s).Select(f =>
            {
                MailActivity activity = MailActivity.Latest(s, f.conversationId);
                if (f.group != null)
                {
                    MailMessage last = MessengerStore.Messages(s, f.conversationId).LastOrDefault();
                    if (last != null && !last.system) activity.Preview = (last.senderName ?? "") + "：" + activity.Preview;
                }
                return new Contact { Friend = f, Unread = f.blocked ? 0 : MessengerStore.Unread(s, f.conversationId), LastAt = activity.At, Preview = activity.Preview };
            })
                .OrderByDescending(c => c.LastAt)
                .ThenBy(c => c.Friend.conversationId, StringComparer.Ordinal).ToList();
            // Blocked chats contribute 0 because their Unread is forced to 0 above.
            unreadBadge.Count = list.Sum(c => c.Unread);
            // The key covers every field the rows paint plus the selected conversation, so when
            // nothing visible changed the list is not touched and does not repaint.
            string key = MessengerStore.Json().Serialize(new { conversation, list = list.Select(c => new { c.Friend.conversationId, c.Friend.Name, c.Friend.account.avatarHash, c.Friend.account.avatarFrame, c.Friend.group, c.Friend.blocked, c.Unread, c.Preview, c.LastAt }).ToArray() });
            if (key == contactKey) return; contactKey = key;
            contacts.BeginUpdate();
            try
            {
                // With the same id sequence the existing rows are updated in place; otherwise the
                // list is rebuilt, reusing the existing row objects by conversation id.
                bool same = contacts.Items.Count == list.Count;
                for (int i = 0; same && i < list.Count; i++) same = ((Contact)contacts.Items[i]).Friend.conversationId == list[i].Friend.conversationId;
                if (!same)
                {
                    // Preserve the selected row rather than replacing it with a recomputed duplicate.
                    Dictionary<string, Contact> existing = contacts.Items.Cast<Contact>().ToDictionary(c => c.Friend.conversationId);
                    contacts.Items.Clear();
                    foreach (Contact next in list)
                        if (existing.TryGetValue(next.Friend.conversationId, out Contact current)) { current.Friend=next.Friend; current.Unread=next.Unread; current.Preview=next.Preview; current.LastAt=next.LastAt; contacts.Items.Add(current); }
                        else contacts.Items.Add(next);
                }
                else for (int i = 0; i < list.Count; i++) { Contact current = (Contact)contacts.Items[i]; current.Friend = list[i].Friend; current.Unread = list[i].Unread; current.Preview = list[i].Preview; current.LastAt = list[i].LastAt; }
                // Gets -1 when the conversation isn't listed; the selection event this raises is
                // ignored because RefreshMail holds rendering.
                contacts.SelectedIndex = list.FindIndex(c => c.Friend.conversationId == conversation);
            }
            finally { contacts.EndUpdate(); }
        }
        // Rebuilds the visible message list and composer state from the latest mail snapshot.
        internal void RefreshMail()
        {
            // The rendering flag covers the whole pass, so calls made from events fired during
            // layout return immediately.
            if (IsDisposed || rendering) return;
            // Runs first and asynchronously; its own guards prevent loops, and once data arrives
            // it calls RefreshMail again.
            RefreshPreparation();
            MailState s = client.Snapshot(); rendering = true;
            try
            {
                // When the current conversation is not a contact, the fallback order is the
                // client's active conversation, then the first unblocked chat with unread
                // messages, then the first contact, then "". Its draft is loaded and a full redraw
                // to the bottom is forced.
                if (!ChatGroups.Contacts(s).Any(f => f.conversationId == conversation))
                {
                    MailFriend first = ChatGroups.Contacts(s).FirstOrDefault(f => f.conversationId == s.activeConversation) ?? ChatGroups.Contacts(s).FirstOrDefault(f => !f.blocked && MessengerStore.Unread(s, f.conversationId) > 0) ?? ChatGroups.Contacts(s).FirstOrDefault();
                    conversation = first == null ? "" : first.conversationId;
                    loadingDraft = true;
                    input.Text = s.drafts.TryGetValue(conversation, out string draft) ? draft : "";
                    loadingDraft = false;
                    drawn = ""; scrollEnd = true;
                }
                RefreshContacts(s);
                MailFriend chat = ChatGroups.Contacts(s).FirstOrDefault(f => f.conversationId == conversation);
                heading.Text = chat == null ? "选择联系人" : chat.Name + (chat.group == null ? "" : "（" + chat.group.members.Count + "）");
                names.SetToolTip(heading, heading.Text);
                // Composing is disabled without a chat or for blocked chats. Gifts are further
                // limited to direct chats, and the && short-circuits so chat.group is read only
                // when chat is not null.
                send.Enabled = input.Enabled = photo.Enabled = emoji.Enabled = gift.Enabled = chat != null && !chat.blocked;
                gift.Enabled = gift.Enabled && chat.group == null;
                groupDetails.Visible = chat != null && chat.group != null; mention.Visible = groupDetails.Visible;
                jumpMention.Visible = groupDetails.Visible && MessengerStore.Messages(s, conversation).Any(m => m.mentions != null && m.mentions.Contains(s.accountId));
                List<MailMessage> ordered = MessengerStore.Messages(s, conversation);
                MailConversation preferences = s.conversations.FirstOrDefault(c => c.id == conversation);
                List<Item> entries = new List<Item>();
                foreach (MailMessage m in ordered)
                {
                    bool mine = m.senderAccountId == s.accountId;
                    string state = "已发送";
                    // Receipt status applies only to own messages when the conversation has a peer
                    // receipt: "read" if readThroughSeq reaches the message seq under Compare,
                    // else "delivered" if deliveredThroughSeq does, else "sent".
                    if (mine && preferences != null && preferences.peerReceipt != null)
                    {
                        if (MessengerStore.Compare(preferences.peerReceipt.readThroughSeq, m.seq) >= 0) state = "已读";
                        else if (MessengerStore.Compare(preferences.peerReceipt.deliveredThroughSeq, m.seq) >= 0) state = "已送达";
                    }
                    // Sender names are shown only for other people's messages in groups. The quote
                    // text is "sender：text" from the reply, and QuoteId lets a quote click jump to
                    // the original.
                    entries.Add(new Item { Key = conversation + "|" + (mine && !string.IsNullOrEmpty(m.clientMessageId) ? "mine:" + m.clientMessageId : "message:" + m.id), Text = m.text, Sender = chat != null && chat.group != null && !mine ? m.senderName : "", System = m.system, QuoteId = m.reply == null ? null : m.reply.id, Quote = m.reply == null ? "" : m.reply.senderName + "：" + m.reply.text, Account = AccountFor(s, m.senderAccountId, m.senderName), Kind = m.kind, StickerId = m.stickerId, Image = m.image, Gift = m.gardenGift, Poker = m.pokerInvite, Battle = m.battleInvite, BattleSelf = OwnBattleName(m.battleInvite, mine), MessageId = m.id, Mine = mine, Status = mine ? state : "", Stamp = m.createdAt });
                }
                // Outbox entries come after stored messages. Status shows the error text or a
                // pending label, and Retry carries the client id only when the entry has an error.
                foreach (MailOutbox o in s.outbox.Where(x => x.conversationId == conversation))
                    entries.Add(new Item { Key = conversation + "|mine:" + o.clientMessageId, Text = o.text, Account = AccountFor(s, s.accountId, s.displayName), Kind = o.kind, StickerId = o.stickerId, Image = o.image, MessageId = o.clientMessageId, Mine = true, Status = string.IsNullOrEmpty(o.error) ? "待发送" : o.error, Stamp = o.createdAt, Retry = string.IsNullOrEmpty(o.error) ? null : o.clientMessageId });
                if (historyConversation != conversation) { historyConversation = conversation; historyStart = -1; }
                // When the view follows the latest, the previous total was a full page, new items
                // arrived and the user is scrolled up, the start is pinned to the old last-page
                // start so the rows don't shift. Example: total 80 showed 20..79; 3 arrive, so
                // start stays 20 and the newer button appears.
                if (scrollEnd) historyStart = -1;
                else if (historyStart < 0 && historyTotal >= HistoryPageSize && entries.Count > historyTotal && !AtBottom()) historyStart = historyTotal - HistoryPageSize;
                historyTotal = entries.Count;
                // Following the latest gives max(0, total-60), e.g. total 150 gives 90; an
                // explicit start is clamped to the last index so a shrunken history still shows
                // something.
                int firstIndex = historyStart < 0 ? Math.Max(0, historyTotal - HistoryPageSize) : Math.Min(historyStart, Math.Max(0, historyTotal - 1));
                entries = entries.Skip(firstIndex).Take(HistoryPageSize).ToList();
                // The latest button is shown only while a fixed page is shown; older and newer
                // depend on whether items exist before or after the slice.
                older.Visible = firstIndex > 0; newer.Visible = firstIndex + HistoryPageSize < historyTotal; latest.Visible = historyStart >= 0;
                renderedThrough = ordered.Count == 0 ? "0" : ordered.Last().seq;
                // History width is part of the key because bubble sizes depend on it, so a resize
                // forces a redraw even when the content is the same.
                string key = history.Width + "|" + MessengerStore.Json().Serialize(new { conversation, firstIndex, historyTotal, items = entries });
                if (key == drawn) return;
                drawn = key;
                // bottom is read before any layout, because re-laying out rows changes the scroll
                // extent; prior is the offset restored when the user was not at the bottom.
                bool bottom = scrollEnd || AtBottom(); int prior = -history.AutoScrollPosition.Y; bool changed = false;
                // Freeze drawing while re-parenting avoids native flicker during scroll refreshes.
                bool restore = false;
                history.BeginBatch();
                try
                {
                // Bubbles whose keys left the page, and all spares, go into one pool of candidates
                // for reuse.
                HashSet<string> wanted = new HashSet<string>(entries.Select(e => e.Key));
                Queue<Bubble> unused = new Queue<Bubble>();
                bool gone(string id) { return !wanted.Contains(id); }
                foreach (string id in bubbles.Keys.Where(gone).ToArray()) { unused.Enqueue(bubbles[id]); bubbles.Remove(id); changed = true; }
                while (spareBubbles.Count > 0) unused.Enqueue(spareBubbles.Dequeue());
                foreach (Item item in entries)
                {
                    Bubble b;
                    // A new key takes a pooled bubble after ResetBubble, or builds a new one, and
                    // always counts as a change so the rows are laid out again.
                    if (!bubbles.TryGetValue(item.Key, out b))
                    {
                        if (unused.Count > 0) { b = unused.Dequeue(); ResetBubble(b); }
                        else b = CreateBubble();
                        bubbles.Add(item.Key, b); changed = true;
                    }
                    // Grouped mail updates must force a layout pass to refresh changed geometry and profile state.
                    if (UpdateBubble(b, item)) changed = true;
                }
                // Leftovers are blanked and hidden but stay parented to the panel as spares, so
                // the next pass can reuse them without creating controls.
                while (unused.Count > 0) { Bubble b = unused.Dequeue(); ResetBubble(b); b.Body.Text = ""; b.Account = null; foreach (Control c in new Control[] { b.Box, b.Meta, b.Retry, b.Avatar, b.Sender, b.Quote }) c.Visible = false; spareBubbles.Enqueue(b); }
                empty.Visible = entries.Count == 0;
                empty.Text = chat == null ? "在信使设置里添加好友后，点击联系人聊天。" : "还没有消息，打个招呼吧。";
                // Rows are positioned only when the set changed or a jump to the end was
                // requested. The scroll is reset to the origin first because child locations are
                // relative to the scrolled view, so this makes the computed tops absolute.
                if (changed || scrollEnd)
                {
                    history.AutoScrollPosition = Point.Empty;
                    older.SetBounds(8, 7, 100, 26); newer.SetBounds(113, 7, 100, 26); latest.SetBounds(218, 7, 100, 26);
                    // Leaves 42 px at the top for the paging buttons when history spans more than
                    // one page.
                    int top = historyTotal > HistoryPageSize ? 42 : 12;
                    foreach (Item item in entries)
                    {
                        Bubble b = bubbles[item.Key];
                        // System rows are centered; own rows are right-aligned, leaving the
                        // scrollbar width plus 58 px for the avatar; others start at 52 px after
                        // their avatar.
                        int left = item.System ? Math.Max(12, (history.Width - b.Box.Width) / 2) : (b.Mine ? Math.Max(12, history.Width - SystemInformation.VerticalScrollBarWidth - b.Box.Width - 58) : 52);
                        b.Avatar.Location = new Point(b.Mine ? history.Width - SystemInformation.VerticalScrollBarWidth - 44 : 10, top);
                        // Sender and quote labels stack above the box and push it down by 20 and
                        // 38 px.
                        if (!string.IsNullOrEmpty(item.Sender) && !item.System) { b.Sender.SetBounds(left, top, Math.Max(80, history.Width - left - 20), 19); top += 20; }
                        if (!string.IsNullOrEmpty(item.Quote)) { b.Quote.SetBounds(left, top, Math.Min(260, history.Width - left - 55), 35); top += 38; }
                        b.Box.Location = new Point(left, top); b.Avatar.Top = top;
                        b.Meta.Location = new Point(b.Mine ? Math.Max(12, left + b.Box.Width - b.Meta.Width) : left, top + b.Box.Height + 3);
                        // Each row advances by box height, meta height and a 12 px gap, plus 30 px
                        // when a retry button is shown.
                        top += b.Box.Height + b.Meta.Height + 12;
                        if (b.RetryShown) { b.Retry.Location = new Point(left, top); top += 30; }
                    }
                    // Sets the scroll extent to the stacked height so AutoScroll covers every row.
                    history.AutoScrollMinSize = new Size(0, top + 4);
                    restore = true;
                }
                }
                finally { history.EndBatch(delegate { if (restore) history.AutoScrollPosition = new Point(0, bottom ? history.DisplayRectangle.Height : prior); }); }
                scrollEnd = false;
                // Deferred so Acknowledge sees the final layout and this pass's rendering flag has
                // been cleared.
                if (bottom && IsHandleCreated) BeginInvoke((Action)Acknowledge);
            }
            finally { rendering = false; }
        }
        // Creates an empty bubble control; callers attach mail content and placement.
        Bubble CreateBubble()
        {
            // The body is a read-only borderless TextBox so message text can be selected and
            // copied.
            Bubble b = new Bubble { Box = new PowerBubble(), Body = new TextBox { ReadOnly = true, Multiline = true, WordWrap = true, BorderStyle = BorderStyle.None, Font = Font, TabStop = false }, Meta = new Label { Height = 19, Font = metaFont, ForeColor = Color.Gray, UseMnemonic=false }, Retry = new PowerButton { Text = "重试", Width = 65, Height = 25, Visible = false } };
            b.Picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Visible = false, Cursor = Cursors.Hand };
            // Gift and poker cards reuse the picture for artwork, so only real images and stickers
            // open the viewer.
            b.Picture.Click += delegate { string source = b.MediaKey ?? ""; if (b.Picture.Image != null && !source.StartsWith("gift:") && !source.StartsWith("poker:")) MessengerMedia.View(this, b.Picture.Image); };
            b.GiftHeading = new Label { AutoSize = false, Name = "giftHeading", Font = giftHeadingFont, ForeColor = PowerTheme.Muted };
            b.GiftName = new Label { AutoSize = false, Name = "giftName", Font = giftNameFont };
            b.GiftNote = new Label { AutoSize = false, Name = "giftNote", Font = giftCaptionFont, ForeColor = PowerTheme.Muted };
            b.GiftBadge = new Label { AutoSize = false, Name = "giftBadge", Font = giftCaptionFont, TextAlign = ContentAlignment.MiddleCenter };
            b.Join = new PowerButton { Text = "加入", Name = "pokerJoin", Width = 72, Height = 26, Visible = false };
            // Join details are copied into the bubble by UpdateBubble, so the click uses the
            // invite the bubble currently shows.
            b.Join.Click += delegate { if (PokerJoinRequested != null && !string.IsNullOrEmpty(b.JoinTable)) PokerJoinRequested(b.JoinTable, b.JoinSmall, b.JoinBig); };
            b.BattleAccept = new PowerButton { Text = "同意", Visible = false };
            b.BattleReject = new PowerButton { Text = "拒绝", Visible = false };
            // Once the invite has a battleId the accept button acts as a "view battle" link;
            // otherwise it sends an accept.
            b.BattleAccept.Click += delegate { if (b.Battle == null) return; if (!string.IsNullOrEmpty(b.Battle.battleId)) { if (BattleViewRequested != null) BattleViewRequested(b.Battle.battleId); } else RespondBattle(b, "accept"); };
            b.BattleReject.Click += delegate { RespondBattle(b, "reject"); };
            b.Box.Controls.AddRange(new Control[] { b.BattleAccept, b.BattleReject });
            b.Box.Controls.AddRange(new Control[] { b.GiftHeading, b.GiftName, b.GiftNote, b.GiftBadge, b.Join });
            b.Box.Controls.Add(b.Body); b.Box.Controls.Add(b.Picture);
            // A failed image leaves the body visible with no picture; clicking it clears MediaKey
            // and forces a redraw, so UpdateBubble sees a media change and calls LoadMedia again.
            b.Body.Click += delegate { if (b.MediaKey != null && b.MediaKey.StartsWith("image:") && b.Picture.Image == null) { b.MediaKey = null; drawn = ""; RefreshMail(); } };
            b.Retry.Click += delegate { if (b.RetryId != null) { client.RetryFailed(b.RetryId); RefreshMail(); } };
            b.Avatar = new PictureBox { Width = 32, Height = 32 };
            // Painting reads b.Account each time, so UpdateBubble only has to assign the account
            // and invalidate.
            b.Avatar.Paint += delegate(object sender, PaintEventArgs e) { avatars.Draw(e.Graphics, new Rectangle(0,0,32,32), b.Account, b.Avatar); };
            b.Sender = new Label { Font = metaFont, ForeColor = PowerTheme.Muted, UseMnemonic=false };
            b.Quote = new Label { Font = metaFont, ForeColor = PowerTheme.Muted, BackColor = Color.FromArgb(240, 230, 223) , UseMnemonic=false};
            b.Quote.Click += delegate { JumpToMessage(b.QuoteId); };
            ContextMenuStrip menu = new ContextMenuStrip();
            b.Menu = menu;
            menu.Items.Add("回复此消息", null, delegate {
                // Replies are offered only in active groups and for bubbles with a MessageId,
                // which UpdateBubble clears for failed outbox entries.
                if (!client.Snapshot().groups.Any(g => g.id == conversation && g.active) || string.IsNullOrEmpty(b.MessageId)) return;
                replyTo = b.MessageId; replyContext.Text = "回复：" + b.Text + " ×"; replyContext.Visible = true; LayoutChat(); input.Focus();
            });
            b.Box.ContextMenuStrip = b.Body.ContextMenuStrip = b.Picture.ContextMenuStrip = menu;
            // Row-level controls sit directly in the history panel so they scroll together and can
            // be placed independently of the box.
            history.Controls.AddRange(new Control[] { b.Box, b.Meta, b.Retry, b.Avatar, b.Sender, b.Quote });
            return b;
        }
        /// <summary>
        /// Raising the generation invalidates any pending LoadMedia; clearing the cached text and
        /// width makes the next UpdateBubble treat everything as changed.
        /// </summary>
        void ResetBubble(Bubble b)
        {
            b.MediaGeneration++; b.MediaKey = null; b.Text = null; b.LayoutWidth = 0; b.MessageId = null;
            if (b.Picture.Image != null) { b.Picture.Image.Dispose(); b.Picture.Image = null; }
            b.Body.Select(0, 0); b.Body.Cursor = Cursors.Default;
        }
        /// <summary>
        /// Disposing Box also disposes the controls inside it, so only the row-level controls and
        /// the menu are disposed separately.
        /// </summary>
        void DisposeBubble(Bubble b) { ResetBubble(b); b.Box.Dispose(); b.Meta.Dispose(); b.Retry.Dispose(); b.Avatar.Dispose(); b.Sender.Dispose(); b.Quote.Dispose(); if (b.Menu != null) b.Menu.Dispose(); }
        // Returns true when visible content or geometry changed.
        bool UpdateBubble(Bubble b, Item item)
        {
            b.Box.Visible = b.Meta.Visible = true; b.Retry.Visible = item.Retry != null; b.Account = item.Account; b.Avatar.Visible = !item.System; b.Avatar.Invalidate(); b.Sender.Text = item.Sender; b.Sender.Visible = !string.IsNullOrEmpty(item.Sender) && !item.System;
            b.QuoteId = item.QuoteId; b.Quote.Text = item.Quote; b.Quote.Visible = !string.IsNullOrEmpty(item.Quote); b.MessageId = item.Retry == null ? item.MessageId : null;
            // Card priority is battle, then poker, then gift; poker and gift cards apply only to
            // messages whose kind is empty or "text".
            bool battle = item.Battle != null && item.Battle.Valid;
            bool poker = !battle && (string.IsNullOrEmpty(item.Kind) || item.Kind == "text") && item.Poker != null && item.Poker.Valid;
            bool gift = !battle && !poker && (string.IsNullOrEmpty(item.Kind) || item.Kind == "text") && item.Gift != null && item.Gift.Valid;
            // The key names what the picture or card shows. Card keys include Mine because the
            // layout depends on it, and image keys include the expired flag so expiry triggers a
            // reload.
            string mediaKey = battle ? "battle:" + MessengerStore.Json().Serialize(item.Battle) + ":" + item.Mine + ":" + item.BattleSelf : poker ? "poker:" + item.Poker.tableId + ":" + item.Poker.smallBlind + ":" + item.Mine : gift ? "gift:" + item.Gift.kind + ":" + item.Gift.species + ":" + item.Gift.Title + ":" + item.Mine : item.Kind == "sticker" ? "sticker:" + item.StickerId : item.Kind == "image" ? "image:" + item.Image.sha256 + ":" + item.Image.expired : "";
            bool mediaChanged = mediaKey != b.MediaKey;
            // A width change counts too, because the text is wrapped to the panel width.
            bool changed = mediaChanged || b.Text != item.Text || b.Mine != item.Mine || b.LayoutWidth != history.Width;
            if (changed)
            {
                b.Text = item.Text; b.Mine = item.Mine; b.LayoutWidth = history.Width;
                // The bubble width limit stays between 130 and 280. Example: panel 400 with a 17
                // px scrollbar gives 283, so 280; panel 300 gives 183.
                int maxWidth = Math.Max(130, Math.Min(280, history.Width - SystemInformation.VerticalScrollBarWidth - 100));
                Size measured = TextRenderer.MeasureText(item.Text, Font, new Size(maxWidth - 20, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // Width is the measured text width plus 24, clamped to 84..maxWidth; the height is
                // measured again at that width, plus 8, and is at least 24.
                int width = Math.Max(84, Math.Min(maxWidth, measured.Width + 24));
                int height = Math.Max(24, TextRenderer.MeasureText(item.Text, Font, new Size(width - 16, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 8);
                Color color = item.Mine ? PowerTheme.Rose : Color.FromArgb(255, 253, 249);
                b.Box.BackColor = b.Body.BackColor = color;
                b.Box.Size = new Size(width, height);
                b.Body.SetBounds(8, 4, width - 16, height - 8);
                // Line endings are normalized to CRLF because a multiline TextBox breaks lines
                // only on CRLF.
                string windowsText = item.Text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
                // Assigning only on a difference keeps any selection the user made in the body.
                if (b.Body.Text != windowsText) b.Body.Text = windowsText;
                b.Meta.TextAlign = item.Mine ? ContentAlignment.TopRight : ContentAlignment.TopLeft;
            }
            b.GiftHeading.Visible = b.GiftName.Visible = b.GiftNote.Visible = gift || poker || battle;
            b.GiftBadge.Visible = gift;
            b.Join.Visible = poker && !item.Mine;
            if (!battle) b.BattleAccept.Visible = b.BattleReject.Visible = false;
            b.Battle = item.Battle;
            // A battle card is named by its invite id, so it can be found again (and tested).
            b.Box.Name = battle ? item.Battle.id : "";
            if (battle)
            {
                MailBattleInvite invite = item.Battle;
                // Actions show only for received invites that are pending and not yet expired by
                // the local clock. The card is 152 px with buttons and 118 px without.
                bool showActions = !item.Mine && invite.status == "pending" && invite.expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                bool canView = !string.IsNullOrEmpty(invite.battleId);
                int width = Math.Max(220, Math.Min(280, history.Width - SystemInformation.VerticalScrollBarWidth - 100));
                b.Box.Size = new Size(width, showActions || canView ? 152 : 118);
                b.Body.Visible = false; b.Picture.Visible = false;
                b.GiftHeading.Text = invite.mode == "kof" ? "3v3 擂台邀请 · 可上 1–3 只" : "1v1 宠物对战邀请";
                b.GiftHeading.SetBounds(12, 8, width - 24, 24);
                b.GiftName.Text = item.BattleSelf;
                b.GiftName.SetBounds(12, 38, width - 24, 28);
                b.GiftNote.Text = invite.StatusLabel + " · 对方阵容隐藏";
                b.GiftNote.SetBounds(12, 72, width - 24, 26);
                b.BattleAccept.Text = canView ? "查看对战" : "同意"; b.BattleAccept.SetBounds(110, 110, 98, 30);
                b.BattleReject.SetBounds(12, 110, 88, 30);
                b.BattleAccept.Visible = showActions || canView; b.BattleReject.Visible = showActions;
                // Disabled while any battle response is in flight; RespondBattle enables them
                // again when it finishes.
                b.BattleAccept.Enabled = b.BattleReject.Enabled = !respondingBattle;
                b.MediaKey = mediaKey;
            }
            else if (poker)
            {
                int width = Math.Max(220, Math.Min(260, history.Width - SystemInformation.VerticalScrollBarWidth - 100));
                // Own poker invites are 34 px shorter because they have no join button.
                b.Box.Size = new Size(width, item.Mine ? 112 : 146);
                b.GiftHeading.Text = "德州扑克"; b.GiftHeading.SetBounds(12, 7, width - 24, 20);
                b.Picture.SetBounds(10, 30, 76, 76); b.Picture.Visible = true; b.Picture.Cursor = Cursors.Default; b.Body.Visible = false; b.GiftBadge.Visible = false;
                b.GiftName.Text = item.Poker.Title; b.GiftName.SetBounds(94, 34, width - 106, 24);
                b.GiftNote.Text = item.Mine ? "已发到聊天" : "买入后和好友一起打"; b.GiftNote.SetBounds(94, 60, width - 106, 36);
                b.Join.SetBounds(94, 102, 72, 26); b.JoinTable = item.Poker.tableId; b.JoinSmall = item.Poker.smallBlind; b.JoinBig = item.Poker.bigBlind;
                // The art is replaced only on a media change, and the old image is disposed first.
                if (mediaChanged) { if (b.Picture.Image != null) b.Picture.Image.Dispose(); b.Picture.Image = PokerArt.Clone("chat/invite.png"); b.MediaKey = mediaKey; }
            }
            else if (gift)
            {
                int cardWidth = Math.Max(178, Math.Min(260, history.Width - SystemInformation.VerticalScrollBarWidth - 100));
                b.Box.Size = new Size(cardWidth, 128);
                b.GiftHeading.Text = item.Mine ? "菜园赠礼 · 已送出" : "菜园赠礼 · 已收到";
                b.GiftHeading.SetBounds(12, 7, cardWidth - 24, 20);
                b.Picture.SetBounds(10, 31, 76, 76); b.Picture.Visible = true; b.Picture.Cursor = Cursors.Default; b.Body.Visible = false;
                b.GiftBadge.Text = item.Gift.kind == "seed" ? "种子" : "作物"; b.GiftBadge.SetBounds(23, 103, 50, 18);
                b.GiftBadge.BackColor = Color.FromArgb(246, 226, 213); b.GiftBadge.ForeColor = PowerTheme.Muted;
                b.GiftName.Text = item.Gift.Title; b.GiftName.SetBounds(91, 39, cardWidth - 103, 40);
                b.GiftNote.Text = item.Mine ? "已送到对方背包" : "已放入你的背包";
                b.GiftNote.SetBounds(91, 85, cardWidth - 103, 33);
                if (mediaChanged)
                {
                    if (b.Picture.Image != null) b.Picture.Image.Dispose();
                    b.Picture.Image = GardenArt.Draw(item.Gift.species, item.Gift.kind == "seed" ? "seedbag" : "fruit"); b.MediaKey = mediaKey;
                }
            }
            else if (item.Kind == "sticker" || item.Kind == "image")
            {
                int media = Math.Max(100, Math.Min(240, history.Width - SystemInformation.VerticalScrollBarWidth - 100));
                int width = item.Kind == "sticker" ? Math.Min(144, media) : media;
                // Stickers are square up to 144 px. Images keep their aspect ratio, at least 60
                // and at most 230 high. Example: width 240 and an 800×600 image gives 180.
                int height = item.Kind == "sticker" ? width : Math.Max(60, (int)(width * (double)item.Image.height / Math.Max(1, item.Image.width)));
                height = Math.Min(230, height); b.Box.Size = new Size(width + 12, height + 12);
                b.Picture.SetBounds(6, 6, width, height); b.Body.SetBounds(8, 8, width - 4, height - 4);
                if (mediaChanged)
                {
                    b.MediaKey = mediaKey;
                    if (b.Picture.Image != null) { b.Picture.Image.Dispose(); b.Picture.Image = null; }
                    // The body shows a placeholder until LoadMedia swaps in the picture.
                    b.Picture.Visible = false; b.Body.Visible = true; b.Body.Text = item.Kind == "image" && item.Image.expired ? "图片已过期" : item.Kind == "image" ? "图片加载中…" : item.Text;
                    LoadMedia(b, item, mediaKey);
                }
            }
            else { b.Body.Visible = true; b.Picture.Visible = false; b.MediaKey = mediaKey; }
            // Shown as local month-day hour:minute; an unparsable stamp gives an empty string.
            DateTimeOffset time; string stamp = DateTimeOffset.TryParse(item.Stamp, out time) ? time.ToLocalTime().ToString("MM-dd HH:mm") : "";
string meta = item.System ? "" : stamp + (item.Mine ? "  " + item.Status : ""); if (b.Meta.Text != meta) b.Meta.Text = meta;
            // The meta label is at least as wide as the box and at most the usable panel width;
            // its height grows when the text wraps, and a size change forces layout.
            int metaWidth = Math.Max(1, history.Width - SystemInformation.VerticalScrollBarWidth - 34);
            int labelWidth = Math.Min(metaWidth, Math.Max(b.Box.Width, b.Meta.GetPreferredSize(Size.Empty).Width + 2));
            Size metaSize = new Size(labelWidth, Math.Max(19, b.Meta.GetPreferredSize(new Size(labelWidth, 0)).Height + 2));
            if (b.Meta.Size != metaSize) { b.Meta.Size = metaSize; changed = true; }
            // Showing or hiding retry changes row height by 30 px, so it also forces layout.
            bool retry = item.Retry != null; if (b.RetryShown != retry) { b.RetryShown = retry; b.Retry.Visible = retry; changed = true; } b.RetryId = item.Retry;
            return changed;
        }
        /// <summary>
        /// Describes only this side's lineup; the opponent's stays hidden. Resolved invites say so;
        /// a received 3v3 prompts a choice; a sent 3v3 lists the lineup saved for that invite. A
        /// 1v1 uses the pet stored with a sent invite, or the currently selected pet for a received
        /// one.
        /// </summary>
        string OwnBattleName(MailBattleInvite invite, bool mine)
        {
            if (invite == null) return "";
            if (invite.status != "pending") return "阵容未公开";
            if (invite.mode == "kof")
            {
                if (!mine) return "同意后选择我方 1–3 只宠物";
                BattlePreparedInvite prepared = preparation == null ? null : preparation.sent.FirstOrDefault(v => v.inviteId == invite.id);
                return prepared == null ? "我方阵容读取中…" : "我方：" + string.Join(" → ", prepared.lineup.Select(p => p.name).ToArray());
            }
            if (preparation == null) return "我方出战：读取中…";
            BattlePet own = mine ? preparation.sent.Where(v => v.inviteId == invite.id).Select(v => v.pet).FirstOrDefault() : preparation.selectedPet;
            return own == null ? "我方尚未设置出战宠物" : "我方出战：" + own.name + " · " + BattlePetArt.Origin(own) + " · Lv." + own.level;
        }
        async void RefreshPreparation()
        {
            // Skips while hidden or minimized, while answering, while a fetch runs, within two
            // seconds of the last one, or when the current conversation has no pending, unexpired
            // battle invite.
            if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized || respondingBattle || preparing || DateTime.UtcNow < nextPreparation || !client.Snapshot().messages.Any(IsPendingBattleInvite)) return;
            preparing = true; nextPreparation = DateTime.UtcNow.AddSeconds(2);
            string account = client.Snapshot().accountId;
            try
            {
                BattlePreparation next = await client.BattlePets<BattlePreparation>("/preparation");
                // The result is dropped if the form closed or the account changed during the
                // await; the nested RefreshMail then runs while preparing is still set, so it
                // cannot start another fetch.
                if (IsDisposed || client.Snapshot().accountId != account) return;
                preparation = next; RefreshMail();
            }
            catch { if (!IsDisposed) preparation = null; }
            finally { preparing = false; }
        }
        bool IsPendingBattleInvite(MailMessage m)
        {
            return m.conversationId == conversation && m.battleInvite != null && m.battleInvite.status == "pending" && m.battleInvite.expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        /// <summary>
        /// Modal confirmation of the selected 1v1 pet; true only for OK. The portrait bitmap is
        /// disposed with its picture box when the dialog is disposed.
        /// </summary>
        bool ConfirmBattlePet(BattlePet pet)
        {
            using (PowerWindow confirm = new PowerWindow { Text = "确认我方出战", ClientSize = new Size(390, 326), StartPosition = FormStartPosition.CenterParent })
            {
                Bitmap art = BattlePetArt.Portrait(pet.species);
                PictureBox portrait = new PictureBox { Image = art, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(115, 50, 160, 112) };
                portrait.Disposed += delegate { if (art != null) art.Dispose(); };
                confirm.Controls.Add(portrait);
                confirm.Controls.Add(new Label { Text = "我方出战：" + pet.name + " · " + BattlePetArt.Origin(pet) + " · Lv." + pet.level, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 164, 350, 30) });
                confirm.Controls.Add(new Label { Text = "对方阵容将在开战后揭晓。\r\n如需换宠物，可先取消并到宠物屋调整。", TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 201, 350, 48) });
                BattleButton ok = new BattleButton { Text = "确认出战", Primary = true, DialogResult = DialogResult.OK, Bounds = new Rectangle(205, 270, 130, 34) };
                BattleButton cancel = new BattleButton { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(55, 270, 130, 34) };
                confirm.Controls.AddRange(new Control[] { ok, cancel }); confirm.AcceptButton = ok; confirm.CancelButton = cancel;
                PowerTheme.Style(confirm);
                return confirm.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// The message goes to the status label and into a modal dialog.
        /// </summary>
        void ShowBattleError(string message)
        {
            status.Text = message;
            using (PowerWindow error = new PowerWindow { Name = "battleInviteError", Text = "暂时无法回应邀请", ClientSize = new Size(430, 220), StartPosition = FormStartPosition.CenterParent })
            {
                error.Controls.Add(new Label { Text = message, Bounds = new Rectangle(22, 57, 386, 88), UseMnemonic = false });
                BattleButton ok = new BattleButton { Text = "知道了", DialogResult = DialogResult.OK, Primary = true, Bounds = new Rectangle(275, 166, 126, 34) };
                error.Controls.Add(ok); error.AcceptButton = ok; error.CancelButton = ok; PowerTheme.Style(error);
                error.ShowDialog(this);
            }
        }
        /// <summary>
        /// respondingBattle blocks parallel answers and preparation polling. An accept first
        /// fetches preparation: 3v3 asks for a formation (null cancels), 1v1 needs a selected pet
        /// and a confirmation. After every await or dialog it stops if the form closed or the
        /// account or conversation changed; early returns still reach the finally block.
        /// </summary>
        async void RespondBattle(Bubble b, string decision)
        {
            if (respondingBattle || b.Battle == null || !b.Battle.Valid) return;
            MailBattleInvite invite = b.Battle; string account = client.Snapshot().accountId;
            string target = conversation;
            Dictionary<string, object> body = BattlePetArt.Body(); body["inviteId"] = invite.id; body["decision"] = decision;
            respondingBattle = true;
            history.PreserveFocusScroll = true;
            status.Text = "";
            b.BattleAccept.Enabled = b.BattleReject.Enabled = false;
            try
            {
                if (decision == "accept")
                {
                    BattlePreparation ready = await client.BattlePets<BattlePreparation>("/preparation");
                    if (IsDisposed || client.Snapshot().accountId != account || conversation != target) return;
                    if (invite.mode == "kof")
                    {
                        List<string> formation = BattleFormationDialog.Choose(this, ready.pets, ready.kofLineup);
                        if (formation == null) return;
                        body["petIds"] = formation;
                    }
                    else
                    {
                        if (ready.selectedPet == null) { ShowBattleError("请先到宠物屋设置我方出战宠物。"); return; }
                        preparation = ready;
                        if (!ConfirmBattlePet(ready.selectedPet)) return;
                        body["petId"] = ready.selectedPet.id;
                    }
                    if (IsDisposed || client.Snapshot().accountId != account || conversation != target) return;
                }
                BattleState state = await client.BattlePets<BattleState>("/respond", body);
                if (IsDisposed || client.Snapshot().accountId != account || conversation != target) return;
                if (decision == "accept")
                {
                    // An accept must yield a battleId in the outcome; without one the error dialog
                    // is shown instead of opening a view.
                    if (state.outcome == null || !state.outcome.TryGetValue("battleId", out object id) || string.IsNullOrEmpty(Convert.ToString(id))) throw new InvalidOperationException("Missing battle result");
                    if (BattleViewRequested != null) BattleViewRequested(Convert.ToString(id));
                }
                // The server has rewritten the invite card (rejected, or accepted with its battle):
                // it is pulled now, so this card stops offering an answer without waiting for the
                // next sync pass. A failed pull leaves that to the next pass.
                try { await client.SyncOnce(); } catch (Exception) { }
                if (!IsDisposed && client.Snapshot().accountId == account && conversation == target) RefreshMail();
            }
            catch (Exception x)
            {
                if (!IsDisposed && client.Snapshot().accountId == account && conversation == target) ShowBattleError(BattlePetArt.Error(x));
            }
            finally
            {
                respondingBattle = false;
                if (!IsDisposed)
                {
                    // All bubbles are enabled again, because UpdateBubble disabled every battle
                    // button while the response was pending.
                    foreach (Bubble row in bubbles.Values) if (!row.Box.IsDisposed) row.BattleAccept.Enabled = row.BattleReject.Enabled = true;
                    // Focus returns to the same card only if it still shows this invite and the
                    // window kept focus.
                    if (ContainsFocus && conversation == target && client.Snapshot().accountId == account && !b.Box.IsDisposed && b.Battle != null && b.Battle.id == invite.id)
                    {
                        Button next = decision == "accept" ? b.BattleAccept : b.BattleReject;
                        if (next.Visible && next.Enabled) next.Focus();
                    }
                    // Cleared last, so the focus change above does not scroll the panel.
                    history.PreserveFocusScroll = false;
                }
            }
        }
        // Decodes image previews away from the UI thread and ignores tasks from recycled rows.
        async void LoadMedia(Bubble b, Item item, string key)
        {
            // Expired images keep their placeholder text and are not fetched.
            if (item.Kind == "image" && item.Image.expired) return;
            // Bumping the generation makes any earlier load for this bubble stale.
            long generation = ++b.MediaGeneration; string target = conversation;
            try
            {
                // Stickers decode synchronously; images await their bytes first, during which the
                // bubble may be recycled.
                Bitmap image = item.Kind == "sticker" ? MessengerMedia.Sticker(item.StickerId) : MessengerMedia.Decode(await client.ImageBytes(target, item.MessageId, item.Image));
                // A stale result is disposed instead of shown.
                if (IsDisposed || b.Box.IsDisposed || b.MediaKey != key || b.MediaGeneration != generation) { image.Dispose(); return; }
                b.Picture.Image = image; b.Picture.Visible = true; b.Body.Visible = false;
            }
            catch (Exception x)
            {
                // A 410 status is shown as expired; other failures show a retry hint with a hand
                // cursor, and the body click handler then reloads.
                if (!IsDisposed && !b.Body.IsDisposed && b.MediaKey == key && b.MediaGeneration == generation)
                { b.Body.Text = x is MailApiException && ((MailApiException)x).Status == 410 ? "图片已过期" : "图片暂时无法加载，点击重试"; b.Body.Cursor = Cursors.Hand; }
            }
        }
        // Lets a user keep reading history without being yanked down by incoming mail.
        bool AtBottom()
        {
            // True when the content fits in the panel or the view is within 8 px of the bottom.
            Rectangle rect = history.DisplayRectangle;
            return rect.Height <= history.ClientSize.Height || -history.AutoScrollPosition.Y + history.ClientSize.Height >= history.DisplayRectangle.Height - 8;
        }
        void ScrollToEnd()
        {
            // Scrolls past the extent, which the panel clamps to the last position; Acknowledge is
            // deferred until after layout.
            history.AutoScrollPosition = new Point(0, Math.Max(0, history.DisplayRectangle.Height)); if (IsHandleCreated) BeginInvoke((Action)Acknowledge);
        }
        // Sends read receipts only after the user has actually seen the new bottom content.
        void Acknowledge()
        {
            // Receipts wait until the latest page is shown, no render is running, the window is
            // visible and focused, the view is at the bottom and a chat is selected.
            if (historyStart >= 0 || rendering || !Visible || !ContainsFocus || !AtBottom() || string.IsNullOrEmpty(conversation)) return;
            // Reports only when the rendered seq is beyond the stored read position, so repeated
            // calls don't send duplicate receipts.
            MailState s = client.Snapshot(); if (MessengerStore.Compare(renderedThrough, MessengerStore.ReadThrough(s, conversation)) > 0) client.MarkChatViewed(conversation, renderedThrough);
        }
        // Skips layout until the contact list and history panel exist.
        void LayoutChat() { if (contacts == null || history == null) return; int left = 166, right = ClientSize.Width - left; contacts.SetBounds(9, 84, left - 9, ClientSize.Height - 131); contactsHeading.SetBounds(17, 54, 65, 24); unreadBadge.SetBounds(left - 43, 54, 34, 22); settings.SetBounds(12, ClientSize.Height - 36, left - 20, 26); newGroup.SetBounds(left - 36, 51, 28, 27); unreadBadge.Left = left - 78;
        // The sidebar is 166 px wide and the chat column fills the rest. When the reply bar is
        // visible, history loses 30 px, but keeps at least 60.
        heading.SetBounds(left + 15, 51, right - 125, 26); jumpMention.SetBounds(ClientSize.Width - 99, 51, 46, 27); groupDetails.SetBounds(ClientSize.Width - 48, 51, 34, 27); history.SetBounds(left + 1, 84, right - 11, Math.Max(80, ClientSize.Height - 189)); composer.SetBounds(left + 12, ClientSize.Height - 94, right - 24, 53); input.SetBounds(8, 6, composer.Width - 16, composer.Height - 12); send.SetBounds(ClientSize.Width - 83, ClientSize.Height - 34, 70, 26); mention.SetBounds(left + 182, ClientSize.Height - 34, 28, 26); replyContext.SetBounds(left + 12, ClientSize.Height - 121, right - 24, 24); if (replyContext.Visible) history.Height = Math.Max(60, history.Height - 30); photo.SetBounds(left + 12, ClientSize.Height - 34, 52, 26); emoji.SetBounds(left + 70, ClientSize.Height - 34, 52, 26); gift.SetBounds(left + 128, ClientSize.Height - 34, 52, 26); status.SetBounds(left + 214, ClientSize.Height - 34, Math.Max(0, right - 307), 29); }
        /// <summary>
        /// Whether the view was at the bottom is read before the layout changes; a resize then
        /// forces a redraw and keeps the view pinned to the bottom if it was there.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { bool atBottom = client != null && AtBottom(); base.OnSizeChanged(e); LayoutChat(); if (client != null) { scrollEnd = scrollEnd || atBottom; drawn = ""; RefreshMail(); } }
        /// <summary>
        /// Spare bubbles are disposed fully. Live bubbles release only their pictures and menus
        /// here, because their controls are children of the form and are disposed by the base call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                battlePoll.Dispose();
                while (spareBubbles.Count > 0) DisposeBubble(spareBubbles.Dequeue());
                foreach (Bubble b in bubbles.Values) { if (b.Picture.Image != null) { b.Picture.Image.Dispose(); b.Picture.Image = null; } if (b.Menu != null) b.Menu.Dispose(); }
                avatars.Dispose(); metaFont.Dispose();
                giftHeadingFont.Dispose(); giftNameFont.Dispose(); giftCaptionFont.Dispose();
                names.Dispose();
            }
            base.Dispose(disposing);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window from any focused control.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        // Keeps the compact window beside its trigger without hovering over the main pet.
        internal void Follow(Rectangle anchor, Rectangle area)
        {
            // Moves only while hidden, so an open window is never moved. It is placed 8 px right
            // of the anchor with tops aligned, then clamped into the area; e.g. an anchor ending
            // at the area's right edge pushes the window back to Right minus Width.
            if (area.IsEmpty || Visible) return;
            Location = new Point(Math.Max(area.Left, Math.Min(area.Right - Width, anchor.Right + 8)), Math.Max(area.Top, Math.Min(area.Bottom - Height, anchor.Top)));
        }
    }
}
