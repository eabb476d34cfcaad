using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PowerDesktop {
/// <summary>
/// The one place windows act on the garden. In local mode (tests only) each action changes the
/// model at once, so its task is already complete when it returns. In remote mode each action is a
/// server command sent through the model; Busy holds from before the first await until the reply
/// or error, and the desktop shortcuts are reconciled after every confirmed reply.
/// </summary>
internal sealed class GardenController {
 int busy;
 internal GardenModel Model{get;private set;} internal GardenFiles Files{get;private set;} internal DesktopShell Shell{get;set;}
 /// <summary>
 /// Raised after every change of state, Busy included, so views can show "正在连接…".
 /// </summary>
 internal event Action Changed;
 internal event Action<string,string> Speech;
 // A count, not a flag, so an overlapping call cannot clear Busy while another is still in flight.
 internal bool Busy{get{return busy>0;}}
 internal bool CanAct{get{return Model.Ready&&!Busy;}}
 internal GardenController(GardenModel model,GardenFiles files){Model=model;Files=files;}
 void Raise(){var changed=Changed;if(changed!=null)changed();}
 static string Request(){return Guid.NewGuid().ToString("N");}
 /// <summary>
 /// Errors are rethrown after Busy clears, so callers see the model's own exception.
 /// </summary>
 internal async Task RefreshAsync(){busy++;Raise();try{await Model.RefreshAsync();Sync();}finally{busy--;Raise();}}
 async Task<GardenReply> Command(string path,object body){busy++;Raise();try{var reply=await Model.CommandAsync(path,body);Sync();return reply;}finally{busy--;Raise();}}
 /// <summary>
 /// A projected item only has its shortcut updated (or removed once harvested); a shortcut the user
 /// deleted or moved is never recreated here. An own planted item not yet projected gets its
 /// shortcut, or adopts the one already there, unless the desktop is hidden.
 /// </summary>
 internal void Sync(){foreach(var item in Model.State.Items.ToList()){if(item.Projected)Files.Sync(item,Model.Stage(item),Shell);else if(item.Owner=="self"&&item.Status=="planted"&&!Model.DesktopHidden)Project(item);}}
 /// <summary>
 /// A foreign file at the shortcut path makes Create throw; that item is skipped and left alone.
 /// </summary>
 void Project(GardenItem item){try{Files.Create(item,Model.Stage(item));Model.AcknowledgeProjection(item.Id);}catch(IOException){}}
 /// <summary>
 /// Hiding removes only shortcuts proven to be ours and changes nothing in State. Showing restores
 /// every planted item's shortcut, including ones the user deleted.
 /// </summary>
 internal void SetDesktopVisible(bool visible){Model.SetDesktopHidden(!visible);foreach(var item in Model.State.Items.ToList()){if(!visible)Files.RemoveDesktopProjection(item);else if(item.Owner=="self"&&item.Status=="planted")Project(item);}Raise();}
 // Local-mode operations, used by the component tests.
 internal GardenItem Plant(string desktop,int seconds){var item=Model.Plant("self",desktop,seconds);if(!Model.DesktopHidden)Project(item);Raise();return Model.Find(item.Id);}
 internal bool Harvest(string id){bool done=Model.Harvest(id);Sync();Raise();return done;}
 internal bool FeedOne(){bool done=Model.Feed(Model.Inventory().First().Id);Raise();return done;}
 /// <summary>
 /// The plot index is sent only when a plot was chosen, and the seed only when one was picked, so
 /// the server falls back to its defaults.
 /// </summary>
 internal async Task<GardenItem> PlantAsync(string desktop,string seedItemId=null,int? plot=null){var body=new Dictionary<string,object>{{"requestId",Request()}};if(seedItemId!=null)body["seedItemId"]=seedItemId;if(plot!=null)body["plotIndex"]=plot.Value;return Model.Find((await Command("/plant",body)).CropId);}
 internal async Task<string> CareAsync(string id,string action){if(!Model.Remote){string text=Model.Care(id,action);Raise();return text;}return (await Command("/crops/"+id+"/care",new{requestId=Request(),action})).Message;}
 internal async Task<string> FertilizeAsync(string id,string itemId){return (await Command("/crops/"+id+"/care",new{requestId=Request(),action="fertilize",itemId})).Message;}
 internal async Task<string> HarvestAsync(string id){if(!Model.Remote)return Harvest(id)?Model.Find(id).History.Last().Text:"植物还没成熟，稍后再来收获。";return (await Command("/crops/"+id+"/harvest",new{requestId=Request()})).Message;}
 /// <summary>
 /// A null id feeds the oldest fruit. Pawa speaks only after the feed is confirmed, once.
 /// </summary>
 internal async Task<string> FeedAsync(string id=null){if(id==null)id=Model.Inventory().First().Id;string message;if(Model.Remote)message=(await Command("/crops/"+id+"/feed",new{requestId=Request()})).Message;else{if(!Model.Feed(id))return "这份收获物已经收获或使用过了。";message=Model.Find(id).History.Last().Text;Raise();}var speech=Speech;if(speech!=null)speech(message,"eat");return message;}
 internal async Task<string> SellAsync(string id,int quantity){return (await Command("/crops/"+id+"/sell",new{requestId=Request(),quantity})).Message;}
 internal async Task<string> BuyItemAsync(string itemId,int quantity){return (await Command("/shop/buy",new{requestId=Request(),itemId,quantity})).Message;}
 /// <summary>
 /// itemId is a seed item id (one seed) or a fruit id (one of that stack).
 /// </summary>
 internal async Task<string> GiftAsync(string itemId,string conversation){return (await Command("/gift",new{requestId=Request(),itemId,conversationId=conversation})).Message;}
 /// <summary>
 /// The cost on screen goes with the spin, so a price that changed meanwhile is refused
 /// (wheel_changed) instead of charged.
 /// </summary>
 internal Task<GardenReply> SpinAsync(){return Command("/wheel/spin",new{requestId=Request(),expectedCost=Model.State.Wheel.NextCost});}
}
}
