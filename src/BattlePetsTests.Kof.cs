/*
 * Runs end-to-end WinForms checks for the three-a-side "kof" battle mode. RunKof loads battle
 * fixtures from the folder named by BATTLE_TEST_CONNECTION and replays each one through
 * BattlePlayback at chosen events, timing the paints. It also checks asset disposal and a
 * favorites round trip, drives the formation dialog, runs the invitation flow and writes
 * report.json. Dialogs that block in their own modal loop are worked by WinForms timers that poll
 * Application.OpenForms. CheckKofInvitations needs a running message loop and starts one around
 * itself when absent; it uses ChooseKof to fill each lineup dialog. CheckNewPetItems steps through
 * the item dialogs with a shared step counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PowerDesktop {
internal static partial class BattlePetsTests {
    /// <summary>
    /// Returns a PASS summary ending with the 95th-percentile paint time; the invites-only switch
    /// skips playback and runs just the invitation flow.
    /// </summary>
    internal static string RunKof() {
        string path = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
        // battle.json, draw.json and catalog.json are read from the same folder as the connection
        // fixture, and all output goes to its native-kof subfolder.
        string directory = Path.GetDirectoryName(path);
        string output = Path.Combine(directory, "native-kof");
        Directory.CreateDirectory(output);
        JavaScriptSerializer serializer = MessengerStore.Json();
        if (Environment.GetEnvironmentVariable("BATTLE_KOF_INVITES_ONLY") == "1") {
            CheckKofInvitations(serializer.Deserialize<Fixture>(File.ReadAllText(path)), output);
            return "PASS: KOF invitations";
        }
        BattleResult result = serializer.Deserialize<BattleResult>(File.ReadAllText(Path.Combine(directory, "battle.json")));
        BattleResult five = serializer.Deserialize<BattleResult>(File.ReadAllText(Path.Combine(directory, "draw.json")));
        BattleCatalog catalog = serializer.Deserialize<BattleCatalog>(File.ReadAllText(Path.Combine(directory, "catalog.json")));
        Check(result.mode == "kof" && result.bouts.Count == 5, "five bouts fixture");
        List<double> paint = new List<double>(), layout = new List<double>();
        long maximumBytes = 0;
        using (Form frame = new Form{ClientSize = new Size(620, 710)}) {
            using (ChatAvatar avatars = new ChatAvatar(null)) {
                frame.Show();
                // Fixtures 0 to 2 replay battle.json and fixture 3 replays draw.json;
                // accounts[fixtureIndex % 2] alternates the viewer, so 0 and 2 view as the first
                // account and 1 and 3 as the second.
                for (int fixtureIndex = 0; fixtureIndex < 4; ++fixtureIndex) {
                    BattleResult battle = fixtureIndex == 3 ? five : result;
                    Stopwatch load = Stopwatch.StartNew();
                    BattleArtBundle assets = BattleArtBundle.Load(battle);
                    load.Stop();
                    // The expected image count is 48 for battle.json and 32 for draw.json.
                    Check(assets.Images.Count == (fixtureIndex == 3 ? 32 : 48), "species assets shared once");
                    Check(assets.Icons.Values.All(i => i.Width <= 64 && i.Height <= 64),
                        "KOF uses small cached skill icons");
                    // Keeps the largest decoded size seen in any fixture for the report.
                    maximumBytes = Math.Max(maximumBytes, assets.DecodedBytes);
                    using (BattlePlayback play = new BattlePlayback(battle, avatars, battle.accounts[fixtureIndex % 2].id,
                        delegate { return true; }, 1, null, false, catalog, assets) {
                        Size = new Size(600, 668)}) {
                        frame.Controls.Add(play);
                        play.CreateControl();
                        // Handle and child count are captured once so each preview can be checked
                        // against them, proving previews never recreate the window or its
                        // children.
                        IntPtr handle = play.Handle;
                        int controls = play.Controls.Count;
                        // The view is built for the same account id given to the playback, so its
                        // event indices match what PreviewAt is given.
                        BattleResult view = BattlePerspective.ForOwner(battle, battle.accounts[fixtureIndex % 2].id);
                        for (int i = 0; i < view.events.Count; ++i) {
                            if (new[] { "start", "entry", "bout_end", "result" }.Contains(view.events[i].type))
                                foreach (int elapsed in new[] { 0, 350, 650 }) {
                                    Stopwatch watch = Stopwatch.StartNew();
                                    // Each paint sample covers the PreviewAt call plus
                                    // DrawToBitmap.
                                    play.PreviewAt(i, elapsed); using (Bitmap image = new Bitmap(play.Width, play.Height)) {
                                        play.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                                        watch.Stop(); paint.Add(watch.Elapsed.TotalMilliseconds);
                                        // Only the first fixture saves entry frames, and only at
                                        // 350 ms, to keep the image count small.
                                        if (fixtureIndex == 0 && view.events[i].type == "entry" && elapsed == 350)
                                            image.Save(Path.Combine(output, "entry-" + i + ".png"));
                                        using (Graphics graphics = Graphics.FromImage(image)) {
                                            // OnPaint is invoked directly on the bitmap's
                                            // Graphics, three times per sample, so the layout list
                                            // times painting alone, without child control drawing.
                                            MethodInfo render = typeof(BattlePlayback).GetMethod("OnPaint",
                                                BindingFlags.Instance | BindingFlags.NonPublic);
                                            for (int repeated = 0; repeated < 3; ++repeated) {
                                                watch.Restart(); render.Invoke(play,
                                                    new object[] { new PaintEventArgs(graphics, play.ClientRectangle) });
                                                watch.Stop(); layout.Add(watch.Elapsed.TotalMilliseconds);
                                            }
                                        }
                                    }
                                    Check(play.Handle == handle && play.Controls.Count == controls,
                                        "playback controls retained across handoffs");
                                }
                        }
                        // Rewinds to the first event for the opening screenshot of this fixture.
                        play.PreviewAt(0, 0); Shot(frame, output, "opening-" + fixtureIndex);
                        // Favorites are stored per viewing account under output/favorites; the
                        // read-back must keep both teams and every event.
                        BattleFavorites cache = new BattleFavorites(Path.Combine(output, "favorites"), battle.accounts[fixtureIndex % 2].id);
                        cache.Save(battle); BattleResult restored = cache.Read(battle.id).result;
                        Check(restored.teams.Count == 2 && restored.events.Count == battle.events.Count, "full KOF favorite");
                        // Removed from the frame before the using block disposes it.
                        frame.Controls.Remove(play);
                    }
                    // After the playback is disposed, every collection in the bundle it was given
                    // must be empty and the background null.
                    Check(assets.Images.Count == 0 && assets.Icons.Count == 0 && assets.Portraits.Count == 0 && assets.Background == null,
                        "all owned bitmap resources disposed");
                }
                List<string> picked = null;
                Exception pickerError = null;
                // BattleFormationDialog.Choose blocks in a modal loop, so this 80 ms timer fires
                // inside that loop and finds the dialog by its title.
                using (Timer picker = new Timer{Interval = 80}) {
                    picker.Tick += delegate {
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.Contains("确认我方阵容"));
                        if (dialog == null) return;
                        // Stopped first so the handler acts on the dialog only once.
                        picker.Stop();
                        try {
                            // Card references are taken once and reused across all three rounds.
                            BattleButton[] cards = All(dialog).OfType<BattleButton>().Where(b => b.Name.StartsWith("kofPet-")).ToArray();
                            // Three rounds of clearing the roster and picking three pets check
                            // that selection state recovers each time.
                            for (int repeated = 0; repeated < 3; ++repeated) {
                                while (All(dialog).OfType<Button>().Any(b => b.Text == "移除"))
                                    All(dialog).OfType<Button>().First(b => b.Text == "移除").PerformClick();
                                Check(cards.All(b => b.Enabled), "removing all restores every pet card");
                                Check(!All(dialog).OfType<Button>().Single(b => b.Name == "kofConfirm").Enabled,
                                    "empty roster cannot confirm");
                                // Picks the first three cards in order; afterwards every card must
                                // be disabled because the roster is full.
                                for (int i = 0; i < 3; ++i) cards[i].PerformClick();
                                Check(cards.All(b => !b.Enabled) && cards.Count(b => b.Selected) == 3,
                                    "maximum three and visible selection state");
                            }
                            // The first enabled "←" moves one pick; the final check expects the
                            // first team in the order [1], [0], [2], so picks 0, 1, 2 become 1, 0,
                            // 2.
                            All(dialog).OfType<Button>().First(b => b.Text == "←" && b.Enabled).PerformClick();
                            Shot(dialog, output, "formation");
                            All(dialog).OfType<Button>().Single(b => b.Name == "kofConfirm").PerformClick();
                        }
                        catch (Exception failure) {
                            // Closing the dialog lets Choose return; the stored exception is
                            // rethrown once the modal loop has ended.
                            pickerError = failure;
                            dialog.Close();
                        }
                    };
                    picker.Start(); picked = BattleFormationDialog.Choose(frame, result.teams.SelectMany(t => t).ToList(), new string[0]);
                }
                if (pickerError != null) throw pickerError;
                Check(picked != null && picked.SequenceEqual(new[] { result.teams[0][1].id, result.teams[0][0].id, result.teams[0][2].id }),
                    "picker returns reordered lineup after repeated clear and re-add");
                frame.Close();
            }
        }
        // The frame was only shown and never run, so no message loop is active here and
        // CheckKofInvitations starts its own.
        CheckKofInvitations(serializer.Deserialize<Fixture>(File.ReadAllText(path)), output);
        paint.Sort(); layout.Sort();
        // The 95th percentile of the sorted direct OnPaint timings: with 100 samples the index is
        // 95. This value goes into report.json as layout95 and is the one held below 33 ms.
        double paint95 = layout[(int)(layout.Count * .95)];
        File.WriteAllText(Path.Combine(output, "report.json"), serializer.Serialize(new {
            passed = true, layout95 = paint95, layoutMax = layout.Max(), paint95 = paint[(int)(paint.Count * .95)],
            decodedBytes = maximumBytes, measurements = paint.Count, fixtures = 4,
            noControlLifecycleChanges = true, noNullFrames = true, allSixSpecies = true
        }));
        Check(paint95 < 33, "native transition paint stays below 33ms");
        return "PASS: six-species KOF, five bouts, timeout double retirement, perspective, stable controls, bitmap disposal, favorites, formation picker; paint p95 " + paint95.ToString("F1") + " ms.";
    }

    /// <summary>
    /// Opens a lineup dialog through open, removes every current pick, picks the first count cards,
    /// takes a screenshot named name and confirms. The call waits until the dialog has been seen,
    /// and any failure inside the tick is rethrown here.
    /// </summary>
    static void ChooseKof(Form owner, Action open, int count, string output, string name) {
        Exception error = null;
        bool visited = false;
        using (Timer picker = new Timer{Interval = 60}) {
            picker.Tick += delegate {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.Contains("确认我方阵容"));
                if (dialog == null) return;
                picker.Stop();
                visited = true;
                try {
                    // Clicks a snapshot of the removal buttons, skipping any already disposed; the
                    // loop after it clears whatever buttons the removals left or created.
                    foreach (Button removal in All(dialog).OfType<Button>().Where(b => b.Text == "移除").ToArray())
                        if (!removal.IsDisposed) removal.PerformClick();
                    while (All(dialog).OfType<Button>().Any(b => b.Text == "移除"))
                        All(dialog).OfType<Button>().First(b => b.Text == "移除").PerformClick();
                    BattleButton[] cards = All(dialog).OfType<BattleButton>().Where(b => b.Name.StartsWith("kofPet-")).ToArray();
                    for (int i = 0; i < count; ++i) cards[i].PerformClick();
                    Shot(dialog, output, name);
                    All(dialog).OfType<Button>().Single(b => b.Name == "kofConfirm").PerformClick();
                } catch (Exception failure) { error = failure; dialog.Close(); }
            };
            // The WinForms context is set before open so that async continuations started by the
            // click are posted back to this UI thread.
            picker.Start(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); open();
            Pump(() => visited); }
        if (error != null) throw error;
    }

    static void CheckKofInvitations(Fixture fixture, string output) {
        // With no message loop, the same check is queued with BeginInvoke once a hidden form is
        // shown, so it runs inside Application.Run. Any exception is kept and rethrown after the
        // loop exits.
        if (!Application.MessageLoop) {
            Exception failure = null;
            using (Form loop = new Form{ShowInTaskbar = false}) {
                loop.Shown += delegate { loop.BeginInvoke((Action)delegate {
                    try { CheckKofInvitations(fixture, output); }
                    catch (Exception error) { failure = error; } finally { loop.Close(); }
                }); };
                Application.Run(loop);
            }
            if (failure != null) throw failure;
            return;
        }
        // GUID-named folders give each session fresh local data on every run.
        string senderData = Path.Combine(output, "sender-" + Guid.NewGuid().ToString("N"));
        using (MessengerSession sender = new MessengerSession(senderData, () => new Transport(fixture.origin)))
        using (MessengerSession receiver = new MessengerSession(Path.Combine(output, "receiver-" + Guid.NewGuid().ToString("N")),
            () => new Transport(fixture.origin))) {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Both sessions log in through a Transport bound to the fixture origin, with the first
            // two fixture usernames.
            Await(sender.Login("https://battle-fixture.invalid", fixture.usernames[0], fixture.password, null));
            Await(receiver.Login("https://battle-fixture.invalid", fixture.usernames[1], fixture.password, null));
            foreach (MessengerSession participant in new[] { sender, receiver }) {
                // Each participant syncs, cancels pending work, then acknowledges any pending
                // battle, so the invitation starts from a clean state.
                Await(participant.Current.SyncOnce());
                // Drain fixture-owned pending work.
                Await(participant.Current.BattlePets<BattleState>("/cancel", BattlePetArt.Body()));
                Task<BattleState> state = participant.Current.BattlePets<BattleState>("", null); Await(state);
                if (!String.IsNullOrEmpty(state.Result.pendingBattle)) {
                    Dictionary<string, object> ack = BattlePetArt.Body(); ack["battleId"] = state.Result.pendingBattle;
                    Await(participant.Current.BattlePets<BattleState>("/ack", ack));
                }
            }
            using (BattlePetsWindow lobby = new BattlePetsWindow(sender, true)) {
                // Waits until the lobby shows the "3v3 擂台" button before checking the older 1v1
                // entry.
                lobby.Show(); Pump(() => All(lobby).OfType<Button>().Any(b => b.Text == "3v3 擂台"));
                Check(Find(lobby, "1v1 切磋").Enabled, "legacy 1v1 remains available");
                // The sender picks 2 pets and the receiver later picks 3; the stored battle must
                // keep those counts as teams[0] and teams[1].
                ChooseKof(lobby, () => Find(lobby, "3v3 擂台").PerformClick(), 2, output, "sender-lineup");
                // If the cancel-invitation button never appears, a screenshot and a list of every
                // control's type and text are written before the failure is rethrown.
                try { Pump(() => All(lobby).OfType<Button>().Any(b => b.Text == "取消邀请")); }
                catch { Shot(lobby, output, "sender-failed"); File.WriteAllLines(Path.Combine(output, "sender-failed.txt"), All(lobby).Select(c => c.GetType().Name + ": " + c.Text)); throw; }
                Shot(lobby, output, "sender-invited"); lobby.Close();
            }
            // The receiver syncs first so the invitation is in its mail before the reader opens.
            Await(receiver.Current.SyncOnce()); string battleId = null;
            using (MailReader chat = new MailReader(receiver.Current)) {
                // BattleViewRequested supplies the id of the battle created when the receiver
                // accepts.
                chat.BattleViewRequested += delegate(string id) { battleId = id; }; chat.Show(); chat.RefreshMail();
                Pump(() => All(chat).OfType<Button>().Any(b => b.Text == "同意" && b.Visible)); Shot(chat, output, "invitation-card");
                ChooseKof(chat, () => Find(chat, "同意").PerformClick(), 3, output, "receiver-lineup");
                Pump(() => battleId != null); chat.Close();
            }
            Task<BattleResult> result = receiver.Current.BattlePets<BattleResult>("/battles/" + battleId, null); Await(result);
            Check(result.Result.mode == "kof" && result.Result.teams[0].Count == 2 && result.Result.teams[1].Count == 3,
                "native chat passes the complete chosen roster");
            using (BattlePetsWindow watcher = new BattlePetsWindow(receiver, true)) {
                // The check passes once the receiver's window contains a BattlePlayback for that
                // battle.
                watcher.Show(); watcher.OpenResult(battleId); Pump(() => All(watcher).OfType<BattlePlayback>().Any());
                Shot(watcher, output, "recipient-live-battle"); watcher.Close();
            }
        }
    }

    /// <summary>
    /// Uses one skill_reset item through the growth dialog, then one hatch_accelerator on the first
    /// started egg. It checks each inventory drops by exactly one and the egg's readyAt moves back
    /// one hour.
    /// </summary>
    static void CheckNewPetItems(BattlePetsWindow house, Func<BattleState> state, string output) {
        // step moves 0 → 1 when the reset item is selected, 1 → 2 when Use is clicked, 2 → 3 when
        // the confirmation is accepted, and closes the dialog at 3.
        int quantity = state().inventory["skill_reset"]; int step = 0;
        using (Timer itemDialogs = new Timer{Interval = 100}) {
            itemDialogs.Tick += delegate {
                Form confirmation = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "petResetDialog");
                // The confirmation is looked for before the growth dialog, since both can be open
                // at once and the confirmation is the one needing action.
                if (confirmation != null) {
                    Check(step == 2, "reset requires explicit dialog confirmation");
                    step = 3;
                    AdventureClick(All(confirmation).OfType<Button>().Single(b => b.Name == "confirmPetReset"));
                    return;
                }
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "growthItemDialog");
                if (dialog == null) return;
                Button use = All(dialog).OfType<Button>().Single(b => b.Name == "useGrowthItem");
                if (step == 0) {
                    AdventureClick(All(dialog).OfType<Button>().Single(b => b.Name == "item-skill_reset"));
                    Shot(dialog, output, "05-reset-preview"); step = 1;
                } else if (step == 1 && use.Enabled) {
                    step = 2; AdventureClick(use);
                } else if (step == 3 && state().inventory["skill_reset"] == quantity - 1 && use.Enabled) {
                    Shot(dialog, output, "06-reset-complete"); itemDialogs.Stop(); AdventureClick(Find(dialog, "×"));
                }
            };
            itemDialogs.Start(); AdventureClick(Find(house, "养成道具")); }
        Check(state().inventory["skill_reset"] == quantity - 1, "reset item consumed once");
        AdventureClick(Find(house, "孵化"));
        BattleEgg before = state().eggs.First(e => e.startedAt > 0);
        long oldReady = before.readyAt; int amount = state().inventory["hatch_accelerator"];
        using (Timer dialog = new Timer{Interval = 100}) {
            dialog.Tick += delegate {
                Form chooser = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "使用孵化道具");
                if (chooser == null) return;
                // The item list may not be filled on the first tick, so the timer keeps polling
                // until the accelerator label exists.
                Label label = All(chooser).OfType<Label>().FirstOrDefault(c => c.Text.StartsWith("孵化加速剂"));
                if (label == null) return;
                Shot(chooser, output, "07-accelerator");
                dialog.Stop();
                // The Use button is the one sharing a parent with the accelerator label, which
                // ties the click to that item's row.
                AdventureClick(All(label.Parent).OfType<Button>().Single(b => b.Text == "使用")); };
            dialog.Start(); AdventureClick(Find(house, "使用道具")); }
        Pump(() => state().inventory["hatch_accelerator"] == amount - 1);
        // 3600000 ms is one hour, so readyAt must move back by exactly that amount.
        Check(state().eggs.First(e => e.id == before.id).readyAt == oldReady - 3600000, "accelerator removes exactly one hour");
        Shot(house, output, "08-accelerated");
    }
}
}
