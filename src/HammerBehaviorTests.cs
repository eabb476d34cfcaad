/*
 * Drives PetBrain by fixed 0.1-second Update calls, with no rendering, to check the Blood Hammer
 * effect in both its blood-hammer and blood-hammer-v2 forms. Run resets a shared check counter and
 * runs the clock, interruption, bounds and display tests once per variant. It then runs variant
 * switching and the seeded autonomy simulations, and returns a PASS summary. Every assertion goes
 * through Require, which counts it and throws InvalidOperationException on the first failure, so
 * Run returns only when all checks hold. CheckComposite and CheckPlain hold the geometry rules the
 * tests share: the enlarged canvas fits the work area on the pet floor, and the plain pet stays
 * finite and in bounds.
 */
using System;
using System.Drawing;

namespace PowerDesktop
{
    /// <summary>
    /// Deterministic invariants for the rare Blood Hammer prank. These checks
    /// intentionally avoid Windows Forms rendering and drive PetBrain by frames.
    /// </summary>
    public static class HammerBehaviorTests
    {
        /// <summary>
        /// Counts every Require call; a failing call throws, so the number Run reports equals the
        /// checks that passed.
        /// </summary>
        static int checks;

        public static string Run()
        {
            // Reset so a repeated Run reports only its own checks.
            checks = 0;
            string[] variants = { "blood-hammer", "blood-hammer-v2" };
            foreach (string variant in variants)
            {
                TestSequenceClock(variant);
                TestInterruptions(variant);
                TestCompositeBounds(variant);
                TestDisplayAndScaleChanges(variant);
            }
            // These two tests choose their own variants, so they run once, outside the per-variant
            // loop.
            TestVariantSwitching();
            TestAutonomy();
            return "PASS: " + checks.ToString() + " blood-hammer / v2 behavior checks; both 8.4-second sequences, pause/restart, drag/action cancellation, scaled composite bounds, display recovery, quiet/disabled modes and rare autonomous cooldowns.";
        }


        /// <summary>
        /// Builds a seeded brain with chase, roaming and hiding turned off, so two brains made with
        /// the same seed and activity can be compared frame by frame.
        /// </summary>
        static PetBrain Brain(int seed, ActivityLevel activity)
        {
            return new PetBrain(seed)
            {
                Activity = activity,
                ChaseEnabled = false,
                RoamingEnabled = false,
                HidingEnabled = false
            };
        }

        /// <summary>
        /// Checks one manual sequence's clock: start at StateTime 0, a freeze while paused, a
        /// restart on repeat, and the end exactly at 8.4 seconds.
        /// </summary>
        static void TestSequenceClock(string hammerAction)
        {
            PetBrain pet = Brain(900, ActivityLevel.Balanced);
            pet.BloodHammerEnabled = false;
            pet.Trigger(hammerAction); // Manual commands remain explicit when
            // autonomous pranks are disabled.
            Require(pet.IsBloodHammer && pet.StateTime == 0,
                "Manual action must work with autonomous pranks disabled.");
            Require(pet.State == hammerAction &&
                pet.IsBloodHammerV2 == (hammerAction == "blood-hammer-v2"),
                "Manual variants must keep their distinct state and renderer selection.");

            // Anchor recorded right after the trigger; the pause, the restart and the end below
            // must all leave it unchanged.
            double x = pet.X, y = pet.Y;
            // 3.2 seconds in, so the pause lands mid-sequence.
            Step(pet, 32);
            double stateTime = pet.StateTime;
            pet.Paused = true;
            Step(pet, 600); // Long hold must not advance the clock or re-anchor.
            Require(pet.IsBloodHammer && pet.StateTime == stateTime &&
                pet.X == x && pet.Y == y,
                "Pause must freeze every phase and keep the composite anchored.");
            pet.Paused = false;

            pet.Trigger(hammerAction); // Repeat clean-starts during the sequence.
            Require(pet.IsBloodHammer && pet.StateTime == 0 &&
                pet.X == x && pet.Y == y,
                "Repeating the manual action must restart the complete sequence without moving the anchor.");

            Step(pet, 83); // 8.3 seconds: no ordinary sprite can reappear early.
            // 83 additions of 0.1 need not equal 8.3 exactly in floating point, hence the 1e-6
            // tolerance instead of ==.
            Require(pet.IsBloodHammer && Math.Abs(pet.StateTime - 8.3) < .000001,
                "The full sequence must still be visible at 8.3 seconds.");
            pet.Update(.1, Point.Empty); // Inclusive 8.4-second end.
            Require(pet.State == "idle" && pet.StateTime == 0 &&
                pet.X == x && pet.Y == y,
                "The effect must end at 8.4 seconds and restore the normal pet.");
            CheckPlain(pet);
        }

