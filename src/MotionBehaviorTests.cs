/*
 * Drives a PetBrain through scripted fixed-step Update calls and turns each expected motion rule
 * into a Require check. The checks cover walking speed, local and cross-screen jump phases, a
 * paused drop, both sleep poses, the hammer spin and long autonomous runs. Run resets the shared
 * check counter, calls each test in order and returns a pass summary. The first failed check
 * throws instead, so no partial count is reported. Each test builds its own brain from its own
 * fixed seed, so tests share no pet state.
 */
using System;

namespace PowerDesktop
{
    /// <summary>
    /// Encodes the ordinary walk cadence and planted-versus-airborne jump invariants.
    /// </summary>
    public static class MotionBehaviorTests
    {
        /// <summary>
        /// Counts every Require call across one Run. It is reset at the start of Run, so repeated
        /// runs report only their own checks.
        /// </summary>
        private static int checks;

        public static string Run()
        {
            checks = 0;
            TestUniformWalking();
            TestJumpPhases();
            TestCrossLanding();
            TestPausedDrop();
            TestSleeping();
            TestSpin();
            TestAutonomousChoices();
            return "PASS: " + checks + " motion/sleep/spin checks; constant walking speed, fixed takeoff and landing poses, local and cross-screen jumps, paused drop recovery, both random sleeping poses, and bounded interruptible 10.8-second hammer spin.";
        }

        private static PetBrain NewBrain(int seed)
        {
            // Chase, hiding and blood hammer are switched off so those behaviors cannot take over
            // the states being measured. TestAutonomousChoices turns blood hammer back on.
            return new PetBrain(seed) { ChaseEnabled = false, HidingEnabled = false, BloodHammerEnabled = false };
        }

        private static void TestUniformWalking()
        {
            PetBrain brain = NewBrain(1500);
            foreach (string state in new[] { "walk-left", "walk-right" })
            {
                brain.Recenter(new System.Drawing.Rectangle(0, 0, 1920, 1050));
                brain.Trigger(state);
                double previous = brain.X;
                // Each 0.1 s step must move exactly 5.2 px in either direction, which is 52 px/s,
                // while Y stays at 842.
                for (int i = 0; i < 30; i++)
                {
                    brain.Update(0.1, System.Drawing.Point.Empty);
                    Require(Math.Abs(Math.Abs(brain.X - previous) - 5.2) < 0.000001 && brain.Y == 842.0, "Ordinary walking must remain at 52 scaled pixels/second with no vertical jump.");
                    previous = brain.X;
                }
            }

            brain.SetMonitors(new[] { new System.Drawing.Rectangle(0, 0, 1920, 1050), new System.Drawing.Rectangle(1920, 0, 1920, 1050) });
            brain.Recenter(new System.Drawing.Rectangle(0, 0, 1920, 1050));
            // Starting at X = 1700 with 30 steps of 9 px (270 px in all) carries the pet past the
            // 1920 px edge. Both the approach and the crossing are therefore timed, and the signed
            // difference requires rightward motion.
            brain.X = 1700.0;
            brain.Trigger("cross-walk");
            double crossPrevious = brain.X;
            for (int i = 0; i < 30; i++)
            {
                brain.Update(0.1, System.Drawing.Point.Empty);
                Require(Math.Abs(brain.X - crossPrevious - 9.0) < 0.000001 && brain.Y == 842.0, "Cross-walking must keep 90 pixels/second, including the approach/crossing transition.");
                crossPrevious = brain.X;
            }
        }

