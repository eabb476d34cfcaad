/*
 * Holds user preferences as public fields and stores them as JSON through JavaScriptSerializer.
 * Load chooses a file location in the shared static PathName, reads that file and clamps Scale,
 * and returns defaults if anything fails. Save then writes to PathName through a temporary file.
 * On access or I/O errors it moves PathName to the local-application-data copy and writes there.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PowerDesktop
{
    public class Settings
    {
        public bool BossMode;
        public bool HasPosition;
        public int X;
        public int Y;
        public double Scale = 1.0;
        public string Activity = "Balanced";
        public bool ChaseEnabled = true;
        public bool RoamingEnabled = true;
        public bool HidingEnabled = true;
        public bool DialogueEnabled = true;
        public bool BloodHammerEnabled = true;
        public string DragMode = "Random";
        /// <summary>
        /// Set by Load and possibly redirected by Fallback; Save writes wherever it points, so Load
        /// has to run first.
        /// </summary>
        internal static string PathName;

        internal static Settings Load() {
            // A portable copy beside the executable is the primary location. If it
            // cannot be written, Save falls back to the local-application-data store.
            string portablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            string writableFallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerDesktop", "settings.json");
            // An existing portable file wins, then an existing fallback file; with neither, the
            // portable path is chosen so the first save tries beside the executable.
            PathName = File.Exists(portablePath) ? portablePath : (File.Exists(writableFallbackPath) ? writableFallbackPath : portablePath);
            // Malformed JSON, a read error and a null result all end in default settings; a stored
            // Scale of 3.0 loads as 2.0, and 0.5 loads as 0.75.
            try { if (File.Exists(PathName)) { Settings settings = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(PathName)); if (settings != null) { settings.Scale = Math.Max(0.75, Math.Min(2.0, settings.Scale)); return settings; } } } catch (Exception) { }
            return new Settings();
        }

        internal void Save() {
            try {
                Write(PathName);
            } catch (UnauthorizedAccessException) {
                Fallback();
            } catch (IOException) {
                Fallback();
            }
        }

        private void Fallback() {
            try {
                // Reassigning PathName sends later saves straight to the fallback store; errors
                // here are swallowed, so the file simply stays as it was.
                PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerDesktop", "settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                Write(PathName);
            } catch (Exception) { }
        }

        private void Write(string path) {
            // Writing a sibling .tmp first means an interrupted write leaves the previous settings
            // file whole; Replace swaps it over an existing file and Move covers the first save.
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            if (File.Exists(path)) {
                File.Replace(temporaryPath, path, null);
            } else {
                File.Move(temporaryPath, path);
            }
        }
    }
}
