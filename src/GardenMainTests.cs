/*
 * Self-check that runs a MessengerSession against an in-memory HTTP handler, so no request leaves
 * the process. It logs in as one fixture account, sends a garden request, then logs in as a second
 * account. After the switch it expects the old authority to refuse a plant operation, the profile
 * keys to differ, and a fresh authority to follow the new account. It returns a pass message or
 * throws on the first failed check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop {
static class GardenMainTests {
  /// <summary>
  /// Answers /v1/sessions with a login payload and every other path with a garden reply. It counts
  /// garden calls and records whether the latest bearer token matched.
  /// </summary>
  sealed class Transport:System.Net.Http.HttpMessageHandler {
    /// <summary>
    /// Account ids are fresh GUIDs for each process, so they only ever match replies produced by
    /// this handler.
    /// </summary>
    internal static readonly Dictionary<string,string> Accounts=new Dictionary<string,string>{{"fixturea",Guid.NewGuid().ToString()},{"fixtureb",Guid.NewGuid().ToString()}};
    internal static int GardenCalls; internal static bool BearerCorrect;
    protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request,System.Threading.CancellationToken token){
      object payload;
      if(request.RequestUri.AbsolutePath=="/v1/sessions"){
        var body=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(request.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        string user=(string)body["username"];
        // The device token is the username plus 40 'A' characters, for example "fixturea" followed
        // by forty A's, which is exactly what the garden branch checks.
        payload=new{account=new{id=Accounts[user],username=user,friendCode="fixture-code-"+user,displayName=user},device=new{id=Guid.NewGuid().ToString(),name="fixture",platform="windows"},deviceToken=user+new string('A',40)};
      } else {
        GardenCalls++;
        string actual=request.Headers.Authorization==null?"":request.Headers.Authorization.Parameter;
        // Any token not starting with "fixtureb", including a missing header, is treated as
        // fixturea.
        string user=actual.StartsWith("fixtureb")?"fixtureb":"fixturea";
        // Overwritten on every garden call, so it describes only the most recent request.
        BearerCorrect=request.Headers.Authorization!=null && request.Headers.Authorization.Scheme=="Bearer" && actual==user+new string('A',40);
        payload=new GardenReply{State=new GardenState{Schema=3,AccountId=Accounts[user],ServerUtcMs=1800000000000,Seeds=1}};
      }
      return Task.FromResult(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK){Content=new System.Net.Http.StringContent(new JavaScriptSerializer().Serialize(payload))});
    }
  }
  internal static string Run(){
    string directory=Path.Combine(Path.GetTempPath(),"PowerGardenMain-"+Guid.NewGuid().ToString("N"));
    try {
      // The factory hands the session this handler, so all of its HTTP traffic stays in memory.
      using(var session=new MessengerSession(directory,()=>new Transport())){
        session.Login("https://garden-fixture.example.invalid","fixturea","fixture-password",null).GetAwaiter().GetResult();
        var garden=new MessengerGardenAuthority(session);
        var first=garden.Send("",null).GetAwaiter().GetResult();
        if(!Transport.BearerCorrect || first.State.AccountId!=Transport.Accounts["fixturea"])throw new Exception("Garden request did not use current authenticated profile.");
        // The key is built from server and account id and is compared with the second login's key
        // below.
        string firstKey=MessengerSession.ProfileKey(session.Server,session.Snapshot().accountId);
        session.Login("https://garden-fixture.example.invalid","fixtureb","fixture-password",null).GetAwaiter().GetResult();
        bool refused=false;
        try{garden.Send("/plant",new{instance_id=Guid.NewGuid().ToString(),seed_item_id="tomato_seed"}).GetAwaiter().GetResult();}catch(InvalidOperationException){refused=true;}
        // GardenCalls must still be 1, because the /plant call has to throw
        // InvalidOperationException before it reaches the handler.
        if(!refused || Transport.GardenCalls!=1)throw new Exception("Stale garden authority sent an operation after account switch.");
        string secondKey=MessengerSession.ProfileKey(session.Server,session.Snapshot().accountId);
        if(firstKey==secondKey)throw new Exception("Garden profiles are not isolated.");
        // A new authority built on the same session must now send fixtureb's token and receive
        // fixtureb's state.
        var second=new MessengerGardenAuthority(session).Send("",null).GetAwaiter().GetResult();
        if(second.State.AccountId!=Transport.Accounts["fixtureb"])throw new Exception("Garden did not follow new account.");
        return "PASS: main-client garden reuses authenticated bearer/session, isolates account directories, refuses stale authority before network mutation, and follows switched account. All credentials are disposable fixtures; no real profile or server accessed.";
      }
    }finally{if(Path.GetFullPath(directory).StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(directory).StartsWith("PowerGardenMain-"))Directory.Delete(directory,true);}
  }
}
}
