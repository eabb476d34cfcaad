/*
 * Runs a poker table window against a remote poker service, reached through a messenger client.
 * The constructor builds three side panels that share one spot: a lobby for opening a table, a
 * join panel for an invitation, and a play panel once seated. Below the painted felt sits an
 * action bar, and its buttons go through Send, which posts a body with a fresh requestId and
 * passes the returned snapshot to Apply. A 50 ms timer drives auto-ready, the turn banner and
 * repaints, and on every 20th tick it calls Poll, which drops its result if an action started in
 * the meantime (the epoch counter). Apply stores the snapshot, notes new cards and events for
 * animation and the log, then Bind refreshes the controls from it. A user closing the window while
 * seated first sends a leave request and closes after the reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// All mutable state lives in fields and is read or written only on the UI thread. Async
    /// callers hand their results back through Post, so handlers, the timer and painting never race
    /// with each other.
    /// </summary>
    internal sealed class PokerWindow : PowerWindow
    {
        /// <summary>
        /// Draws friend and seat avatars. It is built from the client and disposed in Dispose.
        /// </summary>
        readonly ChatAvatar avatars;
        /// <summary>
        /// Null when the window was opened with a bare client; then Poll skips the check for a
        /// changed session.
        /// </summary>
        readonly MessengerSession session;
        readonly MessengerClient client;
        /// <summary>
        /// Session generation captured at construction; Poll closes the window once the live
        /// session's generation differs.
        /// </summary>
        readonly int generation;
        readonly FeltPanel felt = new FeltPanel();
        readonly Panel side = new Panel();
        readonly Panel lobby = new Panel();
        readonly Panel joinPanel = new Panel();
        readonly Panel play = new Panel();
        readonly Panel bar = new Panel();
        readonly Label money = new Label();
        readonly Label statusLabel = new Label();
        readonly Label errorLabel = new Label();
        readonly Label range = new Label();
        readonly Label joinTitle = new Label();
        readonly Label joinRange = new Label();
        readonly TextBox sbBox = new TextBox();
        readonly TextBox buyBox = new TextBox();
        readonly TextBox joinBuy = new TextBox();
        readonly TextBox raiseBox = new TextBox();
        readonly TextBox rebuyBox = new TextBox();
        readonly ComboBox friends = new ComboBox();
        readonly Button fold = new PokerActionButton { Danger = true };
        readonly Button check = new PokerActionButton();
        readonly Button call = new PokerActionButton();
        readonly Button raiseGo = new PokerActionButton();
        readonly Button allIn = new PokerActionButton();
        readonly Button ready = new PokerActionButton();
        readonly Button rebuyGo = new PowerButton();
        readonly Button leave = new PowerButton();
        readonly Button kick = new PowerButton();
        readonly Button invite = new PowerButton();
        readonly Button create = new PowerButton();
        readonly Button join = new PowerButton();
        readonly Button back = new PowerButton();
        /// <summary>
        /// WinForms timer, so Tick runs on the UI thread; the interval is set to 50 ms in the
        /// constructor and started by Shown.
        /// </summary>
        readonly Timer clock = new Timer();
        readonly Label inviteLabel = new Label();
        readonly Label logTitle = new Label();
        readonly Label turnNotice = new Label();
        readonly PokerHistoryList history = new PokerHistoryList();
        readonly Button logLatest = new PokerActionButton { Text = "↓ 最新记录" };
        readonly CheckBox autoReady = new CheckBox { Text = "自动准备", AutoSize = false };
        readonly Label autoNote = new Label { AutoSize = false, Text = "本桌生效 · 结果展示 5 秒" };
        readonly Label rebuyLabel = new Label { Text = "补码金币", AutoSize = false, Bounds = new Rectangle(0, 4, 108, 22) };
        /// <summary>
        /// True while the history list should stay scrolled to its newest entry; scrolling up away
        /// from the bottom clears it and shows the logLatest button.
        /// </summary>
        bool followLog = true;
        /// <summary>
        /// Set when an automatic ready request failed, so the note asks for re-checking; checking
        /// the box again clears it.
        /// </summary>
        bool autoPaused;
        /// <summary>
        /// Table id plus last hand id for which an automatic ready was already sent, so
        /// TryAutoReady sends at most one per value; cleared when the box is toggled or the table
        /// changes.
        /// </summary>
        string autoReadyKey = "";
        /// <summary>
        /// Table id plus the last finished hand id. When Apply sees a new value it stamps
        /// resultReceived, which feeds the result display delay in TryAutoReady.
        /// </summary>
        string resultKey = "";
        int resultReceived;
        /// <summary>
        /// Chip animations in progress. NoteEvents adds them and PaintFelt removes each one 950 ms
        /// after its Start.
        /// </summary>
        readonly List<ChipFlight> flights = new List<ChipFlight>();
        /// <summary>
        /// Table id whose events have been seen, and the id of the newest event processed; logKey
        /// joins them to skip rebuilding an unchanged log.
        /// </summary>
        string eventTable = "";
        string logKey = "";
        long eventId;
        /// <summary>
        /// Latest snapshot from the service, or null before the first reply; a null table inside it
        /// means not seated.
        /// </summary>
        PokerSnapshot state;
        /// <summary>
        /// joinId is the table of a pending invitation, and its being non-empty switches Bind to
        /// the join panel. pollError remembers the last poll failure so a later successful poll can
        /// clear just that message. holeSig and boardSig are comma-joined card lists used by
        /// NoteDeal to spot newly dealt cards.
        /// </summary>
        string joinId = "", friendKey = "", pendingNote = "", pollError = "", holeSig = "", boardSig = "";
        /// <summary>
        /// received is the tick count when the last snapshot arrived. raiseShown is the minimum
        /// raise last written into the raise box, -1 meaning none. lastSb is the small blind whose
        /// default buy-in was last filled in. ticks counts timer ticks.
        /// </summary>
        int received, raiseShown = -1, lastSb = 1, ticks;
        /// <summary>
        /// Each Send increments epoch so a poll started before it is discarded. lastPing is the
        /// last poll round trip in ms (-1 before any) and goes into the next poll. holeTick and
        /// boardTick are deal animation start times. boardBefore is the count of board cards that
        /// were already on the table.
        /// </summary>
        int epoch, lastPing = -1, holeTick, boardTick, boardBefore;
        /// <summary>
        /// acting is set while a Send awaits, polling while a Poll awaits, and leaving while
        /// LeaveThenClose awaits. left marks that the seat was given up, so closing and IsSeated no
        /// longer treat the window as seated.
        /// </summary>
        bool acting, polling, leaving, left;

        /// <summary>
        /// Item in the invite dropdown. Id is the conversation the invitation is sent to. Items are
        /// owner-drawn with an avatar, and ToString supplies Name for the list's default text.
        /// </summary>
        sealed class FriendChoice
        {
            internal string Id, Name;
            internal MailAccount Account;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// One animated chip stack moving from a seat to the pot. Start is an Environment.TickCount
        /// value and Amount is printed beside the chip.
        /// </summary>
        sealed class ChipFlight
        {
            internal int Seat;
            internal int Amount;
            internal int Start;
        }

        /// <summary>
        /// Opens the window for the session's current client; Poll later closes it if the session
        /// switches to another client or generation.
        /// </summary>
        internal PokerWindow(MessengerSession session)
            : this(session, session.Current)
        {
        }

        /// <summary>
        /// Opens the window with a client only. With no session, generation stays 0 and the session
        /// check in Poll never runs.
        /// </summary>
        internal PokerWindow(MessengerClient client)
            : this(null, client)
        {
        }

        /// <summary>
        /// Lays out every child control at fixed offsets, wires the handlers and starts nothing
        /// until Shown. It throws InvalidOperationException with a login message when no client is
        /// given.
        /// </summary>
        private PokerWindow(MessengerSession session, MessengerClient client)
        {
            this.session = session;
            this.client = client;
            avatars = new ChatAvatar(client);
            generation = session == null ? 0 : session.Generation;
            if (client == null) {
                throw new InvalidOperationException("请先登录帕瓦信使。");
            }
            Text = "帕瓦 · 德州扑克";
            ClientSize = new Size(1100, 740);
            MinimumSize = new Size(1000, 720);
            AllowResize = true;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            felt.BackColor = Color.FromArgb(109, 36, 48);
            felt.Paint += PaintFelt;
            side.BackColor = bar.BackColor = PowerTheme.Paper;
            money.AutoSize = false;
            statusLabel.AutoSize = false;
            errorLabel.AutoSize = false;
            range.AutoSize = false;
            joinTitle.AutoSize = false;
            joinRange.AutoSize = false;
            statusLabel.Text = "选一个盲注场，或从聊天里的牌桌卡入座。";
            sbBox.Text = "1";
            buyBox.Text = "40";
            friends.DropDownStyle = ComboBoxStyle.DropDownList;
            friends.IntegralHeight = false;
            friends.DrawMode = DrawMode.OwnerDrawFixed;
            friends.ItemHeight = 34;
            // Index is negative when the combo has nothing to draw. The avatar is 28 px at the
            // left and the name is ellipsised in the rest of the row.
            friends.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                if (e.Index < 0) {
                    return;
                }
                e.DrawBackground();
                FriendChoice choice = (FriendChoice)friends.Items[e.Index];
                avatars.Draw(e.Graphics, new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, 28, 28), choice.Account, friends);
                TextRenderer.DrawText(e.Graphics, choice.Name, Font,
                    new Rectangle(e.Bounds.X + 36, e.Bounds.Y, e.Bounds.Width - 38, e.Bounds.Height),
                    e.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            fold.Text = "弃牌";
            check.Text = "过牌";
            call.Text = "跟注";
            raiseGo.Text = "加注到";
            allIn.Text = "全下";
            ready.Text = "准备";
            rebuyGo.Text = "补码";
            leave.Text = "离桌退码";
            kick.Text = "请离未准备";
            invite.Text = "邀请";
            create.Text = "开桌";
            join.Text = "入座";
            back.Text = "改开自己的桌";

            // Quick blind buttons for small blinds 1, 5, 10 and 25, each 58 px wide on a 64 px
            // pitch. A click fills the small blind and a buy-in of 40 small blinds; for example 5
            // gives "5/10" and a buy-in of 200. lastSb is set before the text so the Bind
            // triggered by TextChanged does not rewrite the buy-in again.
            int x = 0;
            foreach (int small in new int[] { 1, 5, 10, 25 }) {
                int local = small;
                Button chip = new PowerButton { Text = small + "/" + (small * 2) };
                chip.SetBounds(x, 0, 58, 28);
                x += 64;
                chip.Click += delegate {
                    lastSb = local;
                    sbBox.Text = local.ToString();
                    buyBox.Text = (local * 40).ToString();
                    Bind();
                };
                lobby.Controls.Add(chip);
            }
            Label sbNote = new Label { Text = "小盲", AutoSize = false, Bounds = new Rectangle(0, 40, 36, 22) };
            Label buyNote = new Label { Text = "买入", AutoSize = false, Bounds = new Rectangle(0, 76, 36, 22) };
            sbBox.SetBounds(40, 36, 200, 22);
            buyBox.SetBounds(40, 72, 200, 22);
            range.SetBounds(0, 108, 250, 36);
            create.SetBounds(0, 150, 120, 30);
            lobby.Controls.Add(sbNote);
            lobby.Controls.Add(buyNote);
            lobby.Controls.Add(sbBox);
            lobby.Controls.Add(buyBox);
            lobby.Controls.Add(range);
            lobby.Controls.Add(create);

            joinTitle.SetBounds(0, 0, 250, 40);
            joinBuy.SetBounds(40, 48, 200, 22);
            joinRange.SetBounds(0, 84, 250, 36);
            join.SetBounds(0, 128, 120, 30);
            back.SetBounds(128, 128, 120, 30);
            joinPanel.Controls.Add(new Label { Text = "买入", AutoSize = false, Bounds = new Rectangle(0, 50, 36, 22) });
            joinPanel.Controls.Add(joinTitle);
            joinPanel.Controls.Add(joinBuy);
            joinPanel.Controls.Add(joinRange);
            joinPanel.Controls.Add(join);
            joinPanel.Controls.Add(back);

            fold.SetBounds(4, 8, 72, 28);
            check.SetBounds(80, 8, 72, 28);
            call.SetBounds(156, 8, 104, 28);
            raiseBox.SetBounds(268, 10, 78, 22);
            raiseGo.SetBounds(352, 8, 72, 28);
            allIn.SetBounds(428, 8, 60, 28);
            ready.SetBounds(0, 0, 110, 28);
            rebuyBox.SetBounds(116, 2, 60, 22);
            rebuyGo.SetBounds(182, 0, 70, 28);
            leave.SetBounds(0, 36, 250, 28);
            kick.SetBounds(0, 70, 250, 28);
            friends.SetBounds(0, 124, 250, 28);
            invite.SetBounds(0, 158, 120, 28);
            inviteLabel.Text = "邀请好友";
            inviteLabel.SetBounds(0, 104, 80, 18);
            play.Controls.Add(inviteLabel);

            logTitle.Text = "牌局记录";
            logTitle.AutoSize = false;
            history.IntegralHeight = false;
            history.DrawMode = DrawMode.OwnerDrawVariable;
            history.BorderStyle = BorderStyle.FixedSingle;
            // Variable-height log rows: the entry text (held in age) is measured word-wrapped at
            // the list's client width minus 12, at least 80 px, and 10 px of padding is added.
            // Negative indexes are skipped.
            history.MeasureItem += delegate(object sender, MeasureItemEventArgs e) {
                if (e.Index < 0) {
                    return;
                }
                string age = history.Items[e.Index].ToString();
                e.ItemHeight = TextRenderer.MeasureText(age, Font, new Size(Math.Max(80, history.ClientSize.Width - 12), 1000),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 10;
            };
            history.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                if (e.Index < 0) {
                    return;
                }
                e.DrawBackground();
                TextRenderer.DrawText(e.Graphics, history.Items[e.Index].ToString(), Font,
                    new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 5, e.Bounds.Width - 8, e.Bounds.Height - 8), PowerTheme.Ink,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            };
            play.Controls.Add(logTitle);
            play.Controls.Add(history);
            play.Controls.Add(logLatest);
            logLatest.Visible = false;
            // Jumping to the newest entry resumes following, so later NoteEvents and LayoutAll
            // calls keep the list at the bottom.
            logLatest.Click += delegate {
                followLog = true;
                history.Latest();
                logLatest.Visible = false;
            };
            // Following turns on again only when the user scrolls back to the bottom on their own.
            history.UserScrolled += delegate {
                followLog = history.AtBottom;
                logLatest.Visible = !followLog;
            };
            turnNotice.AutoSize = false;
            turnNotice.TextAlign = ContentAlignment.MiddleLeft;
            // The turn banner belongs to the form, not the felt, so it sits in the strip above the
            // table.
            Controls.Add(turnNotice);
            play.Controls.Add(rebuyLabel);
            play.Controls.Add(rebuyBox);
            play.Controls.Add(rebuyGo);
            play.Controls.Add(leave);
            play.Controls.Add(kick);
            play.Controls.Add(friends);
            play.Controls.Add(invite);
            bar.Controls.Add(fold);
            bar.Controls.Add(check);
            bar.Controls.Add(call);
            bar.Controls.Add(raiseBox);
            bar.Controls.Add(raiseGo);
            bar.Controls.Add(allIn);
            bar.Controls.Add(ready);
            bar.Controls.Add(autoReady);
            bar.Controls.Add(autoNote);
            bar.Visible = false;
            side.Controls.Add(money);
            side.Controls.Add(statusLabel);
            side.Controls.Add(errorLabel);
            side.Controls.Add(lobby);
            side.Controls.Add(joinPanel);
            side.Controls.Add(play);
            Controls.Add(side);
            Controls.Add(felt);
            felt.Controls.Add(bar);

            // The small blind must be a whole number from 1 to 100 and the buy-in any whole number
            // of 1 or more. The 40 to 200 small blind range in the hint is not checked here and is
            // left to the service's reply.
            create.Click += delegate {
                int small, buy;
                if (!Whole(sbBox.Text, out small) || small > 100 || !Whole(buyBox.Text, out buy)) {
                    errorLabel.Text = "请填写整数盲注和买入。";
                    return;
                }
                var body = Body();
                body["smallBlind"] = small;
                body["buyIn"] = buy;
                Send("/tables", body);
            };
            // Joins the invited table in joinId with the typed buy-in; the id is escaped because
            // it becomes part of the request path.
            join.Click += delegate {
                int buy;
                if (joinId.Length == 0 || !Whole(joinBuy.Text, out buy)) {
                    errorLabel.Text = "请填写整数买入。";
                    return;
                }
                var body = Body();
                body["buyIn"] = buy;
                Send("/tables/" + Uri.EscapeDataString(joinId) + "/join", body);
            };
            // Drops the invitation, so Bind shows the lobby again.
            back.Click += delegate {
                joinId = "";
                Bind();
            };
            // Action buttons differ only in the action name; only raise also sends the amount from
            // the raise box.
            fold.Click += delegate { SendAct("fold", false); };
            check.Click += delegate { SendAct("check", false); };
            call.Click += delegate { SendAct("call", false); };
            allIn.Click += delegate { SendAct("allin", false); };
            raiseGo.Click += delegate { SendAct("raise", true); };
            ready.Click += delegate { Send("/ready", Body()); };
            // Auto-ready is switched off first so TryAutoReady cannot mark the player ready again
            // while the leave is on its way.
            leave.Click += delegate {
                autoReady.Checked = false;
                Send("/leave", Body());
            };
            rebuyGo.Click += delegate {
                int amount;
                if (!Whole(rebuyBox.Text, out amount)) {
                    errorLabel.Text = "请填写补码数量。";
                    return;
                }
                var body = Body();
                body["amount"] = amount;
                Send("/rebuy", body);
            };
            // Bind puts the account id of the first seat that can be kicked into Tag; an empty Tag
            // means nothing to send.
            kick.Click += delegate {
                string account = kick.Tag as string;
                if (string.IsNullOrEmpty(account)) {
                    return;
                }
                var body = Body();
                body["accountId"] = account;
                Send("/kick", body);
            };
            // Invites into the selected friend's conversation; on success Apply shows the given
            // note in muted colour.
            invite.Click += delegate {
                FriendChoice choice = friends.SelectedItem as FriendChoice;
                if (choice == null) {
                    return;
                }
                var body = Body();
                body["conversationId"] = choice.Id;
                Send("/invite", body, "邀请已发到聊天。");
            };
            // Typing a small blind rebinds so the range hint and default buy-in follow it.
            sbBox.TextChanged += delegate { Bind(); };
            PowerTheme.Style(this);
            money.ForeColor = range.ForeColor = joinRange.ForeColor = PowerTheme.Muted;
            errorLabel.ForeColor = PowerTheme.Accent;
            bar.BackColor = Color.FromArgb(48, 29, 41);
            autoReady.ForeColor = autoNote.ForeColor = Color.FromArgb(255, 249, 241);
            autoReady.BackColor = bar.BackColor;
            // Toggling clears autoReadyKey so a ready can be sent for the current result again,
            // and re-checking lifts the pause left by a failed automatic ready.
            autoReady.CheckedChanged += delegate {
                autoReadyKey = "";
                if (autoReady.Checked) {
                    autoPaused = false;
                }
                TryAutoReady();
            };
            LayoutAll();
            Bind();
            clock.Interval = 50;
            // Every tick refreshes auto-ready and the countdown. The felt is repainted on every
            // tick during a hand for the animations, otherwise on one tick in 20. Poll runs when
            // the incremented counter reaches a multiple of 20, about once a second.
            clock.Tick += delegate {
                TryAutoReady();
                UpdateTurn();
                if (Visible && WindowState != FormWindowState.Minimized &&
                    ((state != null && state.table != null && state.table.handActive) || ticks % 20 == 0)) {
                    felt.Invalidate();
                }
                if (++ticks % 20 == 0) {
                    Poll();
                }
            };
            // Timer and first poll wait until the window is shown, because Post needs a window
            // handle to deliver results.
            Shown += delegate {
                if (!clock.Enabled) {
                    clock.Start();
                }
                Poll();
            };
        }

        /// <summary>
        /// Seated means a snapshot with a table, and neither a completed leave nor disposal of the
        /// window.
        /// </summary>
        internal bool IsSeated { get { return !IsDisposed && !left && state != null && state.table != null; } }

        /// <summary>
        /// Has no effect while seated; otherwise it drops any pending invitation and clears the
        /// error before showing the lobby.
        /// </summary>
        internal void ShowLobby()
        {
            if (state != null && state.table != null) {
                return;
            }
            joinId = "";
            errorLabel.Text = "";
            Bind();
        }

        /// <summary>
        /// An invite to the table already in use is ignored. The default buy-in is 20 big blinds
        /// and the hint shows 20 to 100; for example a big blind of 10 fills 200 and shows "200 to
        /// 1000". Auto-ready is unchecked because a table switch is pending.
        /// </summary>
        internal void ShowInvite(string tableId, int smallBlind, int bigBlind)
        {
            if (state != null && state.table != null && state.table.id == tableId) {
                return;
            }
            autoReady.Checked = false;
            joinId = tableId;
            errorLabel.Text = "";
            joinTitle.Text = "好友牌桌，盲注 " + smallBlind + "/" + bigBlind + "。";
            joinBuy.Text = (bigBlind * 20).ToString();
            joinRange.Text = "买入 " + (bigBlind * 20) + " 到 " + (bigBlind * 100) + "。";
            Bind();
        }

        /// <summary>
        /// Each request body starts with a new GUID string under requestId; callers add their own
        /// fields.
        /// </summary>
        static Dictionary<string, object> Body()
        {
            return new Dictionary<string, object> { { "requestId", Guid.NewGuid().ToString() } };
        }

        /// <summary>
        /// Accepts only text that parses, after trimming, to a whole number of at least 1. "0",
        /// "-3", "" and null all give false, and callers ignore value in that case.
        /// </summary>
        static bool Whole(string text, out int value)
        {
            value = 0;
            return text != null && int.TryParse(text.Trim(), out value) && value >= 1;
        }

        /// <summary>
        /// When a hand id is known, the current handId and turn are added so the request names the
        /// hand state the player saw. For a raise, an invalid amount shows an error and returns
        /// before anything is sent.
        /// </summary>
        void SendAct(string action, bool withAmount)
        {
            var body = Body();
            body["action"] = action;
            if (state != null && state.table != null && !string.IsNullOrEmpty(state.table.handId)) {
                body["handId"] = state.table.handId;
                body["turn"] = state.table.turn;
            }
            if (withAmount) {
                int amount;
                if (!Whole(raiseBox.Text, out amount)) {
                    errorLabel.Text = "请填写要加到的筹码数。";
                    return;
                }
                body["amount"] = amount;
            }
            Send("/act", body);
        }

        /// <summary>
        /// A second request while one is in flight, or during a leave, is dropped. Incrementing
        /// epoch makes any poll already in flight throw its result away, and Bind with acting set
        /// disables the action buttons. Because of ConfigureAwait(false) the code after the await
        /// may run off the UI thread, so all control work goes through Post. A failed automatic
        /// ready unchecks and pauses auto-ready.
        /// </summary>
        async void Send(string path, Dictionary<string, object> body, string note = "", bool automatic = false)
        {
            if (acting || leaving) {
                return;
            }
            acting = true;
            epoch++;
            errorLabel.Text = "";
            Bind();
            try {
                // -1 is passed where Poll passes its last measured round trip.
                PokerSnapshot next = await client.Poker(path, body, -1).ConfigureAwait(false);
                Post(delegate {
                    acting = false;
                    pendingNote = note;
                    Apply(next);
                });
            } catch (Exception ex) {
                string message = ex.Message;
                Post(delegate {
                    acting = false;
                    if (automatic) {
                        autoReady.Checked = false;
                        autoPaused = true;
                    }
                    Bind();
                    errorLabel.ForeColor = PowerTheme.Accent;
                    errorLabel.Text = message;
                });
            }
        }

        /// <summary>
        /// Skips while a request or poll is in flight, during a leave, or after disposal. If the
        /// session moved to another generation or client, the window marks itself as having left,
        /// sends a leave when seated (ignoring any failure), and closes. The epoch captured in
        /// token lets the reply be dropped if a Send started meanwhile, since that Send's own reply
        /// is applied.
        /// </summary>
        async void Poll()
        {
            if (acting || polling || leaving || IsDisposed) {
                return;
            }
            if (session != null && (session.Generation != generation || !ReferenceEquals(session.Current, client))) {
                left = true;
                if (state != null && state.table != null) {
                    try {
                        await client.Poker("/leave", Body(), -1).ConfigureAwait(false);
                    } catch (Exception) {
                    }
                }
                Post(delegate { Close(); });
                return;
            }
            polling = true;
            int token = epoch;
            int before = lastPing;
            Stopwatch roundTrip = Stopwatch.StartNew();
            try {
                PokerSnapshot next = await client.Poker(null, null, before).ConfigureAwait(false);
                roundTrip.Stop();
                // Round trip is capped at 30000 ms before it is stored in lastPing and sent with
                // the next poll.
                int measured = (int)Math.Min(30000, roundTrip.ElapsedMilliseconds);
                Post(delegate {
                    polling = false;
                    if (token != epoch) {
                        return;
                    }
                    lastPing = measured;
                    Apply(next, true);
                });
            } catch (Exception ex) {
                string message = ex.Message;
                Post(delegate {
                    polling = false;
                    if (token != epoch) {
                        return;
                    }
                    errorLabel.ForeColor = PowerTheme.Accent;
                    // Remembering the text lets the next successful poll in Apply clear exactly
                    // this message and leave other errors in place.
                    errorLabel.Text = pollError = message;
                });
            }
        }

        /// <summary>
        /// Runs work on the UI thread without waiting. Nothing runs if the window is disposed or
        /// has no handle yet, and an InvalidOperationException from BeginInvoke, such as when the
        /// handle goes away after the check, is swallowed, so the work is dropped.
        /// </summary>
        void Post(Action work)
        {
            if (IsDisposed || !IsHandleCreated) {
                return;
            }
            try {
                BeginInvoke(work);
            } catch (InvalidOperationException) {
            }
        }

        /// <summary>
        /// A null snapshot is ignored. When the table id changes, or a table appears or disappears,
        /// auto-ready is reset so a setting from one table never applies to another.
        /// </summary>
        void Apply(PokerSnapshot next, bool polled = false)
        {
            if (next == null) {
                return;
            }
            if (state == null || state.table == null || next.table == null || state.table.id != next.table.id) {
                autoReady.Checked = false;
                autoReadyKey = "";
                autoPaused = false;
            }
            // Key made of table id and last hand id, for example "t1:h7" turning into "t1:h8" when
            // a hand finishes; only a change restarts the result display timer.
            string results = next.table == null ? "" : next.table.id + ":" + (next.table.last == null ? "" : next.table.last.handId);
            if (results != resultKey) {
                resultKey = results;
                resultReceived = Environment.TickCount;
            }
            state = next;
            received = Environment.TickCount;
            NoteDeal(state.table);
            NoteEvents(state.table);
            // Once seated at the invited table the invitation is done, so the join panel stops
            // taking priority.
            if (state.table != null && state.table.id == joinId) {
                joinId = "";
            }
            // A success note from Send is shown in muted colour. Without one, the label is set to
            // empty, which also clears an earlier error. A poll clears only an error of a failed
            // poll, so an action's error or note stays until the next action.
            if (!polled || errorLabel.Text == pollError) {
                errorLabel.ForeColor = pendingNote.Length > 0 ? PowerTheme.Muted : PowerTheme.Accent;
                errorLabel.Text = pendingNote;
            }
            // A note is shown once; later replies start with no note.
            pendingNote = "";
            Bind();
            felt.Invalidate();
        }

        /// <summary>
        /// A successful leave, or a not_seated error meaning the seat is already gone, marks the
        /// window as left and closes it. Because left is then set, the nested OnFormClosing lets
        /// the close through. Any other error keeps the window open with the message and clears
        /// leaving so the user can try again.
        /// </summary>
        async void LeaveThenClose()
        {
            try {
                await client.Poker("/leave", Body(), -1).ConfigureAwait(false);
                Post(delegate {
                    left = true;
                    leaving = false;
                    Close();
                });
            } catch (PokerApiException ex) when (ex.Code == "not_seated") {
                Post(delegate {
                    left = true;
                    leaving = false;
                    Close();
                });
            } catch (Exception ex) {
                Post(delegate {
                    leaving = false;
                    errorLabel.ForeColor = PowerTheme.Accent;
                    errorLabel.Text = ex.Message;
                });
            }
        }

        /// <summary>
        /// A user close while seated is cancelled and replaced by LeaveThenClose. Other close
        /// reasons cannot wait, so a leave is sent without awaiting and its task's Exception is
        /// read in a continuation, which marks a fault as observed. A further close while leaving
        /// is set is not intercepted and goes ahead. The clock stops only when the close is not
        /// cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            bool seated = state != null && state.table != null && !left;
            if (seated && !leaving) {
                if (e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    leaving = true;
                    LeaveThenClose();
                    return;
                }
                left = true;
                try {
                    client.Poker("/leave", Body(), -1).ContinueWith(delegate(Task<PokerSnapshot> failed) { var _ = failed.Exception; });
                } catch (Exception) {
                }
            }
            if (!e.Cancel) {
                clock.Stop();
            }
            base.OnFormClosing(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutAll();
        }

        /// <summary>
        /// Stops and disposes the timer and avatar drawer along with the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                clock.Stop();
                clock.Dispose();
                avatars.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The felt takes the width left after the 300 px side column (at least 400 px) and the
        /// height below the 82 px header (at least 420). The action bar is the bottom 96 px of the
        /// felt, and its first row is centred on a 552 px run; for example a 752 px bar gives start
        /// = 100, and a narrow bar gives 8.
        /// </summary>
        void LayoutAll()
        {
            if (felt == null || side == null || bar == null || turnNotice == null) {
                return;
            }
            int top = 82;
            bool seated = state != null && state.table != null;
            int feedbackHeight = 0;
            felt.SetBounds(10, top, Math.Max(400, ClientSize.Width - 328), Math.Max(420, ClientSize.Height - top - 10 - feedbackHeight));
            turnNotice.SetBounds(14, 48, felt.Width - 8, 30);
            turnNotice.Visible = seated;
            bar.Visible = seated;
            bar.SetBounds(8, felt.Height - 96, felt.Width - 16, 88);
            int start = Math.Max(8, (bar.Width - 552) / 2);
            fold.SetBounds(start, 8, 72, 30);
            check.SetBounds(start + 78, 8, 72, 30);
            call.SetBounds(start + 156, 8, 104, 30);
            Place(raiseBox, start + 268, 8, 78);
            raiseGo.SetBounds(start + 352, 8, 78, 30);
            allIn.SetBounds(start + 436, 8, 72, 30);
            ready.SetBounds(start, 48, 110, 30);
            autoReady.SetBounds(start + 122, 48, 112, 30);
            autoNote.SetBounds(start + 240, 48, bar.Width - start - 246, 34);

            // The lobby, join and play panels share one rectangle; Bind makes exactly one of them
            // visible.
            side.SetBounds(felt.Right + 8, 48, 300, ClientSize.Height - 58);
            money.SetBounds(8, 4, 284, 22);
            statusLabel.SetBounds(8, 28, 284, 64);
            errorLabel.SetBounds(8, 92, 284, 42);
            int panelTop = 140;
            int panelH = Math.Max(240, side.Height - panelTop - 8);
            lobby.SetBounds(8, panelTop, 284, panelH);
            joinPanel.SetBounds(8, panelTop, 284, panelH);
            play.SetBounds(8, panelTop, 284, panelH);
            // Between hands the ready, rebuy, kick and invite controls sit above the log, so Leave
            // moves down and the log starts at 194. During a hand Leave goes to the top and the
            // log starts at 40. The log is at least 80 px tall.
            bool roomControls = seated && !state.table.handActive;
            leave.SetBounds(0, roomControls ? 36 : 0, 276, 28);
            int logY = roomControls ? 194 : 40;
            logTitle.SetBounds(0, logY, 276, 24);
            history.SetBounds(0, logY + 26, 276, Math.Max(80, panelH - logY - 28));
            // Jump-to-latest button overlaps the bottom right of the log, and BringToFront keeps
            // it above the list.
            logLatest.SetBounds(144, history.Bottom - 34, 124, 28);
            logLatest.BringToFront();
            if (followLog) {
                history.Latest();
            }
        }

        /// <summary>
        /// A box sitting inside a PowerBubble is moved by moving the bubble; the height is fixed at
        /// 28 px.
        /// </summary>
        static void Place(Control box, int x, int y, int width)
        {
            Control owner = box.Parent is PowerBubble ? box.Parent : box;
            owner.SetBounds(x, y, width, 28);
        }

        /// <summary>
        /// Refreshes every control from state, joinId and the typed text, then relays out. Panel
        /// choice: seated shows play, an invitation while not seated shows join, anything else
        /// shows the lobby.
        /// </summary>
        void Bind()
        {
            PokerTable table = state == null ? null : state.table;
            bool seated = table != null;
            bool choosing = !seated && joinId.Length > 0;
            lobby.Visible = !seated && !choosing;
            joinPanel.Visible = choosing;
            play.Visible = seated;
            int chips = seated && table.you != null ? table.you.chips : 0;
            money.Text = state == null ? "" : "菜园金币 " + state.wallet + (seated ? "    桌上 " + chips : "");
            if (!client.Configured) {
                statusLabel.Text = "请先登录帕瓦信使。";
            } else if (!seated) {
                statusLabel.Text = choosing ? "从菜园金币买入后入座。" : "选一个盲注场，或从聊天里的牌桌卡入座。";
            } else {
                string text = (string.IsNullOrEmpty(table.streetLabel) ? "" : table.streetLabel + " · ") + (table.status ?? "");
                if (table.last != null && !string.IsNullOrEmpty(table.last.text)) {
                    text += "\r\n" + (table.handActive ? "上一手：" : "") + table.last.text;
                }
                statusLabel.Text = text;
            }
            // An invitation to another table while seated replaces the status text with a hint to
            // leave first.
            if (seated && joinId.Length > 0 && table.id != joinId) {
                statusLabel.Text = "收到另一桌邀请。先点击离桌退码，再确认买入新桌；当前手牌未结束时需等待结算。";
            }
            int small;
            // For a valid small blind of 5 the hint reads big blind 10 and buy-in 200 to 1000. The
            // buy-in is reset to 40 small blinds only when the blind changed and the box is not
            // being edited.
            if (!Whole(sbBox.Text, out small) || small > 100) {
                range.Text = "小盲填 1 到 100，大盲自动是两倍。";
            } else {
                range.Text = "大盲 " + (small * 2) + "，买入 " + (small * 40) + " 到 " + (small * 200);
                if (small != lastSb) {
                    lastSb = small;
                    if (!buyBox.Focused) {
                        buyBox.Text = (small * 40).ToString();
                    }
                }
            }
            PokerLegal legal = seated ? table.legal : null;
            // Legal actions come from the service's legal flags, and all of them stay disabled
            // while a request is in flight.
            fold.Enabled = !acting && legal != null && legal.fold;
            check.Enabled = !acting && legal != null && legal.check;
            call.Enabled = !acting && legal != null && legal.call;
            call.Text = legal != null && legal.call ? "跟注 " + legal.callAmount : "跟注";
            bool raise = !acting && legal != null && legal.raise;
            // During a hand with no seat holding a bet in this round the raise button is labelled
            // as an opening bet instead of a raise.
            raiseGo.Text = seated && table.handActive && !table.seats.Exists(delegate(PokerSeat s) { return s.bet > 0; }) ? "下注到" : "加注到";
            raiseGo.Enabled = raiseBox.Enabled = raise;
            allIn.Enabled = !acting && legal != null && legal.allIn;
            // The raise box is filled with the minimum only when that minimum changes, so a value
            // the user typed survives repeated binds; for example minTo 20 stays untouched on
            // later polls until it becomes 40. Resetting to -1 when raising is not allowed makes
            // the next turn fill it again even at the same minimum.
            if (raise && !raiseBox.Focused && raiseShown != legal.minTo) {
                raiseShown = legal.minTo;
                raiseBox.Text = legal.minTo.ToString();
            }
            if (!raise) {
                raiseShown = -1;
            }
            // Ready, rebuy and invite controls appear only between hands. Ready needs chips and
            // not being ready already.
            bool room = seated && !table.handActive;
            ready.Enabled = !acting && room && table.you != null && !table.you.ready && table.you.chips > 0;
            ready.Visible = room;
            rebuyGo.Visible = room;
            rebuyBox.Parent.Visible = room;
            friends.Visible = invite.Visible = inviteLabel.Visible = room;
            ready.Text = seated && table.you != null && table.you.ready ? "已准备" : "准备";
            // Rebuy is offered below the table maximum, and the box suggests topping up to it, at
            // least 1; for example a maximum of 400 with 150 chips suggests 250.
            bool rebuy = room && table.you != null && table.you.chips < table.maxBuyIn;
            rebuyGo.Enabled = rebuyBox.Enabled = rebuy;
            if (rebuy && !rebuyBox.Focused) {
                rebuyBox.Text = Math.Max(1, table.maxBuyIn - table.you.chips).ToString();
            }
            raiseBox.BackColor = raise ? PowerTheme.Paper : Color.FromArgb(80, 66, 76);
            raiseBox.ForeColor = raise ? PowerTheme.Ink : Color.FromArgb(166, 157, 164);
            // Bubble around the raise box takes the box colour so the disabled shading covers the
            // whole field.
            raiseBox.Parent.BackColor = raiseBox.BackColor;
            rebuyLabel.Visible = room;
            // Only the first seat the service marks as kickable gets the kick button, with its
            // name on the button and its account id in Tag.
            PokerSeat target = null;
            if (seated && table.seats != null) {
                foreach (PokerSeat seat in table.seats) {
                    if (seat != null && seat.canKick) {
                        target = seat;
                        break;
                    }
                }
            }
            kick.Visible = target != null;
            kick.Text = target == null ? "请离未准备" : "请离 " + target.name;
            kick.Tag = target == null ? "" : target.accountId;
            FillFriends();
            invite.Enabled = room && friends.SelectedItem != null;
            create.Enabled = join.Enabled = client.Configured;
            Place(sbBox, 48, 36, 190);
            Place(buyBox, 48, 72, 190);
            Place(joinBuy, 48, 48, 190);
            Place(rebuyBox, 116, 0, 60);
            LayoutAll();
            UpdateTurn();
        }

        /// <summary>
        /// The contact list is read again on every bind, but the dropdown is rebuilt only when the
        /// joined key of conversation ids, avatar data and names changes, so polling does not reset
        /// the user's choice. Blocked friends and friends without a conversation are left out. The
        /// previous selection is kept by conversation id, or else the first friend is selected.
        /// </summary>
        void FillFriends()
        {
            MailState contacts = client.Snapshot();
            string key = "";
            List<FriendChoice> choices = new List<FriendChoice>();
            foreach (MailFriend friend in contacts.friends) {
                if (friend != null && !friend.blocked && !string.IsNullOrEmpty(friend.conversationId)) {
                    choices.Add(new FriendChoice { Id = friend.conversationId, Name = friend.Name, Account = friend.account });
                    key += friend.conversationId + friend.account.avatarHash + friend.account.avatarFrame + friend.Name + "|";
                }
            }
            if (key == friendKey) {
                return;
            }
            friendKey = key;
            string selected = friends.SelectedItem is FriendChoice ? ((FriendChoice)friends.SelectedItem).Id : "";
            friends.Items.Clear();
            foreach (FriendChoice choice in choices) {
                friends.Items.Add(choice);
            }
            for (int i = 0; i < friends.Items.Count; i++) {
                if (((FriendChoice)friends.Items[i]).Id == selected) {
                    friends.SelectedIndex = i;
                }
            }
            if (friends.SelectedIndex < 0 && friends.Items.Count > 0) {
                friends.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Drawing area height leaves out the 96 px action bar, with a minimum of 360. Without a
        /// table only a hint is drawn. Otherwise it draws blinds, board, pot, seats, own hole
        /// cards, cards revealed at showdown and chip flights.
        /// </summary>
        void PaintFelt(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            int w = felt.Width, h = Math.Max(360, felt.Height - 96);
            Bitmap oval = PokerArt.Shared("table/table-oval.png");
            if (oval != null) {
                g.DrawImage(oval, 18, h / 5, w - 36, h * 3 / 5);
            }
            PokerTable table = state == null ? null : state.table;
            if (table == null) {
                TextRenderer.DrawText(g, "牌桌会在入座后出现在这里。", Font, new Rectangle(0, h / 2 - 12, w, 24), Color.White, TextFormatFlags.HorizontalCenter);
                return;
            }
            TextRenderer.DrawText(g, "小盲 " + table.smallBlind + " / 大盲 " + table.bigBlind + " 金币",
                Font, new Rectangle(14, 12, 250, 28), Color.FromArgb(255, 224, 138), Color.FromArgb(61, 35, 47), TextFormatFlags.VerticalCenter);
            bool fresh = table.board != null && table.board.Count > 0;
            // Between hands the finished hand's board stays visible when there is no current
            // board. Cards sit 52 px apart around the centre; for example 3 cards span 156 px and
            // start at (w - 156) / 2. Only cards past boardBefore slide in.
            List<string> cards = fresh ? table.board : !table.handActive && table.last != null ? table.last.board : null;
            int count = cards == null ? 0 : cards.Count;
            int card = 48;
            int remaining = Math.Max(1, count) * 52;
            int left = (w - remaining) / 2;
            int top = h * 36 / 100;
            for (int i = 0; i < count; i++) {
                DrawDealt(g, new Rectangle(left + i * 52, top, card, card + 20), cards[i], false,
                    fresh && i >= boardBefore ? Slide(boardTick, i - boardBefore) : 1);
            }
            Bitmap potPlate = PokerArt.Shared("table/pot-plate.png");
            Rectangle potBounds = new Rectangle(w / 2 - 70, h * 51 / 100, 140, 50);
            if (potPlate != null) {
                g.DrawImage(potPlate, potBounds);
            }
            TextRenderer.DrawText(g, "底池 " + table.pot, Font, potBounds,
                Color.FromArgb(255, 224, 138), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (table.seats != null) {
                foreach (PokerSeat seat in table.seats) {
                    DrawSeat(g, seat, w, h);
                }
            }
            // Own hole cards are centred 220 px above the bottom at a 54 px pitch, each dealt 80
            // ms after the previous one.
            List<string> hole = table.you == null ? null : table.you.hole;
            if (hole != null) {
                for (int i = 0; i < hole.Count; i++) {
                    DrawDealt(g, new Rectangle(w / 2 - hole.Count * 54 / 2 + i * 54, h - 220, 50, 70),
                        hole[i], false, Slide(holeTick, i));
                }
            }
            // Revealed hands are drawn above their seat, or below it for the top seat (relative 3)
            // so they stay on the table.
            if (!table.handActive && table.last != null && table.last.revealed != null) {
                foreach (PokerShow show in table.last.revealed) {
                    if (ShowsCards(table, show)) {
                        Point point = SeatPoint(RelativeSeat(show.seat, table.you == null ? 0 : table.you.seat), w, h);
                        int y = RelativeSeat(show.seat, table.you == null ? 0 : table.you.seat) == 3 ? point.Y + 64 : point.Y - 77;
                        for (int i = 0; i < show.hole.Count; i++) {
                            DrawCard(g, new Rectangle(point.X - 32 + i * 34, y, 32, 44), show.hole[i], false);
                        }
                    }
                }
            }
            // Walks backwards so RemoveAt does not skip an entry. Each flight eases out over 950
            // ms (1 - (1 - p)^3) from its seat to the pot at (w / 2, 0.55 h); at p = 0.5 it has
            // covered 87.5% of the way.
            for (int i = flights.Count - 1; i >= 0; i--) {
                ChipFlight flight = flights[i];
                float progress = (Environment.TickCount - flight.Start) / 950f;
                if (progress >= 1) {
                    flights.RemoveAt(i);
                    continue;
                }
                float eased = 1 - (float)Math.Pow(1 - progress, 3);
                Point from = SeatPoint(RelativeSeat(flight.Seat, table.you == null ? 0 : table.you.seat), w, h);
                int x = (int)(from.X + (w / 2 - from.X) * eased);
                int y = (int)(from.Y + (h * 0.55 - from.Y) * eased);
                Bitmap chip = PokerArt.Shared("chips/chip-gold.png");
                if (chip != null) {
                    g.DrawImage(chip, x - 14, y - 14, 28, 28);
                }
                TextRenderer.DrawText(g, "+" + flight.Amount, Font, new Rectangle(x + 12, y - 10, 70, 24), Color.FromArgb(255, 224, 138));
            }
        }

        /// <summary>
        /// Rotates seat numbers so the player's own seat is 0, at the bottom. The second modulo
        /// handles negatives: seat 1 with own seat 4 gives (-3 + 6) % 6 = 3, the top spot.
        /// </summary>
        internal static int RelativeSeat(int seat, int mine) { return ((seat - mine) % 6 + 6) % 6; }

        /// <summary>
        /// A null table clears flights and the log. On a new table, eventId jumps to the last
        /// listed event so the existing history does not start chip animations.
        /// </summary>
        void NoteEvents(PokerTable table)
        {
            if (table == null) {
                eventTable = "";
                eventId = 0;
                flights.Clear();
                history.Items.Clear();
                logKey = "";
                followLog = true;
                logLatest.Visible = false;
                return;
            }
            List<PokerEvent> events = table.events ?? new List<PokerEvent>();
            if (eventTable != table.id) {
                followLog = true;
                logLatest.Visible = false;
                eventTable = table.id;
                eventId = events.Count == 0 ? 0 : events[events.Count - 1].id;
                flights.Clear();
            }
            foreach (PokerEvent item in events) {
                if (item.id > eventId) {
                    // Chip flights are made only for new blind, call, raise and all-in events with
                    // a positive amount that belong to the current hand, or between hands to the
                    // last one, and that happened less than 8000 ms before the server's time in
                    // this snapshot.
                    if (item.amount > 0 && (item.type == "blind" || item.type == "call" || item.type == "raise" || item.type == "allin") &&
                        item.handId == (string.IsNullOrEmpty(table.handId) ? (table.last == null ? "" : table.last.handId) : table.handId) &&
                        state.serverNow - item.at < 8000) {
                        flights.Add(new ChipFlight { Seat = item.seat, Amount = item.amount, Start = Environment.TickCount });
                    }
                    eventId = item.id;
                }
            }
            // Log is rebuilt only when the table or the newest event id changes. When the user has
            // scrolled up, the entry that was at the top is found again by id and put back at the
            // top, or the first entry if it is gone.
            string newKey = table.id + ":" + eventId;
            if (newKey == logKey) {
                return;
            }
            logKey = newKey;
            long topId = -1;
            int topIndex = history.TopIndex;
            if (topIndex >= 0 && topIndex < history.Items.Count) {
                topId = ((PokerLogEntry)history.Items[topIndex]).Id;
            }
            history.BeginUpdate();
            history.Items.Clear();
            foreach (PokerEvent item in events) {
                // Event times are milliseconds since the Unix epoch, shown as local time in
                // HH:mm:ss.
                DateTime at = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(item.at).ToLocalTime();
                history.Items.Add(new PokerLogEntry { Id = item.id, Text = at.ToString("HH:mm:ss") + "  " + item.text });
            }
            history.EndUpdate();
            if (followLog) {
                history.Latest();
            } else if (history.Items.Count > 0) {
                int restore = 0;
                for (int i = 0; i < history.Items.Count; i++) {
                    if (((PokerLogEntry)history.Items[i]).Id == topId) {
                        restore = i;
                        break;
                    }
                }
                history.TopIndex = restore;
            }
            logLatest.Visible = !followLog;
        }

        /// <summary>
        /// Runs on each timer tick and after the checkbox changes. It first sets the status note,
        /// checked in order: paused, off, no chips, already ready, waiting out the result display,
        /// hand running, then a generic wait. Delay returns milliseconds still to wait, shown
        /// rounded up; 3200 shows 4 seconds.
        /// </summary>
        void TryAutoReady()
        {
            PokerTable table = state == null ? null : state.table;
            int age = Environment.TickCount - received;
            long until = PokerReadyPolicy.Delay(state, age, Environment.TickCount - resultReceived);
            autoNote.Text = autoPaused ? "自动准备已暂停，请重新勾选"
                : !autoReady.Checked ? "本桌生效 · 结果展示 5 秒"
                : table != null && table.you != null && table.you.chips <= 0 ? "筹码不足，请先补码"
                : table != null && table.you != null && table.you.ready ? "已准备 · 等待其他玩家"
                : until > 0 ? "展示结果 · " + ((until + 999) / 1000) + " 秒后准备"
                : table != null && table.handActive ? "本手结束后自动准备"
                : "等待同步 / 自动准备";
            // Sends nothing while off, busy, leaving, after leaving, during the delay, without a
            // configured client, or while an invitation is pending.
            if (!autoReady.Checked || acting || leaving || left || until != 0 || !client.Configured || joinId.Length > 0) {
                return;
            }
            // Key is the table id plus the last hand id, or "first" before any hand finished, so
            // one automatic ready is sent per result. A failed send pauses auto-ready through
            // Send.
            string current = table.id + ":" + (table.last == null || string.IsNullOrEmpty(table.last.handId) ? "first" : table.last.handId);
            if (current != autoReadyKey) {
                autoReadyKey = current;
                Send("/ready", Body(), "", true);
            }
        }

        /// <summary>
        /// The banner names the seat whose turn it is, with a rounded-up countdown when the service
        /// gives a deadline, and turns gold on the player's own turn; with no actor it shows the
        /// between-hands text.
        /// </summary>
        void UpdateTurn()
        {
            if (turnNotice == null) {
                return;
            }
            PokerTable table = state == null ? null : state.table;
            PokerSeat actor = table == null || table.seats == null ? null : table.seats.Find(delegate(PokerSeat seat) { return seat.isActor; });
            bool mine = actor != null && table.you != null && actor.seat == table.you.seat;
            turnNotice.Text = actor == null ? "准备阶段 · 可邀请好友"
                : (mine ? "轮到你出牌" : actor.name + " 出牌中") + (SecondsFor(actor) >= 0 ? " · " + SecondsFor(actor) + " 秒" : "");
            turnNotice.BackColor = mine ? Color.FromArgb(255, 224, 138) : PowerTheme.Paper;
        }

        /// <summary>
        /// Compares comma-joined card lists with the last ones seen. A change restarts that deal's
        /// animation, and boardBefore keeps how many board cards were already shown. For example
        /// "Ah,Kd,7c" followed by "Ah,Kd,7c,2s" gives boardBefore 3, so only the fourth card
        /// slides.
        /// </summary>
        void NoteDeal(PokerTable table)
        {
            if (table == null) {
                holeSig = "";
                boardSig = "";
                return;
            }
            string hole = table.you == null || table.you.hole == null ? "" : string.Join(",", table.you.hole.ToArray());
            string board = table.board == null ? "" : string.Join(",", table.board.ToArray());
            if (hole != holeSig) {
                holeSig = hole;
                holeTick = Environment.TickCount;
            }
            if (board != boardSig) {
                boardBefore = boardSig.Length == 0 ? 0 : boardSig.Split(new char[] { ',' }).Length;
                boardSig = board;
                boardTick = Environment.TickCount;
            }
        }

        /// <summary>
        /// Returns animation progress from 0 to 1 for card index after start: each index waits 80
        /// ms, moves over 420 ms and eases with smoothstep t²(3 - 2t). For index 2 at 300 ms, age
        /// is 140, t is 1/3 and the result is about 0.26.
        /// </summary>
        float Slide(int start, int index)
        {
            int age = Environment.TickCount - start - index * 80;
            if (age >= 420) {
                return 1;
            }
            if (age <= 0) {
                return 0;
            }
            float t = age / 420f;
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Moves the card in a straight line from the deck spot (felt centre, 36% down the drawing
        /// area) to its place by progress. Nearly zero progress draws nothing, so cards not yet
        /// dealt stay hidden.
        /// </summary>
        void DrawDealt(Graphics g, Rectangle target, string code, bool back, float progress)
        {
            if (progress <= 0.02f) {
                return;
            }
            int startLeft = felt.Width / 2 - target.Width / 2;
            int startTop = (felt.Height - 96) * 36 / 100;
            Rectangle actual = new Rectangle((int)(startLeft + (target.X - startLeft) * progress),
                (int)(startTop + (target.Y - startTop) * progress), target.Width, target.Height);
            DrawCard(g, actual, code, back);
        }

        /// <summary>
        /// Estimates server time as the snapshot's serverNow plus local ticks since it arrived, and
        /// rounds the time left up to whole seconds: 4100 ms left shows 5, and a passed deadline
        /// shows 0. Returns -1 when the seat is not acting or no deadline is set.
        /// </summary>
        int SecondsFor(PokerSeat seat)
        {
            PokerTable table = state == null ? null : state.table;
            if (table == null || seat == null || !seat.isActor || table.deadline <= 0) {
                return -1;
            }
            long now = state.serverNow + (Environment.TickCount - received);
            long left = table.deadline - now;
            if (left < 0) {
                left = 0;
            }
            return (int)((left + 999) / 1000);
        }

        /// <summary>
        /// During a hand the checks run in order: folded, all-in, acting, sitting out, then last
        /// action. Between hands a seat without chips needs a rebuy before it can be ready.
        /// </summary>
        internal static string StatusOf(PokerSeat seat, bool handActive)
        {
            if (handActive) {
                if (seat.folded) {
                    return "已弃牌";
                }
                if (seat.allIn) {
                    return "已全下 · 等待摊牌";
                }
                if (seat.isActor) {
                    return "出牌中";
                }
                if (!seat.inHand) {
                    return "等待下一手";
                }
                if (!string.IsNullOrEmpty(seat.lastAction)) {
                    return seat.lastAction + " · 等待";
                }
                return "等待行动";
            }
            if (seat.chips <= 0) {
                return "筹码不足 · 请补码";
            }
            if (!seat.ready) {
                return "未准备";
            }
            return "已准备";
        }

        /// <summary>
        /// Each occupied seat is a 132 by 96 box around its SeatPoint; an empty seat only gets an
        /// icon. A winner's gold frame and payout override the countdown and status, and the bottom
        /// line shows net change for a winner or else the service's ping.
        /// </summary>
        void DrawSeat(Graphics g, PokerSeat seat, int w, int h)
        {
            if (seat == null) {
                return;
            }
            PokerTable table = state.table;
            int relative = RelativeSeat(seat.seat, table.you == null ? 0 : table.you.seat);
            Point point = SeatPoint(relative, w, h);
            Rectangle box = new Rectangle(point.X - 66, point.Y - 30, 132, 96);
            bool mine = table.you != null && seat.seat == table.you.seat;
            PokerWinner winner = WinnerOf(table, seat);
            if (seat.empty) {
                Bitmap empty = PokerArt.Shared("table/seat-empty.png");
                if (empty != null) {
                    g.DrawImage(empty, point.X - 24, point.Y - 24, 48, 48);
                }
                return;
            }
            using (SolidBrush brush = new SolidBrush(winner != null ? Color.FromArgb(90, 66, 41) : (seat.folded ? Color.FromArgb(90, 61, 64) : Color.FromArgb(61, 35, 47)))) {
                g.FillRectangle(brush, box);
            }
            using (Pen pen = new Pen(seat.isActor || winner != null ? Color.FromArgb(255, 224, 138) : Color.FromArgb(163, 97, 111), seat.isActor || winner != null ? 3 : 1)) {
                g.DrawRectangle(pen, box);
            }
            avatars.Draw(g, new Rectangle(box.X + 4, box.Y + 3, 30, 30), seat.account ?? new MailAccount { id = seat.accountId, displayName = seat.name }, felt);
            int secondsLeft = SecondsFor(seat);
            TextRenderer.DrawText(g, seat.name + (mine ? "（你）" : ""), Font, new Rectangle(box.X + 38, box.Y + 4, box.Width - 41, 26),
                mine ? Color.FromArgb(255, 224, 138) : Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, "筹码 " + seat.chips + " · 本轮 " + seat.bet, Font, new Rectangle(box.X, box.Y + 35, box.Width, 18),
                Color.White, TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, winner != null ? "WIN · 分得 " + winner.amount : secondsLeft >= 0 ? "出牌中 · " + secondsLeft + " 秒" : StatusOf(seat, table.handActive),
                Font, new Rectangle(box.X + 2, box.Y + 54, box.Width - 4, 24), seat.isActor || winner != null ? Color.FromArgb(255, 224, 138) : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            if (winner != null || seat.pingMs >= 0) {
                TextRenderer.DrawText(g, winner != null ? "净变化 " + (winner.net > 0 ? "+" : "") + winner.net : seat.pingMs + "ms",
                    Font, new Rectangle(box.X + 4, box.Y + 78, box.Width - 8, 16), Color.FromArgb(245, 221, 222), TextFormatFlags.HorizontalCenter);
            }
            // Other players still in the hand get two face-down cards, above their box or below it
            // for the top seat.
            if (seat.inHand && !mine && !seat.folded) {
                int holeTop = relative == 3 ? box.Bottom + 7 : box.Y - 42;
                for (int i = 0; i < 2; i++) {
                    DrawDealt(g, new Rectangle(point.X - 24 + i * 25, holeTop, 23, 32), "", true, Slide(holeTick, i));
                }
            }
            if (seat.isButton) {
                Rectangle button = new Rectangle(box.Right - 10, box.Y - 8, 24, 24);
                Bitmap dealer = PokerArt.Shared("table/dealer-button.png");
                if (dealer != null) {
                    g.DrawImage(dealer, button);
                }
                TextRenderer.DrawText(g, "庄", Font, button, PowerTheme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            if (seat.isSmallBlind || seat.isBigBlind) {
                TextRenderer.DrawText(g, seat.isSmallBlind ? "小盲" : "大盲", Font, new Rectangle(box.X - 5, box.Y - 12, 32, 20),
                    Color.FromArgb(255, 224, 138), Color.FromArgb(61, 35, 47));
            }
        }

        /// <summary>
        /// Revealed cards are drawn only after the hand and only if that seat is still held by the
        /// same account, so a hand is never shown at a seat someone else took since.
        /// </summary>
        internal static bool ShowsCards(PokerTable table, PokerShow show)
        {
            return table != null && !table.handActive && show != null && show.hole != null &&
                !string.IsNullOrEmpty(show.accountId) &&
                table.seats.Exists(delegate(PokerSeat seat) {
                    return !seat.empty && seat.seat == show.seat && seat.accountId == show.accountId;
                });
        }

        /// <summary>
        /// Winner entry of the last hand matching both seat number and account, found only between
        /// hands; null otherwise.
        /// </summary>
        internal static PokerWinner WinnerOf(PokerTable table, PokerSeat seat)
        {
            if (table != null && !table.handActive && seat != null && !seat.empty && table.last != null && table.last.winners != null) {
                return table.last.winners.Find(delegate(PokerWinner winner) {
                    return winner.seat == seat.seat && winner.accountId == seat.accountId && winner.amount >= 0;
                });
            }
            return null;
        }

        /// <summary>
        /// Screen spots for relative seats, going from the bottom centre (own seat) up the right
        /// side, across the top and down the left. Values above 4 all map to the lower left, 78 px
        /// in from the edges.
        /// </summary>
        internal static Point SeatPoint(int seat, int w, int h)
        {
            switch (seat) {
                case 0: return new Point(w / 2, h - 78);
                case 1: return new Point(w - 78, h - 170);
                case 2: return new Point(w - 78, 160);
                case 3: return new Point(w / 2, 58);
                case 4: return new Point(78, 160);
                default: return new Point(78, h - 170);
            }
        }

        /// <summary>
        /// Splits amount greedily into 500, 100, 25, 5 and 1 chips, drawing at most four 12 px
        /// apart before the number; for example 137 draws 100, 25, 5 and 5 and then the text "137".
        /// </summary>
        static void DrawChips(Graphics g, int amount, int x, int y)
        {
            int[] denominations = { 500, 100, 25, 5, 1 };
            string[] files = { "chips/chip-gold.png", "chips/chip-black.png", "chips/chip-green.png", "chips/chip-red.png", "chips/chip-white.png" };
            int remaining = amount;
            int count = 0;
            for (int i = 0; i < denominations.Length && count < 4; i++) {
                while (remaining >= denominations[i] && count < 4) {
                    Bitmap chip = PokerArt.Shared(files[i]);
                    if (chip != null) {
                        g.DrawImage(chip, x + count * 12, y, 16, 16);
                    }
                    remaining -= denominations[i];
                    count++;
                }
            }
            TextRenderer.DrawText(g, amount.ToString(), SystemFonts.MessageBoxFont, new Rectangle(x + count * 12, y, 64, 16), Color.White, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws the card back, a face when the code has at least two characters, or an empty slot,
        /// with a white outlined box when art is missing. The first character is the rank, with T
        /// drawn as 10. The second picks the suit: h and d are drawn in the accent colour, and any
        /// other letter than h, d or c gets the spade image.
        /// </summary>
        static void DrawCard(Graphics g, Rectangle bounds, string code, bool back)
        {
            bool face = !back && !string.IsNullOrEmpty(code) && code.Length >= 2;
            Bitmap art = PokerArt.Shared(back ? "cards/card-back.png" : face ? "cards/card-face.png" : "table/card-slot.png");
            if (art != null) {
                g.DrawImage(art, bounds);
            } else {
                using (SolidBrush brush = new SolidBrush(Color.White)) {
                    g.FillRectangle(brush, bounds);
                }
                using (Pen pen = new Pen(PowerTheme.Line)) {
                    g.DrawRectangle(pen, bounds);
                }
            }
            if (!face) {
                return;
            }
            string rank = code.Substring(0, 1) == "T" ? "10" : code.Substring(0, 1);
            Color color = code[1] == 'h' || code[1] == 'd' ? PowerTheme.Accent : PowerTheme.Ink;
            TextRenderer.DrawText(g, rank, SystemFonts.MessageBoxFont, new Rectangle(bounds.X + 2, bounds.Y + 1, bounds.Width - 4, 16), color, TextFormatFlags.Default);
            string suit = code[1] == 'h' ? "cards/suit-heart.png" : code[1] == 'd' ? "cards/suit-diamond.png" : code[1] == 'c' ? "cards/suit-club.png" : "cards/suit-spade.png";
            Bitmap suitArt = PokerArt.Shared(suit);
            if (suitArt != null) {
                g.DrawImage(suitArt, bounds.X + bounds.Width / 2 - 8, bounds.Y + bounds.Height / 2 - 6, 16, 16);
            }
        }
    }
}