        private static void TestJumpPhases()
        {
            foreach (string state in new[] { "jump", "jump-left", "jump-right" })
            {
                PetBrain brain = NewBrain(1501);
                // The resting position is captured before Trigger so every later phase is compared
                // against it.
                double startX = brain.X, startY = brain.Y;
                brain.Trigger(state);
                Require(brain.State == "jump-ready", "A local jump starts with a distinct anticipation pose.");
                // Three 0.05 s steps (0.15 s) must all leave the pet in jump-ready at its exact
                // start point, so takeoff can only happen later.
                for (int i = 0; i < 3; i++)
                {
                    brain.Update(0.05, System.Drawing.Point.Empty);
                    Require(brain.State == "jump-ready" && brain.X == startX && brain.Y == startY, "Anticipation feet stay planted before takeoff.");
                }

                bool sawFlight = false;
                // Flight is sampled in 0.01 s steps, capped at 100 steps (1 s). Y may never exceed
                // startY, so the arc only rises above the start row, because screen Y grows
                // downward.
                for (int i = 0; i < 100 && brain.State != "jump-land"; i++)
                {
                    brain.Update(0.01, System.Drawing.Point.Empty);
                    if (brain.State == "jump")
                    {
                        sawFlight = true;
                        Require(brain.Y <= startY && brain.MotionProgress >= 0.0 && brain.MotionProgress <= 1.0, "Local flight must use the airborne state with valid motion progress.");
                    }
                }
                // Worked example: from X = x0, jump-left must land at x0 - 140, jump-right at x0 +
                // 140, and plain jump back at x0.
                double expectedX = startX + (state == "jump-left" ? -140.0 : state == "jump-right" ? 140.0 : 0.0);
                Require(sawFlight && brain.State == "jump-land" && Math.Abs(brain.X - expectedX) < 0.000001 && brain.Y == startY, "Coordinates must reach the actual destination before the landing pose appears.");
                // The landing pose must hold for 30 steps of 0.01 s and then end within one 0.05 s
                // step. This brackets recovery at roughly 0.30 to 0.35 s after contact, with no
                // movement at any point.
                for (int i = 0; i < 30; i++)
                {
                    brain.Update(0.01, System.Drawing.Point.Empty);
                    Require(brain.State == "jump-land" && brain.X == expectedX && brain.Y == startY, "A planted landing pose must never slide horizontally or vertically.");
                }
                brain.Update(0.05, System.Drawing.Point.Empty);
                Require(brain.State == "idle" && brain.X == expectedX && brain.Y == startY, "Landing recovery finishes at exactly the committed target.");
            }
        }


        private static void TestCrossLanding()
        {
            // The second monitor starts 180 px right of the first one's right edge and 100 px
            // higher, so the jump must bridge a gap and change height.
            System.Drawing.Rectangle[] display = { new System.Drawing.Rectangle(0, 0, 1920, 1050), new System.Drawing.Rectangle(2100, -100, 1600, 1000) };
            PetBrain brain = NewBrain(1502);
            brain.SetMonitors(display);
            brain.Recenter(display[0]);
            brain.X = 1728.0;
            brain.Trigger("cross-jump");
            double startX = brain.X, startY = brain.Y;
            Require(brain.State == "jump-ready" && brain.IsInTransit, "Cross-screen jump must prepare at the takeoff edge.");
            brain.Update(0.1, System.Drawing.Point.Empty);
            Require(brain.X == startX && brain.Y == startY && brain.State == "jump-ready", "Cross-screen anticipation must be stationary.");
            bool sawTravel = false;
            // Up to 600 steps of 0.01 s (6 s) are allowed for transit, and the loop exits as soon
            // as IsInTransit clears. Throughout transit, jump-land must never appear.
            for (int i = 0; i < 600 && brain.IsInTransit; i++)
            {
                brain.Update(0.01, System.Drawing.Point.Empty);
                sawTravel |= brain.State == "cross-jump";
                Require(brain.State != "jump-land" || !brain.IsInTransit, "The grounded landing pose cannot be shown during cross-screen translation.");
            }
            Require(sawTravel && brain.State == "jump-land" && brain.CurrentMonitorIndex == 1 && brain.Y == 692.0, "Cross-screen flight commits the destination monitor before landing.");
            double landX = brain.X, landY = brain.Y;
            // StateTime is recorded so the paused 0.2 s update can be shown to advance neither the
            // clock nor the position.
            double landTime = brain.StateTime;
            brain.Paused = true;
            brain.Update(0.2, System.Drawing.Point.Empty);
            Require(brain.StateTime == landTime && brain.X == landX && brain.Y == landY, "Pause freezes ordinary landing recovery.");
            brain.Paused = false;
            for (int i = 0; i < 30; i++)
            {
                brain.Update(0.01, System.Drawing.Point.Empty);
                Require(brain.State == "jump-land" && brain.X == landX && brain.Y == landY, "Cross-screen landing remains planted throughout recovery.");
            }
            brain.Update(0.05, System.Drawing.Point.Empty);
            Require(brain.State == "idle" && brain.X == landX && brain.Y == landY, "Cross-screen recovery must not introduce a final slide.");
        }

