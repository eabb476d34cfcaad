// Stand-in for the game's battle-pets server, {server}/v1/battle-pets, which the pet house and the
// battle window call through MessengerClient.BattlePets<T> (bearer = the messenger device token):
// one player per account, in memory. Every reply is computed from the stored player and the
// request: eggs and incubation, pets with stats/aptitudes/skills/levels, items, allocation, resets,
// fusion, skill books, rename/release, the catalog, the pet wheel, dispatch; matching two queued
// accounts, invites posted as chat cards (battleInvite) and updated in place, preparation and
// respond, battles simulated from the pets' stats and skills (events with the state after each
// event, kof bouts for 3v3), ack, the adventure floors, rewards and wild encounters. Refusals are
// non-2xx {"code":"..."} with the codes of BattlePetArt.Error; POSTs are idempotent per requestId.
//
// Routes (GET answers BattleState unless noted; POST bodies carry requestId):
//   GET  ""  /catalog (BattleCatalog)  /preparation (BattlePreparation)  /battles/{id}
//        /adventure-battles/{id} (BattleResult)  /fusion-preview/{a}/{b} (FusionPreview)
//   POST /select {petId}  /rename {petId, expectedName, name}  /release {petId, expectedName, confirmation}
//        /allocation-preview {petId, points} (BattleAllocationPreview)  /allocate {petId, points[, revision]}
//        /reset {petId}  /feed-preview {petId, itemId, quantity} (BattleItemBatch)
//        /feed {petId, itemId, quantity | expectedReset}  /learn {petId, skillId, tier}
//        /fusion {firstId, secondId, expectedPreview}
//        hatch: /start {eggId}  /claim {eggId}  /care|/warm {eggId}  /cultivate {eggId, action}
//               /item {eggId, itemId[, target]} (hatch_accelerator: one hour off the incubation)
//        /wheel {[day]}  /dispatch-start {taskId, expectedDay, petIds}  /dispatch-claim {jobId}
//        /match  /cancel  /invite {conversationId[, mode:"kof", petIds]}
//        /respond {inviteId, decision accept|reject, petId | petIds}  /ack {battleId}
//        /adventure-start {[mode full|xp]}  /adventure-fight {runId, floor}
//        /adventure-review {runId, battleId}  /adventure-buff {runId, buff}
//        /adventure-wild {runId, wildId, choice accept|release}  /adventure-claim {runId}
//        /adventure-wild-claim {runId}  /adventure-abandon {runId}
// Rules worth knowing: a new account gets a starter 栗栗, three eggs (90 min to hatch) and a few
// items; skipping a replay (canSkipBattle) opens after clearing adventure floor 10; invites close
// after 10 min, the match queue after 60 s; only the last five battles of each kind stay viewable;
// adventure floors 8+ are the abyss, far harder than the first seven.
// Test fixtures: POST /setup/battle/{suite} answers {connection, files}; with --connections DIR
// every suite is written to DIR/battle/{suite}/battle-test-connection.json (+ battle.json,
// draw.json, catalog.json, cue-cases.json beside it; DIR/battle/effects holds showcase.json and
// kof.json for RunEffectsPerformance) once the server listens. Fixture accounts log in to the
// messenger with their usernames and the password in the connection file.
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace PowerServer {
    // ---------- wire shapes: the client's field names (src/BattlePetsUI.cs, BattleModels.cs,
    // AdventureModels.cs, PowerDesktop.cs) ----------
    sealed class PetSkill { public string id; public int tier = 1; }
    sealed class GenePreview {
        public string name, stat, blocked; public double current, cap, minGain, maxGain, afterMin, afterMax;
        public int used, limit, remaining, year; public long resetAt;
    }
    sealed class Pet {
        public string id, species, name, quality, origin = "baby", allocationRevision;
        public int level, experience, nextExperience, freePoints; public bool fusionTest;
        public double growth = 1, visualScale = 1;
        public Dictionary<string, GenePreview> genePreviews = new();
        public Dictionary<string, int> points = new(), allocated = new(), innateAllocated = new(), aptitudes = new(), stats = new();
        public List<PetSkill> skills = new();
        /// <summary>Gene uses by year ("2026" → n).</summary>
        [JsonIgnore] public Dictionary<int, int> GeneUses = new();
        /// <summary>Multiplies every stat (adventure enemies, buffs).</summary>
        [JsonIgnore] public double Power = 1;
    }
    sealed class Operation { public string id, label, summary, cost, reason; public bool available; public int remaining, limit, bonus; }
    sealed class AptPreview { public string id, name, text, bonus; }
    sealed class EggPreview { public int goal; public string tendency, growth, skill, note; public List<Operation> actions = new(); public List<AptPreview> aptitudes = new(); }
    sealed class Cultivation { public long at; public int phase; public string action, text, cost; }
    sealed class Egg {
        public string id, quality; public int style, phase, qualityProgress; public long startedAt, readyAt, timelineStartedAt;
        public double care, enlighten; public EggPreview preview; public List<Cultivation> records = new();
        public Dictionary<string, int> used = new(); public Dictionary<string, Dictionary<string, int>> bonus = new();
        [JsonIgnore] public int UsedPhase = -1; [JsonIgnore] public string Species;
    }
    sealed class Frame {
        public int hp, mp; public bool hidden, guard, charge, poison; public List<Status> statuses = new();
        public Frame Copy() => new() { hp = hp, mp = mp, hidden = hidden, guard = guard, charge = charge, poison = poison, statuses = statuses.Select(s => new Status { skill = s.skill, name = s.name, stacks = s.stacks, turns = s.turns }).ToList() };
    }
    sealed class Status { public string skill, name; public int stacks, turns; }
    sealed class Cue { public string skill, name, phase; public int tier, actor; }
    sealed class Event {
        public int bout, round, actor, target, amount; public string type, text, skill; public bool critical;
        public int[] fighters; public bool[] changed, retired;
        public List<Cue> cues; public List<Frame> state = new();
    }
    sealed class Bout { public int number, winner, rounds; public int[] fighters; public List<Frame> initial, final; }
    sealed class AccountRef { public string id, displayName; }
    sealed class AdventureItem { public string id, name; public int quantity; }
    sealed class AdventureReward { public int xp, levelBefore, levelAfter, freePoints; public List<AdventureItem> items = new(); public string petName; public bool first; }
    sealed class AdventureTag { public string runId, mode; public int floor; public bool boss; public AdventureReward reward; }
    sealed class Result {
        public string id, mode; public long created; public int winner, rounds;
        public List<List<Pet>> teams = new(); public List<Bout> bouts = new(); public List<Pet> pets = new();
        public List<AccountRef> accounts = new(); public List<Event> events = new(); public AdventureTag adventure;
    }
    sealed class History { public string id, outcome, opponent, defeatReason, name; public int floor, rounds; public long at, created; }
    sealed class Invite {
        public string id, sender, recipient, status, battleId, petName, species, mode; public long expires; public int level;
        [JsonIgnore] public string ConversationId, MessageId; [JsonIgnore] public List<string> PetIds = new();
        public Invite View() => new() { id = id, sender = sender, recipient = recipient, status = status, battleId = battleId, petName = petName, species = species, mode = mode, expires = expires, level = level };
    }
    sealed class Buff { public string id, name, category, description, icon; public int count = 1; public double amount; }
    sealed class Wild { public string wildId, status; public Pet pet; }
    sealed class Run {
        public string id, status = "active", phase = "ready", mode = "full", battleId; public int floor = 1, cleared, totalXp;
        public List<Buff> buffs = new(), offers = new(), finalBuffs = new(); public List<AdventureItem> pendingItems = new(), items = new();
        public List<string> petNames = new(); public long startedAt, endedAt; public Wild wildEncounter; public Pet enemy;
        public History lastBattle; public AdventureReward lastReward;
        [JsonIgnore] public string PetId; [JsonIgnore] public int Seed; [JsonIgnore] public bool Won;
    }
    sealed class Reward { public string id, name; public int quantity; }
    sealed class Condition { public string kind, value, label; }
    sealed class DispatchTask { public string id, name, art; public long durationMs; public bool started; public List<Reward> baseRewards = new(), bonusRewards = new(); public List<Condition> conditions = new(); }
    sealed class DispatchJob { public string id, taskId, name, art; public List<Pet> pets = new(); public long startedAt, readyAt; [JsonIgnore] public List<Reward> Rewards = new(); }
    sealed class Receipt { public string name; public long at; public List<Reward> rewards = new(); }
    sealed class WheelSpin { public string requestId, kind, itemId, name; public int slot, quantity; public long at; }

    /// <summary>One account's game: what the state reply shows, plus the request log.</summary>
    sealed class Player {
        public string Id; public List<Pet> Pets = new(); public List<Egg> Eggs = new(); public Dictionary<string, int> Inventory = new();
        public string Selected, PendingBattle, HatchDisplay; public long? QueueExpires; public List<string> KofLineup = new();
        public List<string> Battles = new(); public int Highest, AdventureDay, RunsToday, WildTaken, WheelDay, DispatchDay;
        public Run Run; public List<string> AdventureBattles = new(); public List<WheelSpin> Spins = new();
        public List<DispatchTask> Tasks = new(); public List<DispatchJob> Jobs = new(); public List<Receipt> Receipts = new();
        public int MaxTeams = 2; public long? DispatchTaskMs; public bool Admin; public Dictionary<string, object> LastOutcome;
        public readonly RequestLog<Dictionary<string, object>> Log = new();
    }

    static partial class BattlePets {
        static readonly object Gate = new();
        static readonly Dictionary<string, Player> players = new();
        static readonly Dictionary<string, Result> results = new();
        static readonly Dictionary<string, Invite> invites = new();
        const int KeptBattles = 5, PetLimit = 12, EggLimit = 12, LevelCap = 60, Phases = 5, OpsPerPhase = 2, GeneLimit = 30, WheelLimit = 3, WildLimit = 3;
        const long IncubationMs = 90 * 60_000L, InviteMs = 10 * 60_000L, QueueMs = 60_000L;
        static int DayOf(long ms) => (int)((ms + 8 * 3600000L) / 86400000L);
        static int YearOf(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms + 8 * 3600000L).Year;

        // ---------- routes ----------
        public static void Map(WebApplication app, string connections = null) {
            app.MapGet("/v1/battle-pets", (HttpContext c) => Read(c, p => StateView(p, p.LastOutcome)));
            app.MapGet("/v1/battle-pets/catalog", (HttpContext c) => Read(c, p => CatalogView()));
            app.MapGet("/v1/battle-pets/preparation", (HttpContext c) => Read(c, Preparation));
            app.MapGet("/v1/battle-pets/battles/{id}", (HttpContext c, string id) => Read(c, p => Battle(p, id, false)));
            app.MapGet("/v1/battle-pets/adventure-battles/{id}", (HttpContext c, string id) => Read(c, p => Battle(p, id, true)));
            app.MapGet("/v1/battle-pets/fusion-preview/{a}/{b}", (HttpContext c, string a, string b) => Read(c, p => FusionPreview(p, a, b)));
            app.MapPost("/v1/battle-pets/{action}", async (HttpContext c, string action) => {
                string account = Accounts.Require(c);
                var body = await Api.Body(c);
                string reply;
                lock (Gate) {
                    var p = For(account); long now = Api.Now(); Roll(p, now);
                    if (action is "allocation-preview" or "feed-preview") reply = JsonSerializer.Serialize(action == "feed-preview" ? FeedPreview(p, body) : AllocationPreview(p, body), Api.Json);
                    else {
                        string requestId = Api.RequestId(body);
                        var outcome = p.Log.Once(requestId, action + "\n" + Api.Canonical(body), () => Run(p, action, body, requestId, now));
                        p.LastOutcome = outcome;
                        reply = JsonSerializer.Serialize(StateView(p, outcome), Api.Json);
                    }
                }
                await Api.Write(c, 200, reply);
            });
            app.MapPost("/setup/battle/{suite}", async (HttpContext c, string suite) => {
                var (connection, files) = await Fixture(suite, Api.HttpBase.TrimEnd('/'));
                await Api.Write(c, 200, JsonSerializer.Serialize(new { connection, files }, Api.Json));
            });
            if (connections != null) app.Lifetime.ApplicationStarted.Register(() => {
                var http = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Select(x => new Uri(x)).First(u => u.Scheme == "http");
                _ = Task.Run(() => WriteFixtures(Path.Combine(Path.GetFullPath(connections), "battle"), $"http://127.0.0.1:{http.Port}"));
            });
        }

        static Task Read(HttpContext c, Func<Player, object> read) {
            string account = Accounts.Require(c);
            string reply;
            lock (Gate) { var p = For(account); Roll(p, Api.Now()); reply = JsonSerializer.Serialize(read(p), Api.Json); }
            return Api.Write(c, 200, reply);
        }

        static Player For(string id) {
            if (players.TryGetValue(id, out var p)) return p;
            p = new Player { Id = id };
            players[id] = p;
            NewPlayer(p);
            return p;
        }

        static Dictionary<string, object> Run(Player p, string action, JsonObject body, string requestId, long now) {
            var o = new Dictionary<string, object>();
            switch (action) {
                case "select": { var pet = OwnPet(p, body, "petId"); p.Selected = pet.id; o["message"] = $"{pet.name} 已设为出战宠物。"; o["petId"] = pet.id; break; }
                case "rename": Rename(p, body, o); break;
                case "release": Release(p, body, o); break;
                case "allocate": Allocate(p, body, o); break;
                case "reset": PointReset(p, OwnPet(p, body, "petId"), o); break;
                case "feed": Feed(p, body, o, now); break;
                case "learn": Learn(p, OwnPet(p, body, "petId"), Api.Str(body, "skillId"), Api.Int(body, "tier") ?? 1, o); break;
                case "fusion": Fusion(p, body, o); break;
                case "start": StartEgg(p, body, o, now); break;
                case "claim": ClaimEgg(p, body, o, now); break;
                case "care": case "warm": Cultivate(p, body, action, o, now); break;
                case "cultivate": Cultivate(p, body, Api.Str(body, "action", "operation"), o, now); break;
                case "item": UseItem(p, body, o, now); break;
                case "wheel": Spin(p, body, requestId, o, now); break;
                case "dispatch-start": DispatchStart(p, body, o, now); break;
                case "dispatch-claim": DispatchClaim(p, body, o, now); break;
                case "match": Match(p, o, now); break;
                case "cancel": Cancel(p, o, now); break;
                case "invite": InviteFriend(p, body, o, now); break;
                case "respond": Respond(p, body, o, now); break;
                case "ack": { string id = Api.Str(body, "battleId"); if (p.PendingBattle == id) p.PendingBattle = null; o["battleId"] = id; break; }
                case "adventure-start": AdventureStart(p, body, o, now); break;
                case "adventure-fight": AdventureFight(p, body, o, now); break;
                case "adventure-review": AdventureReview(p, body, o, now); break;
                case "adventure-buff": AdventureBuff(p, body, o); break;
                case "adventure-wild": AdventureWild(p, body, Api.Str(body, "choice"), o); break;
                case "adventure-wild-claim": AdventureWild(p, body, "accept", o); break;
                case "adventure-claim": AdventureClaim(p, body, o); break;
                case "adventure-abandon": AdventureAbandon(p, body, o, now); break;
                default: throw new ApiError(404, "not_found");
            }
            return o;
        }

        /// <summary>Day-bound counters start again on a new (China) day; finished queues and invites close.</summary>
        static void Roll(Player p, long now) {
            int day = DayOf(now);
            if (p.AdventureDay != day) { p.AdventureDay = day; p.RunsToday = 0; p.WildTaken = 0; }
            if (p.WheelDay != day) { p.WheelDay = day; p.Spins.Clear(); }
            if (p.DispatchDay != day) { p.DispatchDay = day; p.Tasks = Tasks(p, day); }
            if (p.QueueExpires != null && p.QueueExpires < now) p.QueueExpires = null;
            foreach (var i in invites.Values.Where(i => i.status == "pending" && i.expires < now && (i.sender == p.Id || i.recipient == p.Id)).ToList()) Close(i, "expired");
        }

        static Pet OwnPet(Player p, JsonObject body, string key) {
            string id = Api.Str(body, key);
            return p.Pets.FirstOrDefault(x => x.id == id) ?? throw new ApiError(404, "pet_required");
        }
        static int Owned(Player p, string item) => p.Inventory.GetValueOrDefault(item);
        static void Give(Player p, string item, int n) { p.Inventory[item] = Owned(p, item) + n; if (p.Inventory[item] <= 0) p.Inventory.Remove(item); }
        static bool Busy(Player p, Pet pet) => p.Run != null && p.Run.status == "active" && p.Run.PetId == pet.id;
    }
}

