/*
 * Runs a fixed-step behavior suite against PetBrain and returns a text report, throwing
 * InvalidOperationException at the first failed expectation. Run resets a shared check counter,
 * then calls each scenario in order. Every scenario builds its own brain or reuses one it already
 * holds, and drives it only through Update calls of 0.1 seconds, triggers, drag calls and property
 * changes. Every assertion goes through Require, which increments the counter that the final PASS
 * line reports. Four helpers serve the scenarios: Simulate, CheckBounds, DualBrain and Require.
 * Two scenarios also measure long autonomous runs and return summary sentences, which Run joins
 * with the reports of the separate behavior test classes.
 */
using System;
using System.Drawing;

namespace PowerDesktop
{
    /// <summary>
    /// Scenario tests for PetBrain. Each test uses seeded brains, so the same seed and inputs
    /// replay the same random choices.
    /// </summary>
    public static class BrainTests
    {
        /// <summary>
        /// Counts Require calls in this class only. The other test classes called from Run cannot
        /// change this private field, so their checks are not included in the PASS total.
        /// </summary>
        private static int checks;

        /// <summary>
        /// Returns the report only when every scenario passes. A failure throws out of Run, and no
        /// partial report is returned.
        /// </summary>
        public static string Run()
        {
            // Reset so that repeated calls to Run report the checks of one run rather than a
            // running total.
            checks = 0;
            System.Text.StringBuilder lines = new System.Text.StringBuilder();
            TestDeterminism();
            TestPauseAndDrag();
            TestDragReactions();
            TestDragPausesAutonomy();
            TestDragSpecialCancellation();
            TestManualActions();
            TestChase();
            TestBoundsAndLook();
            TestResizeAndEdgeRest();
            TestMultipleMonitors();
            TestEdgeHiding();
            TestMonitorChangesAndCancellation();
            // The two long simulations each return one summary sentence and are appended in this
            // order, before the external suites' reports.
            lines.AppendLine(TestMultiMonitorActivity());
            lines.AppendLine(TestActivity());
            lines.AppendLine(MotionBehaviorTests.Run());
            lines.AppendLine(HopBehaviorTests.Run());
            lines.AppendLine(ChaseBehaviorTests.Run());
            lines.AppendLine(EatingTests.Run());
            lines.AppendLine(GardenVisibilityTests.Run());
            lines.AppendLine(GardenSinglePlantTests.Run());
            lines.AppendLine("Drag reactions: forced/random modes, one choice per drag, held animation while paused, frozen autonomy, click threshold, release/capture-loss settling, peek/cross-screen cancellation passed.");
            // The check count is read after every scenario and external suite has run, so it
            // includes all Require calls made by the earlier lines.
            lines.AppendLine("PASS: " + checks + " behavior checks; deterministic simulation, pause, drag/fall, finite manual actions, chase timeout, edge hiding, cross-monitor walking/jumping, display removal and monitor bounds.");
            return lines.ToString();
        }

        private static void TestDeterminism()
        {
            // Two brains with the same seed must stay identical. The loop runs 18000 ticks of 0.1
            // s, which is 30 simulated minutes, with a cursor that sways between x 200 and 800 at
            // y 860.
            PetBrain first = new PetBrain(714);
            PetBrain second = new PetBrain(714);
            for (int tick = 0; tick < 18000; tick++)
            {
                Point cursor = new Point(500 + (int)(Math.Sin(tick * 0.02) * 300), 860);
                first.Update(0.1, cursor);
                second.Update(0.1, cursor);
                Require(
                    first.State == second.State && first.X == second.X &&
                    first.Y == second.Y && first.StateTime == second.StateTime,
                    "Same seed and inputs must produce the same behavior.");
            }
        }

        /// <summary>
        /// Covers three things in order: pause freezes a walk, a drag hands position to the caller,
        /// and a release lets the pet fall back to the floor.
        /// </summary>
        private static void TestPauseAndDrag()
        {
            PetBrain brain = new PetBrain(1);
            brain.Trigger("walk-left");
            // One update gets the walk under way before pausing, so the frozen values are mid-walk
            // rather than the starting values.
            brain.Update(0.1, Point.Empty);
            double pausedX = brain.X, pausedY = brain.Y, pausedTime = brain.StateTime;
            brain.Paused = true;
            // 60 seconds is 600 paused updates. X, Y and StateTime must all be bit-for-bit
            // unchanged afterwards.
            Simulate(brain, 60, new Point(950, 950));
            Require(brain.X == pausedX && brain.Y == pausedY && brain.StateTime == pausedTime, "Pause must freeze time and position.");

            brain.Paused = false;
            brain.BeginDrag();
            // While dragging, the test sets the position directly as a view would. Updates must
            // neither move the pet nor advance StateTime, which stays 0 because no reaction has
            // been chosen yet.
            brain.X = 360; brain.Y = 100;
            Simulate(brain, 5, new Point(500, 500));
            Require(brain.IsDragging && brain.X == 360 && brain.Y == 100 && brain.StateTime == 0,
                "Dragging must leave position under caller control.");
            brain.EndDrag();
            Require(!brain.IsDragging, "EndDrag must release the drag.");
            Simulate(brain, 3, Point.Empty);
            // 872 is the floor Y this default brain settles to. Three seconds is enough for the
            // fall to finish and the state to return to idle.
            Require(brain.Y == 872 && brain.State == "idle", "Dropped pet must settle to floor and idle.");
        }

