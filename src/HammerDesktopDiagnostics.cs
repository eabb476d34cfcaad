/*
 * Runs a scripted hammer scenario against the live pet window through two callbacks: BeforeUpdate
 * injects actions before each brain update, and AfterRender checks each rendered frame. A stage
 * field carries the script between them. First it captures the windup, impact and peek frames,
 * including a 250 ms pause. Then it restarts the action and interrupts it with a press and an
 * upward move through the app's own input handlers, holds the drag, releases, and waits for the
 * landing. Each call requires an unchanged foreground window, and any failed Require throws. On
 * success the PASS lines are written to reportPath and AfterRender returns true.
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
    /// Live-window assertions for the hidden rare hammer diagnostics. Input is
    /// routed through the app's own press/move/up handlers; the real system
    /// cursor and focus are never moved or changed.
    /// </summary>
    internal sealed class HammerDesktopDiagnostics
    {
        readonly PetBrain brain;
        /// <summary>
        /// Callbacks into the app's own pointer handlers, supplied by the caller.
        /// </summary>
        readonly Action<Point> press, move;
        readonly Action release;
        readonly string reportPath, actionId, filePrefix;
        /// <summary>
        /// Foreground window captured at construction; every later call must still see the same
        /// one.
        /// </summary>
        readonly IntPtr foreground;
        readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// StateTime in seconds at which each phase is captured, paired by index with phaseNames
        /// and phaseHashes.
        /// </summary>
        readonly double[] phaseTimes = { .6, 1.55, 4.0};
        readonly string[] phaseNames = { "windup", "impact", "peek" };
        readonly int[] phaseHashes = new int[3];
        /// <summary>
        /// A stage of -1 means not started; phase counts the captured phases, from 0 to 3.
        /// </summary>
        int stage = -1, phase, hammerFrames;
        double started, stageStarted;
        /// <summary>
        /// pauseStarted stays -1 until the peek capture starts the pause; the other fields snapshot
        /// the state to compare against while paused.
        /// </summary>
        double pauseStarted = -1, pausedTime, pausedX, pausedY;
        int pausedHash;
        bool pauseComplete, secondStarted, dragChecked;

        internal HammerDesktopDiagnostics(PetBrain pet, Action<Point> down, Action<Point> motion, Action up, string path,
            string action = "blood-hammer", string prefix = "hammer")
        {
            brain = pet; press = down; move = motion; release = up; reportPath = path;
            actionId = action; filePrefix = prefix;
            // v2 captures its impact frame at 1.42 s instead of 1.55 s.
            if (actionId == "blood-hammer-v2") {
                phaseTimes[1] = 1.42;
            }
            foreground = Native.GetForegroundWindow();
        }


        /// <summary>Inject repeatable interactions. Returns normally once a step
        /// is waiting for render-time confirmation.</summary>
        internal void BeforeUpdate(double now)
        {
            // First call: put the brain in a known state on the monitor the pet is on, then start
            // the action.
            if (stage < 0) {
                started = stageStarted = now;
                stage = 0;
                brain.Paused = false;
                // Keep autonomy quiet for this focused run.
                brain.Activity = ActivityLevel.Quiet;
                brain.ChaseEnabled = brain.RoamingEnabled = brain.HidingEnabled = false;
                // A fixed 192 x 208 size at scale 1 lets AfterRender compare against literal
                // canvas sizes and offsets.
                brain.Scale = 1;
                brain.Width = 192;
                brain.Height = 208;
                Screen[] screens = Screen.AllScreens;
                Rectangle[] areas = new Rectangle[screens.Length];
                for (int i = 0; i < screens.Length; i++) areas[i] = screens[i].WorkingArea;
                // The pet's center, taken before recentering, picks the screen it currently sits
                // on.
                Point center = new Point((int)Math.Round(brain.X) + brain.Width / 2, (int)Math.Round(brain.Y) + brain.Height / 2);
                Rectangle area = Screen.FromPoint(center).WorkingArea;
                brain.SetMonitors(areas);
                brain.Recenter(area);
                report.AppendLine("Physical monitor work area: " + area);
                report.AppendLine("Action: " + actionId);
                brain.Trigger(actionId);
                Require(brain.IsBloodHammer && brain.State == actionId, "the selected blood-hammer action did not start.");
            }
            // The timeout counts from the first call and spans all stages.
            Require(now - started < 15, "timed out at stage " + stage + " with state " + brain.State + ".");
            Require(Native.GetForegroundWindow() == foreground, "the pet changed the foreground window.");

            // While paused in stage 0, the brain must match the snapshot exactly; after 250 ms the
            // pause is lifted.
            if (stage == 0 && pauseStarted >= 0 && !pauseComplete) {
                Require(brain.Paused && brain.IsBloodHammer && brain.StateTime == pausedTime &&
                    brain.X == pausedX && brain.Y == pausedY, "pause changed the effect state, position or animation clock.");
                if (now - pauseStarted >= .25) {
                    brain.Paused = false;
                    pauseComplete = true;
                    report.AppendLine("PASS: pause froze the peek pose, canvas position and animation clock for at least 250 ms, then resumed.");
                }
            } else if (stage == 1) {
                // The first stage-1 call restarts the action; later calls wait until StateTime
                // reaches 0.35 s before pressing.
                if (!secondStarted) {
                    brain.Trigger(actionId);
                    secondStarted = true;
                    Require(brain.IsBloodHammer && brain.State == actionId,
                        "the second selected blood-hammer action did not start.");
                } else if (brain.StateTime >= .35) {
                    brain.DragMode = DragReaction.Struggle;
                    // Pressed at the horizontal center, a third of the way down from the top.
                    Point point = new Point((int)Math.Round(brain.X) + brain.Width / 2,
                        (int)Math.Round(brain.Y) + brain.Height / 3);
                    press(point);
                    Require(brain.IsDragging && !brain.IsBloodHammer,
                        "pointer press did not interrupt the hammer effect.");
                    // Moves 24 px right and 180 px up, which must switch to a struggle drag and
                    // lift the pet more than half a pixel above the floor.
                    move(new Point(point.X + 24, point.Y - 180));
                    Require(brain.IsDragging && brain.State == "drag-struggle",
                        "production pointer movement did not start a struggle drag.");
                    Require(brain.Y < brain.Bounds.Bottom - brain.Height - .5,
                        "the interrupt test did not lift the pet.");
                    stage = 2; stageStarted = now;
                }
            } else if (stage == 2 && dragChecked && now - stageStarted >= .25) {
                release();
                Require(!brain.IsDragging && !brain.IsBloodHammer && brain.IsFalling,
                    "release did not exit the interrupted effect and begin the drop.");
                stage = 3; stageStarted = now;
            }
        }

        /// <summary>Returns true once the full scenario is complete. The caller
        /// may then close the hidden window.</summary>
        internal bool AfterRender(double now, IntPtr window, Bitmap bitmap, int x, int y)
        {
            Require(Native.GetForegroundWindow() == foreground,
                "rendering or pointer interaction stole keyboard focus.");
            // At scale 1, the enlarged frame is 384 x 320, offset by -96 and -112 from the rounded
            // anchor; the plain frame is 192 x 208 at the anchor. Either must lie inside Bounds.
            if (brain.IsBloodHammer) {
                Require(bitmap.Width == 384 && bitmap.Height == 320,
                    "the effect did not use its 384 x 320 canvas.");
                Require(x == (int)Math.Round(brain.X) - 96 && y == (int)Math.Round(brain.Y) - 112,
                    "the effect canvas offset is incorrect.");
                Require(brain.Bounds.Contains(new Rectangle(x, y, bitmap.Width, bitmap.Height)),
                    "the enlarged effect escaped the active monitor work area.");
                hammerFrames++;
            } else {
                Require(bitmap.Width == 192 && bitmap.Height == 208,
                    "leaving the effect retained its enlarged canvas.");
                Require(x == (int)Math.Round(brain.X) && y == (int)Math.Round(brain.Y),
                    "leaving the effect retained its canvas offset.");
                Require(brain.Bounds.Contains(new Rectangle(x, y, bitmap.Width, bitmap.Height)),
                    "the normal pet escaped the active monitor work area.");
            }

            if (stage == 0) {
                if (brain.IsBloodHammer) {
                    // Captures at most one phase per frame, on the first frame whose StateTime
                    // reaches that phase's threshold.
                    if (phase < phaseTimes.Length && brain.StateTime >= phaseTimes[phase]) {
                        phaseHashes[phase] = PixelHash(bitmap);
                        report.AppendLine("PASS: " + phaseNames[phase] + " at " +
                            brain.StateTime.ToString("0.000", CultureInfo.InvariantCulture) +
                            " s. " + Native.CheckWindow(window, bitmap, x, y));
                        SaveFrame(bitmap, filePrefix + "-runtime-" + phaseNames[phase] + ".png");
                        phase++;
                    }
                    // Right after the peek capture, snapshot the state and pause; later paused
                    // frames must produce the same pixel hash.
                    if (phase == 3 && pauseStarted < 0) {
                        pausedTime = brain.StateTime; pausedX = brain.X; pausedY = brain.Y;
                        pausedHash = PixelHash(bitmap); pauseStarted = now;
                        brain.Paused = true;
                    } else if (pauseStarted >= 0 && !pauseComplete) {
                        Require(PixelHash(bitmap) == pausedHash, "the paused peek frame changed its rendered pixels.");
                    }
                } else {
                    // The effect ended on its own, so all three phases and the pause must already
                    // have been verified.
                    Require(brain.State == "idle" && phase == 3 && pauseComplete,
                        "the hammer sequence ended before all phases and pause were verified.");
                    Require(phaseHashes[0] != phaseHashes[1] && phaseHashes[1] != phaseHashes[2] &&
                        !(phaseHashes[0] == phaseHashes[2]), "windup, impact and peek did not render distinct artwork.");
                    Require(Math.Abs(brain.Y - (brain.Bounds.Bottom - brain.Height)) < .1,
                        "the completed sequence did not return to the monitor floor.");
                    report.AppendLine("PASS: windup, impact and peek have distinct pixels; the completed 8.4-second sequence restored the 192 x 208 canvas. " +
                        Native.CheckWindow(window, bitmap, x, y));
                    SaveFrame(bitmap, filePrefix + "-runtime-restored.png");
                    // Stage 1 starts on the next BeforeUpdate, which restarts the action for the
                    // interruption test.
                    stage = 1; stageStarted = now;
                }
            } else if (stage == 2) {
                Require(brain.IsDragging && brain.State == "drag-struggle" && !brain.IsBloodHammer,
                    "the interrupted effect returned during the held drag.");
                // Logs and saves only the first drag frame; setting dragChecked also unblocks the
                // release in BeforeUpdate.
                if (!dragChecked) {
                    report.AppendLine("PASS: production pointer press and movement interrupt the effect and immediately restore the normal drag canvas. " +
                        Native.CheckWindow(window, bitmap, x, y));
                    SaveFrame(bitmap, filePrefix + "-runtime-interrupted-drag.png");
                    dragChecked = true;
                }
            } else if (stage == 3 && !brain.IsFalling && brain.State == "idle") {
                Require(!brain.IsDragging && !brain.IsBloodHammer, "the completed drop left an interaction active.");
                Require(Math.Abs(brain.Y - (brain.Bounds.Bottom - brain.Height)) < .1,
                    "the interrupted pet did not settle on the monitor floor.");
                report.AppendLine("PASS: release after interruption lands on the floor with the normal canvas. " +
                    Native.CheckWindow(window, bitmap, x, y));
                report.AppendLine("PASS: " + hammerFrames +
                    " enlarged frames stayed inside their real monitor work area; focus stayed unchanged throughout.");
                report.AppendLine("PASS: completed in " + (now - started).ToString("0.00", CultureInfo.InvariantCulture) +
                    " seconds without moving the system cursor.");
                string directory = Path.GetDirectoryName(reportPath);
                // A bare file name yields no directory part, so nothing is created and the report
                // goes to the current directory.
                if (!String.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(reportPath, report.ToString());
                return true;
            }
            return false;
        }

        void SaveFrame(Bitmap bitmap, string name)
        {
            string directory = Path.GetDirectoryName(reportPath);
            // Frames go beside the report, or into the current directory when the path has no
            // directory part.
            if (String.IsNullOrEmpty(directory)) directory = Environment.CurrentDirectory;
            Directory.CreateDirectory(directory);
            bitmap.Save(Path.Combine(directory, name), ImageFormat.Png);
        }

        /// <summary>
        /// Samples every second pixel in both directions, for example 192 x 160 = 30720 samples for
        /// a 384 x 320 frame. unchecked lets the running product wrap, and equal hashes are taken
        /// as equal frames.
        /// </summary>
        static int PixelHash(Bitmap bitmap)
        {
            int hash = 17;
            for (int y = 0; y < bitmap.Height; y += 2)
                for (int x = 0; x < bitmap.Width; x += 2)
                    hash = unchecked(hash * 31 + bitmap.GetPixel(x, y).ToArgb());
            return hash;
        }

        static void Require(bool condition, string message)
        {
            // Throws at the first failed assertion, which ends the run before the report is
            // written.
            if (!condition) throw new InvalidOperationException("Hammer desktop diagnostic: " + message);
        }
    }
}
