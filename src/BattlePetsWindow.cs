/*
 * Drives the pet adventure part of the battle pets window. It renders an entry card, a run page
 * for each run phase, a reports dialog and an enemy skill dialog, and it runs an optional
 * auto-challenge countdown. The countdown is keyed by run id and floor and armed by
 * ArmAdventureCountdown. A 200 ms timer tick fires it once the deadline passes, and only while no
 * blocking flag is set. Both modal dialogs and every non-ready phase stop the countdown first, and
 * the dialogs re-arm it on close. This keeps a tick from launching a challenge while the user is
 * busy elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Media;

namespace PowerDesktop {
internal sealed partial class BattlePetsWindow : PowerWindow {
    private int playbackGeneration;
    private bool loadingPlayback;
    private string fetchingResult;
    /// <summary>
    /// True only while the reports dialog is shown; both the tick guard and ArmAdventureCountdown
    /// refuse to proceed while it is set.
    /// </summary>
    private bool adventureReportsOpen;
    private bool adventureTransition;
    private bool adventurePage;
    private bool adventureAuto;
    private bool adventureGrowing;
    private bool adventureOpening;
    private bool adventureCompleting;
    private readonly System.Windows.Forms.Timer adventureTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// UTC instant after which a tick may challenge; it moves only when the countdown key changes.
    /// </summary>
    private DateTime adventureDeadline;
    /// <summary>
    /// Holds "runId:floor" for the floor the current deadline belongs to; an empty value forces the
    /// next arm to set a fresh deadline.
    /// </summary>
    private string adventureCountdownKey;
    /// <summary>
    /// Rebuilt on every render of a ready run, so it only points at the button currently on screen.
    /// </summary>
    private Button adventureChallenge;
    private BattleDispatchWindow dispatchWindow;
    private string allocationKey;
    private Dictionary<string, int> allocationDraft;
    private readonly MessengerSession session;
    private readonly MessengerClient client;
    private readonly int generation;
    private readonly bool combat;
    private readonly ChatAvatar avatars;
    private readonly FlowLayoutPanel content = new FlowLayoutPanel();
    private readonly Panel navigation = new Panel();
    private readonly Label notice = new Label();
    private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
    private string petShellKey;
    private FlowLayoutPanel petTabs;
    private BattleState state;
    private BattleCatalog catalog;
    private string tab;
    private string petId;
    private string petTab;
    private string skillId;
    private string stateKey;
    private bool busy;
    private bool polling;
    private bool favoritesPage;
    private BattlePlayback playback;
    private string queuedResult;
    private BattleFavorites favorites;
    private void InitAdventure() {
        // The tick only polls the deadline, so a challenge starts up to about 200 ms after the
        // deadline passes.
        adventureTimer.Interval = 200;
        adventureTimer.Tick += async (_, _) => {
            // The null-conditional chain makes a missing adventure or run count as not ready, so
            // the tick simply returns.
            if (!Current || busy || adventureTransition || adventureReportsOpen || adventureGrowing ||
                adventureCompleting || state.adventure?.run?.phase != "ready" ||
                DateTime.UtcNow < adventureDeadline) {
                return;
            }
            // Stop before awaiting, so later ticks cannot start a second challenge while this one
            // is in flight. AdventureFight marks the transition before its first await, which the
            // check above reads.
            adventureTimer.Stop();
            try { await Challenge(true, true); } finally {
                // Re-rendering in finally refreshes the page even if the challenge throws, as long
                // as the window is still current.
                if (Current) Render();
            }
        };
    }
    /// <summary>
    /// Clearing the key means re-arming later restarts a full five seconds, even on the same floor.
    /// </summary>
    private void StopAdventureCountdown() {
        adventureTimer.Stop();
        adventureCountdownKey = "";
    }
    private void ArmAdventureCountdown() {
        AdventureRun run = state == null || state.adventure == null ? null : state.adventure.run;
        // Requiring cleared > 0 means the first floor of a run never starts automatically; the
        // user must challenge it by hand.
        if (!adventureAuto || adventureGrowing || adventureReportsOpen || run == null ||
            run.phase != "ready" || run.status != "active" || run.cleared == 0) return;
        // Re-rendering with an unchanged key keeps the old deadline; e.g. armed at t for run "a"
        // floor 3, a render at t+2 still fires at t+5.
        string key = run.id + ":" + run.floor;
        if (key != adventureCountdownKey) {
            adventureCountdownKey = key;
            adventureDeadline = DateTime.UtcNow.AddSeconds(5);
        }
        // The timer starts even when the deadline is already past; the tick then fires on its next
        // interval.
        adventureTimer.Start();
    }
    /// <summary>
    /// Adds nothing when the service reports no adventure state.
    /// </summary>
    private void AdventureEntry() {
        if (state.adventure == null) {
            return;
        }
        var adventure = state.adventure;
        var panel = Card("宠物探险");
        panel.Name = "adventureEntry";
        panel.Controls.Add(Label("向更深处出发 · 最高纪录 " + adventure.highest + " 层", 26));
        bool active = adventure.run != null && adventure.run.status == "active";
        panel.Controls.Add(Label(active ? ("本轮已通过 " + adventure.run.cleared + " 层") :
            (adventure.fullAvailable ? "今日首轮 · 可获得经验与道具" : "今日首轮已使用 · 后续仅获得 30% 经验"), 26));
        // Switches the page to adventure, leaves favorites, and scrolls back to the top before
        // rendering.
        Button(panel, active ? "继续探险" : "进入探险", () => {
            favoritesPage = false;
            adventurePage = true;
            content.AutoScrollPosition = Point.Empty;
            Render();
        }, true);
    }
    /// <summary>
    /// Assumes a run exists; callers only use it from phases that have one.
    /// </summary>
    private Dictionary<string, object> AdventureBody() =>
        With("runId", state.adventure.run.id);

    /// <summary>
    /// A level line is added only when the level rose, and items are joined with a full-width
    /// space; e.g. xp 120 and Lv.4→5 give two lines.
    /// </summary>
    private string RewardText(AdventureReward reward) {
        if (reward == null) return "";
        string text = reward.petName + " · 经验 +" + reward.xp;
        if (reward.levelAfter > reward.levelBefore) text += "\r\n升级！Lv." + reward.levelBefore + " → " + reward.levelAfter + " · 新增 " + reward.freePoints + " 点可分配属性";
        if (reward.items.Count > 0) text += "\r\n" + string.Join("　", reward.items.Select(i => i.name + " ×" + i.quantity));
        return text;
    }
    /// <summary>
    /// The countdown is stopped while this modal dialog blocks, then re-armed after it closes.
    /// </summary>
    private void AdventureEnemySkills(BattlePet enemy) {
        StopAdventureCountdown();
        using var dialog = new PowerWindow { Text = "敌方技能", ClientSize=new Size(550, 360), StartPosition=FormStartPosition.CenterParent };
        var flow = new BattleFlow { Bounds=new Rectangle(18,55,514,175), AutoScroll=true };
        var detail = new Label { Bounds=new Rectangle(24,240,500,100), ForeColor=PowerTheme.Ink, Text="点击图标查看技能。" };
        foreach (var item in enemy.skills) {
            var skill = catalog.skills.FirstOrDefault(x=>x.id==item.id);
            // Enemy skills missing from the catalog are skipped, so they get no button.
            if (skill == null) continue;
            // Tier 2 skills are drawn as advanced.
            var button=new BattleButton{Text=skill.name, Advanced=item.tier==2, Icon=BattleImages.Load("skills/"+skill.id+".png",48), Size=new Size(94,78), Margin=new Padding(3)};
            button.Click+=(_,_)=>detail.Text=skill.name+"\r\n"+skill.description;
            flow.Controls.Add(button);
        }
        dialog.Controls.AddRange(new Control[]{flow,detail}); dialog.ShowDialog(this);
        ArmAdventureCountdown();
    }
    private void AdventureBuffs(Control parent, List<AdventureBuff> buffs) {
        // An empty list shows a placeholder label instead of an empty row.
        if (buffs.Count == 0) { parent.Controls.Add(Label("暂无本轮增益", 26)); return; }
        var flow = Row(parent);
        foreach (var buff in buffs) {
            var button = new BattleButton { Text=buff.name + (buff.count>1?" ×"+buff.count:""), Icon=BattleImages.Load("skills/"+buff.icon+".png",48), Width=108, Height=80, Margin=new Padding(3) };
            // Amount is a fraction shown as a percent with at most one decimal; 0.15 shows "15",
            // 0.125 shows "12.5".
            button.Click += (_,_) => MessageBox.Show(this, buff.description + " +" + (buff.amount*100).ToString("0.#") + "%\r\n仅本轮探险生效。", buff.name);
            flow.Controls.Add(button);
        }
    }
    /// <summary>
    /// Builds the adventure page from scratch, branching on run phase; every branch except the
    /// default one stops the countdown.
    /// </summary>
    private void AdventureRender() {
        AdventureState adventure=state.adventure;
        if (adventure==null){content.Controls.Add(Label("当前服务尚未开放探险。",26));return;}
        AdventureRun r=adventure.run;
        var heading=Card("宠物探险");heading.Name="adventureHeading";heading.Controls.Add(Label("最高纪录 "+adventure.highest+" / 100 层",26));
        Button(heading,"探险战报",()=>AdventureReports(),true);
        // With no run or an ended run, it shows the last run's summary plus a start panel, then
        // returns before the phase branches.
        if (r==null || r.phase=="ended") {
            StopAdventureCountdown();
            if (r!=null) {
                if (r.status=="lost") { var lost=Card("第 "+r.floor+" 层挑战失败"); if(r.lastBattle!=null)lost.Controls.Add(Label(r.lastBattle.defeatReason,60)); Button(lost,"回放本场",async()=>await Challenge(false,false),true); }
                var report=Card(r.status=="completed"?"百层通关！":r.status=="lost"?"本轮探险结束":"已结束本轮");
                report.Controls.Add(Label("已通过 "+r.cleared+" 层 · 获得经验 "+r.totalXp,26));
                // The label height grows by 25 per three items, with a minimum of 50; 7 items give
                // (7/3+1)*25 = 75.
                if(r.items.Count>0)report.Controls.Add(Label(string.Join("　",r.items.Select(i=>i.name+" ×"+i.quantity)),Math.Max(50,(r.items.Count/3+1)*25)));
                AdventureBuffs(report,r.finalBuffs);
                if(r.pendingItems.Count>0)Button(report,"领取暂存奖励",async()=>await Send("adventure-claim",AdventureBody()),true);
            }
            var pet=state.pets.FirstOrDefault(p=>p.id==state.selected);var box=Card("准备出发");
            if(pet!=null){Picture(box,pet.species);box.Controls.Add(Label(pet.name+" · "+BattlePetArt.Origin(pet)+"  Lv."+pet.level+" · "+BattlePetArt.Quality(pet.quality),26));}else box.Controls.Add(Label("请先在宠物屋选择一只宠物。",26));
            box.Controls.Add(Label(adventure.fullAvailable?"今日首轮 · 经验与道具奖励":"仅经验 · 本轮获得 30% 经验，不掉落道具",35));
            box.Controls.Add(Label("每轮从第 1 层出发，失败结束本轮。",25));
            // Starting is enabled only with a selected pet and when the previous run left no
            // pending items.
            var row=Row(box);Button(row,"宠物养成",async()=>await AdventureGrowth(),true); Button(row,"开始探险",async()=>await Challenge(true,false),pet!=null&&(r==null||r.pendingItems.Count==0));
            return;
        }
        heading.Controls.Add(Label((r.mode=="full"?"全额奖励":"仅经验")+" · 第 "+r.floor+" / 100 层",26));
        if(r.phase=="battle"){
            StopAdventureCountdown();
            heading.Controls.Add(Label("本场战斗已就绪，可继续观看。",26));Button(heading,"继续观看战斗",async()=>await OpenAdventureResult(r.battleId,true),true);
        } else if(r.phase=="wild") {
            StopAdventureCountdown();
            var panel=Card("发现野生宠物");
            panel.Controls.Add(WildEncounterControl(r.wildEncounter,Math.Max(360,panel.Width-30),null));
            Button(panel,"整理宠物背包",async()=>await AdventureGrowth(),true);
        } else if(r.phase=="reward") {
            StopAdventureCountdown();
            var panel=Card("奖励暂存");panel.Controls.Add(Label("背包已满，请先使用道具，再领取本场奖励。",42));
            Button(panel,"宠物养成",async()=>await AdventureGrowth(),true);
            Button(panel,"领取奖励",async()=>await Send("adventure-claim",AdventureBody()),true);
        } else if(r.phase=="buff") {
            StopAdventureCountdown();
            var reward=Card("首领已击败 · 第 "+r.cleared+" 层");reward.Controls.Add(Label(RewardText(r.lastReward),80));
            var choice=Card("选择本轮增益 · 三选一");choice.Controls.Add(Label("仅在本轮探险中生效。",26));
            var row=Row(choice);int width=Math.Max(130,(content.ClientSize.Width-90)/3);
            foreach(var buff in r.offers){
                var button=new AdventureChoice(buff){Name="adventureBuff-"+buff.id,Size=new Size(width,205),Margin=new Padding(3)};
                button.Click+=async(_,_)=>await Send("adventure-buff",With("runId",r.id,"buff",buff.id));row.Controls.Add(button);
            }
            AdventureBuffs(Card("已获得的增益"),r.buffs);
        } else {
            var ours=state.pets.FirstOrDefault(p=>p.id==state.selected);
            content.Controls.Add(new AdventureArena(ours,r.enemy){Width=content.ClientSize.Width-26,Height=250,Margin=new Padding(0,0,0,12)});
            if(r.lastReward!=null)Card("第 "+r.cleared+" 层已通过").Controls.Add(Label(RewardText(r.lastReward),r.lastReward.levelAfter>r.lastReward.levelBefore?68:46));
            var row=Row(content);
            Button(row,"宠物养成",async()=>await AdventureGrowth(),true);
            if(r.enemy!=null) Button(row,"敌方技能",()=>AdventureEnemySkills(r.enemy),true);
            // Toggling arms or stops the countdown immediately, then re-renders so the page
            // matches the flag.
            var auto = new CheckBox{ Text="继续挑战", Checked=adventureAuto, Width=110, Height=34, Margin=new Padding(10,3,0,0) };
            auto.CheckedChanged += (_,_) => {
                adventureAuto = auto.Checked;
                if (adventureAuto) ArmAdventureCountdown(); else StopAdventureCountdown();
                Render();
            };
            row.Controls.Add(auto);
            adventureChallenge=new BattleButton{Name="adventureChallenge",Text="挑战第 "+r.floor+" 层",Primary=true,Width=content.ClientSize.Width-28,Height=42,Margin=new Padding(0,0,0,12)};
            adventureChallenge.Click+=async(_,_)=>await Challenge(false,false);content.Controls.Add(adventureChallenge);
            AdventureBuffs(Card("本轮增益"),r.buffs);
            ArmAdventureCountdown();
        }
        // Shown for any active run that reached the phase branches, since ended runs returned
        // earlier.
        if(r.status=="active")Button(Card(""),"结束本轮",AdventureAbandon,true);
    }
    private void AdventureReports() {
        // The flag blocks ticks during the dialog. Finally clears it and re-arms only when the
        // window is current, no playback is shown and no result is opening.
        StopAdventureCountdown();adventureReportsOpen=true; try{using var dialog=new PowerWindow{Text="探险战报 · 最近 5 场",ClientSize=new Size(530,510),StartPosition=FormStartPosition.CenterParent};var flow=new BattleFlow{Bounds=new Rectangle(18,55,494,435),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};dialog.Controls.Add(flow);
        // Created is Unix milliseconds shown in local time; each button's handler opens its own
        // report id as a replay.
        foreach(var item in state.adventure.battles){string id=item.id;var b=new BattleButton{Name="adventureReport-"+id,Text="第 "+item.floor+" 层 · "+item.outcome+" · "+item.opponent,Detail=DateTimeOffset.FromUnixTimeMilliseconds(item.created).LocalDateTime.ToString("MM-dd HH:mm")+" · "+item.rounds+" 回合 · 点击回放",Size=new Size(467,72),Margin=new Padding(0,0,0,8)};b.Click+=async(_,_)=>await OpenAdventureResult(id,false);flow.Controls.Add(b);}
        // Shows a placeholder when there are no battles.
        if(state.adventure.battles.Count==0)flow.Controls.Add(new Label{Text="暂无战报",Size=new Size(450,32)});dialog.ShowDialog(this);}finally{adventureReportsOpen=false;if(Current && playback==null && !adventureOpening) ArmAdventureCountdown();}
    }
    /// <summary>
    /// Keeps one non-modal dispatch window, recreating it only when it is absent or disposed,
    /// otherwise bringing it forward.
    /// </summary>
    private void OpenDispatch() {
        if (dispatchWindow == null || dispatchWindow.IsDisposed) {
            dispatchWindow = new BattleDispatchWindow(session);
            dispatchWindow.Show(this);
        } else {
            dispatchWindow.Activate();
        }
    }
    /// <summary>
    /// Returns false for species not in the catalog; otherwise a skill counts only if a birth entry
    /// with its id is marked required.
    /// </summary>
    private bool IsTalent(string speciesId, string skillId) {
        var species = catalog.species.FirstOrDefault(s => s.id == speciesId);
        return species != null && species.birth.Any(s => s.id == skillId && s.required);
    }
}
}