namespace PowerServer {
    // ---------- catalog: species, skills, items ----------
    sealed record SpeciesInfo(string Id, string Name, string Bias, int[] Apt, string[] Birth, string[] Required);
    sealed record SkillInfo(string Id, string Name, string Type, string Description, bool Book = true);
    sealed record ItemInfo(string Id, string Name, string Effect, int Amount, string Description);

    static partial class BattlePets {
        internal static readonly string[] AptKeys = { "health", "magic", "attack", "defense", "speed", "dodge" };
        static readonly string[] AptNames = { "体质资质", "法力资质", "攻击资质", "防御资质", "速度资质", "闪避资质" };
        internal static readonly string[] PointKeys = { "constitution", "magic", "strength", "endurance", "agility" };
        static readonly string[] StatKeys = { "hp", "mp", "attack", "defense", "spirit", "speed" };
        internal static readonly string[] Qualities = { "white", "blue", "purple", "gold" };
        static readonly string[] QualityNames = { "白色", "蓝色", "紫色", "金色" };

        internal static readonly SpeciesInfo[] Species = {
            new("lili", "栗栗", "力量型", new[] { 1200, 900, 1250, 1050, 1000, 1000 }, new[] { "brawn", "crit" }, new[] { "brawn" }),
            new("yatuan", "芽团", "守护型", new[] { 1300, 1000, 950, 1250, 900, 950 }, new[] { "guard", "regen" }, new[] { "guard" }),
            new("huoqiu", "火球球", "法术型", new[] { 1000, 1300, 900, 950, 1050, 1000 }, new[] { "spell_fire", "mana_strike" }, new[] { "spell_fire" }),
            new("shuiling", "水灵灵", "法术型", new[] { 1050, 1300, 850, 1000, 1000, 1050 }, new[] { "spell_water", "heal" }, new[] { "spell_water" }),
            new("leiyin", "雷音", "法术型", new[] { 950, 1250, 950, 950, 1150, 1050 }, new[] { "spell_thunder", "swift" }, new[] { "spell_thunder" }),
            new("shiya", "石牙", "守护型", new[] { 1250, 900, 1100, 1300, 850, 900 }, new[] { "spell_rock", "iron_skin" }, new[] { "spell_rock" }),
            new("yingcao", "萤草", "迅捷型", new[] { 1000, 1100, 900, 950, 1200, 1250 }, new[] { "stealth", "dodge" }, new[] { "stealth" }),
            new("xuemao", "雪猫", "迅捷型", new[] { 1000, 1050, 1100, 950, 1250, 1200 }, new[] { "combo", "frost" }, new[] { "combo" }),
            new("moyu", "墨鱼仔", "法术型", new[] { 1050, 1200, 900, 1050, 1000, 1100 }, new[] { "poison", "drain" }, new[] { "poison" }),
            new("fengling", "风铃鸟", "迅捷型", new[] { 950, 1050, 1050, 900, 1300, 1200 }, new[] { "gale", "lucky" }, new[] { "gale" }),
            new("tiejia", "铁甲虫", "守护型", new[] { 1300, 850, 1050, 1350, 800, 900 }, new[] { "thorns", "fortify" }, new[] { "thorns" }),
            new("yueyin", "月影狐", "迅捷型", new[] { 1000, 1150, 1150, 950, 1200, 1150 }, new[] { "shadow_claw", "counter" }, new[] { "shadow_claw" }),
            new("huabao", "花苞兔", "守护型", new[] { 1200, 1150, 900, 1100, 1000, 1050 }, new[] { "heal", "revive" }, new[] { "heal" }),
            new("yanmo", "岩魔", "力量型", new[] { 1300, 850, 1300, 1150, 850, 900 }, new[] { "cleave", "berserk" }, new[] { "cleave" }),
            new("bingjing", "冰晶蝶", "法术型", new[] { 950, 1350, 850, 950, 1150, 1100 }, new[] { "frost", "magic_reflect" }, new[] { "frost" }),
            new("duye", "毒叶蛙", "力量型", new[] { 1100, 1000, 1150, 1000, 1050, 1050 }, new[] { "neurotoxin", "leech" }, new[] { "neurotoxin" }),
            new("xingchen", "星尘龙", "力量型", new[] { 1250, 1200, 1250, 1150, 1050, 1000 }, new[] { "dragon_soul", "star_fall" }, new[] { "dragon_soul" }),
            new("guiying", "鬼影", "迅捷型", new[] { 950, 1150, 1200, 900, 1250, 1250 }, new[] { "pierce", "breach" }, new[] { "pierce" }),
        };

        internal static readonly SkillInfo[] Skills = {
            new("spell_fire", "火球术", "法术", "消耗法力掷出火球，造成法术伤害。"),
            new("spell_water", "水流术", "法术", "消耗法力冲击对手，造成法术伤害。"),
            new("spell_thunder", "雷击术", "法术", "消耗法力召唤落雷，造成法术伤害。"),
            new("spell_rock", "落石术", "法术", "消耗法力砸下岩石，造成法术伤害。"),
            new("frost", "冰霜", "法术", "消耗法力释放寒气，造成法术伤害。"),
            new("magic_reflect", "法术反弹", "防御", "受到法术伤害时，将三成伤害反弹给对手。"),
            new("thorns", "荆棘反伤", "防御", "受到物理攻击时，将两成伤害反弹给对手。"),
            new("poison", "毒液", "物理", "攻击时使对手中毒，每回合损失气血。"),
            new("neurotoxin", "神经毒素", "物理", "攻击叠加神经毒素，每层每回合造成伤害，最多 3 层（高级 5 层）。"),
            new("cleave", "横扫", "物理", "有几率横扫对手，造成更高的物理伤害。"),
            new("karma", "业力", "物理", "攻击后以业力回复少量气血。"),
            new("breach", "破甲", "物理", "攻击无视对手部分防御。"),
            new("pierce", "穿刺", "物理", "攻击穿透护甲，额外造成伤害。"),
            new("mana_strike", "法力冲击", "物理", "攻击燃烧对手法力并造成额外伤害。"),
            new("leech", "吸血", "物理", "攻击时吸取造成伤害的两成回复气血。"),
            new("stealth", "隐身", "辅助", "开战时隐身两回合，更难被命中。"),
            new("crit", "暴击", "被动", "提高暴击几率。"),
            new("combo", "连击", "物理", "攻击后有几率再攻击一次。"),
            new("counter", "反击", "物理", "受到攻击后有几率立即反击。"),
            new("brawn", "蛮力肌群", "被动", "物理攻击造成的伤害提高 10%（高级 20%）。"),
            new("guard", "坚盾", "防御", "气血较低时举盾防御，下次受到的伤害减半。"),
            new("heal", "治愈术", "辅助", "气血不足时消耗法力回复气血。"),
            new("revive", "复苏", "辅助", "每场战斗首次倒下时以三成气血复活。"),
            new("absorb", "魔力吸收", "防御", "受到法术伤害时吸收其中两成回复气血。"),
            new("drain", "法力汲取", "法术", "汲取对手的法力补充自身。"),
            new("charge", "蓄力", "物理", "蓄力一回合，下次攻击伤害大幅提高。"),
            new("dodge", "灵巧", "被动", "提高闪避几率。"),
            new("focus", "专注", "被动", "提高命中与暴击。"),
            new("iron_skin", "铁皮", "被动", "物理防御提高 10%（高级 20%）。"),
            new("spirit_shield", "灵魂护盾", "被动", "法术防御提高 10%（高级 20%）。"),
            new("swift", "迅捷", "被动", "速度提高 10%（高级 20%）。"),
            new("vitality", "活力", "被动", "气血上限提高 10%（高级 20%）。"),
            new("meditation", "冥想", "辅助", "每回合结束时回复法力。"),
            new("berserk", "狂暴", "物理", "气血低于一半时攻击伤害提高。"),
            new("fortify", "固守", "被动", "防御提高，受到的暴击伤害降低。"),
            new("sharpen", "锋锐", "被动", "攻击提高 8%（高级 16%）。"),
            new("wisdom", "睿智", "被动", "灵力提高 10%（高级 20%）。"),
            new("lucky", "幸运", "被动", "暴击与闪避几率小幅提高。"),
            new("regen", "再生", "辅助", "每回合结束时回复少量气血。"),
            new("quake", "震地", "物理", "有几率震地，造成额外伤害。"),
            new("gale", "疾风", "物理", "以疾风突袭，攻击附带额外伤害。"),
            new("shadow_claw", "暗影爪", "物理", "暗影之爪撕裂对手，造成额外伤害。"),
            new("star_fall", "星陨", "法术", "召唤星辰坠落，造成巨大的法术伤害。", false),
            new("phoenix", "凤凰之魂", "辅助", "倒下时浴火重生，回复五成气血。", false),
            new("dragon_soul", "龙魂", "被动", "龙族血脉，全属性提高 8%。", false),
        };
        static readonly string[] Spells = { "spell_fire", "spell_water", "spell_thunder", "spell_rock", "frost", "star_fall" };
        static readonly string[] Strikes = { "cleave", "breach", "pierce", "mana_strike", "poison", "neurotoxin", "quake", "gale", "shadow_claw" };

        internal static readonly ItemInfo[] Items = {
            new("exp_snack", "宠物口粮", "experience", 120, "喂给宠物，获得 120 点经验。"),
            new("exp_feast", "营养大餐", "experience", 1000, "喂给宠物，获得 1000 点经验。"),
            new("growth_food", "养成口粮", "experience", 300, "喂给宠物，获得 300 点经验。"),
            new("gene_health", "基因药·体质", "aptitude", 30, "永久提升体质资质，每年可用 30 次。"),
            new("gene_magic", "基因药·法力", "aptitude", 30, "永久提升法力资质，每年可用 30 次。"),
            new("gene_attack", "基因药·攻击", "aptitude", 30, "永久提升攻击资质，每年可用 30 次。"),
            new("gene_defense", "基因药·防御", "aptitude", 30, "永久提升防御资质，每年可用 30 次。"),
            new("gene_speed", "基因药·速度", "aptitude", 30, "永久提升速度资质，每年可用 30 次。"),
            new("gene_dodge", "基因药·闪避", "aptitude", 30, "永久提升闪避资质，每年可用 30 次。"),
            new("growth_fruit", "成长果", "growth", 5, "永久提升成长 0.005，不超过种族上限。"),
            new("skill_reset", "洗宠丹", "skillReset", 1, "重塑宠物：回到 0 级，重新获得天生技能、资质与成长。"),
            new("point_reset", "属性重置卷", "pointReset", 1, "退回宠物已分配的全部属性点。"),
            new("hatch_accelerator", "孵化加速剂", "hatch", 60, "使正在孵化的宠物蛋提前 1 小时孵出。"),
        };

        static SpeciesInfo SpeciesOf(string id) => Species.FirstOrDefault(s => s.Id == id) ?? Species[0];
        static SkillInfo SkillOf(string id) => Skills.FirstOrDefault(s => s.Id == id);
        static string SkillName(string id) => SkillOf(id)?.Name ?? id;
        static ItemInfo ItemOf(string id) => Items.FirstOrDefault(i => i.Id == id);
        static string ItemName(string id) {
            if (id == "experience") return "经验";
            if (id.StartsWith("book:")) { var parts = id.Split(':'); return (parts.Length > 2 && parts[2] == "2" ? "高级" : "") + SkillName(parts.Length > 1 ? parts[1] : "") + "技能书"; }
            return ItemOf(id)?.Name ?? id;
        }
        static Dictionary<string, int> Caps(SpeciesInfo s) => AptKeys.Select((k, i) => (k, v: (int)(s.Apt[i] * 1.3))).ToDictionary(x => x.k, x => x.v);
        static double GrowthCap(SpeciesInfo s) => 1.25 + (s.Apt.Sum() - 6000) / 20000.0;

        static object CatalogView() => new {
            phaseCount = Phases, operationsPerPhase = OpsPerPhase, levelCap = LevelCap, fusionEnabled = true,
            species = Species.Select(s => new {
                id = s.Id, name = s.Name, bias = s.Bias, growthCap = Math.Round(GrowthCap(s), 3),
                aptitudes = AptKeys.Select((k, i) => (k, s.Apt[i])).ToDictionary(x => x.k, x => x.Item2), aptitudeCaps = Caps(s),
                birth = s.Birth.Select(b => new { id = b, required = s.Required.Contains(b) }),
            }),
            skills = Skills.Select(s => new { id = s.Id, name = s.Name, description = s.Description, type = s.Type, tier = 1, book = s.Book, advanced = s.Book, special = !s.Book }),
            items = Items.ToDictionary(i => i.Id, i => new { name = i.Name, description = i.Description, effect = i.Effect, amount = i.Amount }),
        };

        // ---------- pets: stats from level, points, aptitudes and growth ----------
        static int NextExperience(int level) => 60 + level * 40;
        static string Revision() => Guid.NewGuid().ToString("N")[..12];
        static int Tier(Pet pet, string skill) => pet.skills.FirstOrDefault(s => s.id == skill)?.tier ?? 0;

        /// <summary>Recomputes points and stats; innate points follow the species' bias (one a level
        /// for each key plus the bias key's extra), the free ones are the player's.</summary>
        internal static void Compute(Pet pet) {
            var sp = SpeciesOf(pet.species);
            foreach (var k in PointKeys) { pet.allocated.TryAdd(k, 0); pet.innateAllocated[k] = pet.level; }
            string extra = sp.Bias switch { "力量型" => "strength", "法术型" => "magic", "守护型" => "endurance", _ => "agility" };
            pet.innateAllocated[extra] += pet.level;
            foreach (var k in PointKeys) pet.points[k] = 10 + pet.innateAllocated[k] + pet.allocated[k];
            foreach (var k in AptKeys) pet.aptitudes.TryAdd(k, sp.Apt[Array.IndexOf(AptKeys, k)]);
            double A(string k) => pet.aptitudes[k] / 1000.0;
            double g = pet.growth * pet.Power;
            double bonus(string skill, double per) => 1 + per * Tier(pet, skill) + (Tier(pet, "dragon_soul") > 0 ? .08 : 0);
            int P(string k) => pet.points[k];
            pet.stats["hp"] = (int)Math.Round((160 + P("constitution") * 10 + pet.level * 14) * A("health") * g * bonus("vitality", .1));
            pet.stats["mp"] = (int)Math.Round((40 + P("magic") * 4 + pet.level * 3) * A("magic") * g * bonus("wisdom", .05));
            pet.stats["attack"] = (int)Math.Round((20 + P("strength") * 2.2 + pet.level * 2) * A("attack") * g * bonus("sharpen", .08));
            pet.stats["defense"] = (int)Math.Round((15 + P("endurance") * 2 + pet.level * 1.6) * A("defense") * g * bonus("iron_skin", .1));
            pet.stats["spirit"] = (int)Math.Round((15 + P("magic") * 2 + pet.level * 1.6) * A("magic") * g * bonus("wisdom", .1));
            pet.stats["speed"] = (int)Math.Round((10 + P("agility") * 2 + pet.level * 1.2) * A("speed") * g * bonus("swift", .1));
            pet.nextExperience = pet.level >= LevelCap ? 0 : NextExperience(pet.level);
            pet.visualScale = Math.Round(Math.Min(1.5, 1 + pet.level / 120.0), 3);
            pet.allocationRevision ??= Revision();
        }

        /// <summary>A new pet of a species: aptitudes rolled around the species' by quality, growth
        /// by quality, the required birth skills and maybe the others.</summary>
        internal static Pet NewPet(Random rng, string species, string quality, int level, string origin = "baby", double aptBonus = 0, double growthBonus = 0) {
            var sp = SpeciesOf(species);
            int q = Math.Max(0, Array.IndexOf(Qualities, quality));
            var pet = new Pet { id = Guid.NewGuid().ToString(), species = sp.Id, name = sp.Name, quality = Qualities[q], origin = origin, level = level };
            var caps = Caps(sp);
            for (int i = 0; i < AptKeys.Length; i++) {
                double f = .86 + q * .07 + rng.NextDouble() * .08 + aptBonus;
                pet.aptitudes[AptKeys[i]] = Math.Min(caps[AptKeys[i]], (int)Math.Round(sp.Apt[i] * f));
            }
            pet.growth = Math.Round(Math.Min(GrowthCap(sp), 1 + q * .04 + rng.NextDouble() * .06 + growthBonus), 3);
            foreach (var b in sp.Birth) if (sp.Required.Contains(b) || rng.NextDouble() < .35 + q * .15) pet.skills.Add(new PetSkill { id = b, tier = 1 });
            pet.freePoints = level * 4;
            Compute(pet);
            return pet;
        }

        static void GainExperience(Pet pet, int xp) {
            pet.experience += xp;
            while (pet.level < LevelCap && pet.experience >= NextExperience(pet.level)) { pet.experience -= NextExperience(pet.level); pet.level++; pet.freePoints += 4; }
            if (pet.level >= LevelCap) pet.experience = 0;
            pet.allocationRevision = Revision(); Compute(pet);
        }

