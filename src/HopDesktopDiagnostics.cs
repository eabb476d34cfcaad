/*
 * Runs a scripted hopping scenario on the live desktop pet, and separately compares the hop and
 * walk sprite frames against their source images. BeforeUpdate and AfterRender are called around
 * each frame. BeforeUpdate configures the PetBrain on its first call and issues each stage's
 * trigger. AfterRender checks the window, canvas, position and animation phase against expected
 * formulas, then advances the stage. The stages run in order: hop-right, hop-left, walk-right,
 * then jump-right, and the shared fields carry start position, floor, pause snapshot and capture
 * flags between the two calls. Any failed check throws InvalidOperationException; full success
 * writes the accumulated report to the given path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;

namespace PowerDesktop
{
    internal sealed class HopDesktopDiagnostics
    {
        private readonly PetBrain brain;
        private readonly string path;
        private readonly IntPtr foreground;
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// -1 means not yet started; 0 is hop-right, 1 hop-left, 2 walk-right, and 3 the final
        /// single jump.
        /// </summary>
        private int stage = -1;
        private int plantedFrames;
        private int airFrames;
        /// <summary>
        /// Set when BeforeUpdate must issue the current stage's trigger on its next call.
        /// </summary>
        private bool pending;
        private bool pausedOnce;
        /// <summary>
        /// -1 when no pause is in progress; otherwise the time the pause began.
        /// </summary>
        private double pauseAt = -1;
        private double started;
        private double startX;
        private double floor;
        private double pauseTime;
        private double pauseX;
        /// <summary>
        /// One slot per 75 ms bucket of the 900 ms walking loop.
        /// </summary>
        private readonly bool[] walkFramesSeen = new bool[12];
        private double lastX;
        private double lastStateTime;
        private bool airSaved;
        private bool groundSaved;
        private bool landSaved;

        /// <summary>
        /// The foreground window is captured here so AfterRender can prove the pet never takes
        /// focus during the run.
        /// </summary>
        internal HopDesktopDiagnostics(PetBrain model, string reportPath)
        {
            brain = model;
            path = reportPath;
            foreground = Native.GetForegroundWindow();
        }

        internal void BeforeUpdate(double now)
        {
            // On the first call, autonomous behaviors are switched off so only the triggered
            // movements change position. The canvas is also fixed at 192x208, the size AfterRender
            // requires.
            if (stage < 0)
            {
                started = now;
                stage = 0;
                pending = true;
                brain.Activity = ActivityLevel.Quiet;
                brain.ChaseEnabled = false;
                brain.BloodHammerEnabled = false;
                brain.RoamingEnabled = false;
                brain.HidingEnabled = false;
                brain.Paused = false;
                brain.Scale = 1.0;
                brain.Width = 192;
                brain.Height = 208;
                var screens = Screen.AllScreens;
                var workareas = new Rectangle[screens.Length];
                for (int i = 0; i < screens.Length; i++) workareas[i] = screens[i].WorkingArea;
                brain.SetMonitors(workareas);
                brain.Recenter(workareas[0]);
            }
            // The whole scenario must finish within 20 seconds of the first update.
            Require(now - started < 20, "timed out");
            if (pauseAt >= 0)
            {
                // While paused, X and StateTime must equal the snapshot exactly, so any advance at
                // all fails.
                Require(brain.Paused && brain.X == pauseX && brain.StateTime == pauseTime, "paused hopping advanced");
                if (now - pauseAt >= 0.25)
                {
                    brain.Paused = false;
                    pauseAt = -1;
                    report.AppendLine("PASS: restored hopping freezes its position and animation while paused.");
                }
            }
            if (pending)
            {
                pending = false;
                airSaved = groundSaved = landSaved = false;
                // Stage 0 triggers hop-right, 1 hop-left, 2 walk-right, and any higher stage
                // jump-right.
                brain.Trigger(stage == 0 ? "hop-right" : (stage == 1 ? "hop-left" : (stage == 2 ? "walk-right" : "jump-right")));
                // Baselines are taken right after the trigger, so later checks measure movement
                // from this point.
                startX = brain.X;
                floor = brain.Y;
                lastX = brain.X;
                lastStateTime = brain.StateTime;
            }
        }

        /// <summary>
        /// Returns true only once the jump stage ends and the report is written; every other frame
        /// returns false.
        /// </summary>
        internal bool AfterRender(double now, IntPtr window, Bitmap bitmap, int x, int y)
        {
            Require(Native.GetForegroundWindow() == foreground, "pet stole keyboard focus");
            Require(bitmap.Width == 192 && bitmap.Height == 208, "restored movement changed the normal canvas");
            Require(x == (int)Math.Round(brain.X) && y == (int)Math.Round(brain.Y), "window does not follow the behavior position");
            if (stage < 2)
            {
                int direction = stage == 0 ? 1 : -1;
                if (brain.IsHopping)
                {
                    // Example: StateTime 2.48 gives elapsed 2, phase 0.48, and flight
                    // (0.48-0.36)/0.24 = 0.5. Expected X is then startX + direction*47.5*2.5, a
                    // shift of 118.75. Flight is clamped to 0 before phase 0.36 and to 1 from 0.6,
                    // so X moves only in that part of each one-second cycle.
                    double elapsed = Math.Floor(brain.StateTime);
                    double phase = brain.StateTime - elapsed;
                    double flight = Math.Max(0, Math.Min(1, (phase - 0.36) / 0.24));
                    Require(Math.Abs(brain.X - (startX + direction * 47.5 * (elapsed + flight))) < 0.00001,
                        "hop did not hold planted poses or reach its airborne position");
                    Require(brain.Y == floor, "old artwork received a second vertical jump offset");
                    // These counts accumulate over both hop stages and are checked only after the
                    // jump finishes.
                    if (phase < 0.36 || phase >= 0.6) plantedFrames++; else airFrames++;
                    if (!groundSaved && phase < 0.36)
                    {
                        Capture(window, bitmap, x, y, "grounded");
                        groundSaved = true;
                    }
                    // The air capture window is narrower than the 0.36–0.6 flight span, which
                    // keeps the snapshot well inside the airborne part.
                    if (!airSaved && phase > 0.39 && phase < 0.57)
                    {
                        Capture(window, bitmap, x, y, "air");
                        airSaved = true;
                    }
                    if (!landSaved && phase > 0.64)
                    {
                        Capture(window, bitmap, x, y, "landed");
                        landSaved = true;
                    }
                    // The pause happens once, during hop-right after 0.75 s of state time;
                    // BeforeUpdate lifts it 0.25 s later.
                    if (stage == 0 && !pausedOnce && brain.StateTime > 0.75)
                    {
                        pausedOnce = true;
                        brain.Paused = true;
                        pauseAt = now;
                        pauseTime = brain.StateTime;
                        pauseX = brain.X;
                    }
                }
                else
                {
                    // Four cycles of 47.5 pixels each give the 190-pixel target.
                    Require(brain.State == "idle" && Math.Abs(brain.X - startX - direction * 190) < 0.00001 && brain.Y == floor, "hopping did not finish its four cycles at the target");
                    Require(airSaved && groundSaved && landSaved, "native playback missed a phase");
                    report.AppendLine("PASS: " + (stage == 0 ? "right" : "left") + " original eight-frame hopping completes four cycles; anticipation and landing stay planted.");
                    stage++;
                    pending = true;
                }
            }
            else if (stage == 2)
            {
                Require(brain.State == "walk-right" && brain.Y == floor, "smooth walking was replaced by hopping");
                // The speed is checked frame to frame: the X change since the last render must
                // equal 52 pixels per second of StateTime elapsed.
                Require(Math.Abs(brain.X - lastX - 52.0 * (brain.StateTime - lastStateTime)) < 0.00001, "smooth walking lost its constant speed");
                lastX = brain.X; lastStateTime = brain.StateTime;
                // Example: StateTime 1.2 gives 1200 % 900 = 300, and 300 / 75 marks slot 4.
                walkFramesSeen[(int)((brain.StateTime * 1000.0) % 900) / 75] = true;
                // Past 1.85 s roughly two full 900 ms loops have played, so every slot should have
                // been hit.
                if (brain.StateTime > 1.85)
                {
                    for (int i = 0; i < walkFramesSeen.Length; i++) Require(walkFramesSeen[i], "native walking skipped in-between frame " + i);
                    report.AppendLine("PASS: all twelve walking poses observed over two 900ms loops; walking remains uniformly 52 pixels/second.");
                    stage++;
                    pending = true;
                }
            }
            else if (brain.State == "idle")
            {
                // The single jump must end idle, 140 pixels right of its start, on the same floor.
                Require(Math.Abs(brain.X - startX - 140.0) < 0.00001 && brain.Y == floor, "independent single jump did not finish");
                Require(plantedFrames > 60 && airFrames > 20, "too few restored hop frames observed");
                report.AppendLine("PASS: independent single jump remains available alongside both traveling gaits.");
                report.AppendLine("PASS: " + plantedFrames + " planted and " + airFrames + " airborne native frames; normal canvas, alpha hit targets and keyboard focus preserved.");
                File.WriteAllText(path, report.ToString());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends the CheckWindow result and saves the bitmap beside the report file; the name
        /// says "left" for any stage other than 0.
        /// </summary>
        private void Capture(IntPtr window, Bitmap bitmap, int x, int y, string phase)
        {
            report.AppendLine("PASS: hop " + stage + " " + phase + ". " + Native.CheckWindow(window, bitmap, x, y));
            bitmap.Save(Path.Combine(Path.GetDirectoryName(path), "hop-runtime-" + (stage == 0 ? "right" : "left") + "-" + phase + ".png"), ImageFormat.Png);
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Hop desktop diagnostic: " + message);
        }
    }

    /// <summary>
    /// Checks hop and walk animations loaded by Sprites against the atlas and walk strip images,
    /// returning a summary with the number of checks passed.
    /// </summary>
    internal static class HopSpriteTests
    {
        internal static string Run(Sprites sprites, string assetsRoot)
        {
            int checks = 0;
            // The expected lowest opaque row of each hop frame; a smaller value means the figure
            // is drawn higher, as in frame 3.
            int[] originalBaselines = new[] { 195, 195, 195, 150, 179, 195, 195, 195 };
            using (var atlas = new Bitmap(Path.Combine(assetsRoot, "power-atlas.png")))
            using (var walkStrip = new Bitmap(Path.Combine(assetsRoot, "walk-right-strip.png")))
            {
                // Facing 1 and 2 select atlas rows 1 and 2, at y offsets of 208 and 416.
                for (int facing = 1; facing <= 2; facing++)
                {
                    string name = facing == 1 ? "hop-right" : "hop-left";
                    Animation hop = sprites.Items[name];
                    Require(hop.Frames.Length == 8, "The original hopping cycle must retain all eight frames.");
                    checks++;
                    double time = 0;
                    for (int frame = 0; frame < 8; frame++)
                    {
                        using (var expected = atlas.Clone(new Rectangle(frame * 192, facing * 208, 192, 208), PixelFormat.Format32bppPArgb))
                            AssertPixelsEqual(expected, hop.Frames[frame], name + " frame " + frame + " no longer matches the original atlas.");
                        // Seven 120 ms frames plus a 160 ms landing frame total 1000 ms, so one
                        // loop is exactly one second.
                        Require(hop.Durations[frame] == (frame == 7 ? 160 : 120), "The original hopping cadence changed.");
                        // Samples the middle of each frame, for example 0.06 s for frame 0 and
                        // 0.18 s for frame 1.
                        double sample = time + hop.Durations[frame] / 2000.0;
                        string first, second;
                        var selected = sprites.Frame(name, sample, 0, 1, out first);
                        // The same moment one second later must produce an identical key and the
                        // very same cached bitmap object.
                        var looped = sprites.Frame(name, sample + 1.0, 0, 1, out second);
                        Require(first.StartsWith(name + ":" + frame + ":"), "Hopping selected the wrong source frame.");
                        Require(first == second && object.ReferenceEquals(selected, looped), "Hopping does not loop through the same cache entries every second.");
                        Require(BottomOpaque(hop.Frames[frame]) == originalBaselines[frame] && BottomOpaque(selected) == originalBaselines[frame], "Hopping lost its original airborne lift or planted landing baseline.");
                        checks += 5;
                        time += hop.Durations[frame] / 1000.0;
                    }
                    string finalSelection, wrapped;
                    // The last frame starts at 0.84 s, so 0.999 lands in it, while 1.0 must wrap
                    // to frame 0.
                    sprites.Frame(name, 0.999, 0, 1, out finalSelection);
                    sprites.Frame(name, 1.0, 0, 1, out wrapped);
                    Require(finalSelection.StartsWith(name + ":7:") && wrapped.StartsWith(name + ":0:"), "The final landing frame does not return to the first frame at one second.");
                    checks++;
                }
                Animation walk = sprites.Items["walk-right"];
                Require(walk.Frames.Length == 12, "Hopping must coexist with the twelve-frame grounded walk.");
                checks++;
                for (int frame = 0; frame < 12; frame++)
                {
                    using (var expected = walkStrip.Clone(new Rectangle(frame * 192, 0, 192, 208), PixelFormat.Format32bppPArgb))
                        AssertPixelsEqual(expected, walk.Frames[frame], "Grounded walking no longer matches its registered source strip.");
                    // Twelve 75 ms frames make the 900 ms walking loop the desktop diagnostic
                    // relies on.
                    Require(walk.Durations[frame] == 75, "Hopping changed the grounded walking cadence.");
                    checks += 2;
                }
                string groundedFirst, hopFirstFrame, groundedAgain;
                // Both animations are sampled at the same time so their keys and bitmaps can only
                // differ by animation name.
                var grounded = sprites.Frame("walk-right", 0.375, 0, 1, out groundedFirst);
                var hopping = sprites.Frame("hop-right", 0.375, 0, 1, out hopFirstFrame);
                var groundedSecond = sprites.Frame("walk-right", 0.375, 0, 1, out groundedAgain);
                Require(groundedFirst != hopFirstFrame && !object.ReferenceEquals(grounded, hopping), "Hopping and grounded walking collide in the renderer cache.");
                Require(groundedFirst == groundedAgain && object.ReferenceEquals(grounded, groundedSecond), "Hopping changed an already cached walking frame.");
                checks += 2;
            }
            return "PASS: " + checks + " hopping sprite checks; exact original atlas rows, all eight frames, one-second loops, original lift/landing baselines and independent twelve-frame grounded walking.";
        }

        /// <summary>
        /// Scans from the bottom row upward and returns the first row with any pixel alpha above
        /// 128, or -1 if the frame is fully transparent.
        /// </summary>
        private static int BottomOpaque(Bitmap frame)
        {
            for (int y = frame.Height - 1; y >= 0; y--)
                for (int x = 0; x < frame.Width; x++)
                    if (frame.GetPixel(x, y).A > 128) return y;
            return -1;
        }

        private static void AssertPixelsEqual(Bitmap expected, Bitmap actual, string message)
        {
            Require(expected.Size == actual.Size, message);
            // Pixels must match exactly through ToArgb, and the first mismatch's coordinates are
            // added to the message.
            for (int y = 0; y < expected.Height; y++) for (int x = 0; x < expected.Width; x++) Require(expected.GetPixel(x, y).ToArgb() == actual.GetPixel(x, y).ToArgb(), message + " Pixel " + x + "," + y + ".");
        }

        private static void Require(bool condition, string message)
        {
            // Messages are thrown unchanged, without the prefix the desktop diagnostic adds.
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
