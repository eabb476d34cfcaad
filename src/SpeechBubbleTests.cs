/*
 * Drives the speech bubble window through real Win32 mouse messages and checks its placement,
 * hit-testing, focus behaviour and dialogue flow. SpeechBubbleTests.RunNativeTests builds its own
 * SpeechBubbleForm. It shows a two-choice dialogue beside a synthetic pet rectangle, sends button
 * messages to the window handle, and probes the edge positions of every screen, counting each
 * Native.CheckWindow pass. SpeechDesktopDiagnostics instead runs inside the host's frame loop:
 * BeforeUpdate quiets the pet and starts a drag, and AfterRender advances a stage counter through
 * a reply click, a held drag and a landing. On success it writes a text report, with PNG snapshots
 * beside it when the path has a folder. A failed check throws InvalidOperationException with a
 * prefixed message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PowerDesktop
{
    // Visible-runtime coverage for the layered speech surface.  It deliberately uses
    // the real native message path rather than Control.OnClick, so the non-activating
    // hit region is exercised the same way a real mouse click is.
    internal static class SpeechBubbleTests
    {
        /// <summary>
        /// SendMessage delivers the message straight to the window procedure and waits for it, so
        /// the form's click handling has finished when the call returns, and the system cursor
        /// never moves.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, uint message,
                                                 IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Throwing is the only failure signal; the first failed check aborts the run and its
        /// message names the broken behaviour.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("Speech bubble native: " + message);
        }

        /// <summary>
        /// Forwards to the form's own static tests; the checks that need a live native window are
        /// in RunNativeTests below.
        /// </summary>
        internal static string RunTests()
        {
            return SpeechBubbleForm.RunTests();
        }

        internal static void RenderPreview(string outputPath)
        {
            SpeechBubbleForm.RenderPreview(outputPath);
        }

        internal static string RunNativeTests()
        {
            // The foreground window is captured before the bubble exists. Every later focus check
            // compares against it, so any activation caused by showing or clicking the bubble
            // appears as a changed foreground handle.
            IntPtr foreground = Native.GetForegroundWindow();
            int checks = 0;
            using (SpeechBubbleForm speech = new SpeechBubbleForm())
            {
                // -1 means no choice was emitted; the ChoiceSelected handler overwrites it with
                // the clicked index.
                int selected = -1;
                speech.ChoiceSelected += index => selected = index;
                Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
                // A 160×180 pet rectangle, centred horizontally, with its top at the smaller of
                // 350 px and half the working height. For a 1920×1040 area at the origin this
                // gives left 880 and top min(350, 520) = 350.
                Rectangle pet = new Rectangle(
                    workingArea.Left + workingArea.Width / 2 - 80,
                    workingArea.Top + Math.Min(350, workingArea.Height / 2), 160, 180);
                // ShowDialogue alone is not expected to show the window; the check after Follow
                // requires Follow to make the prepared dialogue visible.
                speech.ShowDialogue("你是不是把我忘了？",
                    new[] { "我在忙", "陪你一会儿" }, "", 1.0);
                speech.Follow(pet, workingArea, 1.0);
                // Pumps the pending window messages so the placement and redraw from Follow have
                // settled before PlacedBounds is read.
                Application.DoEvents();

                Rectangle bounds = speech.PlacedBounds;
                Require(speech.Visible, "Follow did not show prepared dialogue.");
                // Compares the native window against the rendered bitmap at the placed position;
                // each passing call adds one to the reported count.
                Native.CheckWindow(speech.Handle, speech.CurrentBitmap, bounds.X, bounds.Y);
                checks++;
                Require(Native.GetForegroundWindow() == foreground,
                    "showing the bubble stole keyboard focus.");

                // ChoiceBounds are taken as client coordinates of the bubble, because they are
                // sent unchanged as mouse-message positions.
                Rectangle secondChoice = speech.ChoiceBounds[1];
                Point local = new Point(secondChoice.Left + secondChoice.Width / 2,
                                        secondChoice.Top + secondChoice.Height / 2);
                // Packs the point as the mouse lParam, with x in the low word and y in the high
                // word. A centre of (120, 85) becomes (85 << 16) | 120 = 0x00550078.
                IntPtr lParam = new IntPtr((local.Y << 16) | (local.X & 0xffff));
                // A wParam of 1 marks the left button as held during the press; the release
                // carries 0 because no button is still down.
                SendMessage(speech.Handle, Native.WM_LBUTTONDOWN, new IntPtr(1), lParam);
                SendMessage(speech.Handle, Native.WM_LBUTTONUP, IntPtr.Zero, lParam);
                Application.DoEvents();
                Require(selected == 1,
                    "native reply click did not emit the expected choice index.");
                Require(Native.GetForegroundWindow() == foreground,
                    "clicking a reply stole keyboard focus.");

                // This presses on the same reply but releases at client (2, 2), a point the test
                // treats as outside every reply. A selection therefore requires the press and the
                // release to land on the same choice.
                selected = -1;
                SendMessage(speech.Handle, Native.WM_LBUTTONDOWN, new IntPtr(1), lParam);
                SendMessage(speech.Handle, Native.WM_LBUTTONUP, IntPtr.Zero,
                            new IntPtr((2 << 16) | 2));
                Require(selected == -1, "releasing outside a reply activated it.");

                // Each screen gets three probe pets: hugging the left edge, hugging the right
                // edge, and 3 px below the top. The top probe leaves no room above, so the bubble
                // must flip below it.
                foreach (Screen screen in Screen.AllScreens)
                {
                    workingArea = screen.WorkingArea;
                    Rectangle[] probes =
                    {
                        new Rectangle(workingArea.Left + 3, workingArea.Top + 300, 40, 160),
                        new Rectangle(workingArea.Right - 43, workingArea.Top + 300, 40, 160),
                        new Rectangle(workingArea.Left + workingArea.Width / 2 - 50,
                                      workingArea.Top + 3, 100, 130)
                    };
                    foreach (Rectangle probe in probes)
                    {
                        speech.Follow(probe, workingArea, 1.0);
                        Application.DoEvents();
                        bounds = speech.PlacedBounds;
                        Require(workingArea.Contains(bounds),
                            "bubble escaped the working area at an edge.");
                        // The top-edge probe is the only one whose Top is 3 px below the
                        // working-area top.
                        if (probe.Top == workingArea.Top + 3)
                            Require(bounds.Top > probe.Bottom,
                                "top-edge bubble did not flip beneath pet.");
                        Native.CheckWindow(speech.Handle, speech.CurrentBitmap, bounds.X, bounds.Y);
                        checks++;
                    }
                }

                // The width at scale 1.0 is compared with the width at 1.5, so Follow must
                // re-render at the new scale rather than keep the old bitmap.
                int previousWidth = speech.CurrentBitmap.Width;
                speech.Follow(pet, Screen.PrimaryScreen.WorkingArea, 1.5);
                Application.DoEvents();
                Require(speech.CurrentBitmap.Width > previousWidth,
                    "Follow did not resize the bubble after a scale change.");
                Native.CheckWindow(speech.Handle, speech.CurrentBitmap,
                    speech.PlacedBounds.X, speech.PlacedBounds.Y);
                checks++;

                // Hide is a temporary state that the next Follow undoes, while Dismiss discards
                // the dialogue, so Follow must leave the bubble hidden until a new message
                // arrives.
                speech.Hide();
                speech.Follow(pet, Screen.PrimaryScreen.WorkingArea, 1.0);
                Require(speech.Visible, "temporary hiding did not restore on Follow.");
                speech.Dismiss();
                speech.Follow(pet, Screen.PrimaryScreen.WorkingArea, 1.0);
                Require(!speech.Visible, "dismissed dialogue reopened without a new message.");
                Require(Native.GetForegroundWindow() == foreground,
                    "following the pet stole keyboard focus.");
            }
            // checks counts one primary placement, three probes per screen and the scale change.
            // Two screens give 1 + 6 + 1 = 8.
            return "PASS: " + checks + " native layered/no-activate/transparent-hit checks across " +
                   Screen.AllScreens.Length + " screen(s), real reply mouse messages, no focus theft, " +
                   "edge clamping, top flip, scale change, temporary hide and dismissal.";
        }
    }

    /// <summary>
    /// Runs one real conversation through the production PetBrain and DialogueController across
    /// successive frames. stage is -1 before the first update, 0 while waiting for the idle bubble,
    /// 1 while holding the drag, and 2 while waiting for the landing.
    /// </summary>
    internal sealed class SpeechDesktopDiagnostics
    {
        /// <summary>
        /// Collects PASS lines and CheckWindow results; it is written to disk only after the final
        /// stage succeeds.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        private readonly PetBrain brain;
        private readonly DialogueController dialogue;
        private readonly SpeechBubbleForm speech;
        /// <summary>
        /// These callbacks feed synthetic pointer positions into the production pointer path, so
        /// the drag is handled exactly as a user drag would be.
        /// </summary>
        private readonly Action<Point> press;
        private readonly Action<Point> move;
        private readonly Action release;
        private readonly string reportPath;
        private readonly IntPtr foreground;
        private int stage = -1;
        /// <summary>
        /// The dialogue revision just before the press; starting the drag must raise it by exactly
        /// one.
        /// </summary>
        private int revisionBeforeDrag;
        /// <summary>
        /// The revision once the drag dialogue appears; it must stay fixed while the pet is held,
        /// and the landing must be this value plus one.
        /// </summary>
        private int heldRevision = -1;
        /// <summary>
        /// The time of the first BeforeUpdate; it anchors the 11-second timeout and the reported
        /// duration.
        /// </summary>
        private double started;
        private double dragStarted;
        /// <summary>
        /// The pet position right after the synthetic move; while held, the pet must stay exactly
        /// here.
        /// </summary>
        private double heldX;
        private double heldY;
        /// <summary>
        /// Guards the drag so press and move are sent only once, on the first update of stage 1.
        /// </summary>
        private bool pointerStarted;
        /// <summary>
        /// Makes the one-off drag checks and the drag snapshot run on the first stage-1 render
        /// only.
        /// </summary>
        private bool dragChecked;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, uint message,
                                                 IntPtr wParam, IntPtr lParam);

        internal SpeechDesktopDiagnostics(PetBrain pet, DialogueController controller,
                                          SpeechBubbleForm bubble, Action<Point> down,
                                          Action<Point> motion, Action up, string path)
        {
            brain = pet;
            dialogue = controller;
            speech = bubble;
            press = down;
            move = motion;
            release = up;
            reportPath = path;
            // Focus is captured at construction; every AfterRender call requires the foreground
            // window to be unchanged.
            foreground = Native.GetForegroundWindow();
        }

        // Called before every UI update.  The pet is first brought into a receptive
        // quiet state, then one production conversation is triggered and verified.
        internal void BeforeUpdate(double now)
        {
            // The first call switches off pausing-independent autonomy (activity, chase, roaming,
            // hiding) so only test-driven events change the pet. It recentres the pet on the
            // monitor under the cursor and triggers the idle dialogue immediately.
            if (stage < 0)
            {
                started = now;
                stage = 0;
                brain.Paused = true;
                brain.Activity = ActivityLevel.Quiet;
                brain.ChaseEnabled = false;
                brain.RoamingEnabled = false;
                brain.HidingEnabled = false;
                Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                brain.Recenter(workingArea);
                dialogue.Enabled = true;
                dialogue.Trigger("idle", now, true);
            }
            // The limit covers the whole run from the first call. When it fires, the message names
            // the stage and pet state that stalled.
            Require(now - started < 11.0, "timed out at stage " + stage +
                                          " with state " + brain.State + ".");

            // A separate dialogue triggers the production drag reaction before release.
            if (stage == 1 && !pointerStarted)
            {
                // Struggle mode is set before the press, so the production drag picks the struggle
                // animation, and the revision is recorded first so the drag dialogue can be
                // counted.
                brain.DragMode = DragReaction.Struggle;
                revisionBeforeDrag = dialogue.Revision;
                // The grip point is the pet's horizontal centre and upper third. For X = 500.4 and
                // Width = 192, x = 500 + 96 = 596. The move then lifts the pet 180 px.
                Point start = new Point((int)Math.Round(brain.X) + brain.Width / 2,
                                        (int)Math.Round(brain.Y) + brain.Height / 3);
                press(start);
                move(new Point(start.X + 20, start.Y - 180));
                Require(brain.IsDragging && brain.State == "drag-struggle",
                    "production pointer movement did not start a struggle drag.");
                // The 0.5 px margin ensures the pet truly left the floor line, Bounds.Bottom -
                // Height, rather than matching it within rounding.
                Require(brain.Y < brain.Bounds.Bottom - brain.Height - 0.5,
                    "test drag did not lift the pet above the floor.");
                heldX = brain.X;
                heldY = brain.Y;
                dragStarted = now;
                pointerStarted = true;
            }
        }

        // Called after Render.  All checks inspect the real layered window and only the
        // test's synthetic pointer is used, so the machine cursor and focus remain untouched.
        internal bool AfterRender(double now)
        {
            // Runs on every frame of every stage, so a focus change anywhere in the sequence fails
            // immediately.
            Require((IntPtr)Native.GetForegroundWindow() == foreground,
                "showing, moving or clicking the speech bubble stole focus.");
            if (stage == 0)
            {
                // Returning false keeps the host looping until the triggered idle bubble is
                // actually on screen.
                if (!speech.Visible) return false;
                Require(dialogue.Current != null && dialogue.Current.Key == "idle" &&
                        dialogue.Current.Choices.Length > 0,
                    "initial conversation was not displayed.");
                CheckBubble("idle");

                // The expected answer is read before the click, because the click replaces
                // dialogue.Current.
                string expectedAnswer = dialogue.Current.Answers[0];
                int before = dialogue.Revision;
                Rectangle[] options = speech.ChoiceBounds;
                Require(options.Length == dialogue.Current.Choices.Length,
                    "rendered choices did not match the conversation.");
                Rectangle option = options[0];
                Point local = new Point(option.Left + option.Width / 2,
                                        option.Top + option.Height / 2);
                // Uses the same lParam packing as the native tests. The checks follow with no
                // message pumping in between, so the click must update the dialogue synchronously
                // inside SendMessage.
                IntPtr lParam = new IntPtr((local.Y << 16) | (local.X & 0xffff));
                SendMessage(speech.Handle, Native.WM_LBUTTONDOWN, new IntPtr(1), lParam);
                SendMessage(speech.Handle, Native.WM_LBUTTONUP, IntPtr.Zero, lParam);
                Require(dialogue.Current != null && dialogue.Current.Text == expectedAnswer &&
                        dialogue.Current.Choices.Length == 0,
                    "native option click did not produce its matching answer.");
                // Exactly one revision rules out a press or release being handled as a second
                // selection.
                Require(dialogue.Revision == before + 1,
                    "one option click did not produce exactly one dialogue revision.");
                Require(speech.ChoiceBounds.Length == 0,
                    "answered conversation retained stale clickable choices.");
                Require((IntPtr)Native.GetForegroundWindow() == foreground,
                    "the reply click stole keyboard focus.");
                CheckBubble("answer");
                report.AppendLine("PASS: a real bubble mouse click selects its matching answer once, " +
                                  "removes the choices and preserves keyboard focus.");
                // The drag itself starts in the next BeforeUpdate, which sees stage 1 with no
                // pointer started.
                stage = 1;
            }
            else if (stage == 1)
            {
                Require(brain.IsDragging && brain.State == "drag-struggle",
                    "held drag left its selected animation.");
                // Exact equality holds because no further pointer events are sent while held; any
                // autonomous movement would break it.
                Require(brain.X == heldX && brain.Y == heldY,
                    "pet moved without synthetic pointer movement while held.");
                Require(dialogue.Current != null && dialogue.Current.Key == "drag-struggle",
                    "production drag did not replace chatter with the struggle dialogue.");
                if (!dragChecked)
                {
                    // Only the first stage-1 frame compares against the pre-drag revision. Later
                    // frames compare against heldRevision, so repeated renders cannot add
                    // utterances unnoticed.
                    Require(dialogue.Revision == revisionBeforeDrag + 1,
                        "starting one drag emitted an unexpected number of dialogue changes.");
                    heldRevision = dialogue.Revision;
                    dragChecked = true;
                    CheckBubble("drag");
                }
                Require(dialogue.Revision == heldRevision,
                    "holding one drag repeatedly replaced its dialogue.");
                // After 2.2 s of holding, StateTime must have reached 2.0. This shows the drag
                // animation clock runs even though brain.Paused is set.
                if (now - dragStarted >= 2.2)
                {
                    Require(brain.StateTime >= 2.0,
                        "paused autonomy prevented the held drag animation from advancing.");
                    report.AppendLine("PASS: production pointer drag starts one struggle utterance, " +
                                      "holds the same revision for over two seconds and animates " +
                                      "while autonomy is paused.");
                    // Release must start a fall at once, checked in this same frame before landing
                    // is awaited.
                    release();
                    Require(!brain.IsDragging && brain.IsFalling,
                        "release did not start the fall from the held position.");
                    stage = 2;
                }
            }
            else if (stage == 2 && !brain.IsFalling && brain.State == "idle")
            {
                Require(!brain.IsDragging && brain.Paused,
                    "landing left dragging active or resumed paused autonomy.");
                // The pet must settle within 0.1 px of the floor line, Bounds.Bottom - Height.
                Require(Math.Abs(brain.Y - (brain.Bounds.Bottom - brain.Height)) < 0.1,
                    "pet did not settle on the floor.");
                Require(dialogue.Current != null && dialogue.Current.Key == "land",
                    "completed fall did not produce a landing dialogue.");
                Require(dialogue.Revision == heldRevision + 1,
                    "landing produced an unexpected number of dialogue changes.");
                CheckBubble("land");
                report.AppendLine("PASS: production release falls to the floor and replaces the drag " +
                                  "utterance with one landing conversation, with no focus change.");
                // Elapsed time is formatted with the invariant culture, so the report always uses
                // a dot decimal, for example 4.37.
                report.AppendLine("PASS: completed production speech integration in " +
                                  (now - started).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                                  " seconds without moving the system cursor.");
                // The folder is created only when reportPath includes one. Returning true tells
                // the caller the diagnostic is complete.
                string folder = Path.GetDirectoryName(reportPath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(reportPath, report.ToString());
                return true;
            }
            // False means keep rendering; stage 2 returns it on every frame until the landing.
            return false;
        }

        /// <summary>
        /// Verifies the current bubble window, appends its CheckWindow result to the report, and
        /// saves the bubble bitmap as speech-runtime-&lt;name&gt;.png beside the report.
        /// </summary>
        private void CheckBubble(string name)
        {
            Require(speech.Visible && speech.CurrentBitmap != null,
                "the " + name + " bubble is not visible.");
            Rectangle bounds = speech.PlacedBounds;
            report.AppendLine(name + ": " + Native.CheckWindow(
                speech.Handle, speech.CurrentBitmap, bounds.X, bounds.Y));
            // Screen.FromRectangle picks the monitor holding most of the bubble, and the bubble
            // must lie wholly inside that monitor's working area.
            Rectangle workingArea = Screen.FromRectangle(bounds).WorkingArea;
            Require(workingArea.Contains(bounds), "the " + name + " bubble escaped its monitor working area.");
            string folder = Path.GetDirectoryName(reportPath);
            // When reportPath is a bare file name, no snapshot is saved, though the text report is
            // still written at the end.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
                speech.CurrentBitmap.Save(Path.Combine(folder, "speech-runtime-" + name + ".png"),
                                          ImageFormat.Png);
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("Speech desktop diagnostic: " + message);
        }
    }
}
