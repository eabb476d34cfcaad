/*
 * Self-checks that drive PetBrain through directional hops, verifying positions frame by frame
 * along with scaling, screen-edge clamping, pause, cancellation, random direction choice and
 * unattended behavior choice. Run resets a shared counter and then runs five groups in a fixed
 * order. Every Require call increments the counter and throws InvalidOperationException on the
 * first failure, so later groups do not run. Each group builds brains with fixed seeds and with
 * chase, hiding, roaming and the blood hammer turned off, leaving hops and the default autonomous
 * behavior.
 */
using System;
using System.Drawing;

namespace PowerDesktop
{
    public static class HopBehaviorTests
    {
        /// <summary>
        /// Number of Require calls in the current Run; Run resets it to zero first.
        /// </summary>
        private static int checks;

        public static string Run()
        {
            checks = 0;
            TestPlantedFeetAndDistance();
            TestScalingAndBounds();
            TestPauseAndCancellation();
            TestRandomAlias();
            TestAutonomy();
            return "PASS: " + checks + " hop behavior checks; original one-second bounce cycles, translation only during airborne frames, planted landing holds, floor baseline, exact scaled targets, pause, interruption, bounds, and autonomous smooth walking/hopping/single jumps.";
        }

        /// <summary>
        /// A fixed seed makes the brain's random choices repeat from run to run.
        /// </summary>
        private static PetBrain NewBrain(int seed)
        {
            return new PetBrain(seed) { ChaseEnabled = false, HidingEnabled = false, RoamingEnabled = false, BloodHammerEnabled = false };
        }

        /// <summary>
        /// One hop action is four one-second cycles, stepped here as 100 updates of 0.01 s each,
        /// covering 190 pixels or 47.5 per cycle. Updates 1–36 stay still, updates 37–59 move
        /// strictly toward the cycle's end, and updates 60–100 hold at that end.
        /// </summary>
        private static void TestPlantedFeetAndDistance()
        {
            foreach (int direction in new[] { -1, 1 })
            {
                PetBrain brain = NewBrain(1601);
                double start = brain.X, floor = brain.Y;
                brain.Trigger(direction < 0 ? "hop-left" : "hop-right");
                Require(brain.IsHopping && brain.State == (direction < 0 ? "hop-left" : "hop-right"), "Bouncy travel has its own left/right state, separate from walking and single jumps.");
                for (int cycle = 0; cycle < 4; cycle++)
                {
                    // For example, moving right in cycle 2 goes from start + 95 to start + 142.5.
                    double cycleStart = start + direction * (190.0 / 4.0) * cycle;
                    double cycleEnd = cycleStart + direction * (190.0 / 4.0);
                    for (int frame = 1; frame <= 100; frame++)
                    {
                        var before = brain.X;
                        brain.Update(1.0 / 100.0, Point.Empty);
                        // Y must stay exactly on the floor the whole time; exact equality is
                        // intended here.
                        Require(brain.Y == floor, "The old hopping artwork supplies all lift; the window must remain on its floor baseline.");
                        if (frame <= 36) Require(Near(brain.X, cycleStart) && Near(brain.X, before), "Anticipation and planted takeoff frames must not slide.");
                        else if (frame < 60) Require(direction * (brain.X - before) > 0 && direction * (cycleEnd - brain.X) > 0, "Horizontal travel happens during the original airborne frames.");
                        else Require(Near(brain.X, cycleEnd), "The destination is committed before every landing and remains fixed throughout recovery.");
                        if (frame > 60) Require(Near(brain.X, before), "All post-landing frames remain stationary, including the cycle boundary.");
                        // The hop must still be active on every update except the very last one of
                        // the fourth cycle.
                        if (cycle != 3 || frame != 100) Require(brain.IsHopping, "The final hop must keep its full recovery frames before going idle.");
                        // At update 48 the position is halfway; for example, cycle 0 to the right
                        // gives start + 23.75.
                        if (frame == 48) Require(Near(brain.X, (cycleStart + cycleEnd) * 0.5), "The airborne midpoint is halfway through the cycle's travel.");
                    }
                }
                // After 400 updates (4 s) the brain is idle at exactly 190 pixels from the start.
                Require(!brain.IsHopping && brain.State == "idle" && Near(brain.X, start + direction * 190), "Four complete cycles finish exactly at the manual 190-pixel target after four seconds.");
            }
        }

