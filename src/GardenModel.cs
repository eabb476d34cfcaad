/*
 * Keeps a garden game's state in one of two modes: a local JSON file changed only through
 * Transact, or a server-owned copy fetched through IGardenAuthority and swapped in by Apply. The
 * local constructor loads, checks and upgrades garden.json. The remote constructor starts from an
 * empty schema-3 placeholder, reloads any unsent command, and replaces Now with a clock driven by
 * server time. Remote commands are saved to garden-pending.json before sending, so an unconfirmed
 * command is resent by the next RefreshAsync or CommandAsync. Moisture, nutrients, pests and
 * growth are derived from timestamps when read, and a view receipt file records which items were
 * projected to the desktop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace PowerDesktop {
 internal sealed class GardenModel {
  /// <summary>
  /// file is set only by the local constructor. pendingFile and desktop are set only by the remote
  /// one, so Transact and SendPending each depend on the matching mode.
  /// </summary>
  readonly string file; readonly IGardenAuthority authority; readonly string viewFile; readonly string pendingFile; readonly string desktop;
  GardenViewReceipt view; GardenPending pending;
  /// <summary>
  /// serverTime holds ServerUtcMs from the last accepted reply, and serverElapsed is restarted at
  /// that same moment, so remote Now() is server time plus local elapsed milliseconds.
  /// </summary>
  readonly System.Diagnostics.Stopwatch serverElapsed=new System.Diagnostics.Stopwatch(); long serverTime;
  internal bool Remote{get{return authority!=null;}} internal bool Ready{get;private set;} internal string Status{get;private set;} internal GardenState State{get;private set;}
  /// <summary>
  /// The default is wall-clock Unix milliseconds; the remote constructor replaces it.
  /// </summary>
  internal Func<long> Now=()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  internal GardenModel(string root){Ready=true;Status="";
   // A receipt that deserializes to null or lacks ProjectedIds throws instead of being reset, so
   // projection records are never silently lost.
   Directory.CreateDirectory(root);file=Path.Combine(root,"garden.json");viewFile=Path.Combine(root,"desktop-view.json");view=File.Exists(viewFile)?new JavaScriptSerializer().Deserialize<GardenViewReceipt>(File.ReadAllText(viewFile)):new GardenViewReceipt();if(view==null||view.ProjectedIds==null)throw new InvalidDataException("植物显示记录损坏。");
   State=File.Exists(file)?new JavaScriptSerializer().Deserialize<GardenState>(File.ReadAllText(file)):new GardenState();
   // Rejects the whole file if any of these fail: schema 1 or 2, a non-negative wallet, "N"-format
   // GUID ids and proofs, growth of at least 1 s, a non-negative value, one of the two owners, one
   // of the four statuses, and unique ids. The file on disk is left untouched.
   if(State==null||(State.Schema!=1&&State.Schema!=2)||State.Items==null||State.Transactions==null||State.Wallet<0||State.Items.Any(i=>i==null||!ValidId(i.Id)||!ValidId(i.Proof)||i.GrowthSeconds<1||i.Value<0||(i.Owner!="self"&&i.Owner!="test-friend")||("planted fruit destroyed eaten".Split(' ').Contains(i.Status)==false))||State.Items.Select(i=>i.Id).Distinct().Count()!=State.Items.Count)
    throw new InvalidDataException("菜园状态损坏；已停止操作，请保留文件排查。");
   // Backfills older items in memory: an empty history gains a plant record at PlantedUtcMs, a
   // missing species becomes tomato, and a CareUtcMs of 0 takes the planting time. These changes
   // persist only when a later Transact writes.
   foreach(var item in State.Items){if(item.History==null)item.History=new System.Collections.Generic.List<GardenCareRecord>();if(item.History.Count==0)item.History.Add(new GardenCareRecord{UtcMs=item.PlantedUtcMs,Action="plant",Text="种下一棵番茄"});if(string.IsNullOrEmpty(item.Species))item.Species="tomato";if(item.CareUtcMs==0)item.CareUtcMs=item.PlantedUtcMs;}
   // Schema 1 is rewritten as schema 2 through Transact, which also bumps Revision and keeps a
   // .backup copy.
   if(State.Schema==1)Transact(next=>next.Schema=2);
  }
  /// <summary>
  /// A null remote becomes UnavailableGardenAuthority, so Remote stays true and local writes stay
  /// blocked. Ready is not set here and stays false until Apply accepts a reply, so CommandAsync
  /// refuses to run before the first successful refresh.
  /// </summary>
  internal GardenModel(string root,string desktopRoot,IGardenAuthority remote){authority=remote??new UnavailableGardenAuthority();Directory.CreateDirectory(root);viewFile=Path.Combine(root,"desktop-view.json");pendingFile=Path.Combine(root,"garden-pending.json");desktop=desktopRoot;view=File.Exists(viewFile)?new JavaScriptSerializer().Deserialize<GardenViewReceipt>(File.ReadAllText(viewFile)):new GardenViewReceipt();if(view==null||view.ProjectedIds==null)throw new InvalidDataException("植物显示记录损坏。");pending=File.Exists(pendingFile)?new JavaScriptSerializer().Deserialize<GardenPending>(File.ReadAllText(pendingFile)):null;State=new GardenState{Schema=3,AccountId=authority.AccountId};Status=string.IsNullOrEmpty(authority.AccountId)?"连接服务器后才能操作。":"正在连接菜园…";Now=()=>serverTime+serverElapsed.ElapsedMilliseconds;}
  /// <summary>
  /// The reply is checked fully before anything changes. Once Ready is true, a reply with a lower
  /// Revision is ignored so a late response can't roll state back; an equal Revision is accepted.
  /// DesktopPath and Projected are local-only fields and are rebuilt from the first 8 id characters
  /// and the view receipt.
  /// </summary>
  void Apply(GardenReply reply){var next=reply==null?null:reply.State;if(next==null||next.Schema!=3||next.AccountId!=authority.AccountId||next.ServerUtcMs<=0||next.Seeds<0||next.Wallet<0||next.Items==null||next.Items.Any(i=>!ValidId(i.Id)||!ValidId(i.Proof)||i.History==null||i.GrowthSeconds<1||i.Owner!="self"||!new[]{"planted","fruit","eaten"}.Contains(i.Status)))throw new InvalidDataException("菜园服务器响应无效。");if(Ready&&next.Revision<State.Revision)return;foreach(var item in next.Items){item.DesktopPath=Path.Combine(desktop,"帕瓦菜园-"+item.Id.Substring(0,8)+".lnk");item.Projected=view.ProjectedIds.Contains(item.Id);}State=next;serverTime=next.ServerUtcMs;serverElapsed.Restart();Ready=true;Status="";}
  static string ErrorText(Exception ex){if(ex is TaskCanceledException)return "连接超时，等待服务器确认。";if(ex is HttpRequestException)return "暂时无法连接菜园，请稍后重试。";return ex.Message;}
  /// <summary>
  /// Any pending command is flushed before the empty-path fetch, so the refreshed state includes
  /// it. Any failure clears Ready and rethrows.
  /// </summary>
  internal async Task RefreshAsync(){if(!Remote)return;try{if(pending!=null)await SendPending();Apply(await authority.Send("",null));}catch(Exception ex){Ready=false;Status=ErrorText(ex);throw;}}
  /// <summary>
  /// The body is round-tripped into a dictionary so the saved pending record reloads in the same
  /// shape. An older pending command is sent first to keep order, and the new one is written to
  /// disk before sending so a crash mid-send leads to a resend.
  /// </summary>
  internal async Task<GardenReply> CommandAsync(string path,object body){if(!Remote)throw new InvalidOperationException("本地模型只用于组件测试。");if(!Ready)throw new InvalidOperationException(Status);if(pending!=null)await SendPending();var serializer=new JavaScriptSerializer();pending=new GardenPending{Path=path,Body=serializer.Deserialize<Dictionary<string,object>>(serializer.Serialize(body))};SaveViewFile(pendingFile,serializer.Serialize(pending));var reply=await SendPending();return reply;}
  /// <summary>
  /// A 4xx other than 408 or 429 counts as a final rejection: the command is dropped and fresh
  /// state is fetched, and if that fetch fails Ready goes false. Any other status keeps the command
  /// for retry and clears Ready. The exception is rethrown either way.
  /// </summary>
  async Task<GardenReply> SendPending(){try{var reply=await authority.Send(pending.Path,pending.Body);Apply(reply);ClearPending();return reply;}catch(GardenApiException ex){bool deterministic=ex.Status>=400&&ex.Status<500&&ex.Status!=408&&ex.Status!=429;if(deterministic)ClearPending();else Ready=false;Status=ex.Message;if(deterministic){try{Apply(await authority.Send("",null));}catch{Ready=false;}}throw;}catch(Exception ex){Ready=false;Status=ErrorText(ex);throw;}}
  void ClearPending(){if(File.Exists(pendingFile))File.Delete(pendingFile);pending=null;}
  /// <summary>
  /// The value is written to a .tmp file and flushed to disk, then moved over the target, so the
  /// target is never half-written. Unlike Transact, no backup is kept.
  /// </summary>
  static void SaveViewFile(string path,string value){string temp=path+".tmp";byte[] bytes=System.Text.Encoding.UTF8.GetBytes(value);using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
  /// <summary>
  /// "N" means 32 hex digits without hyphens; null or any other layout is invalid.
  /// </summary>
  internal static bool ValidId(string id){Guid value;return id!=null&&Guid.TryParseExact(id,"N",out value);}
  /// <summary>
  /// Items that are not planted report their status, and full progress is ripe. With exactly five
  /// stages, the name comes from the first stage whose EndSeconds exceeds the elapsed seconds;
  /// FindIndex gives -1 when none match, and Math.Max maps that to the first name. Otherwise fixed
  /// thresholds apply, for example progress 0.5 gives sprout.
  /// </summary>
  internal string Stage(GardenItem item){if(item.Status!="planted")return item.Status;double progress=Condition(item).Progress;if(progress>=1)return "ripe";if(item.Stages!=null&&item.Stages.Count==5){double seconds=progress*item.GrowthSeconds;int index=item.Stages.FindIndex(s=>seconds<s.EndSeconds);return new[]{"seed","sprout","grown","bud","flower"}[Math.Max(0,index)];}return progress<0.25?"seed":progress<0.65?"sprout":progress<1?"flower":"ripe";}
  /// <summary>
  /// Idle time since the last care wears stats down at rates scaled to growth time, with each loss
  /// capped at 100. Example with GrowthSeconds 60 and 30 s idle: moisture drops 30/5=6, nutrients
  /// 30/10=3, pests rise floor(30/20)=1. Health subtracts half the pests and any shortfall below 40
  /// moisture or 30 nutrients. Progress includes GrowthBonusMs and is clamped to 0..1.
  /// </summary>
  internal GardenCondition Condition(GardenItem item){double idle=item.Status=="planted"?Math.Max(0,(Now()-item.CareUtcMs)/1000.0):0;int mois=Clamp(item.Moisture-(int)Math.Min(100,idle/Math.Max(5,item.GrowthSeconds/20.0)));int nut=Clamp(item.Nutrients-(int)Math.Min(100,idle/Math.Max(10,item.GrowthSeconds/30.0)));int pest=Clamp(item.Pests+(int)Math.Min(100,idle/Math.Max(20,item.GrowthSeconds/40.0)));double prog=Math.Min(1,Math.Max(0,(Now()-item.PlantedUtcMs+item.GrowthBonusMs)/(item.GrowthSeconds*1000.0)));return new GardenCondition{Moisture=mois,Nutrients=nut,Pests=pest,Health=Clamp(100-pest/2-Math.Max(0,40-mois)-Math.Max(0,30-nut)),Progress=prog,RemainingSeconds=(int)Math.Ceiling((1-prog)*item.GrowthSeconds)};}
  static int Clamp(int value){return Math.Max(0,Math.Min(100,value));}
  /// <summary>
  /// This works only in local mode, because Transact throws when Remote. It returns the copy from
  /// the new State, not the object built here.
  /// </summary>
  internal GardenItem Plant(string owner,string desktop,int seconds){if(owner!="self"&&owner!="test-friend")throw new ArgumentException("Only isolated test owners allowed.");if(seconds<1)throw new ArgumentOutOfRangeException("seconds");var item=new GardenItem{Id=Guid.NewGuid().ToString("N"),Proof=Guid.NewGuid().ToString("N"),Owner=owner,Status="planted",PlantedUtcMs=Now(),CareUtcMs=Now(),GrowthSeconds=seconds,Value=5};item.DesktopPath=Path.Combine(desktop,"帕瓦菜园-"+item.Id.Substring(0,8)+".lnk");item.History.Add(new GardenCareRecord{UtcMs=Now(),Action="plant",Text="种下一棵番茄"});Transact(s=>s.Items.Add(item));return Find(item.Id);}
  internal GardenItem Find(string id){return State.Items.FirstOrDefault(i=>i.Id==id);}
  internal bool DesktopHidden{get{return view.DesktopHidden;}}
  /// <summary>
  /// The new receipt is saved before it replaces view, so a failed write leaves the in-memory view
  /// unchanged.
  /// </summary>
  internal void SetDesktopHidden(bool hidden){var next=new GardenViewReceipt{ProjectedIds=new System.Collections.Generic.List<string>(view.ProjectedIds),DesktopHidden=hidden};SaveViewFile(viewFile,new JavaScriptSerializer().Serialize(next));view=next;}
  /// <summary>
  /// Remote state can't be changed locally, so the id goes into the view receipt, and Apply
  /// restores Projected from it on every reply. Local mode stores the flag through Transact.
  /// </summary>
  internal void AcknowledgeProjection(string id){var item=Find(id);if(item==null||item.Projected)return;if(Remote){if(!view.ProjectedIds.Contains(id))view.ProjectedIds.Add(id);SaveViewFile(viewFile,new JavaScriptSerializer().Serialize(view));item.Projected=true;return;}Transact(s=>s.Items.First(i=>i.Id==id).Projected=true);}
  /// <summary>
  /// The cooldown is 5 s per action type, measured from the last record of that same action.
  /// Condition is read before the transaction so the decayed values can be stored.
  /// </summary>
  internal string Care(string id,string action){var item=Find(id);if(item==null||item.Owner!="self"||item.Status!="planted")return "这棵植物已经不能照料了。";if(action!="water"&&action!="fertilize"&&action!="pesticide")throw new ArgumentException("未知照料操作。");var last=item.History.LastOrDefault(r=>r.Action==action);if(last!=null&&Now()-last.UtcMs<5000)return "刚刚照料过，等几秒再来吧。";var condition=Condition(item);string text=action=="water"?"浇水，土壤湿度 +25":action=="fertilize"?"施肥，养分 +20":"除虫，虫害 -40";
   // The decayed values are written back and CareUtcMs is reset, so decay restarts from zero.
   // Fertilizing adds 100 ms per growth second, capped at 300 ms per second; for a 60 s plant that
   // is +6000 ms each time, up to 18000.
   Transact(s=>{var i=s.Items.First(x=>x.Id==id);i.Moisture=condition.Moisture;i.Nutrients=condition.Nutrients;i.Pests=condition.Pests;i.CareUtcMs=Now();if(action=="water")i.Moisture=Clamp(i.Moisture+25);else if(action=="fertilize"){i.Nutrients=Clamp(i.Nutrients+20);i.GrowthBonusMs=Math.Min(i.GrowthSeconds*300L,i.GrowthBonusMs+i.GrowthSeconds*100L);}else i.Pests=Clamp(i.Pests-40);Record(i,action,text);s.Transactions.Add(action+":"+id+":"+Now());});
   return text;}
  /// <summary>
  /// History keeps at most 100 records and drops the oldest first.
  /// </summary>
  void Record(GardenItem item,string action,string text){item.History.Add(new GardenCareRecord{UtcMs=Now(),Action=action,Text=text});if(item.History.Count>100)item.History.RemoveAt(0);}
  /// <summary>
  /// The condition is frozen at harvest so the fruit keeps its final stats.
  /// </summary>
  internal bool Harvest(string id){var item=Find(id);if(item==null||item.Owner!="self"||item.Status!="planted"||Stage(item)!="ripe")return false;var condition=Condition(item);Transact(s=>{var i=s.Items.First(x=>x.Id==id);i.Status="fruit";i.HarvestedUtcMs=Now();i.Moisture=condition.Moisture;i.Nutrients=condition.Nutrients;i.Pests=condition.Pests;Record(i,"harvest","收获番茄 ×1，已放入仓库");s.Transactions.Add("harvest:"+id);});return true;}
  /// <summary>
  /// Fruit is listed from the oldest harvest first.
  /// </summary>
  internal System.Collections.Generic.List<GardenItem> Inventory(){return State.Items.Where(i=>i.Owner=="self"&&i.Status=="fruit").OrderBy(i=>i.HarvestedUtcMs).ToList();}
  /// <summary>
  /// When the state carries no shop, the shop is built from the seed catalog.
  /// </summary>
  internal GardenShopItem[] ShopCatalog(){return State.Shop!=null&&State.Shop.Count>0?State.Shop.ToArray():SeedCatalog().Select(p=>new GardenShopItem{ItemId=p.SeedItemId,Kind="seed",Name=p.Name+"种子",Species=p.Species,Level=p.Level,Price=p.SeedPrice,Stock=p.Seeds,Unlocked=p.Unlocked,Description="种植消耗 1 粒种子"}).ToArray();}
  /// <summary>
  /// The fallback is a single unlocked tomato entry whose stock is State.Seeds.
  /// </summary>
  internal GardenSeed[] SeedCatalog(){return State.Catalog!=null&&State.Catalog.Count>0?State.Catalog.ToArray():new[]{new GardenSeed{Species="tomato",SeedItemId="tomato_seed",Name="番茄",Level=1,Seeds=State.Seeds,Unlocked=true,SeedPrice=3,Price=10,ExpGain=10,GrowthSeconds=60}};}
  internal int PlantedCount{get{return State.Items.Count(i=>i.Status=="planted");}}
  internal string ProgressText{get{return "Lv."+State.Level+"  地块 "+PlantedCount+" / "+State.PlotLimit+"  金币 "+State.Wallet;}}
  /// <summary>
  /// Level 10 is treated as the top level.
  /// </summary>
  internal string UnlockText{get{return(State.Level<10?"收获获得经验 · "+State.Experience+" / "+State.NextLevelExperience+" 升级":"已满级 · 经验 "+State.Experience)+(State.NextPlotLevel>0?"\nLv."+State.NextPlotLevel+" 解锁至 "+State.NextPlotLimit+" 块地":"\n地块已全部解锁");}}
  internal static string PlantName(GardenItem item){return !string.IsNullOrEmpty(item.Name)?item.Name:GardenArt.Name(item.Species);}
  /// <summary>
  /// The checked add throws on overflow inside the action, before Transact writes, so neither the
  /// file nor State changes.
  /// </summary>
  internal bool Feed(string id){var item=Find(id);if(item==null||item.Owner!="self"||item.Status!="fruit")return false;Transact(s=>{var i=s.Items.First(x=>x.Id==id);i.Status="eaten";Record(i,"feed","喂给帕瓦，获得 "+i.Value+" 金币");s.Wallet=checked(s.Wallet+i.Value);s.Transactions.Add("feed:"+id);});return true;}
  /// <summary>
  /// A ripe friend plant moves to self and becomes fruit, so it then shows up in Inventory.
  /// </summary>
  internal bool Steal(string id){var item=Find(id);if(item==null||item.Owner!="test-friend"||item.Status!="planted"||Stage(item)!="ripe")return false;Transact(s=>{var i=s.Items.First(x=>x.Id==id);i.Owner="self";i.Status="fruit";i.HarvestedUtcMs=Now();Record(i,"steal","从模拟好友菜园带回番茄 ×1");s.Transactions.Add("steal:"+id);});return true;}
  internal bool FriendHarvest(string id){var item=Find(id);if(item==null||item.Owner!="test-friend"||item.Status!="planted"||Stage(item)!="ripe")return false;Transact(s=>{s.Items.First(x=>x.Id==id).Status="eaten";s.Transactions.Add("friend-harvest:"+id);});return true;}
  /// <summary>
  /// State is deep-copied through the serializer, the copy is changed and its Revision bumped, then
  /// it is written through a .tmp file with the previous file kept as .backup. State is swapped
  /// only after the write, so a throwing action or a failed write leaves both State and the file as
  /// they were.
  /// </summary>
  void Transact(Action<GardenState> action){if(Remote)throw new InvalidOperationException("游戏状态只能由服务器修改。");var serializer=new JavaScriptSerializer();var next=serializer.Deserialize<GardenState>(serializer.Serialize(State));action(next);next.Revision++;var bytes=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(next));string temp=file+".tmp";using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(file))File.Replace(temp,file,file+".backup");else File.Move(temp,file);State=next;}
 }
}
