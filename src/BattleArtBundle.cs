using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PowerDesktop
{
    /// <summary>
    /// Everything one replay draws, decoded once before it plays and owned by the playback, which
    /// disposes it. Under BattlePetArt.Root (assets/battle-pets):
    ///   sprites/{species}/atlas.json   {action:{width,height,columns,count,fps}} (BattleAtlas)
    ///   sprites/{species}/{action}.png  a sheet of count frames, columns per row, each width×height
    ///                                   (native 160×112) for the eight actions idle, move, attack,
    ///                                   cast, defend, hit, down, victory
    ///   portraits/{species}.png         the roster portrait (kof), drawn 36 px
    ///   skills/{id}.png                 cue, log and status icons, kept at 48 px
    ///   battle-scene.png                the arena background (1200×400)
    ///   fx/manifest.json + fx/{id}.png  the effects (BattleEffectAssets)
    /// Species art is loaded once per species however many pets share it; a sheet whose size does
    /// not match its atlas entry, or a missing file, is left out and that pose is not drawn.
    /// </summary>
    internal sealed class BattleArtBundle : IDisposable
    {
        internal static readonly string[] Actions = { "idle", "move", "attack", "cast", "defend", "hit", "down", "victory" };
        internal const int IconSize = 48, PortraitSize = 72;
        internal readonly Dictionary<string, Bitmap> Images = new Dictionary<string, Bitmap>();
        internal readonly Dictionary<string, Bitmap> Icons = new Dictionary<string, Bitmap>();
        internal readonly Dictionary<string, Bitmap> Portraits = new Dictionary<string, Bitmap>();
        internal readonly Dictionary<string, Dictionary<string, BattleAtlas>> Atlas = new Dictionary<string, Dictionary<string, BattleAtlas>>();
        internal Bitmap Background;
        internal BattleEffectAssets Effects;
        internal long DecodedBytes;

        static long Bytes(Bitmap b) { return b == null ? 0 : (long)b.Width * b.Height * 4; }

        /// <summary>Decodes a PNG into a premultiplied copy, so the file is not held open; null when missing or unreadable.</summary>
        static Bitmap Decode(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using (Bitmap source = new Bitmap(path))
                {
                    Bitmap copy = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(copy))
                    {
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
                    }
                    return copy;
                }
            }
            catch (ArgumentException) { return null; }
            catch (OutOfMemoryException) { return null; }
        }

        /// <summary>The skill ids a replay shows: pets' skills, event skills, cues and statuses.</summary>
        static IEnumerable<string> SkillIds(BattleResult result)
        {
            HashSet<string> ids = new HashSet<string>();
            foreach (BattlePet pet in Pets(result)) foreach (BattleSkill s in pet.skills ?? new List<BattleSkill>()) if (!string.IsNullOrEmpty(s.id)) ids.Add(s.id);
            foreach (BattleEvent e in result.events ?? new List<BattleEvent>())
            {
                if (!string.IsNullOrEmpty(e.skill)) ids.Add(e.skill);
                foreach (BattleCue c in e.cues ?? new List<BattleCue>()) if (!string.IsNullOrEmpty(c.skill)) ids.Add(c.skill);
                foreach (BattleFrame f in e.state ?? new List<BattleFrame>()) foreach (BattleStatus s in BattleCueTrack.Statuses(f)) ids.Add(s.skill);
            }
            return ids;
        }

        static IEnumerable<BattlePet> Pets(BattleResult result)
        {
            IEnumerable<BattlePet> pets = result.pets ?? new List<BattlePet>();
            if (result.teams != null) pets = pets.Concat(result.teams.Where(t => t != null).SelectMany(t => t));
            return pets.Where(p => p != null);
        }

        internal static BattleArtBundle Load(BattleResult result)
        {
            BattleArtBundle art = new BattleArtBundle();
            try
            {
                string root = BattlePetArt.Root;
                var serializer = MessengerStore.Json();
                foreach (string species in Pets(result).Select(p => p.species).Where(s => !string.IsNullOrEmpty(s)).Distinct())
                {
                    // Species ids name folders, so anything that could leave the sprites folder is
                    // not read.
                    if (species.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || species.Contains("..")) continue;
                    string folder = Path.Combine(root, "sprites", species);
                    string atlasFile = Path.Combine(folder, "atlas.json");
                    Dictionary<string, BattleAtlas> actions = new Dictionary<string, BattleAtlas>();
                    if (File.Exists(atlasFile))
                    {
                        Dictionary<string, BattleAtlas> declared = null;
                        try { declared = serializer.Deserialize<Dictionary<string, BattleAtlas>>(File.ReadAllText(atlasFile)); }
                        catch (ArgumentException) { } catch (InvalidOperationException) { }
                        foreach (var pair in declared ?? new Dictionary<string, BattleAtlas>())
                        {
                            BattleAtlas a = pair.Value;
                            if (!Actions.Contains(pair.Key) || a == null || a.width < 1 || a.height < 1 || a.columns < 1 || a.count < 1 || a.fps < 1) continue;
                            Bitmap sheet = Decode(Path.Combine(folder, pair.Key + ".png"));
                            int rows = (a.count + a.columns - 1) / a.columns;
                            if (sheet == null) continue;
                            if (sheet.Width != a.columns * a.width || sheet.Height != rows * a.height) { sheet.Dispose(); continue; }
                            art.Images[species + "/" + pair.Key] = sheet; art.DecodedBytes += Bytes(sheet);
                            actions[pair.Key] = a;
                        }
                    }
                    art.Atlas[species] = actions;
                    Bitmap portrait = BattleImages.Load("portraits/" + species + ".png", PortraitSize);
                    if (portrait != null) { art.Portraits[species] = portrait; art.DecodedBytes += Bytes(portrait); }
                }
                foreach (string id in SkillIds(result))
                {
                    if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")) continue;
                    Bitmap icon = BattleImages.Load("skills/" + id + ".png", IconSize);
                    if (icon != null) { art.Icons[id] = icon; art.DecodedBytes += Bytes(icon); }
                }
                art.Background = Decode(Path.Combine(root, "battle-scene.png"));
                art.DecodedBytes += Bytes(art.Background);
                art.Effects = BattleEffectAssets.Load(result);
                art.DecodedBytes += art.Effects.DecodedBytes;
                return art;
            }
            catch { art.Dispose(); throw; }
        }

        /// <summary>
        /// Decodes off the UI thread. When still() is false by the time it is done (the window
        /// moved on), the art is released and null comes back.
        /// </summary>
        internal static async Task<BattleArtBundle> LoadAsync(BattleResult result, Func<bool> still)
        {
            BattleArtBundle art = await Task.Run(() => Load(result));
            if (still != null && !still()) { art.Dispose(); return null; }
            return art;
        }

        public void Dispose()
        {
            foreach (Bitmap b in Images.Values) b.Dispose();
            foreach (Bitmap b in Icons.Values) b.Dispose();
            foreach (Bitmap b in Portraits.Values) b.Dispose();
            Images.Clear(); Icons.Clear(); Portraits.Clear(); Atlas.Clear();
            if (Background != null) { Background.Dispose(); Background = null; }
            if (Effects != null) Effects.Dispose();
            DecodedBytes = 0;
        }
    }

    /// <summary>
    /// The replay speed the player last chose, kept per profile in battle-speed.txt: 2 or 1
    /// (anything else, a missing file or an unreadable one reads as 1).
    /// </summary>
    internal static class BattlePlaybackSettings
    {
        const string File_ = "battle-speed.txt";

        internal static int Read(string directory)
        {
            try
            {
                string path = Path.Combine(directory, File_);
                return File.Exists(path) && File.ReadAllText(path).Trim() == "2" ? 2 : 1;
            }
            catch (IOException) { return 1; }
            catch (UnauthorizedAccessException) { return 1; }
            catch (ArgumentException) { return 1; }
        }

        internal static void Save(string directory, int speed)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, File_), temp = path + ".tmp";
            File.WriteAllText(temp, speed == 2 ? "2" : "1");
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
