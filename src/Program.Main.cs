using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// The start of PowerDesktop.exe. Self-tests and asset checks run and exit before the
    /// single-instance mutex is taken; everything else starts the pet window.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The install folder: the exe, assets/, the portable settings and the test fixtures.
        /// </summary>
        internal static string Root = AppDomain.CurrentDomain.BaseDirectory;
        internal static string Assets { get { return Path.Combine(Root, "assets"); } }

        /// <summary>
        /// `--self-test NAME [ARG...]` runs one suite, prints its PASS line and exits 0, or prints
        /// the failure and exits 1. Preview entries take the output path as their argument.
        /// </summary>
        internal static readonly Dictionary<string, Func<string[], string>> Suites = new Dictionary<string, Func<string[], string>>
        {
            { "brain", a => BrainTests.Run() },
            { "hammer-behavior", a => HammerBehaviorTests.Run() },
            { "dialogue", a => DialogueTests.Run() },
            { "drag-facing", a => DragFacingTests.Run() },
            { "speech", a => SpeechBubbleTests.RunTests() },
            { "sprites", a => WithSprites(s => MovementSpriteTests.Run(s) + "\n" + HopSpriteTests.Run(s, Assets) + "\n" + SpriteMirrorTests.Run(s)) },
            { "renderers", a => WithSprites(s => { using (SleepRenderer sleep = new SleepRenderer(s)) using (HammerRenderer hammer = new HammerRenderer(Assets, s)) using (HammerV2Renderer v2 = new HammerV2Renderer(Assets, s)) using (HammerSpinRenderer spin = new HammerSpinRenderer(Assets, s)) return sleep.RunTests() + "\n" + hammer.RunTests() + "\n" + v2.RunTests() + "\n" + spin.RunTests(); }) },
            { "garden-main", a => GardenMainTests.Run() },
            { "garden-catalog", a => GardenCatalogTests.Run() },
            { "garden-fertilizer-wire", a => { GardenFertilizerTests.Wire(a[0]).GetAwaiter().GetResult(); return "PASS: " + a[0]; } },
            { "messenger-session", a => MessengerSessionTests.Run() },
            { "messenger", a => MessengerTests.Run() },
            { "emoji-picker", a => EmojiPickerTests.Run() },
            { "chat-switch", a => { ChatSwitchTests.Run(); return "PASS: chat switching"; } },
            { "chat-boss", a => ChatBossTests.Run() },
            { "chat-refresh", a => ChatRefreshTests.Run() },
            { "gift-cards", a => { GiftCardTests.Run(); return "PASS: gift and poker cards"; } },
            { "group-chat", a => GroupChatTests.Run() },
            { "chat-battle-invite", a => ChatBattleInviteTests.Run() },
            // The battle suites read their fixture from BATTLE_TEST_CONNECTION (BATTLE_FX_TEST_ROOT for effects).
            { "battle-run", a => BattlePetsTests.Run() },
            { "battle-management", a => BattlePetsTests.RunManagement() },
            { "battle-hatch", a => BattlePetsTests.RunHatchResult() },
            { "battle-batch", a => BattlePetsTests.RunBatch() },
            { "battle-catalog", a => BattlePetsTests.RunCatalog() },
            { "battle-fusion", a => BattlePetsTests.RunFusion() },
            { "battle-inventory", a => BattlePetsTests.RunInventory() },
            { "battle-controls", a => BattlePetsTests.RunControls() },
            { "battle-performance", a => BattlePetsTests.RunPerformance() },
            { "battle-dispatch", a => BattlePetsTests.RunDispatch() },
            { "battle-kof", a => BattlePetsTests.RunKof() },
            { "battle-cues", a => BattlePetsTests.RunCues() },
            { "battle-effects", a => BattlePetsTests.RunEffectsPerformance() },
            { "battle-wild", a => BattlePetsTests.RunWild() },
            { "battle-adventure", a => BattlePetsTests.RunAdventure() },
            { "battle-wheel", a => BattlePetsTests.RunWheel() },
            { "update-download", a => UpdateDownloadTests.Run(a[0]) },
            { "speech-native", a => SpeechBubbleTests.RunNativeTests() },
            { "preview-sprites", a => WithSprites(s => { s.Preview(a[0]); SpriteMirrorTests.Preview(s, Path.ChangeExtension(a[0], ".mirror.png")); return a[0]; }) },
            { "preview-renderers", a => WithSprites(s => { using (SleepRenderer sleep = new SleepRenderer(s)) using (HammerRenderer hammer = new HammerRenderer(Assets, s)) using (HammerV2Renderer v2 = new HammerV2Renderer(Assets, s)) using (HammerSpinRenderer spin = new HammerSpinRenderer(Assets, s)) { sleep.Preview(Path.Combine(a[0], "sleep.png")); hammer.Preview(Path.Combine(a[0], "hammer.png")); v2.Preview(Path.Combine(a[0], "hammer-v2.png")); spin.Preview(Path.Combine(a[0], "hammer-spin.png")); } return a[0]; }) },
            { "preview-speech", a => { SpeechBubbleTests.RenderPreview(a[0]); return a[0]; } },
        };

        [STAThread]
        private static int Main(string[] args)
        {
            Native.EnableDpi();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The new version, started by the update helper, marks itself healthy and then
                // runs as the pet (without the launch recovery below: its helper holds the job).
                bool health = args.Length == 3 && args[0] == "--update-health";
                if (health) UpdateInstaller.WriteHealth(args);
                if (args.Length == 1 && args[0] == "--verify-assets") return VerifyAssets();
                // The update helper: a copy of this exe in its job folder (UpdateInstaller.Check).
                if (args.Length >= 2 && (args[0] == "--apply-update" || args[0] == "--recover-update")) return UpdateInstaller.RunHelper(args);
                // Logs in from a file {serverUrl, username, password, deviceName} and writes the
                // result beside it.
                if (args.Length == 2 && args[0] == "--login") return MessengerSession.LoginFile(args[1]);
                if (args.Length >= 2 && args[0] == "--self-test") return SelfTest(args[1], args.Skip(2).ToArray());
                // A desktop diagnostic (Windows only) runs inside the live pet window and ends it.
                bool diagnose = args.Length == 3 && args[0] == "--diagnose";
                // A plant shortcut on the desktop opens its plant; a second launch hands it to the
                // running pet and exits.
                bool plant = args.Length == 3 && args[0] == "--garden-plant";
                if (args.Length != 0 && !diagnose && !plant && !health) throw new ArgumentException("未知参数。");
                // An update cut short is rolled back by a recovery helper first; old jobs go.
                if (!health && !UpdateInstaller.RecoverBeforeLaunch(Root)) return 0;
                UpdateInstaller.Cleanup(Root);
                bool createdNew;
                using (Mutex mutex = new Mutex(true, "Local\\PowerDesktop-Pet-v1", out createdNew))
                using (GardenIpc.Claim("Local\\PowerDesktop-Pet-v1", ref createdNew))
                {
                    if (!createdNew) { if (plant) GardenUI.Forward(args[1], args[2]); return 0; }
                    using (PetWindow pet = new PetWindow(Settings.Load(), args)) Application.Run(pet);
                }
                return 0;
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "PowerDesktop-error.log"), error.ToString());
                if (args.Length == 0) MessageBox.Show(error.Message, "帕瓦");
                return 1;
            }
        }

        /// <summary>
        /// The staged update runs this before it is trusted: every asset the pet needs must load.
        /// </summary>
        private static int VerifyAssets()
        {
            try
            {
                WithSprites(s => { new HammerRenderer(Assets, s).Dispose(); new HammerV2Renderer(Assets, s).Dispose(); new HammerSpinRenderer(Assets, s).Dispose(); new SleepRenderer(s).Dispose(); return ""; });
                BossHand.VerifyAssets();
                MessengerMedia.Verify();
                new Icon(Path.Combine(Assets, "power.ico")).Dispose();
                return 0;
            }
            catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }

        private static int SelfTest(string name, string[] arguments)
        {
            Func<string[], string> suite;
            if (!Suites.TryGetValue(name, out suite)) { Console.WriteLine("FAIL " + name + ": 未知测试。"); return 2; }
            try { Console.WriteLine(suite(arguments)); return 0; }
            catch (Exception error) { Console.WriteLine("FAIL " + name + ": " + error); return 1; }
        }

        private static string WithSprites(Func<Sprites, string> run)
        {
            using (Sprites sprites = new Sprites(Assets)) return run(sprites);
        }
    }
}
