// Stand-in for the game's garden server, {server}/v1/garden, which the garden client (GardenModel
// through LoopbackGardenAuthority or MessengerGardenAuthority) calls: one garden per account, in
// memory. Every reply is GardenReply {State, Message, CropId, WheelResult} computed from the stored
// garden and the request: growth by the server clock, seeds, coins, care, experience and levels,
// plots, fertilizers, gifts and a daily lucky wheel. Refusals are non-2xx {"code":"..."} with the
// codes the client knows; writes are idempotent per requestId.
//
// Routes: GET /v1/garden; POST /v1/garden/plant, /crops/{id}/care|harvest|feed|sell, /shop/buy,
// /gift, /wheel/spin (also /wheel). Test accounts: POST /setup/garden/{start} answers a connection
// {Url, Token, AccountId}; --connections DIR writes DIR/garden/{start}/garden-test-connection.json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PowerServer {
    // Wire shapes: the member names of the client's GardenItem, GardenStageTime, GardenCareRecord and
    // GardenWheelResult (src/Garden.cs, src/PowerDesktop.garden-wheel.cs).
    sealed class Crop {
        public string Id, Proof, Owner = "self", Species, Name, SeedItemId, Status;
        public int Quantity = 1, Value, GrowthSeconds, Moisture = 65, Nutrients = 55, Pests = 15, PlotIndex = -1, ExpGain;
        public long PlantedUtcMs, CareUtcMs, GrowthBonusMs, HarvestedUtcMs;
        public List<StageTime> Stages = new(); public List<CareRecord> History = new();
    }
    sealed class StageTime { public int Stage; public double EndSeconds; }
    sealed class CareRecord { public long UtcMs; public string Action, Text; }
    sealed class WheelResult { public string RequestId, Color, ItemId, Name; public long UtcMs; public int Day, Cost, Quantity, Level; }
    sealed record WheelReward(string Color, string Name, string Description, int Weight, string ItemId, int Quantity);
    sealed record Good(string Kind, string ItemId, string Name, string Species, int Level, int Price, int SalePrice, int ReduceSeconds, string Description);
    /// <summary>A new garden's starting point: data only, the rules are the same for every account.
    /// GrowthSeconds, when set, replaces every seed's growth time in that garden.</summary>
    sealed record GardenStart(int Wallet, int Experience, Dictionary<string, int> Stock, int? GrowthSeconds = null);
    sealed record Outcome(string Message, string CropId, WheelResult Wheel);

    sealed class GardenAccount {
        public string Id; public int Wallet, Experience, Revision, Day, GiftsSent, FreeSpins, PaidSpins; public int? Growth;
        public Dictionary<string, int> Stock = new(); public List<Crop> Crops = new(); public List<WheelResult> Spins = new();
        public readonly RequestLog<Outcome> Log = new();
    }

    static class Garden {
        // ---------- data ----------
        static readonly string[] Species = { "tomato", "strawberry", "mint", "daisy", "clover", "candy", "lantern", "snow", "moon", "bell", "star", "cloud", "lotus", "coral", "dream" };
        static readonly string[] Names = { "番茄", "草莓", "薄荷", "小雏菊", "幸运四叶草", "糖果花", "萤灯草", "雪绒花", "月牙花", "铃铛藤", "星星果", "云朵棉", "琉璃莲", "彩虹珊瑚", "梦境树" };
        static readonly int[] SeedLevels = { 1, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9 };
        static readonly int[] SeedPrices = { 3, 8, 10, 10, 18, 18, 35, 35, 55, 55, 80, 80, 110, 110, 180 };
        static readonly int[] SalePrices = { 10, 18, 30, 30, 40, 40, 70, 70, 100, 100, 140, 140, 190, 190, 300 };
        const int GrowthSeconds = 13500;
        /// <summary>Stage ends as parts of the growth time (300/900/2700/6300/13500 s of 13500).</summary>
        static readonly double[] StageEnds = { 300 / 13500d, 900 / 13500d, 2700 / 13500d, 6300 / 13500d, 1 };
        /// <summary>The shop: fertilizers first (shop ids 1-3), then the 15 seeds (4-18).</summary>
        static readonly Good[] Goods = new[] {
            new Good("fertilizer", "fertilizer_basic", "普通肥料", null, 1, 20, 0, 1200, "减少生长时间20分钟"),
            new Good("fertilizer", "fertilizer_medium", "中级肥料", null, 3, 50, 0, 3000, "减少生长时间50分钟"),
            new Good("fertilizer", "fertilizer_advanced", "高级肥料", null, 5, 100, 0, 6000, "减少生长时间100分钟"),
        }.Concat(Species.Select((s, i) => new Good("seed", s + "_seed", Names[i], s, SeedLevels[i], SeedPrices[i], SalePrices[i], 0, "种植消耗 1 粒种子"))).ToArray();
        static IEnumerable<Good> Seeds => Goods.Where(g => g.Kind == "seed");
        /// <summary>Total experience needed for levels 1-10.</summary>
        static readonly int[] LevelExperience = { 0, 160, 800, 2080, 4000, 6560, 9760, 13600, 18080, 23200 };
        static readonly int[] PlotUnlockLevels = { 1, 1, 1, 1, 1, 1, 3, 5, 7, 8, 9, 10 };
        const int GiftsPerDay = 5, FreeSpinsPerDay = 1, CareCooldownMs = 5000, BagSlots = 60, MaxStack = 999, KeptEaten = 50, KeptSpins = 20;
        static readonly WheelReward[] Rewards = {
            new("white", "金币", "10 金币", 55, "coins", 10),
            new("blue", "普通肥料", "普通肥料 ×2", 28, "fertilizer_basic", 2),
            new("purple", "种子礼包", "一种已解锁的种子 ×3", 13, "seed", 3),
            new("gold", "高级肥料", "高级肥料 ×2", 4, "fertilizer_advanced", 2),
        };
        /// <summary>Starting gardens. "player" is every new account's; the others are the wire tests'
        /// (GardenRemoteTests, GardenCatalogTests, GardenFertilizerTests), each with fast growth.</summary>
        static readonly Dictionary<string, GardenStart> Starts = new() {
            ["player"] = new(100, 0, new() { ["tomato_seed"] = 3, ["fertilizer_basic"] = 1 }),
            ["authority"] = new(0, 0, new() { ["tomato_seed"] = 2 }, 1),
            ["catalog"] = new(100, 960, new(), 1),
            ["fertilizer"] = new(100, 960, new(), 1200),
        };
        /// <summary>Who receives a gift sent into a conversation (null: relation_unavailable). Until the
        /// messenger stand-in replaces it, the conversation id is taken as the friend's account id.</summary>
        public static Func<string, string, string> GiftRecipient = (from, conversation) => Accounts.Exists(conversation) ? conversation : null;
        /// <summary>Told of each gift that went through (sender, conversation, kind seed|fertilizer|fruit,
        /// species, name), so the messenger (Messenger.cs) posts its card into the conversation.</summary>
        public static Action<string, string, string, string, string> GiftSent = (from, conversation, kind, species, name) => { };

        internal static readonly object Gate = new();
        static readonly Dictionary<string, GardenAccount> gardens = new();

        // ---------- routes ----------
        public static void Map(WebApplication app) {
            app.MapGet("/v1/garden", (HttpContext c) => {
                string account = Accounts.Require(c);
                lock (Gate) { var g = For(account); long now = Api.Now(); Roll(g, now); return Api.Write(c, 200, Reply(g, now, new Outcome("", null, null))); }
            });
            app.MapPost("/v1/garden/{**path}", async (HttpContext c, string path) => {
                string account = Accounts.Require(c);
                var body = await Api.Body(c);
                string requestId = Api.RequestId(body);
                string reply;
                lock (Gate) {
                    var g = For(account); long now = Api.Now(); Roll(g, now);
                    var outcome = g.Log.Once(requestId, path + "\n" + Api.Canonical(body), () => {
                        var first = Run(g, path.Split('/'), body, requestId, now);
                        g.Revision++;
                        int eaten = g.Crops.Count(x => x.Status == "eaten");
                        if (eaten > KeptEaten) g.Crops.RemoveAll(x => x.Status == "eaten" && eaten-- > KeptEaten);
                        return first;
                    });
                    reply = Reply(g, now, outcome);
                }
                await Api.Write(c, 200, reply);
            });
            app.MapPost("/setup/garden/{start}", (HttpContext c, string start) => Api.Write(c, 200, Create(start)));
        }

        /// <summary>Makes one fresh account per start under DIR/garden/{start}/garden-test-connection.json.</summary>
        public static void WriteConnections(string dir) {
            foreach (var start in Starts.Keys) {
                string folder = Path.Combine(dir, "garden", start); Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "garden-test-connection.json"), JsonSerializer.Serialize(Create(start), Api.Json));
                Console.WriteLine("garden connection: " + Path.Combine(folder, "garden-test-connection.json"));
            }
        }

        static object Create(string start) {
            if (!Starts.ContainsKey(start)) throw new ApiError(404, "not_found");
            var (id, token) = Accounts.Create();
            lock (Gate) New(id, Starts[start]);
            return new { Url = Api.HttpBase, Token = token, AccountId = id };
        }
        static GardenAccount New(string id, GardenStart start) =>
            gardens[id] = new GardenAccount { Id = id, Wallet = start.Wallet, Experience = start.Experience, Growth = start.GrowthSeconds, Stock = new(start.Stock), Day = DayOf(Api.Now()) };
        /// <summary>--garden-growth: the growth time of the gardens that accounts get on first use.</summary>
        internal static int? Growth;
        internal static GardenAccount For(string id) => gardens.TryGetValue(id, out var g) ? g : New(id, Starts["player"] with { GrowthSeconds = Growth });

        static Outcome Run(GardenAccount g, string[] path, JsonObject body, string requestId, long now) => path switch {
            ["plant"] => Plant(g, body, now),
            ["crops", var id, "care"] => Care(g, Find(g, id), body, now),
            ["crops", var id, "harvest"] => Harvest(g, Find(g, id), now),
            ["crops", var id, "feed"] => Feed(g, Find(g, id), now),
            ["crops", var id, "sell"] => Sell(g, Find(g, id), body, now),
            ["shop", "buy"] => Buy(g, body),
            ["gift"] => Gift(g, body, now),
            ["wheel", "spin"] or ["wheel"] => Spin(g, body, requestId, now),
            _ => throw new ApiError(404, "not_found"),
        };

        // ---------- rules ----------
        // Each command checks everything first and only then changes the garden, so a refusal
        // leaves it as it was.
        static int Level(int experience) => LevelExperience.Count(t => experience >= t);
        static int Plots(int level) => PlotUnlockLevels.Count(l => l <= level);
        static int Owned(GardenAccount g, string item) => g.Stock.GetValueOrDefault(item);
        static void Add(GardenAccount g, string item, int n) => g.Stock[item] = Owned(g, item) + n;
        static int DayOf(long ms) => (int)((ms + 8 * 3600000L) / 86400000L);   // the day in China time
        static int NextCost(GardenAccount g) => g.FreeSpins < FreeSpinsPerDay ? 0 : Math.Min(100, 20 * (g.PaidSpins + 1));
        static bool Ripe(Crop c, long now) => now - c.PlantedUtcMs + c.GrowthBonusMs >= c.GrowthSeconds * 1000L;
        static int Clamp(int v) => Math.Max(0, Math.Min(100, v));
        static Crop Find(GardenAccount g, string id) => g.Crops.FirstOrDefault(c => c.Id == id) ?? throw new ApiError(404, "not_found");
        static void Record(Crop c, long now, string action, string text) { c.History.Add(new CareRecord { UtcMs = now, Action = action, Text = text }); if (c.History.Count > 100) c.History.RemoveAt(0); }

        /// <summary>Gifts and spins count per day; a new day starts them again.</summary>
        static void Roll(GardenAccount g, long now) { int day = DayOf(now); if (g.Day != day) { g.Day = day; g.GiftsSent = 0; g.FreeSpins = 0; g.PaidSpins = 0; } }

        /// <summary>Moisture and nutrients fall and pests grow with the time since the last care, by the
        /// same steps the client shows (GardenModel.Condition).</summary>
        static void Decay(Crop c, long now) {
            double idle = Math.Max(0, (now - c.CareUtcMs) / 1000.0);
            c.Moisture = Clamp(c.Moisture - (int)Math.Min(100, idle / Math.Max(5, c.GrowthSeconds / 20.0)));
            c.Nutrients = Clamp(c.Nutrients - (int)Math.Min(100, idle / Math.Max(10, c.GrowthSeconds / 30.0)));
            c.Pests = Clamp(c.Pests + (int)Math.Min(100, idle / Math.Max(20, c.GrowthSeconds / 40.0)));
        }

        static Outcome Plant(GardenAccount g, JsonObject body, long now) {
            int level = Level(g.Experience);
            string wanted = Api.Str(body, "seedItemId");
            Good seed;
            if (wanted != null) {
                seed = Seeds.FirstOrDefault(s => s.ItemId == wanted) ?? throw new ApiError(404, "invalid_seed");
                if (seed.Level > level) throw new ApiError(403, "seed_locked");
                if (Owned(g, seed.ItemId) < 1) throw new ApiError(409, "seeds_required");
            } else seed = Seeds.FirstOrDefault(s => s.Level <= level && Owned(g, s.ItemId) > 0) ?? throw new ApiError(409, "seeds_required");
            var taken = g.Crops.Where(c => c.Status == "planted").Select(c => c.PlotIndex).ToHashSet();
            int plot;
            if (Api.Int(body, "plotIndex", "plot") is int chosen) {
                if (chosen < 0 || chosen >= PlotUnlockLevels.Length) throw new ApiError(400, "invalid_request");
                if (PlotUnlockLevels[chosen] > level) throw new ApiError(403, "plot_locked");
                if (taken.Contains(chosen)) throw new ApiError(409, "plot_occupied");
                plot = chosen;
            } else {
                plot = Enumerable.Range(0, PlotUnlockLevels.Length).FirstOrDefault(i => PlotUnlockLevels[i] <= level && !taken.Contains(i), -1);
                if (plot < 0) throw new ApiError(409, "garden_full");
            }
            int growth = g.Growth ?? GrowthSeconds;
            var crop = new Crop {
                Id = Api.NewId(), Proof = Api.NewId(), Species = seed.Species, Name = seed.Name, SeedItemId = seed.ItemId, Status = "planted",
                Value = seed.SalePrice, ExpGain = 10 + 5 * (seed.Level - 1), GrowthSeconds = growth, PlantedUtcMs = now, CareUtcMs = now, PlotIndex = plot,
                Stages = StageEnds.Select((f, i) => new StageTime { Stage = i + 1, EndSeconds = growth * f }).ToList(),
            };
            Record(crop, now, "plant", "种下一棵" + seed.Name);
            Add(g, seed.ItemId, -1); g.Crops.Add(crop);
            return new Outcome($"{seed.Name}种在了第 {plot + 1} 块地。", crop.Id, null);
        }

        static Outcome Care(GardenAccount g, Crop crop, JsonObject body, long now) {
            string action = Api.Str(body, "action");
            if (action is not ("water" or "fertilize" or "pesticide")) throw new ApiError(400, "invalid_request");
            if (crop.Status != "planted") throw new ApiError(409, "already_harvested");
            Good fertilizer = null;
            if (action == "fertilize") {
                string item = Api.Str(body, "itemId") ?? throw new ApiError(400, "fertilizer_required");
                fertilizer = Goods.FirstOrDefault(x => x.Kind == "fertilizer" && x.ItemId == item) ?? throw new ApiError(404, "invalid_item");
                if (Ripe(crop, now)) throw new ApiError(409, "already_ripe");
                if (Owned(g, item) < 1) throw new ApiError(409, "fertilizer_required");
            }
            var last = crop.History.LastOrDefault(r => r.Action == action);
            if (last != null && now - last.UtcMs < CareCooldownMs) throw new ApiError(409, "care_cooldown");
            Decay(crop, now); crop.CareUtcMs = now;
            string text;
            if (action == "water") { crop.Moisture = Clamp(crop.Moisture + 25); text = "浇水，土壤湿度 +25"; }
            else if (action == "pesticide") { crop.Pests = Clamp(crop.Pests - 40); text = "除虫，虫害 -40"; }
            else {
                Add(g, fertilizer.ItemId, -1);
                crop.Nutrients = Clamp(crop.Nutrients + 20);
                crop.GrowthBonusMs = Math.Min(crop.GrowthSeconds * 1000L, crop.GrowthBonusMs + fertilizer.ReduceSeconds * 1000L);
                text = $"使用{fertilizer.Name}，生长时间减少{fertilizer.ReduceSeconds / 60}分钟";
            }
            Record(crop, now, action, text);
            return new Outcome(text, crop.Id, null);
        }

        static Outcome Harvest(GardenAccount g, Crop crop, long now) {
            if (crop.Status != "planted") throw new ApiError(409, "already_harvested");
            if (!Ripe(crop, now)) throw new ApiError(409, "not_ripe");
            if (g.Crops.Count(c => c.Status == "fruit") >= BagSlots) throw new ApiError(409, "inventory_full");
            int before = Level(g.Experience);
            Decay(crop, now); crop.Status = "fruit"; crop.Quantity = 1; crop.HarvestedUtcMs = now;
            g.Experience += crop.ExpGain;
            int after = Level(g.Experience);
            Record(crop, now, "harvest", $"收获{crop.Name} ×1，已放入仓库");
            string up = after > before ? $"升到 Lv.{after}！" + (Plots(after) > Plots(before) ? $"可以种 {Plots(after)} 块地了。" : "") : "";
            return new Outcome($"收获{crop.Name} ×1，经验 +{crop.ExpGain}。{up}", crop.Id, null);
        }

        static Outcome Feed(GardenAccount g, Crop crop, long now) {
            if (crop.Status != "fruit" || crop.Quantity < 1) throw new ApiError(409, "item_consumed");
            g.Wallet = checked(g.Wallet + crop.Value);
            if (--crop.Quantity == 0) crop.Status = "eaten";
            Record(crop, now, "feed", $"喂给帕瓦，获得 {crop.Value} 金币");
            return new Outcome($"帕瓦吃掉了{crop.Name}，好满足！金币 +{crop.Value}", crop.Id, null);
        }

        static Outcome Sell(GardenAccount g, Crop crop, JsonObject body, long now) {
            int quantity = Api.Int(body, "quantity") ?? 1;
            if (quantity < 1) throw new ApiError(400, "invalid_request");
            if (crop.Status != "fruit" || crop.Quantity < quantity) throw new ApiError(409, "item_consumed");
            int coins = checked(crop.Value * quantity);
            g.Wallet = checked(g.Wallet + coins);
            if ((crop.Quantity -= quantity) == 0) crop.Status = "eaten";
            Record(crop, now, "sell", $"卖出{crop.Name} ×{quantity}，获得 {coins} 金币");
            return new Outcome($"卖出{crop.Name} ×{quantity}，金币 +{coins}。", crop.Id, null);
        }

        static Outcome Buy(GardenAccount g, JsonObject body) {
            string item = Api.Str(body, "itemId"), seedItem = Api.Str(body, "seedItemId");
            int quantity = Api.Int(body, "quantity") ?? 1;
            if (quantity < 1 || quantity > 99) throw new ApiError(400, "invalid_request");
            var good = Goods.FirstOrDefault(x => x.ItemId == (item ?? seedItem)) ?? throw new ApiError(404, item != null ? "invalid_item" : "invalid_seed");
            if (good.Level > Level(g.Experience)) throw new ApiError(403, good.Kind == "seed" ? "seed_locked" : "item_locked");
            int cost = good.Price * quantity;
            if (cost > g.Wallet) throw new ApiError(409, "coins_required");
            if (Owned(g, good.ItemId) + quantity > MaxStack) throw new ApiError(409, "inventory_full");
            g.Wallet -= cost; Add(g, good.ItemId, quantity);
            return new Outcome($"买到{good.Name}{(good.Kind == "seed" ? "种子" : "")} ×{quantity}，花费 {cost} 金币。", null, null);
        }

        /// <summary>Gives one seed (or fertilizer) by item id, or one harvested fruit by its id, to the
        /// friend behind the conversation; five gifts a day.</summary>
        static Outcome Gift(GardenAccount g, JsonObject body, long now) {
            string item = Api.Str(body, "itemId") ?? throw new ApiError(400, "invalid_request");
            if (g.GiftsSent >= GiftsPerDay) throw new ApiError(409, "gift_limit");
            string conversation = Api.Str(body, "conversation", "conversationId", "to"), to = GiftRecipient(g.Id, conversation);
            if (to == null || to == g.Id) throw new ApiError(403, "relation_unavailable");
            var good = Goods.FirstOrDefault(x => x.ItemId == item);
            var crop = good == null ? g.Crops.FirstOrDefault(c => c.Id == item) ?? throw new ApiError(404, "invalid_item") : null;
            if (good != null && Owned(g, item) < 1) throw new ApiError(409, good.Kind == "seed" ? "seeds_required" : "fertilizer_required");
            if (crop != null && (crop.Status != "fruit" || crop.Quantity < 1)) throw new ApiError(409, "item_consumed");
            var friend = For(to); Roll(friend, now);
            string name;
            if (good != null) { Add(g, item, -1); Add(friend, item, 1); name = good.Name + (good.Kind == "seed" ? "种子" : ""); }
            else {
                if (--crop.Quantity == 0) crop.Status = "eaten";
                Record(crop, now, "gift", $"送给好友 {crop.Name} ×1");
                var present = new Crop {
                    Id = Api.NewId(), Proof = Api.NewId(), Species = crop.Species, Name = crop.Name, SeedItemId = crop.SeedItemId, Status = "fruit", Value = crop.Value,
                    ExpGain = crop.ExpGain, GrowthSeconds = crop.GrowthSeconds, PlantedUtcMs = crop.PlantedUtcMs, CareUtcMs = now, HarvestedUtcMs = now,
                    Stages = crop.Stages.Select(s => new StageTime { Stage = s.Stage, EndSeconds = s.EndSeconds }).ToList(),
                };
                Record(present, now, "gift", $"好友送来的{crop.Name} ×1");
                friend.Crops.Add(present); name = crop.Name;
            }
            g.GiftsSent++; friend.Revision++;
            GiftSent(g.Id, conversation, good != null ? good.Kind : "fruit", good != null ? good.Species : crop.Species, good != null ? good.Name : crop.Name);
            return new Outcome($"已把{name}送给好友，今天还能送 {GiftsPerDay - g.GiftsSent} 次。", null, null);
        }

        /// <summary>One free spin a day, then 20, 40 … up to 100 coins. expectedCost (the NextCost the
        /// player saw) guards against a price change in between.</summary>
        static Outcome Spin(GardenAccount g, JsonObject body, string requestId, long now) {
            int cost = NextCost(g);
            int? expected = Api.Int(body, "expectedCost", "cost", "nextCost");
            if (expected != null && expected != cost) throw new ApiError(409, "wheel_changed");
            if (cost > g.Wallet) throw new ApiError(409, "coins_required");
            int roll = Random.Shared.Next(Rewards.Sum(r => r.Weight));
            var reward = Rewards.First(r => (roll -= r.Weight) < 0);
            string item = reward.ItemId, name = reward.Name; int level = 1;
            if (item == "seed") {
                var open = Seeds.Where(s => s.Level <= Level(g.Experience)).ToArray();
                var seed = open[Random.Shared.Next(open.Length)];
                item = seed.ItemId; name = seed.Name + "种子"; level = seed.Level;
            } else if (item != "coins") level = Goods.First(x => x.ItemId == item).Level;
            if (cost == 0) g.FreeSpins++; else { g.PaidSpins++; g.Wallet -= cost; }
            if (item == "coins") g.Wallet += reward.Quantity; else Add(g, item, reward.Quantity);
            var result = new WheelResult { RequestId = requestId, Color = reward.Color, ItemId = item, Name = name, UtcMs = now, Day = g.Day, Cost = cost, Quantity = reward.Quantity, Level = level };
            g.Spins.Insert(0, result);
            if (g.Spins.Count > KeptSpins) g.Spins.RemoveAt(KeptSpins);
            return new Outcome($"转到了{name} ×{reward.Quantity}！", null, result);
        }

        // ---------- reply ----------
        /// <summary>GardenReply with the whole State (Schema 3) as the client reads it.</summary>
        static string Reply(GardenAccount g, long now, Outcome outcome) {
            int level = Level(g.Experience), plots = Plots(level);
            int nextPlotLevel = PlotUnlockLevels.Where(l => l > level).DefaultIfEmpty(0).Min();
            var state = new {
                Schema = 3, AccountId = g.Id, ServerUtcMs = now, g.Revision, g.Wallet, Seeds = Seeds.Sum(s => Owned(g, s.ItemId)),
                Level = level, g.Experience, NextLevelExperience = level < LevelExperience.Length ? LevelExperience[level] : 0,
                PlotLimit = plots, PlotUnlockLevels, NextPlotLevel = nextPlotLevel, NextPlotLimit = nextPlotLevel > 0 ? Plots(nextPlotLevel) : plots,
                GiftRemaining = GiftsPerDay - g.GiftsSent,
                Catalog = Seeds.Select((s, i) => new {
                    Id = i + 1, s.Species, s.Name, SeedItemId = s.ItemId, s.Level, SeedPrice = s.Price, Price = s.SalePrice, ExpGain = 10 + 5 * (s.Level - 1),
                    GrowthSeconds = g.Growth ?? GrowthSeconds, Seeds = Owned(g, s.ItemId), Unlocked = s.Level <= level,
                }),
                Shop = Goods.Select((x, i) => new {
                    Id = i + 1, x.ItemId, x.Kind, Name = x.Name + (x.Kind == "seed" ? "种子" : ""), x.Description, x.Species, x.Level, x.Price, x.ReduceSeconds,
                    Stock = Owned(g, x.ItemId), Unlocked = x.Level <= level,
                }),
                Items = g.Crops, Transactions = Array.Empty<string>(),
                Wheel = new {
                    g.Day, FreeRemaining = Math.Max(0, FreeSpinsPerDay - g.FreeSpins), PaidCount = g.PaidSpins, NextCost = NextCost(g),
                    ResetUtcMs = (g.Day + 1) * 86400000L - 8 * 3600000L, LastResult = g.Spins.FirstOrDefault(), History = g.Spins,
                    Rewards = Rewards.Select(r => new { r.Color, r.Name, r.Description, r.Weight }),
                },
            };
            return JsonSerializer.Serialize(new { State = state, outcome.Message, outcome.CropId, WheelResult = outcome.Wheel }, Api.Json);
        }
    }
}
