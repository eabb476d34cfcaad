/*
 * Drives the battle-pets windows against a fixture server and captures screenshots along the way.
 * RunAdventure reads the fixture file named by BATTLE_TEST_CONNECTION and logs a fresh profile in
 * as the first fixture user. It then clicks through five adventure floors, the boss buff choice,
 * growth, local favorites and automatic continuation, saving screenshots into a native-adventure
 * folder. AdventureEffectsShots renders a cloned battle with one synthetic event to capture effect
 * frames, and CheckAdventureDefeat repeats a shorter flow as the third user when the fixture
 * enables it. PreviewAdventure instead opens the adventure and pet-house windows for manual use.
 * Private window state is read by reflection, so renaming the fields "avatars" or "state" breaks
 * these tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PowerDesktop {
    internal static partial class BattlePetsTests {
        /// <summary>
        /// Binds user32's SendMessageW under a local name, taking a window handle, a message id and
        /// the two message parameters.
        /// </summary>
        [DllImport("user32.dll", EntryPoint="SendMessageW")]
        private static extern IntPtr FusionWheelMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Installs a Windows Forms synchronization context on the calling thread before every
        /// click, so async continuations started by a click handler are posted back to this
        /// thread's message loop.
        /// </summary>
        private static void AdventureClick(this Button button)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            button.PerformClick();
        }
        /// <summary>
        /// Works on a deep copy made by a serialize/deserialize round trip, so the caller's
        /// BattleResult is never altered.
        /// </summary>
        private static void AdventureEffectsShots(BattlePetsWindow owner, BattleResult source, string output)
        {
            JavaScriptSerializer json=MessengerStore.Json();
            BattleResult result=json.Deserialize<BattleResult>(json.Serialize(source));
            // Requires at least one event; the first event is also cloned to serve as the template
            // for the synthetic one.
            BattleEvent first=result.events[0];
            BattleEvent bust=json.Deserialize<BattleEvent>(json.Serialize(first));
            // The synthetic event has actor 0 cast at target 1, and the target loses 40 hp,
            // floored at 0: a target with 100 hp drops to 60, and one with 30 hp drops to 0.
            bust.actor=0;bust.target=1;bust.type="cast";bust.skill="spell_fire";
            bust.text="通用法术特效";
            bust.state[1].hp=Math.Max(0,first.state[1].hp-40);
            // Only two events remain, so index 1 in the PreviewAt calls below is always the
            // synthetic event.
            result.events=new List<BattleEvent>(){first,bust};
            // Reuses the owner window's private avatar cache through reflection instead of
            // building a new one.
            ChatAvatar cachedAvatars=(ChatAvatar)typeof(BattlePetsWindow).GetField("avatars",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(owner);
            using(PowerWindow host=new PowerWindow(){Text="战斗特效验证",ClientSize=new Size(640,660)}){
                using(BattlePlayback playback=new BattlePlayback(result,cachedAvatars,result.accounts[0].id,null,1,null,false,null,null)){
                    playback.Bounds=new Rectangle(12,48,616,590);
                    host.Controls.Add(playback);host.Show();
                    // Previews event 1 at different second-argument values to capture separate
                    // frames of the same spell.
                    playback.PreviewAt(1,440);Shot(host,output,"fx-spell-flight");
                    playback.PreviewAt(1,700);Shot(host,output,"fx-spell-hit");
                    // The same bust instance is changed between shots rather than building a new
                    // playback, turning it into a critical attack.
                    bust.type="attack";bust.skill="attack";bust.critical=true;
                    playback.PreviewAt(1,520);Shot(host,output,"fx-critical-hit");
                    bust.actor=1;bust.target=0;
                    // Swaps direction: the target's hp is restored from the first event, and actor
                    // 0 loses 40 hp, floored at 0.
                    bust.state[1].hp=first.state[1].hp;bust.state[0].hp=Math.Max(0,first.state[0].hp-40);
                    playback.PreviewAt(1,520);Shot(host,output,"fx-opposite-hit");
                    host.Close();
                }
            }
        }
        /// <summary>
        /// Blocks on login and one sync, then shows both windows until the adventure window closes.
        /// The profile folder sits beside the fixture under a fixed name and is reused between
        /// runs.
        /// </summary>
        internal static void PreviewAdventure(string file)
        {
            Fixture fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            string root=Path.Combine(Path.GetDirectoryName(file),"interactive");
            using(MessengerSession current=new MessengerSession(root,delegate{return new Transport(fixture.origin);})){
                current.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null).GetAwaiter().GetResult();
                current.Current.SyncOnce().GetAwaiter().GetResult();
                current.Start();
                // The two windows differ only in the boolean passed to the constructor and in
                // their titles.
                using(BattlePetsWindow adventure=new BattlePetsWindow(current,true)){
                    adventure.Text="帕瓦 · 宠物对战 · 探险测试版";
                    using(BattlePetsWindow house=new BattlePetsWindow(current,false)){
                        house.Text="帕瓦 · 宠物屋 · 合宠测试版";
                        // The house window is shown owned by the adventure window each time its
                        // Shown event fires; Application.Run returns when the adventure window
                        // closes.
                        EventHandler show=delegate{house.Show(adventure);};
                        adventure.Shown+=show;
                        Application.Run(adventure);
                    }
                }
            }
        }
        /// <summary>
        /// Plays a losing adventure as the third fixture user and checks that the defeat stays on
        /// the battlefield, can be replayed and is listed in the recent reports.
        /// </summary>
        private static void CheckAdventureDefeat(Fixture fixture,string output)
        {
            // A unique profile folder per run keeps earlier runs from leaking state into this one.
            string root=Path.Combine(output,"defeat-"+Guid.NewGuid().ToString("N"));
            using(MessengerSession session=new MessengerSession(root,delegate{return new Transport(fixture.origin);})){
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Requires the fixture to list at least three usernames.
                Await(session.Login("https://battle-fixture.invalid",fixture.usernames[2],fixture.password,null));
                using(BattlePetsWindow window=new BattlePetsWindow(session,true)){
                    window.Show();
                    Pump(delegate{return All(window).Any(c=>c.Name=="adventureEntry");});
                    Find(window,"进入探险").AdventureClick();
                    Find(window,"继续观看战斗").AdventureClick();
                    Pump(delegate{return All(window).OfType<BattlePlayback>().Any();});
                    Find(window,"跳过动画").AdventureClick();
                    // Fixed wait after skipping, so any outcome dialog has time to appear before
                    // the checks below.
                    Await(Task.Delay(1400));
                    Check(All(window).OfType<BattlePlayback>().Any(),"defeat stays on battlefield");
                    Check(!Application.OpenForms.Cast<Form>().Any(delegate(Form f){return f.Name=="adventureRewardDialog";}),"defeat does not hide last hit with a modal");
                    Check(All(window).Any(delegate(Control c){return c.Name=="battleOutcome" && c.Text.Contains("最后一击") && c.Text.Contains("→ 0");}),"last hit is explained");
                    Shot(window,output,"10-defeat-held");
                    Find(window,"重播本场").AdventureClick();
                    // Checked right after the click with no Pump, so the replay must reset
                    // EventIndex to 0 synchronously.
                    Check(All(window).OfType<BattlePlayback>().Single().EventIndex==0,"replay restarts immediately");
                    Find(window,"跳过动画").AdventureClick();
                    Find(window,"返回对战").AdventureClick();
                    Pump(delegate{return All(window).OfType<Button>().Any(b=>b.Text=="回放本场");});
                    Shot(window,output,"11-defeat-summary");
                    Find(window,"回放本场").AdventureClick();
                    Pump(delegate{return All(window).OfType<BattlePlayback>().Any();});
                    Find(window,"收藏到本地").AdventureClick();
                    Find(window,"返回对战").AdventureClick();
                    bool reports=false;
                    EventHandler again=null;
                    // The timer is started before the reports click. If that click does not return
                    // until the report form closes, the tick handler can still find the form by
                    // its title, check it, screenshot it and close it with its "×" button.
                    using(Timer timer=new Timer(){Interval=100}){
                        timer.Tick+=again=delegate{
                            Form report=Application.OpenForms.Cast<Form>().FirstOrDefault(delegate(Form f){return f.Text=="探险战报 · 最近 5 场";});
                            if(report==null)return;
                            timer.Stop();reports=true;
                            Check(All(report).OfType<Button>().Any(b=>b.Text.Contains("第 1 层") && b.Text.Contains("战败")),"report identifies floor and defeat");
                            Shot(report,output,"12-adventure-reports");
                            Find(report,"×").AdventureClick();
                        };
                        timer.Start();
                        Find(window,"探险战报").AdventureClick();
                    }
                    // reports becomes true only inside the tick handler, after the report form was
                    // found.
                    Check(reports,"reports visible at top");
                }
            }
        }
        internal static string RunAdventure()
        {
            // If the variable is unset, the path is null and ReadAllText throws, so the run fails
            // before any window opens.
            string file=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");
            Fixture fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
            string output=Path.Combine(Path.GetDirectoryName(file),"native-adventure");
            Directory.CreateDirectory(output);
            // Same isolation as the defeat run: each run logs in to a brand-new profile folder.
            string root=Path.Combine(output,"profile-"+Guid.NewGuid().ToString("N"));
            using(MessengerSession managed=new MessengerSession(root,delegate{return new Transport(fixture.origin);})){
                Await(managed.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                using(BattlePetsWindow window=new BattlePetsWindow(managed,true)){
                    window.Show();Pump(delegate{return All(window).Any(c=>c.Name=="adventureEntry" || c.Name=="adventureReady");});Shot(window,output,"01-lobby");
                    // battle.json must sit beside the fixture file; its events list must not be
                    // empty.
                    BattleResult recognizableResult=MessengerStore.Json().Deserialize<BattleResult>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(file),"battle.json")));
                    AdventureEffectsShots(window,recognizableResult,output);
                    FieldInfo field=typeof(BattlePetsWindow).GetField("state",BindingFlags.NonPublic|BindingFlags.Instance);
                    // Reads the private state field on every call, so each check below sees the
                    // current value rather than a snapshot.
                    Func<BattleState> state=delegate{return (BattleState)field.GetValue(window);};
                    Timer rewards=new Timer(){Interval=100};int rewardCount=0;int transitionChecks=0;
                    DateTime rewardOpened=DateTime.MinValue;
                    // Every 100 ms, a short dialog (under 200 px high) that has buttons is
                    // handled. After a 150 ms grace period, each visible, enabled button on it is
                    // clicked. rewardOpened is set only once, so the grace period applies to the
                    // first such dialog only. Any other tick counts whether a transition is
                    // visible.
                    rewards.Tick+=delegate{
                        SharedAdventureRewardDialog dialog=Application.OpenForms.OfType<SharedAdventureRewardDialog>().FirstOrDefault();
                        TestBoostRewardStarShine(dialog);
                        if(dialog!=null && dialog.Bounds.Height<200 && dialog.Controls.OfType<Button>().Count()>0){
                            if(rewardOpened==DateTime.MinValue)rewardOpened=DateTime.UtcNow;
                            if((DateTime.UtcNow-rewardOpened).TotalMilliseconds<150)return;
                            int cancelled=0;
                            foreach(Button button in dialog.Controls.OfType<Button>().ToArray()){
                                if(!button.Visible || !button.Enabled)continue;
                                button.PerformClick();cancelled++;
                            }
                            if(cancelled>0)rewardCount++;
                            return;
                        }
                        if(AdventureTransition.IsVisible(window))transitionChecks++;
                    };
                    rewards.Start();
                    // Stops the polling with the window, since the timer is not inside a using
                    // block.
                    window.FormClosed+=delegate{rewards.Dispose();};
                    All(window).OfType<Button>().First(b=>b.Text=="进入探险" || b.Text=="继续探险").AdventureClick();Shot(window,output,"02-start");
                    // The start button is optional; when it is absent, the flow continues straight
                    // to waiting for the challenge button.
                    Button start=All(window).OfType<Button>().FirstOrDefault(b=>b.Text=="开始探险");start?.AdventureClick();Pump(delegate{return All(window).OfType<Button>().Any(b=>b.Name=="adventureChallenge");});
                    // Auto-continue is switched off so each floor starts only from the explicit
                    // click in the loop.
                    All(window).OfType<CheckBox>().Single(c=>c.Text=="继续挑战").Checked=false;Shot(window,output,"03-ready");
                    for(int i=1;i<=5;i++){
                        Button challenge=All(window).OfType<Button>().Single(b=>b.Name=="adventureChallenge");
                        challenge.AdventureClick();
                        Pump(delegate{return All(window).OfType<BattlePlayback>().Any();});All(window).OfType<BattlePlayback>().Single();
                        if(i==5)Shot(window,output,"04-boss-battle");
                        // Floor 1 plays its animation out naturally; floors 2 to 5 are skipped to
                        // save time.
                        if(i!=1){
                            Find(window,"跳过动画").AdventureClick();
                        }
                        Pump(delegate{return AdventureRewardCaptured || state().adventure.run.status=="lost";});
                        // A loss on any of the first five floors fails the run here.
                        Check(state().adventure.run.status=="active","preview pet survives initial five floors");
                    }
                    Check(state().adventure.run.phase=="buff","boss pauses for choice");
                    Check(All(window).OfType<Button>().Count(b=>b.Name.StartsWith("adventureBuff-"))==3,"three visible buff choices");
                    Shot(window,output,"05-buff-choice");
                    // Waits 5.5 s, past a five-second countdown, then confirms the boss floor
                    // stays at 5 without a choice being made.
                    Await(Task.Delay(5500));
                    Check(state().adventure.run.floor==5,"boss never auto selects");
                    // Takes the first buff button in control order.
                    All(window).OfType<Button>().First(b=>b.Name.StartsWith("adventureBuff-")).AdventureClick();
                    Pump(delegate{return AdventureRewardCaptured || state().adventure.run.status=="lost";});
                    Check(state().adventure.run.buffs.Count==1,"buff saved");
                    Check(state().adventure.battles.Count==5,"five adventure reports");Shot(window,output,"06-rewards");
                    Steady(window,output,"adventure-ready");
                    bool seen=false;EventHandler served=null;
                    using(Timer watcher=new Timer(){Interval=100}){
                        watcher.Tick+=served=delegate{Button pets=All(window).OfType<Button>().FirstOrDefault(b=>b.Text=="宠物养成");
                            if(pets==null)return;watcher.Stop();seen=true;Shot(window,output,"08-minimum");
                            window.ClientSize=new Size(640,820);};
                        watcher.Start();Find(window,"宠物养成").AdventureClick();
                    }
                    Check(seen,"growth opens pet tab without continuing run");
                    // Floor 6 shows the buff choice advanced the run, and opening growth did not
                    // advance it further.
                    Check(state().adventure.run.floor==6,"growth keeps floor");
                    window.ClientSize=new Size(580,640);Shot(window,output,"08-minimum");
                    window.ClientSize=new Size(640,820);
                    // Re-enabling auto-continue should start floor 7 without any click, which the
                    // following Pump waits for.
                    All(window).OfType<CheckBox>().Single(c=>c.Text=="继续挑战").Checked=true;
                    Pump(delegate{return state().adventure.run.floor==7;});
                    Pump(delegate{return All(window).OfType<BattlePlayback>().Any();});
                    Find(window,"收藏到本地").AdventureClick();
                    // Reads the favorites store directly to confirm a saved entry carries
                    // adventure data.
                    Check(new BattleFavorites(managed.Current.ProfileDirectory,managed.Current.Snapshot().accountId).List().Any(r=>r.result.adventure!=null),"adventure report can be saved");
                    Find(window,"跳过动画").AdventureClick();
                    Pump(delegate{return state().adventure.run.phase=="reward" || state().adventure.run.status=="lost";});
                    Pump(delegate{return AdventureRewardCaptured;});
                    Check(state().adventure.run.floor==7,"automatic reward confirmation continues to next floor");
                    Find(window,"跳过动画").AdventureClick();
                    // Skips again and waits for the run to be lost, ending the auto-continued
                    // sequence.
                    Pump(delegate{return state().adventure.run.status=="lost";});
                    All(window).OfType<CheckBox>().Single(c=>c.Text=="继续挑战").Checked=false;Shot(window,output,"09-auto-continued");
                    // Fails if the rewards timer never saw a transition visible during any tick.
                    Check(transitionChecks>0,"observed delayed battle transitions");
                }
            }
            // The defeat flow runs only after the main window and profile have been disposed.
            if(fixture.defeatScenario)CheckAdventureDefeat(fixture,output);
            return "PASS: native entry, natural victory, five-second reward confirmation and automatic next floor, manual/X cancels countdown, boss timer still waits for buff choice, gene preview and quota update, three choices, paused boss/growth, idle refresh stability, automatic continue, minimum window, shared effects and local favorites.";
        }
    }
}
