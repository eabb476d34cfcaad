using System.Collections.Generic;

namespace PowerDesktop
{
    // Wire models of the battle-pets server (GET/POST {server}/v1/battle-pets...) that the battle
    // modes read: dispatch, the pet wheel, replay cues and statuses, wild encounters and the
    // allocation preview. Public fields for JavaScriptSerializer; lists start empty so a reply
    // without them still reads as "none".

    /// <summary>
    /// The daily dispatch board (BattleState.dispatch): today's tasks, the running jobs (at most
    /// maxTeams), the pets they hold and the recent claims.
    /// </summary>
    internal sealed class DispatchState
    {
        public int day;
        public int maxTeams;
        public List<DispatchJob> jobs = new List<DispatchJob>();
        public List<DispatchTask> tasks = new List<DispatchTask>();
        public List<DispatchReceipt> history = new List<DispatchReceipt>();
        public List<string> occupiedPetIds = new List<string>();
    }

    /// <summary>A running team: claimable once the server clock passes readyAt.</summary>
    internal sealed class DispatchJob
    {
        public string id;
        public string taskId;
        public string name;
        public string art;
        public List<BattlePet> pets = new List<BattlePet>();
        public long startedAt;
        public long readyAt;
    }

    /// <summary>
    /// One of today's tasks. Each met condition adds the next entry of bonusRewards.
    /// </summary>
    internal sealed class DispatchTask
    {
        public string id;
        public string name;
        public string art;
        public long durationMs;
        public bool started;
        public List<DispatchReward> baseRewards = new List<DispatchReward>();
        public List<DispatchReward> bonusRewards = new List<DispatchReward>();
        public List<DispatchCondition> conditions = new List<DispatchCondition>();
    }

    /// <summary>
    /// kind "quality" (value = the lowest quality that counts), "species" (value = species id), or
    /// anything else (value = a skill id one of the pets must know).
    /// </summary>
    internal sealed class DispatchCondition
    {
        public string kind;
        public string value;
        public string label;
    }

    internal sealed class DispatchReceipt
    {
        public string name;
        public long at;
        public List<DispatchReward> rewards = new List<DispatchReward>();
    }

    /// <summary>An item (inventory id, as items/{id}.png), "experience" or a book id.</summary>
    internal sealed class DispatchReward
    {
        public string id;
        public string name;
        public int quantity;
    }

    /// <summary>The pet wheel: three free spins a day (remaining) and today's results.</summary>
    internal sealed class BattleWheelState
    {
        public int day;
        public int limit = 3;
        public int remaining;
        public List<BattleWheelResult> history = new List<BattleWheelResult>();
    }

    /// <summary>slot indexes BattleWheelArt.Slots, whose entry is kind.</summary>
    internal sealed class BattleWheelResult
    {
        public string requestId;
        public int slot;
        public string kind;
        public string itemId;
        public string name;
        public int quantity;
        public long at;
    }

    /// <summary>
    /// A skill cue of a replay event: phase "before" shows from the wind-up, "impact" from the hit.
    /// actor is the side (0/1) whose skill it is.
    /// </summary>
    internal sealed class BattleCue
    {
        public string skill;
        public string name;
        public string phase;
        public int tier;
        public int actor;
    }

    /// <summary>A status on one side after an event (poison, neurotoxin stacks, stealth…).</summary>
    internal sealed class BattleStatus
    {
        public string skill;
        public string name;
        public int stacks;
        public int turns;
    }

    /// <summary>
    /// A wild pet met after an adventure win (AdventureRun.wildEncounter); status "pending" until
    /// taken in ("accepted") or let go ("released").
    /// </summary>
    internal sealed class WildEncounter
    {
        public string wildId;
        public string status;
        public BattlePet pet;
    }

    /// <summary>
    /// POST /allocation-preview: the stats the points would give, for the pet's current
    /// allocationRevision.
    /// </summary>
    internal sealed class BattleAllocationPreview
    {
        public string revision;
        public Dictionary<string, int> stats = new Dictionary<string, int>();
    }
}