        private static void TestPausedDrop()
        {
            PetBrain brain = NewBrain(1503);
            // Pause is set before the drag so that the release, fall and landing all run while
            // paused.
            brain.Paused = true;
            brain.BeginDrag();
            brain.StartDragAnimation();
            // Worked example: released at (430, 100), the pet must fall straight down to the floor
            // at Y 872, with X fixed at 430 for all 250 steps (2.5 s).
            brain.X = 430.0;
            brain.Y = 100.0;
            brain.EndDrag();
            bool sawLanding = false;
            for (int i = 0; i < 250; i++)
            {
                brain.Update(0.01, System.Drawing.Point.Empty);
                Require(brain.X == 430.0, "A released pet must not drift sideways during a paused fall or landing.");
                sawLanding |= brain.State == "jump-land";
                if (brain.State == "jump-land") Require(brain.Y == 872.0 && !brain.IsFalling, "Drop landing starts only on the floor.");
            }
            // The drop must finish in idle and still leave Paused set. The following 0.2 s update
            // then proves the frozen idle clock does not restart.
            Require(sawLanding && brain.State == "idle" && brain.Paused, "A paused drop completes its landing then returns to frozen idle.");
            double frozenTime = brain.StateTime;
            brain.Update(0.2, System.Drawing.Point.Empty);
            Require(brain.StateTime == frozenTime, "Finishing the drop must not re-enable autonomous animation.");
        }

        private static void TestSleeping()
        {
            PetBrain brain = NewBrain(1504);
            int normal = 0, prone = 0;
            // Over 200 random sleep triggers, each pose must appear more than 65 times, about a
            // third of the trials. A choice that rarely picks one pose therefore fails.
            for (int i = 0; i < 200; i++)
            {
                brain.Trigger("sleep");
                Require(brain.IsSleeping, "The shared sleep action must enter one of the two sleeping poses.");
                if (brain.State == "sleep") normal++;
                else if (brain.State == "sleep-prone") prone++;
            }
            Require(normal > 65 && prone > 65, "Manual random sleep must reach both poses at approximately equal frequency.");
            brain.Trigger("sleep-normal");
            Require(brain.State == "sleep", "Normal sleep is explicitly selectable.");
            brain.Trigger("sleep-prone");
            Require(brain.State == "sleep-prone", "Prone sleep is explicitly selectable.");
            // The 0.2 s update before pausing lets the sleep clock advance first, so the frozen
            // comparison is taken mid-pose.
            brain.Update(0.2, System.Drawing.Point.Empty);
            brain.Paused = true;
            double frozenTime = brain.StateTime;
            brain.Update(0.2, System.Drawing.Point.Empty);
            Require(brain.StateTime == frozenTime && brain.IsSleeping, "Pausing must freeze prone sleeping and its visual clock.");
            brain.Paused = false;
            brain.Trigger("wave");
            Require(!brain.IsSleeping && brain.State == "wave", "Either sleeping pose can be interrupted by a normal action.");
        }

        private static void TestSpin()
        {
            // Each scale reruns the whole spin sequence with a matching pet size. At scale 1.5 the
            // size is round(192 * 1.5) = 288 by round(208 * 1.5) = 312.
            foreach (double scale in new[] { 0.75, 1.0, 1.5, 2.0 })
            {
                PetBrain brain = NewBrain(1505);
                brain.Scale = scale;
                brain.Width = (int)System.Math.Round(192.0 * scale);
                brain.Height = (int)System.Math.Round(208.0 * scale);
                // The screen has a negative origin and the pet sits at its left edge, X = -1920,
                // so the trigger must move the anchor inward. The check needs 96*scale px of
                // canvas left of X, 288*scale px right of X and 112*scale px above Y inside
                // Bounds. At scale 1.5 that is 144, 432 and 168 px.
                brain.Recenter(new System.Drawing.Rectangle(-1920, -100, 1920, 1050));
                brain.X = -1920.0;
                brain.Trigger("hammer-spin");
                Require(brain.IsHammerSpin && brain.IsLargeEffect && !brain.IsBloodHammer && !brain.IsBloodHammerV2, "Spin has a distinct flag while sharing only the enlarged canvas contract.");
                Require(brain.X - System.Math.Round(96.0 * scale) >= brain.Bounds.Left && brain.X + System.Math.Round(288.0 * scale) <= brain.Bounds.Right && brain.Y - System.Math.Round(112.0 * scale) >= brain.Bounds.Top, "Scaled spin canvas must fit the current real screen.");

                brain.Update(0.2, System.Drawing.Point.Empty);
                brain.Paused = true;
                double frozenTime = brain.StateTime, frozenX = brain.X, frozenY = brain.Y;
                brain.Update(0.25, System.Drawing.Point.Empty);
                Require(brain.StateTime == frozenTime && brain.X == frozenX && brain.Y == frozenY, "Pause freezes the spin timeline and anchor.");
                brain.Paused = false;

                // Re-triggering after 0.2 s of the earlier spin must restart the timeline. After
                // 107 steps of 0.1 s (10.7 s) the spin must still run, and the 108th step, at 10.8
                // s, must return it to idle with a normal canvas.
                brain.Trigger("hammer-spin");
                for (int i = 0; i < 107; i++) brain.Update(0.1, System.Drawing.Point.Empty);
                Require(brain.IsHammerSpin, "Spin must retain its full 10.8-second sequence.");
                brain.Update(0.1, System.Drawing.Point.Empty);
                Require(brain.State == "idle" && !brain.IsLargeEffect, "Spin must return to a normal canvas at 10.8 seconds.");

                brain.Trigger("hammer-spin");
                brain.BeginDrag();
                brain.StartDragAnimation();
                Require(!brain.IsLargeEffect && brain.IsDragging, "Dragging interrupts the entire enlarged spin effect.");
                brain.EndDrag();

                brain.Trigger("hammer-spin");
                brain.Trigger("sleep-prone");
                Require(brain.IsSleeping && !brain.IsLargeEffect, "An explicit action replaces spin immediately.");

                // Changing Width while paused must still cancel the spin on the next update. Width
                // is restored afterwards so the next case starts from the scaled size.
                brain.Trigger("hammer-spin");
                brain.Paused = true;
                brain.Width++;
                brain.Update(0.1, System.Drawing.Point.Empty);
                Require(!brain.IsLargeEffect && brain.State == "idle" && brain.Paused, "Size changes recover a paused spin safely.");
                brain.Paused = false;
                brain.Width--;

                brain.Trigger("hammer-spin");
                // Reducing the layout to a single monitor at the origin leaves the negative-origin
                // screen behind. The spin must be cancelled and monitor index 0 selected.
                brain.SetMonitors(new[] { new System.Drawing.Rectangle(0, 0, 1920, 1050) });
                Require(!brain.IsLargeEffect && brain.State == "idle" && brain.CurrentMonitorIndex == 0, "A monitor change must cancel spin and select a reachable display.");
            }

            PetBrain tiny = NewBrain(1506);
            // Worked example: at scale 1 the spin canvas needs 96 + 288 = 384 px of width, more
            // than this 300 px screen, so the trigger must leave the pet idle.
            tiny.Recenter(new System.Drawing.Rectangle(0, 0, 300, 250));
            tiny.Trigger("hammer-spin");
            Require(tiny.State == "idle" && !tiny.IsLargeEffect, "Spin must decline when its canvas cannot fit.");
        }