        /// <summary>
        /// Interrupts a running effect in three ways: another triggered state, a pointer drag, and
        /// Recenter. Each must end the effect and leave the pet in bounds.
        /// </summary>
        static void TestInterruptions(string hammerAction)
        {
            PetBrain pet = Brain(901, ActivityLevel.Balanced);
            string[] replacements = {
                "idle", "wave", "jump",
                "walk-left", "sleep",
                "chase", "hide", "cross-jump"
            };
            // Each pass restarts the hammer on the same brain and replaces it 2 seconds in.
            foreach (string replacement in replacements)
            {
                pet.Trigger(hammerAction);
                Step(pet, 20);
                pet.Trigger(replacement);
                Require(!pet.IsBloodHammer,
                    "Switching action must remove every hammer/hole phase: " + replacement);
                CheckPlain(pet);
            }

            // 4.5 seconds in, later in the sequence than the 2-second interruptions above.
            pet.Trigger(hammerAction);
            Step(pet, 45);
            // The check follows all three drag calls, so it covers the full pickup sequence
            // leading to the calm held pose.
            pet.BeginDrag();
            pet.DragMode = DragReaction.Calm;
            pet.StartDragAnimation();
            Require(!pet.IsBloodHammer && pet.IsDragging &&
                pet.State == "drag-calm",
                "Picking up the pet must immediately leave the enlarged effect and enter its usual held pose.");
            // A trigger during a drag must be refused, leaving the pose at drag-calm.
            pet.Trigger(hammerAction);
            Require(pet.State == "drag-calm",
                "A hammer command cannot replace an active pointer drag.");

            pet.Y = 100; // Non-baseline rest position.
            pet.EndDrag();
            // Three seconds of updates after dropping from Y 100 must be enough to land and return
            // to idle.
            Step(pet, 30);
            Require(!pet.IsBloodHammer && !pet.IsFalling && pet.State == "idle",
                "Dropping after cancellation must settle normally.");
            pet.Trigger(hammerAction);
            // The area lies wholly at negative X, left of the origin, and starts above it.
            pet.Recenter(new Rectangle(-1200, -100, 1200, 900));
            Require(!pet.IsBloodHammer && pet.State == "idle",
                "Recentering must cancel the effect.");
            CheckPlain(pet);
        }