        /// <summary>
        /// Exercises forced Struggle and Calm modes, and then Random mode. Index 0 runs unpaused
        /// and index 1 runs paused, so the held animation is proven to run regardless of the pause
        /// setting.
        /// </summary>
        private static void TestDragReactions()
        {
            PetBrain brain = new PetBrain(120);
            // Without a prior BeginDrag, StartDragAnimation must do nothing.
            brain.StartDragAnimation();
            Require(!brain.IsDragging && brain.State == "idle", "A drag animation cannot start without a held pointer.");

            DragReaction[] reactions =
            {
                DragReaction.Struggle,
                DragReaction.Calm
            };
            // expectedStates lines up with reactions by index, so Struggle maps to drag-struggle
            // and Calm maps to drag-calm.
            string[] expectedStates = { "drag-struggle", "drag-calm" };
            for (int testIndex = 0; testIndex < reactions.Length; testIndex++)
            {
                brain.DragMode = reactions[testIndex];
                bool paused = testIndex == 1;
                brain.Paused = paused;

                // A press, release or tiny jitter is not a drag: random choice waits for threshold.
                brain.BeginDrag();
                brain.X = 500;
                brain.Y = 90;
                // One second of updates while pressed stands in for a press or jitter that never
                // crosses the view's movement threshold. No reaction is chosen and StateTime stays
                // 0.
                Simulate(brain, 1, new Point(596, 100));
                Require(brain.State == "idle" && brain.StateTime == 0,
                    "Pressing without crossing the view's movement threshold must not select a reaction.");

                // StartDragAnimation is the call the view makes once the threshold is crossed, and
                // the forced mode decides the pose.
                brain.StartDragAnimation();
                Require(brain.State == expectedStates[testIndex],
                    "Forced drag mode must select the requested pose.");
                Simulate(brain, 3, new Point(596, 100));
                // After 3 seconds of 0.1 s updates, StateTime should be about 3. The test uses 2.9
                // as its limit so that rounding in the repeated additions cannot fail it.
                Require(brain.X == 500 && brain.Y == 90 && brain.StateTime > 2.9,
                    "A stationary held pet must animate without moving, including when autonomy is paused.");
                // Saved so that the next block can prove that the held pose was neither re-chosen
                // nor restarted.
                double choice = brain.StateTime;

                // Later preference changes and repeated leave events must not reroll or restart.
                brain.DragMode = reactions[1 - testIndex];
                brain.StartDragAnimation();
                brain.BeginDrag();
                brain.Trigger("cross-jump");
                brain.Trigger("hide");
                Require(brain.State == expectedStates[testIndex] && brain.StateTime == choice,
                    "Repeated threshold calls, changed preferences, or actions cannot reroll or restart a held pose.");

                // NaN, positive infinity and negative deltas must all leave StateTime exactly
                // where it was.
                brain.Update(double.NaN, Point.Empty);
                brain.Update(double.PositiveInfinity, Point.Empty);
                brain.Update(-1, Point.Empty);
                Require(brain.StateTime == choice, "Invalid time deltas must not corrupt the held animation clock.");

                // The pet is released at Y 90, well above the floor, so the brain must switch to
                // jump and fall.
                brain.EndDrag();
                Require(!brain.IsDragging && brain.State == "jump", "An airborne release must start falling.");
                Simulate(brain, 3, Point.Empty);
                // The drop must land even on the paused iteration, and it must not clear the
                // Paused flag the test set.
                Require(brain.State == "idle" && brain.Y == 872 && brain.Paused == paused,
                    "Dropping must settle to the floor and preserve the user's pause setting.");
                double settled = brain.StateTime;
                // A second EndDrag, as a capture-loss callback would send after a release, must be
                // a no-op for the landed pet.
                brain.EndDrag();
                Require(brain.StateTime == settled,
                    "A repeated release/capture-loss callback must not restart the landed pet.");

                // Only the Calm iteration is paused. There, 20 more seconds must leave state,
                // clock and X exactly as they landed.
                if (brain.Paused)
                {
                    Simulate(brain, 20, Point.Empty);
                    Require(brain.State == "idle" && brain.StateTime == settled && brain.X == 500,
                        "After a paused drop lands, autonomous movement and animation must remain paused.");
                }
            }

            brain.Paused = false;
            brain.DragMode = DragReaction.Random;
            // 200 random drags are counted per pose. The accepted range 65 to 135 is 35 away from
            // the expected 100, about five standard deviations for a fair coin, so a real 50/50
            // choice almost never fails.
            int struggles = 0, calms = 0;
            for (int trial = 0; trial < 200; trial++)
            {
                brain.BeginDrag();
                brain.StartDragAnimation();
                string selected = brain.State;
                if (selected == "drag-struggle") struggles++;
                else if (selected == "drag-calm") calms++;
                else Require(false, "Random mode must select a supported drag reaction.");

                // Each drag then repeats the threshold call 20 times and moves the cursor, and the
                // pose chosen on the first call must hold throughout.
                for (int burst = 0; burst < 20; burst++)
                {
                    brain.StartDragAnimation();
                    brain.Update(0.1, new Point(900 + burst, 80));
                    Require(brain.State == selected, "The randomly chosen reaction must remain unchanged for the entire drag.");
                }
                brain.EndDrag();
            }
            // calms == 200 - struggles also proves that every trial chose one of the two poses.
            Require(struggles >= 65 && struggles <= 135 && calms == 200 - struggles,
                "Repeated random drags must exercise both roughly equally likely reactions.");

            // A pose is picked, the pet is lifted to Y 50 and released, which models losing mouse
            // capture mid-drag. The brain must fall and idle rather than keep the held pose.
            brain.BeginDrag();
            brain.StartDragAnimation();
            brain.Y = 50;
            brain.EndDrag();
            Simulate(brain, 3, Point.Empty);
            Require(!brain.IsDragging && brain.State == "idle" && brain.Y == 872,
                "Capture-loss release must leave no stuck held pose.");
        }

