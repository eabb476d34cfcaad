/*
 * Runs UpdateDownload.Run against an in-memory HTTP handler to test resume, restart, retry,
 * timeout, cancellation and rejection, and throws on the first failed check. Each scenario swaps
 * the shared reply delegate and resets a shared call counter, which the handler increments before
 * answering. One options object is reused and changed along the way, so later scenarios inherit
 * earlier timeout changes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using PowerDesktop;

namespace PowerDesktop {
internal static class UpdateDownloadTests {
  static void Check(bool ok, string name) { if (!ok) throw new Exception("Update download: " + name); }
  sealed class Handler : HttpMessageHandler {
    /// <summary>
    /// Called synchronously for each request; an exception thrown here reaches the downloader as a
    /// failed send.
    /// </summary>
    internal Func<HttpRequestMessage, HttpResponseMessage> Reply;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken t){ return Task.FromResult(Reply(r)); }
  }
  /// <summary>
  /// Builds a 200, or a 206 with an inclusive Content-Range when total is given: start 2048, count
  /// 6144, total 8192 yields bytes 2048-8191/8192.
  /// </summary>
  static HttpResponseMessage Body(byte[] bytes, int start, int count, long? total = null) {
    var r = new HttpResponseMessage((HttpStatusCode)(total.HasValue ? 206 : 200));
    r.Content = new ByteArrayContent(bytes, start, count);
    if (total.HasValue) r.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, start+count-1, total.Value);
    return r;
  }
  /// <summary>
  /// Delays each asynchronous read and caps it at chunk bytes, so an 8192-byte body with chunk 2048
  /// arrives in four delayed reads.
  /// </summary>
  sealed class SlowStream : MemoryStream {
    readonly int delay, chunk;
    internal SlowStream(byte[] data, int delay, int chunk):base(data){ this.delay=delay; this.chunk=chunk; }
    public override async Task<int> ReadAsync(byte[] b, int o, int n, CancellationToken t){
      await Task.Delay(delay, t).ConfigureAwait(false);
      return await base.ReadAsync(b, o, Math.Min(n, chunk), t).ConfigureAwait(false);
    }
  }
  internal static string Run(string area){
    // Runs the async body on the thread pool, so blocking on the result does not wait on the
    // caller's synchronization context.
    var task = Task.Run(async () => await RunAsync(area).ConfigureAwait(false));
    return task.GetAwaiter().GetResult();
  }
  static async Task<string> RunAsync(string area){
    string dir = Path.Combine(area, "download"); Directory.CreateDirectory(dir);
    // The repeating pattern means the all-zero body used later cannot match the expected hash.
    byte[] data = new byte[8192]; for(int i=0;i<data.Length;i++) data[i]=(byte)(i % 251);
    string hash; using(var m=new MemoryStream(data)) hash=UpdateSecurity.Hash(m);
    var pkg=new UpdatePackage{url="https://power.example/updates/releases/1.17.0/windows.zip",size=data.Length,sha256=hash};
    int calls=0; Func<HttpRequestMessage,HttpResponseMessage> reply=null; HttpClient Client(){ var h=new Handler{Reply=r=>{calls++;return reply(r);}}; return new HttpClient(h){Timeout=Timeout.InfiniteTimeSpan}; }
    var options=new UpdateDownloadOptions{Attempts=3,RetryDelay=TimeSpan.Zero,Headers=TimeSpan.FromMilliseconds(50),Idle=TimeSpan.FromMilliseconds(400),Overall=TimeSpan.FromSeconds(5),Client=Client};
    string save=Path.Combine(dir,"resume.zip");
    // The first reply ends after 2048 bytes with no Content-Length, simulating an early end of
    // stream. The second request must ask for bytes=2048- and receives a 206 covering 2048-8191.
    reply=r=>{if(calls==1){var z=Body(data,0,2048); z.Content.Headers.ContentLength=null; return z;} Check(r.Headers.Range!=null&&r.Headers.Range.ToString()=="bytes=2048-","resume saved offset"); return Body(data,2048,6144,data.Length);};
    await UpdateDownload.Run(pkg,save,CancellationToken.None,null,options).ConfigureAwait(false);
    Check(calls==2 && UpdateSecurity.HashFile(save)==hash,"short EOF resumes exact bytes");
    // A stale three-byte partial file exists, but the server answers 200 with the full body, so
    // the hash only matches if those bytes were discarded.
    calls=0; save=Path.Combine(dir,"ignore-range.zip"); File.WriteAllBytes(save+".part",new byte[]{1,2,3});
    reply=r=>Body(data,0,data.Length);
    await UpdateDownload.Run(pkg,save,CancellationToken.None,null,options).ConfigureAwait(false);
    Check(calls==1 && UpdateSecurity.HashFile(save)==hash,"200 response restarts without appending");
    calls=0; save=Path.Combine(dir,"handshake.zip");
    reply=r=>{if(calls==1) throw new HttpRequestException("injected TLS EOF");return Body(data,0,data.Length);};
    await UpdateDownload.Run(pkg,save,CancellationToken.None,null,options).ConfigureAwait(false);
    Check(calls==2,"new request after handshake failure");
    calls=0; save=Path.Combine(dir,"slow.zip");
    // Four reads 80 ms apart outlast the 50 ms header limit, but each read stays under the 400 ms
    // idle limit.
    reply=r=>new HttpResponseMessage(HttpStatusCode.OK){Content=new StreamContent(new SlowStream(data,80,2048))};
    await UpdateDownload.Run(pkg,save,CancellationToken.None,null,options).ConfigureAwait(false);
    Check(calls==1,"healthy slow body outlives header timeout");
    calls=0; save=Path.Combine(dir,"bad-range.zip"); File.WriteAllBytes(save+".part",new byte[]{1,2,3});
    // The partial file holds three bytes, but the 206 starts at offset 4.
    reply=r=>Body(data,4,data.Length-4,data.Length);
    await Fail(pkg,save,options).ConfigureAwait(false);
    Check(calls==1,"wrong Range fails without retry");
    calls=0; save=Path.Combine(dir,"bad-hash.zip");
    reply=r=>Body(new byte[data.Length],0,data.Length);
    await Fail(pkg,save,options).ConfigureAwait(false);
    Check(calls==1,"corrupt bytes never promoted");
    calls=0; save=Path.Combine(dir,"404.zip"); reply=r=>new HttpResponseMessage(HttpStatusCode.NotFound);
    await Fail(pkg,save,options).ConfigureAwait(false);
    Check(calls==1,"404 is permanent");
    calls=0; save=Path.Combine(dir,"503.zip"); reply=r=>new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
    await Fail(pkg,save,options).ConfigureAwait(false);
    Check(calls==3,"503 retries bounded");
    // Idle drops to 40 ms while each read waits 500 ms, so every attempt stalls and all three
    // attempts are spent.
    calls=0; save=Path.Combine(dir,"stall.zip"); options.Idle=TimeSpan.FromMilliseconds(40);
    reply=r=>new HttpResponseMessage(HttpStatusCode.OK){Content=new StreamContent(new SlowStream(data,500,2048))};
    await Fail(pkg,save,options).ConfigureAwait(false);
    Check(calls==3,"idle timeout retries bounded");
    // The token is cancelled before the call, so no request may be sent.
    calls=0; save=Path.Combine(dir,"cancel.zip"); using(var cts=new CancellationTokenSource()){ cts.Cancel(); bool cancelled=false; try{await UpdateDownload.Run(pkg,save,cts.Token,null,options).ConfigureAwait(false);}catch(OperationCanceledException){cancelled=true;} Check(cancelled&&calls==0&&!File.Exists(save),"cancel stops without any request"); }
    // An overall limit of 100 ms is shorter than four 60 ms reads. Idle is raised so that only the
    // overall limit can end the transfer.
    calls=0; save=Path.Combine(dir,"overall.zip"); options.Idle=TimeSpan.FromSeconds(1); options.Overall=TimeSpan.FromMilliseconds(100);
    reply=r=>new HttpResponseMessage(HttpStatusCode.OK){Content=new StreamContent(new SlowStream(data,60,2048))};
    bool expired=false; try{await UpdateDownload.Run(pkg,save,CancellationToken.None,null,options).ConfigureAwait(false);}catch(OperationCanceledException){expired=true;}
    Check(expired&&calls==1&&!File.Exists(save),"overall bound cancels healthy but very slow transfer");
    Check(File.ReadAllText(Path.Combine(dir,"download.log")).Contains("injected TLS EOF"),"diagnostic retains exception");
    return "PASS: download short-EOF Range resume, ignored-Range restart, TLS retry, slow active transfer, wrong range/hash rejection, permanent HTTP rejection, bounded transient/idle retries, cancellation, overall timeout and diagnostics.";
  }
  /// <summary>
  /// Any exception counts as failure, but the final path must also be absent, so rejected bytes
  /// never reach it.
  /// </summary>
  static async Task Fail(UpdatePackage p,string path,UpdateDownloadOptions options){ bool failed=false; try{await UpdateDownload.Run(p,path,CancellationToken.None,null,options).ConfigureAwait(false);}catch(Exception){failed=true;} Check(failed&&!File.Exists(path),"failed download cannot become installable "+Path.GetFileName(path)); }
}
}
