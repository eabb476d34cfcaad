// Stand-in for the game's poker server, {server}/v1/poker, which PokerWindow calls through
// MessengerClient.Poker: 6-seat No-Limit Texas hold'em tables in memory. Every reply is a
// PokerSnapshot {wallet, serverNow, table} for the caller, computed from the stored tables and the
// request: blinds and a moving button, a shuffled deck, four betting rounds with the legal actions
// and minimum raises, 30 s turns (a time-out folds, applied whenever the table is next looked at),
// showdown with the best five of seven cards and side pots. The wallet is the garden's coins
// (Garden.cs): the buy-in takes them, leaving and being asked to leave pay the chips back.
// Refusals are non-2xx {"code":"..."} with the codes the client knows; writes are idempotent per
// requestId.
//
// Routes: GET /v1/poker (header X-Power-Ping: the caller's last round trip, shown to the table);
// POST /v1/poker/tables {smallBlind, buyIn}, /tables/{id}/join {buyIn}, /act {action, handId, turn,
// amount}, /ready, /leave, /rebuy {amount}, /kick {accountId}, /invite {conversationId} (puts the
// invite card into that chat and lets the friend join).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PowerServer {
    sealed class PokerSeatState {
        public string AccountId, Name, LastAction = "";
        public int Chips, Bet, PingMs = -1;
        public long SeenMs;
        public bool Ready, InHand, Folded, AllIn, Acted;
        public List<string> Hole = new();
    }
    sealed record PokerEventRecord(long id, long at, string type, string text, string handId, int seat, int amount, int total);
    sealed record PokerWinnerRecord(string accountId, string name, int seat, int amount, int net);
    sealed record PokerShowRecord(string accountId, string name, int seat, List<string> hole, string rank, int amount);
    sealed record PokerLastRecord(string handId, string text, List<string> board, List<PokerWinnerRecord> winners, List<PokerShowRecord> revealed, long endedAt, int rake);

    sealed class PokerTableState {
        public string Id, HostId, HandId = "";
        public int SmallBlind, BigBlind, Hands, Button = -1, SmallSeat = -1, BigSeat = -1, Actor = -1, Turn, Street, CurrentBet, MinRaise;
        public long Deadline, EventId;
        public bool HandActive;
        public PokerSeatState[] Seats = new PokerSeatState[6];
        /// <summary>Chips each seat has put in this hand; kept by seat, so a player who folded and
        /// left still feeds the pots.</summary>
        public int[] Put = new int[6];
        public List<string> Deck = new(), Board = new();
        public HashSet<string> Invited = new();
        public List<PokerEventRecord> Events = new();
        public PokerLastRecord Last;
    }

    static class Poker {
        const int TurnMs = 30000, PingShownMs = 15000, KeptEvents = 100;
        static readonly string[] Streets = { "preflop", "flop", "turn", "river" }, StreetLabels = { "翻牌前", "翻牌", "转牌", "河牌" };
        static readonly string[] RankNames = { "高牌", "一对", "两对", "三条", "顺子", "同花", "葫芦", "四条", "同花顺" };

        static readonly object Gate = new();
        static readonly Dictionary<string, PokerTableState> tables = new();
        static readonly Dictionary<string, string> seatedAt = new();
        static readonly Dictionary<string, RequestLog<bool>> logs = new();

        // ---------- routes ----------
        public static void Map(WebApplication app) {
            app.MapGet("/v1/poker", (HttpContext c) => {
                string account = Accounts.Require(c);
                int ping = int.TryParse(c.Request.Headers["X-Power-Ping"].ToString(), out int p) && p is >= 0 and <= 30000 ? p : -1;
                lock (Gate) {
                    long now = Api.Now();
                    var t = TableOf(account);
                    if (t != null) {
                        Advance(t, now);
                        var s = Find(t, account, out _);
                        if (s != null) { s.SeenMs = now; if (ping >= 0) s.PingMs = ping; }
                    }
                    return Api.Write(c, 200, Snapshot(account, now));
                }
            });
            app.MapPost("/v1/poker/{**path}", async (HttpContext c, string path) => {
                string account = Accounts.Require(c);
                var body = await Api.Body(c);
                string requestId = Api.RequestId(body);
                string reply;
                lock (Gate) {
                    long now = Api.Now();
                    foreach (var t in tables.Values.ToArray()) Advance(t, now);
                    var log = logs.TryGetValue(account, out var l) ? l : logs[account] = new RequestLog<bool>();
                    log.Once(requestId, path + "\n" + Api.Canonical(body), () => { Run(account, path.Split('/'), body, now); return true; });
                    reply = Snapshot(account, now);
                }
                await Api.Write(c, 200, reply);
            });
        }

        static void Run(string account, string[] path, JsonObject body, long now) {
            switch (path) {
                case ["tables"]: Open(account, body, now); break;
                case ["tables", var id, "join"]: Join(account, id, body, now); break;
                case ["act"]: Act(account, body, now); break;
                case ["ready"]: Ready(account, now); break;
                case ["leave"]: Leave(account, now); break;
                case ["rebuy"]: Rebuy(account, body, now); break;
                case ["kick"]: Kick(account, body, now); break;
                case ["invite"]: Invite(account, body, now); break;
                default: throw new ApiError(404, "not_found");
            }
        }

        // ---------- the wallet and the messenger ----------
        // The garden keeps each account's coins behind its own lock; its For(id) also makes a new
        // account's garden, so a player who never opened the garden has the same starting coins.
        static int Wallet(string account) { lock (Garden.Gate) return Garden.For(account).Wallet; }
        /// <summary>Adds coins to the wallet (a negative change takes them); false when too few.</summary>
        static bool Pay(string account, int change) {
            lock (Garden.Gate) {
                var g = Garden.For(account);
                if (g.Wallet + change < 0) return false;
                g.Wallet += change; g.Revision++; return true;
            }
        }
        // The messenger (Messenger.cs) knows the friend behind a conversation (Garden.GiftRecipient,
        // which it sets), the names and avatars drawn on the seats, and carries the invite card.
        static string FriendIn(string account, string conversation) => string.IsNullOrEmpty(conversation) ? null : Garden.GiftRecipient(account, conversation);
        static string NameOf(string account) => Messenger.Profile(account)?.displayName is { Length: > 0 } name ? name : "玩家" + account[..Math.Min(4, account.Length)];
        static object AccountOf(string account) => Messenger.Profile(account) is { } p ? new { p.id, p.displayName, p.avatarHash, p.avatarFrame } : null;
        static void PostInvite(string from, string conversation, string text, object invite) => Messenger.Post(conversation, from, text, m => m.pokerInvite = invite);

        // ---------- commands ----------
        // Each command checks everything first and only then changes the table, so a refusal
        // leaves it as it was.
        static void Open(string account, JsonObject body, long now) {
            if (seatedAt.ContainsKey(account)) throw new ApiError(409, "already_seated");
            int small = Api.Int(body, "smallBlind") ?? 0, buyIn = Api.Int(body, "buyIn") ?? 0;
            if (small < 1 || small > 100) throw new ApiError(400, "invalid_request");
            if (buyIn < 40 * small || buyIn > 200 * small) throw new ApiError(400, "buyin_range");
            if (!Pay(account, -buyIn)) throw new ApiError(409, "coins_required");
            var t = new PokerTableState { Id = Guid.NewGuid().ToString(), HostId = account, SmallBlind = small, BigBlind = 2 * small };
            tables[t.Id] = t;
            Sit(t, 0, account, buyIn, now);
        }

        static void Join(string account, string id, JsonObject body, long now) {
            if (seatedAt.ContainsKey(account)) throw new ApiError(409, "already_seated");
            if (!tables.TryGetValue(id, out var t)) throw new ApiError(404, "not_found");
            if (!t.Invited.Contains(account)) throw new ApiError(403, "invite_required");
            int seat = Array.IndexOf(t.Seats, null);
            if (seat < 0) throw new ApiError(409, "table_full");
            int buyIn = Api.Int(body, "buyIn") ?? 0;
            if (buyIn < 20 * t.BigBlind || buyIn > 100 * t.BigBlind) throw new ApiError(400, "buyin_range");
            if (!Pay(account, -buyIn)) throw new ApiError(409, "coins_required");
            Sit(t, seat, account, buyIn, now);
        }

        static void Sit(PokerTableState t, int seat, string account, int chips, long now) {
            t.Seats[seat] = new PokerSeatState { AccountId = account, Name = NameOf(account), Chips = chips, SeenMs = now };
            seatedAt[account] = t.Id;
            Log(t, now, "join", $"{t.Seats[seat].Name} 入座，带入 {chips}。", seat, chips);
        }

        static void Act(string account, JsonObject body, long now) {
            var t = TableOf(account) ?? throw new ApiError(409, "not_seated");
            var s = Find(t, account, out int seat);
            string handId = Api.Str(body, "handId");
            int? turn = Api.Int(body, "turn");
            if (handId != null && (handId != t.HandId || (turn != null && turn != t.Turn))) throw new ApiError(409, "stale_turn");
            if (!t.HandActive || t.Actor != seat) throw new ApiError(409, "not_your_turn");
            var legal = Legal(t, seat);
            int before = t.CurrentBet, all = s.Bet + s.Chips;
            switch (Api.Str(body, "action")) {
                case "fold":
                    s.Folded = true; s.LastAction = "弃牌";
                    Log(t, now, "fold", $"{s.Name} 弃牌。", seat, 0);
                    break;
                case "check":
                    if (!legal.check) throw new ApiError(409, "illegal_action");
                    s.LastAction = "过牌";
                    Log(t, now, "check", $"{s.Name} 过牌。", seat, 0);
                    break;
                case "call":
                    if (!legal.call) throw new ApiError(409, "illegal_action");
                    int paid = Bet(t, seat, Math.Min(t.CurrentBet, all));
                    s.LastAction = (s.AllIn ? "全下跟注 " : "跟注 ") + paid;
                    Log(t, now, "call", $"{s.Name} {s.LastAction}。", seat, paid, s.Bet);
                    break;
                case "raise":
                    // amount is the street total to raise to: at least the current bet plus the last
                    // full raise (the big blind on a new street), at most everything the player has.
                    int to = Api.Int(body, "amount") ?? 0;
                    if (!legal.raise || to < legal.minTo || to > legal.maxTo) throw new ApiError(409, "illegal_action");
                    Raise(t, seat, to, before, now, to == all ? "allin" : "raise", (to == all ? "全下 " : before == 0 ? "下注 " : "加注到 ") + to);
                    break;
                case "allin":
                    if (!legal.allIn) throw new ApiError(409, "illegal_action");
                    Raise(t, seat, all, before, now, "allin", "全下 " + all);
                    break;
                default: throw new ApiError(400, "invalid_request");
            }
            s.Acted = true; t.Turn++;
            Continue(t, seat, now);
        }

        /// <summary>Puts chips in up to a street total; returns the chips added.</summary>
        static int Bet(PokerTableState t, int seat, int to) {
            var s = t.Seats[seat];
            int add = Math.Min(s.Chips, to - s.Bet);
            s.Chips -= add; s.Bet += add; t.Put[seat] += add;
            if (s.Chips == 0) s.AllIn = true;
            return add;
        }

        /// <summary>A bet above the current one. A full raise (by at least the last raise) sets the
        /// new minimum and gives everyone else their turn again; a short all-in only has to be called.</summary>
        static void Raise(PokerTableState t, int seat, int to, int before, long now, string type, string text) {
            var s = t.Seats[seat];
            int added = Bet(t, seat, to);
            if (s.Bet > before) {
                if (s.Bet - before >= t.MinRaise) {
                    t.MinRaise = s.Bet - before;
                    foreach (var other in t.Seats) if (other != null && other != s) other.Acted = false;
                }
                t.CurrentBet = s.Bet;
            }
            s.LastAction = text;
            Log(t, now, type, $"{s.Name} {text}。", seat, added, s.Bet);
        }

        static void Ready(string account, long now) {
            var t = TableOf(account) ?? throw new ApiError(409, "not_seated");
            var s = Find(t, account, out int seat);
            if (t.HandActive) throw new ApiError(409, "hand_in_progress");
            if (s.Chips <= 0) throw new ApiError(409, "illegal_action");
            if (s.Ready) return;
            s.Ready = true;
            Log(t, now, "ready", $"{s.Name} 已准备。", seat, 0);
            StartIfReady(t, now);
        }

        static void Leave(string account, long now) {
            var t = TableOf(account) ?? throw new ApiError(409, "not_seated");
            var s = Find(t, account, out int seat);
            if (t.HandActive && s.InHand && !s.Folded) throw new ApiError(409, "hand_in_progress");
            Unseat(t, seat, now, $"{s.Name} 离桌，带走 {s.Chips}。");
            if (t.Seats.All(x => x == null)) tables.Remove(t.Id);
            else StartIfReady(t, now);
        }

        static void Rebuy(string account, JsonObject body, long now) {
            var t = TableOf(account) ?? throw new ApiError(409, "not_seated");
            var s = Find(t, account, out int seat);
            int amount = Api.Int(body, "amount") ?? 0;
            if (amount < 1) throw new ApiError(400, "invalid_request");
            if (t.HandActive && s.InHand && !s.Folded) throw new ApiError(409, "hand_in_progress");
            if (s.Chips + amount > 100 * t.BigBlind) throw new ApiError(409, "stack_cap");
            if (!Pay(account, -amount)) throw new ApiError(409, "coins_required");
            s.Chips += amount;
            Log(t, now, "rebuy", $"{s.Name} 补码 {amount}，桌上 {s.Chips}。", seat, amount);
        }

        /// <summary>The host asks a player who is not ready to leave, between hands.</summary>
        static void Kick(string account, JsonObject body, long now) {
            var t = TableOf(account) ?? throw new ApiError(409, "not_seated");
            string target = Api.Str(body, "accountId");
            var s = target == null ? null : Find(t, target, out _);
            if (t.HostId != account || t.HandActive || s == null || target == account || s.Ready) throw new ApiError(409, "cannot_kick");
            Unseat(t, Array.IndexOf(t.Seats, s), now, $"{Find(t, account, out _).Name} 请 {s.Name} 离桌，退还 {s.Chips}。");
            StartIfReady(t, now);
        }

        static void Invite(string account, JsonObject body, long now) {
            var t = TableOf(account) ?? throw new ApiError(409, "not_seated");
            string conversation = Api.Str(body, "conversationId");
            string friend = FriendIn(account, conversation);
            if (friend == null || friend == account) throw new ApiError(403, "relation_unavailable");
            if (Find(t, friend, out _) != null) throw new ApiError(409, "invitee_at_table");
            PostInvite(account, conversation, $"邀请你加入德州扑克，盲注 {t.SmallBlind}/{t.BigBlind}。", new { tableId = t.Id, smallBlind = t.SmallBlind, bigBlind = t.BigBlind });
            t.Invited.Add(friend);
            Log(t, now, "invite", $"{Find(t, account, out int seat).Name} 邀请了 {NameOf(friend)}。", seat, 0);
        }

        /// <summary>Pays the seat's chips back into its wallet and frees the seat; a host who goes
        /// passes the table to the next player.</summary>
        static void Unseat(PokerTableState t, int seat, long now, string text) {
            var s = t.Seats[seat];
            Pay(s.AccountId, s.Chips);
            t.Seats[seat] = null; seatedAt.Remove(s.AccountId);
            Log(t, now, "leave", text, seat, s.Chips);
            if (t.HostId == s.AccountId) t.HostId = t.Seats.FirstOrDefault(x => x != null)?.AccountId;
        }

        // ---------- the hand ----------
        static bool Live(PokerSeatState s) => s != null && s.InHand && !s.Folded;
        static bool CanAct(PokerSeatState s) => Live(s) && !s.AllIn;
        /// <summary>The first seat after `from`, clockwise (from itself last), that passes the test.</summary>
        static int Next(PokerTableState t, int from, Func<PokerSeatState, bool> test) =>
            Enumerable.Range(1, 6).Select(k => ((from + k) % 6 + 6) % 6).FirstOrDefault(i => t.Seats[i] != null && test(t.Seats[i]), -1);

        /// <summary>A hand starts once at least two players have chips and every one of them is ready.</summary>
        static void StartIfReady(PokerTableState t, long now) {
            var players = t.Seats.Where(s => s != null && s.Chips > 0).ToList();
            if (t.HandActive || players.Count < 2 || players.Any(s => !s.Ready)) return;
            t.Hands++; t.HandId = Guid.NewGuid().ToString(); t.HandActive = true; t.Turn++; t.Street = 0;
            t.Board.Clear(); t.Put = new int[6];
            foreach (var s in t.Seats.Where(s => s != null)) {
                s.InHand = s.Chips > 0; s.Folded = s.AllIn = s.Acted = false; s.Bet = 0; s.LastAction = ""; s.Hole.Clear();
            }
            t.Button = Next(t, t.Button < 0 ? 5 : t.Button, s => s.InHand);
            // Heads-up the button posts the small blind and acts first before the flop.
            t.SmallSeat = players.Count == 2 ? t.Button : Next(t, t.Button, s => s.InHand);
            t.BigSeat = Next(t, t.SmallSeat, s => s.InHand);
            t.Deck = Shuffled();
            Log(t, now, "deal", $"第 {t.Hands} 手开始，{t.Seats[t.Button].Name} 坐庄，盲注 {t.SmallBlind}/{t.BigBlind}。", t.Button, 0);
            Blind(t, t.SmallSeat, t.SmallBlind, "小盲", now);
            Blind(t, t.BigSeat, t.BigBlind, "大盲", now);
            t.CurrentBet = t.MinRaise = t.BigBlind;
            for (int round = 0; round < 2; round++)
                for (int i = t.SmallSeat, k = 0; k < 6; k++, i = (i + 1) % 6)
                    if (t.Seats[i] != null && t.Seats[i].InHand) t.Seats[i].Hole.Add(Draw(t));
            Continue(t, t.BigSeat, now);
        }

        static void Blind(PokerTableState t, int seat, int amount, string name, long now) {
            var s = t.Seats[seat];
            int paid = Bet(t, seat, amount);
            s.LastAction = name + " " + paid;
            Log(t, now, "blind", $"{s.Name} 下{name} {paid}{(s.AllIn ? "（全下）" : "")}。", seat, paid, s.Bet);
        }

        /// <summary>After a move by `from`: the next player to act, or the next street, or the end.</summary>
        static void Continue(PokerTableState t, int from, long now) {
            if (t.Seats.Count(Live) == 1) { Finish(t, now); return; }
            int next = Next(t, from, s => CanAct(s) && (!s.Acted || s.Bet < t.CurrentBet));
            if (next >= 0) { t.Actor = next; t.Deadline = now + TurnMs; return; }
            // The betting round is over; with fewer than two players able to bet, the board is dealt out.
            t.Actor = -1; t.Deadline = 0;
            do {
                if (t.Street == 3) { Finish(t, now); return; }
                t.Street++; t.Turn++;
                foreach (var s in t.Seats.Where(s => s != null)) { s.Bet = 0; s.Acted = false; if (!s.AllIn && !s.Folded) s.LastAction = ""; }
                t.CurrentBet = 0; t.MinRaise = t.BigBlind;
                var cards = Enumerable.Range(0, t.Street == 1 ? 3 : 1).Select(_ => Draw(t)).ToList();
                t.Board.AddRange(cards);
                Log(t, now, "street", $"{StreetLabels[t.Street]}：{string.Join(" ", t.Board.Select(CardText))}", -1, 0);
            } while (t.Seats.Count(CanAct) < 2);
            t.Actor = Next(t, t.Button, CanAct); t.Deadline = now + TurnMs;
        }

        /// <summary>Time-outs: each actor whose 30 s ran out folds, at their deadline.</summary>
        static void Advance(PokerTableState t, long now) {
            while (t.HandActive && t.Actor >= 0 && now >= t.Deadline) {
                int seat = t.Actor; long at = t.Deadline;
                var s = t.Seats[seat];
                s.Folded = s.Acted = true; s.LastAction = "超时弃牌"; t.Turn++;
                Log(t, at, "fold", $"{s.Name} 超时，这一手算弃牌。", seat, 0);
                Continue(t, seat, at);
            }
        }

        /// <summary>Pays the pots: one player left takes everything; otherwise each pot, from the main
        /// pot up through the side pots of the all-ins, goes to the best five of seven among the
        /// players who put in that much (split evenly, odd chips from the button's left).</summary>
        static void Finish(PokerTableState t, long now) {
            var won = new int[6];
            var live = Enumerable.Range(0, 6).Where(i => Live(t.Seats[i])).ToList();
            var shows = new List<PokerShowRecord>();
            var hands = live.Count == 1 ? null : live.ToDictionary(i => i, i => Best(t.Seats[i].Hole.Concat(t.Board).ToList()));
            if (hands == null) won[live[0]] = t.Put.Sum();
            else {
                int below = 0;
                foreach (int level in t.Put.Where(p => p > 0).Distinct().OrderBy(p => p)) {
                    int pot = t.Put.Sum(p => Math.Min(p, level) - Math.Min(p, below));
                    var eligible = live.Where(i => t.Put[i] >= level).ToList();
                    if (eligible.Count == 0) eligible = live;
                    long best = eligible.Max(i => hands[i].Score);
                    var winners = Enumerable.Range(1, 6).Select(k => (t.Button + k) % 6).Where(i => eligible.Contains(i) && hands[i].Score == best).ToList();
                    for (int k = 0; k < winners.Count; k++) won[winners[k]] += pot / winners.Count + (k < pot % winners.Count ? 1 : 0);
                    below = level;
                }
                foreach (int i in live) {
                    var s = t.Seats[i];
                    shows.Add(new PokerShowRecord(s.AccountId, s.Name, i, s.Hole.ToList(), hands[i].Name, won[i]));
                    Log(t, now, "show", $"{s.Name} 亮牌 {string.Join(" ", s.Hole.Select(CardText))}，{hands[i].Name}。", i, 0);
                }
            }
            var paid = new List<PokerWinnerRecord>();
            for (int i = 0; i < 6; i++) {
                if (won[i] <= 0) continue;
                var s = t.Seats[i];
                paid.Add(new PokerWinnerRecord(s.AccountId, s.Name, i, won[i], won[i] - t.Put[i]));
                Log(t, now, "win", $"{s.Name} 赢得 {won[i]}{(live.Count > 1 ? "（" + hands[i].Name + "）" : "")}。", i, won[i]);
            }
            string text = string.Join("；", paid.Select(w => $"{w.name} 赢得 {w.amount}" + (live.Count > 1 ? "，" + hands[w.seat].Name : ""))) + "。";
            t.Last = new PokerLastRecord(t.HandId, text, t.Board.ToList(), paid, shows, now, 0);
            foreach (var s in t.Seats.Where(s => s != null)) {
                s.Chips += won[Array.IndexOf(t.Seats, s)];
                s.Ready = s.InHand = s.Folded = s.AllIn = s.Acted = false; s.Bet = 0; s.LastAction = ""; s.Hole.Clear();
            }
            t.HandActive = false; t.HandId = ""; t.Board.Clear(); t.Put = new int[6];
            t.Actor = t.SmallSeat = t.BigSeat = -1; t.Deadline = 0; t.CurrentBet = 0; t.Street = 0; t.Turn++;
        }

        static List<string> Shuffled() {
            var deck = "23456789TJQKA".SelectMany(r => "hdcs".Select(s => $"{r}{s}")).ToList();
            for (int i = deck.Count - 1; i > 0; i--) { int j = Random.Shared.Next(i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
            return deck;
        }
        static string Draw(PokerTableState t) { string card = t.Deck[^1]; t.Deck.RemoveAt(t.Deck.Count - 1); return card; }
        static string CardText(string card) => (card[0] == 'T' ? "10" : card[..1]) + card[1] switch { 'h' => "♥", 'd' => "♦", 'c' => "♣", _ => "♠" };

        /// <summary>The best five of the cards: a score that orders hands (category, then the ranks
        /// that break ties) and the hand's name.</summary>
        static (long Score, string Name) Best(List<string> cards) {
            long best = -1;
            int n = cards.Count;
            for (int a = 0; a < n; a++) for (int b = a + 1; b < n; b++) for (int c = b + 1; c < n; c++) for (int d = c + 1; d < n; d++) for (int e = d + 1; e < n; e++)
                best = Math.Max(best, Score(new[] { cards[a], cards[b], cards[c], cards[d], cards[e] }));
            int category = (int)(best >> 20);
            return (best, category == 8 && ((best >> 16) & 15) == 14 ? "皇家同花顺" : RankNames[category]);
        }
        static long Score(string[] five) {
            var ranks = five.Select(c => "23456789TJQKA".IndexOf(c[0]) + 2).OrderByDescending(r => r).ToArray();
            bool flush = five.All(c => c[1] == five[0][1]);
            var groups = ranks.GroupBy(r => r).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).ToList();
            int high = groups.Count == 5 && ranks[0] - ranks[4] == 4 ? ranks[0] : groups.Count == 5 && ranks[0] == 14 && ranks[1] == 5 ? 5 : 0;
            int category = high > 0 && flush ? 8 : groups[0].Count() == 4 ? 7 : groups[0].Count() == 3 && groups[1].Count() == 2 ? 6
                : flush ? 5 : high > 0 ? 4 : groups[0].Count() == 3 ? 3 : groups[0].Count() == 2 && groups[1].Count() == 2 ? 2 : groups[0].Count() == 2 ? 1 : 0;
            var order = high > 0 ? new[] { high } : groups.SelectMany(g => g).ToArray();
            long score = category;
            for (int i = 0; i < 5; i++) score = (score << 4) + (i < order.Length ? order[i] : 0);
            return score;
        }

        // ---------- reply ----------
        static PokerTableState TableOf(string account) => seatedAt.TryGetValue(account, out var id) && tables.TryGetValue(id, out var t) ? t : null;
        static PokerSeatState Find(PokerTableState t, string account, out int seat) {
            seat = Array.FindIndex(t.Seats, s => s != null && s.AccountId == account);
            return seat < 0 ? null : t.Seats[seat];
        }
        static void Log(PokerTableState t, long at, string type, string text, int seat, int amount, int total = 0) {
            t.Events.Add(new PokerEventRecord(++t.EventId, at, type, text, t.HandActive ? t.HandId : "", seat, amount, total));
            if (t.Events.Count > KeptEvents) t.Events.RemoveAt(0);
        }

        /// <summary>The legal moves of the actor. A player may raise only when first to act since the
        /// last full raise and someone else can still answer; all-in is a call for less, a call, or
        /// (under the same rule) a raise.</summary>
        static (bool fold, bool check, bool call, int callAmount, bool raise, int minTo, int maxTo, bool allIn) Legal(PokerTableState t, int seat) {
            var s = t.Seats[seat];
            if (!t.HandActive || t.Actor != seat || s == null) return default;
            int all = s.Bet + s.Chips, minTo = t.CurrentBet + t.MinRaise;
            bool reopen = !s.Acted && t.Seats.Any(o => o != s && CanAct(o));
            return (true, s.Bet >= t.CurrentBet, s.Bet < t.CurrentBet, Math.Max(0, Math.Min(t.CurrentBet - s.Bet, s.Chips)),
                reopen && all >= minTo, minTo, all, s.Chips > 0 && (all <= t.CurrentBet || reopen));
        }

        static string Snapshot(string viewer, long now) {
            var t = TableOf(viewer);
            object table = null;
            if (t != null) {
                var me = Find(t, viewer, out int mine);
                var legal = Legal(t, mine);
                var actor = t.Actor >= 0 ? t.Seats[t.Actor] : null;
                int players = t.Seats.Count(s => s != null);
                string status = t.HandActive
                    ? (t.Actor == mine ? "轮到你了。30 秒内不行动，这一手算弃牌。" : !me.InHand ? "本手进行中，你下一手再参与。" : me.Folded ? "你已弃牌，等待本手结束。"
                        : me.AllIn ? "你已全下，等待摊牌。" : $"等待 {actor?.Name} 行动。")
                    : players < 2 ? "等待好友入座，至少两人才能开局。" : me.Chips <= 0 ? "筹码不足，补码后再准备。"
                    : !me.Ready ? "点“准备”，所有人准备后发牌。" : "已准备，等待其他玩家准备。";
                table = new {
                    id = t.Id, hostId = t.HostId, smallBlind = t.SmallBlind, bigBlind = t.BigBlind, minBuyIn = 20 * t.BigBlind, maxBuyIn = 100 * t.BigBlind,
                    button = t.Button, pot = t.Put.Sum(), blindRake = 0, handActive = t.HandActive, handId = t.HandId, turn = t.Turn,
                    street = t.HandActive ? Streets[t.Street] : "", streetLabel = t.HandActive ? StreetLabels[t.Street] : "等待开局", status,
                    actorSeat = t.Actor, deadline = t.HandActive && t.Actor >= 0 ? t.Deadline : 0, board = t.Board,
                    you = new { seat = mine, chips = me.Chips, ready = me.Ready, inHand = me.InHand, hole = me.Hole },
                    legal = legal.fold ? new { legal.fold, legal.check, legal.call, legal.callAmount, legal.raise, legal.minTo, legal.maxTo, legal.allIn } : null,
                    last = t.Last,
                    events = t.Events,
                    seats = Enumerable.Range(0, 6).Select(i => t.Seats[i] is not { } s ? (object)new { seat = i, empty = true, pingMs = -1 } : new {
                        seat = i, empty = false, accountId = s.AccountId, name = s.Name, account = AccountOf(s.AccountId), chips = s.Chips, bet = s.Bet,
                        pingMs = now - s.SeenMs <= PingShownMs ? s.PingMs : -1, ready = s.Ready, inHand = s.InHand, folded = s.Folded, allIn = s.AllIn,
                        isActor = t.HandActive && t.Actor == i, isButton = t.Button == i, isSmallBlind = t.HandActive && t.SmallSeat == i, isBigBlind = t.HandActive && t.BigSeat == i,
                        lastAction = s.LastAction, canKick = t.HostId == viewer && !t.HandActive && s.AccountId != viewer && !s.Ready,
                    }).ToList(),
                };
            }
            return JsonSerializer.Serialize(new { wallet = Wallet(viewer), serverNow = now, table }, Api.Json);
        }
    }
}