        static GenePreview Gene(Pet pet, string item, long now, int quantity = 1) {
            var info = ItemOf(item);
            if (info.Effect == "growth") { double gcap = GrowthCap(SpeciesOf(pet.species)), gain = Math.Max(0, Math.Round(Math.Min(gcap, pet.growth + info.Amount / 1000.0 * quantity), 3) - pet.growth); return new GenePreview { name = info.Name, stat = "growth", blocked = pet.growth >= gcap ? "growth_capped" : "", current = pet.growth, cap = gcap, minGain = gain, maxGain = gain, afterMin = pet.growth + gain, afterMax = pet.growth + gain }; }
            string stat = item["gene_".Length..];
            var cap = Caps(SpeciesOf(pet.species))[stat]; int current = pet.aptitudes[stat];
            int year = YearOf(now), used = pet.GeneUses.GetValueOrDefault(year);
            double min = Math.Min(10 * quantity, cap - current), max = Math.Min(info.Amount * quantity, cap - current);
            string blocked = used >= GeneLimit ? "gene_limit" : current >= cap ? "aptitude_capped" : "";
            long resetAt = new DateTimeOffset(year + 1, 1, 1, 0, 0, 0, TimeSpan.FromHours(8)).ToUnixTimeMilliseconds();
            return new GenePreview { name = info.Name, stat = stat, blocked = blocked, current = current, cap = cap, minGain = Math.Max(0, min), maxGain = Math.Max(0, max), afterMin = current + Math.Max(0, min), afterMax = current + Math.Max(0, max), used = used, limit = GeneLimit, remaining = GeneLimit - used, year = year, resetAt = resetAt };
        }

        /// <summary>The pet as the client sees it, with the gene previews of the genes the player holds.</summary>
        static Pet View(Player p, Pet pet, long now) {
            pet.genePreviews = Items.Where(i => (i.Effect == "aptitude" || i.Effect == "growth") && Owned(p, i.Id) > 0).ToDictionary(i => i.Id, i => Gene(pet, i.Id, now));
            return pet;
        }
    }
}

namespace PowerServer {
    static partial class BattlePets {
        // ---------- the state reply ----------
        static object StateView(Player p, Dictionary<string, object> outcome) {
            long now = Api.Now();
            foreach (var e in p.Eggs) EggView(p, e, now);
            var run = p.Run;
            return new {
                canSkipBattle = p.Admin || p.Highest >= 10, selected = p.Selected, pendingBattle = p.PendingBattle, hatchDisplayPetId = p.HatchDisplay, serverNow = now,
                queue = p.QueueExpires == null ? null : new { expires = p.QueueExpires.Value },
                wheel = new { day = p.WheelDay, limit = WheelLimit, remaining = Math.Max(0, WheelLimit - p.Spins.Count), history = p.Spins },
                adventure = new {
                    highest = p.Highest, day = p.AdventureDay, continueSeconds = 5, wildRemaining = Math.Max(0, WildLimit - p.WildTaken), wildLimit = WildLimit,
                    fullAvailable = p.RunsToday == 0, run,
                    battles = p.AdventureBattles.Where(results.ContainsKey).Select(id => AdventureHistory(results[id])).Reverse().Take(KeptBattles).ToList(),
                },
                dispatch = new {
                    day = p.DispatchDay, maxTeams = p.MaxTeams, jobs = p.Jobs, tasks = p.Tasks, history = p.Receipts,
                    occupiedPetIds = p.Jobs.SelectMany(j => j.pets).Select(x => x.id).ToList(),
                },
                outcome = outcome ?? new Dictionary<string, object>(),
                pets = p.Pets.Select(x => View(p, x, now)).ToList(), eggs = p.Eggs, inventory = p.Inventory, kofLineup = p.KofLineup,
                invites = invites.Values.Where(i => i.sender == p.Id || i.recipient == p.Id).OrderBy(i => i.expires).TakeLast(10).Select(i => i.View()).ToList(),
                battles = p.Battles.Where(results.ContainsKey).Select(id => BattleHistory(p, results[id])).Reverse().ToList(),
                history = p.Receipts.Select(r => new History { name = r.name, at = r.at }).ToList(),
            };
        }

        static History BattleHistory(Player p, Result r) {
            int side = r.accounts.FindIndex(a => a.id == p.Id);
            var other = r.accounts[1 - Math.Max(0, side)];
            return new History {
                id = r.id, created = r.created, at = r.created, rounds = r.rounds, opponent = other.displayName,
                outcome = r.winner < 0 ? "平局" : r.winner == side ? "胜利" : "战败", name = (r.mode == "kof" ? "3v3 擂台 · " : "1v1 · ") + r.pets[Math.Max(0, side)].name + " 对战 " + r.pets[1 - Math.Max(0, side)].name,
            };
        }
        static History AdventureHistory(Result r) => new() {
            id = r.id, created = r.created, at = r.created, floor = r.adventure.floor, rounds = r.rounds, opponent = r.pets[1].name,
            outcome = r.winner == 0 ? "胜利" : "战败", name = "探险第 " + r.adventure.floor + " 层", defeatReason = r.winner == 0 ? null : DefeatReason(r),
        };
        static string DefeatReason(Result r) {
            for (int i = r.events.Count - 1; i > 0; i--) {
                int before = r.events[i - 1].state[0].hp;
                if (before > 0 && r.events[i].state[0].hp == 0) return "最后一击：" + r.events[i].text + "（气血 " + before + " → 0）";
            }
            return "战斗进行了 " + r.rounds + " 回合，未能击败对手。";
        }

        static object Preparation(Player p) {
            var selected = p.Pets.FirstOrDefault(x => x.id == p.Selected);
            return new {
                selectedPet = selected, pets = p.Pets, kofLineup = p.KofLineup,
                sent = invites.Values.Where(i => i.sender == p.Id && i.status == "pending").Select(i => new {
                    inviteId = i.id, mode = i.mode, pet = p.Pets.FirstOrDefault(x => x.id == i.PetIds.FirstOrDefault()),
                    lineup = i.PetIds.Select(id => p.Pets.FirstOrDefault(x => x.id == id)).Where(x => x != null).ToList(),
                }).ToList(),
            };
        }

        static Result Battle(Player p, string id, bool adventure) {
            if (!results.TryGetValue(id ?? "", out var r) || !r.accounts.Any(a => a.id == p.Id) || (r.adventure != null) != adventure) throw new ApiError(404, "battle_not_found");
            // Only the last five of each kind stay viewable.
            var kept = adventure ? p.AdventureBattles.TakeLast(KeptBattles + 1) : p.Battles.TakeLast(KeptBattles);
            if (!kept.Contains(id) && !(adventure && p.Run != null && p.Run.battleId == id)) throw new ApiError(410, "battle_expired");
            return r;
        }

        // ---------- pets: names, release, points, items, books, fusion ----------
        static string CheckName(string name) {
            if (name == null || name.Trim().Length == 0 || name.Any(ch => char.IsControl(ch) || char.GetUnicodeCategory(ch) is System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.LineSeparator or System.Globalization.UnicodeCategory.ParagraphSeparator)) throw new ApiError(400, "invalid_pet_name");
            name = name.Trim();
            int points = 0; for (int i = 0; i < name.Length; i++) { if (char.IsHighSurrogate(name[i])) i++; points++; }
            if (points < 1 || points > 7) throw new ApiError(400, "invalid_pet_name");
            return name;
        }
        static void Rename(Player p, JsonObject body, Dictionary<string, object> o) {
            var pet = OwnPet(p, body, "petId");
            string name = CheckName(Api.Str(body, "name"));
            string expected = Api.Str(body, "expectedName");
            if (expected != null && expected != pet.name) throw new ApiError(409, "pet_name_changed");
            pet.name = name; o["message"] = "已改名为 " + name + "。"; o["petId"] = pet.id;
        }
        static void Release(Player p, JsonObject body, Dictionary<string, object> o) {
            var pet = OwnPet(p, body, "petId");
            if (Api.Str(body, "confirmation") != "你快滚吧") throw new ApiError(400, "release_confirmation_required");
            string expected = Api.Str(body, "expectedName");
            if (expected != null && expected != pet.name) throw new ApiError(409, "pet_name_changed");
            if (Busy(p, pet)) throw new ApiError(409, "pet_in_adventure");
            if (p.Jobs.Any(j => j.pets.Any(x => x.id == pet.id))) throw new ApiError(409, "pet_dispatched");
            if (invites.Values.Any(i => i.sender == p.Id && i.status == "pending" && i.PetIds.Contains(pet.id))) throw new ApiError(409, "battle_busy");
            p.Pets.Remove(pet); p.KofLineup.Remove(pet.id);
            if (p.Selected == pet.id) p.Selected = p.Pets.FirstOrDefault()?.id;
            o["message"] = pet.name + " 已放生。";
        }
        static Dictionary<string, int> PointsOf(JsonObject body) {
            var node = body.FirstOrDefault(x => string.Equals(x.Key, "points", StringComparison.OrdinalIgnoreCase)).Value as JsonObject ?? throw new ApiError(400, "invalid_request");
            var points = PointKeys.ToDictionary(k => k, k => Api.Int(node, k) ?? 0);
            if (points.Values.Any(v => v < 0)) throw new ApiError(400, "invalid_request");
            return points;
        }
        static object AllocationPreview(Player p, JsonObject body) {
            var pet = OwnPet(p, body, "petId"); var points = PointsOf(body);
            if (points.Values.Sum() > pet.freePoints) throw new ApiError(409, "points_required");
            var copy = JsonSerializer.Deserialize<Pet>(JsonSerializer.Serialize(pet, Api.Json), Api.Json);
            foreach (var k in PointKeys) copy.allocated[k] = pet.allocated.GetValueOrDefault(k) + points[k];
            Compute(copy);
            return new { revision = pet.allocationRevision, stats = copy.stats };
        }
        static void Allocate(Player p, JsonObject body, Dictionary<string, object> o) {
            var pet = OwnPet(p, body, "petId"); var points = PointsOf(body);
            string revision = Api.Str(body, "revision", "expectedRevision");
            if (revision != null && revision != pet.allocationRevision) throw new ApiError(409, "allocation_changed");
            int sum = points.Values.Sum();
            if (sum == 0 || sum > pet.freePoints) throw new ApiError(409, "points_required");
            foreach (var k in PointKeys) pet.allocated[k] = pet.allocated.GetValueOrDefault(k) + points[k];
            pet.freePoints -= sum; pet.allocationRevision = Revision(); Compute(pet);
            o["message"] = $"已分配 {sum} 点属性。"; o["petId"] = pet.id;
        }
        static void PointReset(Player p, Pet pet, Dictionary<string, object> o) {
            int spent = pet.allocated.Values.Sum();
            if (spent == 0) throw new ApiError(409, "points_not_allocated");
            if (Owned(p, "point_reset") < 1) throw new ApiError(409, "item_required");
            Give(p, "point_reset", -1);
            foreach (var k in PointKeys) pet.allocated[k] = 0;
            pet.freePoints += spent; pet.allocationRevision = Revision(); Compute(pet);
            o["message"] = $"{pet.name} 的 {spent} 点属性已退回。"; o["petId"] = pet.id;
        }

        static int Quota(Player p, Pet pet, ItemInfo info, long now) => info.Effect switch {
            "experience" => pet.level >= LevelCap ? 0 : Owned(p, info.Id),
            "aptitude" => Math.Min(Owned(p, info.Id), Gene(pet, info.Id, now).blocked == "" ? GeneLimit - pet.GeneUses.GetValueOrDefault(YearOf(now)) : 0),
            "growth" => pet.growth >= GrowthCap(SpeciesOf(pet.species)) ? 0 : Owned(p, info.Id),
            "skillReset" or "pointReset" => Math.Min(1, Owned(p, info.Id)),
            _ => 0,
        };
        static string ResetRevision(Pet pet) => pet.id + ":" + pet.allocationRevision + ":" + pet.level + ":" + string.Join(",", pet.skills.Select(s => s.id + s.tier)) + ":" + string.Join(",", pet.aptitudes.Values);

        static object FeedPreview(Player p, JsonObject body) {
            var pet = OwnPet(p, body, "petId"); long now = Api.Now();
            string itemId = Api.Str(body, "itemId");
            var info = ItemOf(itemId ?? "") ?? throw new ApiError(404, "item_required");
            int max = Quota(p, pet, info, now);
            int quantity = Math.Max(1, Math.Min(Api.Int(body, "quantity") ?? 1, Math.Max(1, max)));
            string blocked = Owned(p, itemId) < 1 ? "item_required" : info.Effect == "experience" && pet.level >= LevelCap ? "level_cap"
                : info.Effect == "aptitude" ? Gene(pet, itemId, now).blocked : info.Effect == "growth" && max == 0 ? "growth_capped"
                : info.Effect == "pointReset" && pet.allocated.Values.Sum() == 0 ? "points_not_allocated" : "";
            int levelAfter = pet.level;
            if (info.Effect == "experience") {
                int level = pet.level, xp = pet.experience + info.Amount * quantity;
                while (level < LevelCap && xp >= NextExperience(level)) { xp -= NextExperience(level); level++; }
                levelAfter = level;
            }
            var sp = SpeciesOf(pet.species);
            return new {
                itemId, quantity, maxQuantity = string.IsNullOrEmpty(blocked) ? max : 0, experience = info.Effect == "experience" ? info.Amount * quantity : 0,
                levelBefore = pet.level, levelAfter, blocked,
                gene = info.Effect == "aptitude" || info.Effect == "growth" ? Gene(pet, itemId, now, quantity) : null,
                reset = info.Effect == "skillReset" ? new {
                    revision = ResetRevision(pet), origin = "baby", level = 0, growthMin = 1.0, growthMax = Math.Round(Math.Min(GrowthCap(sp), 1.18), 3),
                    aptitudeRanges = AptKeys.Select((k, i) => (k, new[] { (int)(sp.Apt[i] * .86), Math.Min(Caps(sp)[k], (int)(sp.Apt[i] * 1.15)) })).ToDictionary(x => x.k, x => x.Item2),
                } : null,
            };
        }

        static void Feed(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            var pet = OwnPet(p, body, "petId");
            string itemId = Api.Str(body, "itemId");
            var info = ItemOf(itemId ?? "") ?? throw new ApiError(404, "item_required");
            if (Busy(p, pet) && p.Run.phase == "battle") throw new ApiError(409, "adventure_battle");
            int quantity = Api.Int(body, "quantity") ?? 1;
            if (quantity < 1) throw new ApiError(400, "invalid_request");
            if (Owned(p, itemId) < quantity) throw new ApiError(409, "item_required");
            var rng = new Random();
            switch (info.Effect) {
                case "experience": {
                    if (pet.level >= LevelCap) throw new ApiError(409, "level_cap");
                    int before = pet.level; Give(p, itemId, -quantity); GainExperience(pet, info.Amount * quantity);
                    o["message"] = $"{pet.name} 获得 {info.Amount * quantity} 点经验" + (pet.level > before ? $"，升到 Lv.{pet.level}！" : "。"); break;
                }
                case "aptitude": {
                    var gene = Gene(pet, itemId, now);
                    if (gene.blocked != "") throw new ApiError(409, gene.blocked);
                    if (quantity > gene.remaining) throw new ApiError(409, "gene_limit");
                    int gained = 0;
                    for (int i = 0; i < quantity; i++) {
                        var g = Gene(pet, itemId, now); if (g.blocked != "") break;
                        int gain = (int)Math.Round(g.minGain + rng.NextDouble() * (g.maxGain - g.minGain));
                        pet.aptitudes[g.stat] += Math.Max(1, gain); gained += Math.Max(1, gain);
                        pet.GeneUses[YearOf(now)] = pet.GeneUses.GetValueOrDefault(YearOf(now)) + 1; Give(p, itemId, -1);
                    }
                    pet.allocationRevision = Revision(); Compute(pet);
                    o["message"] = $"{gene.name}生效，{AptNames[Array.IndexOf(AptKeys, gene.stat)]} +{gained}。"; break;
                }
                case "growth": {
                    double cap = GrowthCap(SpeciesOf(pet.species));
                    if (pet.growth >= cap) throw new ApiError(409, "growth_capped");
                    Give(p, itemId, -quantity); double before = pet.growth;
                    pet.growth = Math.Round(Math.Min(cap, pet.growth + info.Amount / 1000.0 * quantity), 3); Compute(pet);
                    o["message"] = $"成长 {before:0.000} → {pet.growth:0.000}。"; break;
                }
                case "skillReset": {
                    string expected = Api.Str(body, "expectedReset");
                    if (expected != null && expected != ResetRevision(pet)) throw new ApiError(409, "pet_reset_changed");
                    Give(p, itemId, -1);
                    var fresh = NewPet(rng, pet.species, pet.quality, 0);
                    pet.level = 0; pet.experience = 0; pet.freePoints = 0; pet.origin = "baby"; pet.allocated.Clear(); pet.aptitudes = fresh.aptitudes;
                    pet.growth = fresh.growth; pet.skills = fresh.skills; pet.allocationRevision = Revision(); Compute(pet);
                    o["message"] = $"{pet.name} 已重塑为 0 级宝宝。"; break;
                }
                case "pointReset": PointReset(p, pet, o); break;
                default: throw new ApiError(409, "item_required");
            }
            o["petId"] = pet.id;
        }