        /// <summary>
        /// held is dragged for 600 seconds while control receives no updates at all. If holding
        /// used no timers or random numbers, the two brains stay identical for the 20 minutes that
        /// follow.
        /// </summary>
        private static void TestDragPausesAutonomy()
        {
            PetBrain held = DualBrain(813);
            PetBrain control = DualBrain(813);
            held.BeginDrag(); control.BeginDrag();
            held.StartDragAnimation(); control.StartDragAnimation();
            // Simulate keeps calling Update during the hold. Because only held is updated, any
            // cooldown or random draw it made would show up later as a difference from control.
            Simulate(held, 600, new Point(900, 800));
            Require(held.IsDragging && held.X == control.X && held.Y == control.Y,
                "Long holds must never start autonomous travel or hiding.");
            held.EndDrag(); control.EndDrag();
            // 12000 ticks of 0.1 s is 20 minutes, with a cursor swaying 200 px around x 800,
            // compared tick by tick.
            for (int tick = 0; tick < 12000; tick++)
            {
                Point cursor = new Point(800 + (int)(Math.Sin(tick * 0.05) * 200), 700);
                held.Update(0.1, cursor); control.Update(0.1, cursor);
                Require(held.State == control.State && held.StateTime == control.StateTime &&
                        held.X == control.X && held.Y == control.Y,
                    "Held animation must not consume autonomous cooldowns, idle time, or random behavior choices.");
            }
        }

        /// <summary>
        /// Picks the pet up in two mid-motion moments, first a half-exposed edge peek and then a
        /// cross-screen flight, and checks that the drag cancels each one back to a normal visible
        /// pose.
        /// </summary>
        private static void TestDragSpecialCancellation()
        {
            PetBrain peeked = DualBrain(940);
            peeked.X = 0; peeked.Trigger("hide");
            bool exposed = false;
            for (int tick = 0; tick < 100; tick++)
            {
                peeked.Update(0.1, Point.Empty);
                // The sprite's centre sits at x 0 on the left edge of monitor 0, so half the
                // sprite is visible. That is the head-peek pose this test interrupts.
                if (peeked.State == "peek-left" && Math.Abs(peeked.X + peeked.Width * 0.5) < 0.001)
                {
                    exposed = true; break;
                }
            }
            Require(exposed, "Drag interruption test must reach the exposed head pose.");
            peeked.BeginDrag();
            peeked.DragMode = DragReaction.Calm;
            peeked.StartDragAnimation();
            // Grabbing must end edge hiding and place the whole sprite at X 0, the first monitor's
            // left edge.
            Require(peeked.IsDragging && !peeked.IsEdgeHidden && peeked.State == "drag-calm" && peeked.X == 0,
                "Picking up a peeking pet must restore the full sprite to a reachable screen position.");
            CheckBounds(peeked);
            peeked.EndDrag();

            // The same brain object is reused, so it keeps the dual-monitor setup and the drag
            // mode from the peek test.
            PetBrain crossing = peeked;
            crossing.X = 1710; crossing.Trigger("cross-jump");
            // A cross-jump starts with an approach, so the test updates until the flight state
            // itself begins.
            for (int tick = 0; tick < 200 && crossing.State != "cross-jump"; tick++)
            {
                crossing.Update(0.1, Point.Empty);
            }
            Require(crossing.State == "cross-jump", "Drag interruption test must reach the cross-screen flight.");
            // Up to six more ticks go by, stopping early if the flight lands. The next Require
            // proves the pet is still in the air when grabbed.
            for (int tick = 0; tick < 6 && crossing.IsInTransit; tick++)
            {
                crossing.Update(0.1, Point.Empty);
            }
            Require(crossing.IsInTransit, "Test must interrupt in-flight travel before landing.");
            crossing.BeginDrag();
            crossing.DragMode = DragReaction.Struggle;
            crossing.StartDragAnimation();
            // Cancelling travel must also pick a concrete monitor. An index of 0 or more shows the
            // pet is no longer between displays.
            Require(crossing.IsDragging && !crossing.IsInTransit && crossing.State == "drag-struggle" &&
                    crossing.CurrentMonitorIndex >= 0,
                "Picking up a crossing pet must cancel travel and select an actual monitor.");
            CheckBounds(crossing);
            // These lines imitate the view dropping the pet onto the second display: the bounds
            // are switched to that display, the pet is placed inside it and then clamped.
            crossing.Bounds = new Rectangle(1920, 0, 1920, 1050);
            crossing.X = 2400; crossing.Y = 200;
            crossing.ClampToBounds();
            crossing.Paused = true;
            crossing.EndDrag();
            Simulate(crossing, 3, Point.Empty);
            // 842 is 1050 minus the sprite height, the second display's floor. Monitor index 1
            // shows the brain noticed the change of display, and it must fall there even though
            // the pet is paused.
            Require(crossing.CurrentMonitorIndex == 1 && crossing.Y == 842 && crossing.State == "idle" && crossing.Paused,
                "Dropping on a different display while paused must settle to that display's floor.");
            CheckBounds(crossing);
        }

