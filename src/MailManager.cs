/*
 * Hosts the messenger settings window: one panel for server login, logout, nickname, avatar,
 * invite code and devices, and a second for friend requests, friends, aliases, mute and block,
 * both stacked inside a host panel and swapped by SelectConnection. Each button that calls the
 * server runs through Action, which locks the host panel, shows progress, then writes the success
 * text or the error message into the status label. RefreshStatus rebuilds the shown state from
 * session.Snapshot() and restores list selections by id; the constructor calls it once, and it
 * must be called again whenever the session changes. The avatar renderer is recreated whenever
 * session.Current becomes a different client object.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class MailManager : PowerWindow
    {
        /// <summary>
        /// Renderer tied to avatarClient; only the Avatars getter replaces the pair, and Dispose
        /// releases the renderer.
        /// </summary>
        ChatAvatar avatars;
        MessengerClient avatarClient;
        readonly PictureBox profileAvatar = new PictureBox();
        readonly MessengerSession session;
        readonly Panel tabs = new Panel();
        readonly Panel connection = new Panel();
        readonly Panel social = new Panel();
        readonly Label status = new Label();
        readonly Label account = new Label();
        readonly TextBox server = new TextBox();
        readonly TextBox password = new TextBox();
        readonly TextBox username = new TextBox();
        readonly TextBox invite = new TextBox();
        readonly TextBox fixedCode = new TextBox();
        readonly TextBox socialCode = new TextBox();
        readonly TextBox nickname = new TextBox();
        readonly TextBox @alias = new TextBox();
        readonly Button saveName = new PowerButton();
        readonly Button saveAlias = new PowerButton();
        /// <summary>
        /// Id of the account whose nickname was last loaded into the box; a change means a
        /// different account and triggers a full reload in RefreshStatus.
        /// </summary>
        string nicknameAccount = "";
        /// <summary>
        /// Nickname last written into the box from the session, so RefreshStatus can tell a
        /// server-side change from the user's own typing.
        /// </summary>
        string loadedNickname = "";
        /// <summary>
        /// Id of the friend whose alias sits in the alias box; reset to empty when the account
        /// changes.
        /// </summary>
        string aliasFriend = "";
        readonly ListBox requests = new ListBox();
        readonly ListBox friends = new ListBox();
        readonly Button connect = new PowerButton();
        readonly Button logout = new PowerButton();
        /// <summary>
        /// Last session.Generation seen; when it differs, RefreshStatus clears the password and
        /// invite boxes.
        /// </summary>
        int generation;

        /// <summary>
        /// Compares session.Current by reference with the client the cached renderer was built for;
        /// on a mismatch it disposes the old renderer and builds a new one, or keeps null while no
        /// client exists, so callers test for null before drawing.
        /// </summary>
        ChatAvatar Avatars
        {
            get
            {
                var current = session.Current;
                if (!ReferenceEquals(current, avatarClient))
                {
                    if (avatars != null) avatars.Dispose();
                    avatarClient = current;
                    avatars = current == null ? null : new ChatAvatar(current);
                }
                return avatars;
            }
        }

        /// <summary>
        /// Shared DrawItem handler for both owner-drawn lists: a 30-pixel avatar at offset 3,3
        /// inside the 38-pixel row, then the item text from x+40 with an ellipsis and vertical
        /// centring.
        /// </summary>
        void DrawPerson(object sender, DrawItemEventArgs e)
        {
            var list = (ListBox)sender;
            // DrawItem can arrive with index -1 on an empty list, or with an index past the end
            // after Items.Clear, so both are skipped.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            e.DrawBackground();
            object item = list.Items[e.Index];
            var friend = item as FriendItem;
            var request = item as RequestItem;
            // A friend row draws the friend's account; a request row draws the other party (the
            // requester when this account is the inviter, else the inviter); any other item gets
            // null.
            MailAccount person = friend != null ? friend.Value.account :
                request == null ? null :
                request.Value.inviter.id == request.Self ? request.Value.requester : request.Value.inviter;
            if (Avatars != null)
                Avatars.Draw(e.Graphics, new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 3, 30, 30), person, list, null);
            TextRenderer.DrawText(e.Graphics, item.ToString(), list.Font,
                new Rectangle(e.Bounds.X + 40, e.Bounds.Y, e.Bounds.Width - 42, e.Bounds.Height), e.ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && avatars != null) avatars.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Throws while logged out; because callers run inside Action, the message lands in the
        /// status label rather than escaping.
        /// </summary>
        MessengerClient Client
        {
            get
            {
                var current = session.Current;
                if (current == null) throw new InvalidOperationException("请先登录。");
                return current;
            }
        }

        internal MailManager(MessengerSession session)
        {
            this.session = session;
            // Starts from the session's current generation so the first RefreshStatus does not
            // clear any boxes.
            generation = session.Generation;
            Text = "信使设置";
            ClientSize = new Size(368, 580);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);

            tabs.SetBounds(10, 80, 348, 448);
            Controls.Add(tabs);
            // Both panels fill the host; only one is visible at a time, starting with the
            // connection panel.
            connection.Dock = social.Dock = DockStyle.Fill;
            tabs.Controls.AddRange(new Control[] { connection, social });
            social.Visible = false;

            var accountTab = ButtonAt(this, "账号与昵称", 12, 45, 166);
            var friendTab = ButtonAt(this, "好友与备注", 190, 45, 166);
            accountTab.Click += (s, e) => SelectConnection(true);
            friendTab.Click += (s, e) => SelectConnection(false);

            AddLabel(connection, "HTTPS 服务器地址", 12, 10, 316, 22);
            server.SetBounds(12, 31, 316, 26);
            server.Text = session.Server;
            connection.Controls.Add(server);

            AddLabel(connection, "账号", 12, 67, 316, 22);
            username.SetBounds(12, 89, 316, 26);
            username.MaxLength = 64;
            connection.Controls.Add(username);

            AddLabel(connection, "密码", 12, 125, 316, 22);
            password.SetBounds(12, 147, 316, 26);
            password.UseSystemPasswordChar = true;
            password.MaxLength = 1024;
            connection.Controls.Add(password);

            connect.Text = "登录";
            connect.SetBounds(234, 183, 94, 30);
            connection.Controls.Add(connect);
            // The password is copied out and the box cleared before the request starts, so it is
            // empty whether login succeeds or fails; the local copy is set to null on success and
            // again after Action returns on any outcome.
            connect.Click += async (s, e) =>
            {
                string secret = password.Text;
                password.Clear();
                await Action(async () =>
                {
                    await session.Login(server.Text, username.Text, secret, null);
                    secret = null;
                    RefreshStatus();
                }, "已登录，正在同步信箱。");
                secret = null;
            };

            logout.Text = "退出登录";
            logout.SetBounds(12, 183, 94, 30);
            connection.Controls.Add(logout);
            logout.Click += async (s, e) =>
            {
                await Action(async () =>
                {
                    // After logout the credential boxes are emptied before RefreshStatus updates
                    // the labels.
                    await session.Logout();
                    username.Clear();
                    password.Clear();
                    RefreshStatus();
                }, "已退出。该账号的本机信箱与离线队列已保留。");
            };

            // Rows of 38 pixels leave room for the 30-pixel avatar with 3-pixel margins drawn by
            // DrawPerson.
            foreach (var list in new[] { friends, requests })
            {
                list.DrawMode = DrawMode.OwnerDrawFixed;
                list.ItemHeight = 38;
                list.DrawItem += DrawPerson;
            }

            profileAvatar.SetBounds(12, 218, 32, 32);
            // Paints from a fresh snapshot each time; RefreshStatus invalidates the box so a new
            // avatar or name shows.
            profileAvatar.Paint += (s, e) =>
            {
                MailState state = session.Snapshot();
                if (Avatars != null)
                    Avatars.Draw(e.Graphics, new Rectangle(0, 0, 32, 32), new MailAccount
                    {
                        id = state.accountId,
                        displayName = state.displayName,
                        avatarHash = state.avatarHash,
                        avatarFrame = state.avatarFrame
                    }, profileAvatar, null);
            };
            connection.Controls.Add(profileAvatar);
            account.SetBounds(50, 229, 278, 22);
            connection.Controls.Add(account);

            AddLabel(connection, "我的昵称 · 1–40字", 12, 257, 316, 22);
            var avatarButton = ButtonAt(connection, "头像", 260, 247, 68);
            avatarButton.Click += async (s, e) =>
            {
                // While not configured the click does nothing, instead of letting Client throw
                // into the status label.
                if (!session.Configured) return;
                await Action(() => ChatAvatar.Edit(this, Client, Client.AccountId), "头像已保存。");
            };
            nickname.SetBounds(12, 279, 218, 26);
            nickname.MaxLength = 80;
            connection.Controls.Add(nickname);
            saveName.Text = "保存昵称";
            saveName.SetBounds(238, 277, 90, 30);
            connection.Controls.Add(saveName);
            saveName.Click += async (s, e) =>
                await Action(() => Client.SetNickname(nickname.Text), "昵称已保存，好友会同步看到。");

            AddLabel(connection, "我的固定好友邀请码", 12, 318, 316, 22);
            fixedCode.ReadOnly = true;
            fixedCode.SetBounds(12, 340, 218, 26);
            connection.Controls.Add(fixedCode);
            var copyFixed = ButtonAt(connection, "复制", 238, 338, 90);
            // An empty code means no account is loaded, and CopyCode reports that instead of
            // copying.
            copyFixed.Click += (s, e) => CopyCode(fixedCode.Text);

            var devicesButton = ButtonAt(connection, "查看 / 撤销已登录设备", 12, 386, 316);
            devicesButton.Click += async (s, e) => await ShowDevices();
            AddLabel(connection, "暂不开放注册。密码仅用于登录，不保存在本机。", 12, 425, 316, 22);

            socialCode.ReadOnly = true;
            socialCode.SetBounds(12, 12, 218, 26);
            social.Controls.Add(socialCode);
            var copySocial = ButtonAt(social, "复制我的码", 238, 10, 90);
            copySocial.Click += (s, e) => CopyCode(socialCode.Text);

            invite.SetBounds(12, 53, 214, 26);
            invite.MaxLength = 128;
            social.Controls.Add(invite);
            var requestButton = ButtonAt(social, "申请", 234, 52, 94);
            // The invite box is cleared only after RequestFriend completes, since an exception
            // skips the Clear and keeps the typed code.
            requestButton.Click += async (s, e) =>
                await Action(async () =>
                {
                    await Client.RequestFriend(invite.Text);
                    invite.Clear();
                }, "已发出申请，等待对方接受。");

            AddLabel(social, "待处理申请", 12, 91, 316, 22);
            requests.SetBounds(12, 115, 316, 76);
            social.Controls.Add(requests);
            var acceptButton = ButtonAt(social, "接受", 12, 197, 96);
            var rejectButton = ButtonAt(social, "拒绝 / 取消", 118, 197, 104);
            acceptButton.Click += async (s, e) => await Decision(true);
            rejectButton.Click += async (s, e) => await Decision(false);

            AddLabel(social, "好友", 12, 241, 316, 22);
            friends.SetBounds(12, 264, 316, 72);
            social.Controls.Add(friends);
            AddLabel(social, "选中好友的备注 · 留空恢复昵称", 12, 346, 316, 22);
            @alias.SetBounds(12, 368, 218, 26);
            @alias.MaxLength = 80;
            social.Controls.Add(@alias);
            saveAlias.Text = "保存备注";
            saveAlias.SetBounds(238, 366, 90, 30);
            social.Controls.Add(saveAlias);
            // The alias box is reloaded only when a different friend id is selected, so
            // RefreshStatus reselecting the same friend leaves an unsaved alias edit untouched;
            // the save button follows whether anything is selected.
            friends.SelectedIndexChanged += (s, e) =>
            {
                var selected = friends.SelectedItem as FriendItem;
                if (selected != null && selected.Value.account.id != aliasFriend)
                {
                    aliasFriend = selected.Value.account.id;
                    @alias.Text = selected.Value.@alias;
                }
                saveAlias.Enabled = selected != null;
            };
            saveAlias.Click += async (s, e) =>
            {
                var choice = friends.SelectedItem as FriendItem;
                if (choice == null) return;
                await Action(() => Client.SetAlias(choice.Value.account.id, @alias.Text), "备注已保存，仅你自己的账号可见。");
            };

            var muteButton = ButtonAt(social, "静音 / 取消静音", 12, 412, 151);
            var blockButton = ButtonAt(social, "拉黑 / 解除拉黑", 176, 412, 152);
            // Sends the flipped muted flag with the current blocked flag; both come from the item
            // as last loaded by RefreshStatus.
            muteButton.Click += async (s, e) =>
            {
                var f = friends.SelectedItem as FriendItem;
                if (f == null) return;
                await Action(() => Client.FriendPreference(f.Value.account.id, !f.Value.muted, f.Value.blocked), "已更新。");
            };
            // Blocking or unblocking needs confirmation; the prompt text depends on the current
            // blocked flag, and only OK proceeds to flip it.
            blockButton.Click += async (s, e) =>
            {
                var f = friends.SelectedItem as FriendItem;
                if (f == null || MessageBox.Show(this,
                        f.Value.blocked ? "解除对此好友的拉黑？" : "拉黑后双方不能发新信，历史信件保留。",
                        "好友", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                await Action(() => Client.FriendPreference(f.Value.account.id, f.Value.muted, !f.Value.blocked), "已更新。");
            };

            status.SetBounds(12, 535, 344, 33);
            status.Font = new Font(Font.FontFamily, 8f);
            Controls.Add(status);
            PowerTheme.Style(this);
            RefreshStatus();
        }

        /// <summary>
        /// true shows the account panel, false the friends panel; the visible one is also brought
        /// to the front.
        /// </summary>
        internal void SelectConnection(bool login)
        {
            connection.Visible = login;
            social.Visible = !login;
            if (login)
            {
                connection.BringToFront();
                return;
            }
            social.BringToFront();
        }

        static void AddLabel(Control parent, string text, int x, int y, int width = 316, int height = 22)
        {
            parent.Controls.Add(new Label { Text = text, Left = x, Top = y, Width = width, Height = height });
        }

        static Button ButtonAt(Control parent, string text, int x, int y, int width)
        {
            Button button = new PowerButton { Text = text, Left = x, Top = y, Width = width, Height = 30 };
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Disables the host panel for the whole call so no second request starts meanwhile; the
        /// status label sits outside it and stays readable. IsDisposed is checked after the await
        /// because the window may close while the request runs. A TaskCanceledException gets a
        /// timeout message; any other error shows its own message.
        /// </summary>
        async Task Action(Func<Task> action, string success)
        {
            tabs.Enabled = false;
            status.Text = "处理中…";
            try
            {
                try
                {
                    await action();
                    if (!IsDisposed) status.Text = success;
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        status.Text = ex is TaskCanceledException ? "连接超时，请重试登录或检查网络。" : ex.Message;
                }
            }
            finally
            {
                if (!IsDisposed) tabs.Enabled = true;
            }
        }

        /// <summary>
        /// Used for both invite-code boxes; an empty code is treated as not logged in, and a
        /// clipboard failure becomes a status message rather than an exception.
        /// </summary>
        void CopyCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                status.Text = "请先登录。";
                return;
            }
            try
            {
                Clipboard.SetText(code);
                status.Text = "固定好友邀请码已复制。";
            }
            catch (Exception)
            {
                status.Text = "无法访问剪贴板，请选中邀请码后复制。";
            }
        }

        /// <summary>
        /// mine is true when this account is the inviter, which RequestItem shows as an incoming
        /// request. Accept is allowed only for those; on an outgoing request, accept just reports
        /// that the other side must accept.
        /// </summary>
        async Task Decision(bool accept)
        {
            var item = requests.SelectedItem as RequestItem;
            if (item == null) return;
            bool mine = item.Value.inviter.id == item.Self;
            if (accept && !mine)
            {
                status.Text = "这条申请需要对方接受。";
                return;
            }
            // Maps to the server action: incoming with accept gives "accept", incoming with reject
            // gives "reject", outgoing gives "cancel".
            await Action(() => Client.Decide(item.Value.id, mine ? (accept ? "accept" : "reject") : "cancel"), "申请已更新。");
        }

        Task ShowDevices()
        {
            return Action(ShowDeviceList, "设备列表已核对。");
        }

        /// <summary>
        /// Captures the client once, so the list and every revocation in the dialog use that client
        /// even if the session switches while the dialog is open; the dialog is skipped if the
        /// window closed during the fetch.
        /// </summary>
        async Task ShowDeviceList()
        {
            var current = Client;
            MailDevices devices = await current.Devices();
            if (IsDisposed) return;
            using (var form = new PowerWindow
            {
                Text = "已登录设备",
                ClientSize = new Size(380, 324),
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                Font = Font
            })
            {
                var list = new ListBox { Left = 12, Top = 12, Width = 356, Height = 180 };
                form.Controls.Add(list);
                foreach (MailDevice device in devices.items)
                    list.Items.Add(new DeviceItem { Value = device, Current = device.id == current.DeviceId });
                var message = new Label
                {
                    Left = 12,
                    Top = 200,
                    Width = 356,
                    Height = 34,
                    Text = "撤销不再使用的设备后，该设备需要重新输入账号密码登录。"
                };
                form.Controls.Add(message);
                var revoke = ButtonAt(form, "撤销选中设备", 224, 242, 144);
                revoke.Enabled = false;
                // Revoking is possible only for a selected device not already revoked.
                list.SelectedIndexChanged += (s, e) =>
                {
                    var selected = list.SelectedItem as DeviceItem;
                    revoke.Enabled = selected != null && !selected.Value.revoked;
                };
                revoke.Click += async (s, e) =>
                {
                    var item = list.SelectedItem as DeviceItem;
                    // Rechecked here because the click handler runs with the current selection,
                    // and a confirmation box follows before anything is sent.
                    if (item == null || item.Value.revoked) return;
                    if (MessageBox.Show(form, "撤销 “" + item.Value.name + "” 的登录权限？", "设备",
                            MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                    revoke.Enabled = false;
                    try
                    {
                        await current.RevokeDevice(item.Value.id);
                        if (!form.IsDisposed)
                        {
                            message.Text = "设备已撤销。";
                            // On success the row is removed rather than shown as revoked.
                            list.Items.Remove(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!form.IsDisposed) message.Text = ex.Message;
                    }
                    finally
                    {
                        // Selection may change after the removal, so the button state is
                        // recomputed from whatever is now selected.
                        if (!form.IsDisposed)
                        {
                            var selected = list.SelectedItem as DeviceItem;
                            revoke.Enabled = selected != null && !selected.Value.revoked;
                        }
                    }
                };
                // Moves each control except the one at index 0 down 40 pixels; with the list added
                // first, the label goes from 200 to 240 and the button from 242 to 282, ending at
                // 312 inside the 324-pixel client area.
                foreach (Control control in form.Controls)
                    if (control != form.Controls[0]) control.Top += 40;
                PowerTheme.Style(form);
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Pulls everything from one snapshot plus session flags; returns at once after disposal so
        /// late callbacks do nothing.
        /// </summary>
        internal void RefreshStatus()
        {
            if (IsDisposed) return;
            profileAvatar.Invalidate();
            status.Text = session.Status;
            MailState state = session.Snapshot();
            // A new session generation clears typed secrets and the pending invite code.
            if (generation != session.Generation)
            {
                generation = session.Generation;
                password.Clear();
                invite.Clear();
            }
            // Another account: load its nickname and drop the alias state of the previous
            // account's friends.
            if (nicknameAccount != state.accountId)
            {
                nicknameAccount = state.accountId;
                nickname.Text = loadedNickname = state.displayName;
                aliasFriend = "";
                @alias.Clear();
            }
            else if (!nickname.Focused && loadedNickname != state.displayName)
            {
                nickname.Text = loadedNickname = state.displayName;
            }
            nickname.Enabled = saveName.Enabled = session.Configured;
            account.Text = session.Configured ? "当前账号：" + state.username : "未登录";
            fixedCode.Text = socialCode.Text = state.friendCode;
            logout.Enabled = session.Configured;
            connect.Text = session.Configured ? "登录 / 切换" : "登录";

            // The selected request id is kept before the list is cleared so the same request can
            // be reselected.
            string selectedRequest = requests.SelectedItem is RequestItem ? ((RequestItem)requests.SelectedItem).Value.id : null;
            requests.Items.Clear();
            int select = -1;
            int incoming = -1;
            // Only pending requests are listed; settled ones are skipped.
            foreach (MailRequest request in state.requests.Where(x => x.state == "pending"))
            {
                int index = requests.Items.Add(new RequestItem { Value = request, Self = state.accountId });
                if (request.id == selectedRequest) select = index;
                // Remembers the first request where this account is the inviter, which RequestItem
                // shows as incoming.
                if (incoming < 0 && request.inviter.id == state.accountId) incoming = index;
            }
            // Selection order: the previously selected id, else the first incoming request, else
            // row 0, else none. Example: rows [outgoing A, incoming B] with nothing selected
            // before gives index 1, B.
            if (select < 0) select = incoming >= 0 ? incoming : requests.Items.Count > 0 ? 0 : -1;
            if (select >= 0) requests.SelectedIndex = select;

            // Friends are reselected by account id after rebuilding, which lets the alias handler
            // see the same friend and keep its text.
            string selectedFriend = friends.SelectedItem is FriendItem ? ((FriendItem)friends.SelectedItem).Value.account.id : null;
            friends.Items.Clear();
            foreach (MailFriend friend in state.friends)
            {
                int index = friends.Items.Add(new FriendItem { Value = friend });
                if (friend.account.id == selectedFriend) friends.SelectedIndex = index;
            }
        }

        /// <summary>
        /// List row for one friend request; Self is the account id at the time the list was built
        /// and decides which side is shown.
        /// </summary>
        sealed class RequestItem
        {
            internal MailRequest Value;
            internal string Self;

            public override string ToString()
            {
                // When this account is not the inviter, the request is outgoing and the text names
                // the inviter it is waiting for.
                if (Value.inviter.id != Self) return "等待 " + Value.inviter.displayName + " 接受";
                return Value.requester.displayName + " 想加你为好友";
            }
        }

        /// <summary>
        /// List row for a friend; when both flags are set, only the blocked marker is shown.
        /// </summary>
        sealed class FriendItem
        {
            internal MailFriend Value;

            public override string ToString()
            {
                return Value.Name + (Value.blocked ? "（已拉黑）" : Value.muted ? "（静音）" : "");
            }
        }

        /// <summary>
        /// List row for a signed-in device; Current marks this client's own device and revoked
        /// devices get a trailing marker.
        /// </summary>
        sealed class DeviceItem
        {
            internal MailDevice Value;
            internal bool Current;

            public override string ToString()
            {
                return Value.name + " · " + Value.platform + (Current ? "（本设备）" : "") + (Value.revoked ? " 已撤销" : "");
            }
        }
    }
}
