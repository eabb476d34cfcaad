/*
 * Drives the battle pets and dispatch windows end to end against the fixture origin, checking
 * behaviour with Check and writing screenshots, layout dumps and timing JSON next to the fixture
 * file. Both runners read the fixture path from BATTLE_TEST_CONNECTION and log in as the first
 * fixture user. Each then installs a Windows Forms synchronization context before creating any
 * window, so async continuations resume on the UI thread. RunCues replays each recorded result to
 * probe cue timing, combo poses, health continuity, the swapped perspective and paint cost.
 * RunDispatch walks the claim, formation and submit flows and checks that polling keeps the same
 * control handles. Each returns a PASS summary once all its checks have run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Timer=System.Windows.Forms.Timer;

namespace PowerDesktop {
 internal static partial class BattlePetsTests {
  /// <summary>
  /// Output lands in a native-cues folder beside the fixture, and cue-cases.json and catalog.json
  /// must already sit in the fixture's folder. paints gathers every OnPaint timing across all
  /// results. maxImages keeps the largest icon footprint in bytes seen in any one result.
  /// </summary>
  internal static string RunCues() {
   string connection=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
   string output=Path.GetDirectoryName(connection);
   string cueOutput=Path.Combine(output,"native-cues"); Directory.CreateDirectory(cueOutput);
   Fixture fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(connection));
   List<BattleResult> results=MessengerStore.Json().Deserialize<List<BattleResult>>(File.ReadAllText(Path.Combine(output,"cue-cases.json")));
   BattleCatalog catalog=MessengerStore.Json().Deserialize<BattleCatalog>(File.ReadAllText(Path.Combine(output,"catalog.json")));
   List<double> paints=new List<double>(); long maxImages=0;
   // A GUID-named profile folder keeps each run's session storage apart from earlier runs.
   string dir=Path.Combine(cueOutput,"profile-"+Guid.NewGuid().ToString("N"));
   using(MessengerSession session=new MessengerSession(dir,()=>new Transport(fixture.origin))){
    Await(session.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
    // Installed after login and before the window exists, so continuations started from then on
    // resume on the UI thread.
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    using(BattlePetsWindow battle=new BattlePetsWindow(session,true)){
     // steps.txt gets a marker per stage, so a hang can be placed by the last line written; no
     // result is opened until the lobby button shows.
     battle.Show(); File.AppendAllText(Path.Combine(cueOutput,"steps.txt"),"Lobby\n"); Pump(()=>All(battle).Any(b=>b.Text=="匹配对战"));
     for(int c=0;c<results.Count;c++) {
      BattleResult result=results[c];
      // plans runs parallel to result.events, and later code reads plans[i] for event i.
      var plans=BattleComboMotion.Build(result.events,result.pets);
      File.AppendAllText(Path.Combine(cueOutput,"steps.txt"),"Open "+c+"\n");
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      battle.OpenResult(result.id);
      // On timeout a failure screenshot and a dump of every control's type and text are written,
      // then the exception is rethrown unchanged.
      try { Pump(()=>All(battle).OfType<BattlePlayback>().Any(p=>p.ResultId==result.id)); }
      catch { Shot(battle,cueOutput,"failure"); File.WriteAllLines(Path.Combine(cueOutput,"controls.txt"),All(battle).Select(control=>control.GetType().Name+": "+control.Text)); throw; }
      BattlePlayback play=All(battle).OfType<BattlePlayback>().Single();
      // The first non-start event with an impact-phase cue anchors the impact, speed and
      // perspective checks.
      int impactIndex=result.events.FindIndex(e=>e.cues!=null && e.cues.Any(v=>v.phase=="impact") && e.type!="start"); Check(impactIndex>=0,"fixture has cues");
      BattleEvent impact=result.events[impactIndex]; BattleCueTrack track=new BattleCueTrack(impact,result.pets,catalog);
      // The preview time is the 1x cue lead plus the motion's impact time plus 120 ms, so the
      // frame lands just after contact; a lead of 150 and an impact of 300 give 570.
      play.PreviewAt(impactIndex,track.Lead(1)+BattleMotion.Impact(impact,plans[impactIndex])+120);
      Shot(battle,cueOutput,c+"-impact");
      BattleSkillLog log=All(play).OfType<BattleSkillLog>().Single();
      Check(log.RenderedIconCount>0,"log contains rendered skill icons"); Check(log.Text.Contains(impact.cues[0].name),"log names the real skill");
      // Windup and status frames are optional: they are shot only when a cast with before-phase
      // cues, or an event whose state lists a status, exists.
      int cast=result.events.FindIndex(e=>e.type=="cast" && e.cues!=null && e.cues.Any(v=>v.phase=="before"));
      if(cast>=0){
       play.PreviewAt(cast,200);
       Shot(battle,cueOutput,c+"-windup");
      }
      int status=result.events.FindIndex(e=>e.state.Any(v=>v.statuses!=null && v.statuses.Count>0));
      if(status>=0){
       BattleCueTrack statusTrack=new BattleCueTrack(result.events[status],result.pets,catalog);
       play.PreviewAt(status,statusTrack.Lead(1)+BattleMotion.Impact(result.events[status],null)+120);
       Shot(battle,cueOutput,c+"-status");
      }
      AdventureClick(Find(battle,"速度 ×1"));
      play.PreviewAt(impactIndex,track.Lead(2)+BattleMotion.Impact(impact,plans[impactIndex])+120);
      // At speed 2 the lead must be zero and the track's duration must equal the motion's, so cues
      // add no time to combat.
      Check(track.Lead(2)==0 && track.Duration(2,plans[impactIndex])==BattleMotion.Duration(impact,plans[impactIndex]),"cues never delay combat");
      // The expected count is the actor's impact-phase cues, or all the actor's cues when the
      // impact comes before 420 ms.
      Check(track.Visible(BattleMotion.Impact(impact,plans[impactIndex]),2,impact.actor,plans[impactIndex]).Count==impact.cues.Count(v=>v.actor==impact.actor && (v.phase=="impact" || BattleMotion.Impact(impact,plans[impactIndex])<420)),"impact cues show together");
      battle.ClientSize=new Size(580,740); Shot(battle,cueOutput,c+"-compact-2x");
      AdventureClick(Find(battle,"速度 ×2")); battle.ClientSize=new Size(640,820);
      // Takes the highest tier of the first pet's neurotoxin skill, or 0 when it has none, which
      // skips the block. Tier 2 expects a five-stack cap; any other tier expects three.
      int maxTier=result.pets[0].skills.Where(s=>s.id=="neurotoxin").Select(s=>s.tier).DefaultIfEmpty(0).Max();
      if(maxTier>0){
       int cap=maxTier==2?5:3;
       int stack=result.events.FindIndex(delegate(BattleEvent e){return e.state.Any(delegate(BattleFrame v){return v.statuses!=null && v.statuses.Any(s=>s.skill=="neurotoxin" && s.stacks==cap);});});
       Check(stack>=0,"full neurotoxin stack state deserializes");
       play.PreviewAt(stack,BattleMotion.Impact(result.events[stack],plans[stack])+120);
       Shot(battle,cueOutput,c+"-neurotoxin-"+cap+"-layers");
       Check(log.Text.Contains("神经毒素") && log.Text.Contains(cap+" 层"),"neurotoxin log contains real layers");
      }
      // Rebuilds the result as seen by the second account; with actors 0 and 1, the same cue must
      // read 1 minus the original actor there.
      BattleResult opponentView=BattlePerspective.ForOwner(result,result.accounts[1].id);
      Check(opponentView.events[impactIndex].cues[0].actor==1-impact.cues[0].actor,"cue belongs to correct side in opponent view");
      // comboEvent is the first continuation strike. contact walks back over bridge plans to the
      // strike that made contact: continuation at 4, bridge at 3 and a plain plan at 2 give
      // contact 2.
      int comboEvent=plans.FindIndex(plan=>plan!=null && plan.Continuation);
      if(comboEvent>=0) {
       int contact=comboEvent-1; while(plans[contact].Bridge)contact-=1;
       int actor=result.events[comboEvent].actor;
       foreach(int combatWidth in new[]{480,720}) {
        // Poses are checked at two combat widths because X scales with width; pose(i,t)
        // interpolates between the states before and after event i.
        Func<int,double,BattlePose> pose=(idx,t)=>BattleMotion.Pose(result.events[idx],actor,t,result.events[idx-1].state,result.events[idx].state,combatWidth,plans[idx]);
        // 790 ms into the contact event is the held contact position. The next strike must start
        // at that X in the attack action, and every reaction between them must keep it.
        double held=pose(contact,790).X;
        Check(Math.Abs(held-pose(comboEvent,0).X)<.001,"combo never returns between hits");
        Check(pose(comboEvent,0).Action=="attack","second strike begins immediately");
        for(int reaction=contact+1;reaction<comboEvent;reaction++) Check(Math.Abs(pose(reaction,0).X-held)<.001,"reactions preserve contact");
        // 959 ms after the final strike the actor is home, at 32% of width for side 0 or 68% for
        // side 1; at width 480 that is 153.6 or 326.4.
        Check(Math.Abs(pose(comboEvent,959).X-combatWidth*(actor==0?.32:.68))<.001,"returns after final strike");
       }
       // Health at the end of each plan must equal health at time 0 of the next, for both sides,
       // paused or not.
       for(int contactIndex=contact;contactIndex<comboEvent;contactIndex++) for(int side=0;side<2;side++) foreach(bool paused in new[]{false,true})
        Check(Math.Abs(BattleComboMotion.HealthAt(result.events,plans,contactIndex,plans[contactIndex].Duration,side,paused)-BattleComboMotion.HealthAt(result.events,plans,contactIndex+1,0,side,paused))<.001,"HP remains continuous at combo boundaries");
       // The same three frames are shot in each pass, and a speed button is clicked after each
       // pass, so the two passes shoot at different speeds.
       foreach(int animatedSpeed in new[]{1,2}) {
        play.PreviewAt(contact,790); Shot(battle,cueOutput,c+"-combo-contact-"+animatedSpeed);
        play.PreviewAt(comboEvent,0); Shot(battle,cueOutput,c+"-combo-second-"+animatedSpeed);
        play.PreviewAt(comboEvent,plans[comboEvent].Impact+80); Shot(battle,cueOutput,c+"-combo-impact-"+animatedSpeed);
        if(animatedSpeed==1)AdventureClick(Find(battle,"速度 ×1")); else AdventureClick(Find(battle,"速度 ×2"));
       }
      }
      using(BattleArtBundle art=BattleArtBundle.Load(result)) {
       // Icons must be at most 64 px on each side. Their footprint counts 4 bytes a pixel, so
       // twenty 64×64 icons make 327,680 bytes.
       Check(art.Icons.Values.All(i=>i.Width<=64 && i.Height<=64),"combat icons are bounded display images");
       maxImages=Math.Max(maxImages,art.Icons.Values.Sum(i=>(long)i.Width*i.Height*4));
      }
      using(Bitmap bitmap=new Bitmap(play.Width,play.Height)) using(Graphics graphics=Graphics.FromImage(bitmap)){
       // OnPaint is protected, so it is invoked through reflection into an offscreen bitmap sized
       // to the playback control, timing drawing alone.
       MethodInfo paint=typeof(BattlePlayback).GetMethod("OnPaint",BindingFlags.Instance|BindingFlags.NonPublic);
       for(int i=0;i<result.events.Count;i++) {
        play.PreviewAt(i,BattleMotion.Impact(result.events[i],plans[i])+120);
        // Each event is painted three times after seeking just past its impact, and all three
        // timings are kept as samples.
        for(int warm=0;warm<3;warm++){Stopwatch watch=Stopwatch.StartNew(); paint.Invoke(play,new object[]{new PaintEventArgs(graphics,play.ClientRectangle)}); watch.Stop(); paints.Add(watch.Elapsed.TotalMilliseconds);}
       }
      }
      // Goes back to the battle list so the next result opens from the same state.
      AdventureClick(Find(battle,"返回对战"));
     }
     battle.Close();
    }
   }
   // p95 is read from the sorted samples at floor(count × 0.95); with 40 samples that is index 38,
   // the second largest.
   paints.Sort(); double p95=paints[(int)(paints.Count*.95)];
   File.WriteAllText(Path.Combine(cueOutput,"performance.json"),MessengerStore.Json().Serialize(new{p95,max=paints.Max(),samples=paints.Count,images=maxImages}));
   Check(p95<33,"skill-heavy paint stays within 33ms");
   return "PASS: native simultaneous compact cues, no cue delays, continuous combo contact and HP, log/status icons, 1x/2x and reversed perspective; paint p95 "+p95.ToString("F1")+" ms";
  }
  /// <summary>
  /// Writes into native-dispatch beside the fixture and reuses a fixed profile folder there.
  /// </summary>
  internal static string RunDispatch() {
   string connection=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
   Fixture fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(connection));
   string output=Path.Combine(Path.GetDirectoryName(connection),"native-dispatch");
   Directory.CreateDirectory(output);
   using(MessengerSession session=new MessengerSession(Path.Combine(output,"profile"),()=>new Transport(fixture.origin))) {
    Await(session.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    // Entering from the battle house is part of the contract.
    using(BattlePetsWindow house=new BattlePetsWindow(session,false)){ house.Show(); Pump(()=>All(house).Any(c=>c.Text=="我的宠物蛋")); Check(All(house).OfType<Button>().Any(b=>b.Text=="派遣"),"house entry"); house.Close(); }
    using(BattleDispatchWindow window=new BattleDispatchWindow(session)) {
     // firstLoad runs from Show until the claim button is visible.
     Stopwatch watch=Stopwatch.StartNew(); window.Show();
     Pump(()=>All(window).OfType<Button>().Any(b=>b.Text=="领取奖励" && b.Visible)); long firstLoad=watch.ElapsedMilliseconds;
     Shot(window,output,"01-main");
     // The 70 ms timer is started before the claim click and polls open forms for the reward
     // title. When it finds the form it stops, takes a screenshot, sets collected and presses the
     // accept button, and Pump waits on that flag.
     bool collected=false; EventHandler lossless=null; using(Timer waitReward=new Timer(){Interval=70}){waitReward.Tick+=lossless=(o,e)=>{Form f=Application.OpenForms.Cast<Form>().FirstOrDefault(x=>x.Text=="恭喜获得");if(f==null)return;waitReward.Stop();Shot(f,output,"02-rewards");collected=true;AdventureClick(Find(f,"收下奖励"));};waitReward.Start();AdventureClick(Find(window,"领取奖励"));Pump(()=>collected);}
     Pump(()=>All(window).OfType<Button>().Any(b=>b.Text=="派遣" && b.Enabled));
     // Snapshots every visible control and its handle, then idles 4.3 s, the figure later written
     // as refreshSeconds. Each control must come through undisposed with the same handle, so
     // refreshes update controls in place.
     Control[] retained=All(window).Where(c=>c.Visible).ToArray(); IntPtr[] handles=retained.Select(c=>c.Handle).ToArray();
     Stopwatch wait=Stopwatch.StartNew(); Pump(()=>wait.ElapsedMilliseconds>4300);
     Check(retained.Select((c,i)=>!c.IsDisposed && c.Handle==handles[i]).All(v=>v),"polls retain controls");
     bool prepared=false,submitted=false;
     // The formation form is found by Name, and the prepared flag makes the body run once even
     // though the timer keeps ticking.
     using(Timer timer=new Timer(){Interval=100}){timer.Tick+=(o,e)=>{ if(prepared)return;Form selector=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="dispatchFormation");if(selector==null)return;prepared=true;
      // Four free tiles are clicked against a three-slot limit, so the fourth click must be
      // refused and exactly three slots fill.
      Check(!Find(selector,"开始派遣").Enabled,"empty team blocked"); DispatchPetTile[] tiles=All(selector).OfType<DispatchPetTile>().Where(t=>!t.Slot && t.Enabled).Take(4).ToArray();
      foreach(DispatchPetTile tile in tiles)AdventureClick(tile); Check(All(selector).OfType<DispatchPetTile>().Count(t=>t.Slot)==3,"max three selected");
      Shot(selector,output,"03-formation");
      File.WriteAllLines(Path.Combine(output,"layout.txt"),All(selector).OfType<BattleFlow>().Select(f=>"Flow "+f.Bounds+" client "+f.ClientSize+" display "+f.DisplayRectangle+" horizontal "+f.HorizontalScroll.Visible+" children "+String.Join(";",f.Controls.Cast<Control>().Select(c=>c.GetType().Name+" "+c.Bounds+" margin "+c.Margin))));
      Check(All(selector).OfType<BattleFlow>().All(f=>!f.HorizontalScroll.Visible),"formation no horizontal scroll");
      DispatchPetTile[] slotted=All(selector).OfType<DispatchPetTile>().ToArray(); IntPtr[] images=slotted.Select(c=>c.Handle).ToArray();
      Stopwatch pause=Stopwatch.StartNew(); Pump(()=>pause.ElapsedMilliseconds>2300);
      Check(slotted.Select((c,i)=>!c.IsDisposed && c.Handle==images[i]).All(v=>v),"formation image controls retained");
      while(All(selector).OfType<DispatchPetTile>().Any(t=>t.Slot))AdventureClick(All(selector).OfType<DispatchPetTile>().First(t=>t.Slot));
      Check(!Find(selector,"开始派遣").Enabled,"remove all blocked"); AdventureClick(tiles[0]); Check(Find(selector,"开始派遣").Enabled,"can re-add after removing all"); Shot(selector,output,"04-one-pet");
      // Pressing start is the last step in the tick. After the timer is disposed, the window must
      // show two progress entries.
      submitted=true; AdventureClick(Find(selector,"开始派遣"));};timer.Start();AdventureClick(Find(window,"派遣"));} Check(submitted,"submitted through UI"); Pump(()=>All(window).Count(c=>c is DispatchProgress)==2);
     // Reads state straight from the session to confirm the server holds two jobs, not just the
     // UI.
     var state=session.Current.BattlePets<BattleState>("",null); Await(state); Check(state.Result.dispatch.jobs.Count==2,"server stored second team");
     // An image handle taken before completion must be the same once the claim button reappears.
     DispatchImage image=All(window).OfType<DispatchImage>().First(); IntPtr art=image.Handle; Pump(()=>All(window).OfType<Button>().Any(b=>b.Text=="领取奖励" && b.Visible));
     // The second claim repeats the first flow without a screenshot.
     Check(!image.IsDisposed && image.Handle==art,"completion retains image controls"); bool second=false; EventHandler secondLossless=null;using(Timer waitSecond=new Timer(){Interval=70}){waitSecond.Tick+=secondLossless=(o,e)=>{Form f=Application.OpenForms.Cast<Form>().FirstOrDefault(x=>x.Text=="恭喜获得");if(f==null)return;waitSecond.Stop();second=true;AdventureClick(Find(f,"收下奖励"));};waitSecond.Start();AdventureClick(Find(window,"领取奖励"));Pump(()=>second);}
     AdventureClick(Find(window,"派遣队伍")); Shot(window,output,"05-teams");
     // At the compact 620×740 size, the single flow panel must not show a horizontal scroll bar.
     window.ClientSize=new Size(620,740); Shot(window,output,"06-compact"); Check(!All(window).OfType<BattleFlow>().Single().HorizontalScroll.Visible,"compact no horizontal overflow");
     File.WriteAllText(Path.Combine(output,"performance.json"),"{\"passed\":true,\"firstLoadMs\":"+firstLoad+",\"retainedControls\":"+retained.Length+",\"refreshSeconds\":4.3}");
     window.Close();}}
   return "PASS: dispatch entry, claim, reward modal, 1–3 pet selection, remove/re-add, start persisted, team cap, records, compact layout, stable polling handles";
  }
 }
}