        /// <summary>
        /// Every named action runs on a fresh brain with seed 3. Each must reach idle within 800
        /// ticks (80 seconds) and end on the floor, and CheckBounds is applied on every tick along
        /// the way.
        /// </summary>
        private static void TestManualActions()
        {
            string[] actions =
                {"wave", "jump", "jump-left", "jump-right", "hop", "hop-left", "hop-right",
                 "angry", "waiting", "think", "review", "look", "sleep", "sleep-normal",
                 "sleep-prone", "stretch", "perch", "walk-left", "walk-right", "hammer-spin"};
            foreach (string action in actions)
            {
                PetBrain brain = new PetBrain(3);
                brain.Activity = ActivityLevel.Quiet; // avoid a random state during ordinary actions
                brain.ChaseEnabled = false;           // deterministic reset after ordinary actions
                brain.Trigger(action);
                bool finished = false;
                for (int tick = 0; tick < 800; tick++)
                {
                    brain.Update(0.1, Point.Empty);
                    CheckBounds(brain);
                    if (brain.State == "idle") { finished = true; break; }
                }
                Require(finished, "Manual action must finish: " + action);
                Require(Math.Abs(brain.Y - 872) < 0.001, "Manual action must finish on the floor: " + action);
            }
        }

        /// <summary>
        /// Chase uses the same brain throughout: first it must follow a moving cursor and stop once
        /// the cursor rests, then a manual chase must time out, then a disabled auto chase must
        /// ignore the cursor.
        /// </summary>
        private static void TestChase()
        {
            PetBrain brain = new PetBrain(9);
            brain.Trigger("chase");
            double x = brain.X;
            // The cursor creeps right by one pixel per tick from x 1250 to 1279 over 3 seconds.
            // The pet must gain more than 100 px in that time.
            for (int i = 0; i < 30; i++) brain.Update(0.1, new Point(1250 + i, 970));
            Require(brain.X > x + 100, "Chase should approach the moving cursor.");
            // The cursor is held still at the last position for 4 seconds, and the chase must end
            // in idle.
            Simulate(brain, 4, new Point(1279, 970));
            Require(brain.State == "idle", "Chase must stop after the cursor rests.");

            // A cursor that keeps outracing the bounded manual chase never traps the pet forever.
            brain.Trigger("chase");
            // 135 ticks is 13.5 seconds of a cursor swinging up to 500 px either side of x 900.
            // The manual chase must give up within that time and return to idle.
            for (int i = 0; i < 135; i++) brain.Update(0.1, new Point(900 + (int)(Math.Sin(i) * 500), 950));
            Require(brain.State == "idle", "Manual chase must time out even if the cursor keeps moving.");

            // Disabled auto chase suppresses the random cursor trigger entirely.
            brain.ChaseEnabled = false;
            brain.Trigger("idle");
            double disabledX = brain.X;
            // 170 ticks with the cursor cycling through x 1100 to 1199. X must not change by any
            // amount, so no walk of any kind may start.
            for (int i = 0; i < 170; i++) brain.Update(0.1, new Point(1100 + i % 100, 950));
            Require(brain.X == disabledX, "Disabled auto chase must not respond to cursor movement.");
        }

