/*
 * Verifies a signed update manifest and unpacks the downloaded Windows package, and shows a
 * progress dialog while that happens. Verify checks the envelope against the embedded RSA public
 * key and the installed version, and returns a payload whose package entry names the zip's URL,
 * size and SHA-256. ExtractVerified then checks the downloaded file against that size and hash. It
 * vets every archive entry's name, type, size and compression ratio, writes each file beneath the
 * destination through Within, and finally requires a fixed set of files. UpdateProgress is
 * independent of this path: Report can update it from any thread until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop {
    /// <summary>
    /// Top-most, non-modal dialog. The disposed flag lets reports that arrive late be dropped
    /// rather than touching a closed form.
    /// </summary>
    internal sealed class UpdateProgress : IDisposable {
        private readonly Form form;
        private readonly Label detail;
        private readonly ProgressBar bar;
        private bool disposed;

        /// <summary>
        /// Show is non-modal, so the constructor returns at once. With ControlBox off there is no
        /// close button, so the window only goes away through Dispose.
        /// </summary>
        internal UpdateProgress() {
            form = new Form {
                Text = "帕瓦 · 更新",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = true,
                ControlBox = false,
                ShowInTaskbar = true,
                TopMost = true,
                ClientSize = new Size(440, 132),
                BackColor = Color.FromArgb(255, 249, 241),
                Font = SystemFonts.MessageBoxFont
            };
            Label title = new Label {
                Text = "正在更新", AutoSize = false, Bounds = new Rectangle(24, 16, 392, 24),
                Font = new Font(form.Font, FontStyle.Bold), ForeColor = Color.FromArgb(62, 41, 53)
            };
            detail = new Label {
                Text = "准备下载…", AutoSize = false, Bounds = new Rectangle(24, 44, 392, 40),
                ForeColor = Color.FromArgb(139, 104, 112)
            };
            // A range of 0–1000 gives per-mille resolution, matching the scaling in Report.
            bar = new ProgressBar { Bounds = new Rectangle(24, 96, 392, 18), Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous };
            form.Controls.Add(title);
            form.Controls.Add(detail);
            form.Controls.Add(bar);
            form.Show();
        }

        internal void Report(string text, long received, long total) {
            if (disposed || form.IsDisposed) { return; }
            // Example: received 300 of total 1200 gives 300*1000/1200 = 250, a quarter-filled bar.
            // An unknown total (zero or less) shows 0, and the result is capped at 1000.
            int value = total <= 0 ? 0 : (int)Math.Min(1000, received * 1000 / total);
            // The flags are checked again inside the delegate because BeginInvoke runs it later,
            // possibly after Dispose has run.
            Action update = delegate {
                if (!disposed && !form.IsDisposed) {
                    detail.Text = text;
                    bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, value));
                }
            };
            // BeginInvoke queues the update on the form's thread without waiting, so a downloading
            // worker thread is not blocked by the UI.
            if (form.InvokeRequired) {
                form.BeginInvoke(update);
            } else {
                update();
            }
        }

        /// <summary>
        /// Repeated calls do nothing; the first call sets the flag before closing so that queued
        /// updates skip their work.
        /// </summary>
        public void Dispose() {
            if (disposed) { return; }
            disposed = true;
            if (!form.IsDisposed) { form.Close(); }
            form.Dispose();
        }
    }

    internal sealed class UpdatePackage { public string url = ""; public long size; public string sha256 = ""; public string format = ""; }
    internal sealed class UpdatePackages { public UpdatePackage windows; }
    internal sealed class UpdatePayload {
        public int schema;
        public string channel = "";
        public string version = "";
        public string publishedAt = "";
        public string notes = "";
        public UpdatePackages packages;
    }
    /// <summary>
    /// payload holds the base64 of the manifest JSON bytes, and signature holds the base64 RSA
    /// signature over exactly those bytes.
    /// </summary>
    internal sealed class UpdateEnvelope { public string payload = ""; public string signature = ""; }

    internal static class UpdateSecurity {
        internal const string Origin = "https://power.example";
        internal const string ManifestUrl = Origin + "/updates/stable.json";
        /// <summary>
        /// MaxZip (128 MiB) caps both the download and each declared entry; MaxExpanded (512 MiB)
        /// caps the sum of all extracted entries.
        /// </summary>
        internal const long MaxZip = 134217728L;
        internal const long MaxExpanded = 536870912L;

        internal static string PublicKey() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PowerDesktop.UpdateKey.xml")) {
                if (stream == null) { throw new InvalidDataException("缺少更新验证公钥。"); }
                using (StreamReader reader = new StreamReader(stream)) { return reader.ReadToEnd(); }
            }
        }

        internal static Version VersionOf(string text) {
            if (text == null || !Regex.IsMatch(text, "^(0|[1-9][0-9]{0,7})\\.(0|[1-9][0-9]{0,7})\\.(0|[1-9][0-9]{0,7})$")) { throw new InvalidDataException("更新版本格式无效。"); }
            return new Version(text);
        }
        /// <summary>
        /// Drops Revision so the result has the three-part form that VersionOf accepts.
        /// </summary>
        internal static string CurrentVersion { get { Version version = Assembly.GetExecutingAssembly().GetName().Version; return version.Major + "." + version.Minor + "." + version.Build; } }

        /// <summary>
        /// The signature is checked over the raw payload bytes before anything in them is parsed.
        /// Those bytes are then decoded with a throwing UTF-8 decoder, and the schema, channel,
        /// version, date, notes and package are checked in that order. Any failure throws instead
        /// of returning null.
        /// </summary>
        internal static UpdatePayload Verify(string envelopeJson, string publicKey, string installedVersion) {
            if (envelopeJson == null || Encoding.UTF8.GetByteCount(envelopeJson) > 131072) { throw new InvalidDataException("更新清单过大。"); }
            UpdateEnvelope envelope = MessengerStore.Json().Deserialize<UpdateEnvelope>(envelopeJson);
            if (envelope == null) { throw new InvalidDataException("更新清单不完整。"); }
            byte[] payloadBytes = Convert.FromBase64String(envelope.payload);
            byte[] signatureBytes = Convert.FromBase64String(envelope.signature);
            if (payloadBytes.Length > 65536 || signatureBytes.Length > 1024) { throw new InvalidDataException("更新清单超过限制。"); }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key from being saved to a key container. Keys under
                // 2048 bits are rejected before the PKCS#1 SHA-256 check.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes)) { throw new InvalidDataException("更新签名验证失败。"); }
            }
            UpdatePayload payload = MessengerStore.Json().Deserialize<UpdatePayload>(new UTF8Encoding(false, true).GetString(payloadBytes));
            if (payload == null || payload.schema != 1 || payload.channel != "stable" || payload.packages == null || payload.packages.windows == null) { throw new InvalidDataException("更新清单不兼容。"); }
            Version remote = VersionOf(payload.version);
            Version current = VersionOf(installedVersion);
            // Only a strictly older version is refused. Installed 1.5.0 rejects 1.4.0 but accepts
            // 1.5.0 again.
            if (remote < current) { throw new InvalidDataException("拒绝降级更新。"); }
            DateTimeOffset published;
            if (!DateTimeOffset.TryParse(payload.publishedAt, out published) || payload.notes == null || payload.notes.Length > 4000) { throw new InvalidDataException("更新信息无效。"); }
            UpdatePackage windows = payload.packages.windows;
            if (windows.format != "windows-portable-v1" || windows.size <= 0 || windows.size > MaxZip || !Regex.IsMatch(windows.sha256 ?? "", "^[a-f0-9]{64}$")) { throw new InvalidDataException("更新包描述无效。"); }
            // The download path must embed the signed version string, for example
            // /updates/releases/1.6.0/windows.zip.
            ValidateUrl(windows.url, "/updates/releases/" + payload.version + "/windows.zip");
            return payload;
        }
        /// <summary>
        /// Requires https on the default port, the fixed host (case-insensitive), no user info,
        /// query or fragment, and an exact path. A raw backslash or percent sign is refused so that
        /// Uri's normalisation cannot turn a different string into the expected path.
        /// </summary>
        internal static Uri ValidateUrl(string value, string exactPath) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || !string.Equals(uri.Host, "power.example", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != exactPath || value.Contains("\\") || value.Contains("%")) { throw new InvalidDataException("更新下载地址不受信任。"); }
            return uri;
        }
        /// <summary>
        /// Returns lowercase hex without dashes to match the manifest's ^[a-f0-9]{64}$ form. It
        /// reads from the stream's current position to its end.
        /// </summary>
        internal static string Hash(Stream input) { using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); } }
        internal static string HashFile(string path) { using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { return Hash(stream); } }
        /// <summary>
        /// Takes archive-style names that use forward slashes; a single trailing slash marks a
        /// directory and is stripped. Each segment is refused if it is empty ("a//b"), "." or "..",
        /// ends in a dot or space, contains invalid filename characters, or is a reserved device
        /// name, even with an extension such as "nul.txt".
        /// </summary>
        internal static string SafeRelative(string name) {
            if (string.IsNullOrEmpty(name) || name.Length > 220 || name.Contains("\\") || name.StartsWith("/") || name.Contains(":")) { throw new InvalidDataException("更新包路径无效。"); }
            string clean = name.EndsWith("/", StringComparison.Ordinal) ? name.Substring(0, name.Length - 1) : name;
            foreach (string part in clean.Split('/')) {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)", RegexOptions.IgnoreCase)) { throw new InvalidDataException("更新包包含不安全路径。"); }
            }
            return clean;
        }
        /// <summary>
        /// The root gets exactly one trailing separator so that root C:\app does not prefix-match
        /// C:\app2\x. The loop then walks up from the candidate to the root and rejects any
        /// existing component that is a reparse point.
        /// </summary>
        internal static string Within(string root, string relative) { string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string candidate = Path.GetFullPath(Path.Combine(fullRoot, SafeRelative(relative).Replace('/', Path.DirectorySeparatorChar))); if (!candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("更新路径越界。"); } string probe = candidate; while (probe != null && probe.Length >= fullRoot.TrimEnd(Path.DirectorySeparatorChar).Length) { if (File.Exists(probe) || Directory.Exists(probe)) { if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("更新路径不能经过链接目录。"); } } probe = Path.GetDirectoryName(probe); } return candidate; }
        internal static bool PackageFile(string name) { return name == "PowerDesktop.exe" || name == "PowerDesktop.exe.config" || name == "使用说明.txt" || (name.StartsWith("assets/", StringComparison.Ordinal) && name.Length > "assets/".Length); }
        internal static List<string> ExtractVerified(string zipPath, UpdatePackage package, string destination) {
            List<string> files = new List<string>(); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0; Directory.CreateDirectory(destination);
            using (FileStream raw = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Hash consumes the stream, so it is rewound before the archive reads it;
                // leaveOpen keeps raw owned by the outer using.
                if (raw.Length != package.size || raw.Length > MaxZip || Hash(raw) != package.sha256) { throw new InvalidDataException("下载包大小或 SHA256 不匹配。"); }
                raw.Position = 0;
                using (ZipArchive archive = new ZipArchive(raw, ZipArchiveMode.Read, true)) {
                    if (archive.Entries.Count > 512) { throw new InvalidDataException("更新包文件过多。"); }
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        // Duplicates are compared ignoring case, so "A.exe" and "a.exe" collide as
                        // they would on a case-insensitive Windows disk.
                        string clean = SafeRelative(entry.FullName); bool directory = entry.FullName.EndsWith("/", StringComparison.Ordinal); if (!seen.Add(clean)) { throw new InvalidDataException("更新包包含重复文件名。"); }
                        // The high 16 bits carry a Unix mode, whose file-type bits are 0 when
                        // absent, 0x8000 for a regular file and 0x4000 for a directory. Bit 0x0400
                        // of the low word is the Windows reparse-point attribute, and the type
                        // must agree with the trailing slash.
                        int mode = entry.ExternalAttributes >> 16 & 0xF000;
                        if (mode != 0 && mode != 0x8000 && mode != 0x4000 || ((entry.ExternalAttributes & 0x0400) != 0) || (mode == 0x4000 && !directory) || (mode == 0x8000 && directory)) { throw new InvalidDataException("更新包不允许链接或特殊文件。"); }
                        // Directory entries are only allowed under assets and are not created
                        // here; parent folders are created when files are written.
                        if (directory) { if (clean != "assets" && !clean.StartsWith("assets/", StringComparison.Ordinal)) { throw new InvalidDataException("更新包目录不允许。"); } continue; }
                        // Entries over 1 MiB must compress no better than 1000:1. Example: a 10
                        // MiB entry stored in 5,000 bytes gives 5,000*1000 = 5,000,000 <
                        // 10,485,760, so it is rejected.
                        if (!PackageFile(clean) || entry.Length > MaxZip || entry.Length < 0 || entry.CompressedLength < 0 || (entry.Length > 1048576 && entry.CompressedLength * 1000 < entry.Length)) { throw new InvalidDataException("更新包内容或压缩比例不允许。"); }
                        expanded += entry.Length; if (expanded > MaxExpanded) { throw new InvalidDataException("更新包解压后过大。"); }
                        // With CreateNew, a file already at the target makes extraction throw
                        // rather than overwrite it.
                        string target = Within(destination, clean); Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            // Counts the bytes actually inflated against the declared length, so
                            // both overrun and shortfall throw.
                            byte[] buffer = new byte[65536]; int count; long written = 0;
                            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                                written += count;
                                if (written > entry.Length) { throw new InvalidDataException("解压大小超限。"); }
                                output.Write(buffer, 0, count);
                            }
                            if (written != entry.Length) { throw new InvalidDataException("更新包文件不完整。"); }
                            output.Flush(true);
                        }
                        files.Add(clean);
                    }
                }
            }
            // Checked only after every entry has been written, against the cleaned names collected
            // in files.
            foreach (string required in new[] { "PowerDesktop.exe", "PowerDesktop.exe.config", "使用说明.txt", "assets/power-atlas.png" }) { if (!files.Contains(required)) { throw new InvalidDataException("更新包缺少必要文件。"); } }
            return files;
        }
    }
}