        private static void TestAutonomousChoices()
        {
            PetBrain brain = NewBrain(1507);
            // Blood hammer is re-enabled so the cooldown check covers both kinds of large effect,
            // spin and hammer.
            brain.BloodHammerEnabled = true;
            bool walked = false, jumped = false, sleptNormal = false, sleptProne = false, spun = false;
            double lastSpin = -1.0;
            // 144000 steps of 0.1 s simulate 14400 s, four hours, of autonomous play.
            for (int i = 0; i < 120 * 60 * 20; i++)
            {
                bool beforeLarge = brain.IsLargeEffect;
                string beforeState = brain.State;
                brain.Update(0.1, System.Drawing.Point.Empty);
                walked |= brain.State == "walk-left" || brain.State == "walk-right";
                jumped |= brain.State == "jump";
                sleptNormal |= brain.State == "sleep";
                sleptProne |= brain.State == "sleep-prone";
                spun |= brain.IsHammerSpin;
                // A large effect that begins in this step is timed at (i + 1) * 0.1 s, because the
                // update has already run. It must start from idle, no earlier than 180 s, and at
                // least 480 s after the previous start, with 479.999 absorbing rounding drift.
                if (!beforeLarge && brain.IsLargeEffect)
                {
                    double now = (i + 1) * 0.1;
                    Require(beforeState == "idle" && now >= 180.0, "A random spin or hammer starts only at an eligible idle decision.");
                    Require(lastSpin < 0.0 || now - lastSpin >= 479.999, "Spin must share the rare balanced prank cooldown.");
                    lastSpin = now;
                }
            }
            Require(walked && jumped && sleptNormal && sleptProne && spun, "Autonomy must independently reach walking, jumping, both sleeps, and spin.");
            brain.Activity = ActivityLevel.Quiet;
            brain.Trigger("idle");
            // Quiet mode then runs for 36000 steps, one hour, and must never start a large effect.
            for (int i = 0; i < 120 * 5 * 60; i++)
            {
                brain.Update(0.1, System.Drawing.Point.Empty);
                Require(!brain.IsLargeEffect, "Quiet activity must not trigger a surprise spin or hammer prank.");
            }
        }

        private static void Require(bool condition, string message)
        {
            // The check is counted before it is tested, and the first false condition throws with
            // its message, which ends Run.
            checks++;
            if (!condition) throw new InvalidOperationException("Motion behavior test failed: " + message);
        }
    }
}
