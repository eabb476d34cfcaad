using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// The desktop pet: a layered, non-activating tool window that hosts the brain, the sprites and
    /// renderers, the dialogue and its bubble, the tray icon and the menu. One frame per tick: the
    /// brain advances once, then the frame is drawn through Native.Draw.
    /// </summary>
    internal sealed class PetWindow : Form
    {
        private readonly Settings settings;
        private readonly PetBrain brain = new PetBrain(Environment.TickCount);
        private readonly DialogueController dialogue = new DialogueController(Environment.TickCount);
        private readonly DragFacingTracker tracker = new DragFacingTracker();
        private readonly BossMode boss = new BossMode();
        private readonly Sprites sprites;
        private readonly SleepRenderer sleep;
        private readonly HammerRenderer hammer;
        private readonly HammerV2Renderer hammerV2;
        private readonly HammerSpinRenderer spin;
        private readonly SpeechBubbleForm speech = new SpeechBubbleForm();
        private readonly Icon trayIcon;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        /// <summary>
        /// 30 ms gives about 33 frames a second.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 30 };
        private readonly MessengerSession session = new MessengerSession(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerDesktop", "messenger"));
        private readonly GardenUI garden;
        private readonly MessengerUI messenger;
        private readonly BattlePetsUI battlePets;
        private PokerWindow poker;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// A live desktop diagnostic (--diagnose KIND REPORT) hooks in around each frame; its
        /// AfterRender returns true once the report is written.
        /// </summary>
        private readonly Action<double> diagnoseBefore;
        /// <summary>
        /// The arguments are: time, the drawn frame, and the window's left and top.
        /// </summary>
        private readonly Func<double, Bitmap, int, int, bool> diagnoseAfter;
        private double last;
        private int revision;
        private bool pressed, dragged;
        private Point pressPoint;
        private PointF grab;
        private Bitmap frame, clipped;

        internal PetWindow(Settings saved, string[] args)
        {
            settings = saved;
            Text = "帕瓦";
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None;
            string assets = Program.Assets;
            sprites = new Sprites(assets);
            sleep = new SleepRenderer(sprites);
            hammer = new HammerRenderer(assets, sprites);
            hammerV2 = new HammerV2Renderer(assets, sprites);
            spin = new HammerSpinRenderer(assets, sprites);
            speech.Owner = this;
            garden = new GardenUI(this, () => session, (text, mood) => { dialogue.SayGarden(text, Now); brain.Trigger(mood); });
            messenger = new MessengerUI(this, session);
            battlePets = new BattlePetsUI(this, () => session);
            messenger.GiftRequested += garden.OpenGift;
            messenger.PokerJoinRequested += (table, small, big) => Poker().ShowInvite(table, small, big);
            messenger.BattleViewRequested += id => battlePets.Open(true, id);
            // After a choice, the reply is shown and the bubble placed at once instead of on the
            // next tick.
            speech.ChoiceSelected += choice => { dialogue.Respond(choice, Now); ShowLine(); speech.Follow(PetBounds, brain.Bounds, brain.Scale); };
            brain.SetMonitors(WorkAreas());
            Apply();
            Rectangle start = Screen.PrimaryScreen.WorkingArea;
            // FromPoint returns the nearest screen when no screen holds the saved point, so a
            // position left on a removed monitor still maps to a real work area.
            if (settings.HasPosition) start = Screen.FromPoint(new Point(settings.X, settings.Y)).WorkingArea;
            brain.Recenter(start);
            // The saved position overrides the centred one and is then clamped into the chosen
            // work area.
            if (settings.HasPosition) { brain.X = settings.X; brain.Y = settings.Y; brain.ClampToBounds(); }
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplayChanged;
            menu = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 9F), BackColor = PowerTheme.Paper, ForeColor = PowerTheme.Ink };
            BuildMenu();
            trayIcon = new Icon(System.IO.Path.Combine(assets, "power.ico"));
            tray = new NotifyIcon { Icon = trayIcon, Text = "帕瓦", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (sender, e) => { brain.Trigger("emerge"); Act("wave"); };
            // The diagnostic hooks are set only for exactly three arguments; otherwise both stay
            // null and Frame skips them.
            if (args.Length == 3 && args[0] == "--diagnose") Diagnose(args[1], args[2], out diagnoseBefore, out diagnoseAfter);
            timer.Tick += (sender, e) => Frame();
            // The session and garden start only once the window is shown. Last is reset so the
            // first step is small, and one frame is drawn before the timer starts so the window
            // has content at once.
            Shown += (sender, e) => { session.Start(); garden.Start(args); last = Now; Frame(); messenger.Refresh(); timer.Start(); };
        }

        private double Now { get { return clock.Elapsed.TotalSeconds; } }
        private Rectangle PetBounds { get { return new Rectangle((int)Math.Round(brain.X), (int)Math.Round(brain.Y), brain.Width, brain.Height); } }
        private static Rectangle[] WorkAreas() { return Screen.AllScreens.Select(s => s.WorkingArea).ToArray(); }

        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// WS_EX_NOACTIVATE, WS_EX_LAYERED and WS_EX_TOOLWINDOW: never takes focus, never in Alt+Tab.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080; return p; } }
        /// <summary>
        /// WM_MOUSEACTIVATE is answered with MA_NOACTIVATE, so a click leaves the foreground alone.
        /// </summary>
        protected override void WndProc(ref Message m) { if (m.Msg == 0x0021) { m.Result = new IntPtr(3); return; } base.WndProc(ref m); }

        /// <summary>
        /// Brings the saved settings into the brain, the dialogue and boss mode.
        /// </summary>
        private void Apply()
        {
            // The saved strings must match the enum names exactly; Enum.Parse throws on any other
            // text.
            brain.Activity = (ActivityLevel)Enum.Parse(typeof(ActivityLevel), settings.Activity);
            brain.DragMode = (DragReaction)Enum.Parse(typeof(DragReaction), settings.DragMode);
            brain.ChaseEnabled = settings.ChaseEnabled;
            brain.RoamingEnabled = settings.RoamingEnabled;
            brain.HidingEnabled = settings.HidingEnabled;
            brain.BloodHammerEnabled = settings.BloodHammerEnabled;
            dialogue.Enabled = settings.DialogueEnabled;
            // Size is derived from the 192 × 208 base sprite. At scale 1.25 that is 240 × 260.
            // Cached scaled frames are dropped and the pet is re-clamped because the larger size
            // may no longer fit.
            if (brain.Scale != settings.Scale) { brain.Scale = settings.Scale; brain.Width = (int)Math.Round(192 * settings.Scale); brain.Height = (int)Math.Round(208 * settings.Scale); sprites.ClearScaleCache(); brain.ClampToBounds(); }
            if (settings.BossMode && !boss.Enabled) boss.Enable(Now, brain.X, brain.Y, brain.Scale, WorkAreas());
            else if (!settings.BossMode && boss.Enabled) boss.Disable();
        }

        /// <summary>
        /// The order is: edit, push the values into the live objects, persist them, then rebuild
        /// the menu so check marks and captured values match.
        /// </summary>
        private void Change(Action<Settings> edit) { edit(settings); Apply(); settings.Save(); BuildMenu(); }

        private void BuildMenu()
        {
            menu.Items.Clear();
            ToolStripMenuItem actions = new ToolStripMenuItem("动作");
            foreach (string[] a in new[] {
                new[] { "挥手", "wave" }, new[] { "向左走", "walk-left" }, new[] { "向右走", "walk-right" }, new[] { "蹦一下", "hop" },
                new[] { "跳起来", "jump" }, new[] { "吃东西", "eat" }, new[] { "生气", "angry" }, new[] { "等待", "waiting" },
                new[] { "思考", "think" }, new[] { "复盘", "review" }, new[] { "张望", "look" }, new[] { "睡觉", "sleep-normal" },
                new[] { "趴着睡", "sleep-prone" }, new[] { "伸懒腰", "stretch" }, new[] { "坐在边上", "perch" }, new[] { "追鼠标", "chase" },
                new[] { "躲到屏幕边", "hide" }, new[] { "出来", "emerge" }, new[] { "走到另一块屏幕", "cross-walk" }, new[] { "跳到另一块屏幕", "cross-jump" } })
            { string action = a[1]; actions.DropDownItems.Add(a[0], null, (sender, e) => Act(action)); }
            menu.Items.Add(actions);
            garden.AddMenu(menu.Items);
            // Opening the lobby is skipped while already seated. A refusal to create the table
            // arrives as InvalidOperationException and is shown to the user.
            menu.Items.Add("德州扑克", null, (sender, e) => { try { PokerWindow table = Poker(); if (!table.IsSeated) table.ShowLobby(); } catch (InvalidOperationException error) { MessageBox.Show(error.Message, "帕瓦 · 德州扑克"); } });
            battlePets.AddMenu(menu.Items);
            menu.Items.Add("聊天", null, (sender, e) => messenger.OpenInbox());
            menu.Items.Add("信使设置", null, (sender, e) => messenger.OpenSettings());
            menu.Items.Add("检查更新", null, (sender, e) => UpdateInstaller.Check(this, text => MessageBox.Show(text, "帕瓦")));
            ToolStripMenuItem options = new ToolStripMenuItem("设置");
            options.DropDownItems.Add(Choice("活跃度", settings.Activity, new[] { "安静", "Quiet", "平衡", "Balanced", "活泼", "Lively" }, v => settings.Activity = v));
            options.DropDownItems.Add(Choice("拖动反应", settings.DragMode, new[] { "随机", "Random", "挣扎", "Struggle", "乖巧", "Calm" }, v => settings.DragMode = v));
            // Both the shown value and the parsed value use the invariant culture, so a
            // comma-decimal locale still matches and parses "1.25".
            options.DropDownItems.Add(Choice("大小", settings.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture), new[] { "75%", "0.75", "100%", "1", "125%", "1.25", "150%", "1.5", "200%", "2" }, v => settings.Scale = double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)));
            options.DropDownItems.Add(Toggle("追逐鼠标", settings.ChaseEnabled, v => settings.ChaseEnabled = v));
            options.DropDownItems.Add(Toggle("四处走动", settings.RoamingEnabled, v => settings.RoamingEnabled = v));
            options.DropDownItems.Add(Toggle("躲到屏幕边", settings.HidingEnabled, v => settings.HidingEnabled = v));
            options.DropDownItems.Add(Toggle("血锤", settings.BloodHammerEnabled, v => settings.BloodHammerEnabled = v));
            options.DropDownItems.Add(Toggle("对话", settings.DialogueEnabled, v => settings.DialogueEnabled = v));
            options.DropDownItems.Add(Toggle("老板模式", settings.BossMode, v => settings.BossMode = v));
            menu.Items.Add(options);
            menu.Items.Add(new ToolStripSeparator());
            // Pausing bypasses Change, so it is not saved. The menu is rebuilt only so the label
            // flips.
            menu.Items.Add(new ToolStripMenuItem(brain.Paused ? "继续" : "暂停", null, (sender, e) => { brain.Paused = !brain.Paused; BuildMenu(); }));
            menu.Items.Add("退出", null, (sender, e) => Close());
        }

        private ToolStripMenuItem Toggle(string label, bool on, Action<bool> set)
        {
            // The closure captures the value as it was when the menu was built, so a click always
            // stores its opposite. Change rebuilds the menu after every edit; without that
            // rebuild, a second click would store the same value again.
            return new ToolStripMenuItem(label, null, (sender, e) => Change(s => set(!on))) { Checked = on };
        }

        /// <summary>
        /// A submenu of exclusive values; pairs holds label, value, label, value…
        /// </summary>
        private ToolStripMenuItem Choice(string label, string current, string[] pairs, Action<string> set)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(label);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                string value = pairs[i + 1];
                // The comparison is on strings. For size, current comes from double.ToString with
                // the invariant culture, so 1.0 gives "1", which is why the values read "1" and
                // "2" and not "1.0".
                item.DropDownItems.Add(new ToolStripMenuItem(pairs[i], null, (sender, e) => Change(s => set(value))) { Checked = value == current });
            }
            return item;
        }

        /// <summary>
        /// The one poker window, from the menu or a chat invite's 加入; a closed one (a login change
        /// closes it) is made anew.
        /// </summary>
        private PokerWindow Poker()
        {
            // A closed window is disposed and cannot be shown again, so a fresh one is made.
            if (poker == null || poker.IsDisposed) poker = new PokerWindow(session);
            poker.Show();
            // Activate alone does not restore a minimized window.
            if (poker.WindowState == FormWindowState.Minimized) poker.WindowState = FormWindowState.Normal;
            poker.Activate();
            return poker;
        }

        private void Act(string action) { brain.Trigger(action); dialogue.Trigger(action, Now, false); }

        private void DisplayChanged(object sender, EventArgs e) { brain.SetMonitors(WorkAreas()); }

        private void Frame()
        {
            // A tick already queued may arrive after disposal.
            if (IsDisposed) return;
            double now = Now;
            try
            {
                if (diagnoseBefore != null) diagnoseBefore(now);
                // In boss mode the pet waits off screen: the brain and the dialogue rest.
                if (!boss.Enabled) brain.Update(now - last, Cursor.Position);
                // Last is advanced even in boss mode, so leaving boss mode does not hand the brain
                // one huge step.
                last = now;
                if (!boss.Enabled) dialogue.Update(brain, now);
                if (dialogue.Revision != revision) ShowLine();
                Render();
                if (boss.Enabled) speech.Hide(); else speech.Follow(PetBounds, brain.Bounds, brain.Scale);
                // While the cursor rests on the bubble, the current line is kept from expiring.
                if (speech.Visible && speech.PlacedBounds.Contains(Cursor.Position)) dialogue.KeepAlive(now);
                garden.Tick();
                // In boss mode the envelope badge stays with the hidden pet, off screen; the hand shows the mail.
                messenger.Follow(boss.Enabled ? new Rectangle((int)Math.Round(boss.X), PetBounds.Y, brain.Width, brain.Height) : PetBounds, brain.Bounds);
                // A diagnostic reports completion by returning true, which ends the run.
                if (diagnoseAfter != null && diagnoseAfter(now, frame, Left, Top)) { timer.Stop(); Close(); }
            }
            catch (Exception error) when (diagnoseAfter != null)
            {
                // The filter limits this to diagnostic runs, which end with exit code 1. In a
                // normal run the exception is not caught here.
                timer.Stop();
                Console.Error.WriteLine(error);
                Environment.Exit(1);
            }
        }

        private void ShowLine()
        {
            revision = dialogue.Revision;
            DialogueLine line = dialogue.Current;
            if (line == null) speech.Dismiss();
            else speech.ShowDialogue(line.Text, line.Choices, line.Tone, brain.Scale);
        }

        /// <summary>
        /// Large effects draw on a 384 × 320 canvas offset by (−96, −112); sleep adds its ZZZ
        /// overlay; everything else is the plain sprite, mirrored by the drag facing. A pet peeking
        /// from an edge is clipped to its own screen. In boss mode the pet is hidden off screen and
        /// only its head or the hand with the mail shows.
        /// </summary>
        private void Render()
        {
            // Render is also called from DragTo, outside the timer, so the guard applies there
            // too.
            if (!IsHandleCreated || IsDisposed) return;
            double s = brain.Scale;
            string key;
            int x = (int)Math.Round(brain.X), y = (int)Math.Round(brain.Y);
            Bitmap image = null;
            if (boss.Enabled)
            {
                boss.Update(Now, messenger.Unread, s);
                x = (int)Math.Round(boss.X);
                // The hand bitmap is made here and is owned by this window. The sprite frames
                // below belong to Sprites and are not disposed here.
                if (boss.Phase == "mail") image = Own(BossHand.Draw(Now, boss.Unread, s, boss.Left));
                else if (boss.Phase == "peek") image = sprites.Frame(boss.Left ? "peek-left" : "peek-right", Now, 0, s, out key);
                else if (boss.Phase == "run") image = sprites.Frame(boss.Left ? "walk-left" : "walk-right", Now, 0, s, out key);
                else image = Own(new Bitmap(brain.Width, brain.Height));
                image = Clip(image, x, y, boss.Area);
            }
            else if (brain.IsLargeEffect)
            {
                image = brain.IsHammerSpin ? spin.Frame(brain.StateTime, s, out key) : brain.IsBloodHammerV2 ? hammerV2.Frame(brain.StateTime, s, out key) : hammer.Frame(brain.StateTime, s, out key);
                // The canvas adds 96 on each side and 112 above the 192 × 208 sprite, so the pet
                // sits bottom-aligned and centred in it. At scale 1.5 the window moves up-left by
                // (144, 168).
                x -= (int)Math.Round(96 * s); y -= (int)Math.Round(112 * s);
            }
            else if (brain.IsSleeping) image = sleep.Frame(brain.State, brain.StateTime, brain.LookDirection, s, out key);
            else image = sprites.Frame(brain.State, brain.StateTime, brain.LookDirection, s, brain.MotionProgress, tracker.Direction < 0, out key);
            // Boss frames have already been clipped to the boss area above.
            if (brain.IsEdgeHidden && !boss.Enabled) image = Clip(image, x, y, brain.ClipBounds);
            // The drag diagnostic reads this frame.
            frame = image;
            Native.Draw(Handle, image, x, y);
            // UpdateLayeredWindow has already moved the window on Windows; this keeps Bounds in step
            // where it has not.
            if (Bounds != new Rectangle(x, y, image.Width, image.Height)) SetBounds(x, y, image.Width, image.Height);
        }

        /// <summary>
        /// Frames made here (not owned by a renderer) live until the next one replaces them.
        /// </summary>
        private Bitmap Own(Bitmap image) { if (clipped != null && clipped != image) clipped.Dispose(); clipped = image; return image; }

        /// <summary>
        /// Clears every pixel that falls outside the given screen area.
        /// </summary>
        private Bitmap Clip(Bitmap image, int x, int y, Rectangle area)
        {
            Rectangle inside = Rectangle.Intersect(new Rectangle(x, y, image.Width, image.Height), area);
            // The intersection is never larger than the image, so an equal size means nothing
            // falls outside. The original image is returned and no copy is made.
            if (inside.Size == image.Size) return image;
            // A new Bitmap starts fully transparent, so any pixel not copied below stays cleared.
            // An empty intersection yields an all-transparent frame.
            Bitmap copy = new Bitmap(image.Width, image.Height);
            // The intersection is shifted into image-local coordinates and copied to the same
            // place.
            using (Graphics g = Graphics.FromImage(copy))
                if (!inside.IsEmpty) { inside.Offset(-x, -y); g.DrawImage(image, inside, inside, GraphicsUnit.Pixel); }
            // The copy is fully drawn from the source before Own runs. When the source is the boss
            // hand, which is also owned here, Own disposes it only after it has been read.
            return Own(copy);
        }

        private void Press(Point p)
        {
            pressed = true; dragged = false; pressPoint = p;
            // Grab is the cursor's offset inside the pet, so the pet stays held at the same spot
            // while dragged.
            grab = new PointF((float)(p.X - brain.X), (float)(p.Y - brain.Y));
            brain.BeginDrag();
        }

        /// <summary>
        /// A move of more than 3 px turns the press into a drag; each drag move re-renders at once.
        /// </summary>
        private void DragTo(Point p)
        {
            if (!pressed) return;
            // Both axes must stay within 3 px for the press to remain a click. A move of (3, 3) is
            // still a click, and (4, 0) starts a drag.
            if (!dragged && Math.Abs(p.X - pressPoint.X) <= 3 && Math.Abs(p.Y - pressPoint.Y) <= 3) return;
            if (!dragged) { dragged = true; brain.StartDragAnimation(); tracker.Begin(p.X, p.X - pressPoint.X); }
            tracker.Move(p.X, brain.Scale);
            // The bounds follow the monitor under the cursor, so a drag can cross screens and is
            // clamped to the one it is over.
            brain.Bounds = Screen.FromPoint(p).WorkingArea;
            brain.X = p.X - grab.X; brain.Y = p.Y - grab.Y;
            brain.ClampToBounds();
            Render();
        }

        /// <summary>
        /// A release without a drag is a click: the pet greets. A drop saves the new position.
        /// </summary>
        private void Release()
        {
            if (!pressed) return;
            pressed = false;
            brain.EndDrag(); tracker.End();
            // A click returns early; only a drop changes the saved position.
            if (!dragged) { dialogue.Trigger("click", Now, false); return; }
            settings.HasPosition = true; settings.X = (int)Math.Round(brain.X); settings.Y = (int)Math.Round(brain.Y); settings.Save();
        }

        /// <summary>
        /// Screen coordinates are used because the window itself moves under the cursor while
        /// dragging. Capture keeps move messages coming when the cursor outruns the window.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Capture = true; Press(Cursor.Position); } }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); DragTo(Cursor.Position); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; if (e.Button == MouseButtons.Left) Release(); else if (e.Button == MouseButtons.Right) menu.Show(Cursor.Position); }

        /// <summary>
        /// Windows-only live diagnostics, driven by this window's own frames and pointer handlers.
        /// </summary>
        private void Diagnose(string kind, string report, out Action<double> before, out Func<double, Bitmap, int, int, bool> after)
        {
            switch (kind)
            {
                case "monitors": { DesktopDiagnostics d = new DesktopDiagnostics(brain, WorkAreas(), report); before = d.BeforeUpdate; after = (n, b, x, y) => d.AfterRender(n, Handle, b, x, y); break; }
                case "hop": { HopDesktopDiagnostics d = new HopDesktopDiagnostics(brain, report); before = d.BeforeUpdate; after = (n, b, x, y) => d.AfterRender(n, Handle, b, x, y); break; }
                case "activity": { ActivityDesktopDiagnostics d = new ActivityDesktopDiagnostics(brain, Press, DragTo, Release, report); before = d.BeforeUpdate; after = (n, b, x, y) => d.AfterRender(n, Handle, b, x, y); break; }
                case "drag": { DragDesktopDiagnostics d = new DragDesktopDiagnostics(brain, Press, DragTo, Release, () => tracker.Direction, () => frame, report); before = d.BeforeUpdate; after = (n, b, x, y) => d.AfterRender(n, Handle, b, x, y); break; }
                case "hammer": case "hammer-v2": { HammerDesktopDiagnostics d = new HammerDesktopDiagnostics(brain, Press, DragTo, Release, report, kind == "hammer" ? "blood-hammer" : "blood-hammer-v2", kind); before = d.BeforeUpdate; after = (n, b, x, y) => d.AfterRender(n, Handle, b, x, y); break; }
                case "speech": { SpeechDesktopDiagnostics d = new SpeechDesktopDiagnostics(brain, dialogue, speech, Press, DragTo, Release, report); before = d.BeforeUpdate; after = (n, b, x, y) => d.AfterRender(n); break; }
                default: throw new ArgumentException("未知诊断：" + kind);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Closing always stores the current position, even if the pet was never dragged.
            settings.HasPosition = true; settings.X = (int)Math.Round(brain.X); settings.Y = (int)Math.Round(brain.Y); settings.Save();
        }

        /// <summary>
        /// The timer stops first, so no frame renders into disposed renderers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Stop(); timer.Dispose();
                garden.Dispose(); battlePets.Dispose(); if (poker != null) poker.Dispose(); messenger.Dispose(); session.Dispose();
                // SystemEvents is static and holds the handler, so it must be detached or it keeps
                // calling into this window.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplayChanged;
                tray.Dispose(); menu.Dispose(); trayIcon.Dispose(); speech.Dispose();
                spin.Dispose(); hammerV2.Dispose(); hammer.Dispose(); sleep.Dispose(); sprites.Dispose();
                // This is the last frame made by Own; no later frame replaces it.
                if (clipped != null) clipped.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