        static void Learn(Player p, Pet pet, string skill, int tier, Dictionary<string, object> o) {
            var info = SkillOf(skill ?? "") ?? throw new ApiError(404, "item_required");
            if (tier is < 1 or > 2) throw new ApiError(400, "invalid_request");
            string book = "book:" + skill + ":" + tier;
            if (Owned(p, book) < 1) throw new ApiError(409, "item_required");
            if (Tier(pet, skill) >= tier) throw new ApiError(409, "skill_known");
            Give(p, book, -1);
            var known = pet.skills.FirstOrDefault(s => s.id == skill);
            string replaced = null;
            int slots = 4 + pet.level / 15;
            if (known != null) known.tier = tier;
            else {
                if (pet.skills.Count >= slots) {
                    var required = SpeciesOf(pet.species).Required;
                    var candidates = pet.skills.Where(s => !required.Contains(s.id)).ToList();
                    if (candidates.Count > 0) { var lost = candidates[new Random().Next(candidates.Count)]; pet.skills.Remove(lost); replaced = SkillName(lost.id); }
                }
                pet.skills.Add(new PetSkill { id = skill, tier = tier });
            }
            Compute(pet);
            o["message"] = $"{pet.name} 学会了{(tier == 2 ? "高级" : "")}{info.Name}" + (replaced != null ? $"，遗忘了{replaced}。" : "。"); o["petId"] = pet.id;
        }

        static string FusionRevision(Pet a, Pet b) => ResetRevision(a) + "|" + ResetRevision(b);
        static object FusionPreview(Player p, string a, string b) {
            var first = p.Pets.FirstOrDefault(x => x.id == a) ?? throw new ApiError(404, "pet_required");
            var second = p.Pets.FirstOrDefault(x => x.id == b) ?? throw new ApiError(404, "pet_required");
            if (first == second) throw new ApiError(400, "invalid_request");
            var candidates = first.skills.Concat(second.skills).GroupBy(s => s.id).Select(g => new { id = g.Key, name = SkillName(g.Key), description = SkillOf(g.Key)?.Description, type = SkillOf(g.Key)?.Type, tier = g.Max(s => s.tier), book = SkillOf(g.Key)?.Book ?? true }).ToList();
            return new {
                revision = FusionRevision(first, second), origin = first.origin == "wild" || second.origin == "wild" ? "wild" : "baby", level = 0, maxSkills = Math.Min(6, candidates.Count),
                candidateSkills = candidates,
                possiblePets = new[] { first, second }.Select(x => x.species).Distinct().Select(s => {
                    var sp = SpeciesOf(s); int q = Math.Max(Array.IndexOf(Qualities, first.quality), Array.IndexOf(Qualities, second.quality));
                    return new {
                        species = s, name = sp.Name, quality = Qualities[Math.Max(0, q)], growthMin = Math.Round(Math.Min(first.growth, second.growth), 3), growthMax = Math.Round(Math.Min(GrowthCap(sp), Math.Max(first.growth, second.growth) + .02), 3),
                        aptitudeRanges = AptKeys.ToDictionary(k => k, k => new[] { Math.Min(first.aptitudes[k], second.aptitudes[k]), Math.Min(Caps(sp)[k], Math.Max(first.aptitudes[k], second.aptitudes[k]) + 20) }),
                        requiredSkills = sp.Required.Select(r => new { id = r, name = SkillName(r), tier = 1 }).ToList(),
                    };
                }).ToList(),
            };
        }
        static void Fusion(Player p, JsonObject body, Dictionary<string, object> o) {
            var first = OwnPet(p, body, "firstId"); var second = OwnPet(p, body, "secondId");
            if (first == second) throw new ApiError(400, "invalid_request");
            string expected = Api.Str(body, "expectedPreview", "revision");
            if (expected != null && expected != FusionRevision(first, second)) throw new ApiError(409, "fusion_changed");
            foreach (var x in new[] { first, second }) {
                if (Busy(p, x)) throw new ApiError(409, "pet_in_adventure");
                if (p.Jobs.Any(j => j.pets.Any(y => y.id == x.id))) throw new ApiError(409, "pet_dispatched");
            }
            var rng = new Random();
            var parent = rng.Next(2) == 0 ? first : second;
            int q = Math.Max(Array.IndexOf(Qualities, first.quality), Array.IndexOf(Qualities, second.quality));
            var child = NewPet(rng, parent.species, Qualities[Math.Max(0, q)], 0, first.origin == "wild" || second.origin == "wild" ? "wild" : "baby");
            var sp = SpeciesOf(child.species);
            foreach (var k in AptKeys) child.aptitudes[k] = Math.Min(Caps(sp)[k], Math.Max(first.aptitudes[k], second.aptitudes[k]) + rng.Next(0, 21));
            child.growth = Math.Round(Math.Min(GrowthCap(sp), Math.Max(first.growth, second.growth) + rng.NextDouble() * .02), 3);
            var pool = first.skills.Concat(second.skills).GroupBy(s => s.id).Select(g => new PetSkill { id = g.Key, tier = g.Max(s => s.tier) }).ToList();
            child.skills = pool.Where(s => sp.Required.Contains(s.id) || rng.NextDouble() < .6).Take(6).ToList();
            foreach (var r in sp.Required) if (!child.skills.Any(s => s.id == r)) child.skills.Insert(0, new PetSkill { id = r });
            Compute(child);
            int at = Math.Min(p.Pets.IndexOf(first), p.Pets.IndexOf(second));
            p.Pets.Remove(first); p.Pets.Remove(second); p.Pets.Insert(Math.Max(0, Math.Min(at, p.Pets.Count)), child);
            p.KofLineup.RemoveAll(id => id == first.id || id == second.id);
            if (p.Selected == first.id || p.Selected == second.id) p.Selected = child.id;
            o["message"] = $"合宠成功：{child.name}（{QualityNames[Math.Max(0, q)]}）已放入宠物背包。"; o["petId"] = child.id;
        }

        // ---------- eggs ----------
        static int EggPhase(Egg e, long now) {
            if (e.startedAt <= 0) return 0;
            long start = e.timelineStartedAt > 0 ? e.timelineStartedAt : e.startedAt;
            return (int)Math.Max(0, Math.Min(Phases - 1, Math.Floor((double)(now - start) / Math.Max(1, e.readyAt - start) * Phases)));
        }
        static readonly (string Id, string Label, string Summary)[] Operations = { ("care", "抚育", "提高出生成长"), ("warm", "温养", "提高出生资质") };
        static void EggView(Player p, Egg e, long now) {
            e.phase = EggPhase(e, now);
            if (e.UsedPhase != e.phase) { e.used.Clear(); e.UsedPhase = e.phase; }
            bool ready = e.startedAt > 0 && now >= e.readyAt;
            // Progress toward the preview's goal (the client shows 品质进度 n / goal): the cultivation
            // done so far, not elapsed time, so an idle egg's state stays the same between polls.
            e.qualityProgress = Math.Min(Phases * OpsPerPhase, e.records.Count(r => r.action == "care" || r.action == "warm"));
            var sp = SpeciesOf(e.Species);
            e.preview = new EggPreview {
                goal = Phases * OpsPerPhase, tendency = sp.Bias, growth = $"+{e.care:0.000}", skill = string.Join("、", sp.Required.Select(SkillName)),
                note = e.startedAt <= 0 ? "开始孵化后可以抚育和温养。" : ready ? "孵化完成，可以领取宠物。" : $"第 {e.phase + 1} / {Phases} 阶段，每阶段每项培养 {OpsPerPhase} 次。",
                actions = Operations.Select(op => {
                    int used = e.used.GetValueOrDefault(op.Id); bool active = e.startedAt > 0 && !ready;
                    return new Operation { id = op.Id, label = op.Label, summary = op.Summary, cost = "免费", limit = OpsPerPhase, remaining = Math.Max(0, OpsPerPhase - used), bonus = op.Id == "care" ? (int)Math.Round(e.care * 1000) : (int)Math.Round(e.enlighten * 1000),
                        available = active && used < OpsPerPhase, reason = !active ? (ready ? "孵化已完成" : "尚未开始孵化") : used >= OpsPerPhase ? "本阶段次数已用完" : "" };
                }).ToList(),
                aptitudes = AptKeys.Select((k, i) => new AptPreview { id = k, name = AptNames[i], text = ((int)(sp.Apt[i] * (.86 + Array.IndexOf(Qualities, e.quality) * .07))).ToString() + "+", bonus = e.enlighten > 0 ? $"+{e.enlighten * 100:0.0}%" : "" }).ToList(),
            };
        }
        static Egg OwnEgg(Player p, JsonObject body) { string id = Api.Str(body, "eggId"); return p.Eggs.FirstOrDefault(e => e.id == id) ?? throw new ApiError(404, "egg_not_active"); }
        static void StartEgg(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            string id = Api.Str(body, "eggId");
            var egg = id == null ? p.Eggs.FirstOrDefault(e => e.startedAt <= 0) ?? throw new ApiError(404, "egg_not_active") : OwnEgg(p, body);
            if (p.Eggs.Any(e => e.startedAt > 0)) throw new ApiError(409, "incubator_full");
            if (egg.startedAt > 0) throw new ApiError(409, "egg_not_active");
            egg.startedAt = egg.timelineStartedAt = now; egg.readyAt = now + IncubationMs; p.HatchDisplay = null;
            egg.records.Add(new Cultivation { at = now, phase = 0, action = "start", text = "放入孵化器，开始孵化", cost = "" });
            o["message"] = $"{QualityNames[Array.IndexOf(Qualities, egg.quality)]}宠物蛋开始孵化。"; o["eggId"] = egg.id;
        }
        static void ClaimEgg(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            string id = Api.Str(body, "eggId");
            var egg = id == null ? p.Eggs.FirstOrDefault(e => e.startedAt > 0) ?? throw new ApiError(404, "egg_not_active") : OwnEgg(p, body);
            if (egg.startedAt <= 0) throw new ApiError(409, "egg_not_active");
            if (now < egg.readyAt) throw new ApiError(409, "egg_not_ready");
            if (p.Pets.Count >= PetLimit) throw new ApiError(409, "pet_capacity");
            var pet = NewPet(new Random(), egg.Species, egg.quality, 0, "baby", egg.enlighten, egg.care);
            p.Eggs.Remove(egg); p.Pets.Add(pet); p.Selected ??= pet.id; p.HatchDisplay = pet.id;
            o["message"] = $"孵出了{pet.name}（{QualityNames[Array.IndexOf(Qualities, pet.quality)]}）！"; o["petId"] = pet.id;
        }
        static void Cultivate(Player p, JsonObject body, string action, Dictionary<string, object> o, long now) {
            var egg = OwnEgg(p, body); EggView(p, egg, now);
            var op = Operations.FirstOrDefault(x => x.Id == action);
            if (op.Id == null) throw new ApiError(400, "invalid_request");
            if (egg.startedAt <= 0 || now >= egg.readyAt) throw new ApiError(409, "egg_not_active");
            if (egg.used.GetValueOrDefault(op.Id) >= OpsPerPhase) throw new ApiError(409, "operations_required");
            egg.used[op.Id] = egg.used.GetValueOrDefault(op.Id) + 1;
            string text;
            if (op.Id == "care") { double before = egg.care; egg.care = Math.Round(egg.care + .002 + new Random().Next(0, 3) * .001, 3); text = $"抚育成功：成长加成 +{before:0.000} → +{egg.care:0.000}"; }
            else { double before = egg.enlighten; egg.enlighten = Math.Round(egg.enlighten + .005, 3); text = $"温养成功：资质加成 +{before * 100:0.0}% → +{egg.enlighten * 100:0.0}%"; }
            egg.records.Add(new Cultivation { at = now, phase = egg.phase, action = op.Id, text = text, cost = "免费" });
            if (egg.records.Count > 30) egg.records.RemoveAt(0);
            egg.bonus[op.Id] = new Dictionary<string, int> { ["total"] = egg.records.Count(r => r.action == op.Id) };
            o["message"] = text; o["eggId"] = egg.id;
        }
        static void UseItem(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            string itemId = Api.Str(body, "itemId");
            if (itemId != null && itemId.StartsWith("book:")) {
                var parts = itemId.Split(':');
                Learn(p, OwnPet(p, body, "petId"), parts.Length > 1 ? parts[1] : null, parts.Length > 2 && int.TryParse(parts[2], out int t) ? t : 1, o); return;
            }
            if (itemId != "hatch_accelerator") throw new ApiError(409, "item_required");
            var egg = OwnEgg(p, body);
            if (egg.startedAt <= 0 || now >= egg.readyAt) throw new ApiError(409, "egg_not_active");
            if (Owned(p, itemId) < 1) throw new ApiError(409, "item_required");
            Give(p, itemId, -1);
            // An hour of incubation passes: the timeline (the phases' origin) moves with readyAt,
            // as the client projects it before asking to confirm a skipped phase.
            egg.readyAt -= 3600_000L; egg.timelineStartedAt = (egg.timelineStartedAt > 0 ? egg.timelineStartedAt : egg.startedAt) - 3600_000L;
            egg.records.Add(new Cultivation { at = now, phase = EggPhase(egg, now), action = "item", text = "使用孵化加速剂，孵化提前 1 小时", cost = "孵化加速剂 ×1" });
            o["message"] = now >= egg.readyAt ? "孵化完成，可以领取宠物。" : "孵化提前了 1 小时。"; o["eggId"] = egg.id;
        }
    }
}

namespace PowerServer {
    static partial class BattlePets {
        // ---------- the pet wheel (BattleWheelArt.Slots in src/BattleWheelWindow.cs) ----------
        static readonly string[] WheelSlots = { "food", "gene", "food", "reset", "food", "book", "gene", "accelerator" };
        static readonly int[] WheelWeights = { 20, 8, 20, 8, 20, 6, 8, 10 };
        static void Spin(Player p, JsonObject body, string requestId, Dictionary<string, object> o, long now) {
            int? day = Api.Int(body, "day", "expectedDay");
            if (day != null && day != p.WheelDay) throw new ApiError(409, "wheel_changed");
            if (p.Spins.Count >= WheelLimit) throw new ApiError(409, "wheel_exhausted");
            var rng = new Random();
            int roll = rng.Next(WheelWeights.Sum()), slot = 0;
            while ((roll -= WheelWeights[slot]) >= 0) slot++;
            string kind = WheelSlots[slot], item; int quantity;
            switch (kind) {
                case "food": item = "exp_snack"; quantity = 3; break;
                case "gene": item = "gene_" + AptKeys[rng.Next(AptKeys.Length)]; quantity = 1; break;
                case "reset": item = "point_reset"; quantity = 1; break;
                case "book": item = "book:" + Skills.Where(s => s.Book).ElementAt(rng.Next(Skills.Count(s => s.Book))).Id + ":1"; quantity = 1; break;
                default: item = "hatch_accelerator"; quantity = 1; break;
            }
            Give(p, item, quantity);
            var spin = new WheelSpin { requestId = requestId, slot = slot, kind = kind, itemId = item, name = ItemName(item), quantity = quantity, at = now };
            p.Spins.Add(spin);
            o["message"] = $"抽中 {spin.name} ×{quantity}！"; o["wheel"] = spin;
        }

