/*
 * Drives PetBrain's chase behavior through scripted cursor positions and fixed time steps, and
 * throws on the first failed expectation. Run resets the check counter and loops over 64 seeds to
 * count the walking and hopping styles for both manual and automatic chases. It remembers a seed
 * that hopped and reuses it for the anticipation, pause, reversal, drag and scaled-monitor checks.
 * Each Require call increments the shared counter, so the returned summary includes every
 * per-frame assertion.
 */
namespace PowerDesktop {
    using System;
    using System.Drawing;
    using System.Reflection;

    public static class ChaseBehaviorTests {
        private static int checks;

        private static PetBrain NewBrain(int seed) {
            PetBrain brain = new PetBrain(seed);
            // Switching these three behaviors off leaves chase as the only movement under test.
            brain.BloodHammerEnabled = brain.HidingEnabled = brain.RoamingEnabled = false;
            return brain;
        }

        public static string Run() {
            checks = 0;
            // hopSeed holds the last seed whose first chase frame hopped; it stays -1 only if no
            // seed hopped, which the check after the loop rejects before the seed is used.
            int walking = 0, hopping = 0, hopSeed = -1;
            int manualHops = 0, automaticHops = 0;
            for (int seed = 0; seed < 64; seed++) {
                var brain = NewBrain(seed);
                double startX = brain.X;
                brain.Trigger("chase");
                // The chase style is read after this first frame, so this frame is where the
                // walk-or-hop choice is counted.
                brain.Update(0.01, new Point(1600, 970));
                if (brain.IsHopping) { hopping++; hopSeed = seed; } else walking++;
                for (int i = 0; i < 200; i++) brain.Update(0.01, new Point(1600 + i % 60, 970));
                Require(brain.X > startX + 50, "Both chase styles approach a moving cursor.");
                // 400 frames of 0.01 s give 4 s with a still cursor, enough for a hop in progress
                // to land and the chase to end.
                for (int i = 0; i < 400; i++) brain.Update(0.01, new Point(1659, 970));
                Require(!brain.IsChasing && !brain.IsHopping && brain.State == "idle", "A still cursor ends either style after a complete landing.");
                brain.Trigger("chase");
                // 1350 frames of 0.01 s cover 13.5 s with the cursor sweeping between x=400 and
                // x=1400, which runs past the twelve-second timeout even while hops keep
                // happening.
                for (int i = 0; i < 1350; i++) brain.Update(0.01, new Point(900 + (int)(Math.Sin(i * .03) * 500), 970));
                Require(!brain.IsChasing && !brain.IsHopping, "Hopping must not suspend the twelve-second chase timeout.");

                brain = NewBrain(seed);
                brain.Trigger("idle");
                // This field is found by name through reflection; if it were renamed, GetField
                // would return null and SetValue would throw.
                typeof(PetBrain).GetField("chaseCooldown", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(brain, 0.0);
                // 41 steps of 0.1 s keep the cursor still near the pet for 4.1 s before the wiggle
                // below.
                for (int i = 0; i < 41; i++) brain.Update(.1, new Point(1060, 970));
                // The cursor jitters by 0 to 36 px, and the loop stops as soon as an automatic
                // chase starts.
                for (int i = 0; i < 60 && !brain.IsChasing; i++) brain.Update(.1, new Point(1060 + i % 10 * 4, 970));
                if (brain.IsChasing) {
                    brain.Update(.01, new Point(1100, 970));
                    if (brain.IsHopping) automaticHops++; else manualHops++;
                }
            }
            Require(walking > 15 && hopping > 15, "Manual chasing chooses both walking and hopping.");
            Require(manualHops > 10 && automaticHops > 10, "Automatic nearby-mouse chasing uses both styles.");

            var hop = NewBrain(hopSeed);
            hop.Trigger("chase");
            hop.Update(0.01, new Point(1600, 970));
            double fixedX = hop.X, fixedY = hop.Y;
            // 36 frames (0.36 s) of wind-up, during which X must not move.
            for (int i = 0; i < 36; i++) { hop.Update(0.01, new Point(1600, 970)); Require(Near(hop.X, fixedX), "Hop anticipation keeps feet planted."); }
            for (int i = 0; i < 12; i++) hop.Update(0.01, new Point(1600, 970));
            // 12 more frames put the pet partway through the jump.
            double airborneX = hop.X, airborneTime = hop.StateTime;
            hop.Paused = true;
            // 40 steps of 0.25 s are 10 s of paused time, with the cursor moved far to the left.
            for (int i = 0; i < 40; i++) hop.Update(.25, new Point(100, 970));
            Require(hop.X == airborneX && hop.StateTime == airborneTime && hop.IsChasing, "Pause freezes chasing position, animation and timers.");
            hop.Paused = false;
            for (int i = 0; i < 12; i++) hop.Update(.01, new Point(100, 970));
            double committedX = hop.X;
            // After resuming, X keeps increasing toward the old target, and Y still equals the
            // floor height recorded before the jump.
            Require(committedX > airborneX && hop.Y == fixedY, "Mouse reversal cannot snap or reverse an airborne hop.");
            for (int i = 0; i < 39; i++) { hop.Update(.01, new Point(100, 970)); Require(Near(hop.X, committedX), "Landing recovery remains planted despite mouse reversal."); }
            for (int i = 0; i < 70; i++) hop.Update(.01, new Point(100, 970));
            Require(hop.X < committedX, "The next hop follows the new mouse direction.");
            hop.BeginDrag();
            hop.X = 300; hop.Y = 100;
            // Point.Empty is passed only to advance time, since dragging makes the cursor position
            // irrelevant.
            hop.Update(.1, Point.Empty);
            Require(!hop.IsChasing && !hop.IsHopping && hop.X == 300 && hop.Y == 100, "Drag cancels chase and returns position control.");

            foreach (double scale in new[] { .25, .75, 1.0, 1.5, 2.0, 4.0 }) {
                var large = NewBrain(hopSeed);
                large.Scale = scale;
                large.Width = (int)(192 * scale);
                large.Height = (int)(208 * scale);
                // The 6000×1800 work area puts the floor at y=1600, with walls at x=-3000 and
                // x=3000.
                large.Recenter(new Rectangle(-3000, -200, 6000, 1800));
                large.Trigger("chase");
                for (int i = 0; i < 1300; i++) {
                    // The cursor sits far past the right wall for the first 6.5 s and far past the
                    // left wall afterwards, so both edge clamps are hit.
                    large.Update(.01, new Point(i < 650 ? 20000 + i : -20000 - i, 900));
                    Require(large.X >= large.Bounds.Left && large.X <= large.Bounds.Right - large.Width &&
                        large.Y == large.Bounds.Bottom - large.Height, "Scaled chase stays on the actual monitor floor and within both edges.");
                }
                Require(!large.IsChasing && !large.IsHopping, "Scaled chase also times out after landing.");
            }

            return "PASS: " + checks + " chase movement checks; manual and automatic walking/hopping, planted anticipation and landing, deferred reversal, pause, drag cancellation, scaled monitor bounds and live chase timers.";
        }

        /// <summary>
        /// Exact equality is avoided, and differences below 1e-6 count as equal.
        /// </summary>
        private static bool Near(double a, double b) { return Math.Abs(a - b) < 0.000001; }

        private static void Require(bool condition, string message) {
            checks++;
            if (!condition) throw new InvalidOperationException("Chase behavior test failed: " + message);
        }
    }
}