        /// <summary>
        /// Long bounded runs on unusual work areas come first, followed by the look-direction
        /// mapping and recovery from a non-finite position.
        /// </summary>
        private static void TestBoundsAndLook()
        {
            PetBrain brain = new PetBrain(42);
            // Left/high display, small display, degenerate fallback, and a safe long run.
            Rectangle[] bounds =
            {
                new Rectangle(-1920, -180, 1920, 1040),
                new Rectangle(100, -1200, 1280, 1024),
                new Rectangle(0, 0, 100, 80),
                new Rectangle(-500, -500, 0, 0)
            };
            // For each area, 6000 ticks (10 minutes) at Lively activity. A walk is forced every
            // 1000 ticks, alternating left at i = 0, 2000, 4000 and right at 1000, 3000, 5000,
            // with the cursor pinned to the area's corner.
            foreach (Rectangle work in bounds)
            {
                brain.Recenter(work);
                brain.Activity = ActivityLevel.Lively;
                for (int i = 0; i < 6000; i++)
                {
                    if (i % 1000 == 0) brain.Trigger(i % 2000 == 0 ? "walk-left" : "walk-right");
                    brain.Update(0.1, new Point(work.X, work.Y));
                    CheckBounds(brain);
                }
            }

            // Direct check: clockwise from cursor-above, and every value remains a normalized atlas index.
            brain.Recenter(new Rectangle(0, 0, 1920, 1080));
            // Look targets are measured from the horizontal centre of the sprite and a point 38%
            // down its height, so the four cursors sit 200 px directly above, right of, below and
            // left of that point.
            int centerX = (int)(brain.X + brain.Width * 0.5), faceY = (int)(brain.Y + brain.Height * 0.38);
            Point[] cursors =
            {
                new Point(centerX, faceY - 200), new Point(centerX + 200, faceY),
                new Point(centerX, faceY + 200), new Point(centerX - 200, faceY)
            };
            // Each quarter turn clockwise is four indices, so above, right, below and left must
            // give 0, 4, 8 and 12.
            for (int i = 0; i < cursors.Length; i++) { brain.Update(0.1, cursors[i]); Require(brain.LookDirection == i * 4, "Clockwise look directions must match the atlas cardinal order."); }
            // A NaN X and an infinite Y must be brought back inside the bounds by ClampToBounds
            // alone.
            brain.X = double.NaN; brain.Y = double.PositiveInfinity; brain.ClampToBounds(); CheckBounds(brain);
        }

        /// <summary>
        /// Measures autonomous behavior over five seeds of one hour each (36000 ticks) with chase
        /// disabled, and returns the percentages as text.
        /// </summary>
        private static string TestActivity()
        {
            double idle = 0, moving = 0;
            int walkingEpisodes = 0;
            var observedStates = new System.Collections.Generic.HashSet<string>();
            // One hour for each seed.
            for (int seed = 1; seed <= 5; seed++)
            {
                PetBrain brain = new PetBrain(seed);
                brain.ChaseEnabled = false; // this specific experience is autonomous/random
                string previous = brain.State;
                for (int tick = 0; tick < 36000; tick++)
                {
                    double before = brain.X;
                    brain.Update(0.1, Point.Empty);
                    CheckBounds(brain);
                    observedStates.Add(brain.State);
                    if (brain.State == "idle") idle += 0.1;
                    // A tick counts as moving when X changes by more than 0.01 px. Vertical-only
                    // motion such as jumps is not counted here.
                    if (Math.Abs(brain.X - before) > 0.01) moving += 0.1;
                    // Only entries into a walk state are counted, so one walk lasting many ticks
                    // adds one episode.
                    if (brain.State != previous && (brain.State == "walk-left" || brain.State == "walk-right"))
                        walkingEpisodes++;
                    previous = brain.State;
                }
            }
            // The totals are in seconds, and 5 × 3600 = 18000 seconds turns them into fractions of
            // the whole run.
            idle /= 5 * 3600; moving /= 5 * 3600;
            Require(idle > 0.65, "Balanced should be idle for at least 65% of the simulation.");
            Require(moving > 0.01 && moving < 0.12, "Balanced should walk occasionally, not constantly.");
            Require(observedStates.Contains("sleep") && observedStates.Contains("sleep-prone") &&
                    observedStates.Contains("jump") && observedStates.Contains("stretch") &&
                    observedStates.Contains("perch"),
                "Autonomy should include both sleeping poses, distinct jumps, stretches and edge rest.");
            Require(walkingEpisodes >= 70,
                "Long simulation must show occasional walks.");
            // The invariant culture keeps the percent formatting the same on every machine.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Balanced simulation: five seeds, 5 hours; idle {0:P1}, moving {1:P1}, {2} walking episodes, {3} distinct states.",
                idle, moving, walkingEpisodes, observedStates.Count);
        }

