/*
 * Holds the poker client's data model: a snapshot carries the wallet, a server clock and one
 * table, whose seats, your hole cards, legal moves, events and last hand result are plain field
 * classes. PokerApiException turns an error code and a status number into a user-facing Chinese
 * message. PokerArt loads images from the poker assets folder once and hands out either the shared
 * instance or a private copy. FeltPanel is a double-buffered panel that repaints fully on resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PowerDesktop {
    internal sealed class PokerApiException : Exception {
        internal readonly int Status;
        internal readonly string Code;
        /// <summary>
        /// The base constructor runs first, so the message is built from the arguments; Status and
        /// Code keep the raw values for callers that branch on them.
        /// </summary>
        internal PokerApiException(int status, string code) : base(Text(code, status)) {
            Status = status;
            Code = code;
        }
        /// <summary>
        /// A known code always wins over the status. An unknown or null code falls back on the
        /// status: 401 gives the login-expired text, anything else a generic retry message. For
        /// example, ("table_full", 401) yields the table-full text, not the login one.
        /// </summary>
        private static string Text(string code, int status) {
            switch (code) {
                case "invitee_at_table": return "这位好友已经在本桌，无需再邀请。";
                case "stale_turn": return "牌局已推进，请按最新状态重新操作。";
                case "coins_required": return "菜园金币不够，卖菜后再买入。";
                case "already_seated": return "你已经在一桌牌局里。";
                case "not_seated": return "你还没有入座。";
                case "not_your_turn": return "还没轮到你。";
                case "illegal_action": return "这一步现在不能这么做。";
                case "cannot_kick": return "现在不能请离这个玩家。";
                case "invite_required": return "需要好友邀请才能入座。";
                case "relation_unavailable": return "好友关系不可用。";
                case "table_full": return "这桌已经坐满了。";
                case "not_found": return "这张牌桌已经结束。";
                case "buyin_range": return "买入需要在 20 到 100 个大盲之间。";
                case "stack_cap": return "补码后桌上筹码不能超过 100 个大盲。";
                case "hand_in_progress": return "这一手还没结束。";
                case "idempotency_conflict": return "操作记录冲突，请再试一次。";
                case "unauthenticated": return "登录已失效，请重新登录。";
            }
            return status == 401 ? "登录已失效，请重新登录。" : "牌桌暂时没有完成，请再试一次。";
        }
    }
    internal sealed class PokerSnapshot {
        public int wallet;
        public long serverNow;
        public PokerTable table;
    }
    internal sealed class PokerTable {
        /// <summary>
        /// Strings and lists start empty rather than null; the nested you, legal and last objects
        /// have no default and can be null.
        /// </summary>
        public string id = "", hostId = "", street = "", streetLabel = "", status = "";
        public int smallBlind, bigBlind, minBuyIn, maxBuyIn, button, pot, blindRake;
        public long deadline; public bool handActive;
        /// <summary>
        /// actorSeat starts at -1 rather than 0, so an unset value is not mistaken for seat 0.
        /// </summary>
        public int turn, actorSeat = -1; public string handId = "";
        public PokerYou you; public PokerLegal legal; public PokerLast last;
        public List<PokerEvent> events = new List<PokerEvent>();
        public List<string> board = new List<string>();
        public List<PokerSeat> seats = new List<PokerSeat>();
    }
    internal sealed class PokerYou {
        public int seat; public int chips; public bool ready, inHand;
        public List<string> hole = new List<string>();
    }
    internal sealed class PokerSeat {
        public string accountId = "", name = "", lastAction = "";
        public MailAccount account;
        /// <summary>
        /// pingMs starts at -1, so an unset ping stays distinct from a measured 0 ms.
        /// </summary>
        public int seat, chips, bet, pingMs = -1;
        /// <summary>
        /// A seat counts as empty until something sets empty to false.
        /// </summary>
        public bool empty = true, isSmallBlind, isBigBlind, ready, inHand, folded, allIn, isButton, isActor, canKick;
    }
    internal sealed class PokerLegal {
        public bool fold, check, call, raise, allIn;
        public int callAmount, minTo, maxTo;
    }
    internal sealed class PokerLast {
        public string handId = "", text = "";
        public long endedAt; public int rake;
        public List<PokerWinner> winners = new List<PokerWinner>();
        public List<string> board = new List<string>();
        public List<PokerShow> revealed = new List<PokerShow>();
    }
    internal sealed class PokerEvent {
        public long id, at;
        public string type = "", text = "", handId = "";
        public int amount, total, seat = -1;
    }
    internal sealed class PokerWinner {
        public string accountId = "", name = "";
        public int seat, amount, net;
    }
    internal sealed class PokerShow {
        public string accountId = "", rank = "", name = "";
        public List<string> hole = new List<string>();
        public int seat, amount;
    }
    internal static class PokerArt {
        /// <summary>
        /// The cache is keyed by the relative file name passed in and lasts for the process;
        /// entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        /// <summary>
        /// This returns the cached instance itself, shared by every caller, so callers must not
        /// dispose or alter it; Clone gives a private copy.
        /// </summary>
        internal static Bitmap Shared(string file) {
            Bitmap image;
            if (cache.TryGetValue(file, out image)) return image;
            // Slashes are swapped for the platform separator, so a key such as "a/b.png" resolves
            // under assets/poker on any system.
            string path = Path.Combine(Program.Root, "assets", "poker", file.Replace('/', Path.DirectorySeparatorChar));
            // A missing file is cached as null, so later calls return null without touching the
            // disk again.
            if (!File.Exists(path)) { cache[file] = null; return null; }
            // Copying into a new Bitmap and disposing the file-backed one releases the file lock
            // GDI+ holds on images loaded from a path.
            using (Bitmap raw = new Bitmap(path)) image = new Bitmap(raw);
            cache[file] = image;
            return image;
        }
        /// <summary>
        /// The copy belongs to the caller to change or dispose; this returns null when the asset is
        /// missing.
        /// </summary>
        internal static Bitmap Clone(string file) {
            Bitmap image = Shared(file);
            return image == null ? null : (Bitmap)image.Clone();
        }
    }
    internal sealed class FeltPanel : Panel {
        /// <summary>
        /// Double buffering paints off-screen to avoid flicker, and ResizeRedraw repaints the whole
        /// surface on resize instead of only the newly exposed strip.
        /// </summary>
        internal FeltPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    }
}
