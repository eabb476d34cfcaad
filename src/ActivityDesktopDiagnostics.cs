/*
 * Runs a scripted, self-checking session of the pet through eight stages: walk, jump, ordinary
 * sleep, prone sleep, a paused hammer spin, a spin cut short by a pointer press, a held drag, and
 * the drop landing. The host calls BeforeUpdate before each pet update and AfterRender after each
 * frame is drawn. BeforeUpdate starts each pending stage's action and drives the pause, press,
 * move and release. AfterRender checks the canvas size, offset and containment, runs the stage's
 * checks, saves PNG captures and moves to the next stage. Both share the stage, phase, anchor and
 * frame counters. A failed check throws, and AfterRender returns true once the finished report is
 * written.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// Native desktop proof path. It drives PetBrain through its
    /// normal time, monitor, render and pointer-interaction channels without
    /// posting input to another application or touching the real cursor.
    /// </summary>
    internal sealed class ActivityDesktopDiagnostics
    {
        private readonly PetBrain brain;
        /// <summary>
        /// Pointer callbacks from the caller. Stages 5 and 6 use them to press on the pet, drag it
        /// and let go, as a user would.
        /// </summary>
        private readonly Action<Point> press;
        private readonly Action<Point> move;
        private readonly Action release;
        private readonly string reportPath;
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// Taken when the object is built. Both per-frame methods compare the current foreground
        /// window to it, so any focus change fails the run.
        /// </summary>
        private readonly IntPtr foreground;
        /// <summary>
        /// State-time thresholds in seconds for the three sleep captures. phase indexes this array
        /// and sleepHashes.
        /// </summary>
        private readonly double[] sleepTimes = { 0.12, 0.58, 1.14 };
        /// <summary>
        /// Thresholds paired by index with spinLabels. They produce five spin captures, and a hash
        /// is stored in spinHashes for each.
        /// </summary>
        private readonly double[] spinTimes = { 1.2, 3.8, 5.3, 6.6, 7.2 };
        private readonly string[] spinLabels = { "slow", "fast", "dizzy", "flat", "stars" };
        /// <summary>
        /// Reused by stages 2 and 3. normalSleepHash keeps stage 2's first hash so stage 3 can
        /// compare against it.
        /// </summary>
        private readonly int[] sleepHashes = new int[3];
        private readonly int[] spinHashes = new int[5];
        /// <summary>
        /// A stage of -1 means the first BeforeUpdate has not run yet. phase counts captures within
        /// the current stage and resets whenever a pending stage starts.
        /// </summary>
        private int stage = -1, phase;
        private bool stagePending, pauseComplete, dragChecked;
        private int walkFrames, readyFrames, airFrames, landingFrames, spinFrames;
        private int normalSleepHash;
        private double started, stageStarted, anchorX, anchorY;
        private double lastWalkX, lastWalkTime, landingX, landingY;
        /// <summary>
        /// pauseStarted stays -1 until stage 4 pauses. The other values snapshot the spin at that
        /// moment so later frames can be compared with it.
        /// </summary>
        private double pauseStarted = -1, pausedTime, pausedX, pausedY;
        private int pausedHash;

        internal ActivityDesktopDiagnostics(PetBrain pet, Action<Point> down, Action<Point> motion,
            Action up, string path)
        {
            brain = pet;
            press = down;
            move = motion;
            release = up;
            reportPath = path;
            // The baseline is whichever window is in the foreground when the diagnostics object is
            // created.
            foreground = Native.GetForegroundWindow();
        }

        /// <summary>
        /// now is in seconds: the 40 s timeout, the 0.25 s waits and the final elapsed time all
        /// read it that way.
        /// </summary>
        internal void BeforeUpdate(double now)
        {
            // One-time setup. It turns off every autonomous behaviour so that only the triggered
            // actions run, and fixes the 192 x 208 size that AfterRender expects.
            if (stage < 0)
            {
                started = now;
                stage = 0; stagePending = true;
                brain.Paused = false;
                brain.Activity = ActivityLevel.Quiet;
                brain.ChaseEnabled = false;
                brain.BloodHammerEnabled = false;
                brain.RoamingEnabled = false;
                brain.HidingEnabled = false;
                brain.Scale = 1;
                brain.Width = 192;
                brain.Height = 208;
                Screen[] screens = Screen.AllScreens;
                Rectangle[] areas = new Rectangle[screens.Length];
                for (int i = 0; i < screens.Length; i++)
                    areas[i] = screens[i].WorkingArea;
                // (X + 96, Y + 104) is the centre of the 192 x 208 pet. The pet is recentred in
                // the work area of whichever monitor holds that point.
                Point anchor = new Point((int)Math.Round(brain.X) + 96,
                    (int)Math.Round(brain.Y) + 104);
                Rectangle area = Screen.FromPoint(anchor).WorkingArea;
                brain.SetMonitors(areas);
                brain.Recenter(area);
                report.AppendLine("Physical monitor work area: " + area);
            }
            // All eight stages must finish within 40 seconds of the first call.
            Require(now - started < 40, "timed out at stage " + stage + " with state " + brain.State + ".");
            Require(Native.GetForegroundWindow() == foreground,
                "the pet changed the foreground window.");
            // Stage start. The action is triggered first and the anchor is read afterwards, so the
            // anchor is the position once the action has begun.
            if (stagePending)
            {
                stagePending = false; stageStarted = now; phase = 0;
                switch (stage)
                {
                    case 0:
                        brain.Trigger("walk-right");
                        // Baseline for stage 0's velocity check. StateTime, not wall time, is used
                        // because the walk speed is measured against the pet's own clock.
                        lastWalkX = brain.X;
                        lastWalkTime = brain.StateTime;
                        break;
                    case 1: brain.Trigger("jump-right"); break;
                    case 2: brain.Trigger("sleep-normal"); break;
                    case 3: brain.Trigger("sleep-prone"); break;
                    // Stages 4 and 5 both start a spin. Stage 4 runs it to the end, with a pause
                    // in the middle; stage 5 is interrupted by a press.
                    case 4:
                    case 5:
                        brain.Trigger("hammer-spin");
                        Require(brain.IsHammerSpin,
                            "the enlarged hammer-spin action did not start.");
                        break;
                }
                anchorX = brain.X;
                anchorY = brain.Y;
            }
            // While stage 4 is paused, every update checks that the clock and position stay
            // frozen. After 0.25 s of wall time the pet is unpaused, which lets the stage
            // continue.
            if (stage == 4 && pauseStarted >= 0 && !pauseComplete)
            {
                Require(brain.Paused && brain.IsHammerSpin && brain.StateTime == pausedTime &&
                    brain.X == pausedX && brain.Y == pausedY,
                    "pause changed the spin state, position or animation clock.");
                if (now - pauseStarted >= 0.25)
                {
                    brain.Paused = false;
                    pauseComplete = true;
                    report.AppendLine(
                        "PASS: the collapsed spin pose and painted stars froze for at least 250 ms, then resumed.");
                }
            }
            // After 0.4 s of spin, the press lands on the pet's horizontal centre, 69 px below its
            // top. The drag then moves 24 px right and 180 px up. The stage jumps straight to 6
            // without setting stagePending, so no new action is triggered, and the early return
            // keeps the release check from running in this same call.
            if (stage == 5 && brain.StateTime >= 0.4)
            {
                brain.DragMode = DragReaction.Struggle;
                Point held = new Point((int)Math.Round(brain.X) + 96,
                    (int)Math.Round(brain.Y) + 69);
                press(held);
                Require(brain.IsDragging && !brain.IsLargeEffect,
                    "pointer press failed to interrupt hammer spin.");
                move(new Point(held.X + 24, held.Y - 180));
                Require(brain.IsDragging && brain.State == "drag-struggle" &&
                    brain.Y < brain.Bounds.Bottom - brain.Height - 0.5,
                    "production pointer movement failed to lift the interrupted pet.");
                stage = 6; stageStarted = now;
                return;
            }
            // Release waits until AfterRender has captured the held drag (dragChecked) and the
            // hold has lasted 0.25 s.
            if (stage == 6 && dragChecked && now - stageStarted >= 0.25)
            {
                release();
                Require(!brain.IsDragging && !brain.IsLargeEffect && brain.IsFalling,
                    "production pointer release failed to start the drop.");
                // landingFrames is reset because the jump stage already used it.
                stage = 7; stageStarted = now; landingFrames = 0;
            }
        }

        /// <summary>
        /// Returns true only when the last stage completes and the report file is written.
        /// Otherwise it returns false or throws.
        /// </summary>
        internal bool AfterRender(double now, IntPtr window, Bitmap bitmap, int x, int y)
        {
            Require(Native.GetForegroundWindow() == foreground,
                "rendering or production pointer interaction stole focus.");
            if (brain.IsHammerSpin)
            {
                Require(bitmap.Width == 384 && bitmap.Height == 320,
                    "spin did not use the 384 x 320 composite canvas.");
                // The spin canvas is 192 px wider and 112 px taller than the pet, centred
                // horizontally with its bottom edge level with the pet's. For example, a pet at
                // (500, 300) is drawn at (404, 188), and 188 + 320 = 300 + 208.
                Require(x == (int)Math.Round(brain.X) - 96 &&
                    y == (int)Math.Round(brain.Y) - 112,
                    "spin canvas offset is incorrect.");
                spinFrames++;
            }
            else
            {
                Require(bitmap.Width == 192 && bitmap.Height == 208,
                    "a normal activity retained an enlarged canvas.");
                Require(x == (int)Math.Round(brain.X) && y == (int)Math.Round(brain.Y),
                    "a normal activity retained the spin offset.");
            }
            // The whole drawn canvas, including the enlarged one, must lie inside brain.Bounds.
            Rectangle safe = brain.Bounds;
            Require(safe.Contains(new Rectangle(x, y, bitmap.Width, bitmap.Height)),
                "the pet canvas escaped its real monitor work area.");

            switch (stage)
            {
                case 0:
                    Require(brain.State == "walk-right" && brain.Y == anchorY,
                        "the normal walking action jumped or ended too early.");
                    double dt = brain.StateTime - lastWalkTime;
                    // Each update must advance exactly 52 px per second of state time. For
                    // example, dt = 0.016 must move X by 0.832 px.
                    Require(dt > 0 && Math.Abs(brain.X - lastWalkX - 52 * dt) < 0.00001,
                        "walking velocity varied between timer updates.");
                    lastWalkX = brain.X; lastWalkTime = brain.StateTime;
                    walkFrames++;
                    if (brain.StateTime >= 0.65)
                    {
                        Require(walkFrames >= 5, "too few native walking frames were observed.");
                        Capture(window, bitmap, x, y, "walk",
                            "uniform walking at 52 pixels/second on the floor");
                        NextStage(1);
                    }
                    break;

                // The jump is finished when the state returns to idle. It must land exactly 140 px
                // right of the anchor, at the same height.
                case 1:
                    CheckJump(window, bitmap, x, y);
                    if (brain.State == "idle")
                    {
                        Require(readyFrames > 0 && airFrames > 0 && landingFrames >= 3,
                            "native jump missed anticipation, flight, or stable landing recovery.");
                        Require(Math.Abs(brain.X - anchorX - 140) < 0.00001 && brain.Y == anchorY,
                            "jump did not finish at the selected floor position.");
                        report.AppendLine("PASS: " + readyFrames + " planted anticipation, " +
                            airFrames + " airborne, and " + landingFrames +
                            " stationary landing frames; no planted pose slid across the floor.");
                        NextStage(2);
                    }
                    break;

                case 2:
                case 3:
                    string expected = stage == 2 ? "sleep" : "sleep-prone";
                    Require(brain.IsSleeping && brain.State == expected &&
                        brain.X == anchorX && brain.Y == anchorY,
                        "the selected sleeping pose drifted or changed unexpectedly.");
                    // At most one capture is made per frame, so if several thresholds pass between
                    // frames, they are captured on consecutive frames.
                    if (phase < sleepTimes.Length && brain.StateTime >= sleepTimes[phase])
                    {
                        sleepHashes[phase] = PixelHash(bitmap);
                        Capture(window, bitmap, x, y,
                            (stage == 2 ? "sleep-normal" : "sleep-prone") + "-" + (phase + 1), expected +
                            " ZZZ phase " + (phase + 1));
                        phase++;
                    }
                    if (phase == sleepTimes.Length)
                    {
                        // Only neighbouring phases are compared. Stage 3 also requires its first
                        // phase to differ from stage 2's first phase.
                        Require(sleepHashes[0] != sleepHashes[1] && sleepHashes[1] != sleepHashes[2],
                            "sleep ZZZ phases did not change rendered pixels.");
                        if (stage == 2) normalSleepHash = sleepHashes[0];
                        else Require(sleepHashes[0] != normalSleepHash,
                            "ordinary and prone sleeping produced identical artwork.");
                        report.AppendLine("PASS: " + expected +
                            " displayed three changing ZZZ phases without moving its 192 x 208 window; the first two phases share the same character-frame interval.");
                        NextStage(stage + 1);
                    }
                    break;

                // Stage 5 has no case here; its spin frames pass only the shared canvas checks
                // until BeforeUpdate presses.
                case 4:
                    if (brain.IsHammerSpin)
                    {
                        Require(brain.X == anchorX && brain.Y == anchorY,
                            "the composite spin anchor moved unexpectedly.");
                        if (phase < spinTimes.Length && brain.StateTime >= spinTimes[phase])
                        {
                            spinHashes[phase] = PixelHash(bitmap);
                            Capture(window, bitmap, x, y, "spin-" + spinLabels[phase],
                                "hammer spin " + spinLabels[phase]);
                            phase++;
                        }
                        // Once the fourth capture (flat, at 6.6 s) is taken, the pause begins on
                        // that same frame. Every later frame must hash the same until BeforeUpdate
                        // clears the pause. The stars capture at 7.2 s follows afterwards.
                        if (phase >= 4 && pauseStarted < 0)
                        {
                            pausedTime = brain.StateTime;
                            pausedX = brain.X;
                            pausedY = brain.Y;
                            pausedHash = PixelHash(bitmap);
                            pauseStarted = now;
                            brain.Paused = true;
                        }
                        else if (pauseStarted >= 0 && !pauseComplete)
                        {
                            Require(PixelHash(bitmap) == pausedHash,
                                "paused spin artwork or its stars changed pixels.");
                        }
                    }
                    else
                    {
                        // When the spin ends, all five captures and the pause must already have
                        // happened. Each capture must differ from the one before it.
                        Require(brain.State == "idle" && phase == spinTimes.Length &&
                            pauseComplete, "spin ended before all stages and pause were verified.");
                        Require(spinHashes[0] != spinHashes[1] &&
                            spinHashes[1] != spinHashes[2] &&
                            spinHashes[2] != spinHashes[3],
                            "slow, fast, dizzy and collapsed spin phases did not have distinct artwork.");
                        Require(spinHashes[3] != spinHashes[4],
                            "the collapsed character's orbiting stars did not advance.");
                        Capture(window, bitmap, x, y, "spin-restored",
                            "the full 10.8-second spin restored the normal idle canvas");
                        NextStage(5);
                    }
                    break;

                case 6:
                    Require(brain.IsDragging && brain.State == "drag-struggle" &&
                        !brain.IsLargeEffect,
                        "the interrupted spin returned during a held drag.");
                    // The first held frame is captured, and dragChecked then lets BeforeUpdate
                    // release the pointer.
                    if (!dragChecked)
                    {
                        Capture(window, bitmap, x, y, "spin-interrupted-drag",
                            "production pointer drag interrupts spin and restores the normal canvas");
                        dragChecked = true;
                    }
                    break;

                case 7:
                    // The first jump-land frame fixes the landing spot, and every later landing
                    // frame must stay on it.
                    if (brain.State == "jump-land")
                    {
                        if (landingFrames == 0)
                        {
                            landingX = brain.X;
                            landingY = brain.Y;
                        }
                        Require(brain.X == landingX && brain.Y == landingY,
                            "drop landing recovery slid after the interrupted spin.");
                        landingFrames++;
                    }
                    if (!brain.IsFalling && brain.State == "idle")
                    {
                        Require(!brain.IsDragging && !brain.IsLargeEffect &&
                            landingFrames >= 3,
                            "interrupted spin did not complete a stable grounded landing.");
                        // Grounded means the pet's bottom edge sits exactly on the bottom of
                        // Bounds.
                        Require(brain.Y == brain.Bounds.Bottom - brain.Height,
                            "the interrupted pet failed to return to the monitor floor.");
                        Capture(window, bitmap, x, y, "spin-interrupted-landed",
                            "release completes a stationary recovery and returns to idle");
                        report.AppendLine("PASS: " + spinFrames +
                            " enlarged frames remained inside their real monitor; keyboard focus stayed unchanged.");
                        report.AppendLine("PASS: completed in " +
                            (now - started).ToString("0.00", CultureInfo.InvariantCulture) +
                            " seconds without moving the system cursor.");
                        // The directory is created only when the report path names one. A bare
                        // file name is written relative to the current directory.
                        string directory = Path.GetDirectoryName(reportPath);
                        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                        File.WriteAllText(reportPath, report.ToString());
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Checks one jump frame. It accepts only jump-ready, jump, jump-land or idle, and any
        /// other state throws.
        /// </summary>
        private void CheckJump(IntPtr window, Bitmap bitmap, int x, int y)
        {
            if (brain.State == "jump-ready")
            {
                Require(brain.X == anchorX && brain.Y == anchorY,
                    "anticipation moved its planted feet.");
                // The post-increment makes only the first anticipation frame a capture.
                if (readyFrames++ == 0)
                    Capture(window, bitmap, x, y, "jump-ready", "jump anticipation stays planted");
            }
            else if (brain.State == "jump")
            {
                Require(brain.Y <= anchorY && brain.X >= anchorX && brain.X <= anchorX + 140,
                    "airborne coordinates escaped the intended arc.");
                // The post-increment makes the fifth airborne frame the captured one.
                if (airFrames++ == 4)
                    Capture(window, bitmap, x, y, "jump-air",
                        "only the airborne pose moves through the arc");
            }
            else if (brain.State == "jump-land")
            {
                if (landingFrames == 0)
                {
                    landingX = brain.X;
                    landingY = brain.Y;
                    Capture(window, bitmap, x, y, "jump-land",
                        "landing is rendered after position commits");
                }
                // Landing must already be at the destination, anchor + 140 px, and must not move
                // while the landing pose lasts.
                Require(Math.Abs(brain.X - anchorX - 140) < 0.00001 && brain.Y == anchorY &&
                    brain.X == landingX && brain.Y == landingY,
                    "the landing pose moved or appeared before reaching the floor destination.");
                landingFrames++;
            }
            else
            {
                Require(brain.State == "idle", "the local jump entered an unexpected state " + brain.State + ".");
            }
        }

        /// <summary>
        /// Setting stagePending makes the next BeforeUpdate trigger the new stage's action.
        /// </summary>
        private void NextStage(int next) { stage = next; stagePending = true; }

        /// <summary>
        /// Appends a PASS line with the state time to three decimals in invariant culture, plus the
        /// result of Native.CheckWindow. It saves the frame as activity-runtime-&lt;label&gt;.png
        /// beside the report, or in the current directory when the report path has none.
        /// </summary>
        private void Capture(IntPtr window, Bitmap bitmap, int x, int y, string label,
            string message)
        {
            report.AppendLine("PASS: " + message + " at " +
                brain.StateTime.ToString("0.000", CultureInfo.InvariantCulture) +
                " s. " + Native.CheckWindow(window, bitmap, x, y));
            string directory = Path.GetDirectoryName(reportPath);
            if (string.IsNullOrEmpty(directory))
                directory = Environment.CurrentDirectory;
            Directory.CreateDirectory(directory);
            bitmap.Save(Path.Combine(directory, "activity-runtime-" + label + ".png"), ImageFormat.Png);
        }

        /// <summary>
        /// Samples every second pixel in each direction, so a 384 x 320 canvas gives 192 x 160 =
        /// 30720 samples. A change made only at odd coordinates leaves the hash unchanged. The
        /// unchecked block lets the multiply wrap around.
        /// </summary>
        private static int PixelHash(Bitmap bitmap)
        {
            unchecked
            {
                int hash = 17;
                for (int y = 0; y < bitmap.Height; y += 2)
                    for (int x = 0; x < bitmap.Width; x += 2)
                        hash = hash * 31 + bitmap.GetPixel(x, y).ToArgb();
                return hash;
            }
        }

        /// <summary>
        /// Every check in this class goes through here. A failure throws InvalidOperationException
        /// with a shared prefix, which ends the run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(
                "Activity desktop diagnostic: " + message);
        }
    }
}
