/*
 * Plain data classes with public fields and no behaviour, describing an adventure mode: items with
 * quantities, rewards, buffs, battles, a run in progress and the overall adventure state. They
 * nest into one another: AdventureState holds the current run and a battle history, AdventureRun
 * holds buff, offer, item and pet-name lists along with its latest battle and reward, and
 * AdventureBattle and AdventureReward link rewards to items. Every list field starts as an empty
 * list, so a freshly built object never has a null list unless one is assigned later.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class AdventureItem
    {
        public string id;
        public string name;
        public int quantity;
    }

    internal sealed class AdventureReward
    {
        public int xp;
        public int levelBefore;
        public int levelAfter;
        public int freePoints;
        public List<AdventureItem> items = new List<AdventureItem>();
        public string petName;
        public bool first;
    }

    internal sealed class AdventureBuff
    {
        public string id;
        public string name;
        public string category;
        public string description;
        public string icon;
        public int count;
        public double amount;
    }

    internal sealed class AdventureBattle
    {
        public string runId;
        public string mode;
        public int floor;
        public bool boss;
        /// <summary>
        /// This field has no initializer, so a new battle has a null reward until one is set.
        /// </summary>
        public AdventureReward reward;
    }

    internal sealed class AdventureRun
    {
        public string id;
        public string status;
        public string phase;
        public string mode;
        public string battleId;
        public int floor;
        public int cleared;
        public int totalXp;
        public List<AdventureBuff> buffs = new List<AdventureBuff>();
        public List<AdventureBuff> offers = new List<AdventureBuff>();
        public List<AdventureBuff> finalBuffs = new List<AdventureBuff>();
        public List<AdventureItem> pendingItems = new List<AdventureItem>();
        public List<AdventureItem> items = new List<AdventureItem>();
        public List<string> petNames = new List<string>();
        public long startedAt;
        public long endedAt;
        /// <summary>
        /// These object references start null on a new run. Only the list fields above are filled
        /// in at construction.
        /// </summary>
        public WildEncounter wildEncounter;
        public BattlePet enemy;
        public BattleHistory lastBattle;
        public AdventureReward lastReward;
    }

    internal sealed class AdventureState
    {
        public int highest;
        public int day;
        public int continueSeconds;
        public int wildRemaining;
        public int wildLimit;
        public bool fullAvailable;
        /// <summary>
        /// A new state has no run (null), while battles starts as an empty list.
        /// </summary>
        public AdventureRun run;
        public List<BattleHistory> battles = new List<BattleHistory>();
    }
}