        // ---------- dispatch ----------
        static readonly (string Name, string Art, long Minutes, string[] Base, string[] Bonus)[] TaskPool = {
            ("采集晨露", "dew", 2, new[] { "exp_snack:2" }, new[] { "exp_snack:2", "growth_fruit:1", "gene_health:1" }),
            ("巡逻林间小道", "forest", 60, new[] { "exp_snack:3", "experience:200" }, new[] { "point_reset:1", "exp_snack:3", "gene_speed:1" }),
            ("探索山洞", "cave", 120, new[] { "exp_feast:1" }, new[] { "gene_attack:1", "hatch_accelerator:1", "growth_fruit:2" }),
            ("护送商队", "caravan", 240, new[] { "exp_feast:1", "experience:600" }, new[] { "skill_reset:1", "gene_defense:1", "exp_feast:1" }),
            ("湖边钓鱼", "lake", 45, new[] { "exp_snack:2", "experience:100" }, new[] { "gene_magic:1", "exp_snack:2", "hatch_accelerator:1" }),
            ("星空观测", "stars", 180, new[] { "growth_fruit:1" }, new[] { "gene_dodge:1", "book", "exp_feast:1" }),
        };
        static Reward RewardOf(string spec, Random rng) {
            if (spec == "book") { var s = Skills.Where(x => x.Book).ElementAt(rng.Next(Skills.Count(x => x.Book))); return new Reward { id = "book:" + s.Id + ":1", name = s.Name + "技能书", quantity = 1 }; }
            var parts = spec.Split(':'); return new Reward { id = parts[0], name = ItemName(parts[0]), quantity = int.Parse(parts[1]) };
        }
        /// <summary>Four tasks a day (a short one first), chosen and conditioned by the day and the account.</summary>
        static List<DispatchTask> Tasks(Player p, int day) {
            var rng = new Random(day * 7919 + p.Id.GetHashCode());
            return TaskPool.Take(1).Concat(TaskPool.Skip(1).OrderBy(_ => rng.Next()).Take(3)).Select((t, n) => new DispatchTask {
                id = day + "-" + n, name = t.Name, art = t.Art, durationMs = p.DispatchTaskMs ?? t.Minutes * 60_000L,
                baseRewards = t.Base.Select(x => RewardOf(x, rng)).ToList(), bonusRewards = t.Bonus.Select(x => RewardOf(x, rng)).ToList(),
                conditions = new List<Condition> {
                    new() { kind = "quality", value = "blue", label = "蓝色或更高品质的宠物" },
                    new() { kind = "species", value = Species[rng.Next(Species.Length)].Id, label = "" },
                    new() { kind = "skill", value = Skills[rng.Next(20)].Id, label = "" },
                }.Select(c => { if (c.kind == "species") c.label = "带上" + SpeciesOf(c.value).Name; else if (c.kind == "skill") c.label = "会" + SkillName(c.value) + "的宠物"; return c; }).ToList(),
            }).ToList();
        }
        static void DispatchStart(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            int? day = Api.Int(body, "expectedDay");
            if (day != null && day != p.DispatchDay) throw new ApiError(409, "dispatch_day_changed");
            string taskId = Api.Str(body, "taskId");
            var task = p.Tasks.FirstOrDefault(t => t.id == taskId) ?? throw new ApiError(404, "dispatch_task_missing");
            if (task.started) throw new ApiError(409, "dispatch_already_started");
            if (p.Jobs.Count >= p.MaxTeams) throw new ApiError(409, "dispatch_full");
            var ids = (body.FirstOrDefault(x => string.Equals(x.Key, "petIds", StringComparison.OrdinalIgnoreCase)).Value as JsonArray)?.Select(x => x?.ToString()).ToList() ?? new();
            if (ids.Count is < 1 or > 3 || ids.Distinct().Count() != ids.Count) throw new ApiError(400, "invalid_formation");
            var pets = ids.Select(id => p.Pets.FirstOrDefault(x => x.id == id) ?? throw new ApiError(404, "pet_required")).ToList();
            if (pets.Any(x => p.Jobs.Any(j => j.pets.Any(y => y.id == x.id)))) throw new ApiError(409, "pet_dispatched");
            int met = task.conditions.Count(c => pets.Any(x => c.kind == "quality" ? Array.IndexOf(Qualities, x.quality) >= Array.IndexOf(Qualities, c.value)
                : c.kind == "species" ? x.species == c.value : x.skills.Any(s => s.id == c.value)));
            task.started = true;
            var job = new DispatchJob { id = Guid.NewGuid().ToString(), taskId = task.id, name = task.name, art = task.art, pets = pets, startedAt = now, readyAt = now + task.durationMs,
                Rewards = task.baseRewards.Concat(task.bonusRewards.Take(met)).ToList() };
            p.Jobs.Add(job);
            o["message"] = $"{string.Join("、", pets.Select(x => x.name))} 出发去{task.name}了。"; o["jobId"] = job.id;
        }
        static void DispatchClaim(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            string id = Api.Str(body, "jobId");
            var job = p.Jobs.FirstOrDefault(j => j.id == id) ?? throw new ApiError(404, "dispatch_job_missing");
            if (now < job.readyAt) throw new ApiError(409, "dispatch_not_ready");
            p.Jobs.Remove(job);
            foreach (var r in job.Rewards) {
                if (r.id == "experience") foreach (var pet in job.pets.Select(x => p.Pets.FirstOrDefault(y => y.id == x.id)).Where(x => x != null && x.level < LevelCap)) GainExperience(pet, r.quantity);
                else Give(p, r.id, r.quantity);
            }
            p.Receipts.Insert(0, new Receipt { name = job.name, at = now, rewards = job.Rewards });
            if (p.Receipts.Count > 10) p.Receipts.RemoveAt(10);
            o["message"] = $"{job.name}完成，奖励已放入背包。"; o["dispatchRewards"] = job.Rewards;
        }

        // ---------- matching, invites, battles ----------
        static Pet Active(Player p) => p.Pets.FirstOrDefault(x => x.id == p.Selected) ?? throw new ApiError(409, "pet_required");
        static bool Sent(Player p) => invites.Values.Any(i => i.sender == p.Id && i.status == "pending");
        static void Match(Player p, Dictionary<string, object> o, long now) {
            var pet = Active(p);
            if (p.QueueExpires != null || Sent(p)) throw new ApiError(409, "battle_busy");
            if (p.Run != null && p.Run.status == "active" && p.Run.phase == "battle") throw new ApiError(409, "adventure_active");
            var other = players.Values.FirstOrDefault(x => x != p && x.QueueExpires != null && x.QueueExpires >= now && x.Pets.Any(y => y.id == x.Selected));
            if (other == null) { p.QueueExpires = now + QueueMs; o["message"] = "正在寻找对手…"; return; }
            other.QueueExpires = null;
            // The one who waited is side 0.
            var r = Store(Simulate(new List<Pet> { Active(other) }, new List<Pet> { pet }, "duel", new[] { other.Id, p.Id }, new Random()), other, p);
            other.PendingBattle = p.PendingBattle = r.id;
            o["message"] = "匹配成功！"; o["battleId"] = r.id;
        }
        static void Cancel(Player p, Dictionary<string, object> o, long now) {
            p.QueueExpires = null;
            int closed = 0;
            foreach (var i in invites.Values.Where(i => i.sender == p.Id && i.status == "pending").ToList()) { Close(i, "cancelled"); closed++; }
            o["message"] = closed > 0 ? "邀请已取消。" : "已取消匹配。";
        }
        static Result Store(Result r, params Player[] who) {
            results[r.id] = r;
            foreach (var p in who) { p.Battles.Add(r.id); if (p.Battles.Count > 20) p.Battles.RemoveAt(0); }
            return r;
        }
        static void InviteFriend(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            string conversation = Api.Str(body, "conversationId");
            var friend = Messenger.Friends(p.Id).FirstOrDefault(f => f.ConversationId == conversation);
            if (friend.AccountId == null) throw new ApiError(404, "not_friend");
            if (friend.Blocked) throw new ApiError(403, "relation_unavailable");
            if (p.QueueExpires != null || Sent(p)) throw new ApiError(409, "battle_busy");
            bool kof = Api.Str(body, "mode") == "kof";
            List<string> ids;
            if (kof) {
                ids = (body.FirstOrDefault(x => string.Equals(x.Key, "petIds", StringComparison.OrdinalIgnoreCase)).Value as JsonArray)?.Select(x => x?.ToString()).ToList() ?? new();
                if (ids.Count is < 1 or > 3 || ids.Distinct().Count() != ids.Count || ids.Any(id => p.Pets.All(x => x.id != id))) throw new ApiError(400, "invalid_formation");
                p.KofLineup = ids.ToList();
            } else ids = new List<string> { Active(p).id };
            var lead = p.Pets.First(x => x.id == ids[0]);
            var invite = new Invite {
                id = Guid.NewGuid().ToString(), sender = p.Id, recipient = friend.AccountId, status = "pending", mode = kof ? "kof" : "duel",
                petName = lead.name, species = lead.species, level = lead.level, expires = now + InviteMs, ConversationId = conversation, PetIds = ids,
            };
            invites[invite.id] = invite;
            var message = Messenger.Post(conversation, p.Id, kof ? "向你发起 3v3 擂台邀请" : "向你发起 1v1 宠物对战邀请", m => m.battleInvite = invite.View());
            invite.MessageId = message.id;
            o["message"] = "邀请已发到聊天。"; o["inviteId"] = invite.id;
        }
        /// <summary>Closes an invite and changes its chat card in place.</summary>
        static void Close(Invite i, string status, string battleId = null) {
            i.status = status; i.battleId = battleId;
            if (i.MessageId != null) try { Messenger.Update(i.ConversationId, i.MessageId, m => m.battleInvite = i.View()); } catch (ApiError) { }
        }
        static void Respond(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            string id = Api.Str(body, "inviteId");
            var invite = invites.GetValueOrDefault(id ?? "");
            if (invite == null || invite.recipient != p.Id || invite.status != "pending" || invite.expires < now) throw new ApiError(409, "invite_closed");
            string decision = Api.Str(body, "decision");
            if (decision == "reject") { Close(invite, "rejected"); o["message"] = "已拒绝邀请。"; o["inviteId"] = invite.id; return; }
            if (decision != "accept") throw new ApiError(400, "invalid_request");
            if (p.Run != null && p.Run.status == "active" && p.Run.phase == "battle") throw new ApiError(409, "adventure_active");
            if (p.QueueExpires != null || Sent(p)) throw new ApiError(409, "battle_busy");
            var sender = players[invite.sender];
            List<Pet> mine;
            if (invite.mode == "kof") {
                var ids = (body.FirstOrDefault(x => string.Equals(x.Key, "petIds", StringComparison.OrdinalIgnoreCase)).Value as JsonArray)?.Select(x => x?.ToString()).ToList() ?? new();
                if (ids.Count is < 1 or > 3 || ids.Distinct().Count() != ids.Count || ids.Any(x => p.Pets.All(y => y.id != x))) throw new ApiError(400, "invalid_formation");
                mine = ids.Select(x => p.Pets.First(y => y.id == x)).ToList(); p.KofLineup = ids;
            } else {
                string petId = Api.Str(body, "petId");
                if (p.Selected == null) throw new ApiError(409, "pet_required");
                if (petId != null && petId != p.Selected) throw new ApiError(409, "formation_changed");
                mine = new List<Pet> { Active(p) };
            }
            var theirs = invite.PetIds.Select(x => sender.Pets.FirstOrDefault(y => y.id == x)).Where(x => x != null).ToList();
            if (theirs.Count == 0) { Close(invite, "cancelled"); throw new ApiError(409, "invite_closed"); }
            var r = Store(Simulate(theirs, mine, invite.mode, new[] { sender.Id, p.Id }, new Random()), sender, p);
            sender.PendingBattle = r.id; p.PendingBattle = r.id;
            Close(invite, "accepted", r.id);
            o["message"] = "对战开始！"; o["battleId"] = r.id; o["inviteId"] = invite.id;
        }
    }
}

namespace PowerServer {
    // ---------- the battle simulator ----------
    /// <summary>One pet in a battle: its pet snapshot and what changes during the fight.</summary>
    sealed class Fighter {
        public Pet Pet; public int Side, Index, Hp, Mp, MaxHp, MaxMp, PoisonTurns, NeuroStacks, NeuroTurns, StealthTurns;
        public bool Guard, Charge, Revived, Out;
        public int Tier(string skill) => Pet.skills.FirstOrDefault(s => s.id == skill)?.tier ?? 0;
        public string Name => Pet.name;
        public int Stat(string k) => Pet.stats.GetValueOrDefault(k);
        public bool Alive => Hp > 0;
    }

    /// <summary>
    /// A turn-based fight: each round both pets act by speed (a spell, a heal, a guard, a charge, a
    /// mana drain or an attack with the skills they know: strikes, crits, poison and neurotoxin
    /// stacks, combos, counters, thorns, reflects, absorbs, leech and karma heals, revives), then
    /// poison, neurotoxin, regeneration and meditation tick. Every event records both sides' state
    /// after it. Duels last up to 20 rounds (then the healthier side wins); kof bouts last up to 8
    /// rounds, after which both fighters retire, and the next fighters enter.
    /// </summary>
    sealed class Simulation {
        readonly Random rng; readonly bool kof; readonly List<Fighter>[] teams = new List<Fighter>[2];
        readonly Fighter[] cur = new Fighter[2];
        public readonly List<Event> Events = new(); public readonly List<Bout> Bouts = new();
        public int Round, TotalRounds, Bout = 1;
        public Queue<(int Side, string Token)> Script;

        public Simulation(List<Pet> a, List<Pet> b, bool kof, Random rng) {
            this.rng = rng; this.kof = kof;
            teams[0] = a.Select((p, i) => Make(p, 0, i)).ToList(); teams[1] = b.Select((p, i) => Make(p, 1, i)).ToList();
            cur[0] = teams[0][0]; cur[1] = teams[1][0];
        }
        static Fighter Make(Pet p, int side, int index) => new() { Pet = p, Side = side, Index = index, Hp = p.stats["hp"], MaxHp = p.stats["hp"], Mp = p.stats["mp"], MaxMp = p.stats["mp"] };

        Frame FrameOf(Fighter f) {
            var frame = new Frame { hp = Math.Max(0, f.Hp), mp = Math.Max(0, f.Mp), hidden = f.StealthTurns > 0 && f.Alive, guard = f.Guard, charge = f.Charge, poison = f.PoisonTurns > 0 || f.NeuroStacks > 0 };
            if (f.PoisonTurns > 0) frame.statuses.Add(new Status { skill = "poison", name = "中毒", turns = f.PoisonTurns });
            if (f.NeuroStacks > 0) frame.statuses.Add(new Status { skill = "neurotoxin", name = "神经毒素", stacks = f.NeuroStacks, turns = f.NeuroTurns });
            if (f.StealthTurns > 0 && f.Alive) frame.statuses.Add(new Status { skill = "stealth", name = "隐身", turns = f.StealthTurns });
            if (f.Guard) frame.statuses.Add(new Status { skill = "guard", name = "坚盾" });
            if (f.Charge) frame.statuses.Add(new Status { skill = "charge", name = "蓄力" });
            return frame;
        }
        public List<Frame> Frames() => new() { FrameOf(cur[0]), FrameOf(cur[1]) };
        Cue CueOf(Fighter f, string skill, string phase = "impact") => new() { skill = skill, name = BattlePets.SkillNameOf(skill), tier = Math.Max(1, f.Tier(skill)), phase = phase, actor = f.Side };
        Event Add(string type, int actor, int target, string text, string skill = null, List<Cue> cues = null, bool critical = false, int amount = 0) {
            var e = new Event { type = type, actor = actor, target = target, text = text, skill = skill, cues = cues ?? new List<Cue>(), critical = critical, amount = amount, round = Round, bout = kof ? Bout : 0, state = Frames() };
            if (kof) { e.fighters = new[] { cur[0].Index, cur[1].Index }; }
            Events.Add(e); return e;
        }
        bool Chance(double p, string flag, string token) => Script != null ? token != null && token.Contains(flag) : rng.NextDouble() < p;
        int Vary(double v) => Math.Max(1, (int)Math.Round(v * (Script != null ? 1 : .9 + rng.NextDouble() * .2)));

        void Hurt(Fighter f, int damage) { f.Hp = Math.Max(0, f.Hp - damage); }
        void Heal(Fighter f, int amount) { f.Hp = Math.Min(f.MaxHp, f.Hp + amount); }

        /// <summary>A fighter reaching 0 may come back once (复苏 three tenths, 凤凰之魂 half).</summary>
        void Down(Fighter f) {
            if (f.Hp > 0 || f.Revived) return;
            string skill = f.Tier("phoenix") > 0 ? "phoenix" : f.Tier("revive") > 0 ? "revive" : null;
            if (skill == null) return;
            f.Revived = true; int back = (int)(f.MaxHp * (skill == "phoenix" ? .5 : .3)); f.Hp = back;
            f.PoisonTurns = 0; f.NeuroStacks = 0; f.NeuroTurns = 0;
            Add("revive", f.Side, f.Side, $"{f.Name} {(skill == "phoenix" ? "浴火重生" : "复苏")}，回复 {back} 点气血", skill, new() { CueOf(f, skill) }, false, back);
        }

        void Opening() {
            foreach (var f in cur) if (f.Alive && f.Tier("stealth") > 0 && f.StealthTurns == 0) {
                f.StealthTurns = 2;
                Add("status", f.Side, f.Side, $"{f.Name} 隐入暗处", "stealth", new() { CueOf(f, "stealth") });
            }
        }

