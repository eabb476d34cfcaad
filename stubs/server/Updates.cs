// Stand-in for PowerDesktop's update server, https://power.example/updates/... (UpdateSecurity in
// src/Chat.cs): a signed manifest and the package it names, made once from a build of
// PowerDesktop.exe (default: the repo's out/PowerDesktop, or --update-dir DIR) with the assembly's
// build number raised by one, so the stand-in always offers the next version of the current build.
// The manifest is signed with update-key.private.xml beside this file, whose public half is the
// client's embedded resource PowerDesktop.UpdateKey.xml.
//
// Routes: GET /updates/stable.json (envelope {payload, signature}); GET
// /updates/releases/{version}/windows.zip (Range answered with 206). POST /setup/updates/{mode}
// sets what stable.json serves: signed (the default), other-key (signed by a key the client does
// not pin) or tampered (the payload changed after signing). The client pins https://power.example
// on port 443: setup.sh maps the name to 127.0.0.1 and puts it in the certificate, and
// --update-port 443 adds that listener.
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PowerServer {
    static class Updates {
        static readonly Lazy<(string Version, byte[] Zip)> release = new(Build);
        static string mode = "signed";
        static string dir;

        public static void Map(WebApplication app, Dictionary<string, string> options, string serverDir) {
            dir = Path.GetFullPath(options.GetValueOrDefault("update-dir", Path.Combine(serverDir, "..", "..", "out", "PowerDesktop")));
            app.MapGet("/updates/stable.json", (HttpContext c) => Api.Write(c, 200, Manifest(serverDir)));
            app.MapGet("/updates/releases/{version}/windows.zip", (string version) =>
                version == release.Value.Version ? Results.Bytes(release.Value.Zip, "application/zip", enableRangeProcessing: true) : Results.NotFound());
            app.MapPost("/setup/updates/{next}", (HttpContext c, string next) => {
                if (next is not ("signed" or "other-key" or "tampered")) throw new ApiError(400, "invalid_request");
                mode = next; return Api.Write(c, 200, Manifest(serverDir));
            });
        }

        /// <summary>The envelope: base64 payload JSON and an RSA PKCS#1 v1.5 SHA-256 signature over its bytes.</summary>
        static string Manifest(string serverDir) {
            var (version, zip) = release.Value;
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new {
                schema = 1, channel = "stable", version, publishedAt = DateTimeOffset.UtcNow.ToString("o"), notes = "帕瓦 " + version + "：替身服务器用当前构建做的新版本。",
                packages = new { windows = new { url = $"https://power.example/updates/releases/{version}/windows.zip", size = zip.Length, sha256 = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(), format = "windows-portable-v1" } },
            }, Api.Json);
            using var rsa = RSA.Create(3072);
            if (mode != "other-key") rsa.FromXmlString(File.ReadAllText(Path.Combine(serverDir, "update-key.private.xml")));
            byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (mode == "tampered") payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("帕瓦 ", "帕瓦  "));
            return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        }

        /// <summary>The package: PowerDesktop.exe with Build + 1 in its assembly table, its config,
        /// 使用说明.txt and assets/**, the only names the client's ExtractVerified accepts.</summary>
        static (string, byte[]) Build() {
            byte[] exe = File.ReadAllBytes(Path.Combine(dir, "PowerDesktop.exe"));
            Version current;
            using (var pe = new PEReader(new MemoryStream(exe))) {
                var metadata = pe.GetMetadataReader();
                current = metadata.GetAssemblyDefinition().Version;
                // An assembly row starts with HashAlgId (4 bytes), then Major, Minor, Build, Revision (2 bytes each).
                int build = pe.PEHeaders.MetadataStartOffset + metadata.GetTableMetadataOffset(TableIndex.Assembly) + 8;
                BitConverter.TryWriteBytes(exe.AsSpan(build, 2), (ushort)(current.Build + 1));
            }
            string version = $"{current.Major}.{current.Minor}.{current.Build + 1}";
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create)) {
                void Add(string name, byte[] bytes) { using var s = archive.CreateEntry(name).Open(); s.Write(bytes); }
                Add("PowerDesktop.exe", exe);
                Add("PowerDesktop.exe.config", File.ReadAllBytes(Path.Combine(dir, "PowerDesktop.exe.config")));
                string readme = Path.Combine(dir, "使用说明.txt");
                Add("使用说明.txt", File.Exists(readme) ? File.ReadAllBytes(readme) : Encoding.UTF8.GetBytes("帕瓦 " + version + "\r\n双击 PowerDesktop.exe 启动桌宠，右键帕瓦打开菜单。\r\n"));
                foreach (string file in Directory.GetFiles(Path.Combine(dir, "assets"), "*", SearchOption.AllDirectories).Order())
                    Add("assets/" + Path.GetRelativePath(Path.Combine(dir, "assets"), file).Replace('\\', '/'), File.ReadAllBytes(file));
            }
            return (version, zip.ToArray());
        }
    }
}
