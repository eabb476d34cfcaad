/*
 * Checks feeding at three levels. PetBrain must play a fixed-length eat in place, paused or not,
 * and an eat requested while held must wait until the fall and landing end. GardenController feeds
 * through a fake authority whose TaskCompletionSource lets the test decide when and how the server
 * replies. Finally, the shipped sprite assets must supply the eat frames. Check throws with an
 * "EATING:" prefix, and the temporary garden folder is removed in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace PowerDesktop {
 internal static class EatingTests {
  static void Check(bool valid,string message) { if(!valid) throw new Exception("EATING: "+message); }
  internal static string Run() {
   // Paused wander and an in-progress drag both execute a later finite
   // eat atomically; releasing while held queues it across the fall.
   foreach(bool paused in new[]{false,true}) {
    var pet=new PetBrain(17);pet.Paused=paused;pet.Trigger("eat");
    double x=pet.X,y=pet.Y;
    // 31 ticks of 0.1 s must all stay in eat with X and Y unchanged; the 32nd must return to idle.
    for(int i=0;i<31;i++){pet.Update(.1,System.Drawing.Point.Empty);
     Check(pet.State=="eat" && pet.X==x && pet.Y==y,"stationary until last frame");}
    pet.Update(.1,System.Drawing.Point.Empty);
    Check(pet.State=="idle" && pet.Paused==paused,"finite eating preserves pause");
    // Setting Y 30 px below the top makes the release a fall.
    pet.BeginDrag();pet.StartDragAnimation();pet.Y=pet.Bounds.Top+30;
    pet.Trigger("eat");pet.Update(.1,System.Drawing.Point.Empty);
    Check(pet.IsDragging && pet.State!="eat","no eat while held");
    pet.EndDrag();
    // Up to 100 ticks, ten seconds, for the queued eat to begin.
    for(int i=0;i<100 && pet.State!="eat";i++) pet.Update(.1,System.Drawing.Point.Empty);
    Check(pet.State=="eat" && !pet.IsFalling,"queued feed waits for drop and landing");
   }
   string folder=Path.Combine(Path.GetTempPath(),"power-eating-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(folder);
   try {
    // Mint is never optimistic: failure cannot play a second bite,
    // while one success plus a later response reports exactly once.
    var authority=new FeedAuthority();
    var model=new GardenModel(Path.Combine(folder,"state"),folder,authority);
    var garden=new GardenController(model,new GardenFiles(folder,folder,null,"--plant"));
    var probe=new SpeechProbe();
    garden.Speech+=new Action<string,string>(probe.Record);
    garden.RefreshAsync().GetAwaiter().GetResult();
    // Not awaited yet: the reply is still pending, so no speech may be recorded and Busy must be
    // true.
    var feed=garden.FeedAsync(Guid.NewGuid().ToString("N"));
    Check(probe.events==0 && garden.Busy,"wait for server confirmation");
    authority.State.Wallet=230;++authority.State.Revision;
    // Completing the pending task models the server's confirmation with wallet 230, and the model
    // must adopt that value.
    authority.Pending.SetResult(new GardenReply{State=authority.State,
     Message="啊呜！薄荷好吃，给你 +30 金币！"});
    feed.GetAwaiter().GetResult();
    Check(probe.events==1 && probe.mood=="eat" && probe.text.Contains("薄荷") &&
     model.State.Wallet==230,"authoritative success plays once");
    var refused=garden.FeedAsync(Guid.NewGuid().ToString("N"));
    authority.Pending.SetException(new InvalidOperationException("fixture offline"));
    // Only InvalidOperationException is caught, so a normal return throws the plain Exception,
    // which escapes and fails the run.
    try{refused.GetAwaiter().GetResult();throw new Exception("Expected refused feed");}
    catch(InvalidOperationException){}
    // Two feed requests in total means the failure was not retried.
    Check(probe.events==1 && authority.FeedRequests==2 && !garden.Busy,
     "failed feed never animates or retries a second consumption");
   } finally { Directory.Delete(folder,true);}
   using(var sprites=new Sprites(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets"))) {
    Check(sprites.Items["eat"].Frames.Length==8,"eight authored eating poses");
    // Frame at time 2.4 with the eat key must report a raw name starting "eat:" and a 192 by 208
    // image; the clone is disposed by using.
    string raw;using(var frame=(Bitmap)sprites.Frame("eat",2.4,0,1,out raw).Clone())
     Check(raw.StartsWith("eat:") && frame.Width==192 && frame.Height==208,
      "real renderer selects eating artwork");
   }
   return "PASS: eating artwork and finite motion, paused/dragged feeding, "+
    "authoritative confirmation, failed feed suppression and no duplicate request.";
  }
  sealed class FeedAuthority:IGardenAuthority {
   internal readonly GardenState State=new CatalogUiAuthority().State;
   internal TaskCompletionSource<GardenReply> Pending;internal int FeedRequests;
   public string AccountId{get{return State.AccountId;}}
   public Task<GardenReply> Send(string path,object body) {
    // Empty paths get an immediate reply. Any other path must end in /feed, and each such request
    // replaces Pending, so the test always resolves the latest one.
    if(string.IsNullOrEmpty(path)) return Task.FromResult(new GardenReply{State=State});
    Check(path.EndsWith("/feed",StringComparison.Ordinal),"only one feed request");
    ++FeedRequests;Pending=new TaskCompletionSource<GardenReply>();
    return Pending.Task;
   }
  }
  /// <summary>
  /// Record takes the text, then the mood, and keeps only the count and the last values.
  /// </summary>
  sealed class SpeechProbe { public int events;public string mood,text;
   public void Record(string t,string m){++events;text=t;mood=m;} }
 }
}