        void Act(Fighter a, Fighter t, string token) {
            if (!a.Alive || !t.Alive) return;
            if (token != null) {
                string verb = token.Split('+')[0];
                if (verb == "h") { HealSelf(a, true); return; }
                if (verb == "d") { Defend(a); return; }
                if (verb == "w") { ChargeUp(a, t); return; }
                if (verb == "r") { Drain(a, t); return; }
                if (verb.StartsWith("c:")) { Cast(a, t, verb[2..], token); return; }
                Strike(a, t, token, true, true); return;
            }
            if (a.Tier("heal") > 0 && a.Hp < a.MaxHp * .45 && a.Mp >= 20 && rng.NextDouble() < .7) { HealSelf(a, false); return; }
            if (a.Tier("guard") > 0 && !a.Guard && a.Hp < a.MaxHp * .6 && rng.NextDouble() < .3) { Defend(a); return; }
            if (a.Tier("charge") > 0 && !a.Charge && rng.NextDouble() < .2) { ChargeUp(a, t); return; }
            if (a.Tier("drain") > 0 && t.Mp > 10 && a.Mp < a.MaxMp * .5 && rng.NextDouble() < .4) { Drain(a, t); return; }
            var spells = BattlePets.SpellIds.Where(s => a.Tier(s) > 0).ToList();
            if (spells.Count > 0 && rng.NextDouble() < .6) {
                string spell = spells[rng.Next(spells.Count)];
                if (a.Mp >= Cost(spell)) { Cast(a, t, spell, null); return; }
            }
            Strike(a, t, null, true, true);
        }
        static int Cost(string spell) => spell == "star_fall" ? 35 : 18;

        void HealSelf(Fighter a, bool full) {
            if (!full) a.Mp -= 20;
            int amount = full ? a.MaxHp - a.Hp : Math.Min(a.MaxHp - a.Hp, (int)(a.Stat("spirit") * 1.5 + a.MaxHp * .15));
            Heal(a, amount);
            Add("heal", a.Side, a.Side, $"{a.Name} 施放治愈术，回复 {amount} 点气血", "heal", new() { CueOf(a, "heal", "before") }, false, amount);
        }
        void Defend(Fighter a) { a.Guard = true; Add("defend", a.Side, a.Side, $"{a.Name} 举起坚盾，准备防御", "guard", new() { CueOf(a, "guard") }); }
        void ChargeUp(Fighter a, Fighter t) { a.Charge = true; Add("wait", a.Side, t.Side, $"{a.Name} 蓄力，下一击威力大增", "charge", new() { CueOf(a, "charge") }); }
        void Drain(Fighter a, Fighter t) {
            int amount = Math.Min(t.Mp, Vary(15 + a.Stat("spirit") * .25));
            t.Mp -= amount; a.Mp = Math.Min(a.MaxMp, a.Mp + amount);
            Add("drain", a.Side, t.Side, $"{a.Name} 汲取了 {t.Name} {amount} 点法力", "drain", new() { CueOf(a, "drain") }, false, amount);
        }

        void Cast(Fighter a, Fighter t, string spell, string token) {
            a.Mp = Math.Max(0, a.Mp - Cost(spell));
            double raw = (a.Stat("spirit") * 1.3 + a.Pet.level * 2 - t.Stat("spirit") * .5) * (spell == "star_fall" ? 1.6 : 1) * (1 + .15 * (a.Tier(spell) - 1));
            int damage = Vary(Math.Max(a.Stat("spirit") * .3, raw));
            if (t.Guard) { damage = Math.Max(1, damage / 2); t.Guard = false; }
            Hurt(t, damage);
            string name = BattlePets.SkillNameOf(spell);
            Add("cast", a.Side, t.Side, $"{a.Name} 施放{name}，对 {t.Name} 造成 {damage} 点法术伤害", spell, new() { CueOf(a, spell, "before") }, false, damage);
            if (!t.Alive) { Down(t); return; }
            if (t.Tier("absorb") > 0) {
                int back = Math.Min(t.MaxHp - t.Hp, Math.Max(1, damage / 5)); Heal(t, back);
                Add("absorb", t.Side, t.Side, $"{t.Name} 吸收魔力，回复 {back} 点气血", "absorb", new() { CueOf(t, "absorb") }, false, back);
            }
            if (t.Tier("magic_reflect") > 0 && a.Alive) {
                int reflected = Math.Max(1, (int)(damage * .3)); Hurt(a, reflected);
                Add("reflect", t.Side, a.Side, $"{t.Name} 反弹法术，{a.Name} 受到 {reflected} 点伤害", "magic_reflect", new() { CueOf(t, "magic_reflect") }, false, reflected);
                if (!a.Alive) Down(a);
            }
        }

        void Strike(Fighter a, Fighter t, string token, bool counterable, bool combo, string cueSkill = null) {
            if (!a.Alive || !t.Alive) return;
            // A scripted "+combo=..." names the follow-up strike; the rest is this strike's.
            string follow = null;
            if (token != null && token.Contains("+combo=")) { int cut = token.IndexOf("+combo="); follow = "a:" + token[(cut + 7)..]; token = token[..cut] + "+combo"; }
            var cues = new List<Cue>();
            if (cueSkill != null) cues.Add(CueOf(a, cueSkill));
            double dodge = .04 + (t.Pet.aptitudes.GetValueOrDefault("dodge", 1000) - 1000) / 5000.0 + .05 * t.Tier("dodge") + .03 * t.Tier("lucky") + (t.StealthTurns > 0 ? .25 : 0) - .05 * a.Tier("focus");
            bool miss = token != null ? token.StartsWith("m") : rng.NextDouble() < Math.Max(.02, Math.Min(.45, dodge));
            if (miss) { Add("miss", a.Side, t.Side, $"{a.Name} 发起攻击，被 {t.Name} 闪开了", null, cues); return; }
            // The strike skill: the one the script names, else each known one has its chance.
            string modifier = null;
            if (token != null) { string verb = token.Split('+')[0]; if (verb.StartsWith("a:")) modifier = verb[2..]; }
            else foreach (var s in BattlePets.StrikeIds.Where(s => a.Tier(s) > 0).OrderBy(_ => rng.Next())) if (rng.NextDouble() < .35) { modifier = s; break; }
            double defense = t.Stat("defense") * (t.Tier("fortify") > 0 ? 1.1 : 1) * (modifier == "breach" ? .6 : 1);
            double raw = a.Stat("attack") * 1.2 - defense * .6;
            raw = Math.Max(a.Stat("attack") * .2, raw) * (1 + .1 * a.Tier("brawn"));
            if (modifier is "cleave" or "quake") raw *= 1.35; else if (modifier is "pierce" or "shadow_claw") raw *= 1.15; else if (modifier == "gale") raw *= 1.1;
            if (modifier == "mana_strike") raw += a.Stat("spirit") * .4;
            bool berserk = a.Tier("berserk") > 0 && (token != null ? token.Contains("+berserk") : a.Hp < a.MaxHp / 2);
            if (berserk) { raw *= 1.25; cues.Add(CueOf(a, "berserk")); }
            if (a.Charge) { raw *= 1.8; a.Charge = false; cues.Add(CueOf(a, "charge")); }
            double critChance = .05 + .12 * a.Tier("crit") + .03 * a.Tier("lucky") + .05 * a.Tier("focus");
            bool critical = token != null ? token.Contains("+crit") : rng.NextDouble() < critChance;
            if (critical) { raw *= t.Tier("fortify") > 0 ? 1.3 : 1.6; cues.Add(CueOf(a, "crit")); }
            int damage = Vary(raw);
            if (token != null && token.Contains("+kill")) damage = Math.Max(damage, t.Hp + (t.Guard ? t.Hp : 0));
            if (t.Guard) { damage = Math.Max(1, damage / 2); t.Guard = false; }
            if (modifier != null) cues.Insert(0, CueOf(a, modifier));
            Hurt(t, damage);
            if (modifier == "mana_strike") t.Mp = Math.Max(0, t.Mp - 15);
            string skill = modifier;
            if (a.Tier("poison") > 0 && (modifier == "poison" || token == null || token.Contains("poison"))) { t.PoisonTurns = 3; if (modifier == null) { cues.Add(CueOf(a, "poison")); skill ??= "poison"; } }
            if (a.Tier("neurotoxin") > 0 && (modifier == "neurotoxin" || token == null || token.Contains("neurotoxin"))) {
                int cap = a.Tier("neurotoxin") >= 2 ? 5 : 3;
                t.NeuroStacks = Math.Min(cap, t.NeuroStacks + 1); t.NeuroTurns = 3;
                if (modifier != "neurotoxin") cues.Add(CueOf(a, "neurotoxin"));
                skill = "neurotoxin";
            }
            string verbText = modifier == null ? "攻击" : "使出" + BattlePets.SkillNameOf(modifier) + "攻击";
            Add("attack", a.Side, t.Side, $"{a.Name} {verbText} {t.Name}，造成 {damage} 点伤害{(critical ? "（暴击）" : "")}", skill ?? "attack", cues, critical, damage);
            if (!t.Alive) { Down(t); if (!t.Alive) return; }
            if (a.Tier("leech") > 0 && (token == null || token.Contains("+leech"))) {
                int back = Math.Min(a.MaxHp - a.Hp, Math.Max(1, damage / 5)); Heal(a, back);
                Add("heal", a.Side, a.Side, $"{a.Name} 吸血回复 {back} 点气血", "leech", new() { CueOf(a, "leech") }, false, back);
            }
            if (a.Tier("karma") > 0 && Chance(.5, "+karma", token)) {
                int back = Math.Min(a.MaxHp - a.Hp, Math.Max(1, (int)(damage * .15))); Heal(a, back);
                Add("heal", a.Side, a.Side, back > 0 ? $"{a.Name} 业力回复 {back} 点气血" : $"{a.Name} 业力流转，气血已满", "karma", new() { CueOf(a, "karma") }, false, back);
            }
            if (t.Tier("thorns") > 0) {
                int reflected = Math.Max(1, (int)(damage * .2)); Hurt(a, reflected);
                Add("reflect", t.Side, a.Side, $"{t.Name} 的荆棘反伤 {a.Name} {reflected} 点", "thorns", new() { CueOf(t, "thorns") }, false, reflected);
                if (!a.Alive) { Down(a); if (!a.Alive) return; }
            }
            if (counterable && t.Tier("counter") > 0 && Chance(.3, "+counter", token)) Strike(t, a, token == null ? null : "a", false, false, "counter");
            if (combo && a.Tier("combo") > 0 && a.Alive && t.Alive && Chance(.35, "+combo", token)) {
                Strike(a, t, token == null ? null : follow ?? "a", true, false, "combo");
            }
        }

        void EndOfRound() {
            foreach (var f in cur) {
                if (!f.Alive) continue;
                var other = cur[1 - f.Side];
                if (f.PoisonTurns > 0) {
                    int d = Math.Max(1, (int)(f.MaxHp * .06)); Hurt(f, d); f.PoisonTurns--;
                    Add("status", other.Side, f.Side, $"{f.Name} 毒性发作，损失 {d} 点气血", "poison", new() { CueOf(other, "poison") }, false, d);
                    if (!f.Alive) { Down(f); if (!f.Alive) continue; }
                }
                if (f.NeuroStacks > 0) {
                    int d = Math.Max(1, (int)(f.MaxHp * .03 * f.NeuroStacks)); Hurt(f, d);
                    int stacks = f.NeuroStacks;
                    if (--f.NeuroTurns <= 0) f.NeuroStacks = 0;
                    Add("status", other.Side, f.Side, $"{f.Name} 神经毒素发作（{stacks} 层），损失 {d} 点气血", "neurotoxin", new() { CueOf(other, "neurotoxin") }, false, d);
                    if (!f.Alive) { Down(f); if (!f.Alive) continue; }
                }
                if (f.Tier("regen") > 0 && f.Hp < f.MaxHp) {
                    int back = Math.Min(f.MaxHp - f.Hp, Math.Max(1, (int)(f.MaxHp * .05))); Heal(f, back);
                    Add("heal", f.Side, f.Side, $"{f.Name} 再生回复 {back} 点气血", "regen", new() { CueOf(f, "regen") }, false, back);
                }
                if (f.Tier("meditation") > 0 && f.Mp < f.MaxMp) {
                    int back = Math.Min(f.MaxMp - f.Mp, Math.Max(1, f.MaxMp / 10)); f.Mp += back;
                    Add("status", f.Side, f.Side, $"{f.Name} 冥想回复 {back} 点法力", "meditation", new() { CueOf(f, "meditation") }, false, back);
                }
                if (f.StealthTurns > 0) f.StealthTurns--;
            }
        }

        /// <summary>Rounds until one side's current pet is down or the round limit; true when someone fell.</summary>
        bool Fight(int limit, List<List<(int Side, string Token)>> rounds = null) {
            for (int n = 0; rounds != null ? n < rounds.Count : n < limit; n++) {
                Round++; TotalRounds++;
                Add("round", -1, -1, $"第 {Round} 回合");
                var order = rounds != null ? rounds[n].Select(x => (cur[x.Side], x.Token)).ToList()
                    : cur.OrderByDescending(f => f.Stat("speed") * (1 + .1 * f.Tier("swift"))).ThenBy(_ => rng.Next()).Select(f => (f, (string)null)).ToList();
                foreach (var (f, token) in order) { Act(f, cur[1 - f.Side], token); if (!cur[0].Alive || !cur[1].Alive) return true; }
                EndOfRound();
                if (!cur[0].Alive || !cur[1].Alive) return true;
            }
            return false;
        }

        public int Run(List<List<(int Side, string Token)>> script = null) {
            if (script != null) Script = new Queue<(int, string)>();
            Add("start", -1, -1, kof ? $"3v3 擂台开始：{string.Join("、", teams[0].Select(f => f.Name))} 对战 {string.Join("、", teams[1].Select(f => f.Name))}" : $"对战开始：{cur[0].Name} 对战 {cur[1].Name}");
            if (!kof) {
                Opening();
                bool fell = Fight(20, script);
                int winner = cur[0].Alive && !cur[1].Alive ? 0 : cur[1].Alive && !cur[0].Alive ? 1 : -1;
                if (!fell) { double r0 = cur[0].Hp / (double)cur[0].MaxHp, r1 = cur[1].Hp / (double)cur[1].MaxHp; winner = Math.Abs(r0 - r1) < 1e-9 ? -1 : r0 > r1 ? 0 : 1; }
                Add("result", winner, winner < 0 ? -1 : 1 - winner, winner < 0 ? "双方势均力敌，战成平局" : $"{cur[winner].Name} 获胜！" + (fell ? "" : "（回合用尽，按剩余气血判定）"));
                return winner;
            }
            while (true) {
                var initial = Frames();
                var bout = new Bout { number = Bout, fighters = new[] { cur[0].Index, cur[1].Index }, initial = initial };
                Round = 0; Opening();
                bool fell = Fight(8);
                bout.rounds = Round; bout.final = Frames();
                bool[] retired = { !cur[0].Alive || !fell, !cur[1].Alive || !fell };
                bout.winner = retired[0] && retired[1] ? -1 : retired[0] ? 1 : 0;
                Bouts.Add(bout);
                Add("bout_end", bout.winner, bout.winner < 0 ? -1 : 1 - bout.winner, !fell ? $"第 {Bout} 局回合用尽，双方退场" : $"第 {Bout} 局结束，{(retired[0] ? cur[0].Name : cur[1].Name)} 倒下").retired = retired;
                bool[] changed = new bool[2];
                for (int s = 0; s < 2; s++) if (retired[s]) { cur[s].Out = true; var next = teams[s].FirstOrDefault(f => !f.Out && f.Index > cur[s].Index); if (next != null) { cur[s] = next; changed[s] = true; } }
                bool[] left = { teams[0].Any(f => !f.Out), teams[1].Any(f => !f.Out) };
                if (!left[0] || !left[1]) {
                    int winner = left[0] ? 0 : left[1] ? 1 : -1;
                    Add("result", winner, winner < 0 ? -1 : 1 - winner, winner < 0 ? "双方全员退场，擂台战成平局" : $"{(winner == 0 ? "左方" : "右方")}队伍获胜！").retired = new[] { cur[0].Out, cur[1].Out };
                    return winner;
                }
                // The one who stayed keeps its health; statuses end with the bout.
                foreach (var f in cur) { f.PoisonTurns = 0; f.NeuroStacks = 0; f.NeuroTurns = 0; f.Guard = false; f.Charge = false; f.StealthTurns = 0; }
                Bout++;
                Add("entry", -1, -1, string.Join("，", Enumerable.Range(0, 2).Where(s => changed[s]).Select(s => cur[s].Name + " 登场")), null).changed = changed;
            }
        }
    }

    static partial class BattlePets {
        internal static string SkillNameOf(string id) => SkillName(id);
        internal static IEnumerable<string> SpellIds => Spells;
        internal static IEnumerable<string> StrikeIds => Strikes;

        static Pet Snapshot(Pet pet) {
            var copy = JsonSerializer.Deserialize<Pet>(JsonSerializer.Serialize(pet, Api.Json), Api.Json);
            copy.genePreviews = new(); copy.Power = pet.Power; return copy;
        }
        static AccountRef Who(string id) => id == "adventure" ? new AccountRef { id = "adventure", displayName = "探险守卫" } : new AccountRef { id = id, displayName = Messenger.Profile(id)?.displayName ?? "玩家" };

