/*
 * Builds a dialog that either creates a group chat from checked friends or shows an existing
 * group's profile. The profile view covers settings, members, invitations, pending approvals and
 * leaving or dissolving. The constructor picks one of two builders. Each builder appends labels,
 * text fields, check boxes, friend lists and buttons, in order, into one top-down scrolling panel,
 * and the shared error label goes last. Every button runs its async action through one wrapper
 * that blocks repeat clicks, checks the account and shows any failure message. Successful actions
 * send a command through the client's GroupCommand and then close the window.
 */
namespace PowerDesktop {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    internal sealed class GroupWindow : PowerWindow {
        private readonly FlowLayoutPanel body = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
        };
        private readonly Label error = new Label {
            AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Color.Maroon
        };
        /// <summary>
        /// Created once per window and passed as the request id for both creating a group and
        /// saving settings, so repeated clicks of those buttons carry the same id.
        /// </summary>
        private readonly string requestId = Guid.NewGuid().ToString();
        private readonly ChatAvatar avatars;
        private readonly MessengerClient client;
        /// <summary>
        /// Captured at construction so each button can notice when the client has since switched to
        /// another account.
        /// </summary>
        private readonly string account;

        /// <summary>
        /// Set only after a successful create, to the new group's id, together with DialogResult
        /// OK; otherwise it stays null.
        /// </summary>
        internal string SelectedConversation;

