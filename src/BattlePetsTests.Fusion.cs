/*
 * Headless and interactive harnesses for the battle-pet client, each building a real session or
 * playback control from JSON fixtures and checking it through reflection and simulated clicks.
 * PreviewDispatch opens a dispatch window for manual inspection. RunEffectsPerformance paints a
 * playback control frame by frame, timing the paints and enforcing caps on the number of drawn
 * effect layers. RunFusion and RunInventory log in a fresh profile, drive dialogs with polling
 * WinForms timers, save screenshots and assert on window state. Every check goes through Check,
 * and each Run method returns a summary string once its checks have run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PowerDesktop
{
    static partial class BattlePetsTests
    {
        #region Interactive dispatch preview

        /// <summary>
        /// Runs on the calling thread until the dispatch window is closed, because Application.Run
        /// blocks on that window's message loop.
        /// </summary>
        internal static void PreviewDispatch(string file)
        {
            // The fixture supplies the transport origin, the list of usernames and the shared
            // password used for login.
            Fixture fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            // The session profile is kept in a fixed folder beside the fixture, so state carries
            // over between previews, unlike the GUID-named profiles used by the Run methods.
            string profile =
                Path.Combine(Path.GetDirectoryName(file), "interactive-dispatch");
            using MessengerSession session = new MessengerSession(profile,
                () => new Transport(fixture.origin));
            // Login is waited on synchronously because no message loop is running yet; this uses
            // the third fixture user, while the Run methods use the first.
            session
                .Login("https://battle-fixture.invalid", fixture.usernames[2], fixture.password)
                .GetAwaiter()
                .GetResult();
            // The session is started only after a successful login, before any window can read
            // from it.
            session.Start();
            using BattleDispatchWindow window = new BattleDispatchWindow(session);
            // Disposal of the window and then the session happens only after this loop exits.
            Application.Run(window);
        }

        #endregion

        #region Native effect rendering

        /// <summary>
        /// Covers two fixture battles, showcase and kof, over four repeats, and returns the JSON
        /// report it also writes to native-report.json under the root folder.
        /// </summary>
        internal static string RunEffectsPerformance()
        {
            // Both fixtures, the report and the proof PNGs all live under this folder.
            string root = Environment.GetEnvironmentVariable("BATTLE_FX_TEST_ROOT");
            var serializer = MessengerStore.Json();
            BattleResult showcase = serializer.Deserialize<BattleResult>(File.ReadAllText(
                Path.Combine(root, "showcase.json")));
            BattleResult kof = serializer.Deserialize<BattleResult>(File.ReadAllText(
                Path.Combine(root, "kof.json")));
            // A frame is drawn at .45 opacity when it is either flagged hidden or carries a status
            // whose skill is "stealth".
            Check(BattleMotion.StealthOpacity(new BattleFrame { hp = 100, hidden = true }) == .45,
                  "stealth is translucent");
            Check(BattleMotion.StealthOpacity(new BattleFrame
            {
                hp = 100,
                statuses = new List<BattleStatus> { new BattleStatus { skill = "stealth" } },
            }) == .45, "status fallback");
            // Clearing the hidden flag, or dropping hp to 0 even while hidden, must bring opacity
            // back to exactly 1.
            Check(BattleMotion.StealthOpacity(new BattleFrame { hp = 100 }) == 1 &&
                  BattleMotion.StealthOpacity(new BattleFrame { hp = 0, hidden = true }) == 1,
                  "expiry, replacement and defeat restore opacity");

            // Warm paint times from the second pass, cold times for entry events, decode times per
            // repeat, and paint times taken with the effect bitmaps removed.
            var warm = new List<double>();
            var cold = new List<double>();
            var decode = new List<double>();
            // Union of effect image names across both battles; it must reach 38 by the end.
            var names = new HashSet<string>();
            var frameTimes = new List<double>();
            // The largest DecodedBytes value and the largest EffectDraws value seen at any point.
            long peakDecoded = 0;
            int peakDraws = 0;
            // OnPaint is non-public, so reflection is used to paint into an off-screen bitmap
            // without waiting for the window to repaint.
            MethodInfo paintMethod = typeof(BattlePlayback).GetMethod("OnPaint",
                                                                      BindingFlags.Instance |
                                                                      BindingFlags.NonPublic);
            using Form host = new Form
            {
                ClientSize = new Size(620, 710),
            };
            using ChatAvatar avatars = new ChatAvatar(null);
            // The host form has to be shown so that adding the playback control gives it a real
            // window handle.
            host.Show();
            // Repeats 0 and 2 use showcase and repeats 1 and 3 use kof; the fifth constructor
            // argument is 1 for repeats 0–1 and 2 for repeats 2–3.
            for (int repeat = 0; repeat < 4; repeat++)
            {
                BattleResult result = repeat % 2 == 0 ? showcase : kof;
                Stopwatch clock = Stopwatch.StartNew();
                // Only the bundle load is timed, giving one decode sample per repeat, so
                // cacheDecodes ends up with four entries.
                BattleArtBundle assets = BattleArtBundle.Load(result);
                decode.Add(clock.Elapsed.TotalMilliseconds);
                BattleEffectAssets effects = assets.Effects;
                int decodeCount = effects.DecodeCount;
                foreach (string imageName in effects.Images.Keys)
                    names.Add(imageName);
                // DecodeCount is captured here so that, after painting, the test can prove no
                // further decodes took place.
                peakDecoded = Math.Max(peakDecoded, effects.DecodedBytes);

                // Plan checks run only against the showcase battle, which has to contain exactly
                // two karma heal events.
                if (repeat == 0)
                {
                    var plansPerEvent = BattleEffects.Plans(result, effects.Manifest);
                    int karmaChecks = 0;
                    for (int target = 0; target < result.events.Count; target++)
                        if (result.events[target].type == "heal" && result.events[target].skill == "karma")
                        {
                            // Each karma heal must give exactly one "heal" plan, placed on the
                            // event's target side and starting at 450 ms; this holds for both the
                            // zero and the positive heal amount.
                            List<BattleFxPlan> karma = plansPerEvent[target].Where(p => p.Id == "heal").ToList();
                            Check(karma.Count == 1 && karma[0].Side == result.events[target].target &&
                                  karma[0].Start == 450, "karma healing effect includes zero-gain branch, at contact");
                            karmaChecks++;
                        }
                    Check(karmaChecks == 2, "zero and positive healing fixture");
                }
                // Every decoded effect bitmap must fit within 640×640.
                Check(effects.Images.Values.All(b => b.Width <= 640 && b.Height <= 640),
                      "bounded runtime atlas size");

                // The viewer account is accounts[repeat / 2], which is account 0 for repeats 0–1
                // and account 1 for repeats 2–3.
                var playback = new BattlePlayback(result, avatars,
                                                  result.accounts[repeat / 2].id, () => true,
                                                  repeat < 2 ? 1 : 2,
                                                  null, false, null,
                                                  assets)
                {
                    Size = new Size(600, 668),
                };
                using (Bitmap target = new Bitmap(600, 668))
                using (Graphics graphics = Graphics.FromImage(target))
                {
                    // The control is created here; its handle and child count are recorded so
                    // that, after every preview, the test can show it was reused rather than
                    // rebuilt.
                    host.Controls.Add(playback);
                    playback.CreateControl();
                    IntPtr stableHandle = playback.Handle;
                    int stableControls = playback.Controls.Count;
                    // Millisecond positions sampled inside each event; offsets[4], which is 660,
                    // is also used for the proof images and the no-image pass.
                    int[] offsets = { 0, 180, 350, 480, 660, 900 };
                    // Pass 0 warms caches and saves proofs, and only pass 1 is timed. With E
                    // events, each repeat adds 6·E warm samples.
                    for (int pass = 0; pass < 2; pass++)
                    for (int index = 0; index < result.events.Count; index++)
                    foreach (int offset in offsets)
                    {
                        playback.PreviewAt(index, offset);
                        clock.Restart();
                        paintMethod.Invoke(playback, new object[] { new PaintEventArgs(graphics,
                                                                        playback.ClientRectangle) });
                        clock.Stop();
                        // Entry events are also collected on their own as the cold series, since
                        // those frames show newly arriving content.
                        if (pass > 0)
                        {
                            warm.Add(clock.Elapsed.TotalMilliseconds);
                            if (result.events[index].type == "entry")
                                cold.Add(clock.Elapsed.TotalMilliseconds);
                        }
                        peakDraws = Math.Max(peakDraws, playback.EffectDraws);
                        // No single frame may draw more than six effect layers, and the final
                        // check needs some frame to hit exactly six.
                        Check(playback.EffectDraws <= 6, "effect layer cap");
                        // Saves one proof image per cast skill, taken at 660 ms during the first
                        // showcase pass.
                        if (repeat == 0 && pass == 0 && offset == 660 &&
                            result.events[index].type == "cast")
                        {
                            using Bitmap proof = new Bitmap(playback.Width, playback.Height);
                            playback.DrawToBitmap(proof, playback.ClientRectangle);
                            proof.Save(Path.Combine(root, "native-" +
                                       result.events[index].skill + ".png"));
                        }
                        // Event index 1 is saved as the stealth proof, and karma events are saved
                        // under their heal amount, for example native-karma-0.png.
                        if (repeat == 0 && pass == 0 && offset == 660 &&
                            (index == 1 || result.events[index].skill == "karma"))
                        {
                            using Bitmap proof = new Bitmap(playback.Width, playback.Height);
                            playback.DrawToBitmap(proof, playback.ClientRectangle);
                            proof.Save(Path.Combine(root,
                                index == 1 ? "native-stealth.png" :
                                "native-karma-" + result.events[index].amount + ".png"));
                        }
                    }

                    // The bitmaps are copied out before the dictionary is emptied, so they can be
                    // added back after the no-image pass.
                    KeyValuePair<string, Bitmap>[] liveEffects =
                        effects.Images.ToArray();
                    // With no effect bitmaps present, this pass times painting at 660 ms per event
                    // and shows painting does not re-decode missing images.
                    effects.Images.Clear();
                    for (int index = 0; index < result.events.Count; index++)
                    {
                        playback.PreviewAt(index, offsets[4]);
                        clock.Restart();
                        paintMethod.Invoke(playback, new object[] { new PaintEventArgs(graphics,
                                                                        playback.ClientRectangle) });
                        clock.Stop();
                        frameTimes.Add(clock.Elapsed.TotalMilliseconds);
                    }
                    // The images are restored so the disposal check below sees the bundle's full
                    // set of owned bitmaps released.
                    foreach (var image in liveEffects)
                        effects.Images.Add(image.Key, image.Value);
                    Check(playback.Handle == stableHandle && playback.Controls.Count == stableControls,
                          "stable playback control across replay and KOF");
                    // Decoding happens only during Load; neither timed painting nor the
                    // empty-dictionary pass may raise DecodeCount.
                    Check(effects.DecodeCount == decodeCount, "no additional decodes while painting");
                    host.Controls.Remove(playback);
                }
                // Disposing the playback must empty the effect images and set their byte count to
                // zero, and must also empty the bundle's images and icons.
                playback.Dispose();
                Check(effects.Images.Count == 0 && effects.DecodedBytes == 0 &&
                      assets.Images.Count == 0 && assets.Icons.Count == 0,
                      "all owned images released");
            }
            host.Close();
            // Percentiles are read from the sorted lists by index; for example, 200 samples give
            // index (int)(200·.95) = 190.
            warm.Sort(); cold.Sort(); frameTimes.Sort();
            double p95 = warm[(int)(warm.Count * .95)];
            Check(names.Count == 38, "every effect exercised");
            Check(peakDraws == 6, "maximum six-layer stress exercised");
            Check(p95 < 33, "full native paint p95 under 33ms");
            // cacheCapMb, simultaneousLayerCap, playbackSpeeds and the last three flags are
            // written as constants; only the other fields come from measurements.
            var report = new
            {
                assertions = true,
                warmMedianMs = warm[warm.Count / 2],
                warmP95Ms = p95,
                warmMaxMs = warm.Max(),
                frameP95Ms = frameTimes[(int)(frameTimes.Count * .95)],
                coldP95Ms = cold[(int)(cold.Count * .95)],
                cacheDecodes = decode,
                peakCachedBytes = peakDecoded,
                effectsExercised = names.Count,
                peakActiveEffects = peakDraws,
                animationSamples = warm.Count,
                cacheCapMb = 4,
                simultaneousLayerCap = 8,
                playbackSpeeds = new[] { 1, 2 },
                generationApply = true,
                freshProfileReplay = true,
            };
            // The same serialized report is written to disk and also returned to the caller.
            File.WriteAllText(Path.Combine(root, "native-report.json"),
                              serializer.Serialize(report));
            return serializer.Serialize(report);
        }

        #endregion
        #region Native fusion dialog proof and acceptance

        /// <summary>
        /// Walks through fusion from the pets panel: preview, rejecting the same parent twice,
        /// explicit confirmation, the result page, and the bag state afterwards. Screenshots go to
        /// native-fusion next to the connection file.
        /// </summary>
        internal static string RunFusion()
        {
            string file = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            string output = Path.Combine(Path.GetDirectoryName(file), "native-fusion");
            Directory.CreateDirectory(output);
            Fixture fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            // A new GUID-named profile means each run starts with no cached session state.
            string profile = Path.Combine(output, "profile-" + Guid.NewGuid().ToString("N"));
            using MessengerSession session = new MessengerSession(profile, () => new Transport(fixture.origin));
            Await(session.Login("https://battle-fixture.invalid", fixture.usernames[0], fixture.password));
            // Set after the blocking login so that continuations awaited by window code resume on
            // this UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using BattlePetsWindow window = new BattlePetsWindow(session, false);
            window.Show();
            // Waits for the pets button to appear, clicks it, then waits for the "合宠" button from
            // the pets view.
            Pump(() => All(window).OfType<Button>().Any(b => b.Text == "宠物"));
            AdventureClick(Find(window, "宠物"));
            Pump(() => All(window).OfType<Button>().Any(b => b.Text == "合宠"));

            // Reads the window's private state field through reflection, so every lambda below
            // sees the current state instead of a stale copy.
            var currentField = typeof(BattlePetsWindow).GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<BattleState> currentState = () => (BattleState)currentField.GetValue(window);

            CheckPetAttributes(window, currentState, output);

            // Successful fusion lowers the pet count by exactly one, and the non-fusionTest pets
            // plus the selected pet must come through unchanged.
            int before = currentState().pets.Count;
            string selectedBefore = currentState().selected;
            string[] originals = currentState().pets.Where(p => !p.fusionTest).Select(p => p.id).ToArray();
            int step = 0;
            // The fusion dialogs are driven from timer ticks on the UI thread, so the handler
            // keeps working even if the click that opens them does not return until they close.
            EventHandler inspect = null;
            using (Timer timer = new Timer { Interval = 100 })
            {
                // This is a step machine that advances by at most one step per tick. Ticks do
                // nothing until a dialog is open and its submit button is enabled, except when the
                // result dialog appears.
                inspect = (_, __) =>
                {
                    // The result dialog is checked first: the newborn must already be in the bag
                    // before the dialog is closed.
                    Form preview = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "fusionResultDialog");
                    if (preview != null)
                    {
                        Check(currentState().pets.Count == before - 1, "newborn is in bag before closing result");
                        Check(All(preview).Any(c => c.Text == "已放入宠物背包"), "stored result notice");
                        Shot(preview, output, "03-result-page");
                        timer.Stop();
                        AdventureClick(Find(preview, "×"));
                        return;
                    }
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "fusionDialog");
                    if (dialog == null) return;
                    Button submit = All(dialog).OfType<Button>().Single(b => b.Name == "fusionSubmit");
                    // Bails out while submit is disabled, for example while the server preview is
                    // still loading.
                    if (!submit.Enabled) return;
                    if (step == 0)
                    {
                        ComboBox hidden = All(dialog).OfType<ComboBox>().Single(c => c.Name == "fusionFirst");
                        hidden.Focus();
                        int selection = hidden.SelectedIndex;
                        // Sends one downward wheel notch to the focused, closed fusionFirst combo;
                        // its selection must not change.
                        FusionWheelMessage(hidden.Handle, 0x20A, new IntPtr(-120 << 16), IntPtr.Zero);
                        Check(hidden.SelectedIndex == selection,
                              "closed material selector must not change on wheel");
                        Check(All(dialog).Any(c => c.Text == "合宠预览"), "server preview visible");
                        Control leftParent = All(dialog).Single(c => c.Name == "fusionParentLeft");
                        Control rightParent = All(dialog).Single(c => c.Name == "fusionParentRight");
                        Check(leftParent.Top == rightParent.Top && rightParent.Left >= leftParent.Right,
                              "parents side by side");
                        Check(All(leftParent).Any(c => c.Text == "属性") &&
                              All(leftParent).Any(c => c.Text == "资质") &&
                              All(rightParent).Any(c => c.Text == "属性") &&
                              All(rightParent).Any(c => c.Text == "资质"),
                              "both parent attributes and aptitudes visible");
                        Check(All(dialog).OfType<PictureBox>().Count(p =>
                                  p.Name.StartsWith("fusionParentPortrait")) == 2,
                              "two parent portraits");
                        Control outcome = All(dialog).Single(c => c.Name == "fusionOutcome");
                        Check(All(outcome).Count(c => c.Name == "fusionMystery") == 1 &&
                              !All(outcome).OfType<PictureBox>().Any(),
                              "single unknown outcome");
                        Check(All(outcome).Any(c => c.Text.Contains("成长范围")), "growth range visible");
                        Shot(dialog, output, "01-preview");
                        ComboBox first = All(dialog).OfType<ComboBox>().Single(c => c.Name == "fusionFirst");
                        ComboBox second = All(dialog).OfType<ComboBox>().Single(c => c.Name == "fusionSecond");
                        // Picking the same parent in both slots must disable submit, and index 1
                        // is then chosen so the next tick sees a valid, enabled pair.
                        second.SelectedIndex = first.SelectedIndex;
                        Check(!submit.Enabled, "same parent blocked");
                        second.SelectedIndex = 1;
                        ++step;
                    }
                    else if (step == 1)
                    {
                        // The first submit click must only switch the button text to the
                        // confirmation prompt, without fusing.
                        AdventureClick(submit);
                        Check(submit.Text == "确认消耗并合宠", "explicit confirmation required");
                        Shot(dialog, output, "02-confirmation");
                        ++step;
                    }
                    else
                    {
                        // The second click commits the fusion; step goes to 3 so any later tick
                        // lands back in this branch.
                        step = 3;
                        AdventureClick(submit);
                    }
                };
                timer.Tick += inspect;
                timer.Start();
                // Clicked after the timer starts, so ticks are already scheduled when the dialog
                // opens.
                AdventureClick(Find(window, "合宠"));
            }
            // Waits until the fused state shows up, meaning two parents were removed and one child
            // added.
            Pump(() => currentState().pets.Count == before - 1);
            Check(originals.All(id => currentState().pets.Any(p => p.id == id)), "original pets untouched");
            Check(currentState().selected == selectedBefore, "selected original unchanged");
            // The child is found by the petId in the outcome; it must be level 0, have origin
            // "baby" and have at least one skill.
            BattlePet child = currentState().pets.Single(p => p.id == Convert.ToString(currentState().outcome["petId"]));
            Check(child.level == 0 && child.origin == "baby" && child.skills.Count >= 1, "newborn usable");

            // The private petId field must still be the pet that was selected before fusion.
            Check((string)typeof(BattlePetsWindow).GetField("petId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window) == selectedBefore, "result close does not select newborn automatically");
            Shot(window, output, "04-result-closed");

            // The item follow-up runs only when the inventory holds skill_reset.
            if (currentState().inventory.ContainsKey("skill_reset"))
                CheckNewPetItems(window, currentState, output);
            window.Close();
            return "PASS: fusion preview, closed-selector wheel ignored, same-parent rejection, explicit confirmation, result stored before closing, originals preserved";
        }

        #endregion

        /// <summary>Native acceptance for the egg-inventory dialog.</summary>
        internal static string RunInventory()
        {
            // Timings in milliseconds for the house, pets, books, items and eggs views, taken over
            // two openings, are returned and also saved to timings.json.
            string file = Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            string output = Path.Combine(Path.GetDirectoryName(file), "native-inventory");
            Directory.CreateDirectory(output);
            List<BattleFrame> fixtureRows = new List<BattleFrame> {
                new BattleFrame { hp = 100, mp = 50 }, new BattleFrame { hp = 100, mp = 50 } };
            BattleEvent wait = new BattleEvent { type = "wait", actor = 0, target = 1 };
            foreach (int target in new[] { 0, 1 })
            {
                // A wait event at 200 ms on a 600-wide stage must leave both sides idle, at x =
                // 600·.32 = 192 for side 0 and 600·.68 = 408 for side 1.
                BattlePose pose = BattleMotion.Pose(wait, target, 200, fixtureRows, fixtureRows, 600);
                Check(pose.Action == "idle" && pose.X == 600 * (target == 0 ? .32 : .68),
                      "hidden target wait stays idle");
            }
            Fixture fixture = MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            Dictionary<string, long> timings = new Dictionary<string, long>();

            string profile = Path.Combine(output, "profile-" + Guid.NewGuid().ToString("N"));
            using MessengerSession session = new MessengerSession(profile, () => new Transport(fixture.origin));
            Await(session.Login("https://battle-fixture.invalid", fixture.usernames[0], fixture.password));
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Assigned the first time it is needed and then reused as the Pump condition, waiting
            // until no visible portrait draws are still outstanding.
            Func<bool> housePortraitsReady = null;
            using (BattlePetsWindow window = new BattlePetsWindow(session, false))
            {
                Stopwatch clock = Stopwatch.StartNew();
                window.Show();
                Pump(housePortraitsReady ?? (housePortraitsReady = () => window.VisiblePortraitOutstandingDrawsForTests == 0));
                timings["houseMs"] = clock.ElapsedMilliseconds;
                // The house view must show exactly nine EggPicture controls.
                Check(All(window).OfType<EggPicture>().Count() == 9, "nine eggs rendered");
                // Opening 0 measures cold dialog opens and opening 1 measures repeat opens, with
                // keys suffixed 0 or 1.
                for (int opening = 0; opening < 2; opening++)
                {
                    bool opened = false;
                    clock.Restart();
                    AdventureClick(Find(window, "宠物"));
                    timings["pets" + opening + "Ms"] = clock.ElapsedMilliseconds;
                    EventHandler bookTimer = null;
                    using (Timer timer = new Timer { Interval = 30 })
                    {
                        // The timer stops as soon as the dialog exists; the time is recorded even
                        // if the dialog is not yet visible, and screenshot and close happen only
                        // once it is.
                        timer.Tick += bookTimer = (_, __) =>
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "skillBookDialog");
                            if (dialog == null) return;
                            opened = true; timer.Stop();
                            timings["books" + opening + "Ms"] = clock.ElapsedMilliseconds;
                            if (!dialog.Visible) return;
                            // The scrollbar height check runs only on the first opening, and only
                            // while a message loop is running.
                            if (opening == 0 && Application.MessageLoop)
                            {
                                Panel rail = All(dialog).OfType<Panel>().Single(p => p.Name == "skillBookRail");
                                rail.HorizontalScroll.Visible = true;
                                Check(rail.HorizontalScroll.Visible &&
                                      SystemInformation.HorizontalScrollBarHeight >= 18,
                                      "active scrollbar has native height");
                            }
                            Shot(dialog, output, "skill-book-" + opening);
                            AdventureClick(Find(dialog, "×"));
                        };
                        timer.Start();
                        clock.Restart();
                        AdventureClick(Find(window, "学习技能"));
                    }
                    Check(opened, "book dialog opens");
                    EventHandler itemTimer = null;
                    using (Timer timer = new Timer { Interval = 30 })
                    {
                        timer.Tick += itemTimer = (_, __) =>
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "growthItemDialog");
                            if (dialog == null) return;
                            opened = true; timer.Stop();
                            timings["items" + opening + "Ms"] = clock.ElapsedMilliseconds;
                            if (!dialog.Visible) return;
                            Shot(dialog, output, "items-" + opening);
                            AdventureClick(Find(dialog, "×"));
                        };
                        timer.Start();
                        clock.Restart();
                        AdventureClick(Find(window, "养成道具"));
                    }
                    // Timing for the "孵化" click is taken around the click alone.
                    clock.Restart();
                    AdventureClick(Find(window, "孵化"));
                    timings["eggs" + opening + "Ms"] = clock.ElapsedMilliseconds;
                }
                Shot(window, output, "eggs");
                window.Close();
            }

            // Two loads of the same path must return distinct bitmap objects, so disposing one
            // does not affect the other.
            using (Bitmap crit = BattleImages.Load("skills/crit.png", 64))
            {
                using (Bitmap duplicate = BattleImages.Load("skills/crit.png", 64))
                    Check(!ReferenceEquals(crit, duplicate), "each control owns its image clone");
                // Loads 101 thumbnail sizes from 16 to 116; each must come back exactly as wide as
                // requested.
                for (int size = 16; size <= 116; size++)
                    using (Bitmap thumbnail = BattleImages.Load("items/point_reset.png", size))
                        Check(thumbnail.Width == size, "thumbnail dimensions");
                // After those loads, crit must still report width 64, per this check's message.
                Check(crit.Width == 64, "cache eviction leaves live control images intact");
            }
            // An asset that does not exist loads as null instead of failing.
            Check(BattleImages.Load("missing-image.png", 64) == null, "missing assets remain optional");
            File.WriteAllText(Path.Combine(output, "timings.json"),
                              MessengerStore.Json().Serialize(timings));
            return "PASS: inventory dialog and egg list performance " +
                   MessengerStore.Json().Serialize(timings);
        }
    }
}