        /// <summary>Side 0 is the first team's account (the inviter, the one who waited, the explorer).</summary>
        internal static Result Simulate(List<Pet> a, List<Pet> b, string mode, string[] accounts, Random rng, List<List<(int, string)>> script = null) {
            bool kof = mode == "kof";
            var left = a.Select(Snapshot).ToList(); var right = b.Select(Snapshot).ToList();
            var sim = new Simulation(left, right, kof, rng);
            int winner = sim.Run(script);
            return new Result {
                id = Guid.NewGuid().ToString("D"), mode = kof ? "kof" : mode == "adventure" ? "adventure" : "duel", created = Api.Now(), winner = winner, rounds = sim.TotalRounds,
                pets = new List<Pet> { left[0], right[0] }, teams = kof ? new List<List<Pet>> { left, right } : new List<List<Pet>>(),
                bouts = sim.Bouts, events = sim.Events, accounts = accounts.Select(Who).ToList(),
            };
        }
    }
}

namespace PowerServer {
    static partial class BattlePets {
        // ---------- the adventure: 100 floors, a boss every 5, buffs, rewards, wild pets ----------
        const int Floors = 100, StackCap = 999;
        static readonly Buff[] BuffPool = {
            new() { id = "might", name = "力量祝福", category = "攻击", description = "本轮探险中攻击提高", icon = "sharpen", amount = .08 },
            new() { id = "bulwark", name = "守护祝福", category = "防御", description = "本轮探险中防御提高", icon = "iron_skin", amount = .08 },
            new() { id = "haste", name = "迅捷祝福", category = "速度", description = "本轮探险中速度提高", icon = "swift", amount = .08 },
            new() { id = "vigor", name = "生命祝福", category = "气血", description = "本轮探险中气血提高", icon = "vitality", amount = .08 },
            new() { id = "insight", name = "智慧祝福", category = "法术", description = "本轮探险中灵力提高", icon = "wisdom", amount = .08 },
            new() { id = "fortune", name = "幸运祝福", category = "幸运", description = "本轮探险中全属性提高", icon = "lucky", amount = .05 },
        };

        static Run OwnRun(Player p, JsonObject body) {
            var run = p.Run;
            if (run == null || run.id != Api.Str(body, "runId")) throw new ApiError(409, "adventure_changed");
            return run;
        }
        static Run Active(Player p, JsonObject body) {
            var run = OwnRun(p, body);
            if (run.status != "active") throw new ApiError(409, "adventure_ended");
            return run;
        }
        /// <summary>The guard of a floor, the same for the same run: stronger every floor, a boss every
        /// fifth floor, and from floor 8 the abyss, where the guards are far stronger.</summary>
        internal static Pet Enemy(Run run, int floor) {
            var rng = new Random(run.Seed + floor * 101);
            var sp = Species[rng.Next(Species.Length)];
            bool boss = floor % 5 == 0;
            var e = NewPet(rng, sp.Id, floor >= 8 || boss ? "purple" : floor >= 4 ? "blue" : "white", Math.Min(LevelCap, 1 + floor * 2), "wild");
            for (int i = 0; i < e.freePoints; i++) e.allocated[PointKeys[i % PointKeys.Length]]++;
            e.freePoints = 0;
            e.Power = (floor < 8 ? .55 + .05 * floor : 4.5 + .4 * (floor - 8)) * (boss ? 1.15 : 1);
            e.name = (boss ? "首领·" : "") + sp.Name;
            Compute(e);
            return e;
        }
        static void AdventureStart(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            if (p.Run != null && p.Run.status == "active") throw new ApiError(409, "adventure_active");
            int? day = Api.Int(body, "day", "expectedDay");
            if (day != null && day != p.AdventureDay) throw new ApiError(409, "adventure_day_changed");
            var pet = Active(p);
            if (p.Jobs.Any(j => j.pets.Any(x => x.id == pet.id))) throw new ApiError(409, "pet_dispatched");
            string mode = Api.Str(body, "mode") == "xp" || p.RunsToday > 0 ? "xp" : "full";
            p.RunsToday++;
            var run = new Run { id = Guid.NewGuid().ToString(), mode = mode, startedAt = now, PetId = pet.id, Seed = new Random().Next(1_000_000) };
            run.petNames.Add(pet.name);
            run.enemy = Enemy(run, 1);
            p.Run = run;
            o["message"] = mode == "full" ? "探险开始 · 第 1 层" : "探险开始 · 今日完整奖励已领取，本轮只获得经验";
        }
        static Pet Explorer(Player p, Run run) {
            var pet = p.Pets.FirstOrDefault(x => x.id == run.PetId) ?? throw new ApiError(409, "pet_required");
            var copy = Snapshot(pet);
            copy.Power = 1 + run.buffs.Sum(b => b.amount * b.count);
            Compute(copy);
            return copy;
        }
        internal static Result AdventureFight(Player p, Run run, long now, Random rng, bool? wild = null) {
            var pet = Explorer(p, run);
            var r = Simulate(new List<Pet> { pet }, new List<Pet> { run.enemy }, "adventure", new[] { p.Id, "adventure" }, rng);
            r.accounts[1].displayName = "探险第 " + run.floor + " 层";
            bool won = r.winner == 0, boss = run.floor % 5 == 0;
            r.adventure = new AdventureTag { runId = run.id, mode = run.mode, floor = run.floor, boss = boss };
            if (won) {
                var reward = new AdventureReward { xp = (run.mode == "full" ? 60 : 40) * run.floor, petName = pet.name, levelBefore = pet.level, first = run.floor > p.Highest };
                if (run.mode == "full") {
                    if (boss) reward.items.Add(new AdventureItem { id = "gene_" + AptKeys[rng.Next(AptKeys.Length)], quantity = 1 });
                    if (run.floor % 2 == 0) reward.items.Add(new AdventureItem { id = "exp_snack", quantity = 1 + run.floor / 10 });
                    if (run.floor % 7 == 0) reward.items.Add(new AdventureItem { id = "point_reset", quantity = 1 });
                    foreach (var i in reward.items) i.name = ItemName(i.id);
                }
                int level = pet.level, xp = pet.experience + reward.xp;
                while (level < LevelCap && xp >= NextExperience(level)) { xp -= NextExperience(level); level++; }
                reward.levelAfter = level; reward.freePoints = (level - pet.level) * 4;
                r.adventure.reward = reward; run.lastReward = reward;
                // The first floor always meets a wild pet (while today's take-ins last), every third floor after it sometimes.
                if (wild ?? (p.WildTaken < WildLimit && run.floor % 3 == 1 && (run.floor == 1 || rng.NextDouble() < .6))) {
                    var sp = Species[rng.Next(Species.Length)];
                    run.wildEncounter = new Wild { wildId = Guid.NewGuid().ToString(), status = "pending", pet = NewPet(rng, sp.Id, rng.NextDouble() < .3 ? "blue" : "white", Math.Max(1, run.floor * 2), "wild") };
                }
            } else run.status = "lost";
            run.phase = "battle"; run.battleId = r.id; run.Won = won;
            results[r.id] = r; p.AdventureBattles.Add(r.id);
            if (p.AdventureBattles.Count > 12) p.AdventureBattles.RemoveAt(0);
            run.lastBattle = AdventureHistory(r);
            return r;
        }
        static void AdventureFight(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            var run = Active(p, body);
            if (run.phase != "ready" || Api.Int(body, "floor") is int floor && floor != run.floor) throw new ApiError(409, "adventure_changed");
            var r = AdventureFight(p, run, now, new Random());
            o["message"] = "探险 · 第 " + run.floor + " 层"; o["battleId"] = r.id;
        }
        static void AdventureReview(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            var run = OwnRun(p, body);
            // The client reviews a lost floor when its replay ends and again on 返回对战: the repeat is answered as done.
            if (run.status == "lost" && run.phase == "ended" && run.battleId == Api.Str(body, "battleId")) { o["message"] = "挑战失败 · 第 " + run.floor + " 层"; return; }
            if (run.phase != "battle" || run.battleId != Api.Str(body, "battleId")) throw new ApiError(409, "adventure_changed");
            if (!run.Won) {
                run.phase = "ended"; run.endedAt = now; run.finalBuffs = run.buffs.ToList();
                o["message"] = "挑战失败 · 第 " + run.floor + " 层"; return;
            }
            var reward = run.lastReward;
            var pet = p.Pets.FirstOrDefault(x => x.id == run.PetId);
            if (pet != null && pet.level < LevelCap) GainExperience(pet, reward.xp);
            run.totalXp += reward.xp; run.cleared = run.floor; p.Highest = Math.Max(p.Highest, run.floor);
            foreach (var item in reward.items) {
                if (Owned(p, item.id) + item.quantity > StackCap) run.pendingItems.Add(item);
                else { Give(p, item.id, item.quantity); run.items.Add(item); }
            }
            o["message"] = $"第 {run.floor} 层胜利！经验 +{reward.xp}";
            if (run.floor >= Floors) { run.status = "completed"; run.phase = "ended"; run.endedAt = now; run.finalBuffs = run.buffs.ToList(); return; }
            if (run.floor % 5 == 0) {
                var rng = new Random(run.Seed + run.floor);
                run.offers = BuffPool.OrderBy(_ => rng.Next()).Take(3).Select(b => new Buff { id = b.id, name = b.name, category = b.category, description = b.description, icon = b.icon, amount = b.amount }).ToList();
                run.phase = "buff"; return;
            }
            Advance(run);
        }
        /// <summary>After a won floor (and its buff choice): rewards that did not fit wait on this
        /// floor (phase reward), else the next floor opens, first with its wild pet if one was met.</summary>
        static void Advance(Run run) {
            if (run.pendingItems.Count > 0) { run.phase = "reward"; return; }
            run.floor++; run.enemy = Enemy(run, run.floor);
            run.phase = run.wildEncounter != null && run.wildEncounter.status == "pending" ? "wild" : "ready";
        }
        static void AdventureBuff(Player p, JsonObject body, Dictionary<string, object> o) {
            var run = Active(p, body);
            if (run.phase != "buff") throw new ApiError(409, "adventure_changed");
            var offer = run.offers.FirstOrDefault(b => b.id == Api.Str(body, "buff", "buffId")) ?? throw new ApiError(409, "adventure_changed");
            var have = run.buffs.FirstOrDefault(b => b.id == offer.id);
            if (have != null) have.count++; else run.buffs.Add(offer);
            run.offers = new();
            Advance(run);
            o["message"] = "获得" + offer.name + "，继续第 " + run.floor + " 层";
        }
        static void AdventureWild(Player p, JsonObject body, string choice, Dictionary<string, object> o) {
            var run = OwnRun(p, body);
            var wild = run.wildEncounter;
            if (wild == null || wild.status != "pending" || (Api.Str(body, "wildId") is string id && id != wild.wildId)) throw new ApiError(409, "wild_changed");
            if (choice == "accept") {
                if (p.WildTaken >= WildLimit) throw new ApiError(409, "wild_limit");
                if (p.Pets.Count >= PetLimit) throw new ApiError(409, "pet_capacity");
                p.Pets.Add(wild.pet); p.WildTaken++; wild.status = "accepted";
                o["message"] = wild.pet.name + " 加入了宠物背包。"; o["petId"] = wild.pet.id;
            } else if (choice == "release") { wild.status = "released"; o["message"] = "放走了" + wild.pet.name + "。"; }
            else throw new ApiError(400, "invalid_request");
            if (run.phase == "wild") run.phase = "ready";
        }
        static void AdventureClaim(Player p, JsonObject body, Dictionary<string, object> o) {
            var run = OwnRun(p, body);
            if (run.pendingItems.Count == 0) throw new ApiError(409, "adventure_changed");
            if (run.pendingItems.Any(i => Owned(p, i.id) + i.quantity > StackCap)) throw new ApiError(409, "inventory_full");
            foreach (var i in run.pendingItems) { Give(p, i.id, i.quantity); run.items.Add(i); }
            run.pendingItems.Clear();
            if (run.phase == "reward") Advance(run);
            o["message"] = "奖励已放入背包。";
        }
        static void AdventureAbandon(Player p, JsonObject body, Dictionary<string, object> o, long now) {
            var run = OwnRun(p, body);
            if (run.status == "active") { run.status = "ended"; run.phase = "ended"; run.endedAt = now; run.finalBuffs = run.buffs.ToList(); }
            if (run.wildEncounter != null && run.wildEncounter.status == "pending") run.wildEncounter.status = "released";
            o["message"] = "本轮探险已结束，已获得的奖励会保留。";
        }
    }
}

namespace PowerServer {
    static partial class BattlePets {
        // ---------- new players and the test fixtures ----------
        static Egg NewEgg(Random rng, string quality, long startedAt = 0, long readyAt = 0) => new() {
            id = Guid.NewGuid().ToString(), quality = quality, style = rng.Next(3), Species = Species[rng.Next(Species.Length)].Id,
            startedAt = startedAt, timelineStartedAt = startedAt, readyAt = readyAt,
        };
        static Pet Trained(Random rng, string species, string quality, int level, params string[] skills) {
            var pet = NewPet(rng, species, quality, level);
            foreach (var s in skills) { var tier = s.EndsWith(":2") ? 2 : 1; var id = s.Split(':')[0]; var have = pet.skills.FirstOrDefault(x => x.id == id); if (have != null) have.tier = Math.Max(have.tier, tier); else pet.skills.Add(new PetSkill { id = id, tier = tier }); }
            Compute(pet);
            return pet;
        }
        static void Allot(Pet pet, int n) {
            n = Math.Min(n, pet.freePoints);
            for (int i = 0; i < n; i++) pet.allocated[PointKeys[(i * 2) % PointKeys.Length]]++;
            pet.freePoints -= n; pet.allocationRevision = Revision(); Compute(pet);
        }

        /// <summary>Every new account: a starter 栗栗, three eggs and a few items.</summary>
        static void NewPlayer(Player p) {
            var rng = new Random();
            var starter = Trained(rng, "lili", "white", 5);
            p.Pets.Add(starter); p.Selected = starter.id;
            p.Eggs.AddRange(new[] { NewEgg(rng, "white"), NewEgg(rng, "blue"), NewEgg(rng, "purple") });
            p.Inventory = new Dictionary<string, int> { ["exp_snack"] = 10, ["point_reset"] = 1, ["skill_reset"] = 1, ["gene_attack"] = 2, ["growth_fruit"] = 2, ["hatch_accelerator"] = 2, ["book:crit:1"] = 1, ["book:leech:1"] = 1 };
            Roll(p, Api.Now());
        }

        /// <summary>The pet house every fixture account starts from: pets of several species with
        /// skills and allocated points, two pets marked for fusion tests, nine eggs (one
        /// incubating), and every kind of item.</summary>
        static void House(Player p, Random rng, long now, int index) {
            p.Pets.AddRange(new[] {
                Trained(rng, index == 1 ? "yatuan" : "lili", "gold", 20, "crit", "brawn:2", "leech"),
                Trained(rng, "huoqiu", "purple", 15, "spell_fire", "mana_strike"),
                Trained(rng, "duye", "blue", 12, "neurotoxin", "leech"),
                Trained(rng, "xuemao", "blue", 10, "combo"),
            });
            Allot(p.Pets[1], 6);
            var a = Trained(rng, "shuiling", "white", 3); a.fusionTest = true;
            var b = Trained(rng, "shuiling", "white", 2); b.fusionTest = true;
            p.Pets.Add(a); p.Pets.Add(b);
            p.Selected = p.Pets[0].id; p.KofLineup = p.Pets.Take(3).Select(x => x.id).ToList();
            p.Eggs.Add(NewEgg(rng, "purple", now - 60_000, now - 60_000 + IncubationMs + 3600_000L));
            for (int i = 0; i < 8; i++) p.Eggs.Add(NewEgg(rng, Qualities[i % 4]));
            p.Inventory = new Dictionary<string, int> {
                ["exp_snack"] = 30, ["exp_feast"] = 5, ["gene_health"] = 3, ["gene_magic"] = 3, ["gene_attack"] = 5, ["gene_defense"] = 3, ["gene_speed"] = 3, ["gene_dodge"] = 3,
                ["growth_fruit"] = 5, ["skill_reset"] = 3, ["point_reset"] = 5, ["hatch_accelerator"] = 3,
                ["book:crit:1"] = 2, ["book:combo:1"] = 1, ["book:brawn:2"] = 1, ["book:counter:1"] = 1, ["book:pierce:1"] = 1,
            };
        }

