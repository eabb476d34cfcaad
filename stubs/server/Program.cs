// Stand-in for the servers PowerDesktop talks to (https://<server>/v1/...: garden, and later
// messenger, battle-pets, poker and updates), none of which exists. This file is the host: ports,
// accounts and bearer tokens, error replies, JSON and requestId helpers. Each area is its own file
// with a static Map(app) (Garden.cs: /v1/garden). Everything is kept in memory.
//
//   dotnet run --project stubs/server -- [--http-port 7080] [--https-port 7443]
//                                        [--cert-dir stubs/server/.cert] [--connections DIR]
//                                        [--garden-growth SECONDS]  (a new account's crops ripen in SECONDS)
//
// Both ports bind 127.0.0.1 only: HTTPS for the programs (certificate from setup.sh), plain HTTP for
// the test fixtures whose transports demand http://127.0.0.1:PORT/. With --connections the areas
// write their test connection files under DIR once the server listens.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using PowerServer;

var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++) {
    if (!args[i].StartsWith("--") || i + 1 >= args.Length) { Console.Error.WriteLine("usage: PowerServer [--http-port N] [--https-port N] [--cert-dir DIR] [--connections DIR]"); return 2; }
    options[args[i][2..]] = args[++i];
}
int httpPort = int.Parse(options.GetValueOrDefault("http-port", "7080")), httpsPort = int.Parse(options.GetValueOrDefault("https-port", "7443"));
string serverDir = typeof(Api).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ServerDir").Value;
string certDir = options.GetValueOrDefault("cert-dir", Path.Combine(serverDir, ".cert"));
string certFile = Path.Combine(certDir, "server.pem"), keyFile = Path.Combine(certDir, "server.key");

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
bool https = File.Exists(certFile) && File.Exists(keyFile);
builder.WebHost.ConfigureKestrel(k => {
    k.Listen(IPAddress.Loopback, httpPort);
    if (https && options.ContainsKey("update-port")) k.Listen(IPAddress.Loopback, int.Parse(options["update-port"]), o => o.UseHttps(X509Certificate2.CreateFromPemFile(certFile, keyFile)));
    if (https) k.Listen(IPAddress.Loopback, httpsPort, o => o.UseHttps(X509Certificate2.CreateFromPemFile(certFile, keyFile)));
});
if (!https) Console.Error.WriteLine($"no certificate in {certDir} (run stubs/server/setup.sh): HTTPS is off");

var app = builder.Build();
app.Use(async (context, next) => {
    try { await next(); }
    catch (ApiError e) { await Api.Write(context, e.Status, new { code = e.Code }); }
    catch (JsonException) { await Api.Write(context, 400, new { code = "invalid_request" }); }
});
if (options.TryGetValue("garden-growth", out var growth)) Garden.Growth = int.Parse(growth);
Garden.Map(app);
Messenger.Map(app, options.GetValueOrDefault("connections"));
BattlePets.Map(app, options.GetValueOrDefault("connections"));
Poker.Map(app);
Updates.Map(app, options, serverDir);
app.MapFallback((HttpContext c) => Api.Write(c, 404, new { code = "not_found" }));

await app.StartAsync();
// Port 0 asks for a free port; the real ones are read back from the listeners.
foreach (var address in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses) {
    var uri = new Uri(address);
    if (uri.Scheme == "http") Api.HttpBase = $"http://127.0.0.1:{uri.Port}/"; else Api.HttpsBase = $"https://127.0.0.1:{uri.Port}/";
}
if (options.TryGetValue("connections", out var connections)) Garden.WriteConnections(Path.GetFullPath(connections));
Console.WriteLine($"PowerServer listening: {Api.HttpBase} (fixtures){(https ? ", " + Api.HttpsBase + " (programs)" : "")}");
await app.WaitForShutdownAsync();
return 0;

namespace PowerServer {
    /// <summary>A refusal: the status and the {"code"} the clients map to their messages.</summary>
    sealed class ApiError(int status, string code) : Exception(code) { public readonly int Status = status; public readonly string Code = code; }