        /// <summary>
        /// Perch (edge rest) must reach an actual edge of an 3840 px wide work area that lies left
        /// of the origin. Then a walk must survive a change of monitor and sprite size.
        /// </summary>
        private static void TestResizeAndEdgeRest()
        {
            PetBrain brain = new PetBrain(12);
            brain.Recenter(new Rectangle(-3840, 0, 3840, 2120));
            brain.Trigger("perch");
            // Perching may need an approach walk first. Up to 400 ticks are allowed for the state
            // to become perch.
            for (int i = 0; i < 400 && brain.State != "perch"; i++)
            {
                brain.Update(0.1, Point.Empty);
                CheckBounds(brain);
            }
            // The pet counts as resting at an edge when it touches the left bound or when its
            // right side touches the right bound.
            double targetLeft = Math.Abs(brain.X - brain.Bounds.Left);
            double targetRight = Math.Abs(brain.X - (brain.Bounds.Right - brain.Width));
            Require(brain.State == "perch" && Math.Min(targetLeft, targetRight) < 0.01,
                "Edge rest must reach a real screen edge on a wide monitor.");

            // Sprite size can change while walking without carrying the pet off-screen.
            brain.Recenter(new Rectangle(0, 0, 1920, 1080));
            brain.Trigger("walk-right");
            brain.Update(0.1, Point.Empty);
            // The new area spans y -800 to -40 and the sprite becomes 384 by 416, so the new floor
            // Y is -40 - 416 = -456.
            brain.Bounds = new Rectangle(-1200, -800, 1200, 760);
            brain.Width = 384; brain.Height = 416; brain.Scale = 2;
            brain.ClampToBounds();
            for (int i = 0; i < 500; i++)
            {
                brain.Update(0.1, Point.Empty);
                CheckBounds(brain);
            }
            Require(Math.Abs(brain.Y - (brain.Bounds.Bottom - brain.Height)) < 0.01,
                "Changing monitor and sprite size mid-walk must settle to the new floor.");
        }
        /// <summary>
        /// Builds a brain on two touching 1920x1050 displays side by side, meeting at x 1920, and
        /// places it on the first display.
        /// </summary>
        private static PetBrain DualBrain(int seed)
        {
            PetBrain brain = new PetBrain(seed);
            // These tests compare precise movement or intentionally cancel travel.
            // The interactive chase default is covered separately.
            brain.ChaseEnabled = false;
            brain.SetMonitors(new[]
            {
                new Rectangle(0, 0, 1920, 1050),
                new Rectangle(1920, 0, 1920, 1050)
            });
            brain.Recenter(new Rectangle(0, 0, 1920, 1050));
            return brain;
        }

        /// <summary>
        /// Crossing checks: a ground walk across the seam, a jump back over it, three awkward
        /// layouts, and a single monitor where no crossing is possible.
        /// </summary>
        private static void TestMultipleMonitors()
        {
            PetBrain brain = DualBrain(75);

            // Same-height, touching displays: the loop begins before the boundary, crosses
            // without pausing, and lands on the second work area.
            brain.Trigger("cross-walk");
            // Transit begins at the trigger, covering the walk toward the seam as well as the
            // crossing itself.
            Require(brain.IsInTransit, "Cross-walk must include the approach to the boundary.");
            bool sawBoundary = false;
            double crossX = brain.X;
            for (int i = 0; i < 500 && brain.IsInTransit; i++)
            {
                brain.Update(0.1, Point.Empty);
                // Every tick X must grow by at most 9.01 px, which is about 90 px per second at
                // 0.1 s per tick. No backward step and no jump is allowed.
                Require(brain.X >= crossX && brain.X - crossX <= 9.01,
                    "Cross walking must move continuously at a normal speed.");
                Require(Math.Abs(brain.Y - 842) < 0.001, "Same-height monitors must allow ground-level crossing.");
                // sawBoundary records a tick where the sprite straddles x 1920, so the pet really
                // passed the seam rather than appearing on the other side.
                if (brain.X < 1920 && brain.X + brain.Width > 1920) sawBoundary = true;
                crossX = brain.X;
            }
            Require(sawBoundary && !brain.IsInTransit && brain.CurrentMonitorIndex == 1,
                "Pet must traverse the seam and land on the second monitor.");

            // A jump can arc over the boundary and land back on the first monitor.
            brain.Trigger("cross-jump");
            // Going back is a jump. Y below 820 means the pet rose more than 22 px above the 842
            // floor during the flight.
            bool sawAirborne = false;
            double lastProgress = 0;
            for (int i = 0; i < 500 && brain.IsInTransit; i++)
            {
                brain.Update(0.1, Point.Empty);
                if (brain.State == "cross-jump")
                {
                    sawAirborne |= brain.Y < 820;
                    Require(brain.MotionProgress >= lastProgress && brain.MotionProgress <= 1,
                        "Jump progress must be monotonic and normalized.");
                    lastProgress = brain.MotionProgress;
                }
            }
            Require(sawAirborne && brain.CurrentMonitorIndex == 0 && !brain.IsInTransit,
                "Cross-jump must arc back onto the first monitor.");
            CheckBounds(brain);

            // Differing heights, negative origins, and gaps all end on a real monitor.
            Rectangle[][] layouts =
            {
                new[] { new Rectangle(-1920, 200, 1920, 1000), new Rectangle(0, 0, 1600, 900) },
                new[] { new Rectangle(0, 0, 1920, 1000), new Rectangle(0, -1100, 1920, 1000) },
                new[] { new Rectangle(0, 0, 1200, 900), new Rectangle(1500, -300, 1400, 1000) }
            };
            foreach (Rectangle[] layout in layouts)
            {
                brain.SetMonitors(layout);
                brain.Recenter(layout[0]);
                brain.Trigger("cross-walk");
                bool airborne = false;
                for (int i = 0; i < 1000 && brain.IsInTransit; i++)
                {
                    brain.Update(0.1, Point.Empty);
                    airborne |= brain.State == "cross-jump";
                }
                Require(airborne && brain.CurrentMonitorIndex == 1 && !brain.IsInTransit,
                    "Uneven, vertical, or gapped layouts must jump to an actual destination.");
                CheckBounds(brain);
            }
            // With only one monitor, cross-jump must be refused at once. The pet is not in transit
            // and stays idle without any update.
            brain.SetMonitors(new[] { new Rectangle(0, 0, 1920, 1080) });
            brain.Trigger("cross-jump");
            Require(!brain.IsInTransit && brain.State == "idle", "A single monitor has no crossing destination.");
        }

