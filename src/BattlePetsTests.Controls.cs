/*
 * Drives the battle-pet window and battle playback control end to end against a fixture file named
 * by BATTLE_TEST_CONNECTION, and saves screenshots into a native-controls folder beside that file.
 * One logged-in MessengerSession is shared by every window opened in turn: the point-reset flow,
 * playback speed persistence across two windows, an adventure battle, and a standalone playback
 * whose skip permission comes from a delegate that can be flipped. Each confirmation or item
 * dialog is handled by a WinForms timer that is started before the click that opens the dialog and
 * polls Application.OpenForms by form name. The window's private state is read by reflection so
 * the checks can compare inventory and pet points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PowerDesktop
{
    internal static partial class BattlePetsTests
    {
        internal static string RunControls()
        {
            // The variable must hold the fixture path; that file's directory also supplies
            // battle.json and receives the output folder.
            string input = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            string output = Path.Combine(Path.GetDirectoryName(input), "native-controls");
            Directory.CreateDirectory(output);
            Fixture fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(input));
            // A new GUID-named profile directory per run keeps persisted settings, such as
            // playback speed, from carrying over from earlier runs.
            string directory = Path.Combine(output, "profile-" + Guid.NewGuid().ToString("N"));
            // The session gets its HTTP handlers from this factory, so each one is a Transport
            // built from fixture.origin, while the login URL uses the reserved .invalid domain.
            Func<HttpMessageHandler> transport = delegate { return new Transport(fixture.origin); };
            using (MessengerSession session = new MessengerSession(directory, transport))
            {
                Await(session.Login("https://battle-fixture.invalid", fixture.usernames[0], fixture.password, null));
                // This is set after the login await and before any window is created, so work
                // started later on this thread posts back through the WinForms context.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                using (BattlePetsWindow window = new BattlePetsWindow(session, false))
                {
                    window.Show();
                    // Pump is given the condition that must hold before the next click, because
                    // the buttons appear only after the window has loaded.
                    Pump(() => All(window).OfType<Button>().Any(button => button.Text == "宠物"));
                    AdventureClick(Find(window, "宠物"));
                    Pump(() => All(window).OfType<Button>().Any(button => button.Text == "属性"));
                    AdventureClick(Find(window, "属性"));
                    // The field is private, so reflection reads it. The delegate reads it again on
                    // every call, so later checks see the object the window holds at that moment.
                    FieldInfo field = typeof(BattlePetsWindow).GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
                    Func<BattleState> state = delegate { return (BattleState)field.GetValue(window); };
                    BattlePet pet = state().pets.First(candidate => candidate.id == state().selected);
                    int itemCount = state().inventory["point_reset"];
                    int originalAllocated = pet.allocated.Values.Sum();
                    int originalFree = pet.freePoints;
                    // A pet with no allocated points would leave nothing to refund. So one
                    // strength point is allocated through the API, the window is refreshed, and
                    // the baseline values are taken again from the refreshed pet.
                    if (originalAllocated == 0)
                    {
                        Dictionary<string, object> allocation = new Dictionary<string, object>();
                        // Each allocation request carries a fresh GUID as its requestId.
                        allocation["requestId"] = Guid.NewGuid().ToString("D");
                        allocation["petId"] = pet.id;
                        allocation["points"] = new Dictionary<string, int>
                        {
                            { "constitution", 0 }, { "magic", 0 }, { "strength", 1 },
                            { "endurance", 0 }, { "agility", 0 }
                        };
                        Await(session.Current.BattlePets<BattleState>("/allocate", allocation));
                        AdventureClick(Find(window, "刷新"));
                        Pump(() => state().pets.First(candidate => candidate.id == pet.id).allocated.Values.Sum() > 0);
                        pet = state().pets.First(candidate => candidate.id == pet.id);
                        originalAllocated = pet.allocated.Values.Sum();
                        originalFree = pet.freePoints;
                    }
                    Check(originalAllocated > 0, "allocated fixture points");

                    // In the cancel pass, the timer photographs the confirmation and presses
                    // cancel. The check after the block then requires the point_reset count to be
                    // unchanged.
                    using (Timer timer = new Timer { Interval = 60 })
                    {
                        timer.Tick += delegate
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Name == "pointResetConfirm");
                            if (dialog == null) return;
                            timer.Stop();
                            Shot(dialog, output, "01-confirm-reset");
                            AdventureClick(Find(dialog, "取消"));
                        };
                        timer.Start();
                        AdventureClick(Find(window, "重置加点"));
                    }
                    Check(state().inventory["point_reset"] == itemCount, "cancel preserves item");

                    // In the confirm pass, the same dialog is accepted. The wait below requires
                    // exactly one item to be consumed and the skills button to be enabled again.
                    using (Timer timer = new Timer { Interval = 60 })
                    {
                        timer.Tick += delegate
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Name == "pointResetConfirm");
                            if (dialog == null) return;
                            timer.Stop();
                            AdventureClick(Find(dialog, "确认重置"));
                        };
                        timer.Start();
                        AdventureClick(Find(window, "重置加点"));
                    }
                    Pump(() => state().inventory["point_reset"] == itemCount - 1 &&
                        All(window).OfType<Button>().Any(button => button.Text == "技能" && button.Enabled));
                    // The refund must equal what was allocated. For example, with 4 free and 1
                    // allocated, the pet must end with 5 free points.
                    Check(state().pets.First(candidate => candidate.id == pet.id).freePoints == originalFree + originalAllocated, "refund only allocated points");
                    // Once the allocation is empty, the reset button must be disabled.
                    Check(!Find(window, "重置加点").Enabled, "empty allocation blocked");
                    Shot(window, output, "02-reset-finished");

                    AdventureClick(Find(window, "技能"));
                    // The tick handler sets this flag, so the check after the block proves the
                    // dialog actually appeared rather than the timer never firing.
                    bool itemSeen = false;
                    using (Timer timer = new Timer { Interval = 60 })
                    {
                        timer.Tick += delegate
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Name == "growthItemDialog");
                            if (dialog == null) return;
                            timer.Stop();
                            itemSeen = true;
                            // After combo entry 4 is chosen, the dialog must list item-point_reset
                            // and keep useGrowthItem disabled, because the selected pet now has no
                            // allocated points.
                            All(dialog).OfType<ComboBox>().Single().SelectedIndex = 4;
                            Check(All(dialog).Any(control => control.Name == "item-point_reset"), "reset item filter");
                            Check(!All(dialog).OfType<Button>().Single(button => button.Name == "useGrowthItem").Enabled, "item cannot reset twice");
                            Shot(dialog, output, "03-reset-item");
                            dialog.Close();
                        };
                        timer.Start();
                        AdventureClick(Find(window, "养成道具"));
                    }
                    Check(itemSeen, "reset item dialog opened");

                    // A second pet that still has allocated points is required; First throws if
                    // the fixture has none.
                    BattlePet second = state().pets.First(candidate => candidate.id != pet.id && candidate.allocated.Values.Sum() > 0);
                    AdventureClick(Find(window, second.name));
                    // The stage values run as follows: 0 means the item dialog is open and the
                    // filter gets set; 1 means waiting for useGrowthItem to enable and then
                    // clicking it; 2 means waiting for the confirmation; 3 means confirmed and
                    // waiting for the inventory to drop; 4 means done.
                    int stage = 0;
                    using (Timer timer = new Timer { Interval = 60 })
                    {
                        timer.Tick += delegate
                        {
                            Form confirm = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Name == "pointResetConfirm");
                            // The confirmation is looked for first, because it opens while the
                            // item dialog is still open, and the dialog branch would otherwise
                            // return early.
                            if (confirm != null && stage == 2)
                            {
                                stage = 3;
                                AdventureClick(Find(confirm, "确认重置"));
                                return;
                            }
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Name == "growthItemDialog");
                            if (dialog == null) return;
                            if (stage == 0)
                            {
                                All(dialog).OfType<ComboBox>().Single().SelectedIndex = 4;
                                stage = 1;
                            }
                            else if (stage == 1 && All(dialog).OfType<Button>().Single(b => b.Name == "useGrowthItem").Enabled)
                            {
                                stage = 2;
                                AdventureClick(All(dialog).OfType<Button>().Single(button => button.Name == "useGrowthItem"));
                            }
                            else if (stage == 3 && state().inventory["point_reset"] == itemCount - 2)
                            {
                                stage = 4;
                                timer.Stop();
                                Shot(dialog, output, "06-reset-from-item");
                                dialog.Close();
                            }
                        };
                        timer.Start();
                        AdventureClick(Find(window, "养成道具"));
                    }
                    // Both conditions must hold: the stage machine finished, and the second pet's
                    // allocations are gone.
                    Check(stage == 4 && state().pets.First(candidate => candidate.id == second.id).allocated.Values.Sum() == 0, "nested item reset completes and consumes once");
                    window.Close();
                }

                // The loop makes two passes over one session. Pass 0 clicks the ×1 speed button
                // and expects 2 in the profile. Pass 1 opens a new window and expects the ×2
                // caption restored from that profile.
                for (int speed = 0; speed < 2; speed++)
                {
                    using (BattlePetsWindow window = new BattlePetsWindow(session, true))
                    {
                        window.Show();
                        window.OpenResult(fixture.battleId);
                        Pump(() => All(window).OfType<BattlePlayback>().Any());
                        All(window).OfType<BattlePlayback>().Single();
                        // The skip button shows the no-permission caption and must be disabled for
                        // this account.
                        Check(!Find(window, "暂无权限").Enabled, "ordinary player cannot skip");
                        if (speed == 0)
                        {
                            AdventureClick(Find(window, "速度 ×1"));
                            Check(BattlePlaybackSettings.Read(session.Current.ProfileDirectory) == 2, "speed persisted to profile");
                        }
                        else
                        {
                            Check(All(window).OfType<Button>().Any(button => button.Text == "速度 ×2"), "new battle restores speed");
                        }
                        Shot(window, output, "04-battle-speed-" + speed);
                        window.Close();
                    }
                }

                using (BattlePetsWindow window = new BattlePetsWindow(session, true))
                {
                    window.Show();
                    Pump(() => All(window).OfType<Control>().Any(control => control.Name == "adventureEntry"));
                    AdventureClick(Find(window, "进入探险"));
                    AdventureClick(Find(window, "开始探险"));
                    Pump(() => All(window).OfType<Control>().Any(control => control.Name == "adventureChallenge"));
                    // The continue-challenge box is cleared before the challenge is clicked.
                    All(window).OfType<CheckBox>().Single(control => control.Text == "继续挑战").Checked = false;
                    AdventureClick(All(window).OfType<Button>().Single(button => button.Name == "adventureChallenge"));
                    Pump(() => All(window).OfType<BattlePlayback>().Any());
                    Check(!Find(window, "暂无权限").Enabled, "adventure uses normal permission");
                    // During a live adventure battle, the return button must also be disabled, so
                    // it cannot serve as a skip.
                    Check(!Find(window, "返回对战").Enabled, "live adventure return cannot skip");
                    Check(All(window).OfType<Button>().Any(button => button.Text == "速度 ×2"), "adventure restores local speed");
                    Shot(window, output, "05-adventure-no-skip");
                    window.Close();
                }

                // battle.json is read from the fixture's directory and fed straight into a
                // BattlePlayback, outside any BattlePetsWindow.
                BattleResult result = MessengerStore.Json().Deserialize<BattleResult>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(input), "battle.json")));
                // The permission delegate captures this local, so setting it to false later
                // revokes skipping without rebuilding the view.
                bool allowed = true;
                using (ChatAvatar avatars = new ChatAvatar(session.Current))
                using (Form window = new Form { Width = 660, Height = 660 })
                using (BattlePlayback view = new BattlePlayback(result, avatars, session.Current.Snapshot().accountId, delegate { return allowed; }, 2, null, true, null, null))
                {
                    view.Dock = DockStyle.Fill;
                    window.Controls.Add(view);
                    window.Show();
                    Check(Find(window, "跳过动画").Enabled, "admin skip available");
                    AdventureClick(Find(window, "跳过动画"));
                    // Skipping must move the playback to the last event; for a result with 12
                    // events, EventIndex must be 11.
                    Check(view.EventIndex == result.events.Count - 1, "admin skips");
                    allowed = false;
                    AdventureClick(Find(window, "重播本场"));
                    // After permission is revoked, the replay must show the no-permission caption,
                    // with both skip and return disabled.
                    Pump(() => All(window).OfType<Button>().Any(button => button.Text == "暂无权限"));
                    Check(!Find(window, "暂无权限").Enabled, "revoked permission disabled");
                    Check(!Find(window, "返回对战").Enabled, "cannot bypass skip with return");
                    window.Close();
                }
            }

            // Settings are written to a separate folder under output, so this part does not depend
            // on the session profile.
            string settings = Path.Combine(output, "settings");
            BattlePlaybackSettings.Save(settings, 2);
            Check(BattlePlaybackSettings.Read(settings) == 2, "settings survive recreation");
            // Overwriting the speed file with text that is not a number must make Read fall back
            // to 1.
            File.WriteAllText(Path.Combine(settings, "battle-speed.txt"), "broken");
            Check(BattlePlaybackSettings.Read(settings) == 1, "malformed speed defaults safely");
            return "PASS: reset item confirmation, cancel, consumption, refund, disabled empty reset; ordinary/admin/revoked skip; no return bypass; persistent local speed";
        }
    }
}