        /// <summary>
        /// Runs the full 84-tick sequence at five scales on three areas, two of them at negative or
        /// offset origins. It then checks that a work area exactly the scaled canvas size accepts
        /// the effect, and that one pixel less in either dimension declines it.
        /// </summary>
        static void TestCompositeBounds(string hammerAction)
        {
            double[] scales = { .75, 1.0, 1.25, 1.5, 2.0 };
            Rectangle[] areas = {
                new Rectangle(0, 0, 1920, 1050),
                new Rectangle(-1920, -260, 1920, 1050),
                new Rectangle(2400, -1100, 1600, 900)
            };
            foreach (double scale in scales)
            {
                foreach (Rectangle area in areas)
                {
                    PetBrain pet = Brain(902, ActivityLevel.Balanced);
                    pet.Scale = scale;
                    // Pet size is the 192 x 208 base, scaled and rounded; for example, scale 1.25
                    // gives 240 x 260.
                    pet.Width = (int)Math.Round(192 * scale);
                    pet.Height = (int)Math.Round(208 * scale);
                    // All three areas are registered each time, so Recenter selects one of several
                    // displays rather than a single one.
                    pet.SetMonitors(areas);
                    pet.Recenter(area);

                    // Edge-straddling corners confirm that side bounds govern
                    // the selected monitor rather than the virtual desktop.
                    for (int corner = 0; corner < 3; corner++)
                    {
                        // Corner 0 sits on the left edge and corner 1 on the right edge. Corner 2
                        // gives a NaN anchor, which Trigger must still turn into a finite position
                        // on this area, as CheckPlain confirms in the loop.
                        pet.X = corner == 0 ? area.Left :
                                corner == 1 ? area.Right - pet.Width : double.NaN;
                        pet.Trigger(hammerAction);
                        Require(pet.IsBloodHammer && pet.Bounds == area,
                            "An edge trigger must stay on its current real display.");
                        // 84 ticks of 0.1 s cover the 8.4-second sequence; both geometry checks
                        // run before each update, including on the first frame.
                        for (int tick = 0; tick < 84; tick++) {
                            CheckComposite(pet);
                            CheckPlain(pet);
                            pet.Update(.1, Point.Empty);
                        }
                        Require(!pet.IsBloodHammer,
                            "Every scaled sequence must finish.");
                    }
                }

                PetBrain exact = Brain(903, ActivityLevel.Balanced);
                exact.Scale = scale;
                exact.Width = (int)Math.Round(192 * scale);
                exact.Height = (int)Math.Round(208 * scale);
                // Exactly the scaled 384 x 320 canvas. At scale .75 that is 288 x 240, and the pet
                // height is 156, so Y = -300 + 240 - 156 = -216 and the canvas top is -216 - 84 =
                // -300, touching the edge.
                Rectangle exactArea = new Rectangle(-700, -300,
                    (int)Math.Round(384 * scale), (int)Math.Round(320 * scale));
                exact.Recenter(exactArea);
                exact.Trigger(hammerAction);
                Require(exact.IsBloodHammer,
                    "A display exactly the composite size must fit.");
                CheckComposite(exact);

                // One pixel short in width, one pixel short in height, and an 80 x 70 area smaller
                // than the pet itself.
                Rectangle[] tooSmall = {
                    new Rectangle(exactArea.X, exactArea.Y,
                        exactArea.Width - 1, exactArea.Height),
                    new Rectangle(exactArea.X, exactArea.Y,
                        exactArea.Width, exactArea.Height - 1),
                    new Rectangle(exactArea.X, exactArea.Y, 80, 70)
                };
                // Recenter on the smaller area precedes each Trigger, so the refusal comes from
                // the area size alone.
                foreach (Rectangle area in tooSmall) {
                    exact.Recenter(area);
                    exact.Trigger(hammerAction);
                    Require(!exact.IsBloodHammer && exact.State == "idle",
                        "A work area too small for the effect must decline cleanly.");
                    CheckPlain(exact);
                }
            }
        }

        /// <summary>
        /// Changes displays and size during a running effect: monitor removal while paused, a
        /// direct scale change, a direct Bounds change, and ClampToBounds must each cancel it.
        /// </summary>
        static void TestDisplayAndScaleChanges(string hammerAction)
        {
            Rectangle original = new Rectangle(-1920, 0, 1920, 1050);
            // Only this area survives the monitor removal below.
            Rectangle remaining = new Rectangle(500, -500, 1280, 1000);

            PetBrain pet = Brain(904, ActivityLevel.Balanced);
            pet.SetMonitors(new[] { original, remaining });
            pet.Recenter(original);
            pet.Trigger(hammerAction);
            Step(pet, 34);
            // Pause before recovery to prove the paused-state early return
            // cannot leave stale effect geometry or animation time.
            pet.Paused = true;
            // The monitor holding the pet disappears; the pet must move to index 0, the only one
            // left, and stay paused.
            pet.SetMonitors(new[] { remaining });
            Require(!pet.IsBloodHammer && pet.CurrentMonitorIndex == 0 &&
                pet.Bounds == remaining && pet.Paused,
                "Removing a monitor must cancel the effect on an actual remaining display, including while paused.");
            CheckPlain(pet);

            pet.Trigger(hammerAction);
            // Size fields are set directly rather than through SetMonitors or Recenter, and the
            // pet is still paused, so Update has to detect the change on its own.
            pet.Scale = 2;
            pet.Width = 384;
            pet.Height = 416;
            pet.Update(.1, Point.Empty);
            Require(!pet.IsBloodHammer && pet.State == "idle" && pet.Paused,
                "A direct scale/size change must recover even before the pause early-return.");
            CheckPlain(pet);

            // The pet is still paused here; the test expects Trigger to start the effect anyway.
            pet.Trigger(hammerAction);
            Require(pet.IsBloodHammer, "Resized monitor must support a fresh effect.");
            pet.Bounds = new Rectangle(0, 100, 1024, 800); // Work-area change.
            pet.Update(.1, Point.Empty);
            Require(!pet.IsBloodHammer,
                "A direct work-area relocation must cancel the former anchor.");
            CheckPlain(pet);

            pet.Trigger(hammerAction);
            pet.ClampToBounds();
            Require(!pet.IsBloodHammer && pet.State == "idle",
                "An explicit clamp must cancel the enlarged effect.");
        }

