/*
 * Shows the pet wheel and lets the user spend the day's free spins on it. LoadState fetches the
 * battle state once the window is shown. Spin saves a request id to a file in the profile
 * directory, posts it, and removes the file once the server answers or refuses. A 16 ms timer then
 * turns the drawn wheel onto the slot the server chose. UpdateView derives the button text, its
 * enabled state, the status line and the history list from the state, the busy flags and whether a
 * saved request exists, and runs after every change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// The pet wheel's eight slots (the server lands on one; slot i shows kind Slots[i]) and how
    /// each kind is drawn.
    /// </summary>
    internal static class BattleWheelArt
    {
        /// <summary>
        /// Target turns an index into an angle using this array's length, so each of the eight
        /// slots spans 360 / 8 = 45 degrees.
        /// </summary>
        internal static readonly string[] Slots = { "food", "gene", "food", "reset", "food", "book", "gene", "accelerator" };
        /// <summary>
        /// Kinds, Items, Names and Colors are parallel arrays: index k in each describes the same
        /// kind.
        /// </summary>
        internal static readonly string[] Kinds = { "food", "gene", "reset", "book", "accelerator" };
        /// <summary>The item picture of each kind (items/{id}.png).</summary>
        internal static readonly string[] Items = { "exp_snack", "gene_attack", "point_reset", "book", "hatch_accelerator" };
        internal static readonly string[] Names = { "宠物口粮", "基因药剂", "属性重置", "技能书", "孵化加速剂" };
        internal static readonly Color[] Colors = { Color.FromArgb(255, 248, 237), Color.FromArgb(101, 204, 243), Color.FromArgb(255, 214, 190), Color.FromArgb(223, 152, 235), Color.FromArgb(255, 225, 108) };

        internal static GardenWheelArt Create()
        {
            // A missing item picture becomes a blank 128×128 bitmap, so the wheel still gets one
            // icon per kind.
            Image[] icons = Items.Select(id => (Image)(BattleItemArt.Load(id, 128) ?? new Bitmap(128, 128))).ToArray();
            return new GardenWheelArt(Slots, Kinds, icons, Colors, "宠物转盘");
        }

        /// <summary>The wheel angle that puts a slot's centre under the top pointer.</summary>
        internal static double Target(int slot)
        {
            double sweep = 360d / Slots.Length;
            // The slot is first clamped to 0..7. Example: slot 3 gives (360 − 3.5 × 45) % 360 =
            // 202.5, and slot 0 gives 337.5.
            return (360 - (Math.Max(0, Math.Min(Slots.Length - 1, slot)) + .5) * sweep) % 360;
        }
    }

    /// <summary>
    /// The pet wheel (宠物屋 · 转盘): three free spins a day, POST /wheel. Each spin carries a
    /// requestId kept in {profile}/battle-wheel-pending.json until its reply arrives, so a reply
    /// lost on the way is claimed later with the same id (the server answers it again instead of
    /// spinning twice): the button then reads 确认上次抽奖结果.
    /// </summary>
    internal sealed class BattleWheelWindow : PowerWindow
    {
        /// <summary>
        /// Public fields let the JSON serializer round-trip it; day and at record when the spin was
        /// requested.
        /// </summary>
        sealed class Pending { public string requestId, accountId; public int day; public long at; }

        internal const string PendingFile = "battle-wheel-pending.json";
        readonly MessengerSession session;
        readonly MessengerClient client;
        readonly int generation;
        readonly GardenWheelArt art;
        readonly BattleButton spin;
        readonly Label status = new Label { Name = "petWheelStatus", TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        readonly ListBox history = new ListBox { Name = "petWheelHistory", IntegralHeight = false };
        /// <summary>
        /// About 60 frames per second while the wheel turns.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 16 };
        readonly Stopwatch watch = new Stopwatch();
        BattleState state;
        /// <summary>
        /// loading starts true, so the button stays disabled until the first LoadState ends,
        /// whether it succeeds or fails.
        /// </summary>
        bool loading = true, busy, spinning;
        /// <summary>
        /// from and to are the animation's start and end angles; target is the slot's angle in
        /// 0..360, which the wheel snaps to at the end.
        /// </summary>
        double from, to, target;
        string message = "";

        internal BattleWheelWindow(MessengerSession session)
        {
            this.session = session;
            client = session.Current;
            generation = session.Generation;
            Name = "petWheel";
            Text = "帕瓦 · 宠物转盘 · 准备中…";
            ClientSize = new Size(440, 730);
            StartPosition = FormStartPosition.CenterParent;
            art = BattleWheelArt.Create();
            art.Name = "petWheelArt";
            art.SetBounds(45, 45, 350, 450);
            Controls.Add(art);
            spin = new BattleButton { Name = "petWheelSpin", Text = "准备中…", Primary = true, Enabled = false, Bounds = new Rectangle(18, 505, 404, 39) };
            spin.Click += async delegate { await Spin(); };
            Controls.Add(spin);
            status.SetBounds(18, 548, 404, 34);
            status.ForeColor = PowerTheme.Muted;
            Controls.Add(status);
            Controls.Add(new Label { Text = "今日记录", Bounds = new Rectangle(18, 585, 404, 22), ForeColor = PowerTheme.Ink });
            history.SetBounds(18, 609, 404, 104);
            Controls.Add(history);
            timer.Tick += delegate
            {
                double p = Math.Min(1, watch.Elapsed.TotalSeconds / 2.5);
                // Ease-out over 2.5 s. Example: halfway through, 1 − 0.5⁴ = 0.9375 of the turn is
                // already done.
                art.Angle = from + (to - from) * (1 - Math.Pow(1 - p, 4));
                art.Invalidate();
                // Snapping to target brings the angle back into 0..360, so the next spin starts
                // from a small from.
                if (p >= 1) { timer.Stop(); art.Angle = target; spinning = false; UpdateView(); }
            };
            PowerTheme.Style(this);
            Shown += async delegate { await LoadState(); };
            UpdateView();
        }

        /// <summary>
        /// A reply is applied only while the window is open and the session still holds the client
        /// and generation it had when the window opened; otherwise the reply is dropped.
        /// </summary>
        bool Current { get { return !IsDisposed && ReferenceEquals(session.Current, client) && session.Generation == generation; } }
        string PendingPath { get { return Path.Combine(client.ProfileDirectory, PendingFile); } }

        Pending ReadPending()
        {
            try
            {
                // Any read, parse or delete failure is treated as having no saved request.
                if (!File.Exists(PendingPath)) return null;
                Pending p = MessengerStore.Json().Deserialize<Pending>(File.ReadAllText(PendingPath));
                Guid id;
                // A pending spin of another account, or one that is not a request id, is dropped.
                if (p == null || !Guid.TryParse(p.requestId, out id) || (p.accountId != null && p.accountId != client.Snapshot().accountId)) { File.Delete(PendingPath); return null; }
                return p;
            }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        void WritePending(Pending p)
        {
            Directory.CreateDirectory(client.ProfileDirectory);
            // The content goes to a .tmp file first, so PendingPath never holds a partly written
            // file.
            string temp = PendingPath + ".tmp";
            File.WriteAllText(temp, MessengerStore.Json().Serialize(p));
            if (File.Exists(PendingPath)) File.Delete(PendingPath);
            File.Move(temp, PendingPath);
        }

        /// <summary>
        /// A failed delete is ignored; the file then still offers 确认上次抽奖结果.
        /// </summary>
        void ClearPending() { try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch (IOException) { } }

        async Task LoadState()
        {
            if (!Current) return;
            busy = true; UpdateView();
            try
            {
                // The path "" with no body only fetches the state.
                BattleState next = await client.BattlePets<BattleState>("", null);
                if (!Current) return;
                state = next;
                BattleWheelResult last = state.wheel == null ? null : state.wheel.history.LastOrDefault();
                // The wheel opens resting on the slot of the last history entry.
                if (last != null) art.Angle = target = BattleWheelArt.Target(last.slot);
                message = ReadPending() != null ? "上次抽奖还没有收到结果，点击按钮找回奖励。" : "";
            }
            catch (Exception error) { if (Current) message = BattlePetArt.Error(error); }
            finally { loading = false; busy = false; if (!IsDisposed) { Text = "帕瓦 · 宠物转盘"; UpdateView(); } }
        }

        async Task Spin()
        {
            // Clicks are ignored while loading, while waiting for a reply, or while the wheel is
            // animating.
            if (!Current || busy || spinning || loading) return;
            Pending pending = ReadPending();
            if (pending == null)
            {
                // A fresh spin needs a remaining count. Resending a saved request skips this
                // check, since that spin was already requested.
                if (state == null || state.wheel == null || state.wheel.remaining <= 0) return;
                pending = new Pending { requestId = Guid.NewGuid().ToString(), accountId = client.Snapshot().accountId, day = state.wheel.day, at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                // The request is saved before it is sent, so a lost reply can be claimed later
                // with the same id; if saving fails, nothing is sent.
                try { WritePending(pending); }
                catch (IOException error) { message = "无法保存抽奖记录：" + error.Message; UpdateView(); return; }
            }
            busy = true; message = ""; UpdateView();
            try
            {
                // Sends the saved day, so a reclaimed request carries the day it was made on.
                Dictionary<string, object> body = new Dictionary<string, object> { { "requestId", pending.requestId }, { "day", pending.day } };
                BattleState next = await client.BattlePets<BattleState>("/wheel", body);
                // Cleared before the Current check: the server has answered, even if the window no
                // longer shows this account.
                ClearPending();
                if (!Current) return;
                state = next;
                // Prefers the entry carrying this request id and falls back to the newest entry.
                BattleWheelResult result = state.wheel.history.LastOrDefault(r => r.requestId == pending.requestId) ?? state.wheel.history.LastOrDefault();
                if (result != null)
                {
                    message = "获得 " + result.name + " ×" + result.quantity;
                    target = BattleWheelArt.Target(result.slot);
                    // Always four full turns plus the forward gap to the target. Example: from 30
                    // and target 202.5 give a gap of (202.5 − 30 + 360) % 360 = 172.5, so to =
                    // 1642.5.
                    from = art.Angle; to = from + 1440 + ((target - (from % 360)) + 360) % 360;
                    spinning = true; watch.Restart(); timer.Start();
                }
            }
            catch (MailApiException error)
            {
                // A refusal is final: the spin did not happen, so it is not kept for later.
                ClearPending();
                if (Current) message = BattlePetArt.Error(error);
                // After wheel_changed the state is reloaded quietly; Reload swallows its own
                // errors.
                if (error.Code == "wheel_changed") await Reload();
            }
            catch (Exception)
            {
                // No reply: the server may have spun already, so the request id stays for 确认上次抽奖结果.
                if (Current) message = "结果待确认：网络中断，点击“确认上次抽奖结果”找回奖励。";
            }
            finally { busy = false; if (!IsDisposed) UpdateView(); }
        }

        async Task Reload()
        {
            try { BattleState next = await client.BattlePets<BattleState>("", null); if (Current) state = next; } catch (Exception) { }
        }

        void UpdateView()
        {
            if (IsDisposed) return;
            BattleWheelState wheel = state == null ? null : state.wheel;
            // Without a wheel, the limit defaults to 3 and remaining to 0.
            int limit = wheel == null ? 3 : Math.Max(1, wheel.limit);
            int remaining = wheel == null ? 0 : Math.Max(0, wheel.remaining);
            int used = limit - remaining;
            // Read from disk on every call, so the button follows the file.
            bool pending = !loading && client != null && ReadPending() != null;
            // Example: limit 3 and remaining 1 give used 2 and the suffix （2/3）; no suffix is
            // shown while used is 0.
            string count = used > 0 ? "（" + used + "/" + limit + "）" : "";
            if (loading) spin.Text = "准备中…";
            else if (pending) spin.Text = "确认上次抽奖结果";
            else if (busy || spinning) spin.Text = "抽奖中…" + count;
            else if (wheel == null) spin.Text = "转盘暂未开放";
            else if (remaining > 0) spin.Text = "免费抽奖 · 今日剩余 " + remaining + " 次" + count;
            else spin.Text = "今日次数已用完" + count;
            // A saved request can be resent even when no spins remain.
            spin.Enabled = !loading && !busy && !spinning && (pending || remaining > 0);
            status.Text = message;
            // Newest entry first, with times shown as local HH:mm:ss from the entries' millisecond
            // timestamps.
            string[] rows = wheel == null || wheel.history.Count == 0 ? new[] { "今天还没有抽奖" }
                : wheel.history.AsEnumerable().Reverse().Select(r => DateTimeOffset.FromUnixTimeMilliseconds(r.at).ToLocalTime().ToString("HH:mm:ss") + " · " + r.name + " ×" + r.quantity).ToArray();
            // While the wheel turns the newest row waits, so the list never tells the result first.
            if (spinning && rows.Length > 0 && wheel.history.Count > 0) rows = rows.Skip(1).DefaultIfEmpty("今天还没有抽奖").ToArray();
            // The list is rebuilt only when its text differs, so repeated calls leave an unchanged
            // list untouched.
            if (!history.Items.Cast<string>().SequenceEqual(rows)) { history.BeginUpdate(); history.Items.Clear(); history.Items.AddRange(rows); history.EndUpdate(); }
        }

        protected override void Dispose(bool disposing)
        {
            // Stopping the timer keeps a tick from running against a disposed wheel.
            if (disposing) { timer.Stop(); timer.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
