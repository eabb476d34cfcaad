/*
 * Shows a seven-slot lucky wheel and animates a spin toward the slot that matches the controller's
 * reported result. A click on Spin either reconnects when the model is not ready, or awaits
 * SpinAsync, validates the result colour, maps it to a stop angle through
 * GardenWheelLayout.Target, and starts a 16 ms timer. The timer eases the art's Angle toward that
 * stop over four seconds and then snaps it and calls RefreshState. RefreshState derives the button
 * text and enabled state, the status line, the layout shift and the history rows from the model
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace PowerDesktop{public sealed class GardenWheelResult{public string RequestId;public string Color;public string ItemId;public string Name;public long UtcMs;public int Day;public int Cost;public int Quantity;public int Level;}
public sealed class GardenWheelReward{public string Color;public string Name;public string Description;public int Weight;}
/// <summary>
/// NextCost of 0 is shown as a free spin. A wallet below NextCost disables spinning.
/// </summary>
public sealed class GardenWheelState{public int Day;public int FreeRemaining;public int PaidCount;public int NextCost;public long ResetUtcMs;public GardenWheelResult LastResult;public List<GardenWheelResult> History=new List<GardenWheelResult>();public List<GardenWheelReward> Rewards=new List<GardenWheelReward>();}
/// <summary>
/// Each slot spans 360/7, about 51.43 degrees. Slots are listed clockwise starting at the top,
/// matching the order OnPaint draws them.
/// </summary>
static class GardenWheelLayout{internal const double Sweep=360d/7; internal readonly static string[] Slots=new string[]{"white","blue","white","purple","white","blue","gold"};
 /// <summary>
 /// Returns the rotation that brings a matching slot's centre under the top pointer. When a colour
 /// occupies several slots, the sum of the RequestId characters picks one, so the same request
 /// always stops on the same slot, and a null id picks the first. For blue with id "ab": the slots
 /// are 1 and 5, 97+98=195, 195%2=1, so slot 5 is chosen, and (360-5.5*51.43)%360 gives about
 /// 77.14.
 /// </summary>
 internal static double Target(GardenWheelResult result){var matches=Enumerable.Range(0,Slots.Length).Where(i=>Slots[i]==result.Color).ToArray();if(matches.Length==0)throw new InvalidDataException("未知转盘奖励");int h=0;foreach(char c in result.RequestId??"")h=(h+c)%65536;return (360-(matches[h%matches.Length]+.5)*Sweep)%360;}}
/// <summary>
/// Angle is the wheel rotation in degrees, set by the window during a spin.
/// </summary>
sealed class GardenWheelArt:Control{readonly Image atlas;readonly static Color[] Colors={Color.FromArgb(255,248,237),Color.FromArgb(101,204,243),Color.FromArgb(223,152,235),Color.FromArgb(255,225,108)};readonly Image[] icons;readonly string[] slots;readonly string[] kinds;readonly Color[] colors;readonly string heading;internal double Angle;
    /// <summary>
    /// Draws a 128x128 stack of three coins topped by one coin with a ten-point star. The star
    /// points alternate between radius 19 and 8, spaced 36 degrees apart, starting at the top.
    /// </summary>
    internal static Bitmap CoinIcon(){var bitmap=new Bitmap(128,128);using(var g=Graphics.FromImage(bitmap)){g.SmoothingMode=SmoothingMode.AntiAlias;using(var fill=new SolidBrush(Color.FromArgb(255,205,65)))using(var edge=new Pen(Color.FromArgb(190,122,35),4))using(var shine=new Pen(Color.FromArgb(255,241,156),4)){for(int i=0;i<3;i++){var r=new Rectangle(16,76-i*17,82,30);g.FillEllipse(fill,r);g.DrawEllipse(edge,r);}var top=new Rectangle(48,17,64,77);g.FillEllipse(fill,top);g.DrawEllipse(edge,top);g.DrawEllipse(shine,57,27,46,56);var star=new PointF[10];for(int i=0;i<10;i++){double a=(-90+i*36)*Math.PI/180;double rr=i%2==0?19:8;star[i]=new PointF(80+(float)(Math.Cos(a)*rr),55+(float)(Math.Sin(a)*rr));}using(var brush=new SolidBrush(Color.FromArgb(255,245,183)))g.FillPolygon(brush,star);}}return bitmap;}
    /// <summary>
    /// The garden wheel: the seven standard slots, coins on white and the three fertilizer tiers on
    /// blue, purple and gold.
    /// </summary>
    internal GardenWheelArt():this(GardenWheelLayout.Slots,new[]{"white","blue","purple","gold"},new Image[]{CoinIcon(),GardenArt.Fertilizer("fertilizer_basic"),GardenArt.Fertilizer("fertilizer_medium"),GardenArt.Fertilizer("fertilizer_advanced")},Colors,"幸运转盘"){}
    /// <summary>
    /// Each slot name is looked up in kinds, and that index picks both the colour and the icon, so
    /// kinds, icons and colors must line up. The atlas is copied into a new Bitmap so the loaded
    /// file can be released. If the file is missing, only the wheel and pointer are painted.
    /// </summary>
    internal GardenWheelArt(string[] slots,string[] kinds,Image[] icons,Color[] colors,string heading){this.slots=slots;this.kinds=kinds;this.icons=icons;this.colors=colors;this.heading=heading;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","lucky-wheel-atlas.png");if(File.Exists(path))using(var original=Image.FromFile(path))atlas=new Bitmap(original);BackColor=PowerTheme.Paper;AccessibleName="七格奖励转盘";}
    /// <summary>
    /// The font size is in pixels, and the text is centred on the given point.
    /// </summary>
    static void TextAt(Graphics g,string value,float size,Color color,float x,float y){using(var font=new Font("Microsoft YaHei UI",size,FontStyle.Bold,GraphicsUnit.Pixel))using(var brush=new SolidBrush(color))using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString(value,font,brush,new PointF(x,y),format);}
    /// <summary>
    /// Everything is drawn in a fixed 1112x1430 design space scaled to the control. The wheel is
    /// centred at (540,687) with radius 390. Each icon sits at radius 265 in the middle of its slot
    /// and is counter-rotated by -Angle so it stays upright. The pointer and hub are drawn after
    /// the rotation is restored, so they stay fixed.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.ScaleTransform(Width/1112f,Height/1430f);if(atlas!=null)g.DrawImage(atlas,new Rectangle(0,0,1112,1430),0,0,1112,1430,GraphicsUnit.Pixel);var state=g.Save();g.TranslateTransform(540,687);g.RotateTransform((float)Angle);for(int i=0;i<slots.Length;i++){int kind=Array.IndexOf(kinds,slots[i]);float start=(float)(-90d+i*(360d/slots.Length)),sweep=(float)(360d/slots.Length);using(var fill=new SolidBrush(colors[kind]))g.FillPie(fill,-390,-390,780,780,start,sweep);using(var rim=new Pen(Color.FromArgb(255,230,170),7))g.DrawPie(rim,-390,-390,780,780,start,sweep);double a=(-90d+(i+.5)*(360d/slots.Length))*Math.PI/180;float x=(float)Math.Cos(a)*265,y=(float)Math.Sin(a)*265;var s=g.Save();g.TranslateTransform(x,y);g.RotateTransform((float)(-Angle));g.DrawImage(icons[kind],new Rectangle(-86,-86,172,172));g.Restore(s);}g.Restore(state);var pointer=new[]{new Point(502,275),new Point(578,275),new Point(540,355)};using(var fill=new SolidBrush(Color.FromArgb(255,230,161)))g.FillPolygon(fill,pointer);using(var rim=new Pen(Color.FromArgb(170,66,74),9))g.DrawPolygon(rim,pointer);if(atlas!=null)g.DrawImage(atlas,new Rectangle(490,637,100,100),482,1444,290,290,GraphicsUnit.Pixel);TextAt(g,heading,58,Color.FromArgb(255,236,180),540,120);}
    /// <summary>
    /// The control disposes the icons it was given, so callers must not reuse them afterwards.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){if(atlas!=null)atlas.Dispose();foreach(var icon in icons)icon.Dispose();}base.Dispose(disposing);}
}
/// <summary>
/// from and to bound the current animation, and target is the stop angle reduced to 0-360. wasReady
/// remembers the previous readiness so RefreshState can detect a reconnect.
/// </summary>
sealed class GardenWheelWindow:PowerWindow{readonly GardenController controller;readonly GardenWheelArt art;readonly ListBox history=new ListBox{Name="wheelHistory",IntegralHeight=false,HorizontalScrollbar=true};readonly PowerButton spin;readonly Label status;readonly Label historyTitle;readonly Timer timer=new Timer{Interval=16};readonly Stopwatch watch=new Stopwatch();bool spinning;bool wasReady;double from,to,target;GardenWheelResult result;string message="";
 internal GardenWheelWindow(GardenController actions){controller=actions;Text="帕瓦 · 幸运转盘";ClientSize=new Size(440,730);GardenUi.Keep(this);art=new GardenWheelArt{Name="wheelArt"};art.SetBounds(45,45,350,450);Controls.Add(art);
 spin=GardenUi.Button(this,"wheelSpin","正在连接…",18,505,404,39,()=>Spin());status=GardenUi.Label(this,"",18,548,404,34,8,false);status.Name="wheelStatus";status.TextAlign=System.Drawing.ContentAlignment.MiddleCenter;status.Visible=false;historyTitle=GardenUi.Label(this,"抽奖记录",18,555,404,24,9,true);history.SetBounds(18,583,404,130);history.Font=new Font("Microsoft YaHei UI",8);Controls.Add(history);
 // Progress p runs from 0 to 1 over four seconds with quartic ease-out: at p=0.5 the wheel has
 // covered 1-0.5^4=93.75% of the travel. Snapping to target at the end keeps Angle small and looks
 // the same, because to is congruent to target modulo 360.
 timer.Tick+=delegate{double p=Math.Min(1,watch.Elapsed.TotalSeconds/4);art.Angle=from+(to-from)*(1-Math.Pow(1-p,4));art.Invalidate();if(p>=1){timer.Stop();art.Angle=target;spinning=false;message="";RefreshState();}};PowerTheme.Style(this);RefreshState();}
 /// <summary>
 /// While the model is not ready, a click acts as a reconnect and shows any failure text. The
 /// IsDisposed checks matter because the window may close while the await is pending.
 /// </summary>
 async void Spin(){if(!spin.Enabled||spinning)return;if(!controller.Model.Ready){message="";try{await controller.RefreshAsync();}catch(Exception ex){if(!IsDisposed)message=ex.Message;}if(!IsDisposed)RefreshState();return;}
  // spinning is set before awaiting, so the button disables and repeated clicks return early.
  spinning=true;message="";RefreshState();
  // to adds five full turns plus the forward distance to target. For example, from=25.71 and
  // target=77.14 give 25.71+1800+51.43=1877.14. A failure clears spinning so the button comes back
  // with the error message.
  try{var reply=await controller.SpinAsync();if(IsDisposed)return;result=reply.WheelResult;if(result==null||!new[]{"white","blue","purple","gold"}.Contains(result.Color))throw new InvalidDataException("结果待确认，请重试找回奖励。");target=GardenWheelLayout.Target(result);from=art.Angle;to=from+1800+((target-(from%360))+360)%360;watch.Restart();timer.Start();RefreshState();}catch(Exception ex){if(IsDisposed)return;spinning=false;message=ex.Message;RefreshState();}}
 /// <summary>
 /// While the model is not ready the button stays enabled so it can reconnect. A visible status
 /// pushes the history down 34 pixels and shrinks it by the same amount. Rows are shown in UTC+8
 /// and rebuilt only when they differ. They are not updated while spinning, so a new result appears
 /// only after the wheel stops.
 /// </summary>
 internal void RefreshState(){if(IsDisposed)return;if(!wasReady&&controller.Model.Ready&&!spinning)message="";wasReady=controller.Model.Ready;var state=controller.Model.State;var w=state.Wheel;spin.Text=spinning?"转动中…":controller.Busy?"正在连接…":!controller.Model.Ready?"重新连接":w==null?"转盘尚未开放":w.NextCost==0?"免费转一次":state.Wallet<w.NextCost?"金币不足 · "+w.NextCost+" 金币":w.NextCost+" 金币 · 转一次";spin.Enabled=!spinning&&!controller.Busy&&(!controller.Model.Ready||(controller.CanAct&&w!=null&&!(state.Wallet<w.NextCost)));status.Text=!controller.Model.Ready?controller.Model.Status:message;status.Visible=!string.IsNullOrEmpty(status.Text);int shift=status.Visible?34:0;historyTitle.Top=555+shift;history.SetBounds(18,583+shift,404,130-shift);if(!spinning){var rows=w==null||w.History==null||w.History.Count==0?new[]{"暂无抽奖记录"}:w.History.Select(r=>DateTimeOffset.FromUnixTimeMilliseconds(r.UtcMs).ToOffset(TimeSpan.FromHours(8)).ToString("MM-dd HH:mm:ss")+" · "+(r.Cost==0?"免费":r.Cost+" 金币")+" · "+r.Name+" ×"+r.Quantity).ToArray();if(!history.Items.Cast<string>().SequenceEqual(rows)){history.BeginUpdate();history.Items.Clear();history.Items.AddRange(rows);history.EndUpdate();}}}
 /// <summary>
 /// Stopping the timer prevents ticks from touching controls after disposal.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){timer.Stop();timer.Dispose();}base.Dispose(disposing);}
}
}