        /// <summary>
        /// Alternates the two variants on one quiet, autonomy-disabled brain; 40 ticks (4 s)
        /// between selections means each switch happens mid-sequence.
        /// </summary>
        static void TestVariantSwitching()
        {
            PetBrain pet = Brain(908, ActivityLevel.Quiet);
            pet.BloodHammerEnabled = false;
            string[] selections = {
                "blood-hammer", "blood-hammer-v2",
                "blood-hammer", "blood-hammer-v2"
            };
            foreach (string selection in selections) {
                pet.Trigger(selection);
                Require(pet.State == selection && pet.StateTime == 0 &&
                    pet.IsBloodHammer,
                    "Switching variants must restart the requested action with the shared canvas active.");
                Require(pet.IsBloodHammerV2 == (selection == "blood-hammer-v2"),
                    "Variant selection must not leak across restarts.");
                CheckComposite(pet);
                Step(pet, 40);
            }
            pet.Trigger("idle");
            Require(!pet.IsBloodHammer && !pet.IsBloodHammerV2,
                "Leaving v2 must clear both effect flags.");
        }

        /// <summary>
        /// Checks the seeded autonomous starts: none in the first three minutes, identical runs for
        /// identical seeds, idle-only starts, cooldowns, occurrence counts, and the two guards that
        /// block autonomy.
        /// </summary>
        static void TestAutonomy()
        {
            // Reproducibility: a disabled control receives exactly the same
            // random draws as the enabled pet while its effect state stays idle.
            PetBrain a = Brain(905, ActivityLevel.Balanced);
            PetBrain b = Brain(905, ActivityLevel.Balanced);
            b.BloodHammerEnabled = false;
            // 1800 ticks of 0.1 s cover the three-minute window in which no start is allowed.
            // Matching State, X and StateTime show the disabled option changes nothing else there.
            for (int i = 0; i < 1800; i++) {
                a.Update(.1, Point.Empty);
                b.Update(.1, Point.Empty);
                Require(!a.IsBloodHammer && a.State == b.State &&
                    a.X == b.X && a.StateTime == b.StateTime,
                    "The first three minutes must retain the original seeded activity and never start a surprise prank.");
            }

            // Same seed and inputs must give the same decisions. Count a fresh
            // 8.4-second effect, not individual frames from the same sequence.
            ActivityLevel[] activities = { ActivityLevel.Balanced,
                                           ActivityLevel.Lively };
            // 72000 ticks simulate two hours for each activity, on two brains with the same seed.
            foreach (var activity in activities) {
                PetBrain one = Brain(906, activity);
                PetBrain two = Brain(906, activity);
                int effectStarts = 0;
                double previous = -1;
                for (int i = 0; i < 72000; i++) {
                    // State before the update lets a fresh start be told apart from later frames
                    // of the same sequence.
                    string before = one.State;
                    one.Update(.1, Point.Empty);
                    two.Update(.1, Point.Empty);
                    Require(one.State == two.State && one.X == two.X &&
                        one.StateTime == two.StateTime,
                        "Autonomous hammer decisions must be deterministic for the same seed and inputs.");
                    if (one.IsBloodHammer && before != "blood-hammer") {
                        Require(!one.IsBloodHammerV2 &&
                            one.State == "blood-hammer",
                            "Autonomy must retain the original effect; v2 is a manual comparison action.");
                        // Tick i ends at (i + 1) * 0.1 s; for example, tick 1799 ends at 180 s,
                        // the earliest allowed start.
                        double now = (i + 1) * .1;
                        Require(before == "idle",
                            "Autonomous effects must begin only at an idle decision.");
                        Require(now >= 180,
                            "Initial autonomous delay must be at least three minutes.");
                        // The 0.001 slack absorbs rounding in now; the cooldown is 300 s for
                        // Lively and 480 s otherwise.
                        if (previous >= 0)
                            Require(now - previous >=
                                (activity == ActivityLevel.Lively ? 300 : 480) - .001,
                                "Autonomous starts must respect the activity-specific minimum cooldown.");
                        previous = now;
                        effectStarts++;
                        CheckComposite(one);
                    }
                }
                // Upper bounds follow from the delay and cooldown over 7200 s. Lively starts at
                // 180, 480 and so on, giving 1 + floor(7020 / 300) = 24; Balanced gives 1 +
                // floor(7020 / 480) = 15.
                Require(effectStarts >= 4 && effectStarts <=
                    (activity == ActivityLevel.Lively ? 24 : 15),
                    "The optional effect must occur rarely but remain reachable in long deterministic simulations.");
            }

            // Quiet mode and the autonomous control must both be guards. Manual
            // triggering remains available in either case.
            bool[] disabledVariants = { false, true };
            // The first pass is Lively with autonomy disabled, the second Quiet with autonomy
            // enabled, so each guard is tested on its own.
            foreach (bool disabledVariant in disabledVariants) {
                PetBrain quiet = Brain(907, disabledVariant ? ActivityLevel.Quiet
                                                            : ActivityLevel.Lively);
                quiet.BloodHammerEnabled = disabledVariant;
                for (int i = 0; i < 72000; i++) {
                    quiet.Update(.1, Point.Empty);
                    Require(!quiet.IsBloodHammer,
                        "Quiet mode and disabled autonomous pranks must never start the effect.");
                }
                quiet.Trigger("blood-hammer");
                Require(quiet.IsBloodHammer,
                    "Manual triggers remain available in quiet or disabled modes.");
            }
        }