        /// <summary>
        /// The monitor is wide enough that a full hop is never clamped at any listed scale; width
        /// and height come from the 192 × 208 base size.
        /// </summary>
        private static void TestScalingAndBounds()
        {
            foreach (double scale in new[] { 0.25, 0.75, 1.0, 1.5, 2.0, 4.0 })
            {
                PetBrain brain = NewBrain(1602);
                brain.Scale = scale;
                brain.Width = (int)Math.Round(192 * scale);
                brain.Height = (int)Math.Round(208 * scale);
                var monitor = new Rectangle(-3000, -200, 6000, 1800);
                brain.Recenter(monitor);
                // For example, scale 1.5 gives a target 285 pixels to the right.
                double expected = brain.X + 190 * scale, floor = brain.Y;
                brain.Trigger("hop-right");
                // 15 × 0.25 s = 3.75 s: the last landing is already fixed at the target, but
                // recovery is still running.
                for (int i = 0; i < 15; i++) brain.Update(0.25, Point.Empty);
                Require(brain.IsHopping && Near(brain.X, expected) && brain.Y == floor, "Scaling changes travel distance while preserving the final recovery and four-second duration.");
                // The 16th update reaches 4 s and ends the hop.
                brain.Update(0.25, Point.Empty);
                Require(!brain.IsHopping && Near(brain.X, expected), "Scaled hopping finishes at its precise target.");

                foreach (int direction in new[] { -1, 1 })
                {
                    double edge = direction < 0 ? monitor.Left : monitor.Right - brain.Width;
                    // Starts 17 × scale pixels from the edge, so the hop is cut to a single cycle:
                    // at edge after 0.75 s, done at 1 s.
                    brain.X = edge - direction * 17 * scale;
                    brain.Trigger(direction < 0 ? "hop-left" : "hop-right");
                    for (int i = 0; i < 3; i++) brain.Update(0.25, Point.Empty);
                    Require(brain.IsHopping && Near(brain.X, edge) && brain.Y == floor, "A clamped short hop reaches the real edge and retains its planted recovery.");
                    brain.Update(0.25, Point.Empty);
                    Require(!brain.IsHopping && Near(brain.X, edge), "A short clamped hop completes exactly one full cycle.");
                    // A second trigger at an edge already reached must leave the brain idle
                    // without moving it.
                    brain.Trigger(direction < 0 ? "hop-left" : "hop-right");
                    Require(!brain.IsHopping && brain.State == "idle" && Near(brain.X, edge), "A target beyond an already-reached edge must not create an endless in-place hop.");
                }
            }

            PetBrain tooSmall = NewBrain(1603);
            // An 80 × 80 area is smaller than the 192 × 208 pet; the brain is expected to sit at
            // the area's top-left corner and refuse to hop.
            tooSmall.Recenter(new Rectangle(-50, -20, 80, 80));
            tooSmall.Trigger("hop-left");
            Require(tooSmall.State == "idle" && !tooSmall.IsHopping && tooSmall.X == -50 && tooSmall.Y == -20, "A work area smaller than the pet safely declines horizontal hopping.");
        }