        sealed record Suite(string Name, bool HatchReveal, bool Defeat, Action<Player[], Random, long> Setup);
        static readonly Suite[] Suites = {
            new("run", true, false, (ps, rng, now) => { ps[0].Admin = ps[1].Admin = true; ReadyEggs(ps[2], rng, now); }),
            new("performance", false, false, null), new("management", false, false, null),
            // RunBatch feeds five growth_food, uses five then up to seven more gene_attack (12 in
            // stock) and ends on point_reset, which needs points allocated on the selected pet.
            new("batch", false, false, (ps, rng, now) => {
                var p = ps[0]; p.Inventory["growth_food"] = 20; p.Inventory["gene_attack"] = 12;
                Allot(p.Pets.First(x => x.id == p.Selected), 8);
            }),
            new("catalog", false, false, null),
            // RunFusion ends with one click of the accelerator on the incubating egg: this phase's
            // cultivation is spent, so the hour it skips loses none and the window asks nothing.
            new("fusion", false, false, (ps, rng, now) => {
                var egg = ps[0].Eggs.First(e => e.startedAt > 0);
                egg.UsedPhase = EggPhase(egg, now); foreach (var op in Operations) egg.used[op.Id] = OpsPerPhase;
            }),
            new("inventory", false, false, null),
            new("hatch", true, false, (ps, rng, now) => ReadyEggs(ps[2], rng, now)),
            new("controls", false, false, null),
            new("wheel", false, false, null),
            new("dispatch", false, false, (ps, rng, now) => {
                var p = ps[0]; p.MaxTeams = 3; p.DispatchTaskMs = 8_000;
                p.Pets.Add(Trained(rng, "fengling", "purple", 8, "gale")); p.Pets.Add(Trained(rng, "tiejia", "blue", 9, "thorns"));
                p.Tasks = Tasks(p, p.DispatchDay);
                var done = p.Tasks[2]; done.started = true;
                p.Jobs.Add(new DispatchJob { id = Guid.NewGuid().ToString(), taskId = done.id, name = done.name, art = done.art, pets = { p.Pets[4] }, startedAt = now - 600_000, readyAt = now - 1_000, Rewards = done.baseRewards.ToList() });
                var running = p.Tasks[3]; running.started = true;
                p.Jobs.Add(new DispatchJob { id = Guid.NewGuid().ToString(), taskId = running.id, name = running.name, art = running.art, pets = { p.Pets[5] }, startedAt = now, readyAt = now + 10_000, Rewards = running.baseRewards.ToList() });
            }),
            new("adventure", false, true, (ps, rng, now) => {
                var p = ps[0]; p.Admin = true; p.WildTaken = WildLimit;
                var hero = Trained(rng, "xingchen", "gold", 32, "crit:2", "brawn:2", "leech", "vitality:2");
                Allot(hero, hero.freePoints); p.Pets.Insert(0, hero); p.Selected = hero.id;
                Defeated(ps[2], rng, now);
            }),
            new("wild", false, false, (ps, rng, now) => {
                var p = ps[0]; p.Admin = true;
                var hero = Trained(rng, "xingchen", "gold", 30, "crit:2", "brawn:2"); Allot(hero, hero.freePoints); p.Pets.Insert(0, hero); p.Selected = hero.id;
                // A wild pet and a baby are the first pair the fusion dialog offers.
                p.Pets.First(x => x.fusionTest).origin = "wild";
                for (int tries = 0; tries < 40; tries++) {
                    var run = new Run { id = Guid.NewGuid().ToString(), startedAt = now, PetId = hero.id, Seed = rng.Next(1_000_000) };
                    run.petNames.Add(hero.name); run.enemy = Enemy(run, 1); p.Run = run; p.RunsToday = 1;
                    var r = AdventureFight(p, run, now, rng, true);
                    if (r.winner == 0) break;
                    p.AdventureBattles.Clear(); results.Remove(r.id);
                }
            }),
            new("kof", false, false, (ps, rng, now) => {
                ps[1].Pets.Add(Trained(rng, "tiejia", "purple", 18, "thorns")); ps[1].Pets.Add(Trained(rng, "bingjing", "purple", 18, "frost", "magic_reflect"));
            }),
            new("cues", false, false, null),
        };

        /// <summary>An account whose next egg is ready to claim and another waits to start.</summary>
        static void ReadyEggs(Player p, Random rng, long now) {
            p.Eggs.RemoveAll(e => e.startedAt > 0);
            p.Eggs.Insert(0, NewEgg(rng, "gold", now - IncubationMs - 1000, now - 1000));
        }
        /// <summary>An explorer whose run was lost on floor 1, still in its battle phase.</summary>
        static void Defeated(Player p, Random rng, long now) {
            p.Admin = true;
            var weak = Trained(rng, "huabao", "white", 0); weak.Power = 1;
            p.Pets.Insert(0, weak); p.Selected = weak.id;
            for (int tries = 0; tries < 60; tries++) {
                var run = new Run { id = Guid.NewGuid().ToString(), startedAt = now, PetId = weak.id, Seed = rng.Next(1_000_000) };
                run.petNames.Add(weak.name); run.enemy = Enemy(run, 1); run.enemy.Power *= 2.5; Compute(run.enemy); p.Run = run; p.RunsToday = 1;
                var r = AdventureFight(p, run, now, rng, false);
                if (r.winner != 0) return;
                p.AdventureBattles.Clear(); results.Remove(r.id);
            }
        }

        const string FixturePassword = "power-battle-test";

        /// <summary>Three new messenger accounts (mutual friends) with fixture players, the battle
        /// files of the suite, and the connection the tests read.</summary>
        static async Task<(object Connection, Dictionary<string, object> Files)> Fixture(string suiteName, string origin) {
            var suite = Suites.FirstOrDefault(s => s.Name == suiteName) ?? throw new ApiError(404, "not_found");
            using var http = new HttpClient { BaseAddress = new Uri(origin + "/"), Timeout = TimeSpan.FromSeconds(20) };
            string tag = Guid.NewGuid().ToString("N")[..8];
            string[] usernames = Enumerable.Range(1, 3).Select(i => $"battle-{suite.Name}-{tag}-{i}").ToArray();
            string[] names = { "测试甲", "测试乙", "测试丙" };
            var logins = new List<(string Id, string Token)>();
            foreach (var user in usernames) {
                var response = await http.PostAsJsonAsync("v1/sessions", new { username = user, password = FixturePassword, installationId = Guid.NewGuid().ToString(), device = new { name = "fixture", platform = "windows" } });
                response.EnsureSuccessStatusCode();
                var auth = JsonNode.Parse(await response.Content.ReadAsStringAsync());
                logins.Add((auth["account"]["id"].ToString(), auth["deviceToken"].ToString()));
                using var rename = new HttpRequestMessage(HttpMethod.Patch, "v1/me") { Content = JsonContent.Create(new { displayName = names[logins.Count - 1] }) };
                rename.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", logins[^1].Token);
                (await http.SendAsync(rename)).Dispose();
            }
            for (int i = 0; i < 3; i++) for (int j = i + 1; j < 3; j++) await Befriend(http, logins[i].Token, logins[j].Token);
            var files = new Dictionary<string, object>();
            string battleId;
            lock (Gate) {
                var rng = new Random(); long now = Api.Now();
                var ps = logins.Select((l, i) => { var p = new Player { Id = l.Id }; players[l.Id] = p; House(p, rng, now, i); Roll(p, now); return p; }).ToArray();
                suite.Setup?.Invoke(ps, rng, now);
                Result battle;
                if (suite.Name == "kof") {
                    var lineup = new List<Pet> { ps[1].Pets[0], ps[1].Pets[^2], ps[1].Pets[^1] };
                    battle = Until(() => Simulate(ps[0].Pets.Take(3).ToList(), lineup, "kof", new[] { ps[0].Id, ps[1].Id }, rng), r => r.bouts.Count == 5 && r.teams.SelectMany(t => t).Select(x => x.species).Distinct().Count() == 6);
                    var tanks = new List<Pet> { Trained(rng, "yatuan", "gold", 30, "guard", "regen:2", "heal"), Trained(rng, "tiejia", "gold", 30, "fortify", "iron_skin:2") };
                    var walls = new List<Pet> { Trained(rng, "huabao", "gold", 30, "heal", "regen:2"), Trained(rng, "shiya", "gold", 30, "iron_skin:2", "guard") };
                    foreach (var x in tanks.Concat(walls)) { x.Power = .6; x.skills.RemoveAll(s => Spells.Contains(s.id) || Strikes.Contains(s.id)); Compute(x); }
                    files["draw.json"] = Store(Until(() => Simulate(tanks, walls, "kof", new[] { ps[0].Id, ps[1].Id }, rng), r => r.winner == -1 && r.teams.SelectMany(t => t).Select(x => x.species).Distinct().Count() == 4), ps[0], ps[1]);
                } else battle = Until(() => Simulate(new List<Pet> { ps[0].Pets.First(x => x.id == ps[0].Selected) }, new List<Pet> { ps[1].Pets.First(x => x.id == ps[1].Selected) }, "duel", new[] { ps[0].Id, ps[1].Id }, rng), r => r.events.FindIndex(e => e.type == "attack") > 0);
                Store(battle, ps[0], ps[1]); battleId = battle.id;
                files["battle.json"] = battle;
                files["catalog.json"] = CatalogView();
                if (suite.Name == "cues") files["cue-cases.json"] = CueCases(ps, rng);
            }
            var connection = new { origin, password = FixturePassword, battleId, usernames, hatchReveal = suite.HatchReveal, defeatScenario = suite.Defeat };
            return (connection, files);
        }

        static Result Until(Func<Result> make, Func<Result, bool> wanted) {
            Result r = null;
            for (int i = 0; i < 3000; i++) { r = make(); if (wanted(r)) return r; }
            return r;
        }

        /// <summary>RunCues' replays: user 0's own battles, rich in cues, statuses, full neurotoxin
        /// stacks and melee combos.</summary>
        static List<Result> CueCases(Player[] ps, Random rng) {
            var toxic = Trained(rng, "duye", "gold", 25, "neurotoxin", "combo", "crit", "karma"); toxic.Power = 1.2; Compute(toxic);
            var caster = Trained(rng, "huoqiu", "gold", 25, "spell_fire", "spell_thunder", "crit", "leech");
            var fox = Trained(rng, "yueyin", "gold", 25, "counter", "combo:2", "stealth", "thorns");
            var tank = Trained(rng, "tiejia", "gold", 25, "thorns", "guard", "regen"); tank.Power = 1.3; Compute(tank);
            var cases = new List<Result> {
                Until(() => Simulate(new() { toxic }, new() { tank }, "duel", new[] { ps[0].Id, ps[1].Id }, rng), r => r.events.Any(e => e.state.Any(f => f.statuses.Any(s => s.skill == "neurotoxin" && s.stacks == 3))) && HasCombo(r) && r.events.Any(e => e.type == "cast" || e.cues.Any(c => c.phase == "impact"))),
                Until(() => Simulate(new() { caster }, new() { fox }, "duel", new[] { ps[0].Id, ps[1].Id }, rng), r => r.events.Any(e => e.type == "cast") && r.events.Any(e => e.type != "start" && e.cues.Any(c => c.phase == "impact"))),
                Until(() => Simulate(new() { fox }, new() { toxic }, "duel", new[] { ps[0].Id, ps[1].Id }, rng), r => HasCombo(r)),
            };
            foreach (var r in cases) Store(r, ps[0], ps[1]);
            return cases;
        }
        /// <summary>A strike followed (after reactions) by another strike of the same side in the same round.</summary>
        static bool HasCombo(Result r) => r.events.Select((e, i) => (e, i)).Any(x => x.e.type == "attack" && x.e.cues.Any(c => c.skill == "combo") && x.i > 1);

        static async Task Befriend(HttpClient http, string a, string b) {
            async Task<JsonNode> Call(HttpMethod method, string path, string token, object body = null) {
                using var request = new HttpRequestMessage(method, path);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = JsonContent.Create(body);
                using var response = await http.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return JsonNode.Parse(await response.Content.ReadAsStringAsync());
            }
            string code = (await Call(HttpMethod.Get, "v1/friend-invite", a))["code"].ToString();
            var request = await Call(HttpMethod.Post, "v1/friend-requests", b, new { code });
            if (request["state"]?.ToString() == "pending") await Call(HttpMethod.Patch, "v1/friend-requests/" + request["id"], a, new { decision = "accept" });
        }

        /// <summary>DIR/battle/{suite}/battle-test-connection.json and its files for every suite, and
        /// DIR/battle/effects/{showcase,kof}.json.</summary>
        static async Task WriteFixtures(string dir, string origin) {
            try {
                foreach (var suite in Suites) {
                    var (connection, files) = await Fixture(suite.Name, origin);
                    string folder = Path.Combine(dir, suite.Name); Directory.CreateDirectory(folder);
                    foreach (var file in files) WriteAtomic(Path.Combine(folder, file.Key), JsonSerializer.Serialize(file.Value, Api.Json));
                    WriteAtomic(Path.Combine(folder, "battle-test-connection.json"), JsonSerializer.Serialize(connection, Api.Json));
                    Console.WriteLine("battle connection: " + Path.Combine(folder, "battle-test-connection.json"));
                }
                string effects = Path.Combine(dir, "effects"); Directory.CreateDirectory(effects);
                Result showcase, kof;
                lock (Gate) { showcase = Showcase(); kof = EffectsKof(); }
                WriteAtomic(Path.Combine(effects, "kof.json"), JsonSerializer.Serialize(kof, Api.Json));
                WriteAtomic(Path.Combine(effects, "showcase.json"), JsonSerializer.Serialize(showcase, Api.Json));
                Console.WriteLine("battle effects fixtures: " + effects);
            } catch (Exception e) { Console.Error.WriteLine("battle fixtures failed: " + e); }
        }
        static void WriteAtomic(string path, string text) { string temp = path + ".tmp"; File.WriteAllText(temp, text); File.Move(temp, path, true); }
    }
}

namespace PowerServer {
    static partial class BattlePets {
        /// <summary>
        /// RunEffectsPerformance's showcase: a scripted duel (the same rules, each action chosen)
        /// that shows every effect of assets/battle-pets/fx once: the four element spells and frost,
        /// reflects and absorbs, poison and neurotoxin, every strike, crit, counter, combo, charge,
        /// berserk, dodge, guard, drain, leech, two karma heals (one at full health) and a revive.
        /// </summary>
        static Result Showcase() {
            var rng = new Random(7);
            var a = Trained(rng, "leiyin", "gold", 30, "stealth", "spell_fire", "spell_water", "spell_thunder", "spell_rock", "frost", "cleave", "breach", "mana_strike", "karma", "leech", "crit", "combo", "charge", "berserk", "gale", "quake", "heal");
            var b = Trained(rng, "duye", "gold", 30, "thorns", "magic_reflect", "absorb", "counter", "neurotoxin", "poison", "revive", "drain", "guard", "heal", "meditation");
            a.name = "展示甲"; b.name = "展示乙"; a.Power = 1.2; b.Power = 1.2; Compute(a); Compute(b);
            // Sturdy enough to see the whole script through.
            a.stats["hp"] *= 4; b.stats["hp"] *= 4;
            var script = new List<List<(int, string)>> {
                new() { (0, "c:spell_fire"), (1, "a:neurotoxin") },
                new() { (0, "c:spell_water"), (1, "m") },
                new() { (0, "c:spell_thunder"), (1, "d") },
                new() { (0, "c:spell_rock"), (1, "a:poison") },
                new() { (0, "c:frost"), (1, "r") },
                new() { (0, "a:cleave+crit+counter"), (1, "a") },
                new() { (0, "a:breach+leech"), (1, "a") },
                new() { (0, "a:mana_strike+karma"), (1, "a") },
                new() { (0, "w"), (1, "h") },
                new() { (0, "a:gale+combo=quake+crit+berserk"), (1, "d") },
                new() { (0, "a+berserk"), (1, "d") },
                new() { (0, "h"), (1, "d") },
                new() { (0, "a+karma"), (1, "d") },
                new() { (0, "a:cleave+crit+kill") },
            };
            return Simulate(new() { a }, new() { b }, "duel", new[] { "showcase-a", "showcase-b" }, rng, script);
        }
        /// <summary>The kof replay for the effects run: three against three, with fighters leaving.</summary>
        static Result EffectsKof() {
            var rng = new Random(11);
            var left = new List<Pet> { Trained(rng, "lili", "gold", 20, "crit"), Trained(rng, "huoqiu", "purple", 20, "spell_fire"), Trained(rng, "yatuan", "blue", 20, "guard") };
            var right = new List<Pet> { Trained(rng, "yanmo", "gold", 20, "cleave"), Trained(rng, "bingjing", "purple", 20, "frost"), Trained(rng, "moyu", "blue", 20, "poison") };
            return Until(() => Simulate(left, right, "kof", new[] { "showcase-a", "showcase-b" }, rng), r => r.bouts.Count >= 3);
        }
    }
}
