/*
 * Runs a background listener that reads one line per connection on a named pipe and passes its two
 * colon-separated parts to the constructor's handler. The static Send method is the matching
 * client. The server stream being waited on is shared with Dispose under a lock, so Dispose can
 * close it and stop the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PowerDesktop
{
    // A user-scoped named pipe. Protocol and the owner's proof stay local.
    internal sealed class GardenIpc : IDisposable
    {
        private const string DefaultName = "PowerGardenPrototypeOpen-v2";
        private readonly string name;
        private readonly Action<string, string> request;
        private readonly object gate = new object();
        private NamedPipeServerStream server;
        private volatile bool disposed;
        private readonly Thread thread;

        internal GardenIpc(Action<string, string> handler, string pipeName = DefaultName)
        {
            name = pipeName;
            request = handler;
            // The listener starts at once, so the handler must be ready before construction ends;
            // the handler runs on this background thread, which does not keep the process alive.
            thread = new Thread(Listen); thread.IsBackground = true; thread.Name = "Garden panel requests"; thread.Start();
        }

        /// <summary>
        /// Named mutexes reach only their own process under Mono, so there an advisory lock on a
        /// file in the temp folder tells a second launch that the pet already runs. Windows keeps
        /// the mutex alone (null).
        /// </summary>
        internal static IDisposable Claim(string mutexName, ref bool createdNew)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return null;
            // The returned stream holds the lock only while it stays open, so the caller must keep
            // it until exit; backslashes in the name become dashes.
            FileStream file = new FileStream(Path.Combine(Path.GetTempPath(), mutexName.Replace('\\', '-') + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // Lock throws IOException when another process holds byte 0, which reports the second
            // launch through createdNew.
            try { file.Lock(0, 1); return file; } catch (IOException) { file.Dispose(); createdNew = false; return null; }
        }

        private void Listen()
        {
            while (!disposed)
            {
                try
                {
                    PipeSecurity security = new PipeSecurity();
                    security.SetAccessRuleProtection(true, false);
                    // Mono has no Windows identities (NotImplementedException), so it gets a plain pipe.
                    try { security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow)); }
                    catch (NotImplementedException) { security = null; }
                    using (NamedPipeServerStream item = new NamedPipeServerStream(
                        name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.None, 256, 256, security))
                    {
                        // Checking disposed and publishing the stream under the lock Dispose takes
                        // means either Dispose closes this stream or this pass sees the flag and
                        // leaves.
                        lock (gate) { if (disposed) break; server = item; }
                        item.WaitForConnection();
                        using (StreamReader reader = new StreamReader(item))
                        {
                            string line = reader.ReadLine();
                            // Lines of 80 characters or more are dropped; "a:b" calls the handler
                            // with "a" and "b" if both pass ValidId, while "a:b:c" gives three
                            // parts and is ignored.
                            if (line != null && line.Length < 80)
                            {
                                string[] parts = line.Split(':');
                                if (parts.Length == 2 && GardenModel.ValidId(parts[0]) &&
                                    GardenModel.ValidId(parts[1]))
                                {
                                    request(parts[0], parts[1]);
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // Normal disconnect/single clients do not make the panel unusable.
                    if (!disposed) Thread.Sleep(100);
                }
                catch (ObjectDisposedException) { break; }
                catch
                {
                    if (!disposed) Thread.Sleep(100);
                }
                finally { lock (gate) server = null; }
            }
        }

        internal static void Send(string id, string proof, string pipeName = DefaultName)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(
                ".", pipeName, PipeDirection.Out))
            {
                // Waits up to 3000 ms; Connect throws TimeoutException if no listener accepts in
                // time.
                client.Connect(3000);
                using (StreamWriter writer = new StreamWriter(client))
                {
                    writer.WriteLine(id + ":" + proof);
                    writer.Flush();
                }
            }
        }

        public void Dispose()
        {
            // The flag is set before taking the lock, so the listener either breaks at its own
            // check or has its current stream closed here.
            disposed = true;
            lock (gate) if (server != null) server.Dispose();
        }
    }
}
