/*
 * Checks DragFacingTracker, which turns horizontal pointer samples during a drag into a facing of
 * 1 (right) or -1 (left). The tracker keeps the furthest X reached in the current direction. It
 * flips only when the pointer comes back from that point by at least max(4, 6 × scale) pixels.
 * Begin seeds the side and the extreme, and End stops tracking. The test traces jitter, slow
 * reversals, negative coordinates, scaling and overflow.
 */
using System;

namespace PowerDesktop {
 internal static class DragFacingTests {
  static int checks;

  internal static string Run() {
   checks = 0;
   var tracker = new DragFacingTracker();

   tracker.Move(-100, 1);
   Require(tracker.Direction == 1, "Motion outside a drag must be ignored.");
   tracker.Begin(100, -1);
   Require(tracker.Direction == -1, "A left grab must start facing left.");
   tracker.Begin(100, 1);
   Require(tracker.Direction == 1, "A right grab must start facing right.");

   // 120 becomes the peak; 118 and 119 are only 1 to 2 px back, below the 6 px threshold.
   tracker.Move(120, 1);
   tracker.Move(118, 1);
   tracker.Move(120, 1);
   tracker.Move(119, 1);
   Require(tracker.Direction == 1, "Two-pixel jitter after a new peak must not flip.");
   for (int x = 119; x >= 115; x--) tracker.Move(x, 1);
   Require(tracker.Direction == 1, "A slow reversal below six pixels must wait.");
   // 120 − 114 = 6 reaches the threshold, so the slow one-pixel steps finally flip left.
   tracker.Move(114, 1);
   Require(tracker.Direction == -1, "One-pixel samples must accumulate into a left reversal.");
   for (int x = 114; x <= 119; x++) tracker.Move(x, 1);
   Require(tracker.Direction == -1, "A right reversal below six pixels must wait.");
   tracker.Move(120, 1);
   Require(tracker.Direction == 1, "One-pixel samples must accumulate into a right reversal.");

   // Coordinates may be negative on a monitor to the left of origin.
   tracker.Begin(-1500, -1);
   tracker.Move(-1540, 1);
   tracker.Move(-1538, 1);
   tracker.Move(-1540, 1);
   Require(tracker.Direction == -1, "Jitter on a negative-coordinate monitor must stay left.");
   tracker.Move(-1534, 1);
   Require(tracker.Direction == 1, "Facing must reverse correctly on a negative-coordinate monitor.");

   foreach (double scale in new[] { 0.75, 1.0, 2.0 }) {
    tracker.Begin(200, 1);
    // Mirrors the tracker's threshold rounded up: scale 0.75 gives 5, 1 gives 6 and 2 gives 12
    // pixels.
    int threshold = (int)Math.Ceiling(Math.Max(4, 6 * scale));
    tracker.Move(200 - threshold + 1, scale);
    Require(tracker.Direction == 1, "Scaled reversal must wait below threshold: " + scale);
    tracker.Move(200 - threshold, scale);
    Require(tracker.Direction == -1, "Scaled reversal must switch at threshold: " + scale);
   }

   tracker.Begin(40, -1);
   for (int i = 0; i < 5; i++) tracker.Move(40, 1);
   Require(tracker.Direction == -1, "Stationary or vertical motion must retain facing.");
   tracker.End();
   tracker.Move(1000, 1);
   Require(tracker.Direction == -1, "Ending the drag must disable tracking.");
   tracker.Begin(1000, 0);
   Require(tracker.Direction == 1, "Zero initial direction must normalize to right.");
   tracker.Move(998, 1);
   Require(tracker.Direction == 1, "A new drag must reset the previous extreme.");
   // -27 normalises to left. Moving 6 px right with a NaN scale flips only if the default scale of
   // 1 gives a threshold of 6.
   tracker.Begin(0, -27);
   tracker.Move(6, double.NaN);
   Require(tracker.Direction == 1, "Invalid scale must use a finite default threshold.");
   // int.MaxValue − int.MinValue overflows int, so the tracker must subtract in long.
   tracker.Begin(int.MaxValue, 1);
   tracker.Move(int.MinValue, 1);
   Require(tracker.Direction == -1, "Coordinate subtraction must avoid integer overflow.");

   return "PASS: " + checks + " drag-facing checks; grab side, slow reversal, jitter, scale, stationary hold and lifecycle.";
  }

  static void Require(bool condition, string message) {
   checks++;
   if (!condition) throw new InvalidOperationException(message);
  }
 }

 internal sealed class DragFacingTracker {
  const double IdealReverseThreshold = 6;
  bool tracking;
  /// <summary>
  /// Furthest X in the current direction since Begin or the last flip.
  /// </summary>
  int extremeX;
  /// <summary>
  /// Starts right and survives End, so the last facing remains after a drag.
  /// </summary>
  int direction = 1;

  internal int Direction { get { return direction; } }

  internal void Begin(int pointerX, int initialDirection) {
   tracking = true;
   extremeX = pointerX;
   // Any negative value means left; zero or positive means right.
   direction = initialDirection < 0 ? -1 : 1;
  }

  internal void Move(int pointerX, double scale) {
   if (!tracking) return;
   // A nonfinite or nonpositive scale falls back to 1, giving a threshold of 6.
   if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1;
   // Below scale 2/3 the 4-pixel floor applies; 0.75 gives 4.5 and 2 gives 12.
   double threshold = Math.Max(4, IdealReverseThreshold * scale);
   if (direction > 0) {
    if (pointerX > extremeX) { extremeX = pointerX; return; }
    // Cast to long so extremes near int.MaxValue and int.MinValue cannot overflow. A flip restarts
    // the extreme at the current X, so the next reversal is measured from here.
    if ((long)extremeX - pointerX >= threshold) { direction = -1; extremeX = pointerX; }
   } else {
    if (pointerX < extremeX) { extremeX = pointerX; return; }
    if ((long)pointerX - extremeX >= threshold) { direction = 1; extremeX = pointerX; }
   }
  }

  internal void End() { tracking = false; }
 }
}
