/*
 * Runs an end-to-end desktop test of the battle pet windows against a local fixture server whose
 * details come from a JSON file named by an environment variable. It logs in through a session
 * whose HTTP traffic passes through Transport, then drives a wild encounter in the adventure
 * window: it views the reward, leaves the choice pending, and rescues the pet. After abandoning
 * that run, it opens the house window to fuse the wild pet and reset the child. Assertions read
 * the window's private state field by reflection. Screenshots and a progress trace go to a folder
 * beside the fixture file. Timers poll Application.OpenForms by form name, so they can drive the
 * dialogs that the following click opens.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Forms;
using SynchronizationContext=System.Threading.SynchronizationContext;

namespace PowerDesktop {
 internal static partial class BattlePetsTests {
  /// <summary>
  /// Filled by name from the fixture JSON; this test reads only origin, password and the first
  /// username.
  /// </summary>
  sealed class Fixture {
   public string origin;public string password;public string battleId;public string[] usernames;
   public bool hatchReveal;public bool defeatScenario;
  }
  internal static string RunWild(){
   // If the variable is unset, file is null and Path.Combine throws before any window opens.
   string file=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
   string output=Path.Combine(Path.GetDirectoryName(file),"native-wild");
   Directory.CreateDirectory(output);
   Fixture fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
   // Appends one line per milestone, so the last line in trace.txt shows how far a stalled run
   // got.
   Action<string> mark=text=>File.AppendAllText(Path.Combine(output,"trace.txt"),text+"\n");
   mark("start");
   // Exceptions on the UI thread are rethrown instead of going to the default error dialog, so a
   // window fault fails the test.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
   var flags=BindingFlags.Instance|BindingFlags.NonPublic;
   // Reflection gives access to the private field; if it is renamed, GetField returns null and the
   // first GetValue throws.
   FieldInfo stateField=typeof(BattlePetsWindow).GetField("state",flags);
   // A new GUID-named profile keeps this session's stored data apart from earlier runs.
   string profile=Path.Combine(output,"profile-"+Guid.NewGuid().ToString("N"));
   using(var session=new MessengerSession(profile,()=>new Transport(fixture.origin)))
   {
    // This host is never contacted, because Transport keeps only the path and query and sends them
    // to the fixture origin.
    Await(session.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    using(var battle=new BattlePetsWindow(session,true))
    {
     AdventureRun run;
     {
     SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     battle.Show();
     // Waits until the window has loaded state and built the adventure entry control, before any
     // private field is read.
     Pump(()=> stateField.GetValue(battle)!=null && All(battle).Any(c=>c.Name=="adventureEntry"));
     Func<BattleState> state=()=>(BattleState)stateField.GetValue(battle);
     typeof(BattlePetsWindow).GetField("adventureAuto",flags).SetValue(battle,false);
     run=state().adventure.run;
     // The fixture must be seeded with an unresolved encounter; otherwise there is no rescue path
     // to test.
     Check(run.wildEncounter.status=="pending","fixture has a real settled encounter");
     AdventureClick(Find(battle,"继续探险"));
     AdventureClick(Find(battle,"继续观看战斗"));
     Pump(()=>All(battle).OfType<BattlePlayback>().Any());
     EventHandler inspect=null;
     // Armed before the skip click. Each tick looks for the reward dialog, checks that it shows
     // the pet preview and exactly two visible wild- buttons, takes a screenshot, then stops the
     // timer and closes the dialog without choosing.
     using(var timer=new Timer{Interval=150})
     {
      EventHandler tick=(_,a)=>{
       Form rewards=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="adventureRewardDialog");
       if(rewards==null) return;
       Check(All(rewards).Any(c=>c.Name=="wildEncounter"),"reward contains wild pet preview");
       Button[] actions=All(rewards).OfType<Button>().Where(x=>x.Name.StartsWith("wild-")).ToArray();
       Check(actions.Length==2 && actions.All(x=>x.Visible),"rescue actions remain visible");
       Shot(rewards,output,"01-reward");
       timer.Stop();rewards.Close();
      };
      inspect=tick;timer.Tick+=inspect;timer.Start();
      AdventureClick(Find(battle,"跳过动画"));
      Pump(()=>state().adventure.run.phase=="wild");
     }
     // Closing the reward dialog must leave the run in the wild phase, not resolve the encounter.
     Check(state().adventure.run.phase=="wild","closing reward preserves pending encounter");
     Shot(battle,output,"02-wild-choice");
     mark("before rescue");
     // The roster size is taken before accepting, so the wait ends when exactly one pet has been
     // added.
     int count=state().pets.Count;
     AdventureClick(All(battle).OfType<Button>().Single(b=>b.Name=="wild-accept"));
     Pump(()=>state().pets.Count==count+1);
     mark("rescued");
     Check(state().pets.Last().origin=="wild" && state().adventure.run.phase=="ready","rescue enters bag and resumes next floor");
     }
     // Runs after the adventure window is disposed, using the run id kept from inside it, so the
     // run is ended on the server.
     var abandon=BattlePetArt.Body();
     abandon["runId"]=run.id;
     Await(session.Current.BattlePets<BattleState>("/adventure-abandon",abandon));
     mark("abandoned");
    }
    using(var house=new BattlePetsWindow(session,false))
    {
     mark("house opening");
     SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     house.Show();
     Pump(()=>stateField.GetValue(house)!=null);
     mark("house loaded");
     AdventureClick(Find(house,"宠物"));
     mark("pets opened");
     Func<BattleState> state=()=>(BattleState)stateField.GetValue(house);
     Check(All(house).OfType<BattleButton>().Any(b=>b.OriginTag=="野生"),"roster has identity tags");
     Shot(house,output,"03-wild-roster");
     // Shared with the tick closure. Step 0 checks the warning and screenshots the first enabled
     // submit; each later tick clicks submit again while it stays enabled. child stays empty until
     // the result dialog gives the new pet id.
     int step=0; string child="";
     EventHandler fuse=null;
     using(var timer=new Timer{Interval=120})
     {
      EventHandler tick=(_,a)=>{
       Form result=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="fusionResultDialog");
       if(result!=null)
       {
        child=Convert.ToString(state().outcome["petId"]);
        Check(state().pets.Single(p=>p.id==child).origin=="wild","mixed fusion result stays wild");
        Shot(result,output,"05-fusion-result");
        timer.Stop();AdventureClick(Find(result,"查看宠物"));return;
       }
       Form dialog=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="fusionDialog");
       if(dialog==null)return;
       Button submit=All(dialog).OfType<Button>().Single(b=>b.Name=="fusionSubmit");
       if(!submit.Enabled)return;
       if(step==0)
       {
        Check(All(dialog).Any(c=>c.Text.Contains("包含野生宠物")),"fusion warning states wild result");
        Shot(dialog,output,"04-fusion-preview");step=1;AdventureClick(submit);
       }
       else AdventureClick(submit);
      };
      fuse=tick;timer.Tick+=fuse;timer.Start();
      AdventureClick(Find(house,"合宠"));
     }
     Check(child!="","fusion result captured");
     // Stock before the reset; for example, with 3 the tick treats 2 as proof that one item was
     // used.
     int stock=state().inventory["skill_reset"];
     step=0;
     EventHandler reset=null;
     // Tick state machine: step 0 selects the skill_reset item (step becomes 1); step 1 waits for
     // the use button to enable, then clicks it (step 2); the confirmation dialog sets step 3 and
     // confirms; step 3 closes the item dialog once stock has dropped by one.
     using(var timer=new Timer{Interval=120})
     {
      EventHandler tick=(_,a)=>{
       Form confirmation=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="petResetDialog");
       if(confirmation!=null)
       {
        Check(All(confirmation).Any(c=>c.Text.Contains("原等级、加点、资质")),"reset explicitly warns about full reroll");
        Shot(confirmation,output,"07-reset-confirmation");step=3;
        AdventureClick(All(confirmation).OfType<Button>().Single(b=>b.Name=="confirmPetReset"));
        return;
       }
       Form item=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="growthItemDialog");
       if(item==null)return;
       Button action=All(item).OfType<Button>().Single(b=>b.Name=="useGrowthItem");
       if(step==0){AdventureClick(All(item).OfType<Button>().Single(b=>b.Name=="item-skill_reset"));step=1;}
       else if(step==1 && action.Enabled){Shot(item,output,"06-reset-preview");step=2;AdventureClick(action);}
       else if(step==3 && state().inventory["skill_reset"]==stock-1)
       {timer.Stop();Shot(item,output,"08-reset-complete");item.Close();}
      };
      reset=tick;timer.Tick+=reset;timer.Start();
      AdventureClick(Find(house,"养成道具"));
     }
     BattlePet baby=state().pets.Single(p=>p.id==child);
     // A reset must change origin from wild to baby and clear level, experience and allocated
     // points.
     Check(baby.origin=="baby" && baby.level==0 && baby.experience==0 && baby.innateAllocated.Values.Sum()==0,"reset fully converts wild child to level-zero baby");
     Shot(house,output,"09-baby");
    }
   }
   return "PASS: real encounter reward, pending choice on close, rescue, identity tags, mixed fusion and complete wash to level-zero baby.";
  }
  static string Describe(Control c){return c.GetType().Name+": "+c.Text;}
  /// <summary>
  /// Events without cues, and start events, count as having no impact cue.
  /// </summary>
  static bool HasImpactCue(BattleEvent e){return e.cues!=null && e.cues.Any(c=>c.phase=="impact") && e.type!="start";}
  static bool IsCastWithBeforeCue(BattleEvent e){return e.type=="cast" && e.cues!=null && e.cues.Any(c=>c.phase=="before");}
  static bool HasStatuses(BattleEvent e){return e.state.Any(v=>v.statuses!=null && v.statuses.Count>0);}
  static bool IsNeurotoxin(BattleSkill s){return s.id=="neurotoxin";}
  static int SkillTier(BattleSkill s){return s.tier;}
  static bool IsContinuation(BattleComboMotion plan){return plan!=null && plan.Continuation;}
  /// <summary>
  /// Forwards each request to the loopback fixture origin. Two test switches can inject faults:
  /// DelayAdventureResult adds 400 ms to adventure-battle calls. LoseWheel lets one wheel request
  /// reach the server, then throws as if the reply were lost, and clears itself so a retry goes
  /// through.
  /// </summary>
  sealed class Transport:HttpMessageHandler {
   readonly string origin;readonly HttpClient http=new HttpClient();
   internal bool LoseWheel;
internal bool DelayAdventureResult;
   /// <summary>
   /// Only a plain-HTTP loopback origin is accepted, so requests cannot go to a remote host.
   /// </summary>
   internal Transport(string origin){if(!origin.StartsWith("http://127.0.0.1:"))throw new Exception("Local fixture required");this.origin=origin;}
   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,System.Threading.CancellationToken token)
   {
    var proxied=new HttpRequestMessage(request.Method,new Uri(origin+request.RequestUri.PathAndQuery));
    foreach(var header in request.Headers)proxied.Headers.TryAddWithoutValidation(header.Key,header.Value);
    // The original content object is reused rather than copied.
    proxied.Content=request.Content;
    if(DelayAdventureResult && request.RequestUri.AbsolutePath.Contains("/adventure-battles/")) await Task.Delay(400,token);
    var response=await http.SendAsync(proxied,token);
    if(LoseWheel && request.RequestUri.AbsolutePath.EndsWith("/battle-pets/wheel"))
    {
     LoseWheel=false;response.Dispose();
     throw new HttpRequestException("Fixture committed reply lost");
    }
    return response;
   }
   protected override void Dispose(bool disposing){if(disposing)http.Dispose();base.Dispose(disposing);}
  }
  /// <summary>
  /// Both sides must be at most 64 pixels: 64×64 passes and 65×10 fails.
  /// </summary>
  static bool FitsIcon(Bitmap i){return i.Width<=64&&!(i.Height>64);}
  /// <summary>
  /// Widening to long before multiplying keeps large bitmaps from overflowing int; at 4 bytes per
  /// pixel, 100×50 gives 20000.
  /// </summary>
  static long PixelBytes(Bitmap i){return (long)i.Width*i.Height*4;}
 }
}