    /// <summary>Accounts by bearer token. Each area keeps its own per-account state keyed by the id.</summary>
    static class Accounts {
        static readonly ConcurrentDictionary<string, string> byToken = new();
        static readonly ConcurrentDictionary<string, byte> ids = new();
        public static (string Id, string Token) Create(string id = null) {
            id ??= Guid.NewGuid().ToString();
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            Bind(token, id); return (id, token);
        }
        public static void Bind(string token, string id) { byToken[token] = id; ids[id] = 0; }
        /// <summary>Ends a token (a revoked messenger device): its requests get 401 from then on.</summary>
        public static void Unbind(string token) => byToken.TryRemove(token, out _);
        public static bool Exists(string id) => id != null && ids.ContainsKey(id);
        /// <summary>The account of the request's "Authorization: Bearer" token; 401 otherwise.</summary>
        public static string Require(HttpContext c) {
            string header = c.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && byToken.TryGetValue(header[7..].Trim(), out var id)) return id;
            throw new ApiError(401, "unauthorized");
        }
    }

    /// <summary>The first result of each requestId, so a resent command replays it instead of running twice.</summary>
    sealed class RequestLog<T> {
        readonly Dictionary<string, (string Fingerprint, T Result)> done = new();
        /// <summary>True with the first result when the id was seen with the same path and body; a
        /// different path or body under a seen id is idempotency_conflict.</summary>
        public bool TryReplay(string requestId, string fingerprint, out T result) {
            result = default;
            if (!done.TryGetValue(requestId, out var first)) return false;
            if (first.Fingerprint != fingerprint) throw new ApiError(409, "idempotency_conflict");
            result = first.Result; return true;
        }
        public void Add(string requestId, string fingerprint, T result) => done[requestId] = (fingerprint, result);
        /// <summary>The first result for this id (run once and kept), or its replay.</summary>
        public T Once(string requestId, string fingerprint, Func<T> run) {
            if (TryReplay(requestId, fingerprint, out var result)) return result;
            result = run(); Add(requestId, fingerprint, result); return result;
        }
    }

    static class Api {
        public static string HttpBase = "", HttpsBase = "";
        /// <summary>Replies keep the clients' own (PascalCase) member names; fields are written too.</summary>
        public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, IncludeFields = true, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>Writes a JSON reply; a string is taken as JSON already serialized.</summary>
        public static Task Write(HttpContext c, int status, object value) {
            c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8";
            return c.Response.WriteAsync(value as string ?? JsonSerializer.Serialize(value, Json));
        }
        /// <summary>The request body as a JSON object (400 invalid_request otherwise).</summary>
        public static async Task<JsonObject> Body(HttpContext c) {
            using var reader = new StreamReader(c.Request.Body);
            return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? throw new ApiError(400, "invalid_request");
        }
        /// <summary>A member by any of its names, case-insensitive (the clients' serializer is).</summary>
        static JsonNode Get(JsonObject o, string[] names) => o.FirstOrDefault(p => names.Any(n => string.Equals(p.Key, n, StringComparison.OrdinalIgnoreCase))).Value;
        /// <summary>The body's requestId, which every mutating request must carry.</summary>
        public static string RequestId(JsonObject body) {
            string id = Str(body, "requestId");
            if (string.IsNullOrEmpty(id)) throw new ApiError(400, "request_id_required");
            return id;
        }
        public static string Str(JsonObject o, params string[] names) {
            var v = Get(o, names) as JsonValue;
            return v == null ? null : v.TryGetValue(out string s) ? s : v.ToJsonString();
        }
        public static int? Int(JsonObject o, params string[] names) {
            var v = Get(o, names) as JsonValue;
            if (v == null) return null;
            if (v.TryGetValue(out long n) && n is >= int.MinValue and <= int.MaxValue) return (int)n;
            if (v.TryGetValue(out double d) && d == Math.Floor(d) && Math.Abs(d) <= int.MaxValue) return (int)d;
            if (v.TryGetValue(out string s) && int.TryParse(s, out int p)) return p;
            throw new ApiError(400, "invalid_request");
        }
        /// <summary>The body with object members sorted, so a resend from a round-tripped copy compares equal.</summary>
        public static string Canonical(JsonNode node) => node switch {
            JsonObject o => "{" + string.Join(",", o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => JsonSerializer.Serialize(p.Key) + ":" + Canonical(p.Value))) + "}",
            JsonArray a => "[" + string.Join(",", a.Select(Canonical)) + "]",
            null => "null",
            _ => node.ToJsonString(),
        };
        public static string NewId() => Guid.NewGuid().ToString("N");
    }
}
