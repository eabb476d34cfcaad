/*
 * Runs a MailReader window through battle-invitation scenarios against a fake HTTP handler and
 * returns a JSON summary of each run. Each scenario seeds a fresh MessengerStore with 75 chat
 * messages and one pending invite, then shows the reader and clicks its visible accept button. A
 * 15 ms timer answers the formation confirmation dialog and dismisses the error dialog. After each
 * run, checks cover scroll position, the draft text, the request count and the page buttons. With
 * CHAT_BATTLE_REPRO set to 1, only duel-error runs and the checks are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop {
 internal static class ChatBattleInviteTests {
  /// <summary>
  /// The preparation and respond endpoints each wait 60 ms. Respond counts the call and returns 409
  /// with the Error code, or a battle whose outcome holds "fixture-battle" when Error is null.
  /// Receipts and event-cursor get an empty object, and any other path throws.
  /// </summary>
  sealed class Transport : HttpMessageHandler {
   internal int Responds; internal string Decision;
   internal Dictionary<string,object> LastBody;
   /// <summary>
   /// Run clears this for the success scenarios, so the respond call succeeds there.
   /// </summary>
   internal string Error="adventure_active";
   internal readonly BattlePet Pet=new BattlePet{
    id=Guid.NewGuid().ToString(),species="lili",name="栗栗",level=5,origin="baby"};
   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){
    var path=request.RequestUri.AbsolutePath; object data=new Dictionary<string,object>();
    HttpStatusCode status=HttpStatusCode.OK;
    if(path=="/v1/battle-pets/preparation"){ await Task.Delay(60,token);
     data=new BattlePreparation{selectedPet=Pet,pets=new List<BattlePet>{Pet},kofLineup=new List<string>{Pet.id}};}
    else if(path=="/v1/battle-pets/respond"){ LastBody=MessengerStore.Json().Deserialize<Dictionary<string,object>>(
      await request.Content.ReadAsStringAsync()); Decision=Convert.ToString(LastBody["decision"]);
     // Responds counts every respond call, including rejected ones, so the later check can require
     // exactly one request.
     Responds++; await Task.Delay(60,token);
     if(Error!=null){status=HttpStatusCode.Conflict;data=new Dictionary<string,object>{{"code",Error}};}
     else data=new BattleState{outcome=new Dictionary<string,object>{{"battleId","fixture-battle"}}};}
    else if(!path.EndsWith("/receipts") && !path.EndsWith("/event-cursor"))
     throw new Exception("Unexpected offline request "+path);
    return new HttpResponseMessage(status){Content=new StringContent(MessengerStore.Json().Serialize(data))};
   }
  }
  static void Check(bool value,string label) { if(!value) throw new Exception("Chat invitation: "+label); }
  /// <summary>
  /// Reads a private instance field by name; a misspelled name makes GetField return null, and the
  /// GetValue call then throws.
  /// </summary>
  static T Field<T>(object o,string n) {
   return (T)o.GetType().GetField(n,System.Reflection.BindingFlags.Instance
    |System.Reflection.BindingFlags.NonPublic).GetValue(o);
  }
  /// <summary>
  /// Walks depth-first, yielding each control before its descendants, so dialogs can be searched by
  /// button text.
  /// </summary>
  static IEnumerable<Control> All(Control c) {
   yield return c; foreach(Control child in c.Controls) foreach(Control d in All(child)) yield return d;
  }
  internal static string Run() {
   bool repro=Environment.GetEnvironmentVariable("CHAT_BATTLE_REPRO")=="1";
   var rows=new List<object>();
   string[] cases=repro?new[]{"duel-error"}:new[]{"duel-error","duel-success","kof-error","kof-success","cancel"};
   // Repro defaults to the original failing rejection. The normal fixture
   // verifies the complete rejected duel/KOF and successful duel/KOF paths.
   foreach(string scenario in cases){
    // The random name carries the prefix that the finally block requires before deleting the
    // directory.
    string dir=Path.Combine(Path.GetTempPath(),"PowerChat-invite-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    try{
     var store=new MessengerStore(dir);
     store.SaveAuth(new MailAuth{accountId="me",deviceId="fixture",server="https://fixture.invalid",token="fixture"});
     string inviteId=Guid.NewGuid().ToString();
     store.Change(s=>{
      s.accountId="me"; s.displayName="测试我方"; s.bootstrapped=true; s.activeConversation="thread";
      s.friends.Add(new MailFriend{conversationId="thread",account=new MailAccount{id="peer",displayName="测试好友"}});
      s.conversations.Add(new MailConversation{id="thread",peerAccountId="peer"});
      for(int j=1;j<=75;j++)
       s.messages.Add(new MailMessage{id="m"+j,conversationId="thread",seq=j.ToString(),
        senderAccountId="peer",text="聊天记录 "+j,createdAt="2026-11-05T00:00:00Z"});
      s.messages.Add(new MailMessage{id="invitation",conversationId="thread",seq="76",
       senderAccountId="peer",text="邀请你切磋",createdAt="2026-11-05T00:00:00Z",
       battleInvite=new MailBattleInvite{id=inviteId,sender="peer",recipient="me",
        mode=scenario.StartsWith("kof")?"kof":"duel",status="pending",
        expires=DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds()}});
     });
     using(var transport=new Transport())
     using(var client=new MessengerClient(dir,transport)) using(var reader=new MailReader(client)) {
      transport.Error = scenario.EndsWith("success") ? null : "adventure_active";
      // The synchronization context lets awaited continuations return to the UI thread that
      // DoEvents pumps.
      reader.Show(); SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); Application.DoEvents();
      var history=Field<Panel>(reader,"history");
      var input=Field<TextBox>(reader,"input"); input.Text="保留草稿";
      // Single throws unless exactly one visible accept button exists, which guards against
      // duplicated invite rows.
      var accept=All(reader).OfType<Button>().Single(b=>b.Text=="同意" && b.Visible);
      history.AutoScrollPosition=new Point(0,history.DisplayRectangle.Height);
      accept.Focus(); Application.DoEvents();
      // AutoScrollPosition.Y is zero or negative, so negating it gives the offset; Y = -1200 gives
      // 1200.
      int focusedAt=-history.AutoScrollPosition.Y; int minimum=focusedAt;
      bool confirmed=false,reported=false;
      Exception error=null;
      string opened=null;
      reader.BattleViewRequested += id=>opened=id;
      if(!repro){
       // Resets the private drawn field before RefreshMail; the check then needs accept to keep
       // focus and the offset to drift by at most 2 px.
       typeof(MailReader).GetField("drawn",System.Reflection.BindingFlags.Instance
        |System.Reflection.BindingFlags.NonPublic).SetValue(reader,"");
       reader.RefreshMail(); Application.DoEvents();
       Check(accept.Focused && Math.Abs((-history.AutoScrollPosition.Y)-focusedAt)<=2,
        "focused invitation survives refresh without jumping");
      }
      // While the accept click is awaiting, this timer tracks the smallest offset seen and drives
      // the dialogs.
      using(var timer=new System.Windows.Forms.Timer{Interval=15}) {
      timer.Tick+=delegate {
       minimum=Math.Min(minimum,-history.AutoScrollPosition.Y);
       try {
        var confirm=Application.OpenForms.Cast<Form>().FirstOrDefault(
         f=>!object.ReferenceEquals(f,reader)&&f.Text.Contains("确认我方"));
        // The confirmed flag makes sure the dialog is answered only once, even if it is still open
        // on a later tick.
        if(confirm!=null && !confirmed) { confirmed=true;
         if(scenario=="cancel") { All(confirm).OfType<Button>().First(b=>b.Text=="取消").PerformClick();
           return; }
         All(confirm).OfType<Button>().First(
          b=>b.Text=="确认出战" || b.Text=="确认出场顺序").PerformClick();
        }
        // The error dialog is found by its Name; its screenshot is written to Program.Root and
        // replaced on each rejected run.
        var fail=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="battleInviteError");
        if(fail!=null) { reported=true;
         Check(All(fail).Any(c=>c.Text.Contains("请先结束当前探险")),"complete failure reason visible");
         using(var image=new Bitmap(fail.Width,fail.Height)) {
          fail.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));
          image.Save(Path.Combine(Program.Root,"invite-error.png"));
         }
         All(fail).OfType<Button>().Single(b=>b.Text=="知道了").PerformClick();
        }
       } catch(Exception e) {
        error=e;
        // Closes every other form so no modal dialog blocks the loop below, which rethrows the
        // stored error.
        foreach(Form f in Application.OpenForms.Cast<Form>().Where(f=>!object.ReferenceEquals(f,reader)).ToArray()) f.Close();
       }
      };
      timer.Start();
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      accept.PerformClick();
      // The loop waits at most 5 seconds for accept to be enabled again and for an outcome: a
      // battle opened, an error reported, a cancel confirmed, or, in repro mode, any respond call.
      DateTime end=DateTime.UtcNow;
      while((DateTime.UtcNow-end).TotalSeconds<5){ Application.DoEvents(); Thread.Sleep(5);
       if(error!=null)throw error;
       if(accept.Enabled && (opened!=null || reported || (scenario=="cancel" && confirmed) || (repro && transport.Responds>0))) break;
      }
      timer.Stop(); Application.DoEvents();
      }
      // minimum was the upper bound on reading position; lower means scrolled toward older
      // messages.
      int deepest=minimum;
      rows.Add(new{scenario,focusedAt,deepest,afterAttempt=-history.AutoScrollPosition.Y,confirmed,reported,responds=transport.Responds,opened});
      if(!repro) {
       Check(confirmed,"formation confirmation shown");
       // Cancelling the confirmation must send no respond request.
       Check(transport.Responds==(scenario=="cancel"?0:1),"exactly one request after confirmation");
       // With focusedAt = 1500, every offset seen during the attempt must stay at or above 1498,
       // and the final offset must be within 2 of 1500.
       Check(deepest>=focusedAt-2 && Math.Abs((-history.AutoScrollPosition.Y)-focusedAt)<=2,
        "chat stays at current reading position");
       // Success must open fixture-battle; cancel must neither report nor open; rejection must
       // report without opening.
       Check(scenario.EndsWith("success")?opened=="fixture-battle":scenario=="cancel"?!reported&&opened==null:reported&&opened==null,"success opens battle; rejection is visible");
       Check(input.Text=="保留草稿"&&accept.Enabled,"draft and retry retained");
      }
      if(!repro) { Field<Button>(reader,"older").PerformClick(); Application.DoEvents();
       // Older moves to the top, and latest must land more than 1000 px down given the 76 seeded
       // messages.
       Check(history.AutoScrollPosition.Y==0,"explicit older-page navigation remains available");
       Field<Button>(reader,"latest").PerformClick(); Application.DoEvents();
       Check(-history.AutoScrollPosition.Y>1000,"explicit latest-page navigation remains available");}
      reader.Close();
     }
    } finally { if(Path.GetFullPath(dir).StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)
     && Path.GetFileName(dir).StartsWith("PowerChat-invite-"))Directory.Delete(dir,true); }
   }
   // Each row is an anonymous object, so the JSON carries its property names as keys.
   return MessengerStore.Json().Serialize(rows);
  }
 }
}