        private static void TestPauseAndCancellation()
        {
            PetBrain brain = NewBrain(1604);
            brain.Trigger("hop-right");
            brain.Update(0.25, Point.Empty);
            // 0.48 s into the first cycle, which is mid-flight.
            brain.Update(0.23, Point.Empty);
            double x = brain.X, y = brain.Y, frozenTime = brain.StateTime;
            brain.Paused = true;
            // Forty paused updates with a moving cursor point must change neither position nor
            // StateTime.
            for (int i = 0; i < 40; i++) brain.Update(0.25, new Point(900 + i, 200));
            Require(brain.IsHopping && brain.X == x && brain.Y == y && brain.StateTime == frozenTime, "Pause freezes airborne hop position and animation time without consuming cycles.");
            brain.Paused = false;
            // Resuming reaches 0.60 s, where the first cycle's landing X is fixed.
            brain.Update(0.12, Point.Empty);
            Require(Near(brain.X, 911.5), "Resume continues the current hop to its original committed landing.");
            brain.Trigger("wave");
            Require(!brain.IsHopping && brain.State == "wave", "A manual action replaces hopping immediately.");
            brain.Update(0.1, Point.Empty);
            Require(Near(brain.X, 911.5), "Canceled hopping must not continue moving behind another action.");

            brain.Trigger("hop-left");
            brain.Update(0.25, Point.Empty);
            brain.Update(0.23, Point.Empty);
            // Drag starts mid-hop, and the brain is then repositioned by hand as a user drag would
            // do.
            brain.BeginDrag();
            brain.StartDragAnimation();
            brain.X = 400;
            brain.Y = 100;
            brain.Update(0.25, Point.Empty);
            Require(!brain.IsHopping && brain.IsDragging && brain.X == 400 && brain.Y == 100, "Dragging cancels hop movement and gives position control back to the user.");
            brain.EndDrag();
            // 20 × 0.1 s = 2 s is allowed for the drop to fall and finish its landing.
            for (int i = 0; i < 20; i++) brain.Update(0.1, Point.Empty);
            Require(brain.State == "idle" && !brain.IsHopping && brain.X == 400 && brain.Y == 872, "Dropping after a hop uses the normal fall and stationary landing recovery.");

            brain.Trigger("hop-right");
            brain.Update(0.25, Point.Empty);
            // Recentering onto a monitor to the left of the origin must drop the hop in progress.
            brain.Recenter(new Rectangle(-1920, 0, 1920, 1050));
            Require(!brain.IsHopping && brain.State == "idle" && brain.X == -1056 && brain.Y == 842, "Recenter cancels the prior target and adopts the requested screen.");
            brain.Trigger("hop-right");
            brain.Update(0.25, Point.Empty);
            brain.ClampToBounds();
            Require(!brain.IsHopping && brain.State == "idle", "Explicit relocation cancels hopping.");

            // Each mutation runs on a fresh, paused brain; the next Update must cancel the hop
            // even though the brain is paused.
            foreach (int mutation in new[] { 0, 1, 2, 3 })
            {
                PetBrain moving = NewBrain(1610 + mutation);
                moving.Trigger("hop-right");
                moving.Update(0.25, Point.Empty);
                moving.Paused = true;
                if (mutation == 0) moving.Width += 1;
                else if (mutation == 1) moving.Scale = 1.5;
                else if (mutation == 2) moving.Bounds = new Rectangle(-1600, -100, 1600, 900);
                else moving.SetMonitors(new[] { new Rectangle(-1600, -100, 1600, 900) });
                moving.Update(0.1, Point.Empty);
                Require(!moving.IsHopping && moving.State == "idle" && moving.Paused, "Size, scale, bounds and monitor changes cancel stale hop paths even while paused.");
                Require(moving.X >= moving.Bounds.Left && moving.X <= moving.Bounds.Right - moving.Width && moving.Y == moving.Bounds.Bottom - moving.Height, "Canceled paths recover onto the current real screen's floor.");
            }
        }

        private static void TestRandomAlias()
        {
            PetBrain brain = NewBrain(1620);
            int left = 0, right = 0;
            for (int i = 0; i < 200; i++)
            {
                // Recentering before every trial resets the position, so neither screen edge can
                // block a direction.
                brain.Recenter(new Rectangle(0, 0, 1920, 1080));
                brain.Trigger("hop");
                if (brain.State == "hop-left") left++;
                if (brain.State == "hop-right") right++;
                Require(brain.IsHopping, "The shared hop action selects an explicit directional hop.");
            }
            // Each direction must occur more than 65 times out of 200.
            Require(left > 65 && right > 65 && left + right == 200, "The hop alias must independently reach both directions.");
        }

        private static void TestAutonomy()
        {
            PetBrain brain = NewBrain(1621);
            int walks = 0, hops = 0, jumps = 0;
            // 216,000 updates of 0.1 s simulate six hours; only transitions out of idle are
            // counted.
            for (int i = 0; i < 216000; i++)
            {
                string beforeState = brain.State;
                brain.Update(0.1, Point.Empty);
                if (beforeState != "idle")
                    continue;
                if (brain.State == "walk-left" || brain.State == "walk-right") walks++;
                else if (brain.IsHopping) hops++;
                else if (brain.State == "jump-ready") jumps++;
            }
            Require(walks >= 80 && hops >= 35 && jumps >= 8, "Unattended behavior independently reaches smooth walking, the restored hopping travel, and single jumps.");
        }

        /// <summary>
        /// Absolute tolerance of 1e-6 for positions computed in floating point.
        /// </summary>
        private static bool Near(double a, double b) { return Math.Abs(a - b) < 0.000001; }
        /// <summary>
        /// Counts every check, including passing ones, so the total that Run reports reflects all
        /// checks performed.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            checks++;
            if (!condition) throw new InvalidOperationException("Hop behavior test failed: " + message);
        }
    }
}