        /// <summary>
        /// Edge hiding works only at outer edges: the pet slides fully off the screen, peeks its
        /// head back, can be emerged on request, and also comes out by itself.
        /// </summary>
        private static void TestEdgeHiding()
        {
            PetBrain brain = DualBrain(22);
            // Touching monitors share absolute x=1920, but peeking there would only make the pet vanish.
            brain.X = 1728;
            brain.Trigger("hide");
            Require(brain.HideSide == -1, "The first monitor must hide at the exposed left edge, never its shared seam.");

            bool sawFaceDown = false, sawExposedHead = false;
            for (int i = 0; i < 700; i++)
            {
                brain.Update(0.1, Point.Empty);
                CheckBounds(brain);
                // sawFaceDown means the whole sprite lies left of x 0, with its right side at or
                // before the monitor edge.
                if (brain.IsEdgeHidden && brain.X + brain.Width <= 0.01)
                    sawFaceDown = true;
                if (brain.State == "peek-left" && Math.Abs(brain.X + brain.Width * 0.5) < 0.001)
                {
                    sawExposedHead = true;
                    // While peeking, the clip must be exactly monitor 0's absolute rectangle.
                    Require(brain.ClipBounds == new Rectangle(0, 0, 1920, 1050),
                        "Hidden clipping must use the absolute source monitor rectangle.");

                    double pausedX = brain.X, pausedTime = brain.StateTime;
                    brain.Paused = true;
                    Simulate(brain, 2, Point.Empty);
                    Require(brain.X == pausedX && brain.StateTime == pausedTime,
                        "Pausing must freeze the head-peeking sequence.");
                    brain.Paused = false;
                    break;
                }
            }
            Require(sawFaceDown && sawExposedHead, "The body must disappear before the head peeks back out.");
            // Two seconds after emerge, the pet must be idle, fully visible and standing at X 0.
            brain.Trigger("emerge");
            Simulate(brain, 2, Point.Empty);
            Require(!brain.IsEdgeHidden && brain.State == "idle" && brain.X == 0,
                "Explicit emerge must return a visible whole pet promptly.");

            // Moving to the second display makes its right edge the outer one. The pet must then
            // finish the hide and reach idle within 60 seconds on its own.
            brain.Recenter(new Rectangle(1920, 0, 1920, 1050));
            brain.Trigger("hide");
            Require(brain.HideSide == 1, "The second monitor must use the exposed right edge.");
            bool selfEmerged = false;
            for (int i = 0; i < 600; i++)
            {
                brain.Update(0.1, Point.Empty);
                CheckBounds(brain);
                if (brain.State == "idle") { selfEmerged = true; break; }
            }
            Require(selfEmerged && !brain.IsEdgeHidden, "Autonomous hiding must finish without requiring a user click.");
        }

        /// <summary>
        /// Each setting change here must take effect immediately, checked without any Update in
        /// between: roaming off, display removal, hiding off, a drag, and a resize.
        /// </summary>
        private static void TestMonitorChangesAndCancellation()
        {
            PetBrain brain = DualBrain(13);
            brain.Trigger("cross-jump");
            brain.RoamingEnabled = false;
            // No update runs between the setting change and the check, so cancelling the crossing
            // is the setter's job.
            Require(!brain.IsInTransit, "Disabling roaming must cancel a queued crossing.");
            CheckBounds(brain);
            brain.RoamingEnabled = true;

            brain.Trigger("cross-jump");
            while (brain.State != "cross-jump") brain.Update(0.1, Point.Empty);
            // 0.4 s more puts the pet part-way through the flight before it is paused.
            brain.Update(0.4, Point.Empty);
            brain.Paused = true;
            // The display list shrinks to one display at a negative origin. The paused brain must
            // land back on index 0 without any update.
            brain.SetMonitors(new[] { new Rectangle(-1600, -100, 1600, 900) });
            Require(!brain.IsInTransit && brain.CurrentMonitorIndex == 0,
                "Display removal must recover even while paused in flight.");
            CheckBounds(brain);
            brain.Paused = false;

            brain.Trigger("hide");
            while (!brain.IsEdgeHidden) brain.Update(0.1, Point.Empty);
            brain.HidingEnabled = false;
            Require(!brain.IsEdgeHidden, "Disabling hiding must immediately restore accessibility.");
            CheckBounds(brain);

            brain.HidingEnabled = true;
            brain.Trigger("hide");
            while (!brain.IsEdgeHidden) brain.Update(0.1, Point.Empty);
            brain.BeginDrag();
            Require(brain.IsDragging && !brain.IsEdgeHidden, "Dragging must cancel hiding.");
            CheckBounds(brain);
            brain.EndDrag();

            brain.Trigger("hide");
            while (!brain.IsEdgeHidden) brain.Update(0.1, Point.Empty);
            // The larger sprite no longer matches the hidden offsets, and ClampToBounds must drop
            // the hide rather than keep the pet partly off-screen.
            brain.Width = 384; brain.Height = 416; brain.Scale = 2;
            brain.ClampToBounds();
            Require(!brain.IsEdgeHidden, "Resizing must cancel a partially hidden pose.");
            CheckBounds(brain);
        }