        /// <summary>
        /// Advances the brain by the given number of 0.1-second updates with an empty pointer
        /// position.
        /// </summary>
        static void Step(PetBrain brain, int ticks)
        {
            for (int i = 0; i < ticks; i++)
                brain.Update(.1, Point.Empty);
        }

        /// <summary>
        /// Requires the whole enlarged canvas to lie inside Bounds and the pet Y to sit on the
        /// floor.
        /// </summary>
        static void CheckComposite(PetBrain b)
        {
            // 96/112 are the canvas's left/top margins around the pet, scaled
            // with the pet.
            double scaleX = Math.Round(96 * b.Scale), scaleY = Math.Round(112 * b.Scale);
            // At scale 1 on an area 1050 high, Y is 1050 - 208 = 842, the canvas top is 842 - 112
            // = 730 and its bottom 730 + 320 = 1050, so the canvas bottom coincides with the pet
            // floor.
            double left = b.X - scaleX, top = b.Y - scaleY;
            double right = left + Math.Round(384 * b.Scale);
            double bottom = top + Math.Round(320 * b.Scale);
            Require(left >= b.Bounds.Left && right <= b.Bounds.Right &&
                top >= b.Bounds.Top && bottom <= b.Bounds.Bottom,
                "The entire effect canvas must fit the current work area without entering a screen gap.");
            // Max puts the floor at Top when the pet is taller than the area.
            Require(b.Y == Math.Max(b.Bounds.Top, b.Bounds.Bottom - b.Height),
                "The effect must stay anchored to the normal pet floor.");
        }

        /// <summary>
        /// Plain-pet rule: a finite anchor inside Bounds, with Max letting a pet larger than the
        /// area sit at Left or Top, as the 80 x 70 case needs.
        /// </summary>
        static void CheckPlain(PetBrain b)
        {
            Require(!double.IsNaN(b.X) && !double.IsInfinity(b.X) &&
                !double.IsNaN(b.Y) && !double.IsInfinity(b.Y),
                "The normal pet anchor must remain finite.");
            Require(b.X >= b.Bounds.Left &&
                b.X <= Math.Max(b.Bounds.Left, b.Bounds.Right - b.Width) &&
                b.Y >= b.Bounds.Top &&
                b.Y <= Math.Max(b.Bounds.Top, b.Bounds.Bottom - b.Height),
                "Cancelling or declining must leave the normal pet in bounds.");
        }

        /// <summary>
        /// Counts before testing, so a failing check is counted too, then throws with a fixed
        /// prefix.
        /// </summary>
        static void Require(bool condition, string message)
        {
            checks++;
            if (!condition) throw new InvalidOperationException(
                "Blood-hammer behavior test failed: " + message);
        }
    }
}
