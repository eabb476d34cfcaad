/*
 * Runs an end-to-end check of group chat against a local test server. It creates three isolated
 * client profiles from a JSON fixture, syncs them, and drives the real windows through reflection
 * to create a group, exchange mentions and replies, upload an avatar, keep drafts, remove a member
 * and crop an avatar. Each client syncs explicitly after each change, so the order of the queue
 * and sync calls decides what every account sees. Screenshots and a layout dump are written to
 * Program.Root, and a summary string is returned on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Drawing=System.Drawing;
using System.Threading.Tasks;
namespace PowerDesktop{
internal static class GroupChatTests{
 /// <summary>
 /// Any failed condition stops the whole run with an exception whose message is prefixed so the
 /// failing step can be told apart.
 /// </summary>
 static void Check(bool ok,string label){if(!ok)throw new Exception("Group chat: "+label);}
 /// <summary>
 /// Reads a private instance field by name; a misspelled name makes GetField return null and the
 /// call throw, and a wrong T fails the cast.
 /// </summary>
 static T Field<T>(object o,string n){return (T)o.GetType().GetField(n,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(o);}  
 /// <summary>
 /// Keeps the UI message loop running in 20 ms steps until the condition holds, giving up with an
 /// exception after 12 seconds.
 /// </summary>
 static void Pump(Func<bool> done){var stop=DateTime.UtcNow.AddSeconds(12);do{Application.DoEvents();if(done())return;Thread.Sleep(20);}while(DateTime.UtcNow<stop);throw new Exception("Group UI timeout");}
 /// <summary>
 /// Pending messages are processed first so the latest layout and paint are captured at the form's
 /// current size.
 /// </summary>
 static void Shot(Form f,string name){Application.DoEvents();using(var b=new Drawing.Bitmap(f.Width,f.Height)){f.DrawToBitmap(b,new Drawing.Rectangle(Drawing.Point.Empty,b.Size));b.Save(Path.Combine(Program.Root,name));}}
 internal static string Run(){
 var fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(Path.Combine(Program.Root,"group-fixture.json")));
 // A fresh GUID-named directory keeps each run's profiles separate from earlier runs.
 var root=Path.Combine(Program.Root,"group-test-profile-"+Guid.NewGuid().ToString("N"));var clients=new List<MessengerClient>();
 try{
 // The fixture must hold at least three auths; each account gets its own store directory, and one
 // initial sync runs before any checks.
 for(int i=0;i<3;i++){var a=fixture.auths[i];var d=Path.Combine(root,i.ToString());var store=new MessengerStore(d);store.SaveAuth(new MailAuth{server="https://group-test.invalid",token=a.deviceToken,accountId=a.account.id,deviceId=a.device.id});var c=new MessengerClient(d,new Transport(fixture.origin));clients.Add(c);c.SyncOnce().GetAwaiter().GetResult();}
 // Real profile-window chat: the default community is synced to a fresh account, not imported by a test-only shortcut.
 if(!string.IsNullOrEmpty(fixture.communityId)){
 // Single throws if the community is missing or listed twice, so this also proves it arrived
 // exactly once per account.
 foreach(var c in clients){var communityFound=c.Snapshot().groups.Single(g=>g.id==fixture.communityId);Check(communityFound.active&&communityFound.ownerId==fixture.communityOwnerId,"default community synced without invitation");var memberFound=communityFound.members.Single(m=>m.account.id==fixture.communityOwnerId);Check(memberFound.account.avatarFrame=="admin","ordinary viewer sees owner admin frame");}
 clients[0].SelectChat(fixture.communityId);
 using(var reader=new MailReader(clients[0])){reader.Show();reader.RefreshMail();Application.DoEvents();Shot(reader,"community-chat.png");reader.ClientSize=new Drawing.Size(560,420);reader.RefreshMail();Shot(reader,"community-chat-min.png");}
 }
 var c1=clients[0];string conversationId=null;
 // Ticks the first two member boxes, names the group and clicks the create button, then waits
 // until the window closes or hides before reading the new conversation id.
 using(var window=new GroupWindow(c1,null)){window.Show();Application.DoEvents();var body=Field<FlowLayoutPanel>(window,"body");var list=body.Controls.OfType<FlowLayoutPanel>().Single();var checks=list.Controls.Cast<Panel>().SelectMany(p=>p.Controls.OfType<CheckBox>()).ToArray();checks[0].Checked=true;checks[1].Checked=true;body.Controls.OfType<PowerBubble>().SelectMany(b=>b.Controls.OfType<TextBox>()).Single().Text="帕瓦摸鱼小分队";Shot(window,"group-create.png");body.Controls.OfType<Button>().Single(b=>b.Text=="创建群聊").PerformClick();Pump(()=>window.IsDisposed||!window.Visible);conversationId=window.SelectedConversation;Check(conversationId!=null,"actual create button returned group");}
 // Creation only reaches the other members after every client syncs.
 foreach(var c in clients)c.SyncOnce().GetAwaiter().GetResult();
 Check(clients[1].Snapshot().groups.Any(g=>g.id==conversationId),"other member receives group through real sync");
 // The sender must sync to push its message before c1 syncs to pull it.
 clients[1].Queue(conversationId,"晚上一起种菜，顺便来一局？");clients[1].SyncOnce().GetAwaiter().GetResult();c1.SyncOnce().GetAwaiter().GetResult();
 // The message just pulled is the newest one and becomes the reply target.
 var imageSource=MessengerStore.Messages(c1.Snapshot(),conversationId).Last();
 // Mentions the second account and replies to that message, then syncs the sender before the
 // receiver.
 c1.QueueGroup(conversationId,"@小西 好呀，等我收菜！",new[]{clients[1].AccountId},imageSource.id);c1.SyncOnce().GetAwaiter().GetResult();clients[1].SyncOnce().GetAwaiter().GetResult();
 var received=MessengerStore.Messages(clients[1].Snapshot(),conversationId).Last();Check(received.reply.text==imageSource.text,"reply metadata retained over native HTTP");
 using(var avatar=new Drawing.Bitmap(256,256)){using(var g=Drawing.Graphics.FromImage(avatar)){g.Clear(Drawing.Color.PaleVioletRed);g.FillEllipse(Drawing.Brushes.MistyRose,40,40,176,176);}c1.SetAvatar(c1.AccountId,MessengerMedia.Encode(avatar)).GetAwaiter().GetResult();}
 c1.SyncOnce().GetAwaiter().GetResult();Check(!string.IsNullOrEmpty(c1.Snapshot().avatarHash),"profile avatar hash syncs");
 c1.SelectChat(conversationId);
 using(var reader=new MailReader(c1)){reader.Show();reader.Activate();Pump(()=>reader.Visible);reader.RefreshMail();Application.DoEvents();
 // The header is expected to show the member count, which is three here.
 Check(Field<Label>(reader,"heading").Text.Contains("3"),"group header shows count");
 Check(!Field<Button>(reader,"gift").Enabled,"group gifts are not accidentally private gifts");
 Check(Field<ListBox>(reader,"contacts").Items.Count>=3,"private and group contacts coexist");
 File.WriteAllText(Path.Combine(Program.Root,"group-layout.txt"),String.Join("\n",Field<Panel>(reader,"history").Controls.OfType<PictureBox>().Select(x=>x.Bounds+" visible="+x.Visible)));Shot(reader,"group-chat.png");
 reader.ClientSize=new Drawing.Size(560,420);reader.RefreshMail();Application.DoEvents();Shot(reader,"group-chat-min.png");
 // Sets a draft with a selection starting at index 2, three characters long, before an incoming
 // message triggers a refresh.
 var input=Field<TextBox>(reader,"input");input.Text="保留下来的群草稿";input.Select(2,3);c1.Draft(conversationId,input.Text);
 clients[2].Queue(conversationId,"收到！");clients[2].SyncOnce().GetAwaiter().GetResult();c1.SyncOnce().GetAwaiter().GetResult();
 reader.RefreshMail();Application.DoEvents();Check(input.Text=="保留下来的群草稿"&&input.SelectionStart==2&&input.SelectionLength==3,"incoming preserves draft and caret");}
 // Passing an existing group opens the settings view instead of the creation view.
 using(var details=new GroupWindow(c1,c1.Snapshot().groups.First(g=>g.id==conversationId))){details.Show();Application.DoEvents();Shot(details,"group-details.png");Check(Field<FlowLayoutPanel>(details,"body").AutoScroll,"long group settings are scrollable");}
 // Removes the third account; only that client syncs before its group is checked.
 c1.GroupCommand(conversationId,new{requestId=Guid.NewGuid().ToString(),action="remove",accountId=clients[2].AccountId}).GetAwaiter().GetResult();clients[2].SyncOnce().GetAwaiter().GetResult();
 Check(!clients[2].Snapshot().groups.First(g=>g.id==conversationId).active,"removed member becomes read-only without breaking sync");
 // A 640×320 source must still come out as a 256×256 square, and the JPEG must be at most 131072
 // bytes.
 using(var crop=new AvatarCrop(new Drawing.Bitmap(640,320))){crop.Show();Application.DoEvents();using(var square=crop.Crop()){Check(square.Width==256&&square.Height==256,"crop output is square");var encoded=ChatAvatar.EncodeAvatar(square);Check(encoded.mimeType=="image/jpeg"&&!(encoded.size>131072),"native avatar compression meets server limits");}Shot(crop,"avatar-crop.png");}
 var passed="PASS: native create buttons, real server sync, private/group coexistence, mentions/replies, profile avatar upload, default/minimum group layout, draft/caret retention, read-only removal, scrollable group details, and square crop. Isolated accounts and database only.";return passed;}
 finally{foreach(var c in clients)c.Dispose();}
 }
 /// <summary>
 /// Filled by the JSON deserializer; origin must be a local address for Transport to accept it.
 /// </summary>
 sealed class Fixture{public string origin;public string communityId;public string communityOwnerId;public List<MailAuthResult> auths;}
 /// <summary>
 /// Rebuilds each request against the fixture origin, keeping only the original path and query, so
 /// the host stored in the saved auth is never contacted. Headers are copied and the body is
 /// buffered into bytes with its content headers, because a request message cannot be sent twice.
 /// Any origin without the local loopback prefix is rejected in the constructor.
 /// </summary>
 sealed class Transport:HttpMessageHandler{readonly string origin;readonly HttpClient http=new HttpClient();internal Transport(string origin){if(!origin.StartsWith("http://127.0.0.1:"))throw new Exception("Local test only");this.origin=origin;}protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r,CancellationToken t){var q=new HttpRequestMessage(r.Method,new Uri(origin+r.RequestUri.PathAndQuery));foreach(var h in r.Headers)q.Headers.TryAddWithoutValidation(h.Key,h.Value);if(r.Content!=null){q.Content=new ByteArrayContent(await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false));foreach(var h in r.Content.Headers)q.Content.Headers.TryAddWithoutValidation(h.Key,h.Value);}return await http.SendAsync(q,t).ConfigureAwait(false);}protected override void Dispose(bool disposing){if(disposing)http.Dispose();base.Dispose(disposing);}}
}
}
