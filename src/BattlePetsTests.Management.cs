/*
 * Drives the pet-house and battle windows end to end against the fixture's origin, failing by
 * exception and returning a PASS summary when every check holds. Each Run method reads a JSON
 * Fixture from the path in BATTLE_TEST_CONNECTION, makes an output folder beside that file and
 * logs a fresh MessengerSession in. It then clicks through a BattlePetsWindow, checking the
 * control tree and writing screenshots. Pump, Await, All, Find and Check are the shared helpers;
 * every wait spins the WinForms message loop on the calling thread instead of blocking it. Dialog
 * steps arm an 80 ms timer before the click that opens the dialog, and the tick handler fills in
 * and submits it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    static partial class BattlePetsTests
    {
        /// <summary>
        /// Measures pet-house responsiveness and checks that the pet view reuses one BattleScene
        /// and its native handle across tab switches, skill clicks, polling and hide/show. It then
        /// opens a battle result in a second window, one per using block, both sharing the same
        /// session.
        /// </summary>
        internal static string RunPerformance()
        {
            var connectionFile = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            var fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(connectionFile));
            // Output goes in a sibling folder of the connection file, and battle.json is read from
            // that same folder later on.
            var output = Path.Combine(Path.GetDirectoryName(connectionFile), "native-performance");
            Directory.CreateDirectory(output);
            // A new 32-hex-digit Guid names the profile folder, so each run starts from an empty
            // profile instead of reusing an earlier run's state.
            using (var session = new MessengerSession(Path.Combine(output, "profile-" + Guid.NewGuid().ToString("N")), () => new Transport(fixture.origin)))
            {
                Await(session.Login("https://battle-fixture.invalid", fixture.usernames[0], fixture.password, null));
                using (var house = new BattlePetsWindow(session, false))
                {
                    house.Show();
                    // The pet-house is treated as loaded once any control carries this heading
                    // text.
                    Func<bool> loaded = () => All(house).Any(c => c.Text == "我的宠物蛋");
                    Pump(loaded);
                    Find(house, "宠物").PerformClick();
                    Application.DoEvents();
                    // Single throws if the pet tab built zero or several scenes, so this also
                    // asserts that there is exactly one.
                    var scene = All(house).OfType<BattleScene>().Single();
                    var nativeHandle = scene.Handle;
                    var nameBefore = All(house).Single(c => c.Name == "petDisplayName");
                    // Labels repeat on purpose: returning to a tab already visited must reuse the
                    // scene rather than rebuild it.
                    foreach (var label in new[] { "属性", "资质", "技能", "属性", "技能" })
                    {
                        Find(house, label).PerformClick();
                        Application.DoEvents();
                        Check(ReferenceEquals(scene, All(house).OfType<BattleScene>().Single()) && scene.Handle == nativeHandle, "pet tabs retain scene and native image handle");
                    }
                    // Skill buttons are picked out by shape: a string Tag, an icon and a width of
                    // exactly 112, and only while the session has a current user.
                    var skills = All(house).OfType<BattleButton>().Where(b => b.Tag is string && session.Current != null && b.Icon != null && b.Size.Width == 112).ToArray();
                    Check(skills.Length > 0, "skill buttons available");
                    var clicks = new List<double>();
                    for (int i = 0; i < 30; i++)
                    {
                        var clock = Stopwatch.StartNew();
                        // Cycles through the skills; with 4 buttons, 30 clicks hit each one 7 or 8
                        // times. Each sample spans the click plus one DoEvents pass.
                        skills[i % skills.Length].PerformClick();
                        Application.DoEvents();
                        clicks.Add(clock.Elapsed.TotalMilliseconds);
                        // Checking the first skill button, not the one clicked, shows that a later
                        // selection did not dispose and replace the button row.
                        Check(!skills[0].IsDisposed && scene.Handle == nativeHandle, "skill selection preserves controls");
                    }
                    Steady(house, output, "pets");
                    Check(ReferenceEquals(nameBefore, All(house).Single(c => c.Name == "petDisplayName")), "poll retains pet header");
                    Shot(house, output, "pets-retained");
                    house.Hide();
                    // Stays hidden for 2.2 seconds before restoring, and the scene must not be
                    // disposed in that time.
                    Await(Task.Delay(2200));
                    Check(!scene.IsDisposed, "hidden house keeps its view without rebuilding");
                    house.Show();
                    Application.DoEvents();
                    Check(scene.Handle == nativeHandle, "restored house reuses scene");
                    // Sorting lets the median be read at index Count / 2 (index 15 of 30, the
                    // upper of the two middle values) and the maximum as the last element.
                    clicks.Sort();
                    File.WriteAllText(Path.Combine(output, "timings.json"), MessengerStore.Json().Serialize(new {
                        skillSelectMedianMs=clicks[clicks.Count / 2], skillSelectMaxMs=clicks.Last(),
                        pollGenerationZeroGrowth=true, retainedPetHeaderAndImage=true
                    }));
                }
                // The second argument is true here, unlike the pet house; this window shows battle
                // results.
                using (var battle = new BattlePetsWindow(session, true))
                {
                    battle.Show();
                    battle.OpenResult(fixture.battleId);
                    Pump(() => All(battle).OfType<BattlePlayback>().Any());
                    var playback = All(battle).OfType<BattlePlayback>().Single();
                    // The saved replay is read straight from disk so the event index used below
                    // matches what the window plays back.
                    var result = MessengerStore.Json().Deserialize<BattleResult>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(connectionFile), "battle.json")));
                    // The first attack or cast event is previewed at 0, 450 and 900 ms, one
                    // screenshot each.
                    var action = result.events.FindIndex(e => e.type == "attack" || e.type == "cast");
                    Check(action >= 0, "battle has an action");
                    foreach (var time in new[] { 0, 450, 900 })
                    {
                        playback.PreviewAt(action, time);
                        Shot(battle, output, "battle-" + time);
                    }
                    Check(playback.Handle != IntPtr.Zero, "battle rendering works after pet house lifecycle");
                }
            }
            return "PASS: pet scene/handles retained across tabs, skill-only updates, stable polling, hide/restore and combat rendering.";
        }

        /// <summary>
        /// Exercises renaming and releasing the selected pet through their dialogs, including input
        /// validation, cancelling, header layout at the smallest width, and whether the release
        /// persists once a new window is opened.
        /// </summary>
        internal static string RunManagement()
        {
            var file = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            var output = Path.Combine(Path.GetDirectoryName(file), "native-management");
            Directory.CreateDirectory(output);
            var fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            using (var session = new MessengerSession(Path.Combine(output, "profile-" + Guid.NewGuid().ToString("N")), () => new Transport(fixture.origin)))
            {
                Await(session.Login("https://battle-fixture.invalid", fixture.usernames[0], fixture.password, null));
                // The timer handlers and async work below expect a WinForms synchronization
                // context on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                using (var house = new BattlePetsWindow(session, false))
                {
                    house.Show();
                    AdventureClick(Find(house,"宠物"));
                    Pump(() => All(house).Any(c => c.Name == "renamePet"));
                    // The window's private state field is read by reflection. The lambda reads it
                    // again on every call, so state() always returns whatever value is current,
                    // even after the window swaps the object.
                    var stateField = typeof(BattlePetsWindow).GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
                    Func<BattleState> state = () => (BattleState)stateField.GetValue(house);
                    // The pet selected on entry is the one renamed and later released; its id
                    // identifies it after the name changes.
                    BattlePet original = state().pets.First(p => p.id == state().selected);
                    int count = state().pets.Count;
                    bool renamed = false, cancelled = false, released = false;
                    using (var wait = new System.Windows.Forms.Timer { Interval = 80 })
                    {
                        // The handler polls every 80 ms for the open rename dialog. It stops the
                        // timer as soon as the dialog is found, so it acts only once.
                        wait.Tick += (_, __) =>
                        {
                            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "renamePetDialog");
                            if (dialog == null)
                                return;
                            wait.Stop();
                            var input = All(dialog).OfType<TextBox>().Single(c => c.Name == "petManagementInput");
                            var save = All(dialog).OfType<Button>().Single(c => c.Name == "petManagementSubmit");
                            // The name length limit is probed on both sides: eight characters must
                            // disable Save, a whitespace-only name must too, and seven characters
                            // must enable it.
                            input.Text = "一二三四五六七八";
                            Check(!save.Enabled, "eight characters blocked");
                            input.Text = "  ";
                            Check(!save.Enabled, "empty name blocked");
                            input.Text = "一二三四五六七";
                            Check(save.Enabled, "seven characters accepted");
                            Shot(dialog, output, "01-rename-dialog");
                            renamed = true;
                            AdventureClick(save);
                        };
                        // The timer starts before the click so the handler is already running when
                        // the click opens the dialog; the renamed flag afterwards proves the
                        // handler ran.
                        wait.Start(); AdventureClick(Find(house, "改名"));
                    }
                    Check(renamed, "rename dialog shown");
                    // Waits until the renamed name shows up in the window state before checking
                    // the header label.
                    Pump(() => state().pets.First(p => p.id == original.id).name == "一二三四五六七");
                    Check(All(house).Any(c => c.Name == "petDisplayName" && c.Text == "一二三四五六七"), "updated display name");
                    Shot(house, output, "02-renamed");
                    // At width 580 the name label's right edge must not pass the rename button's
                    // left edge; width 640 is restored afterwards.
                    house.Width = 580;
                    var nameLabel = All(house).Single(c => c.Name == "petDisplayName");
                    var renameButton = All(house).Single(c => c.Name == "renamePet");
                    Check(nameLabel.Right <= renameButton.Left, "name and actions do not overlap at minimum width");
                    Shot(house, output, "03-compact");
                    house.Width = 640;
                    using (var wait = new System.Windows.Forms.Timer { Interval = 80 })
                    {
                        wait.Tick += (_, __) =>
                        {
                            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "releasePetDialog");
                            if (dialog == null)
                                return;
                            wait.Stop();
                            var input = All(dialog).OfType<TextBox>().Single(c => c.Name == "petManagementInput");
                            var submit = All(dialog).OfType<Button>().Single(c => c.Name == "petManagementSubmit");
                            Check(!submit.Enabled, "release starts disabled");
                            // The correct phrase followed by a trailing space must leave Release
                            // disabled, so the check needs an exact match with no trimming.
                            input.Text = "你快滚吧 ";
                            Check(!submit.Enabled, "confirmation must match exactly");
                            Shot(dialog, output, "04-release-disabled");
                            // Cancel is pressed here, so the pet count read before the dialog must
                            // be unchanged.
                            cancelled = true; AdventureClick(Find(dialog, "取消"));
                        };
                        wait.Start(); AdventureClick(Find(house, "放生"));
                    }
                    Check(cancelled && state().pets.Count == count, "cancel retains pet");
                    using (var wait = new System.Windows.Forms.Timer { Interval = 80 })
                    {
                        wait.Tick += (_, __) =>
                        {
                            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "releasePetDialog");
                            if (dialog == null)
                                return;
                            wait.Stop();
                            var input = All(dialog).OfType<TextBox>().Single(c => c.Name == "petManagementInput");
                            // This time the exact phrase is typed, with no trailing space, which
                            // must enable submit before it is clicked.
                            input.Text = "你快滚吧";
                            var submit = All(dialog).OfType<Button>().Single(c => c.Name == "petManagementSubmit");
                            Check(submit.Enabled, "correct phrase enables release");
                            Shot(dialog, output, "05-release-confirm");
                            released = true; AdventureClick(submit);
                        };
                        wait.Start(); AdventureClick(Find(house, "放生"));
                    }
                    Check(released, "release confirmation shown");
                    // Success means the count drops by one, the released id is gone and the
                    // selection has moved to a pet that still exists.
                    Pump(() => state().pets.Count == count - 1);
                    Check(!state().pets.Any(p => p.id == original.id) && state().pets.Any(p => p.id == state().selected), "released pet removed, selection remains valid");
                    Shot(house, output, "06-released");
                    house.Close();
                }
                // A second window on the same session must not show the renamed pet again, since
                // that pet was released.
                using (var house = new BattlePetsWindow(session, false))
                {
                    house.Show(); AdventureClick(Find(house, "宠物")); Pump(() => All(house).Any(c => c.Name == "renamePet"));
                    Check(!All(house).Any(c => c.Name == "petDisplayName" && c.Text == "一二三四五六七"), "release survives window restart");
                    house.Close();
                }
            }
            return "PASS: seven-character rename, persistence, header layout, exact typed confirmation, cancel, release and selection fallback";
        }

        /// <summary>
        /// Alternates DoEvents, the condition and a 15 ms sleep until the condition is true or 15
        /// seconds have passed; it then throws "Battle UI timeout". The condition is always checked
        /// at least once, and only after events have been processed.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var limit = DateTime.UtcNow.AddSeconds(15);
            do
            {
                Application.DoEvents();
                if (done())
                    return;
                Thread.Sleep(15);
            } while (DateTime.UtcNow < limit);

            throw new Exception("Battle UI timeout");
        }

        /// <summary>
        /// Pumps messages until the task completes so continuations posted to this UI thread can
        /// run, then GetResult rethrows the task's own exception, not an AggregateException.
        /// </summary>
        static void Await(Task task)
        {
            Pump(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Yields the control itself and then all of its descendants depth-first in pre-order, so
        /// the search also covers controls that are not direct children.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            yield return c;
            foreach (Control child in c.Controls)
                foreach (var item in All(child))
                    yield return item;
        }

        /// <summary>
        /// Only visible buttons whose text matches exactly are considered; First throws if none
        /// match.
        /// </summary>
        static Button Find(Control c, string text) { return All(c).OfType<Button>().First(b => b.Text == text && b.Visible); }

        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }

        /// <summary>
        /// Makes parsed JSON comparable by text: each dictionary becomes an ordinally sorted
        /// dictionary and each non-string sequence becomes an array, with both handled recursively.
        /// For example, {b:1,a:[{d:2,c:3}]} serializes as {a:[{c:3,d:2}],b:1}. Strings are left out
        /// of the array case because they enumerate as characters.
        /// </summary>
        static object Stable(object value)
        {
            var obj = value as System.Collections.Generic.IDictionary<string, object>;
            if (obj != null)
            {
                var ordered = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in obj)
                    ordered[pair.Key] = Stable(pair.Value);
                return ordered;
            }
            var array = value as System.Collections.IEnumerable;
            return array != null && !(value is string) ? array.Cast<object>().Select(Stable).ToArray() : value;
        }

        /// <summary>
        /// Checks that BattlePerspective.ForOwner mirrors a replay for the second account without
        /// changing the source, then checks attack motion timing with BattleMotion and takes
        /// before-hit, hit and return screenshots.
        /// </summary>
        static void CheckBattleMotion(Form battle, BattleResult result, string output)
        {
            var serializer = MessengerStore.Json();
            // The replay is round-tripped through JSON and normalised with Stable, giving a
            // snapshot that is compared again once the perspective has been built.
            var before = serializer.Serialize(Stable(serializer.DeserializeObject(serializer.Serialize(result))));
            var mine = BattlePerspective.ForOwner(result, result.accounts[1].id);
            Check(mine.accounts[0].id == result.accounts[1].id && mine.pets[0].id == result.pets[1].id, "receiver is always on left");
            // Side indices flip (0 becomes 1 and 1 becomes 0) while negative values stay
            // unchanged; a winner of 0 should read 1 in the mirrored view.
            Check(mine.winner == (result.winner < 0 ? result.winner : 1 - result.winner), "winner follows perspective");
            for (int i = 0; i < result.events.Count; i++)
            {
                var source = result.events[i];
                var view = mine.events[i];
                Check(view.actor == (source.actor < 0 ? source.actor : 1 - source.actor) && view.target == (source.target < 0 ? source.target : 1 - source.target), "event participants follow perspective");
                // The per-side state arrays are swapped as well, so the mirrored hp at index 0
                // equals the source's at index 1, and likewise for mp.
                Check(view.state[0].hp == source.state[1].hp && view.state[1].mp == source.state[0].mp, "health and magic follow perspective");
            }
            Check(serializer.Serialize(Stable(serializer.DeserializeObject(serializer.Serialize(result)))) == before, "local view never mutates saved replay");
            var playback = All(battle).OfType<BattlePlayback>().Single();
            int hit = result.events.FindIndex(item => item.type == "attack");
            // The index must be above zero because the state before the hit is read from the event
            // just before it.
            Check(hit > 0, "fixture has a physical hit");
            var current = result.events[hit];
            var previousState = result.events[hit - 1].state;
            foreach (int time in new[] { 480, 720 })
            {
                var pose = BattleMotion.Pose(current, current.actor, 450, previousState, current.state, time, null);
                var target = BattleMotion.Pose(current, current.target, 450, previousState, current.state, time, null);
                // At 480 and 720 ms the attacker and target should be 64 units apart on X, within
                // 0.01.
                Check(Math.Abs(Math.Abs(pose.X - target.X) - 64) < 0.01, "physical attack reaches target");
                // The checks here treat 450 as the moment of contact: given 449, the target must
                // still be idle.
                Check(BattleMotion.Pose(current, current.target, 449, previousState, current.state, time, null).Action == "idle", "no hit reaction before impact");
                // Given 1150, the attacker's X must equal time scaled by 0.32 for side 0 or 0.68
                // otherwise; for time 480 on side 0 that is 153.6.
                Check(BattleMotion.Pose(current, current.actor, 1150, previousState, current.state, time, null).X == time * (current.actor == 0 ? 0.32 : 0.68), "attacker returns to origin");
            }
            // Health keeps its starting value of 100 until the 450 mark and must be strictly
            // between 60 and 100 at 540.
            Check(BattleMotion.Health(100, 60, 449, 450, false) == 100, "health stays until contact");
            Check(BattleMotion.Health(100, 60, 540, 450, false) > 60 && BattleMotion.Health(100, 60, 540, 450, false) < 100, "health eases after hit");
            playback.PreviewAt(hit, 449);
            Shot(battle, output, "13-before-hit");
            playback.PreviewAt(hit, 520);
            Shot(battle, output, "14-hit-feedback");
            playback.PreviewAt(hit, 1020);
            Shot(battle, output, "15-return");
        }

        /// <summary>
        /// Runs the hatch-result checks, writing their screenshots to the native-hatch-result
        /// folder.
        /// </summary>
        internal static string RunHatchResult()
        {
            var file=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            var fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            var output=Path.Combine(Path.GetDirectoryName(file),"native-hatch-result");Directory.CreateDirectory(output);
            CheckHatchReveal(fixture,output);
            return "PASS: hatch result stats, six aptitude bars, skills and descriptions, compact layout, polling persistence and next egg";
        }
        static void CheckHatchReveal(Fixture fixture,string output)
        {
            // Logs in with the third fixture account, which is expected to have an egg ready to
            // claim.
            using(var session=new MessengerSession(Path.Combine(output,"newborn-"+Guid.NewGuid().ToString("N")),()=>new Transport(fixture.origin)))
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Await(session.Login("https://battle-fixture.invalid",fixture.usernames[2],fixture.password,null));
                using(var house=new BattlePetsWindow(session,false))
                {
                    // The synchronization context is set again right before each click that starts
                    // async work.
                    house.Show();Pump(()=>All(house).OfType<Button>().Any(b=>b.Text=="领取宠物"));SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());Find(house,"领取宠物").PerformClick();
                    // Waiting also requires the window's single top-level FlowLayoutPanel to be
                    // enabled again, so checks do not run while it is disabled.
                    Pump(()=>All(house).Any(c=>c.Name=="hatchReveal")&&house.Controls.OfType<FlowLayoutPanel>().Single().Enabled);
                    var reveal=All(house).Single(c=>c.Name=="hatchReveal");
                    Check(All(reveal).Count(c=>c.Name.StartsWith("hatchStat-"))==6,"six combat attributes on hatch result");
                    Check(All(reveal).OfType<BattleAptitudeBar>().Count()==6,"six aptitude bars on hatch result");
                    var skills=All(reveal).OfType<BattleButton>().Where(c=>c.Name.StartsWith("hatchSkill-")).ToArray();
                    // At least one birth skill is required, and at least one of them must carry
                    // the talent flag.
                    Check(skills.Length>=1&&skills.Any(c=>c.Talent),"birth skills and talent badge");
                    AdventureClick(skills.Last());
                    // Clicking the last skill must put a description into the detail label that
                    // begins with that skill's button text.
                    Check(All(reveal).Single(c=>c.Name=="hatchSkillDetail").Text.StartsWith(skills.Last().Text),"click skill shows its description");
                    Shot(house,output,"16-hatch-reveal");
                    // At a client size of 580x740 the main panel must not show a horizontal
                    // scrollbar.
                    house.ClientSize=new Size(580,740);Shot(house,output,"16-hatch-compact");
                    Check(!house.Controls.OfType<FlowLayoutPanel>().Single().HorizontalScroll.Visible,"compact hatch result has no horizontal overflow");
                    // The reveal must still be present after the Steady step at normal size, so
                    // polling has not discarded it.
                    house.ClientSize=new Size(640,820);Steady(house,output,"newborn");
                    Check(All(house).Any(c=>c.Name=="hatchReveal"),"newborn survives polls");
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());Find(house,"开始孵化").PerformClick();
                    // Starting the next hatch must remove the reveal and show the egg-care button.
                    Pump(()=>!All(house).Any(c=>c.Name=="hatchReveal")&&All(house).OfType<Button>().Any(b=>b.Text=="温养"));Shot(house,output,"17-next-egg");
                }
            }
        }
    }
}
