/*
 * Shows a pet dispatch screen: a 2-second poll fetches the battle state, cards are rebuilt from
 * its dispatch part, and a separate 500 ms clock updates the countdowns in place. Running jobs
 * always appear; the tab then picks either the unstarted tasks or the claim history. Starting a
 * task goes through a modal formation dialog that calls back into Start, and Claim posts the job
 * id and shows the rewards in a modal dialog. The busy, polling and revision fields keep these
 * calls from overlapping and stop a slow poll from overwriting a newer result. The window closes
 * once the session's client or generation no longer matches the ones captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    sealed class BattleDispatchWindow : PowerWindow
    {
        readonly MessengerSession session;
        readonly MessengerClient client;
        /// <summary>
        /// Captured with client so that Current turns false after the session switches account or
        /// restarts, even if the same client object is kept.
        /// </summary>
        readonly int generation;
        readonly BattleFlow body = new BattleFlow();
        readonly Label status = new Label();
        readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
        /// <summary>
        /// Per-card refresh actions. Render rebuilds this list, the clock runs it, and Claim and
        /// UpdateActions run it when busy changes.
        /// </summary>
        readonly List<Action> ticks = new List<Action>();
        BattleState state;
        string tab = "today";
        /// <summary>
        /// Canonical JSON of the last rendered dispatch state. Render runs only when it changes, so
        /// repeated identical polls leave the controls alone.
        /// </summary>
        string key = "";
        bool busy;
        /// <summary>
        /// Set only while RefreshState waits, so a tick that fires during a slow request does not
        /// start a second one.
        /// </summary>
        bool polling;
        /// <summary>
        /// Bumped by each start or claim so that a poll already in flight sees a different value
        /// and discards its older result.
        /// </summary>
        int revision;
        /// <summary>
        /// Server clock minus local clock in milliseconds. It is added in Now so countdowns follow
        /// server time.
        /// </summary>
        long offset;
        /// <summary>
        /// Non-null only while the formation dialog is open, so Accept can push fresh states into
        /// it.
        /// </summary>
        DispatchFormation formation;

        internal BattleDispatchWindow(MessengerSession session)
        {
            this.session = session;
            client = session.Current;
            generation = session.Generation;
            Text = "帕瓦 · 宠物派遣";
            Font = new Font("Microsoft YaHei UI", 10F);
            // Height is 810 or the primary screen's working height minus 30, whichever is smaller.
            ClientSize = new Size(700, Math.Min(810, Screen.PrimaryScreen.WorkingArea.Height - 30));
            MinimumSize = new Size(620, 650);
            AllowResize = true;
            ShowInTaskbar = true;
            var today = DispatchArt.Button(this, "今日任务", 22, 54, 340, () => { tab = "today"; Render(); }, true);
            var teams = DispatchArt.Button(this, "派遣队伍", 374, 54, 340, () => { tab = "teams"; Render(); }, false);
            // Each tab button's own action sets tab and renders. These extra handlers only swap
            // the highlighted style between the two.
            today.Click += (_, __) => { today.Primary = true; teams.Primary = false; today.Invalidate(); teams.Invalidate(); };
            teams.Click += (_, __) => { today.Primary = false; teams.Primary = true; today.Invalidate(); teams.Invalidate(); };
            status.SetBounds(22, 100, ClientSize.Width - 140, 22);
            status.ForeColor = PowerTheme.Muted;
            Controls.Add(status);
            var refresh = DispatchArt.Button(this, "刷新", ClientSize.Width - 100, 96, 76, async () => { await RefreshState(); }, false);
            refresh.Height = 28;
            refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            body.FlowDirection = FlowDirection.TopDown;
            body.WrapContents = false;
            body.AutoScroll = true;
            Controls.Add(body);
            var footer = DispatchArt.Label(this, "派遣期间，宠物仍可参与对战", 22, ClientSize.Height - 28, ClientSize.Width - 44, 24, false);
            footer.TextAlign = ContentAlignment.MiddleCenter;
            footer.ForeColor = PowerTheme.Muted;
            // Splits the width between the tabs with fixed margins. For example, at width 700, w =
            // 322 and the second tab starts at x 356. The body takes everything between y 134 and
            // 34 px above the bottom.
            Action layout = () =>
            {
                int w = (ClientSize.Width - 56) / 2;
                today.Width = teams.Width = w;
                teams.Left = 34 + w;
                body.SetBounds(18, 134, ClientSize.Width - 36, ClientSize.Height - 168);
                footer.SetBounds(22, ClientSize.Height - 28, ClientSize.Width - 44, 22);
                // Resizing each card fires its Resize handlers, which reposition the progress,
                // buttons and labels inside it.
                foreach (Control ctl in body.Controls) ctl.Width = body.ClientSize.Width - 24;
            };
            Resize += (_, __) => layout();
            layout();
            // The first load waits for Shown because RefreshState does nothing while the window is
            // invisible.
            Shown += async (_, __) => await RefreshState();
            poll.Interval = 2000;
            poll.Tick += async (_, __) => await RefreshState();
            poll.Start();
            clock.Interval = 500;
            clock.Tick += (_, __) =>
            {
                // A stale session closes the window. Otherwise ticks run only when the window can
                // be seen, iterating a copy in case Render replaces the list.
                if (!Current) Close();
                else if (Visible && WindowState != FormWindowState.Minimized) foreach (Action tick in ticks.ToArray()) tick();
            };
            clock.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DispatchPaint.Title(e.Graphics, Text, ClientSize.Width);
        }

        bool Current { get { return !IsDisposed && !Disposing && ReferenceEquals(session.Current, client) && session.Generation == generation; } }
        long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + offset; } }

        async Task RefreshState()
        {
            // Skips the request while an action runs, a poll is pending, the session changed, or
            // the window is hidden or minimized.
            if (busy || polling || !Current || !Visible || WindowState == FormWindowState.Minimized) return;
            polling = true;
            int seen = revision;
            try
            {
                BattleState next = await client.BattlePets<BattleState>("", null);
                // A changed revision means Start or Claim ran during the request, so this older
                // state is dropped.
                if (!Current || seen != revision) return;
                Accept(next);
                status.Text = "每日 00:00 刷新";
            }
            catch (Exception error) { if (Current) status.Text = BattlePetArt.Error(error); }
            finally { polling = false; }
        }

        void Accept(BattleState next)
        {
            state = next;
            // For example, serverNow 1,000,500 against a local 1,000,000 gives offset 500, and Now
            // then reads 500 ms ahead of the local clock.
            offset = next.serverNow - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            JavaScriptSerializer serializer = MessengerStore.Json();
            // Serializes, deserializes and canonicalizes the dispatch part, then serializes it
            // again, giving a stable string to compare. Changes outside dispatch never cause a
            // re-render.
            string next_key = serializer.Serialize(BattlePetsWindow.Canonical(serializer.DeserializeObject(serializer.Serialize(next.dispatch))));
            if (next_key != key) { key = next_key; Render(); }
            // Every accepted state reaches the open formation dialog, whether or not the cards
            // were rebuilt.
            if (formation != null && !formation.IsDisposed) formation.UpdateState(next);
        }

        /// <summary>
        /// Cards are sized 24 px narrower than the body's client area and spaced 10 px apart.
        /// </summary>
        void Add(Control c) { c.Width = body.ClientSize.Width - 24; c.Margin = new Padding(0, 0, 0, 10); body.Controls.Add(c); }

        void Heading(string text, string detail = "")
        {
            Panel row = new Panel { Height = 30 };
            DispatchArt.Label(row, text, 0, 0, 280, 28, true);
            Label right = DispatchArt.Label(row, detail, 300, 4, 300, 24, false);
            right.TextAlign = ContentAlignment.TopRight; right.ForeColor = PowerTheme.Muted;
            row.Resize += (_, __) => right.SetBounds(row.Width - 280, 4, 280, 24);
            Add(row);
        }

        void Render()
        {
            if (state == null || state.dispatch == null) return;
            DispatchState d = state.dispatch;
            // AutoScrollPosition reads back negative, so the restore at the end passes -scroll.Y
            // to keep the view where it was.
            Point scroll = body.AutoScrollPosition;
            body.SuspendLayout(); ticks.Clear(); DispatchArt.Clear(body);
            Heading(d.jobs.Count > 0 ? "派遣中" : "今日派遣", "队伍 " + d.jobs.Count + " / " + d.maxTeams);
            foreach (DispatchJob job in d.jobs)
            {
                DispatchPanel card = new DispatchPanel { Height = 112 };
                DispatchImage icon = new DispatchImage(job.art, 84) { Location = new Point(12, 14) }; card.Controls.Add(icon);
                Label title = DispatchArt.Label(card, job.name, 110, 12, 300, 28, true);
                // Pet portraits are placed 52 px apart in a row under the job name.
                for (int i = 0; i < job.pets.Count; i++) card.Controls.Add(new DispatchImage("pets/" + job.pets[i].species, 46) { Location = new Point(112 + i * 52, 49), Frame = DispatchArt.Quality(job.pets[i].quality) });
                DispatchProgress progress = new DispatchProgress { Bounds = new Rectangle(450, 16, 154, 44) }; card.Controls.Add(progress);
                BattleButton collect = DispatchArt.Button(card, "领取奖励", 450, 66, 154, async () => {
                    await Claim(job.id);
                }, true);
                collect.Name = "dispatch-claim-" + job.id;
                card.Resize += (_, __) => progress.Left = collect.Left = card.Width - 170;
                card.Resize += (_, __) => title.Width = card.Width - 292;
                Action tick = () =>
                {
                    // Clamped at zero. For example, 3,725,000 ms left shows as 01:02:05.
                    long left = Math.Max(0L, job.readyAt - Now);
                    progress.Caption = left == 0L ? "已完成" : "剩余 " + TimeSpan.FromMilliseconds(left).ToString(@"hh\:mm\:ss");
                    // Max(1) avoids dividing by zero when readyAt equals startedAt. For example,
                    // started 0, ready 10,000 and Now 2,500 gives 0.25.
                    progress.Fraction = (Now - job.startedAt) / (double)Math.Max(1L, job.readyAt - job.startedAt);
                    // The claim button shows only after the timer reaches zero, and it is disabled
                    // while any action is busy.
                    progress.Invalidate(); collect.Visible = left == 0L; collect.Enabled = !busy;
                };
                ticks.Add(tick);
                Add(card);
                // Runs once at once so a new card shows correct values before the next clock tick.
                tick();
            }
            if (tab == "today")
            {
                Heading("可派遣任务");
                foreach (DispatchTask task in d.tasks.Where(t => !t.started))
                {
                    DispatchPanel card = new DispatchPanel { Height = 112 };
                    card.Controls.Add(new DispatchImage(task.art, 84) { Location = new Point(12, 14) });
                    Label title = DispatchArt.Label(card, task.name, 110, 22, 180, 28, true);
                    Label duration = DispatchArt.Label(card, "◷ " + DispatchArt.Duration(task.durationMs), 112, 60, 170, 24, false);
                    duration.ForeColor = PowerTheme.Muted;
                    DispatchRewards preview = new DispatchRewards { Compact = true, Bounds = new Rectangle(290, 18, 228, 82) }; preview.Set(task.baseRewards);
                    card.Controls.Add(preview);
                    BattleButton start = DispatchArt.Button(card, "派遣", 490, 38, 96, () => Prepare(task), true);
                    start.Name = "dispatch-task-" + task.id;
                    // Starting is allowed only while fewer jobs run than maxTeams.
                    start.Enabled = d.jobs.Count < d.maxTeams && !busy;
                    card.Resize += (_, __) => { start.Left = card.Width - 110; preview.Left = card.Width - 346; title.Width = preview.Left - title.Left - 8; duration.Width = title.Width; };
                    Add(card);
                }
                // All is also true for an empty task list, so the message shows when there are no
                // tasks at all.
                if (d.tasks.All(t => t.started)) Add(new Label { Text = "今日任务已全部派遣，明天再来。", Height = 36 });
            }
            else
            {
                Heading("最近领取");
                foreach (DispatchReceipt receipt in d.history)
                {
                    DispatchPanel card = new DispatchPanel { Height = 128 };
                    DispatchArt.Label(card, receipt.name, 14, 12, 420, 25, true);
                    // The claim time is converted from Unix milliseconds to local time.
                    DispatchArt.Label(card, DateTimeOffset.FromUnixTimeMilliseconds(receipt.at).ToLocalTime().ToString("MM-dd HH:mm"), 450, 16, 170, 24, false);
                    DispatchRewards rewards = new DispatchRewards { Bounds = new Rectangle(14, 46, 640, 84) };
                    rewards.Set(receipt.rewards); card.Controls.Add(rewards);
                    card.Resize += (_, __) => rewards.Width = card.Width - 28;
                    Add(card);
                }
                if (d.history.Count == 0) Add(new Label { Text = "还没有领取记录", Height = 36 });
            }
            body.ResumeLayout(); body.AutoScrollPosition = new Point(0, -scroll.Y);
        }

        void Prepare(DispatchTask task)
        {
            if (busy) return;
            // The callback returns null on success or a message for the dialog to show. The using
            // block disposes the dialog after ShowDialog returns.
            using (DispatchFormation dialog = new DispatchFormation(state, task, (selected, ids) => Start(selected, ids))) { formation = dialog; dialog.ShowDialog(this); formation = null; }
        }

        async Task<string> Start(DispatchTask task, List<string> ids)
        {
            // The returned text goes back to the formation dialog instead of the status label.
            if (busy || !Current) return "正在提交，请稍候…";
            // Incrementing revision invalidates any poll already waiting on the server.
            busy = true; revision++;
            try
            {
                var body = BattlePetArt.Body();
                // expectedDay comes from the state the user saw, so the request carries the day
                // the task list belonged to.
                body["taskId"] = task.id; body["expectedDay"] = state.dispatch.day; body["petIds"] = ids;
                BattleState next = await client.BattlePets<BattleState>("/dispatch-start", body);
                if (!Current) return "账号已切换";
                Accept(next);
                status.Text = "队伍已出发";
                return null;
            }
            catch (Exception error) { return BattlePetArt.Error(error); }
            finally { busy = false; UpdateActions(); }
        }

        async Task Claim(string id)
        {
            if (busy || !Current) return;
            // Runs the ticks at once so the claim buttons turn disabled before the request starts.
            busy = true; revision++; foreach (Action tick in ticks.ToArray()) tick();
            try
            {
                var body = BattlePetArt.Body(); body["jobId"] = id;
                BattleState next = await client.BattlePets<BattleState>("/dispatch-claim", body);
                if (!Current) return;
                Accept(next);
                // Round-trips outcome["dispatchRewards"] through JSON to turn the loosely typed
                // value into a typed reward list.
                List<DispatchReward> rewards = MessengerStore.Json().Deserialize<List<DispatchReward>>(MessengerStore.Json().Serialize(next.outcome["dispatchRewards"]));
                using (PowerWindow dialog = new PowerWindow { Text = "恭喜获得", ClientSize = new Size(510, 235), StartPosition = FormStartPosition.CenterParent })
                {
                    DispatchRewards rewardView = new DispatchRewards { Bounds = new Rectangle(18, 66, 474, 92) }; rewardView.Set(rewards); dialog.Controls.Add(rewardView);
                    DispatchArt.Button(dialog, "收下奖励", 130, 178, 250, () => dialog.Close(), true);
                    dialog.ShowDialog(this);
                }
            }
            catch (Exception error) { if (Current) status.Text = BattlePetArt.Error(error); }
            finally { busy = false; UpdateActions(); }
        }

        void UpdateActions()
        {
            if (IsDisposed || state == null) return;
            // Re-enables task buttons by their name prefix against the current slot count, then
            // ticks refresh the claim buttons.
            foreach (Control page in body.Controls)
                foreach (BattleButton button in page.Controls.OfType<BattleButton>())
                    if (button.Name.StartsWith("dispatch-task-")) button.Enabled = !busy && state.dispatch.jobs.Count < state.dispatch.maxTeams;
            foreach (Action tick in ticks.ToArray()) tick();
        }

        protected override void Dispose(bool disposing)
        {
            // The timers are stopped with the window so their ticks cannot fire on a disposed
            // form.
            if (disposing) { poll.Dispose(); clock.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
