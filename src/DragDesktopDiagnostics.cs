/*
 * Checks dragging against the live desktop window in four stages. The host calls BeforeUpdate
 * before each brain update and AfterRender after each paint, until AfterRender returns true. Stage
 * 0 holds a struggle drag unpaused and stage 1 waits for the fall to the floor. Stage 2 holds a
 * calm drag while paused, and stage 3 waits for the second landing, then writes the collected
 * report to the output path. Pointer input goes through the press, move and release delegates,
 * while facing and currentFrame read back what the renderer shows; any failed condition throws.
 */
using System;
using System.Drawing;
using System.IO;

namespace PowerDesktop {
 internal sealed class DragDesktopDiagnostics {
  readonly PetBrain brain;
  readonly Action<Point> press,move;
  readonly Action release;
  readonly Func<int> facing;
  readonly Func<Bitmap> currentFrame;
  readonly string path;
  /// <summary>
  /// started is when the current stage began; heldX and heldY are where the held pet must stay
  /// while the pointer rests.
  /// </summary>
  double started,heldX,heldY;
  bool windowChecked,directionChecked;
  Point heldPointer;
  readonly System.Collections.Generic.HashSet<int> renderedFrames=new System.Collections.Generic.HashSet<int>();
  /// <summary>
  /// -1 means no case has begun; the first BeforeUpdate starts stage 0.
  /// </summary>
  int stage=-1;
  readonly System.Text.StringBuilder report=new System.Text.StringBuilder();
  internal DragDesktopDiagnostics(PetBrain pet,Action<Point> down,
   Action<Point> motion,Action up,Func<int> direction,Func<Bitmap> frame,
   string output) {
   brain=pet;press=down;move=motion;release=up;facing=direction;
   currentFrame=frame;path=output;
  }
  internal void BeforeUpdate(double now) {
   if(stage<0){
    // Decouple the sampled renderer and window checks from the
    // independent autonomous behavior layer. They are tested separately.
    brain.Activity=ActivityLevel.Quiet;brain.ChaseEnabled=false;
    brain.RoamingEnabled=false;brain.HidingEnabled=false;
    BeginCase(DragReaction.Struggle,false,0,now);
   }
   // started resets at each stage change, so each stage gets ten seconds, not the whole run.
   if(now-started>10) throw new InvalidOperationException("Drag desktop diagnostic timed out at stage "+stage);
  }
  void BeginCase(DragReaction mood,bool paused,int next,double now) {
   stage=next;started=now;windowChecked=false;
   directionChecked=false;renderedFrames.Clear();
   brain.Paused=paused;brain.DragMode=mood;
   brain.Recenter(brain.Bounds);
   // The grab point is at the sprite's horizontal centre and upper third, so the press lands on
   // the body.
   var start=new Point((int)brain.X+brain.Width/2,(int)brain.Y+brain.Height/3);
   press(start);
   // A 3-pixel move must start dragging but leave the state idle with zero state time, below the
   // animation threshold.
   move(new Point(start.X+3,start.Y));
   Require(brain.IsDragging && brain.State=="idle" && brain.StateTime==0,
    "A tiny pointer motion started the drag animation.");
   // Pulling 20 px right and 180 px up lifts the pet so release has a fall. The rightward offset
   // is what CheckDirectionChange expects as facing 1.
   heldPointer=new Point(start.X+20,start.Y-180);
   move(heldPointer);
   Require(brain.State==(mood==DragReaction.Struggle?"drag-struggle":"drag-calm"),
    "Pointer movement did not start selected drag animation.");
   heldX=brain.X;heldY=brain.Y;
  }
  internal bool AfterRender(double now,IntPtr window,Bitmap bitmap,int x,int y) {
   if(stage==0 || stage==2) {
    Require(brain.IsDragging && brain.X==heldX && brain.Y==heldY,
     "Held pet moved without pointer motion.");
    // Hashes of every rendered frame are collected so the distinct artwork can be counted.
    renderedFrames.Add(PixelHash(bitmap));
    if(!windowChecked && now-started>.2){
     report.AppendLine(Native.CheckWindow(window,bitmap,x,y));
     windowChecked=true;
    }
    if(!directionChecked && now-started>.4){
     CheckDirectionChange(window);
     directionChecked=true;
    }
    if(now-started>2.5){
     // After 2.5 s the struggle pose must have shown at least four distinct frames, and the calm
     // pose at least three.
     Require(brain.StateTime>2 && renderedFrames.Count>=(stage==0?4:3),
      "Held drag animation did not advance through distinct artwork frames.");
     report.AppendLine("PASS: "+brain.State+
      " follows the pointer, stays in place while held, and renders "+
      renderedFrames.Count+" distinct frames"+
      (brain.Paused?" while autonomy is paused.":"."));
     bitmap.Save(Path.Combine(Path.GetDirectoryName(path),
      stage==0?"drag-struggle-runtime.png":"drag-calm-runtime.png"));
     release();
     Require(!brain.IsDragging,
      "Pointer release left dragging active.");
     // Entering the falling stage resets started so the fall gets its own timeout.
     stage++;started=now;
    }
   } else if(stage==1 || stage==3) {
    if(brain.State=="idle"){
     // Settled means Y equals Bounds.Bottom minus Height, within 0.1 px.
     Require(Math.Abs(brain.Y-(brain.Bounds.Bottom-brain.Height))<.1,
      "Released pet did not settle on the floor.");
     report.AppendLine("PASS: release exits drag animation and falls to floor"+
      (brain.Paused?" while preserving pause.":"."));
     if(stage==1) BeginCase(DragReaction.Calm,true,2,now);
     else {
      Require(brain.Paused,
       "Paused interaction resumed autonomy unexpectedly.");
      File.WriteAllText(path,report.ToString());
      return true;
     }
    }
   }
   return false;
  }
  void CheckDirectionChange(IntPtr window) {
   Require(facing()==1,"Initial rightward pull did not choose right orientation.");
   double held=brain.StateTime;string pose=brain.State;
   // The right-facing frame is cloned because currentFrame shows the mirrored one after the move.
   // The two must be exact mirrors, and StateTime must not move, proving the flip does not restart
   // the animation.
   using(var right=(Bitmap)currentFrame().Clone()) {
    var left=new Point(heldPointer.X-80,heldPointer.Y);
    move(left);
    Require(facing()==-1 && brain.StateTime==held && brain.State==pose,
     "Leftward pull did not mirror without resetting animation.");
    SpriteMirrorTests.AssertMirrored(right,currentFrame());
    report.AppendLine(Native.CheckWindow(window,currentFrame(),
     (int)Math.Round(brain.X),(int)Math.Round(brain.Y)));
    currentFrame().Save(Path.Combine(Path.GetDirectoryName(path),
     pose+"-left-runtime.png"));
    // A tiny opposite jitter is inside the threshold and cannot flip.
    move(new Point(left.X+2,left.Y));
    Require(facing()==-1,
     "Tiny cursor jitter flipped the orientation.");
    move(heldPointer);
    Require(facing()==1 && brain.StateTime==held && brain.State==pose,
     "Rightward return reset animation or retained left orientation.");
    currentFrame().Save(Path.Combine(Path.GetDirectoryName(path),
     pose+"-right-runtime.png"));
   }
   // Moving cursors move the floating pet too. Take its new position
   // as the held anchor instead of asserting the original one.
   heldX=brain.X;heldY=brain.Y;
   report.AppendLine("PASS: "+pose+
    " mirrors exactly on left/right pull, ignores jitter, preserves pose time and mood, and remains clickable.");
  }
  static int PixelHash(Bitmap bitmap) {
   // Hashes every second pixel in each direction with a 17/31 scheme; unchecked lets the
   // multiplication wrap instead of throwing. Frames with equal hashes count as one.
   unchecked {int hash=17;
    for(int y=0;y<bitmap.Height;y+=2)for(int x=0;x<bitmap.Width;x+=2)
     hash=hash*31+bitmap.GetPixel(x,y).ToArgb();
    return hash;
   }
  }
  static void Require(bool condition,string message) {
   if(!condition) throw new InvalidOperationException(message);
  }
 }
}