        internal GroupWindow(MessengerClient client, MailGroup group = null) {
            this.client = client;
            avatars = new ChatAvatar(client);
            account = client.AccountId;
            Text = group == null ? "发起群聊" : "群资料";
            ClientSize = new Size(430, 620);
            body.SetBounds(15, 50, 400, 555);
            body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            body.Padding = new Padding(6);
            Controls.Add(body);
            if (group == null) Create();
            else Details(group);
            // Added after the builder has run, so the error label always sits below every other
            // control, even in the short view for an inactive group.
            body.Controls.Add(error);
            PowerTheme.Style(this);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) avatars.Dispose();
            base.Dispose(disposing);
        }

        private Label Label(string value) {
            var label = new Label { Text = value, AutoSize = true, MaximumSize = new Size(370, 0), Margin = new Padding(3, 10, 3, 3) };
            body.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Returns the inner borderless text box, not its plate. A multi-line field allows 1000
        /// characters in a taller box, and a single-line field allows 40.
        /// </summary>
        private TextBox Field(string name, string value, bool multi = false) {
            Label(name);
            var box = new TextBox {
                Text = value ?? "", Width = 365, Multiline = multi, Height = multi ? 65 : 27, MaxLength = multi ? 1000 : 40
            };
            var plate = new PowerBubble { Width = 365, Height = multi ? 75 : 32 };
            box.BorderStyle = BorderStyle.None;
            box.SetBounds(8, 6, 349, multi ? 63 : 20);
            plate.Controls.Add(box);
            body.Controls.Add(plate);
            return box;
        }

        private CheckBox Check(string name, bool value) {
            var box = new CheckBox { Text = name, Checked = value, AutoSize = true };
            body.Controls.Add(box);
            return box;
        }

        private void Button(string text, Func<Task> action) {
            var button = new PowerButton {
                Text = text, Width = 365, Height = 30, Margin = new Padding(3, 6, 3, 3)
            };
            // The handler disables the button for the whole await, so a second click cannot start
            // the same action twice.
            button.Click += async (_, __) => {
                button.Enabled = false;
                try {
                    // A thrown exception skips the action and lands in the catch below, so its
                    // message shows in the error label.
                    if (client.AccountId != account || !client.Configured)
                        throw new InvalidOperationException("账号已切换，请重新打开。");
                    await action();
                } catch (Exception e) { error.Text = e.Message; }
                finally { if (!button.IsDisposed) button.Enabled = true; }
            };
            body.Controls.Add(button);
        }

        private FlowLayoutPanel People(IEnumerable<MailFriend> friends) {
            var list = new FlowLayoutPanel {
                Width = 365, Height = 180, AutoScroll = true,
                FlowDirection = FlowDirection.TopDown, WrapContents = false
            };
            foreach (var friend in friends) {
                var row = new Panel { Width = 337, Height = 38 };
                var picture = new PictureBox {
                    Left = 23, Top = 3, Width = 30, Height = 30
                };
                // Copied per friend so each row's paint handler draws its own avatar rather than a
                // later friend's.
                var portrait = friend.account;
                picture.Paint += (_, e) => avatars.Draw(e.Graphics,
                    new Rectangle(0, 0, 30, 30), portrait, picture);
                // The friend in Tag is what Selected reads back to get the account id.
                var check = new CheckBox {
                    Tag = friend, Left = 0, Top = 0, Width = 21, Height = 38
                };
                var label = new Label {
                    Text = friend.Name, Left = 62, Top = 0, Width = 270, Height = 38,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                row.Controls.AddRange(new Control[] { check, picture, label });
                // Clicking the name or the avatar toggles the row's check box, so the whole row
                // acts as the toggle target.
                label.Click += (_, __) => check.Checked = !check.Checked;
                picture.Click += (_, __) => check.Checked = !check.Checked;
                list.Controls.Add(row);
            }
            body.Controls.Add(list);
            return list;
        }

        /// <summary>
        /// Assumes every child of the list is a row panel built by People. It returns the account
        /// ids of checked rows in display order, or an empty array when none are checked.
        /// </summary>
        private string[] Selected(FlowLayoutPanel list) {
            return list.Controls.Cast<Panel>()
                .SelectMany(p => p.Controls.OfType<CheckBox>())
                .Where(c => c.Checked)
                .Select(c => ((MailFriend)c.Tag).account.id)
                .ToArray();
        }

        private void Create() {
            var name = Field("群名（可留空）", "", false);
            Label("选择至少两位好友");
            // Blocked friends are never offered as members.
            var list = People(client.Snapshot().friends.Where(f => !f.blocked));
            Button("创建群聊", async () => {
                var ids = Selected(list);
                // With fewer than two friends checked the exception is shown to the user and no
                // command is sent.
                if (ids.Length < 2) throw new InvalidOperationException("请选择至少两位好友。");
                var group = await client.GroupCommand(null,
                    new { requestId, members = ids, name = name.Text });
                SelectedConversation = group.id;
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        /// <summary>
        /// Writes action and requestId into the given dictionary, overwriting those keys if the
        /// caller set them. A fresh id is used unless one is passed in.
        /// </summary>
        private Task<MailGroup> Action(MailGroup g, string action,
                Dictionary<string, object> fields = null, string rid = null) {
            // This local name hides the panel field of the same name inside this method only.
            var body = fields ?? new Dictionary<string, object>();
            body["action"] = action; body["requestId"] = rid ?? Guid.NewGuid().ToString();
            return client.GroupCommand(g.id, body);
        }

        private void Details(MailGroup g) {
            Label(g.name + "（" + g.members.Count + "人）");
            // For an inactive group only the title and a status line are shown. No editable
            // controls or buttons are built.
            if (!g.active) {
                Label(g.closed ? "群聊已解散。" : "你已退出群聊，已收取记录保留。");
                return;
            }
            var owner = g.ownerId == account;
            if (owner) Button("设置群头像", () => ChatAvatar.Edit(this, client, g.id));
            var name = Field("群名", g.name);
            var announcement = Field("群公告", g.announcement, true);
            // Non-owners still see the name and announcement, but cannot edit them; their values
            // are also left out of the save below.
            name.Enabled = announcement.Enabled = owner;
            var nick = Field("我在群里的昵称", g.nickname);
            var muted = Check("消息免打扰", g.muted);
            var mention = Check("免打扰时仍提醒 @我", g.mentionNotify);
            var approval = Check("入群需要群主确认", g.approval);
            approval.Enabled = owner;
            Button("保存设置", async () => {
                var fields = new Dictionary<string, object> {
                    { "nickname", nick.Text }, { "muted", muted.Checked },
                    { "mentionNotify", mention.Checked }
                };
                // Only the owner sends name, announcement and approval. Everyone sends nickname,
                // mute and mention settings.
                if (owner) { fields["name"] = name.Text;
                    fields["announcement"] = announcement.Text; fields["approval"] = approval.Checked; }
                await Action(g, "settings", fields, requestId); Close();
            });
            Label("群成员");
            var members = new ListBox { Width = 365, Height = 140 };
            foreach (var item in g.members) members.Items.Add(item);
            // Tells the avatar helper how to get from each list item to its account, so it can
            // draw the member's picture.
            avatars.BindList(members, x => ((MailGroupMember)x).account);
            body.Controls.Add(members);
            if (owner) {
                Button("移除选中成员", async () => {
                    var item = members.SelectedItem as MailGroupMember;
                    if (item == null) throw new InvalidOperationException("请先选择成员。");
                    if (MessageBox.Show(this, "移除 " + item + "？", "移除成员",
                            MessageBoxButtons.OKCancel) == DialogResult.OK) {
                        await Action(g, "remove", new Dictionary<string, object> {
                            { "accountId", item.account.id } }); Close();
                    }
                });
                Button("转让群主给选中成员", async () => {
                    var item = members.SelectedItem as MailGroupMember;
                    if (item == null) throw new InvalidOperationException("请先选择成员。");
                    if (MessageBox.Show(this, "转让群主给 " + item + "？", "转让群主",
                            MessageBoxButtons.OKCancel) == DialogResult.OK) {
                        await Action(g, "transfer", new Dictionary<string, object> {
                            { "accountId", item.account.id } }); Close();
                    }
                });
            }
            Label("邀请好友");
            // Invite candidates exclude blocked friends and anyone already in the group, matched
            // by account id.
            var list = People(client.Snapshot().friends.Where(f => !f.blocked &&
                !g.members.Any(m => m.account.id == f.account.id)));
            // Made once per window, so repeated invite clicks from the same window send the same
            // request id.
            var inviteId = Guid.NewGuid().ToString();
            Button("确认邀请", async () => {
                var ids = Selected(list);
                // Unlike create, a single invitee is enough here.
                if (ids.Length == 0) throw new InvalidOperationException("请选择好友。");
                await Action(g, "invite", new Dictionary<string, object> {
                    { "memberIds", ids } }, inviteId); Close();
            });
            // The pending list and its approve and reject buttons exist only for the owner, and
            // only when at least one invite is waiting.
            if (owner && g.pending.Count > 0) {
                Label("待确认的入群邀请");
                var pending = new ListBox { Width = 365, Height = 90 };
                foreach (var item in g.pending) pending.Items.Add(item);
                avatars.BindList(pending, x => ((MailGroupInvite)x).account);
                body.Controls.Add(pending);
                // Builds two buttons from one body. Each lambda keeps its own decision value,
                // which is sent as accept: true for approve, false for reject.
                foreach (var decision in new[] { true, false })
                    Button(decision ? "同意选中邀请" : "拒绝选中邀请", async () => {
                        var item = pending.SelectedItem as MailGroupInvite;
                        if (item == null) throw new InvalidOperationException("请选择邀请。");
                        await Action(g, "approve", new Dictionary<string, object> {
                            { "accountId", item.account.id }, { "accept", decision } }); Close();
                    });
            }
            // The same button dissolves the group for the owner and leaves it for anyone else. It
            // acts only after the confirmation box returns OK.
            Button(owner ? "解散群聊" : "退出群聊", async () => {
                if (MessageBox.Show(this, owner ? "确认解散群聊？所有成员将停止收发消息。" : "确认退出群聊？",
                        "群聊", MessageBoxButtons.OKCancel) == DialogResult.OK) {
                    await Action(g, owner ? "dissolve" : "leave"); Close();
                }
            });
        }
    }
}