        /// <summary>
        /// Two hours (72000 ticks) of pure autonomy on the dual layout. It checks that both screens
        /// are visited and that roaming and hiding happen now and then, and it returns a summary.
        /// </summary>
        private static string TestMultiMonitorActivity()
        {
            PetBrain brain = DualBrain(93);
            var visited = new System.Collections.Generic.HashSet<int>();
            int crossings = 0, peeks = 0, stationary = 0;
            bool wasCrossing = false, wasHidden = false;
            for (int tick = 0; tick < 72000; tick++) // two hours
            {
                double beforeX = brain.X, beforeY = brain.Y;
                brain.Update(0.1, Point.Empty);
                visited.Add(brain.CurrentMonitorIndex);
                // Crossings and hides are counted when they begin, when the flag turns true after
                // being false, so one long crossing counts once.
                if (brain.IsInTransit && !wasCrossing) crossings++;
                if (brain.IsEdgeHidden && !wasHidden) peeks++;
                // Stationary means the combined X and Y movement in the tick is under 0.01 px.
                // More than 75% of the ticks must be still.
                if (Math.Abs(brain.X - beforeX) + Math.Abs(brain.Y - beforeY) < 0.01) stationary++;
                wasCrossing = brain.IsInTransit;
                wasHidden = brain.IsEdgeHidden;
                CheckBounds(brain);
            }
            double stationaryFraction = stationary / 72000.0;
            Require(visited.Contains(0) && visited.Contains(1), "Autonomy must visit both screens without manual triggers.");
            Require(crossings >= 12 && crossings <= 40 && peeks >= 8,
                "Balanced autonomy should occasionally roam and hide during two hours.");
            Require(stationaryFraction > 0.75, "Balanced dual-monitor behavior should remain still most of the time.");
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Dual-monitor simulation: two hours; {0} crossings, {1} hiding episodes, stationary {2:P1}.",
                crossings, peeks, stationaryFraction);
        }

        /// <summary>
        /// Ceiling rounds fractional durations up, so the brain runs at least the requested time.
        /// Two seconds gives 20 updates of 0.1.
        /// </summary>
        private static void Simulate(PetBrain brain, double seconds, Point cursor)
        {
            int ticks = (int)Math.Ceiling(seconds / 0.1);
            for (int i = 0; i < ticks; i++) brain.Update(0.1, cursor);
        }

        /// <summary>
        /// Picks the position rule for the pet's situation. In transit only finite coordinates are
        /// required. When hidden at an edge, the pet may stand up to one sprite width outside the
        /// bounds but must be on the floor. Otherwise it must lie fully inside the work area.
        /// </summary>
        private static void CheckBounds(PetBrain brain)
        {
            if (brain.IsInTransit)
            {
                // A crossing intentionally uses two monitor shelves; bounds return on arrival.
                Require(!double.IsNaN(brain.X) && !double.IsInfinity(brain.X) &&
                        !double.IsNaN(brain.Y) && !double.IsInfinity(brain.Y),
                    "Cross-screen motion must retain finite coordinates.");
                return;
            }
            if (brain.IsEdgeHidden)
            {
                // The hidden floor uses Math.Max, so a sprite taller than the area is held at the
                // area's top instead of above it.
                bool visibleAtExposedEdge =
                    brain.X >= brain.Bounds.Left - brain.Width - 0.001 &&
                    brain.X <= brain.Bounds.Right + 0.001 &&
                    Math.Abs(brain.Y - Math.Max(brain.Bounds.Top, brain.Bounds.Bottom - brain.Height)) < 0.001;
                Require(visibleAtExposedEdge,
                    "Hidden motion must stay within one sprite width of its selected screen edge.");
                return;
            }
            // The largest allowed X is Left plus width minus sprite width, but never below Left.
            // For the empty area at (-500,-500) this gives -500, pinning the pet to the origin.
            // Width and height below 1 are treated as 1.
            double maxX = Math.Max(brain.Bounds.Left, brain.Bounds.Left + Math.Max(0, brain.Bounds.Width) - Math.Max(1, brain.Width));
            double maxY = Math.Max(brain.Bounds.Top, brain.Bounds.Top + Math.Max(0, brain.Bounds.Height) - Math.Max(1, brain.Height));
            Require(brain.X >= brain.Bounds.Left - 0.001 && brain.X <= maxX + 0.001 &&
                    brain.Y >= brain.Bounds.Top - 0.001 && brain.Y <= maxY + 0.001,
                "Pet must remain in its work area (or at its origin if smaller than the sprite).");
        }

        /// <summary>
        /// Counts every call before testing, so a failed check is also counted. The message is
        /// prefixed before it is thrown.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            checks++;
            if (!condition) throw new InvalidOperationException("Behavior test failed: " + message);
        }
    }
}
