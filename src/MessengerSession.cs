/*
 * Keeps track of which messenger account is active on this machine and swaps the per-account
 * MessengerClient when the user logs in or out. Each account lives in accounts/<key> under root.
 * installation.json holds a GUID for this installation, and active-profile.json names the account
 * that is active. Login and Logout run one at a time through a semaphore, while the client field
 * and generation change only under a lock so readers get a consistent client. Changed is raised
 * again from whichever client is active. LoginFile performs a single login driven by a JSON file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PowerDesktop {
internal sealed class MessengerSession : IDisposable {
 private readonly string root;
 private readonly string activePath;
 private readonly Func<HttpMessageHandler> transportFactory;
 /// <summary>
 /// Has one permit, so Login and Logout never overlap; a semaphore is used because the transition
 /// is held across awaits.
 /// </summary>
 private readonly SemaphoreSlim transition = new SemaphoreSlim(1,1);
 /// <summary>
 /// Guards client and generation, and the disposed check made during a swap; Dispose takes it too,
 /// so a swap cannot finish after disposal.
 /// </summary>
 private readonly object gate=new object();
 /// <summary>
 /// Dispose cancels it; it aborts the login request and is checked again after each await inside a
 /// transition.
 /// </summary>
 private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
 private MessengerClient client;
 private bool started,disposed;
 /// <summary>
 /// The status text shown while no client is active.
 /// </summary>
 private string error="未登录";
 /// <summary>
 /// Goes up on each swap in Login and Logout, so a caller can tell that Current changed between two
 /// reads.
 /// </summary>
 private int generation;
 private System.Threading.Tasks.Task lastLogoutRevocation;
 internal string InstallationId {get;private set;}
 internal int Generation {get{lock(gate)return generation;}}
 internal MessengerClient Current {get{lock(gate)return client;}}
 internal event Action Changed;
 internal MessengerSession(string directory):this(directory,null){}
 /// <summary>
 /// Throws InvalidDataException when installation.json has no parseable GUID, and keeps the file as
 /// it is. A saved profile key is validated before it becomes a path. A restored client that is not
 /// Configured is disposed and leaves an error status.
 /// </summary>
 internal MessengerSession(string directory,Func<HttpMessageHandler> transportFactory){
  root=directory;this.transportFactory=transportFactory;Directory.CreateDirectory(root);
  activePath=Path.Combine(root,"active-profile.json");
  string devicePath=Path.Combine(root,"installation.json");
  if(File.Exists(devicePath)){
   var values=MessengerStore.Json().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(devicePath,System.Text.Encoding.UTF8));
   string id=values.ContainsKey("installationId")?Convert.ToString(values["installationId"]):"";
   Guid parsed;if(!Guid.TryParse(id,out parsed))throw new System.IO.InvalidDataException("本机设备标识损坏，请保留信箱后修复 installation.json。");
   InstallationId=parsed.ToString();
  } else {
   InstallationId=Guid.NewGuid().ToString();
   MessengerStore.AtomicWrite(devicePath,System.Text.Encoding.UTF8.GetBytes(MessengerStore.Json().Serialize(new{installationId=InstallationId})));
  }
  if(File.Exists(activePath)){
   var active=MessengerStore.Json().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(activePath,Encoding.UTF8));
   string key=active.ContainsKey("profileKey")?Convert.ToString(active["profileKey"]):"";
   // An empty profileKey, as Logout writes it, means no account is active.
   if(key.Length>0){ValidateKey(key);MessengerClient restored=NewClient(ProfileDirectory(key));if(restored.Configured){client=restored;client.Changed+=Notify;}else{restored.Dispose();error="登录凭据不可用，请重新登录。";}}
  }
 }
 /// <summary>
 /// With a factory set, each client gets its own new handler; without one, null is passed.
 /// </summary>
 private MessengerClient NewClient(string directory){return new MessengerClient(directory,transportFactory==null?null:transportFactory());}
 /// <summary>
 /// Returns SHA-256 of the normalized server, a newline and the account id as 64 lowercase hex
 /// characters. BitConverter gives "AB-CD-…", so the dashes are removed. Two ways of writing the
 /// same server normalize alike and share one directory.
 /// </summary>
 internal static string ProfileKey(string server,string accountId){
  using(var hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(MessengerClient.NormalizeServer(server)+"\n"+accountId))).Replace("-","").ToLowerInvariant();
 }
 /// <summary>
 /// Accepts only 64 characters from 0-9 and a-f, the shape that ProfileKey produces, so a key read
 /// from disk cannot put separators or ".." into Path.Combine.
 /// </summary>
 private static void ValidateKey(string key){
  if(key.Length!=64)throw new InvalidDataException("账号目录标识无效。");
  foreach(char c in key)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))throw new InvalidDataException("账号目录标识无效。");
 }
 private string ProfileDirectory(string key){ValidateKey(key);return Path.Combine(root,"accounts",key);}
 internal bool Configured{get{var current=Current;return current!=null&&current.Configured;}}
 internal string Status{get{var current=Current;return current==null?error:current.Status;}}
 internal string Server{get{var current=Current;return current==null?"https://messenger.example":current.Server;}}
 internal MailState Snapshot(){var current=Current;return current==null?new MailState():current.Snapshot();}
 /// <summary>
 /// The flag is stored so that clients swapped in later are started as well.
 /// </summary>
 internal void Start(){started=true;var current=Current;if(current!=null)current.Start();}
 /// <summary>
 /// Stays silent once the session is disposed.
 /// </summary>
 private void Notify(){if(!disposed&&Changed!=null)Changed();}
 /// <summary>
 /// Input is checked before waiting on the semaphore. The network login comes first and the
 /// previous client is stopped only after it succeeds, so a wrong password leaves the old account
 /// running.
 /// </summary>
 internal async Task Login(string server,string username,string password,string deviceName=null){
  server=MessengerClient.NormalizeServer(server);username=username.Trim();
  if(string.IsNullOrWhiteSpace(username)||username.Length>64||string.IsNullOrEmpty(password)||password.Length>1024)throw new ArgumentException("请输入账号和密码。");
  await transition.WaitAsync().ConfigureAwait(false);
  MessengerClient previous=null;
  try{
   MailAuthResult result=null;
   if(disposed)throw new ObjectDisposedException("MessengerSession");
   result=await PasswordLogin(server,username,password,deviceName).ConfigureAwait(false);
   lifetime.Token.ThrowIfCancellationRequested();
   // Every one of these fields is needed to build MailAuth and the profile state below.
   if(result==null||result.account==null||result.device==null||string.IsNullOrEmpty(result.account.id)||string.IsNullOrEmpty(result.account.username)||string.IsNullOrEmpty(result.account.friendCode)||string.IsNullOrEmpty(result.deviceToken))throw new InvalidDataException("登录响应不完整，请重试登录。");
   string key=ProfileKey(server,result.account.id),directory=ProfileDirectory(key);
   previous=Current;
   if(previous!=null){
    previous.Changed-=Notify;
    await previous.StopAsync().ConfigureAwait(false);
   }
   lifetime.Token.ThrowIfCancellationRequested();
   if(disposed)throw new ObjectDisposedException("MessengerSession");
   var store=new MessengerStore(directory);
   var existing=store.Snapshot();
   // A profile directory that already belongs to a different account id is left untouched.
   if(existing.accountId.Length>0&&existing.accountId!=result.account.id)throw new System.IO.InvalidDataException("账号信箱不匹配，已保留本机数据。");
   var auth=new MailAuth{server=server,token=result.deviceToken,accountId=result.account.id,deviceId=result.device.id,username=result.account.username,friendCode=result.account.friendCode,displayName=result.account.displayName};
   // The account fields and auth are saved to the profile before a client is created on that
   // directory; bootstrapped is reset to false.
   store.Change(s=>{s.accountId=result.account.id;s.username=result.account.username;s.friendCode=result.account.friendCode;s.displayName=result.account.displayName;s.bootstrapped=false;});store.SaveAuth(auth);
   var next=NewClient(directory);
   try{
    // The final cancellation and disposal check, the active-profile write and the swap happen
    // under gate together. Either Dispose later finds next and disposes it, or this throws and the
    // catch disposes next.
    lock(gate){lifetime.Token.ThrowIfCancellationRequested();if(disposed)throw new ObjectDisposedException("MessengerSession");MessengerStore.AtomicWrite(activePath,Encoding.UTF8.GetBytes(MessengerStore.Json().Serialize(new{profileKey=key})));client=next;generation++;}
   }catch{next.Dispose();throw;}
   next.Changed+=Notify;
   // previous is disposed only after the swap, and the new client starts only if Start was already
   // called.
   if(previous!=null)previous.Dispose();error="未登录";if(started)next.Start();Notify();
  }catch{
   // A stopped client cannot start again, so one on the same profile takes its place.
   if(previous!=null){var again=NewClient(previous.ProfileDirectory);bool restore;lock(gate){restore=!disposed&&client==previous;if(restore)client=again;}if(restore){again.Changed+=Notify;previous.Dispose();if(started)again.Start();Notify();}else again.Dispose();}
   throw;
  }finally{
   password=null;
   transition.Release();
  }
 }
 /// <summary>
 /// Adds TLS 1.2 to the enabled protocols. The default handler turns off redirects and cookies. The
 /// request has a 20-second timeout and a 64 KiB response cap. 401 and 429 get their own messages,
 /// and every other failure status gets a general one. Login checks the parsed body.
 /// </summary>
 private async Task<MailAuthResult> PasswordLogin(string server,string username,string password,string deviceName){
  ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
  HttpMessageHandler handler;
  if(transportFactory!=null){handler=transportFactory();}
  else{var native=new HttpClientHandler();native.AllowAutoRedirect=false;native.UseCookies=false;handler=native;}
  using(var http=new HttpClient(handler)){
   http.Timeout=TimeSpan.FromSeconds(20);http.MaxResponseContentBufferSize=65536;
   string json=MessengerStore.Json().Serialize(new{username=username,password=password,installationId=InstallationId,device=new{name=string.IsNullOrWhiteSpace(deviceName)?Environment.MachineName:deviceName,platform="windows"}});
   using(var message=new HttpRequestMessage(HttpMethod.Post,server+"/v1/sessions")){
    message.Content=new StringContent(json,Encoding.UTF8,"application/json");
    json=null;
    using(var response=await http.SendAsync(message,lifetime.Token).ConfigureAwait(false)){
     if(!response.IsSuccessStatusCode)throw new InvalidOperationException(response.StatusCode==System.Net.HttpStatusCode.Unauthorized?"账号或密码不正确。":response.StatusCode==(System.Net.HttpStatusCode)429?"登录次数过多，请稍后重试。":"登录失败，请检查服务器连接后重试。");
     var serializer=MessengerStore.Json();
     string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
     return serializer.Deserialize<MailAuthResult>(text);
    }
   }
  }
 }
 /// <summary>
 /// Stops and unhooks the client, then takes its auth for revocation before the credential is
 /// deleted. It writes an empty profileKey so the next start begins logged out, then clears client
 /// and bumps generation. Revocation runs on the thread pool without being awaited, and its task is
 /// kept in lastLogoutRevocation.
 /// </summary>
 internal async Task Logout(){
  await transition.WaitAsync().ConfigureAwait(false);
  try{
   var current=Current;
   if(current!=null){current.Changed-=Notify;await current.StopAsync().ConfigureAwait(false);}
   lifetime.Token.ThrowIfCancellationRequested();
   var revoke=current==null?null:current.AuthForSession();
   MessengerStore.AtomicWrite(activePath,Encoding.UTF8.GetBytes("{\"profileKey\":\"\"}"));
   if(current!=null)current.DeleteCredential();
   lock(gate){client=null;generation++;}
   if(current!=null)current.Dispose();error="未登录";Notify();
   if(revoke!=null)lastLogoutRevocation=System.Threading.Tasks.Task.Run(()=>RevokeLoggedOutDevice(revoke));
  }finally{transition.Release();}
 }
 /// <summary>
 /// Sends DELETE /v1/devices/{id} with the old bearer token and a 1.5-second timeout. Any exception
 /// is swallowed, and the token is blanked in finally whether or not the request succeeded.
 /// </summary>
 private async Task RevokeLoggedOutDevice(MailAuth old){
  try{
   HttpMessageHandler handler;
   if(transportFactory!=null)handler=transportFactory();
   else{var native=new HttpClientHandler();native.AllowAutoRedirect=false;native.UseCookies=false;handler=native;}
   using(var http=new HttpClient(handler)){http.Timeout=TimeSpan.FromMilliseconds(1500);using(var request=new HttpRequestMessage(HttpMethod.Delete,old.server+"/v1/devices/"+Uri.EscapeDataString(old.deviceId))){request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",old.token);using(var response=await http.SendAsync(request).ConfigureAwait(false)){}}}
  }catch(Exception){}finally{old.token="";}
 }
 /// <summary>
 /// Reads serverUrl, username, password and deviceName from the input JSON and writes
 /// &lt;input&gt;.result.json next to it. Returns 0 on success and 1 on any failure, with a fixed
 /// message that hides the cause. The session uses LocalApplicationData\PowerDesktop\messenger and
 /// is disposed afterwards.
 /// </summary>
 internal static int LoginFile(string input){
  string output=input+".result.json";
  try{
   var config=MessengerStore.Json().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(input,System.Text.Encoding.UTF8));
   Func<string,string> get=key=>config.ContainsKey(key)?Convert.ToString(config[key]):"";
   using(var session=new MessengerSession(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PowerDesktop","messenger"))){
    session.Login(get("serverUrl"),get("username"),get("password"),get("deviceName")).GetAwaiter().GetResult();
    config.Clear();
    MessengerStore.AtomicWrite(output,Encoding.UTF8.GetBytes("{\"ok\":true,\"loggedIn\":true}"));return 0;
   }
  }catch(Exception){
   MessengerStore.AtomicWrite(output,Encoding.UTF8.GetBytes("{\"ok\":false,\"message\":\"Login failed. Check credentials or connection and retry.\"}"));return 1;
  }
 }
 /// <summary>
 /// disposed and the cancellation are set under gate, so a Login in flight cannot install a client
 /// afterwards; the current client is detached and disposed outside the lock.
 /// </summary>
 public void Dispose(){
  MessengerClient current;
  lock(gate){disposed=true;lifetime.Cancel();current=client;}
  if(current!=null){current.Changed-=Notify;current.Dispose();}
 }
}}
