/*
 * Shared helpers build themed labels, buttons, cards and plant pictures for two reusable garden
 * windows. GardenPlantWindow shows one crop at a time, sends care and harvest actions through
 * GardenController, and rebuilds its display from controller.Model in RefreshState. Its
 * selectionRevision counter stops a pending result for one plant from landing in another plant's
 * status line. GardenBackpack lists seeds, produce or fertilizers as GardenBagRow items in an
 * owner-drawn list. After each operation it rebuilds the list and reselects the previous row by
 * its id.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop {
/// <summary>
/// Shared building blocks of the garden windows: themed labels, buttons and cards, reusable tool
/// windows, the Chinese stage and time texts, plant pictures, and the two modal pickers.
/// </summary>
internal static class GardenUi {
 /// <summary>
 /// Each call creates its own Font, sets the bounds, and only then adds the label to the parent.
 /// </summary>
 internal static Label Label(Control parent,string text,int x,int y,int w,int h,float size,bool bold){var label=new Label{Text=text,Font=new Font("Microsoft YaHei UI",size,bold?FontStyle.Bold:FontStyle.Regular),AutoEllipsis=true};label.SetBounds(x,y,w,h);parent.Controls.Add(label);return label;}
 /// <summary>
 /// Tests find buttons by Name, so every button gets one.
 /// </summary>
 internal static PowerButton Button(Control parent,string name,string text,int x,int y,int w,int h,Action click){var button=new PowerButton{Name=name,Text=text};button.SetBounds(x,y,w,h);button.Click+=delegate{click();};parent.Controls.Add(button);return button;}
 internal static PowerBubble Card(Control parent,int x,int y,int w,int h){var card=new PowerBubble{BackColor=PowerTheme.Surface};card.SetBounds(x,y,w,h);parent.Controls.Add(card);return card;}
 /// <summary>
 /// A window kept for reuse: on top, out of the taskbar, placed by its host, and hidden rather than
 /// disposed when the user closes it, so the host can show the same window again.
 /// </summary>
 internal static void Keep(Form form){form.TopMost=true;form.ShowInTaskbar=false;form.StartPosition=FormStartPosition.Manual;form.FormClosing+=(sender,e)=>{if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;form.Hide();}};}
 /// <summary>
 /// Unknown stage codes fall through and are shown as they are.
 /// </summary>
 internal static string Stage(string stage){switch(stage){case "seed":return "种子";case "sprout":return "发芽";case "grown":return "长叶";case "bud":return "花苞";case "flower":return "开花";case "ripe":return "成熟";case "fruit":return "已收获";case "eaten":return "已吃掉";default:return stage;}}
 /// <summary>
 /// 13500 gives "3小时45分", 90 gives "1分30秒", 35 gives "35秒".
 /// </summary>
 internal static string Duration(int seconds){int h=seconds/3600,m=seconds%3600/60,s=seconds%60;return h>0?h+"小时"+(m>0?m+"分":""):m>0?m+"分"+(s>0?s+"秒":""):s+"秒";}
 /// <summary>
 /// The shown time is local, with month-day and hour:minute but no year.
 /// </summary>
 internal static string Stamp(long utcMs){return DateTimeOffset.FromUnixTimeMilliseconds(utcMs).ToLocalTime().ToString("MM-dd HH:mm");}
 /// <summary>
 /// GardenArt.Draw under the stage-first order the windows use. The caller disposes the bitmap.
 /// </summary>
 internal static Bitmap Picture(string stage,string species){return GardenArt.Draw(species,stage);}
 /// <summary>
 /// Runs every second, so the picture is redrawn only when stage or species changed; the old
 /// image is disposed after the new one is in place.
 /// </summary>
 internal static void SetPicture(PictureBox box,string stage,string species){string key=stage+"|"+species;if(box.Image!=null&&Equals(box.Tag,key))return;Image old=box.Image;box.Image=Picture(stage,species);box.Tag=key;if(old!=null)old.Dispose();}
 /// <summary>
 /// Both pickers are modal, so callers can refresh as soon as they return.
 /// </summary>
 internal static void Shop(GardenController controller,Form owner){using(var shop=new GardenShop(controller))shop.ShowDialog(owner);}
 /// <summary>
 /// openPlant goes to the picker so it can open the plant window for a crop it plants.
 /// </summary>
 internal static void ChooseSeed(GardenController controller,Form owner,Action<string> openPlant){using(var picker=new GardenSeedPicker(controller,openPlant))picker.ShowDialog(owner);}
}
/// <summary>
/// One reusable window per crop view, retargeted through Reuse/SelectPlant rather than recreated
/// for each plant.
/// </summary>
internal sealed class GardenPlantWindow : PowerWindow {
 private readonly GardenController controller;
 private string id;
 /// <summary>
 /// Incremented on every switch to a different plant, so Act can tell its result belongs to a plant
 /// no longer shown.
 /// </summary>
 private int selectionRevision;
 /// <summary>
 /// Set only while the remote fertilizer shop from Care is open, so SelectPlant can close it when
 /// the plant changes.
 /// </summary>
 private Form fertilizerPicker;
 private readonly PictureBox picture=new PictureBox { SizeMode=PictureBoxSizeMode.Zoom };
 private readonly Label stage,remaining,metrics,status;
 private readonly GardenMeter progress=new GardenMeter();
 private readonly ListBox history=new ListBox();
 private readonly PowerButton waterButton,fertilizeButton,pestButton,harvestButton,records;
 /// <summary>
 /// True while the care history is enlarged by 80 pixels.
 /// </summary>
 private bool expanded;
 internal GardenPlantWindow(GardenController actions,string itemId,Action openBag,Action openGarden){
  // The title here is only initial, because RefreshState replaces it with the crop's plant name.
  controller=actions;id=itemId;AllowResize=false;Text="帕瓦 · 番茄";ClientSize=new Size(360,382);GardenUi.Keep(this);
  PowerBubble card=GardenUi.Card(this,14,50,332,116);
  picture.SetBounds(8,10,94,94);card.Controls.Add(picture);
  stage=GardenUi.Label(card,"",112,15,209,28,13F,true);remaining=GardenUi.Label(card,"",113,48,204,23,8.5F,false);
  progress.SetBounds(113,80,205,7);card.Controls.Add(progress);
  PowerBubble metricsCard=GardenUi.Card(this,14,175,332,41);
  metrics=GardenUi.Label(metricsCard,"",10,11,312,25,8.5F,false);
  waterButton=GardenUi.Button(this,"water","浇水",14,226,74,32,()=>Care("water"));
  fertilizeButton=GardenUi.Button(this,"fertilize","施肥",96,226,74,32,()=>Care("fertilize"));
  pestButton=GardenUi.Button(this,"pesticide","除虫",178,226,74,32,()=>Care("pesticide"));
  // Harvest skips Care and goes straight to Act, so it gets the same status and revision handling.
  harvestButton=GardenUi.Button(this,"harvest","收获",260,226,86,32,()=>Act(()=>controller.HarvestAsync(id)));
  records=GardenUi.Button(this,"records","照料记录 ▾",14,268,108,25,ToggleRecords);
  history.SetBounds(16,297,330,34);history.Font=new Font("Microsoft YaHei UI",8F);history.BorderStyle=BorderStyle.None;history.BackColor=PowerTheme.Paper;history.ForeColor=PowerTheme.Muted;history.IntegralHeight=false;
  Controls.Add(history);
  status=GardenUi.Label(this,"",132,273,214,22,8F,false);
  GardenUi.Button(this,"backpack","仓库背包",14,340,107,29,()=>{if(openBag!=null)openBag();});
  GardenUi.Button(this,"garden","菜园",129,340,78,29,()=>{if(openGarden!=null)openGarden();});
  // RefreshState runs last, because it needs every control above to exist.
  PowerTheme.Style(this);status.ForeColor=PowerTheme.Muted;RefreshState();
 }
 internal string CropId{get{return id;}}
 /// <summary>
 /// A closed window is only hidden by Keep, so it is reused. A new one is built only when none
 /// exists or it was disposed.
 /// </summary>
 internal static GardenPlantWindow Reuse(GardenPlantWindow window,GardenController actions,string itemId,Action openBag,Action openGarden){
  if(window==null||window.IsDisposed)return new GardenPlantWindow(actions,itemId,openBag,openGarden);
  window.SelectPlant(itemId);return window;
 }
 internal void SelectPlant(string itemId){
  // An unknown id throws before any field changes, so the window keeps showing the previous plant.
  if(controller.Model.Find(itemId)==null)throw new InvalidOperationException("植物不存在。");
  if(id!=itemId){
   // Status and history belonging to the old plant are cleared, and RefreshState refills the
   // history for the new one.
   id=itemId;selectionRevision++;status.Text="";history.Items.Clear();
   if(expanded)ToggleRecords();
   // Closing the picker ends its ShowDialog inside Care, and Care's finally block then clears the
   // field.
   if(fertilizerPicker!=null&&!fertilizerPicker.IsDisposed)fertilizerPicker.Close();
  }
  RefreshState();
 }
 private void ToggleRecords(){
  expanded=!expanded;records.Text=expanded?"收起记录 ▴":"照料记录 ▾";
  // The window, the list and the two bottom buttons move by the same amount, e.g. 382 to 462
  // pixels high and back.
  int grow=expanded?80:-80;ClientSize=new Size(360,ClientSize.Height+grow);
  history.Height+=grow;
  // These two buttons are not kept in fields, so they are found by the names given in the
  // constructor.
  foreach(Control control in Controls)if(control.Name=="backpack"||control.Name=="garden")control.Top+=grow;
  RefreshState();
 }
 /// <summary>
 /// In remote mode fertilizing opens the shop for this crop instead of calling CareAsync. The field
 /// is cleared only if it still refers to this picker, and the refresh is skipped when the window
 /// was disposed during the dialog.
 /// </summary>
 private void Care(string action){if(action=="fertilize"&&controller.Model.Remote){using(GardenShop picker=new GardenShop(controller,id)){fertilizerPicker=picker;try{picker.ShowDialog(this);}finally{if(ReferenceEquals(fertilizerPicker,picker))fertilizerPicker=null;}}if(!IsDisposed)RefreshState();return;}Act(()=>controller.CareAsync(id,action));}
 private async void Act(Func<Task<string>> action){
  int revision=selectionRevision;
  // The window is redrawn before the await, so the busy text and button states show while the
  // action runs.
  try{status.Text="正在处理…";RefreshState();string message=await action();
   // The message is dropped if the window was disposed or another plant was selected meanwhile.
   if(!IsDisposed&&selectionRevision==revision)status.Text=message;
  }catch(Exception error){if(!IsDisposed&&selectionRevision==revision)status.Text=error.Message;}
  // The refresh still runs after a plant switch, because RefreshState always reads the current id.
  if(!IsDisposed)RefreshState();
 }
 internal void RefreshState(){
  // If the crop has vanished from the model, the last display stays as it was.
  GardenItem crop=controller.Model.Find(id);if(crop==null)return;
  GardenCondition condition=controller.Model.Condition(crop);string ripeness=controller.Model.Stage(crop);
  Text="帕瓦 · "+GardenModel.PlantName(crop);
  stage.Text=GardenModel.PlantName(crop)+" · "+GardenUi.Stage(ripeness);
  // Crops no longer planted always show the fruit picture.
  GardenUi.SetPicture(picture,crop.Status=="planted"?ripeness:"fruit",crop.Species);
  // Progress is scaled to a percentage and truncated, e.g. 0.456 gives 45. Harvested crops show a
  // full bar.
  progress.Value=crop.Status=="planted"?(int)(condition.Progress*100):100;progress.Invalidate();
  // There are three texts: health and time to ripeness while planted, backpack count for fruit,
  // and a saved-record note otherwise.
  remaining.Text=crop.Status=="planted"?"健康 "+condition.Health+" · "+
   (ripeness=="ripe"?"成熟，可收获":"约 "+GardenUi.Duration(condition.RemainingSeconds)+"成熟"):
   (crop.Status=="fruit"?"背包 ×"+crop.Quantity+" · 收获经验已结算":"生长记录已保存");
  metrics.Text="湿度 "+condition.Moisture+"%   养分 "+condition.Nutrients+"%   虫害 "+condition.Pests+"%";
  // Actions need the controller able to act, a crop owned by "self", and a crop still planted.
  bool ready=controller.CanAct&&crop.Owner=="self"&&crop.Status=="planted";
  waterButton.Enabled=pestButton.Enabled=ready;
  // Fertilizing stops once ripe, and harvesting opens only then.
  fertilizeButton.Enabled=ready&&ripeness!="ripe";
  harvestButton.Enabled=ready&&ripeness=="ripe";
  harvestButton.Text=crop.Status!="planted"?"已收获":ripeness=="ripe"?"收获":"未成熟";
  // History is shown newest first, limited to 2 entries collapsed and 25 expanded.
  string[] items=crop.History.AsEnumerable().Reverse().Take(expanded?25:2)
   .Select(r=>GardenUi.Stamp(r.UtcMs)+"  "+r.Text).ToArray();
  // The list is rebuilt only when its text differs, leaving it and its scroll position alone
  // otherwise.
  if(!history.Items.Cast<string>().SequenceEqual(items)){
   history.BeginUpdate();history.Items.Clear();history.Items.AddRange(items);history.EndUpdate();
  }
  // A model that is not ready or a busy controller overrides the status. Otherwise the last action
  // message stays.
  if(!controller.Model.Ready)status.Text=controller.Model.Status;
  else if(controller.Busy)status.Text="正在处理…";
 }
 /// <summary>
 /// The picture's current bitmap is owned by this window, because SetPicture creates one per
 /// change.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing&&picture.Image!=null){picture.Image.Dispose();picture.Image=null;}base.Dispose(disposing);}
}
/// <summary>
/// Only one of the three fields is meant to be set. Every property checks Fertilizer first, then
/// Seed, then Fruit.
/// </summary>
internal sealed class GardenBagRow {
 internal GardenSeed Seed;internal GardenItem Fruit;internal GardenShopItem Fertilizer;
 internal string Species{get{return Fertilizer==null?(Seed==null?Fruit.Species:Seed.Species):Fertilizer.ItemId;}}
 /// <summary>
 /// ListBox falls back to ToString for its items, so rows read as their Title.
 /// </summary>
 public override string ToString(){return Title;}
 internal string Title{get{return Fertilizer==null?(Seed==null?GardenModel.PlantName(Fruit)+" ×"+Fruit.Quantity:Seed.Name+"种子 ×"+Seed.Seeds):Fertilizer.Name+" ×"+Fertilizer.Stock;}}
 internal string Detail{get{return Fertilizer==null?(Seed==null?"出售单价 "+Fruit.Value+" 金币":"Lv."+Seed.Level+" · "+(Seed.Unlocked?"已解锁":"未解锁")):Fertilizer.Description;}}
}
internal sealed class GardenBackpack : PowerWindow {
 private readonly GardenController controller;private readonly Action<string> openPlant;private readonly Action chooseCrop;
 private readonly Label wallet,detail,status;private readonly ListBox list=new ListBox();
 /// <summary>
 /// The two flags encode three tabs: fertilizers if that flag is set, seeds if that one is, produce
 /// when both are false. Every tab button sets both.
 /// </summary>
 private readonly PowerButton feed,sell;private bool seeds,fertilizers;
 internal GardenBackpack(GardenController actions,Action openGarden,Action<string> open=null){
  // With an empty inventory the window opens on the seeds tab.
  controller=actions;openPlant=open;chooseCrop=openGarden;seeds=controller.Model.Inventory().Count==0;
  Text="帕瓦 · 仓库背包";ClientSize=new Size(440,370);GardenUi.Keep(this);
  wallet=GardenUi.Label(this,"",16,50,408,23,9F,true);
  GardenUi.Button(this,"seeds","种子",14,80,98,28,()=>{seeds=true;fertilizers=false;RefreshState();});
  GardenUi.Button(this,"produce","收获物",120,80,98,28,()=>{seeds=false;fertilizers=false;RefreshState();});
  GardenUi.Button(this,"fertilizers","肥料",226,80,84,28,()=>{fertilizers=true;seeds=false;RefreshState();});
  // The shop is modal, so the refresh runs after purchases are done.
  GardenUi.Button(this,"shop","商店",318,80,108,28,()=>{GardenUi.Shop(controller,this);RefreshState();});
  PowerBubble card=GardenUi.Card(this,14,117,412,142);
  // Owner drawing with 43-pixel rows leaves room for a 39-pixel icon and two text lines.
  list.SetBounds(6,6,400,130);list.DrawMode=DrawMode.OwnerDrawFixed;list.ItemHeight=43;
  list.IntegralHeight=false;list.BorderStyle=BorderStyle.None;list.BackColor=card.BackColor;card.Controls.Add(list);
  list.DrawItem+=DrawItem;list.SelectedIndexChanged+=(s,e)=>Selection();
  detail=GardenUi.Label(this,"",16,267,408,23,8.5F,false);
  feed=GardenUi.Button(this,"feed","",14,295,193,31,Operate);
  sell=GardenUi.Button(this,"sell","出售这份收获",215,295,211,31,Sell);
  status=GardenUi.Label(this,"",16,338,408,24,8F,false);
  PowerTheme.Style(this);status.ForeColor=PowerTheme.Muted;RefreshState();
 }
 private void Selection(){
  GardenBagRow row=list.SelectedItem as GardenBagRow;
  detail.Text=row==null?(fertilizers?"暂无肥料，可前往商店购买。":seeds?"暂无种子，可前往商店购买。":"暂无收获物，成熟后收获入库。"):row.Detail;
  feed.Text=fertilizers?"选择植物施肥":(seeds?"种植所选种子":"喂帕瓦 · 使用1份");
  // On the seeds tab every row holds a Seed. Planting needs it unlocked, at least one seed, and
  // fewer planted crops than PlotLimit.
  feed.Enabled=controller.CanAct&&row!=null&&(!seeds||(row.Seed.Unlocked&&row.Seed.Seeds>0&&controller.Model.PlantedCount<controller.Model.State.PlotLimit));
  sell.Visible=!fertilizers&&!seeds;
  sell.Enabled=controller.CanAct&&!seeds&&!fertilizers&&row!=null;
 }
 private async void Operate(){
  GardenBagRow row=list.SelectedItem as GardenBagRow;if(row==null)return;
  // On the fertilizer tab the button hands over to the openGarden action so the user can pick a
  // plant.
  if(fertilizers){if(chooseCrop!=null)chooseCrop();return;}
  try{
   // The desktop folder path is passed to PlantAsync. If a crop comes back, its plant window is
   // opened.
   if(seeds){GardenItem crop=await controller.PlantAsync(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),row.Seed.SeedItemId);status.Text="种植成功。";if(crop!=null&&openPlant!=null)openPlant(crop.Id);}
   else status.Text=await controller.FeedAsync(row.Fruit.Id);
  }catch(Exception error){status.Text=error.Message;}
  if(!IsDisposed)RefreshState();
 }
 private async void Sell(){
  GardenBagRow row=list.SelectedItem as GardenBagRow;if(row==null||row.Fruit==null)return;
  // Selling always sells the whole quantity of the selected harvest.
  try{status.Text=await controller.SellAsync(row.Fruit.Id,row.Fruit.Quantity);}catch(Exception error){status.Text=error.Message;}
  if(!IsDisposed)RefreshState();
 }
 internal void RefreshState(){
  // The selected id is read before the list is cleared, because the rebuilt rows are new objects.
  GardenBagRow previous=list.SelectedItem as GardenBagRow;
  string previousId=previous!=null ?
   (previous.Fertilizer!=null?previous.Fertilizer.ItemId:(previous.Seed!=null?previous.Seed.SeedItemId:previous.Fruit.Id)):null;
  wallet.Text=controller.Model.ProgressText;
  GardenBagRow[] rows=fertilizers?controller.Model.ShopCatalog().Where(p=>p.Kind=="fertilizer"&&p.Stock>0)
   .Select(p=>new GardenBagRow{Fertilizer=p}).ToArray():(seeds?controller.Model.SeedCatalog().Where(p=>p.Seeds>0)
   .Select(p=>new GardenBagRow{Seed=p}).ToArray():controller.Model.Inventory().Select(p=>new GardenBagRow{Fruit=p}).ToArray());
  list.BeginUpdate();list.Items.Clear();list.Items.AddRange(rows);
  // The previous row is matched by id under the same Fertilizer, Seed, Fruit precedence, falling
  // back to the first row below.
  for(int index=0;index<rows.Length;index++)if((rows[index].Fertilizer!=null?rows[index].Fertilizer.ItemId:(rows[index].Seed!=null?rows[index].Seed.SeedItemId:rows[index].Fruit.Id))==previousId)list.SelectedIndex=index;
  if(list.SelectedIndex<0&&rows.Length>0)list.SelectedIndex=0;
  // Selection is called directly because an empty list changes no index, so no event would update
  // the detail and buttons.
  list.EndUpdate();Selection();
  if(!controller.Model.Ready)status.Text=controller.Model.Status;
  else if(controller.Busy)status.Text="正在处理…";
 }
 private void DrawItem(object sender,DrawItemEventArgs e){
  // An index of -1 arrives when the list has no items, and drawing is skipped.
  if(e.Index<0)return;
  GardenBagRow row=(GardenBagRow)list.Items[e.Index];
  using(SolidBrush brush=new SolidBrush((e.State&DrawItemState.Selected)!=0?PowerTheme.Rose:list.BackColor))
   e.Graphics.FillRectangle(brush,e.Bounds);
  // Each icon is drawn fresh and disposed right after it is painted.
  using(Bitmap icon=row.Fertilizer!=null?GardenArt.Fertilizer(row.Fertilizer.ItemId):
   GardenUi.Picture(row.Seed!=null?"seedbag":"fruit",row.Species))e.Graphics.DrawImage(icon,new Rectangle(e.Bounds.X+4,e.Bounds.Y+2,39,39));
  TextRenderer.DrawText(e.Graphics,row.Title,Font,new Rectangle(e.Bounds.X+50,e.Bounds.Y+3,e.Bounds.Width-57,20),PowerTheme.Ink,TextFormatFlags.EndEllipsis);
  TextRenderer.DrawText(e.Graphics,row.Detail,Font,new Rectangle(e.Bounds.X+50,e.Bounds.Y+23,e.Bounds.Width-57,18),PowerTheme.Muted,TextFormatFlags.EndEllipsis);
 }
}
}
