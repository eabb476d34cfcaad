using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop {
/// <summary>
/// The garden at a glance: level and plot counters, twelve plots in three columns and four rows, a
/// tip line, and links to the backpack, the wheel and the desktop shortcuts. The hosts call
/// RefreshState on every controller change, so the overview does not subscribe itself.
/// </summary>
internal sealed class GardenOverview : PowerWindow {
 private readonly GardenController controller;private readonly Action<string> openPlant;
 private readonly Label progress,unlock,tip;private readonly GardenPlot[] plots=new GardenPlot[12];private readonly PowerButton visibility;
 private string hint="点击空地种植，点击作物照料。";
 internal GardenOverview(GardenController actions,Action<string> open,Action openBackpack,Action openWheel=null){
  controller=actions;openPlant=open;Text="帕瓦 · 菜园";AllowResize=false;ClientSize=new Size(440,594);GardenUi.Keep(this);
  progress=GardenUi.Label(this,"",16,50,408,22,9F,true);unlock=GardenUi.Label(this,"",16,74,408,38,8F,false);
  // Plots step 138 px across and 100 px down: plot 7 (row 2, column 1) sits at (152,318).
  for(int i=0;i<plots.Length;i++){int index=i;plots[i]=new GardenPlot{Name="plot"+i};plots[i].SetBounds(14+i%3*138,118+i/3*100,132,94);plots[i].Click+=delegate{Choose(index);};Controls.Add(plots[i]);}
  tip=GardenUi.Label(this,"",16,518,408,22,8F,false);
  // Without a wheel the two remaining buttons share the row.
  int width=openWheel==null?200:130;
  GardenUi.Button(this,"backpack","仓库背包",14,548,width,32,()=>{if(openBackpack!=null)openBackpack();});
  if(openWheel!=null)GardenUi.Button(this,"wheel","幸运转盘",152,548,width,32,openWheel);
  visibility=GardenUi.Button(this,"desktopVisibility","",426-width,548,width,32,ToggleDesktop);
  PowerTheme.Style(this);unlock.ForeColor=tip.ForeColor=PowerTheme.Muted;RefreshState();
 }
 /// <summary>
 /// Crops the server placed keep their PlotIndex. The rest (local mode, or no index) fill the
 /// first free unlocked plots in planting order, then any free plot.
 /// </summary>
 private GardenItem[] Arrange(){
  var slots=new GardenItem[plots.Length];var crops=controller.Model.State.Items.Where(i=>i.Owner=="self"&&i.Status=="planted").OrderBy(i=>i.PlantedUtcMs).ToList();
  foreach(var crop in crops)if(crop.PlotIndex>=0&&crop.PlotIndex<slots.Length&&slots[crop.PlotIndex]==null)slots[crop.PlotIndex]=crop;
  foreach(var crop in crops.Where(c=>!slots.Contains(c))){int free=Enumerable.Range(0,slots.Length).Where(i=>slots[i]==null).OrderBy(i=>Locked(i)?1:0).DefaultIfEmpty(-1).First();if(free>=0)slots[free]=crop;}
  return slots;
 }
 /// <summary>
 /// The first PlotLimit plots are open, the cap the counter shows and planting checks; the others
 /// open at their level in PlotUnlockLevels (Lv.3 with 7 plots: plots 8 to 12 at Lv.5 to Lv.10).
 /// </summary>
 private bool Locked(int index){return index>=controller.Model.State.PlotLimit;}
 private int UnlockLevel(int index){var levels=controller.Model.State.PlotUnlockLevels;return levels!=null&&index<levels.Length?levels[index]:controller.Model.State.NextPlotLevel;}
 private void Choose(int index){
  GardenPlot plot=plots[index];
  if(plot.Locked)hint="第 "+(index+1)+" 块地 · Lv."+UnlockLevel(index)+" 解锁（当前 Lv."+controller.Model.State.Level+"）";
  else if(plot.Crop!=null){if(openPlant!=null)openPlant(plot.Crop.Id);}
  // The picker is modal and plants into this plot; it opens the new crop itself.
  else using(var picker=new GardenSeedPicker(controller,openPlant,index))picker.ShowDialog(this);
  if(!IsDisposed)RefreshState();
 }
 /// <summary>
 /// The button always offers the opposite of the current choice, so a hidden garden is shown.
 /// </summary>
 private void ToggleDesktop(){try{controller.SetDesktopVisible(controller.Model.DesktopHidden);hint=controller.Model.DesktopHidden?"作物已从桌面隐藏，菜园数据不变。":"作物已显示在桌面。";}catch(Exception error){hint=error.Message;}if(!IsDisposed)RefreshState();}
 internal void RefreshState(){
  if(IsDisposed)return;
  progress.Text=controller.Model.ProgressText;unlock.Text=controller.Model.UnlockText;
  GardenItem[] slots=Arrange();
  for(int i=0;i<plots.Length;i++){
   GardenItem crop=slots[i];
   if(crop==null){plots[i].Set(Locked(i),null,null,"第 "+(i+1)+" 块地",Locked(i)?"Lv."+UnlockLevel(i)+" 解锁":"空地 · 点击种植",0);continue;}
   GardenCondition condition=controller.Model.Condition(crop);string stage=controller.Model.Stage(crop);
   plots[i].Set(false,crop,stage,GardenModel.PlantName(crop),stage=="ripe"?"成熟，点击收获":"约 "+GardenUi.Duration(condition.RemainingSeconds)+"成熟",(int)(condition.Progress*100));
  }
  visibility.Text=controller.Model.DesktopHidden?"显示全部作物":"隐藏全部作物";
  tip.Text=controller.Model.Ready?hint:controller.Model.Status;
 }
}
/// <summary>
/// One painted plot. The overview reads Locked and Crop when it is clicked.
/// </summary>
internal sealed class GardenPlot : Control {
 internal bool Locked;internal GardenItem Crop;private string species,stage,caption,detail;private int value;
 internal GardenPlot(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Font=new Font("Microsoft YaHei UI",8);Cursor=Cursors.Hand;TabStop=true;AccessibleRole=AccessibleRole.PushButton;}
 /// <summary>
 /// Repaints only when something visible changed, because the hosts refresh every second.
 /// </summary>
 internal void Set(bool locked,GardenItem crop,string cropStage,string title,string text,int percent){
  string kind=crop==null?null:crop.Species;
  if(Locked==locked&&Crop==crop&&species==kind&&stage==cropStage&&caption==title&&detail==text&&value==percent)return;
  Locked=locked;Crop=crop;species=kind;stage=cropStage;caption=title;detail=text;value=percent;AccessibleName=title+" "+(crop==null?text:GardenUi.Stage(cropStage)+"，"+text);Invalidate();
 }
 protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Space){OnClick(EventArgs.Empty);e.Handled=true;}}
 protected override void OnPaint(PaintEventArgs e){
  var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
  using(var path=PowerTheme.Round(new RectangleF(1,1,Width-2,Height-2),9))using(var fill=new SolidBrush(Locked?Color.FromArgb(243,234,230):Crop==null?PowerTheme.Surface:PowerTheme.Field))using(var line=new Pen(Focused?PowerTheme.Accent:PowerTheme.Line)){g.FillPath(fill,path);g.DrawPath(line,path);}
  using(var bold=new Font(Font,FontStyle.Bold)){
   if(Crop==null){
    // Empty plots show a patch of soil; locked ones stay grey.
    if(!Locked)using(var soil=new SolidBrush(Color.FromArgb(222,196,170)))g.FillEllipse(soil,Width/2-28,58,56,14);
    TextRenderer.DrawText(g,caption,bold,new Rectangle(4,14,Width-8,20),Locked?PowerTheme.Muted:PowerTheme.Ink,TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis);
    TextRenderer.DrawText(g,detail,Font,new Rectangle(4,36,Width-8,18),Locked?PowerTheme.Muted:PowerTheme.Accent,TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis);
    return;
   }
   using(var image=GardenUi.Picture(stage,species))g.DrawImage(image,new Rectangle(4,4,54,54));
   TextRenderer.DrawText(g,caption,bold,new Rectangle(60,9,Width-64,20),PowerTheme.Ink,TextFormatFlags.EndEllipsis);
   TextRenderer.DrawText(g,GardenUi.Stage(stage),Font,new Rectangle(60,31,Width-64,18),PowerTheme.Muted,TextFormatFlags.EndEllipsis);
   TextRenderer.DrawText(g,detail,Font,new Rectangle(6,59,Width-12,18),stage=="ripe"?PowerTheme.Accent:PowerTheme.Muted,TextFormatFlags.EndEllipsis);
  }
  GardenMeter.Bar(g,new Rectangle(8,Height-13,Width-16,6),value);
 }
 protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
 protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
}
/// <summary>
/// A thin rounded progress bar; Value is a percentage and the owner invalidates after setting it.
/// </summary>
internal sealed class GardenMeter : Control {
 internal int Value;
 internal GardenMeter(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
 protected override void OnPaint(PaintEventArgs e){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;Bar(e.Graphics,new Rectangle(0,0,Width-1,Height-1),Value);}
 /// <summary>
 /// Values are clamped to 0–100; the filled part is at least as wide as the bar is tall so its
 /// rounded ends stay round.
 /// </summary>
 internal static void Bar(Graphics g,Rectangle bounds,int percent){
  int fill=bounds.Width*Math.Max(0,Math.Min(100,percent))/100;
  using(var track=PowerTheme.Round(bounds,bounds.Height/2F))using(var brush=new SolidBrush(Color.FromArgb(245,221,222)))g.FillPath(brush,track);
  if(fill>0)using(var bar=PowerTheme.Round(new RectangleF(bounds.X,bounds.Y,Math.Max(fill,bounds.Height),bounds.Height),bounds.Height/2F))using(var brush=new SolidBrush(PowerTheme.Accent))g.FillPath(brush,bar);
 }
}
/// <summary>
/// Modal chat gift dialog: one list of seeds in stock and harvested fruit, sent one at a time to
/// the conversation. It stays open after a gift so the new quota shows.
/// </summary>
internal sealed class GardenGiftPicker : PowerWindow {
 private readonly GardenController controller;private readonly string conversation;
 private readonly Label quota,detail,status;private readonly ListBox list=new ListBox();private readonly PowerButton send;
 internal GardenGiftPicker(GardenController actions,string conversationId){
  controller=actions;conversation=conversationId;Text="帕瓦 · 赠送礼物";ClientSize=new Size(360,372);TopMost=true;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;AllowResize=false;
  quota=GardenUi.Label(this,"",16,50,328,22,9F,true);
  GardenUi.Label(this,"选择种子或收获物，每次赠送 1 份。",16,74,328,20,8F,false);
  // The list stays a direct child of the window and sits in front of its frame.
  PowerBubble card=GardenUi.Card(this,14,98,332,180);
  list.SetBounds(20,104,320,168);list.DrawMode=DrawMode.OwnerDrawFixed;list.ItemHeight=43;list.IntegralHeight=false;list.BorderStyle=BorderStyle.None;list.BackColor=card.BackColor;Controls.Add(list);list.BringToFront();
  list.DrawItem+=DrawItem;list.SelectedIndexChanged+=(s,e)=>Selection();
  detail=GardenUi.Label(this,"",16,286,328,22,8.5F,false);
  send=GardenUi.Button(this,"giftSend","赠送 1 份",14,312,332,32,Send);
  status=GardenUi.Label(this,"",16,348,328,22,8F,false);
  PowerTheme.Style(this);detail.ForeColor=status.ForeColor=PowerTheme.Muted;RefreshState();
 }
 /// <summary>
 /// A seed is given by its seed item id, a fruit stack by its crop id.
 /// </summary>
 private static string Key(GardenBagRow row){return row.Seed!=null?row.Seed.SeedItemId:row.Fruit.Id;}
 private void Selection(){
  GardenBagRow row=list.SelectedItem as GardenBagRow;int left=controller.Model.State.GiftRemaining;
  detail.Text=row==null?"背包里没有可赠送的种子或收获物。":row.Seed!=null?row.Seed.Name+"种子 · 送出 1 粒":GardenModel.PlantName(row.Fruit)+" · 送出 1 份";
  send.Enabled=controller.CanAct&&row!=null&&left>0;
  if(!controller.Model.Ready)status.Text=controller.Model.Status;else if(left<=0)status.Text="今日赠送次数已用完。";
 }
 private async void Send(){
  GardenBagRow row=list.SelectedItem as GardenBagRow;if(row==null)return;
  try{status.Text="正在赠送…";send.Enabled=false;string message=await controller.GiftAsync(Key(row),conversation);if(!IsDisposed)status.Text=message;}
  catch(Exception error){if(!IsDisposed)status.Text=error.Message;}
  if(!IsDisposed)RefreshState();
 }
 /// <summary>
 /// The rows are rebuilt only when their keys or titles change, keeping the selection by key and
 /// falling back to the first row.
 /// </summary>
 internal void RefreshState(){
  if(IsDisposed)return;
  quota.Text="今日还可赠送 "+controller.Model.State.GiftRemaining+" 次";
  GardenBagRow[] rows=controller.Model.SeedCatalog().Where(s=>s.Seeds>0).Select(s=>new GardenBagRow{Seed=s}).Concat(controller.Model.Inventory().Select(f=>new GardenBagRow{Fruit=f})).ToArray();
  if(!list.Items.Cast<GardenBagRow>().Select(r=>Key(r)+r.Title).SequenceEqual(rows.Select(r=>Key(r)+r.Title))){
   string previous=list.SelectedItem is GardenBagRow?Key((GardenBagRow)list.SelectedItem):null;
   list.BeginUpdate();list.Items.Clear();list.Items.AddRange(rows);
   for(int i=0;i<rows.Length;i++)if(Key(rows[i])==previous)list.SelectedIndex=i;
   if(list.SelectedIndex<0&&rows.Length>0)list.SelectedIndex=0;
   list.EndUpdate();
  }
  Selection();
 }
 private void DrawItem(object sender,DrawItemEventArgs e){
  if(e.Index<0)return;
  GardenBagRow row=(GardenBagRow)list.Items[e.Index];
  using(SolidBrush brush=new SolidBrush((e.State&DrawItemState.Selected)!=0?PowerTheme.Rose:list.BackColor))e.Graphics.FillRectangle(brush,e.Bounds);
  using(Bitmap icon=GardenUi.Picture(row.Seed!=null?"seedbag":"fruit",row.Species))e.Graphics.DrawImage(icon,new Rectangle(e.Bounds.X+4,e.Bounds.Y+2,39,39));
  TextRenderer.DrawText(e.Graphics,row.Title,Font,new Rectangle(e.Bounds.X+50,e.Bounds.Y+3,e.Bounds.Width-57,20),PowerTheme.Ink,TextFormatFlags.EndEllipsis);
  TextRenderer.DrawText(e.Graphics,row.Seed!=null?"种子 · Lv."+row.Seed.Level:"收获物 · 单价 "+row.Fruit.Value+" 金币",Font,new Rectangle(e.Bounds.X+50,e.Bounds.Y+23,e.Bounds.Width-57,18),PowerTheme.Muted,TextFormatFlags.EndEllipsis);
 }
}
}
