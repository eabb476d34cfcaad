/*
 * Decides whether a press and release form a click. Press starts a numbered gesture, Move marks it
 * dragged once either axis reaches the system drag size, and Release reports the outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PowerDesktop {
    internal sealed class GardenClickGesture {
        internal int Sequence;
        internal bool Down;
        internal bool Moved;
        internal Point Origin;

        internal void Press(Point point) { Sequence++; Down = true; Moved = false; Origin = point; }
        internal void Move(Point point) { if (Down && (Math.Abs(point.X - Origin.X) >= SystemInformation.DragSize.Width || Math.Abs(point.Y - Origin.Y) >= SystemInformation.DragSize.Height)) Moved = true; }
        internal bool Release(Point point) { Move(point); bool accepted = Down && !Moved; Down = false; return accepted; }
    }
}
