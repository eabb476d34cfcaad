/*
 * Covers the battle-pet part of the desktop client: window handling, display labels, data classes
 * filled from server JSON, and the timing math for battle replays. BattlePetsUI keeps one
 * pet-house window and one battle window, creates each on first use, and reuses it until it is
 * disposed. The data classes use public lowercase fields that JavaScriptSerializer fills by JSON
 * key. BattlePerspective copies a result through that serializer and swaps sides so the viewing
 * account is side 0. BattleMotion turns an event plus elapsed milliseconds into a fighter pose and
 * an animated health value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// Static helpers shared by the pet windows: asset path, display labels, error text and the
    /// base request body.
    /// </summary>
    internal static class BattlePetArt
    {
        internal static string Root
        {
            // The asset folder sits under Program.Root, so it moves with the program's root
            // folder.
            get { return Path.Combine(Program.Root, "assets", "battle-pets"); }
        }

        internal static Bitmap Portrait(string species)
        {
            return BattleImages.ScenePortrait(species);
        }
        internal static string Origin(BattlePet p)
        {
            // Only the exact value "wild" gets the wild label; every other value, including null,
            // gets the second label.
            return p.origin == "wild" ? "野生" : "宝宝";
        }
        internal static string Quality(string q)
        {
            // Matches three quality keys exactly; anything else, including null or an unknown key
            // such as "green", falls through to the white label.
            return q == "gold" ? "金色" : q == "purple" ? "紫色" : q == "blue" ? "蓝色" : "白色";
        }
        internal static string Error(Exception e)
        {
            // The `as` cast yields null for any other exception type and for a null exception, and
            // both then switch on the empty string.
            MailApiException api = e as MailApiException;
            // Only MailApiException codes are mapped; a code that matches no case, including a
            // null code, reaches the default message.
            switch (api == null ? "" : api.Code)
            {
                case "pet_reset_changed":
                    return "宠物数据已变化，或客户端版本过旧，请重新打开洗宠预览。";
                case "wild_changed":
                    return "这只野生宠物已处理，请刷新。";
                case "wild_limit":
                    return "今日收留次数已用完，可选择放走。";
                case "pet_capacity":
                    return "宠物背包已满，请先放生或合宠腾出空位。";
                case "pet_dispatched":
                    return "这只宠物正在派遣中。";
                case "dispatch_full":
                    return "派遣队伍已满，请先领取完成的任务。";
                case "dispatch_already_started":
                    return "这个任务今天已派遣。";
                // Both a day change and a missing task mean the daily task list moved, so they
                // share one refresh message.
                case "dispatch_day_changed":
                case "dispatch_task_missing":
                    return "每日任务已刷新，请重新选择。";
                case "dispatch_job_missing":
                    return "这份奖励已领取，请刷新。";
                case "dispatch_not_ready":
                    return "派遣尚未完成。";
                case "invalid_formation":
                    return "请选择 1–3 只不同的宠物，并确认出场顺序。";
                case "invalid_pet_name":
                    return "名字需要 1–7 个字，不能包含换行或隐藏字符。";
                case "pet_name_changed":
                    return "宠物名字已变化，请关闭后重新确认。";
                case "release_confirmation_required":
                    return "请输入“你快滚吧”后确认放生。";
                case "pet_in_adventure":
                    return "这只宠物正在探险，请先结束本轮或更换上阵宠物。";
                case "points_not_allocated":
                    return "没有可重置的已分配点数。";
                case "allocation_changed":
                    return "宠物属性已变化，请重新预览后保存。";
                case "fusion_changed":
                    return "双亲数据已改变，请重新预览后合宠。";
                case "adventure_day_changed":
                    return "次数已刷新，请重新开始。";
                case "adventure_active":
                    return "请先结束当前探险，再开始新的对战。";
                case "adventure_battle":
                    return "请先看完当前战斗，再进行养成。";
                case "adventure_changed":
                    return "探险进度已更新，请刷新后继续。";
                case "adventure_ended":
                    return "本轮探险已结束。";
                case "wheel_exhausted":
                    return "今日次数已用完，明天再来。";
                case "wheel_changed":
                    return "次数已刷新，请重新抽奖。";
                case "gene_limit":
                    return "这只宠物今年的资质药使用次数已用完。";
                case "aptitude_capped":
                    return "这项资质已达到上限。";
                case "growth_capped":
                    return "成长已达到上限。";
                case "egg_capacity":
                    return "宠物蛋已满，请先孵化一些。";
                case "inventory_full":
                    return "背包已满。";
                case "pet_required":
                    return "请先孵化并选择出战宠物。";
                case "operations_required":
                    return "本阶段这项培养的次数已用完。";
                case "item_required":
                    return "道具数量不足。";
                case "item_limit":
                    return "道具使用次数已达上限。";
                case "egg_not_active":
                    return "当前宠物蛋不可培养。";
                case "egg_not_ready":
                    return "孵化尚未完成。";
                case "battle_busy":
                    return "请先结束正在进行的匹配或邀请。";
                case "formation_changed":
                    return "我方出战宠物已改变，请重新确认后应战。";
                case "invite_closed":
                    return "邀请已处理或过期。";
                case "skill_known":
                    return "已有同级或更高级技能，未消耗技能书。";
                case "points_required":
                    return "可分配点数不足。";
                case "incubator_full":
                    return "请先领取当前孵化的宠物。";
                case "level_cap":
                    return "宠物已达到等级上限。";
                // Catch-all for unknown codes and for exceptions that are not API errors.
                default:
                    return "操作未完成，请刷新重试。";
            }
        }
        internal static Dictionary<string, object> Body()
        {
            // Each call creates a new dictionary with a fresh random GUID under "requestId", so
            // two bodies never share an id; callers add their own fields to it.
            return new Dictionary<string, object> { { "requestId", Guid.NewGuid().ToString() } };
        }
    }

    /// <summary>
    /// Opens, hides and disposes the two pet windows for an owner form, and builds the menu entries
    /// that open them.
    /// </summary>
    internal sealed class BattlePetsUI : IDisposable
    {
        /// <summary>
        /// A factory rather than a stored session, so each Open reads whichever session is current
        /// at that moment.
        /// </summary>
        private readonly Func<MessengerSession> session;
        private readonly Form owner;
        /// <summary>
        /// The house and battle windows start as null, and each is set the first time that mode is
        /// opened.
        /// </summary>
        private BattlePetsWindow house;
        private BattlePetsWindow battle;
        internal BattlePetsUI(Form owner, Func<MessengerSession> session)
        {
            this.owner = owner;
            this.session = session;
        }
        internal void Open(bool combat, string id = null)
        {
            MessengerSession s = session();
            // A missing session or a session with no current account shows a login prompt, and no
            // window is created or shown.
            if (s == null || s.Current == null)
            {
                MessageBox.Show(owner, "请先登录帕瓦信使。");
                return;
            }
            BattlePetsWindow target = combat ? battle : house;
            // A closed form counts as disposed, so closing either window makes the next Open build
            // a new one. An existing window is reused as it is, even if the session has changed
            // since it was created.
            if (target == null || target.IsDisposed)
            {
                // The new window gets the session read at the top of this call, and it is stored
                // in the slot matching the combat flag.
                target = new BattlePetsWindow(s, combat);
                if (combat) { battle = target; } else { house = target; }
                // Showing with the owner keeps the window in front of the owner form and minimizes
                // it along with that form.
                target.Show(owner);
            }
            else
            {
                target.Show();
                target.Activate();
            }
            // The result id is handed over after the window is visible, in both the new and the
            // reused branch; a null or empty id skips it.
            if (!string.IsNullOrEmpty(id)) { target.OpenResult(id); }
        }
        internal void AddMenu(ToolStripItemCollection menu)
        {
            // Each entry calls Open with only the mode flag, so opening from the menu never passes
            // a result id.
            menu.Add("宠物屋", null, delegate { Open(false); });
            menu.Add("宠物对战", null, delegate { Open(true); });
        }
        /// <summary>
        /// Hides without disposing, so a later Open shows the same window again with its state
        /// kept.
        /// </summary>
        internal void Hide()
        {
            if (house != null) { house.Hide(); }
            if (battle != null) { battle.Hide(); }
        }
        public void Dispose()
        {
            // The fields are not cleared afterwards, but Open's IsDisposed check replaces a
            // disposed window if it is called again.
            if (house != null) { house.Dispose(); }
            if (battle != null) { battle.Dispose(); }
        }
    }

    /// <summary>
    /// Fixed 100×92 control that draws the egg art in its top 100×86 area and leaves a 6-pixel
    /// strip below.
    /// </summary>
    internal sealed class EggPicture : Control
    {
        private readonly BattleEgg egg;
        private readonly Bitmap art;
        internal EggPicture(BattleEgg egg)
        {
            this.egg = egg;
            Size = new Size(100, 92);
            DoubleBuffered = true;
            // The bitmap is built once here and owned by this control, which disposes it. If it is
            // null, painting draws nothing.
            art = BattleImages.Egg(egg, 100, 86);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (art != null) { e.Graphics.DrawImage(art, new Rectangle(0, 0, 100, 86)); }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && art != null) { art.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Caption text in the top 20 pixels and a 7-pixel bar starting at y 26. Setting Fraction or
    /// Caption does not repaint by itself.
    /// </summary>
    internal sealed class BattleProgress : Control
    {
        internal double Fraction;
        internal string Caption = "";
        internal BattleProgress()
        {
            DoubleBuffered = true;
            Height = 36;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Caption, Font, new Rectangle(0, 0, Width, 20), PowerTheme.Muted);
            using (SolidBrush back = new SolidBrush(PowerTheme.Rose))
            using (SolidBrush bar = new SolidBrush(PowerTheme.Accent))
            {
                e.Graphics.FillRectangle(back, 0, 26, Width, 7);
                // Fraction is clamped to [0,1] when drawn: with Width 200, 0.35 fills 70 pixels,
                // 1.4 fills all 200, and a negative value fills none.
                e.Graphics.FillRectangle(bar, 0, 26, (int)(Width * Math.Max(0, Math.Min(1, Fraction))), 7);
            }
        }
    }

    /// <summary>
    /// Pet record mapped from JSON by field name. When an instance is constructed, its collections
    /// start empty instead of null, and visualScale starts at 1.
    /// </summary>
    internal sealed class BattlePet
    {
        public string id;
        public string species;
        public string name;
        public string quality;
        public string origin;
        public string allocationRevision;
        public int level;
        public int experience;
        public int nextExperience;
        public int freePoints;
        public bool fusionTest;
        public double growth;
        public double visualScale = 1;
        public Dictionary<string, BattleGenePreview> genePreviews = new Dictionary<string, BattleGenePreview>();
        public Dictionary<string, int> points = new Dictionary<string, int>();
        public Dictionary<string, int> allocated = new Dictionary<string, int>();
        public Dictionary<string, int> innateAllocated = new Dictionary<string, int>();
        public Dictionary<string, int> aptitudes = new Dictionary<string, int>();
        public Dictionary<string, int> stats = new Dictionary<string, int>();
        public List<BattleSkill> skills = new List<BattleSkill>();
    }

    internal sealed class BattleSkill
    {
        public string id;
        public string name;
        public string description;
        public string type;
        public int tier;
        public bool book;
        public bool advanced;
        public bool special;
        /// <summary>
        /// True for anything flagged special and for every non-book skill. For example, book=true
        /// and special=false gives false.
        /// </summary>
        public bool Special { get { return special || !book; } }
    }

    /// <summary>
    /// Egg record. Timestamps are longs, and per-phase usage and bonus maps are keyed by string.
    /// </summary>
    internal sealed class BattleEgg
    {
        public string id;
        public string quality;
        public int style;
        public int phase;
        public int qualityProgress;
        public long startedAt;
        public long readyAt;
        public long timelineStartedAt;
        public double care;
        public double enlighten;
        public BattleEggPreview preview;
        public List<BattleCultivation> records = new List<BattleCultivation>();
        public Dictionary<string, int> used = new Dictionary<string, int>();
        public Dictionary<string, Dictionary<string, int>> bonus = new Dictionary<string, Dictionary<string, int>>();
    }

    internal sealed class BattleCultivation
    {
        public long at;
        public int phase;
        public string action;
        public string text;
        public string cost;
    }

    internal sealed class BattleOperation
    {
        public string id;
        public string label;
        public string summary;
        public string cost;
        public string reason;
        public bool available;
        public int remaining;
        public int limit;
        public int bonus;
    }

    internal sealed class BattleAptPreview
    {
        public string id;
        public string name;
        public string text;
        public string bonus;
    }

    internal sealed class BattleEggPreview
    {
        public int goal;
        public string tendency;
        public string growth;
        public string skill;
        public string note;
        public List<BattleOperation> actions = new List<BattleOperation>();
        public List<BattleAptPreview> aptitudes = new List<BattleAptPreview>();
    }

    internal sealed class BattleItem
    {
        public string name;
        public string description;
        public string effect;
        public int amount;
    }

    internal sealed class BattleBirth
    {
        public string id;
        public bool required;
    }

    internal sealed class BattleSpecies
    {
        public string id;
        public string name;
        public string bias;
        public double growthCap;
        public Dictionary<string, int> aptitudes = new Dictionary<string, int>();
        public Dictionary<string, int> aptitudeCaps = new Dictionary<string, int>();
        public List<BattleBirth> birth = new List<BattleBirth>();
    }

    internal sealed class BattleCatalog
    {
        public int phaseCount;
        public int operationsPerPhase;
        public int levelCap;
        public bool fusionEnabled;
        public List<BattleSpecies> species = new List<BattleSpecies>();
        public List<BattleSkill> skills = new List<BattleSkill>();
        public Dictionary<string, BattleItem> items = new Dictionary<string, BattleItem>();
    }

    internal sealed class BattleQueue
    {
        public long expires;
    }

    internal sealed class BattleHistory
    {
        public int floor;
        public int rounds;
        public string outcome;
        public string opponent;
        public string defeatReason;
        public string id;
        public string name;
        public string quality;
        public long at;
        public long created;
        public List<BattleCultivation> records = new List<BattleCultivation>();
    }

    /// <summary>
    /// Whole pet-game state from the server, including server time, queue, wheel, adventure,
    /// dispatch and every owned pet and egg list.
    /// </summary>
    internal sealed class BattleState
    {
        public bool canSkipBattle;
        public string selected;
        public string pendingBattle;
        public string hatchDisplayPetId;
        public long serverNow;
        public BattleQueue queue;
        public BattleWheelState wheel;
        public AdventureState adventure;
        public DispatchState dispatch;
        public Dictionary<string, object> outcome;
        public List<BattlePet> pets = new List<BattlePet>();
        public List<BattleEgg> eggs = new List<BattleEgg>();
        public Dictionary<string, int> inventory = new Dictionary<string, int>();
        public List<string> kofLineup = new List<string>();
        public List<MailBattleInvite> invites = new List<MailBattleInvite>();
        public List<BattleHistory> battles = new List<BattleHistory>();
        public List<BattleHistory> history = new List<BattleHistory>();
    }

    /// <summary>
    /// One fighter's snapshot in an event: health, mana and flags. statuses can be null, and
    /// StealthOpacity checks for that.
    /// </summary>
    internal sealed class BattleFrame
    {
        public int hp;
        public int mp;
        public bool hidden;
        public bool guard;
        public bool charge;
        public bool poison;
        public List<BattleStatus> statuses;
    }

    /// <summary>
    /// One replay step. state holds one frame per side, and actor and target are side indexes that
    /// BattleMotion compares with the pose index.
    /// </summary>
    internal sealed class BattleEvent
    {
        public int bout;
        public int[] fighters;
        public bool[] changed;
        public bool[] retired;
        public int round;
        public int actor;
        public int target;
        public int amount;
        public string type;
        public string text;
        public string skill;
        public bool critical;
        public List<BattleCue> cues;
        public List<BattleFrame> state = new List<BattleFrame>();
    }

    internal sealed class BattleResult
    {
        public string mode;
        public AdventureBattle adventure;
        public string id;
        public long created;
        public int winner;
        public int rounds;
        public List<List<BattlePet>> teams = new List<List<BattlePet>>();
        public List<BattleKofBout> bouts = new List<BattleKofBout>();
        public List<BattlePet> pets = new List<BattlePet>();
        public List<MailAccount> accounts = new List<MailAccount>();
        public List<BattleEvent> events = new List<BattleEvent>();
    }

    /// <summary>
    /// Rewrites a battle result so the viewing account appears as side 0.
    /// </summary>
    internal static class BattlePerspective
    {
        private static int Side(int value)
        {
            // Swaps sides 0 and 1 and leaves any other value unchanged, so -1 stays -1.
            return value == 0 ? 1 : value == 1 ? 0 : value;
        }
        internal static BattleResult ForOwner(BattleResult result, string owner)
        {
            // Returns the same instance, not a copy, when there are fewer than two accounts or the
            // owner is not the second account.
            if (result.accounts.Count < 2 || result.accounts[1].id != owner) { return result; }
            JavaScriptSerializer serializer = MessengerStore.Json();
            // Serializing and deserializing produces a deep copy, so the reversals below never
            // change the caller's result.
            BattleResult mirrored = serializer.Deserialize<BattleResult>(serializer.Serialize(result));
            mirrored.accounts.Reverse();
            mirrored.pets.Reverse();
            // Teams are reversed only when there are exactly two; other counts keep their order.
            if (mirrored.teams.Count == 2) { mirrored.teams.Reverse(); }
            foreach (BattleKofBout bout in mirrored.bouts)
            {
                // Per-bout fighter order, winner and both frame lists are flipped so bout data
                // matches the swapped sides.
                Array.Reverse(bout.fighters);
                bout.winner = Side(bout.winner);
                bout.initial.Reverse();
                bout.final.Reverse();
            }
            mirrored.winner = Side(mirrored.winner);
            foreach (BattleEvent e in mirrored.events)
            {
                e.actor = Side(e.actor);
                e.target = Side(e.target);
                // Frame lists are indexed by side, so they must be reversed together with the
                // actor and target swaps above.
                e.state.Reverse();
                if (e.fighters != null) { Array.Reverse(e.fighters); }
                if (e.changed != null) { Array.Reverse(e.changed); }
                if (e.retired != null) { Array.Reverse(e.retired); }
                // Only each cue's actor is remapped; the other cue fields are left unchanged.
                if (e.cues != null) { foreach (BattleCue cue in e.cues) { cue.actor = Side(cue.actor); } }
            }
            return mirrored;
        }
    }

    internal sealed class BattleKofBout
    {
        public int number;
        public int winner;
        public int rounds;
        public int[] fighters;
        public List<BattleFrame> initial;
        public List<BattleFrame> final;
    }
    internal sealed class BattleAtlas
    {
        public int width;
        public int height;
        public int columns;
        public int count;
        public int fps;
    }

    internal sealed class BattlePreparedInvite
    {
        public string inviteId;
        public string mode;
        public BattlePet pet;
        public List<BattlePet> lineup = new List<BattlePet>();
    }
    internal sealed class BattlePreparation
    {
        public BattlePet selectedPet;
        public List<BattlePet> pets = new List<BattlePet>();
        public List<string> kofLineup = new List<string>();
        public List<BattlePreparedInvite> sent = new List<BattlePreparedInvite>();
    }
    internal sealed class BattlePose
    {
        internal double X;
        internal double Y;
        internal double Clip;
        internal double Span;
        internal string Action = "idle";
    }

    /// <summary>
    /// Pure timing and position math for replay animation. Times are milliseconds since the start
    /// of the event.
    /// </summary>
    internal static class BattleMotion
    {
        internal static double StealthOpacity(BattleFrame frame)
        {
            // A living fighter that is hidden or has a "stealth" status is drawn at 0.45 opacity;
            // a fighter at zero health is always fully opaque.
            return frame.hp > 0 &&
                (frame.hidden || frame.statuses != null && frame.statuses.Any(delegate(BattleStatus s) { return s.skill == "stealth"; }))
                ? 0.45 : 1;
        }
        internal static double Clamp(double n) { return Math.Max(0, Math.Min(1, n)); }
        /// <summary>
        /// Cubic ease-out on a clamped input. For example, 0.5 gives 1 − 0.5³ = 0.875, and values
        /// of 1 or more give 1.
        /// </summary>
        internal static double Ease(double n) { return 1 - Math.Pow(1 - Clamp(n), 3); }
        /// <summary>
        /// A hit counts as critical by its flag or by the marker text inside the event text.
        /// </summary>
        internal static bool Critical(BattleEvent e) { return e.critical || (e.text ?? "").Contains("（暴击）"); }
        internal static bool Melee(BattleEvent e)
        {
            // Attacks, misses and the "karma" heal run forward to the target; every other type
            // stays in place.
            return e.type == "attack" || e.type == "miss" || (e.type == "heal" && e.skill == "karma");
        }
        /// <summary>
        /// Time within the event at which the effect lands. A chain's value replaces the per-type
        /// table, and types not listed land at 0.
        /// </summary>
        internal static double Impact(BattleEvent e, BattleComboMotion chain = null)
        {
            if (chain != null) { return chain.Impact; }
            return Melee(e) ? 450 : e.type == "cast" ? 620 :
                new[] { "heal", "absorb", "revive" }.Contains(e.type) ? 100 : e.type == "reflect" ? 80 : 0;
        }
        internal static double Duration(BattleEvent e, BattleComboMotion chain = null)
        {
            // Bout ends and entries keep fixed lengths even inside a chain; otherwise the chain's
            // duration applies, and unlisted types last 420 ms.
            if (e.type == "bout_end") { return 700; }
            if (e.type == "entry") { return 600; }
            if (chain != null) { return chain.Duration; }
            return Melee(e) ? 1200 : e.type == "cast" ? 1300 :
                new[] { "heal", "absorb", "revive" }.Contains(e.type) ? 800 :
                e.type == "reflect" ? 740 : e.type == "round" ? 650 : e.type == "start" ? 450 :
                e.type == "defend" ? 700 : 420;
        }
        internal static double Health(double before, double after, double t, double impact, bool trail = false)
        {
            double delay = impact + (trail ? 95 : 0);
            // Moves from before to after starting at the impact time over 380 ms, or over 560 ms
            // starting 95 ms later when trail is set. Example: 100→40, impact 450, t=640 gives
            // ease(0.5)=0.875, so 47.5. Before the delay the value stays at before.
            return before + (after - before) * Ease((t - delay) / (trail ? 560 : 380));
        }
        /// <summary>
        /// i is the side index; before and after must have a frame at i. Side 0 sits at 32% of the
        /// width and moves right, side 1 sits at 68% and moves left.
        /// </summary>
        internal static BattlePose Pose(BattleEvent e, int i, double t, List<BattleFrame> before, List<BattleFrame> after, double width, BattleComboMotion chain = null)
        {
            double local = t - Impact(e, chain);
            double direction = i == 0 ? 1 : -1;
            BattlePose pose = new BattlePose { X = width * (i == 0 ? 0.32 : 0.68), Clip = t };
            // Forward travel distance. Width 800 gives 224 pixels, and any width of about 178 or
            // less gives 0.
            double approach = Math.Max(0, width * 0.36 - 64);
            // In a bridge step the chain's actor stays advanced, and a counter shows the event
            // actor attacking for a 560 ms span.
            if (chain != null && chain.Bridge)
            {
                if (i == chain.Actor) { pose.X += direction * approach; }
                if (chain.Counter && i == e.actor) { pose.Action = "attack"; pose.Clip = t; pose.Span = 560; }
            }
            else if (i == e.actor && Melee(e))
            {
                // A continuation starts already advanced: it attacks until 560 ms (or for as long
                // as Hold is set), then returns over 300 ms.
                if (chain != null && chain.Continuation)
                {
                    if (t < 560 || chain.Hold) { pose.X += direction * approach; pose.Action = "attack"; pose.Clip = t; pose.Span = 560; }
                    else if (t < 860) { pose.X += direction * approach * (1 - Ease((t - 560) / 300)); pose.Action = "move"; pose.Clip = t - 560; }
                }
                else if (t < 90) { pose.X -= direction * 5 * Math.Sin(Math.PI * t / 90); }
                else if (t < 240) { pose.X += direction * approach * Ease((t - 90) / 150); pose.Action = "move"; }
                else if (t < 800 || (chain != null && chain.Hold)) { pose.X += direction * approach; pose.Action = "attack"; pose.Clip = t - 240; pose.Span = 560; }
                else if (t < 1100) { pose.X += direction * approach * (1 - Ease((t - 800) / 300)); pose.Action = "move"; pose.Clip = t - 800; }
            }
            else if (i == e.actor && e.type == "cast") { pose.Action = "cast"; pose.Span = 1100; }
            else if (i == e.actor && e.type == "defend") { pose.Action = "defend"; pose.Span = 650; }
            // After impact, a drop in health plays "hit" for 340 ms, or "down" if health reached
            // 0, and resets the clip to time since impact.
            if (local >= 0 && before[i].hp > after[i].hp)
            {
                pose.Action = after[i].hp == 0 ? "down" : local < 340 ? "hit" : pose.Action;
                pose.Clip = local; pose.Span = 0;
                if (local < 300)
                {
                    // Shake for the first 300 ms with a 7-pixel amplitude on a critical hit or 4
                    // otherwise, fading linearly to 0.
                    pose.X += Math.Sin(local * 0.095) * (Critical(e) ? 7 : 4) * (1 - local / 300);
                    pose.Y -= Math.Abs(Math.Sin(local * 0.07)) * 2 * (1 - local / 300);
                }
            }
            // A missed target sways 12 pixels backward and returns within 320 ms after impact.
            if (e.type == "miss" && i == e.target && local >= 0 && local < 320) { pose.X -= direction * 12 * Math.Sin(Math.PI * local / 320); }
            // Health at zero at the current time forces "down". A fighter already at zero before
            // the event gets clip 10000, far past the other clip times used here.
            if ((t < Impact(e, chain) ? before[i].hp : after[i].hp) == 0)
            {
                pose.Action = "down"; pose.Clip = before[i].hp == 0 ? 10000 : Math.Max(0, local); pose.Span = 0;
            }
            if (e.type == "result")
            {
                // On the result event, the actor shows "victory", every side shows idle when actor
                // is negative, and any fighter at zero health is down.
                pose.Action = after[i].hp == 0 ? "down" : e.actor == i ? "victory" : e.actor < 0 ? "idle" : "down";
                pose.Clip = pose.Action == "down" ? 10000 : t;
            }
            return pose;
        }
    }
}
