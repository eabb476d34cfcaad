/*
 * Runs a scripted check of the pet on a real two-monitor desktop, in six stages: walk across the
 * seam, jump back, peek from the left edge, emerge, peek from the right edge while paused, then
 * survive the removal of the screen it hides on. BeforeUpdate runs before each brain update and
 * AfterRender after each drawn frame. Each stage triggers the pet, then waits in AfterRender until
 * the brain reaches the expected state. A failed Require throws and ends the run. On success the
 * text report and a per-frame CSV trace are written next to reportPath.
 */
namespace PowerDesktop {
    internal sealed class DesktopDiagnostics {
        private readonly PetBrain brain; private readonly System.Drawing.Rectangle[] screens; private readonly string reportPath;
        private readonly System.Text.StringBuilder report=new System.Text.StringBuilder();
        /// <summary>
        /// The header names the columns that AfterRender appends for every rendered frame,
        /// formatted with the invariant culture so decimals always use a dot.
        /// </summary>
        private readonly System.Text.StringBuilder trace=new System.Text.StringBuilder("time,stage,state,x,y,monitor,inTransit,hidden\n");
        /// <summary>
        /// A stage of -1 means setup has not run yet, and a pauseStart below zero means no pause
        /// snapshot has been taken.
        /// </summary>
        private int stage=-1; private double stageStart; private double pauseStart=-1; private double pauseX,pauseY,pauseStateTime;
        private bool transitSeen,jumpSeen,hiddenSeen;
        private int leftScreen,rightScreen;
        internal DesktopDiagnostics(PetBrain pet,System.Drawing.Rectangle[] areas,string path){brain=pet;screens=areas;reportPath=path;}
        internal void BeforeUpdate(double now){
            // First call only: screen 1 counts as the left one when its right edge is at or left
            // of screen 0's left edge. For example, screen 0 at X 0..1920 and screen 1 at -1920..0
            // give leftScreen 1 and rightScreen 0. The pet starts near the side of screen 0 that
            // faces screen 1.
            if(stage<0){if(screens.Length<2)throw new System.InvalidOperationException("Multiscreen desktop test requires two connected displays.");leftScreen=screens[1].Right<=screens[0].Left?1:0;rightScreen=1-leftScreen;brain.Activity=ActivityLevel.Quiet;brain.ChaseEnabled=false;brain.RoamingEnabled=true;brain.HidingEnabled=true;report.AppendLine("Physical desktop monitors:");foreach(var area in screens)report.AppendLine(area.ToString());PrepareAtEdge(0,screens[1].Left>=screens[0].Right?1:-1);StartStage(0,now);brain.Trigger("cross-walk");}
            // The clock restarts at every StartStage, so each stage, not the whole run, gets 55
            // seconds.
            if(now-stageStart>55)throw new System.InvalidOperationException("Desktop diagnostic timed out at stage "+stage+" state="+brain.State);
            // After one second paused, position and animation time must match the snapshot
            // exactly. Leaving only the other screen connected then simulates unplugging the screen the
            // pet is hiding on.
            if(stage==4&&pauseStart>=0&&now-pauseStart>=1){Require(brain.X==pauseX&&brain.Y==pauseY&&brain.StateTime==pauseStateTime,"Pause changed hidden position or animation time.");report.AppendLine("PASS: paused edge peek stays still.");brain.Paused=false;brain.SetMonitors(new[]{screens[leftScreen]});StartStage(5,now);}
        }
        /// <summary>
        /// Returns true only on the frame that completes stage 5, after both reports are written;
        /// every earlier frame returns false.
        /// </summary>
        internal bool AfterRender(double now,System.IntPtr window,System.Drawing.Bitmap bitmap,int x,int y){
            trace.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,"{0:F3},{1},{2},{3:F2},{4:F2},{5},{6},{7}\n",now,stage,brain.State,brain.X,brain.Y,brain.CurrentMonitorIndex,brain.IsInTransit,brain.IsEdgeHidden);
            // These flags only accumulate, so a transit or jump seen on any frame since StartStage
            // still counts after it ends.
            transitSeen|=brain.IsInTransit;jumpSeen|=brain.State=="cross-jump";hiddenSeen|=brain.IsEdgeHidden;
            // Each stage advances only when its condition holds on a rendered frame. It asserts,
            // records a PASS line with the native window check, then starts the next stage. Both
            // peek stages also require more than four seconds in the stage, and they save the
            // frame as a PNG. Stage 4 takes its snapshot only once, because pauseStart is then no
            // longer negative. BeforeUpdate finishes that stage.
            if(stage==0&&transitSeen&&!brain.IsInTransit&&brain.State=="idle"){Require(brain.Bounds==screens[1],"Cross-walk did not land on the other physical screen.");report.AppendLine("PASS: walked across the physical monitor seam. "+Native.CheckWindow(window,bitmap,x,y));StartStage(1,now);brain.Trigger("cross-jump");}
            else if(stage==1&&jumpSeen&&!brain.IsInTransit&&brain.State=="idle"){Require(brain.Bounds==screens[0],"Cross-jump did not return to the first physical screen.");report.AppendLine("PASS: arc jump returned across the physical monitor seam. "+Native.CheckWindow(window,bitmap,x,y));PrepareAtEdge(leftScreen,-1);StartStage(2,now);brain.Trigger("hide");}
            else if(stage==2&&brain.State=="peek-left"&&brain.IsEdgeHidden&&now-stageStart>4){Require(brain.X<screens[leftScreen].Left&&brain.X+brain.Width>screens[leftScreen].Left,"Left peek should straddle the outside edge.");CheckClipped(bitmap,x,y,brain.ClipBounds);report.AppendLine("PASS: left head peek is visible, clickable and clipped. "+Native.CheckWindow(window,bitmap,x,y));bitmap.Save(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(reportPath),"peek-left-runtime.png"));StartStage(3,now);brain.Trigger("emerge");}
            else if(stage==3&&!brain.IsEdgeHidden&&brain.State=="idle"){report.AppendLine("PASS: emerged from the edge and recovered normal animation.");PrepareAtEdge(rightScreen,1);StartStage(4,now);brain.Trigger("hide");}
            else if(stage==4&&pauseStart<0&&brain.State=="peek-right"&&brain.IsEdgeHidden&&now-stageStart>4){Require(brain.X+brain.Width>screens[rightScreen].Right&&brain.X<screens[rightScreen].Right,"Right peek should straddle the outside edge.");CheckClipped(bitmap,x,y,brain.ClipBounds);report.AppendLine("PASS: right head peek is visible, clickable and clipped. "+Native.CheckWindow(window,bitmap,x,y));bitmap.Save(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(reportPath),"peek-right-runtime.png"));pauseStart=now;pauseX=brain.X;pauseY=brain.Y;pauseStateTime=brain.StateTime;brain.Paused=true;}
            else if(stage==5){Require(!brain.IsInTransit&&!brain.IsEdgeHidden&&brain.Bounds==screens[leftScreen],"Monitor removal did not recover the hidden pet.");Require(brain.X>=screens[leftScreen].Left&&brain.X+brain.Width<=screens[leftScreen].Right,"Recovered pet is off screen.");report.AppendLine("PASS: simulated monitor removal immediately restored the pet to a connected display. "+Native.CheckWindow(window,bitmap,x,y));brain.SetMonitors(screens);System.IO.File.WriteAllText(reportPath,report.ToString());System.IO.File.WriteAllText(System.IO.Path.ChangeExtension(reportPath,"csv"),trace.ToString());return true;}
            return false;
        }
        /// <summary>
        /// Recenter sets the screen first, then the pet is placed 35 pixels inside the chosen side
        /// edge and on the bottom of that screen. A negative side means the left edge.
        /// </summary>
        private void PrepareAtEdge(int index,int side){brain.Recenter(screens[index]);brain.X=side<0?screens[index].Left+35:screens[index].Right-brain.Width-35;brain.Y=screens[index].Bottom-brain.Height;brain.ClampToBounds();}
        private void StartStage(int value,double now){stage=value;stageStart=now;transitSeen=jumpSeen=hiddenSeen=false;}
        /// <summary>
        /// x and y are the window's desktop position, so a bitmap pixel (column,row) sits at
        /// (x+column,y+row). Any non-transparent pixel outside clip fails. More than 300 pixels
        /// with alpha above 128 must remain.
        /// </summary>
        private static void CheckClipped(System.Drawing.Bitmap bitmap,int x,int y,System.Drawing.Rectangle clip){int visible=0;for(int row=0;row<bitmap.Height;row++)for(int column=0;column<bitmap.Width;column++){int alpha=bitmap.GetPixel(column,row).A;if(alpha==0)continue;Require(clip.Contains(x+column,y+row),"Hidden pixels leaked beyond the assigned screen.");if(alpha>128)visible++;}Require(visible>300,"Peek head is not sufficiently visible.");}
        /// <summary>
        /// Every failed check throws, which aborts the whole diagnostic.
        /// </summary>
        private static void Require(bool condition,string message){if(!condition)throw new System.InvalidOperationException(message);}
    }
}
