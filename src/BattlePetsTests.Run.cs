/*
 * Runs an end-to-end check of the battle pets desktop windows against a fixture server and returns
 * a pass summary. The fixture file named by BATTLE_TEST_CONNECTION supplies the origin, the two
 * usernames, the password and a battle id, and screenshots go to a "windows" folder beside it. The
 * local account first goes through the hatch and care window, then the battle lobby, replay and
 * favorites. A second session for the other user then sends invitations that the local account
 * rejects and accepts in the mail reader. A fresh WindowsFormsSynchronizationContext is installed
 * before each click that starts asynchronous work.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PowerDesktop {
 internal static partial class BattlePetsTests {
  internal static string Run() {
   // An unset or empty variable throws here, before any profile or window is created.
   string fixturePath=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
   if(String.IsNullOrEmpty(fixturePath))throw new Exception("Fixture file required");
   Fixture fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(fixturePath));
   // Everything is written next to the fixture; battle.json is read from that same directory later
   // for the motion check.
   string output=Path.Combine(Path.GetDirectoryName(fixturePath),"windows");
   Directory.CreateDirectory(output);
   // A new GUID-named profile means no state is carried over from earlier runs; the "N" format is
   // 32 hex digits with no dashes.
   string profile=Path.Combine(output,"profile-"+Guid.NewGuid().ToString("N"));
   // The login URL uses the reserved .invalid domain, while the transport factory connects to
   // fixture.origin.
   using(var session=new MessengerSession(profile,()=>new Transport(fixture.origin))){
    // Stays null until the battle window is disposed, then holds session.Current for the
    // invitation phase.
    MessengerClient client=null;
    // usernames[0] is the local account; usernames[1] logs in later as the peer.
    Await(session.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
    Await(session.Current.SyncOnce());
    // The false flag gives the hatch and care view; the true flag on the later windows gives a
    // lobby that must have no 孵化 button.
    var house=new BattlePetsWindow(session,false);
    try{
    house.Show();Pump(()=>All(house).Any(c=>c.Text=="孵出预期"));
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    Shot(house,output,"01-hatch");Steady(house,output,"hatch");
    Check(All(house).Any(c=>c.Text=="孵出预期"),"hatch outlook visible");
    Button care=Find(house,"抚育");
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    care.PerformClick();
    Pump(()=>All(house).Any(c=>c.Text.Contains("抚育成功")));
    Check(All(house).Any(c=>c.Text.Contains("抚育成功")),"cultivation result visible");
    Check(All(house).Any(c=>c.Text.Contains("成长加成 +0.000 → +0.00")),"actual care result visible");
    Shot(house,output,"10-cultivation-feedback");
    // Single() throws unless exactly one FlowLayoutPanel is a direct child of the window.
    var scroll=house.Controls.OfType<FlowLayoutPanel>().Single();
    scroll.ScrollControlIntoView(All(house).First(c=>c.Text=="培养记录").Parent);
    Shot(house,output,"12-cultivation-records");
    // Resetting to the top after the records screenshot keeps later scroll comparisons starting
    // from a known position.
    scroll.AutoScrollPosition=Point.Empty;
    Check(!Application.OpenForms.Cast<Form>().Any(f=>f.Text=="使用孵化道具"),"item panel must start closed");
    bool seen=false;
    // PerformClick below stays in the modal's dialog loop until the dialog closes. This timer
    // ticks inside that loop every 100 ms, closes the form titled 使用孵化道具 and records that it
    // appeared.
    using(var modal=new System.Windows.Forms.Timer{Interval=100}){
     EventHandler tick=delegate{Form p=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Text=="使用孵化道具");
      if(p!=null){seen=true;p.Close();modal.Stop();}};
     modal.Tick+=tick;modal.Start();
     Find(house,"使用道具").PerformClick();
    }
    Check(seen,"item button must open modal");
    Find(house,"宠物").PerformClick();
    Application.DoEvents();
    Check(All(house).Any(c=>c.Text=="已学技能"),"pet skills visible");
    Check(!All(house).Any(c=>c.Text.Contains("无技能书")),"no special book badge");
    Shot(house,output,"03-pet");
    InspectCatalog(house,output);
    Find(house,"属性").PerformClick();Application.DoEvents();
    var pointsInput=All(house).OfType<NumericUpDown>().First();
    // Math.Min keeps the value within Maximum; with a Maximum of 0 the value stays 0.
    pointsInput.Value=Math.Min(1,pointsInput.Maximum);
    var outer=house.Controls.OfType<FlowLayoutPanel>().Single();
    outer.ScrollControlIntoView(pointsInput);pointsInput.Focus();
    // The position and the unsubmitted value are captured before Steady, so the next two checks
    // show that idle polling leaves both untouched.
    var beforeScroll=outer.AutoScrollPosition;decimal chosen=pointsInput.Value;
    Steady(house,output,"pets");
    Check(pointsInput.Value==chosen,"idle polls preserve unsubmitted points");
    Check(outer.AutoScrollPosition==beforeScroll,"idle polls preserve reading position");
    // 580×640 is the smallest size screenshotted; the lobby is shot at the same size.
    house.ClientSize=new Size(580,640);Application.DoEvents();
    Shot(house,output,"04-minimum");
    }finally{house.Dispose();}

    BattlePetsWindow battle=new BattlePetsWindow(session,true);
    try{battle.Show();Pump(()=>All(battle).OfType<BattleFlow>().Any(c=>c.Name=="battleRoster"));
    Check(!All(battle).OfType<Button>().Any(b=>b.Text=="孵化"),"battle must be independent");
    Shot(battle,output,"05-lobby");
    var roster=All(battle).OfType<BattleFlow>().Single(c=>c.Name=="battleRoster");
    // The roster must be one left-to-right row that does not wrap.
    Check(!roster.WrapContents && roster.FlowDirection==FlowDirection.LeftToRight,"horizontal avatar roster");
    BattleButton[] avatars=roster.Controls.OfType<BattleButton>().ToArray();
    // firstId is the avatar selected on load; it is selected again before the result opens.
    string firstId=avatars.First(t=>t.Selected).Name,lastId=avatars.Last().Name;string lastName=avatars.Last().Text;
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    avatars.Last().PerformClick();Pump(()=>All(battle).OfType<BattleButton>().Any(c=>c.Name==lastId && c.Selected));
    Check(All(battle).Any(c=>c.Text.Contains(lastName)),"selected portrait details follow pet");
    Shot(battle,output,"22-selected-formation");
    battle.ClientSize=new Size(580,640);
    Shot(battle,output,"23-minimum-formation");
    // Restores a normal size before the replay so later screenshots are not taken at the minimum
    // layout.
    battle.ClientSize=new Size(640,820);
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    All(battle).OfType<BattleButton>().First(t=>t.Name==firstId).PerformClick();
    Pump(()=>All(battle).OfType<BattleButton>().Any(c=>c.Name==firstId && c.Selected));
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    battle.OpenResult(fixture.battleId);
    Pump(()=>All(battle).OfType<BattlePlayback>().Any());
    // Waits 100 ms and pumps messages once so the playback has run before the screenshot.
    Thread.Sleep(100);Application.DoEvents();
    Shot(battle,output,"06-battle");
    CheckBattleMotion(battle,MessengerStore.Json().Deserialize<BattleResult>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(fixturePath),"battle.json"))),output);
    Find(battle,"跳过动画").PerformClick();Application.DoEvents();
    Shot(battle,output,"07-result");
    Find(battle,"收藏到本地").PerformClick();
    // Favorites are keyed by profile directory and account id; one entry after saving and zero
    // after removal.
    Check(new BattleFavorites(session.Current.ProfileDirectory,session.Current.Snapshot().accountId).List().Count==1,"full replay saved locally");
    Find(battle,"返回对战").PerformClick();
    Find(battle,"本地收藏").PerformClick();
    Shot(battle,output,"18-favorites");
    Find(battle,"播放收藏").PerformClick();
    Check(All(battle).OfType<BattlePlayback>().Any(),"local replay opens");
    Find(battle,"返回对战").PerformClick();
    Find(battle,"取消收藏").PerformClick();
    Check(new BattleFavorites(session.Current.ProfileDirectory,session.Current.Snapshot().accountId).List().Count==0,"favorite removed");
    }finally{battle.Dispose();}
    client=session.Current;
    // First() throws if the second fixture user is not in the local account's friends list.
    MailFriend at=client.Snapshot().friends.First(f=>f.username==fixture.usernames[1]);
    string peerProfile=Path.Combine(output,"peer-"+Guid.NewGuid().ToString("N"));
    using(var peer=new MessengerSession(peerProfile,()=>new Transport(fixture.origin))){
     SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     Await(peer.Login("https://battle-fixture.invalid",fixture.usernames[1],fixture.password,null));
     MessengerClient peerClient=peer.Current;
     BattlePetsWindow opposite=new BattlePetsWindow(peer,true);
     try{
      opposite.Show();opposite.OpenResult(fixture.battleId);
      Pump(()=>All(opposite).OfType<BattlePlayback>().Any());
      Shot(opposite,output,"21-receiver-left-side");
     }finally{opposite.Dispose();}
     // Both accounts post /cancel before any invitation is sent.
     Await(client.BattlePets<BattleState>("/cancel",BattlePetArt.Body()));
     Await(peerClient.BattlePets<BattleState>("/cancel",BattlePetArt.Body()));
     Dictionary<string,object> invite=BattlePetArt.Body();
     invite["conversationId"]=at.conversationId;
     // The peer invites in the shared conversation, and the local client syncs so the invitation
     // reaches the reader.
     Await(peerClient.BattlePets<BattleState>("/invite",invite));
     Await(client.SyncOnce());
     client.SelectChat(at.conversationId);
     MailReader reader=new MailReader(client);
     try{
      reader.Show();reader.RefreshMail();Application.DoEvents();
      Check(All(reader).OfType<Button>().Any(b=>b.Text=="同意" && b.Visible),"recipient gets accept");
      Pump(()=>All(reader).OfType<Button>().Any(b=>b.Text=="拒绝" && b.Visible));
      // The recipient must not see the opponent's formation entry before answering.
      Check(!All(reader).Any(c=>c.Text=="芽团 · Lv.20"),"opponent formation hidden");
      Shot(reader,output,"08-invitation");
      // The message count and the bubble reference are kept, so after rejecting it can be shown
      // that the status changed in place: no new message, same undisposed bubble.
      int messageCount=MessengerStore.Messages(client.Snapshot(),at.conversationId).Count;
      PowerBubble card=All(reader).OfType<PowerBubble>().Last(b=>b.Controls.OfType<Button>().Any(x=>x.Text=="拒绝" && x.Visible));
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      Find(reader,"拒绝").PerformClick();
      Pump(()=>!All(reader).OfType<Button>().Any(b=>b.Text=="拒绝" && b.Visible));
      Await(client.SyncOnce());
      reader.RefreshMail();Application.DoEvents();
      Check(MessengerStore.Messages(client.Snapshot(),at.conversationId).Count==messageCount,"reject updates original card");
      Check(!card.IsDisposed,"status update reuses bubble");
      Check(MessengerStore.Messages(client.Snapshot(),at.conversationId).Last().battleInvite.status=="rejected","server stores rejected state");
      invite=BattlePetArt.Body();
      invite["conversationId"]=at.conversationId;
      Await(peerClient.BattlePets<BattleState>("/invite",invite));
      Await(client.SyncOnce());
      reader.RefreshMail();Application.DoEvents();
      string accepted=null;
      // The reader reports the battle id through this event once the invitation is accepted.
      reader.BattleViewRequested+=id=>accepted=id;
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      // Any modal form other than the reader that opens during the accept click gets DialogResult
      // OK, confirming the prompt; the timer then stops.
      using(var confirmation=new System.Windows.Forms.Timer{Interval=80}){
       EventHandler confirm=delegate{Form p=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f!=reader && f.Modal);
        if(p!=null){p.DialogResult=DialogResult.OK;confirmation.Stop();}};
       confirmation.Tick+=confirm;confirmation.Start();
       All(reader).OfType<Button>().First(b=>b.Text=="同意" && b.Visible).PerformClick();
       Pump(()=>accepted!=null);
      }
      Await(client.SyncOnce());
      reader.RefreshMail();
      Shot(reader,output,"09-invitation-accepted");
      // Each side acknowledges the accepted battle with its own /ack call.
      Dictionary<string,object> ack=BattlePetArt.Body();
      ack["battleId"]=accepted;
      Await(client.BattlePets<BattleState>("/ack",ack));
      ack=BattlePetArt.Body();
      ack["battleId"]=accepted;
      Await(peerClient.BattlePets<BattleState>("/ack",ack));
      // Both sessions are started only here. The repeat invitation must reach the reader within 5
      // seconds with no RefreshMail call before the check.
      session.Start();
      peer.Start();
      Dictionary<string,object> repeat=BattlePetArt.Body();
      repeat["conversationId"]=at.conversationId;
      BattleState again=null;
      // t.Result rethrows if the invite failed; otherwise the returned state carries
      // outcome["inviteId"], which the reader uses as the bubble's Name.
      Await(peerClient.BattlePets<BattleState>("/invite",repeat).ContinueWith(t=>again=t.Result));
      string nextInvite=Convert.ToString(again.outcome["inviteId"]);
      DateTime started=DateTime.UtcNow;
      Pump(()=>All(reader).OfType<PowerBubble>().Any(b=>b.Name==nextInvite));
      Check((DateTime.UtcNow-started).TotalSeconds<5,"repeated invitation arrives without manual refresh");
      reader.RefreshMail();
      Shot(reader,output,"19-repeat-invitation");
     }finally{reader.Dispose();}
    }
    // The hatch reveal check runs only when the fixture sets hatchReveal.
    if(fixture.hatchReveal)CheckHatchReveal(fixture,output);
    return "PASS: native real-server loading, egg inventory default, modal item picker, pet skills, minimum layout, independent lobby, persisted battle animation/results and recipient accept/reject card. Isolated desktop only.";
   }
  }
 }
}
