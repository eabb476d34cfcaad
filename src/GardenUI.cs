/*
 * Connects the desktop app's garden feature to the current messenger account and manages its
 * windows. Bind builds a GardenController for the active profile and session generation, and
 * rebuilds it (closing every garden window) when that key changes. Menu actions, IPC plant
 * requests and Tick all go through Refresh, which rebinds, shares one in-flight refresh per
 * controller and reports false if the context changed meanwhile. The plant request counter lets a
 * newer request or a direct plant open cancel an older request that is still waiting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PowerDesktop {
internal sealed class GardenUI:IDisposable {
 const string PipeName="PowerGardenMainOpen-v3";
 readonly System.Windows.Forms.Form owner;readonly Func<MessengerSession> session;readonly Action<string,string> speech;
 string context="";GardenPlantWindow plant;int plantRequestRevision;GardenWheelWindow wheel;GardenGiftPicker gift;GardenController controller;GardenOverview overview;GardenBackpack backpack;DesktopShell shell;GardenClickMonitor clicks;GardenIpc ipc;
 Task<bool> refreshTask;GardenController refreshController;bool disposed;readonly System.Diagnostics.Stopwatch watch=System.Diagnostics.Stopwatch.StartNew();double lastPoll;double lastRender;
 internal GardenUI(System.Windows.Forms.Form form,Func<MessengerSession> active,Action<string,string> say){owner=form;session=active;speech=say;}
 /// <summary>
 /// Sends a plant id and proof over the named pipe, so another process can hand a "--garden-plant"
 /// request to the running one.
 /// </summary>
 internal static void Forward(string id,string proof){GardenIpc.Send(id,proof,PipeName);}
 internal void Start(string[] args){
  // A failure to create the shell or click monitor is swallowed; they stay null and the garden
  // runs without desktop click handling.
  try {shell=new DesktopShell();clicks=new GardenClickMonitor(shell,owner,OwnedPath,OpenPath,delegate{});}catch{}
  // Pipe callbacks arrive off the UI thread, so they are marshalled with BeginInvoke; once the
  // form's handle is gone, the request is dropped.
  ipc=new GardenIpc(delegate(string id,string proof){try{owner.BeginInvoke((Action)(()=>RequestPlant(id,proof)));}catch(InvalidOperationException){}},PipeName);
  if(args.Length==3 && args[0]=="--garden-plant") RequestPlant(args[1],args[2]);
 }
 /// <summary>
 /// The generation is part of the key, so reconnecting the same account still counts as a new
 /// context and triggers a rebind.
 /// </summary>
 string ContextKey(){var active=session();var client=active==null?null:active.Current;return client!=null && client.Configured ? MessengerSession.ProfileKey(client.Server,client.AccountId)+"-"+active.Generation.ToString() : "anonymous";}
 void Bind(){
  // Nothing is rebuilt when a controller exists and the key is unchanged; any change first
  // disposes every window built for the old controller.
  string next=ContextKey();if(controller!=null && next==context)return;
  ClearWindows();controller=null;context=next;
  var active=session();var client=active==null?null:active.Current;
  string profile=client==null||!client.Configured?"anonymous":MessengerSession.ProfileKey(client.Server,client.AccountId);
  string root=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PowerDesktop","garden",profile);
  // Sets the shared static root to this profile's folder, e.g.
  // LocalAppData\PowerDesktop\garden\anonymous when no account is configured.
  GardenProgram.Root=root;
  IGardenAuthority authority=profile=="anonymous" ? (IGardenAuthority)new UnavailableGardenAuthority() : new MessengerGardenAuthority(active);
  var model=new GardenModel(root,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),authority);
  controller=new GardenController(model,new GardenFiles(root,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"PowerDesktop.exe"),"--garden-plant"));
  controller.Shell=shell;
  // The handlers compare against this captured key, so events from a controller that has been
  // replaced reach neither the views nor speech.
  var bound=context;
  controller.Changed+=delegate{if(!disposed && ContextKey()==bound)RefreshViews();};
  controller.Speech+=delegate(string text,string mood){if(!disposed && ContextKey()==bound && speech!=null)speech(text,mood);};
 }
 Task<bool> Refresh(){
  Bind();
  // A refresh still running for the same controller is reused instead of starting a second one.
  if(refreshTask!=null && !refreshTask.IsCompleted && refreshController==controller)return refreshTask;
  refreshController=controller;
  return refreshTask=RefreshController(controller,context);
 }
 async Task<bool> RefreshController(GardenController target,string key){
  try{await target.RefreshAsync();}catch{}
  // Refresh errors are swallowed. Any change of context during the await gives false, so the
  // caller does not use the stale controller, and the new context is bound at once.
  if(disposed || ContextKey()!=key){if(!disposed)Bind();return false;}
  return true;
 }
 internal void AddMenu(System.Windows.Forms.ToolStripItemCollection menu){
  var garden=new System.Windows.Forms.ToolStripMenuItem("菜园");menu.Add(garden);
  garden.DropDownItems.Add("查看植物",null,delegate{OpenGarden();});
  garden.DropDownItems.Add("仓库背包",null,delegate{OpenBackpack();});
  garden.DropDownItems.Add("选择种子种植",null,delegate{Plant();});
  garden.DropDownItems.Add("菜园商店",null,delegate{OpenShop();});
 }
 internal async void OpenGift(string conversation,System.Windows.Forms.Form chat){
  try{
   // Nothing is shown if the chat window closed while the refresh was awaited.
   if(await Refresh() && !chat.IsDisposed){
    if(gift!=null && !gift.IsDisposed)gift.Dispose();
    gift=new GardenGiftPicker(controller,conversation);gift.ShowDialog(chat);
   }
  }catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 async void OpenGarden(){
  try{
    if(await Refresh()){
     if(overview==null || overview.IsDisposed)overview=new GardenOverview(controller,OpenPlant,OpenBackpack,OpenWheel);
     overview.RefreshState();Show(overview);
    }
   }catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 async void OpenWheel(){
  try{
   if(await Refresh()){
    if(wheel==null || wheel.IsDisposed)wheel=new GardenWheelWindow(controller);
    wheel.RefreshState();Show(wheel);
   }
  }catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 async void OpenBackpack(){
  try{
    if(await Refresh()){
     if(backpack==null || backpack.IsDisposed)backpack=new GardenBackpack(controller,()=>OpenGarden(),OpenPlant);
     backpack.RefreshState();Show(backpack);
    }
   }catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 async void Plant(){
  try{if(await Refresh())GardenUi.ChooseSeed(controller,owner,OpenPlant);}
  catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 async void OpenShop(){
  try{if(await Refresh())GardenUi.Shop(controller,owner);}
  catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 async void RequestPlant(string id,string proof){
  try{
   Bind();
   // Each call and every OpenPlant or ClearWindows bumps this counter. After the await, a changed
   // value means something newer happened, and this request stops.
   var revision=++plantRequestRevision;
   if(!GardenModel.ValidId(id) || !GardenModel.ValidId(proof))return;
   if(!await Refresh() || revision!=plantRequestRevision)return;
   var target=controller.Model.Find(id);
   // The window is opened only when the stored proof matches; an unknown id or a wrong proof falls
   // back to the overview.
   if(target!=null && target.Proof==proof)OpenPlant(id);else OpenGarden();
  }catch(Exception e){if(!disposed && speech!=null)speech(e.Message,"review");}
 }
 /// <summary>
 /// A path belongs to the garden only if a planted item has that desktop path (case-insensitive)
 /// and the files layer confirms ownership. It is false while unbound, stale or disposed.
 /// </summary>
 bool OwnedPath(string path){if(disposed||controller==null||ContextKey()!=context)return false;var item=controller.Model.State.Items.FirstOrDefault(i=>i.Status=="planted" && string.Equals(i.DesktopPath,path,StringComparison.OrdinalIgnoreCase));return item!=null && controller.Files.Owned(item);}
 void OpenPath(string path){if(!OwnedPath(path))return;var item=controller.Model.State.Items.First(i=>string.Equals(i.DesktopPath,path,StringComparison.OrdinalIgnoreCase));OpenPlant(item.Id);}
 void OpenPlant(string id){
  if(disposed||controller==null||ContextKey()!=context)return;
  plantRequestRevision++;
  plant=GardenPlantWindow.Reuse(plant,controller,id,OpenBackpack,OpenGarden);Show(plant);
 }
 /// <summary>
 /// Only a hidden window is placed: left of the owner, 12px gap, centred on the owner's top edge,
 /// clamped 8px inside the working area. For work 0–1920, owner.Left 500, width 400: x = max(8,
 /// min(1512, 88)) = 88. For owner.Left 200, x = 8.
 /// </summary>
 void Show(System.Windows.Forms.Form form){if(!form.Visible){var work=System.Windows.Forms.Screen.FromRectangle(owner.Bounds).WorkingArea;form.Location=new System.Drawing.Point(Math.Max(work.Left+8,Math.Min(work.Right-form.Width-8,owner.Left-form.Width-12)),Math.Max(work.Top+8,Math.Min(work.Bottom-form.Height-8,owner.Top-form.Height/2)));}form.Show();form.Activate();}
 void RefreshViews(){if(wheel!=null && !wheel.IsDisposed && wheel.Visible)wheel.RefreshState();if(gift!=null && !gift.IsDisposed && gift.Visible)gift.RefreshState();if(plant!=null && !plant.IsDisposed && plant.Visible)plant.RefreshState();if(overview!=null && !overview.IsDisposed && overview.Visible)overview.RefreshState();if(backpack!=null && !backpack.IsDisposed && backpack.Visible)backpack.RefreshState();}
 internal async void Tick(){
  try{
   if(disposed || controller==null)return;
   if(ContextKey()!=context){Bind();return;}
   // Open views repaint at most once a second.
   if(watch.Elapsed.TotalSeconds-lastRender<1)return;
   lastRender=watch.Elapsed.TotalSeconds;RefreshViews();
   bool open=(plant!=null && !plant.IsDisposed && plant.Visible)||(overview!=null && overview.Visible)||(backpack!=null && backpack.Visible)||(gift!=null && gift.Visible)||(wheel!=null && !wheel.IsDisposed && wheel.Visible);
   // A server refresh runs at most every 5 seconds, and only while some garden window is visible
   // and the controller is not busy.
   if(watch.Elapsed.TotalSeconds-lastPoll<5 || controller.Busy || !open)return;
   lastPoll=watch.Elapsed.TotalSeconds;await Refresh();
  }catch{}
 }
 /// <summary>
 /// Bumping the revision here drops any plant request still waiting on a refresh.
 /// </summary>
 void ClearWindows(){if(wheel!=null)wheel.Dispose();wheel=null;if(gift!=null)gift.Dispose();gift=null;if(plant!=null)plant.Dispose();plant=null;plantRequestRevision++;if(overview!=null)overview.Dispose();if(backpack!=null)backpack.Dispose();overview=null;backpack=null;}
 /// <summary>
 /// The disposed flag is set first, so async continuations finishing afterwards show no windows and
 /// send no speech.
 /// </summary>
 public void Dispose(){disposed=true;if(clicks!=null)clicks.Dispose();if(ipc!=null)ipc.Dispose();if(shell!=null)shell.Dispose();ClearWindows();}
}}
