/*
 * Starts a single-instance desktop garden companion and hosts it in a borderless, non-activating
 * pet window. Command-line switches can instead run self-tests, probes or a window check, and
 * these write their results beside the live data folder. The pet form owns the garden controller,
 * the tray menu and the care panels; a 50 ms timer drives animation, a once-per-second local sync
 * and a five-second refresh from the authority. Plant requests can come from the start arguments,
 * from a second process over IPC, or from desktop clicks, and each one opens a panel only for a
 * self-owned item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop {
    internal static class GardenProgram {
        /// <summary>
        /// Root resolves to playground\live, two folders above the executable's base directory; the
        /// test outputs and the error log go into its parent folder.
        /// </summary>
        internal static string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "playground", "live"));
        /// <summary>
        /// Returns 0 on success or after handing off to a running instance, and 1 after any
        /// exception, which is written to garden-error.log in Root's parent folder. A message box
        /// appears only for a plain start with no arguments. The test switches return before the
        /// mutex is taken, so they can run alongside a live instance.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            Native.EnableDpi();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (args.Length == 1 && args[0] == "--self-test") { Directory.CreateDirectory(Path.GetDirectoryName(Root)); File.WriteAllText(Path.Combine(Path.GetDirectoryName(Root), "garden-tests.txt"), GardenTests.Run() + "\n" + GardenRemoteTests.Run()); return 0; }
                if (args.Length == 2 && args[0] == "--authority-test") { GardenRemoteTests.Wire(args[1]).GetAwaiter().GetResult(); return 0; }
                if (args.Length == 2 && args[0] == "--catalog-authority-test") { GardenCatalogTests.Wire(args[1]).GetAwaiter().GetResult(); return 0; }
                if (args.Length == 1 && args[0] == "--native-probe") { Directory.CreateDirectory(Path.GetDirectoryName(Root)); File.WriteAllText(Path.Combine(Path.GetDirectoryName(Root), "native-probe.txt"), GardenTests.NativeProbe()); return 0; }
                if (args.Length == 1 && args[0] == "--ui-test") { GardenUiTests.Run(); return 0; }
                bool test = args.Length == 1 && args[0] == "--window-test";
                // "--plant" needs exactly two further arguments that both pass
                // GardenModel.ValidId; any other form, including a plant request with an invalid
                // id, falls through to the unknown-argument error.
                bool plant = args.Length == 3 && args[0] == "--plant" && GardenModel.ValidId(args[1]) && GardenModel.ValidId(args[2]);
                if (args.Length != 0 && !test && !plant) throw new ArgumentException("未知参数。");
                // The named mutex and the IPC claim share one name. createdNew is false when
                // another process already holds the mutex, and because it is passed by ref, Claim
                // may also update it.
                bool createdNew; using (var mutex = new Mutex(true, "Local\\PowerGarden-Prototype-v1", out createdNew)) using (GardenIpc.Claim("Local\\PowerGarden-Prototype-v1", ref createdNew)) {
                    // A second instance never shows a window. It forwards a plant request's id and
                    // proof to the first instance, refuses a window test with an error, and
                    // otherwise exits with 0.
                    if (!createdNew) {
                        if (plant) GardenIpc.Send(args[1], args[2], "PowerGardenPrototypeOpen-v2");
                        else if (test) throw new IOException("请先关闭实验版再运行窗口测试。");
                        return 0;
                    }
                    using (var form = new GardenPetForm(test, plant ? args[1] : null, plant ? args[2] : null)) Application.Run(form);
                }
                return 0;
            } catch (Exception error) { Directory.CreateDirectory(Path.GetDirectoryName(Root)); File.WriteAllText(Path.Combine(Path.GetDirectoryName(Root), "garden-error.log"), error.ToString()); if (args.Length == 0) MessageBox.Show(error.Message, "帕瓦菜园实验版"); return 1; }
        }
    }
    /// <summary>
    /// Desktop pet window, kept on top with no taskbar button and dragged with the left mouse
    /// button. Each frame is pushed to the window through Native.Draw. It owns every panel, the
    /// tray icon and the timer, and disposes them together.
    /// </summary>
    internal sealed class GardenPetForm : Form {
        private readonly GardenController controller; private readonly IGardenAuthority authority; private readonly Sprites sprites; private readonly SpeechBubbleForm speech; private readonly NotifyIcon tray; private readonly ContextMenuStrip menu; private readonly System.Windows.Forms.Timer timer; private readonly Stopwatch time = Stopwatch.StartNew();
        /// <summary>
        /// animationStart, speechUntil, lastSync and lastRefresh are seconds on the time stopwatch.
        /// animation names the sprite state and falls back to "idle" three seconds after Say.
        /// </summary>
        private GardenPlantWindow plant; private DesktopShell shell; private GardenClickMonitor clickMonitor; private GardenIpc ipc; private GardenOverview overview; private GardenBackpack backpack; private Icon trayIcon; private string animation = "idle"; private double animationStart, speechUntil, lastSync, lastRefresh; private bool moving; private Point offset; private readonly bool windowTest; private IntPtr initialFocus;
        /// <summary>
        /// Starts at 192 by 208 pixels, placed 260 pixels left of and 250 pixels above the
        /// bottom-right corner of the primary working area. The foreground window at construction
        /// is recorded so the window test can check that startup took no focus.
        /// </summary>
        internal GardenPetForm(bool test, string initialId, string initialProof) { windowTest = test; Text = "帕瓦菜园实验版 · 离线"; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(192, 208); var area = Screen.PrimaryScreen.WorkingArea; Location = new Point(area.Right - 260, area.Bottom - 250); initialFocus = Native.GetForegroundWindow();
            // Window-test mode uses UnavailableGardenAuthority instead of the loopback one. The
            // shell, first sync and timer start wait for Shown, so the handle exists by then. The
            // click monitor and IPC listener are created only outside test mode. IPC callbacks are
            // marshalled to the UI thread with BeginInvoke, and an InvalidOperationException from
            // a closing form is dropped. A failed first refresh is logged, and startup still goes
            // on to the initial request or the greeting.
            authority = test ? (IGardenAuthority)new UnavailableGardenAuthority() : LoopbackGardenAuthority.FromFixture(GardenProgram.Root); var files = new GardenFiles(GardenProgram.Root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), null, "--plant"); controller = new GardenController(new GardenModel(GardenProgram.Root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), authority), files); controller.Changed += RefreshViews; controller.Speech += Say; sprites = new Sprites(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets")); speech = new SpeechBubbleForm(); speech.Owner = this; trayIcon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "power.ico")); tray = new NotifyIcon { Icon = trayIcon, Text = "帕瓦菜园实验版 · 点击照料" }; menu = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 9f), BackColor = PowerTheme.Paper, ForeColor = PowerTheme.Ink }; Add("选择种子种植", Plant); Add("打开菜园", OpenGarden); Add("仓库背包", OpenBackpack); Add("菜园商店", () => GardenUi.Shop(controller, this)); Add("回到当前屏幕", () => { var current = Screen.FromPoint(Cursor.Position).WorkingArea; Location = new Point(current.Right - 260, current.Bottom - 250); Render(); }); Add("退出实验版", Close); tray.ContextMenuStrip = menu; tray.Visible = true; tray.DoubleClick += (sender, args) => OpenGarden(); timer = new System.Windows.Forms.Timer { Interval = 50 }; timer.Tick += Tick; Shown += async (sender, args) => { shell = new DesktopShell(); controller.Shell = shell; controller.Sync(); Render(); timer.Start(); if (!test) { clickMonitor = new GardenClickMonitor(shell, this, OwnsPath, OpenPath, Log); Action<string,string> receive = (id,proof) => { try { BeginInvoke(new Action(() => RequestPlant(id,proof))); } catch (InvalidOperationException) { } }; ipc = new GardenIpc(receive, "PowerGardenPrototypeOpen-v2"); Log("started v3: authoritative service; finite seeds; compact care panels"); try { await controller.RefreshAsync(); } catch (Exception error) { Log("garden-connect " + error.Message); }
                if (initialId != null) RequestPlant(initialId, initialProof); else Say("选择种子种植，收获放进背包，升级解锁更多植物。", "wave"); } }; }
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Adds WS_EX_NOACTIVATE, WS_EX_LAYERED and WS_EX_TOOLWINDOW, so clicks do not take focus,
        /// the window is drawn as a layered bitmap, and it stays out of Alt+Tab.
        /// </summary>
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080; return p; } }
        /// <summary>
        /// Answers WM_MOUSEACTIVATE with MA_NOACTIVATE, so clicking the pet does not activate it.
        /// </summary>
        protected override void WndProc(ref Message m) { if (m.Msg == 0x0021) { m.Result = new IntPtr(0x0003); return; } base.WndProc(ref m); }
        /// <summary>
        /// Every menu action runs inside this wrapper, so an exception is logged in full and spoken
        /// as a short message instead of reaching the message loop.
        /// </summary>
        private void Add(string label, Action action) { menu.Items.Add(label, null, (sender, args) => { try { action(); } catch (Exception error) { Log(error.ToString()); Say(error.Message, "review"); } }); }
        /// <summary>
        /// Appends to diagnostics.log under Root with a round-trip ("o") timestamp; the folder must
        /// already exist, or the append throws.
        /// </summary>
        private void Log(string message) { File.AppendAllText(Path.Combine(GardenProgram.Root, "diagnostics.log"), DateTimeOffset.Now.ToString("o") + " " + message + Environment.NewLine); }
        /// <summary>
        /// A desktop path counts as owned only when a self-owned, still planted item records it
        /// (compared case-insensitively) and the files helper confirms that item. Items with
        /// another owner or status never match.
        /// </summary>
        private bool OwnsPath(string path) { var item = controller.Model.State.Items.FirstOrDefault(i => i.Owner == "self" && i.Status == "planted" && string.Equals(i.DesktopPath, path, StringComparison.OrdinalIgnoreCase)); return item != null && controller.Files.Owned(item); }
        /// <summary>
        /// The first item with that path is used only to get its id; opening it still requires
        /// OwnsPath.
        /// </summary>
        private void OpenPath(string path) { var item = controller.Model.State.Items.FirstOrDefault(i => string.Equals(i.DesktopPath, path, StringComparison.OrdinalIgnoreCase)); if (item != null && OwnsPath(path)) OpenPlant(item.Id); }
        /// <summary>
        /// Requests from arguments or IPC are ignored silently unless the id exists, belongs to
        /// self and carries the same proof string.
        /// </summary>
        private void RequestPlant(string id, string proof) { var item = controller.Model.Find(id); if (item == null || item.Owner != "self" || item.Proof != proof) return; OpenPlant(id); }
        private void Plant() { try { GardenUi.ChooseSeed(controller, this, OpenPlant); } catch (Exception error) { Say(error.Message, "review"); } }
        /// <summary>
        /// One plant panel is reused across ids. It is positioned only while hidden, so a visible
        /// panel stays where it is.
        /// </summary>
        private void OpenPlant(string id) { plant = GardenPlantWindow.Reuse(plant, controller, id, OpenBackpack, OpenGarden); if (!plant.Visible) Place(plant); plant.Show(); plant.Activate(); Log("plant-panel-open " + id); }
        private void OpenGarden() { if (overview == null || overview.IsDisposed) overview = new GardenOverview(controller, OpenPlant, OpenBackpack); overview.RefreshState(); Place(overview); overview.Show(); overview.Activate(); }
        private void OpenBackpack() { if (backpack == null || backpack.IsDisposed) backpack = new GardenBackpack(controller, OpenGarden, OpenPlant); backpack.RefreshState(); Place(backpack); backpack.Show(); backpack.Activate(); }
        /// <summary>
        /// Puts a hidden window 12 pixels left of the pet, centred vertically on the pet's top
        /// edge, then keeps it 8 pixels inside the working area. Example: area 0..1920 by 0..1040,
        /// pet at (1660, 790), window 400 by 300: x = max(8, min(1512, 1248)) = 1248, y = max(8,
        /// min(732, 640)) = 640.
        /// </summary>
        private void Place(Form window) { if (window.Visible) return; var area = Screen.FromRectangle(Bounds).WorkingArea; window.Location = new Point(Math.Max(area.Left + 8, Math.Min(area.Right - window.Width - 8, Left - window.Width - 12)), Math.Max(area.Top + 8, Math.Min(area.Bottom - window.Height - 8, Top - window.Height / 2))); }
        /// <summary>
        /// Only visible, undisposed panels refresh here; a hidden panel calls RefreshState when it
        /// is reopened.
        /// </summary>
        private void RefreshViews() { if (plant != null && !plant.IsDisposed && plant.Visible) plant.RefreshState(); if (overview != null && !overview.IsDisposed && overview.Visible) overview.RefreshState(); if (backpack != null && !backpack.IsDisposed && backpack.Visible) backpack.RefreshState(); }
        /// <summary>
        /// Runs every 50 ms. lastRefresh is set before awaiting and Busy is checked, so ticks
        /// during a slow refresh do not start another one. Refresh failures are ignored, while sync
        /// failures are logged. In window-test mode, after one second it checks the drawn frame,
        /// throws if the foreground window changed, writes window-test.txt and closes.
        /// </summary>
        private async void Tick(object sender, EventArgs e) { if (time.Elapsed.TotalSeconds - animationStart > 3) animation = "idle"; if (time.Elapsed.TotalSeconds > speechUntil) speech.Dismiss(); if (time.Elapsed.TotalSeconds - lastSync > 1.0) { try { controller.Sync(); RefreshViews(); } catch (Exception error) { Log("sync error=" + error.Message); } lastSync = time.Elapsed.TotalSeconds; } Render(); if (!windowTest && time.Elapsed.TotalSeconds - lastRefresh > 5.0 && !controller.Busy) { lastRefresh = time.Elapsed.TotalSeconds; try { await controller.RefreshAsync(); } catch { } } if (windowTest && time.Elapsed.TotalSeconds > 1) { string state; var image = sprites.Frame(animation, time.Elapsed.TotalSeconds, 0, 1.0, out state); var file = Native.CheckWindow(Handle, image, Left, Top); if (Native.GetForegroundWindow() != initialFocus) throw new Exception("启动实验窗口改变了前台焦点。"); File.WriteAllText(Path.Combine(Path.GetDirectoryName(GardenProgram.Root), "window-test.txt"), file + "\nPASS: foreground window unchanged after startup."); Close(); } }
        /// <summary>
        /// Shows the text for seven seconds, while the chosen animation plays for three seconds
        /// before Tick returns it to idle.
        /// </summary>
        private void Say(string text, string state) { animation = state; animationStart = time.Elapsed.TotalSeconds; speechUntil = animationStart + 7; speech.ShowDialogue(text, new string[0], "normal", 1); Render(); }
        /// <summary>
        /// Frames are timed from animationStart, so each new animation starts at its first frame;
        /// the speech bubble is repositioned after every draw.
        /// </summary>
        private void Render() { if (!IsHandleCreated || IsDisposed) return; string name; var image = sprites.Frame(animation, time.Elapsed.TotalSeconds - animationStart, 0, 1.0, out name); Native.Draw(Handle, image, Left, Top); speech.Follow(Bounds, Screen.FromRectangle(Bounds).WorkingArea, 1); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { moving = true; offset = e.Location; Capture = true; } }
        /// <summary>
        /// Moves the window so the point grabbed in OnMouseDown stays under the cursor, redrawing
        /// on each move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (moving) { Location = new Point(Cursor.Position.X - offset.X, Cursor.Position.Y - offset.Y); Render(); } }
        /// <summary>
        /// Any button release stops dragging; only a right-button release opens the menu at the
        /// cursor.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); moving = false; Capture = false; if (e.Button == MouseButtons.Right) menu.Show(Cursor.Position); }
        /// <summary>
        /// The timer stops first so no Tick renders or syncs during teardown. The authority is
        /// disposed only if it implements IDisposable.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { timer.Stop(); timer.Dispose(); if (clickMonitor != null) clickMonitor.Dispose(); if (ipc != null) ipc.Dispose(); if (shell != null) shell.Dispose(); if (plant != null) plant.Dispose(); if (overview != null) overview.Dispose(); if (backpack != null) backpack.Dispose(); speech.Dispose(); tray.Dispose(); menu.Dispose(); if (trayIcon != null) trayIcon.Dispose(); sprites.Dispose(); if (authority is IDisposable) ((IDisposable)authority).Dispose(); } base.Dispose(disposing); }
    }
    /// <summary>
    /// In-memory authority for tests. State lives in Stored, and Clock is the server time in
    /// milliseconds, which tests set by hand. WrongAccount makes replies carry a fresh account id,
    /// and LoseNextReply makes the next committed post throw after saving its reply. The account
    /// starts with one seed.
    /// </summary>
    internal sealed class FixtureGardenAuthority : IGardenAuthority { internal long Clock = 1800000000000L; internal bool LoseNextReply; internal bool WrongAccount; internal int Posts; private readonly Dictionary<string, GardenReply> operations = new Dictionary<string, GardenReply>(); internal readonly GardenState Stored = new GardenState { Schema = 3, AccountId = Guid.NewGuid().ToString(), Seeds = 1 }; public string AccountId { get { return Stored.AccountId; } }
        /// <summary>
        /// Stamps ServerUtcMs with Clock, then copies Stored through a JSON round trip so callers
        /// cannot change the stored state through the reply.
        /// </summary>
        private GardenReply Snapshot(string message = "", string id = null) { Stored.ServerUtcMs = Clock; var s = new JavaScriptSerializer().Deserialize<GardenState>(new JavaScriptSerializer().Serialize(Stored)); if (WrongAccount) s.AccountId = Guid.NewGuid().ToString(); return new GardenReply { State = s, Message = message, CropId = id }; }
        /// <summary>
        /// A null body is a read: it returns a snapshot without counting a post. Posts are keyed by
        /// requestId, and a repeat returns a fresh snapshot with the first reply's message and crop
        /// id without applying the change again. Crop routes take the id from the third slash
        /// segment, so "/crops/abc/harvest" gives "abc". Harvest needs 8000 ms since planting and
        /// status planted; feed needs fruit and adds 5 to Wallet. The reply is saved before
        /// LoseNextReply throws, so a retry with the same requestId sees the committed result.
        /// </summary>
        public Task<GardenReply> Send(string path, object body) { if (body == null) return Task.FromResult(Snapshot()); Posts++; var json = new JavaScriptSerializer(); var data = json.Deserialize<Dictionary<string, object>>(json.Serialize(body)); string operation = Convert.ToString(data["requestId"]); GardenReply retained; if (operations.TryGetValue(operation, out retained)) return Task.FromResult(Snapshot(retained.Message, retained.CropId)); string newId = null; string message = ""; if (path == "/plant") { if (Stored.Seeds == 0) throw new GardenApiException(409, "seeds_required"); Stored.Seeds--; newId = Guid.NewGuid().ToString("N"); Stored.Items.Add(new GardenItem { Id = newId, Proof = Guid.NewGuid().ToString("N"), Owner = "self", Status = "planted", GrowthSeconds = 8, Value = 5, PlantedUtcMs = Clock, CareUtcMs = Clock }); message = "种好了。"; } else { string crop = path.Split('/')[2]; var item = Stored.Items.First(i => i.Id == crop); if (path.EndsWith("/harvest")) { if (Clock - item.PlantedUtcMs < 8000) throw new GardenApiException(409, "not_ripe"); if (item.Status != "planted") throw new GardenApiException(409, "already_harvested"); item.Status = "fruit"; message = "收获完成。"; } else if (path.EndsWith("/feed")) { if (item.Status != "fruit") throw new GardenApiException(409, "item_consumed"); item.Status = "eaten"; Stored.Wallet += 5; message = "喂食完成。"; } } Stored.Revision++; var reply = Snapshot(message, newId); operations[operation] = reply; if (LoseNextReply) { LoseNextReply = false; throw new IOException("fixture: committed response lost"); } return Task.FromResult(reply); } }
}
