/*
 * Holds the shared state objects and callbacks that BattlePetsTests hands to its UI checks. Some
 * are predicates that are polled until a window reaches a condition. Others are timer tick
 * handlers that find a dialog among the open forms, stop their timer, click its buttons, record
 * timings and screenshots, and report through Check. The objects point at one another through
 * fields, so a dialog check reads the same run output path, fixture, round number, stopwatch and
 * timing dictionary as the window it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop;

internal static partial class BattlePetsTests
{
    private sealed partial class AdventureClearedCheck
    {
        /// <summary>
        /// Passes only when no BattlePlayback is left under ui.w and the run's cleared count, read
        /// fresh through battle.state, has reached n. A battle still playing therefore does not
        /// count as cleared, even if the counter has already moved.
        /// </summary>
        public bool Invoke() { return !All(ui.w).OfType<BattlePlayback>().Any() && battle.state().adventure.run.cleared >= n; }
    }
    private sealed partial class AdventureClearedCheck { public AdventureScope ui; public AdventureScope battle; public int n; }
    private sealed class GeneProgress { public bool seen; }
    /// <summary>
    /// state is a delegate, so every caller reads the current BattleState rather than a copy taken
    /// when the scope was built.
    /// </summary>
    private sealed class AdventureScope { public BattlePetsWindow w; public Func<BattleState> state; }
    private sealed class EvolutionRun { public string output; }

    private sealed class GeneItemCheck
    {
        public GeneProgress state; public AdventureScope ui; public EvolutionRun evolution; public Timer timer;

        /// <summary>
        /// The signature fits EventHandler so this can be attached directly to a timer's Tick. It
        /// keeps returning until the growth window has opened.
        /// </summary>
        public void Invoke(object sender, EventArgs args)
        {
            // The growth window is a second BattlePetsWindow, so ui.w is excluded. Until that
            // window shows the skills label, the tick does nothing.
            BattlePetsWindow items = Application.OpenForms.OfType<BattlePetsWindow>().FirstOrDefault(x => x != ui.w);
            if (items == null || !All(items).Any(c => c.Text == "已学技能")) return;
            // The timer stops before the nested work so that later ticks cannot re-enter while the
            // item dialog is being driven.
            timer.Stop(); state.seen = true; Shot(items, evolution.output, "07-growth"); AdventureClick(All(items).OfType<Button>().First(b => b.Text == "属性"));
            // step is a small state machine (0 to 3) shared with the inner tick handler through
            // capture. It makes each stage happen once.
            int step = 0;
            // The using block disposes itemTimer when the block ends, including when an exception
            // is thrown.
            using (var itemTimer = new Timer { Interval = 120 })
            {
                itemTimer.Tick += delegate
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Name == "growthItemDialog"); if (dialog == null) return;
                    // Stage 0 selects the attack gene item and takes the "before" screenshot. step
                    // moves on before the click, so a tick fired during the click does not select
                    // the item again.
                    if (step == 0) { step = 1; AdventureClick(All(dialog).OfType<Button>().Single(b => b.Name == "item-gene_attack")); Shot(dialog, evolution.output, "gene-before"); return; }
                    // Stage 1 waits until the use button is enabled and clicks it exactly once.
                    // Setting step to 2 first stops the item from being used twice.
                    if (step == 1 && All(dialog).OfType<Button>().Single(b => b.Name == "useGrowthItem").Enabled) { step = 2; AdventureClick(All(dialog).OfType<Button>().Single(b => b.Name == "useGrowthItem")); return; }
                    // Stage 2 finishes only when the quota text reads 29 of 30, meaning one use
                    // was charged. It then stops the inner timer and closes the dialog.
                    if (step == 2 && All(dialog).Any(c => c.Text.Contains("今年剩余 29 / 30"))) { step = 3; Shot(dialog, evolution.output, "gene-after"); itemTimer.Stop(); dialog.Close(); }
                };
                // step is read right after AdventureClick returns. The check therefore passes only
                // if all three stages finished while that click was being processed.
                itemTimer.Start(); AdventureClick(All(items).OfType<Button>().First(b => b.Text == "养成道具")); Check(step == 3, "gene preview updates and quota consumes once");
            }
            items.Close();
        }
    }

    private sealed class MatchTransport
    {
        public Fixture fixture;

        /// <summary>
        /// Each call makes a new Transport aimed at the fixture's origin.
        /// </summary>
        public HttpMessageHandler Invoke() { return new Transport(fixture.origin); }
    }
    private sealed class MatchWindow
    {
        public MatchTransport state; public BattlePetsWindow battle;

        public bool Invoke() { return All(battle).Any(b => b.Text == "匹配对战"); }
    }
    private sealed class MatchPlayback
    {
        public MatchWindow state; public MatchTransport transport; public BattleResult result; public List<BattleComboMotion> plans; public int index; public BattleEvent entry;

        public bool Invoke() { return All(state.battle).OfType<BattlePlayback>().Any(p => p.ResultId == result.id); }

        /// <summary>
        /// Accepts a cue from the entry's own actor. The cue must be an impact cue, unless
        /// BattleMotion.Impact for this entry and plans[index] is below 420, in which case any
        /// phase matches.
        /// </summary>
        public bool Invoke(BattleCue c) { return c.actor == entry.actor && (c.phase == "impact" || BattleMotion.Impact(entry, plans[index]) < 420); }
    }
    private sealed class NeurotoxinCap
    {
        public MatchPlayback state; public MatchWindow ui; public MatchTransport nested; public int cap;

        /// <summary>
        /// Matches an event in which some unit has neurotoxin at exactly cap stacks. Units whose
        /// statuses are null are skipped rather than throwing.
        /// </summary>
        public bool Invoke(BattleEvent e) { return e.state.Any(v => v.statuses != null && v.statuses.Any(s => s.skill == "neurotoxin" && s.stacks == cap)); }
    }
    private sealed class PoseActor { public int actor; }
    private sealed class PoseSampler
    {
        public PoseActor context; public MatchPlayback state; public MatchWindow ui; public MatchTransport transport; public int width;

        /// <summary>
        /// Samples the pose at time t for event idx, starting from the state of event idx-1. idx
        /// must be at least 1, and plans must line up index for index with result.events.
        /// </summary>
        public BattlePose Invoke(int idx, double t) { return BattleMotion.Pose(state.result.events[idx], context.actor, t, state.result.events[idx - 1].state, state.result.events[idx].state, width, state.plans[idx]); }
    }

    private sealed class BookRun
    {
        public string output; public Fixture fixture; public Dictionary<string, long> timings;

        /// <summary>
        /// Creates a new Transport aimed at the fixture's origin on each call.
        /// </summary>
        public HttpMessageHandler CreateTransport() { return new Transport(fixture.origin); }
    }
    private sealed class BookHouse
    {
        public BookRun run; public BattlePetsWindow house;

        public bool HasEggs() { return All(house).Any(c => c.Text == "我的宠物蛋"); }
    }
    private sealed class BookClock { public System.Diagnostics.Stopwatch clock; }
    private sealed class BookRound { public int n; }
    private sealed class BookProgress { public bool seen; }
    private sealed class BookDialogCheck
    {
        public BookProgress progress; public BookRound round; public BookClock timing; public BookHouse window; public BookRun run; public Timer timer;

        /// <summary>
        /// Waits for the dialog whose title is the learn-skill text. On the first tick that finds
        /// it, the handler stops its timer and runs every check once.
        /// </summary>
        public void OnTick(object sender, EventArgs args)
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(d => d.Text == "学习技能");
            if (dialog == null) return;
            timer.Stop();
            // The timing key includes the round number, so round 2 writes "books2Ms". The value is
            // the time since the shared clock last started.
            run.timings["books" + round.n + "Ms"] = timing.clock.ElapsedMilliseconds;
            // The checks expect 20 tiles on the first page and 12 after paging, which is 32 book
            // stacks in total.
            Check(All(dialog).OfType<BattleBookTile>().Count() == 20, "twenty icons per page");
            Button learn = All(dialog).OfType<Button>().Single(b => b.Name == "learnBook");
            Check(!learn.Enabled, "choose a book before learning");
            // Single throws if the named button is missing or appears twice, so a layout change
            // fails loudly.
            Action<string> click = name => AdventureClick(All(dialog).OfType<Button>().Single(b => b.Name == name));
            click("booksNext");
            Check(All(dialog).OfType<BattleBookTile>().Count() == 12, "remaining twelve book stacks on second page");
            click("booksFilter1");
            // Book tags are colon-separated. Parts[1] is the skill id, and the final part is the
            // tier that each filter matches.
            Check(All(dialog).OfType<BattleBookTile>().All(b => Convert.ToString(b.Tag).EndsWith(":1")), "normal filter");
            click("booksFilter2");
            Check(All(dialog).OfType<BattleBookTile>().All(b => Convert.ToString(b.Tag).EndsWith(":2")), "advanced filter");
            click("booksFilter0");
            // The window's private state field is read by reflection. current() re-reads it on
            // every call, so it sees state replaced after learning.
            FieldInfo field = typeof(BattlePetsWindow).GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<BattleState> current = () => (BattleState)field.GetValue(window.house);
            BattlePet pet = current().pets.First(p => p.id == current().selected);
            Func<List<BattleOwnedSkillTile>> owned = () => All(dialog).OfType<BattleOwnedSkillTile>().Where(b => b.Name.StartsWith("bookOwned-")).ToList();
            // Owned tiles must carry "skill:tier" tags in the same order as the pet's skill list.
            Check(owned().Select(b => Convert.ToString(b.Tag)).SequenceEqual(pet.skills.Select(k => k.id + ":" + k.tier)), "owned skills and tiers shown above books");
            Check(!((BattleFlow)All(dialog).Single(c => c.Name == "bookOwnedGrid")).HorizontalScroll.Visible, "owned skills never overflow horizontally");
            BattleOwnedSkillTile first = owned().First();
            Check(owned().All(c => !c.TabStop && !c.CanSelect && c.Cursor == Cursors.Default), "owned skills are passive and cannot be selected");
            Check(!All(dialog).Any(c => c.Name == "bookOwnedDescription" || c.Name == "bookOwnedDetail"), "owned description removed");
            // Picks the first book that would raise a tier. For a tag whose skill the pet already
            // has at tier 2 and whose parts[2] is 2, the book is skipped. At tier 1 the same book
            // qualifies.
            BattleBookTile book = All(dialog).OfType<BattleBookTile>().First(b =>
            {
                string[] parts = Convert.ToString(b.Tag).Split(':');
                return !pet.skills.Any(k => k.id == parts[1] && k.tier >= int.Parse(parts[2]));
            });
            string item = Convert.ToString(book.Tag);
            // Stock is read before selecting the book. Inventory is keyed by the whole tag.
            int stock = current().inventory[item];
            AdventureClick(book);
            Check(All(dialog).OfType<BattleBookTile>().Count(b => b.Selected) == 1, "one selected icon");
            Check(learn.Enabled && All(dialog).Single(b => b.Name == "bookTitle").Text.Contains(book.Text), "details match selection");
            // ReferenceEquals fails if selecting a candidate rebuilt the owned tiles instead of
            // keeping the existing controls.
            Check(ReferenceEquals(first, owned().First()), "candidate selection preserves passive owned icons");
            Check(learn.Bottom <= learn.Parent.ClientSize.Height, "learning button stays visible");
            // Only round 1 learns a book and takes screenshots. Later rounds inspect the dialog
            // and leave it unchanged.
            if (round.n == 1)
            {
                Shot(dialog, run.output, "books");
                // The first click only switches the button to its confirm text. The stock must
                // stay unchanged at this point.
                AdventureClick(learn);
                Check(learn.Text == "确认学习" && current().inventory[item] == stock, "confirmation does not consume book");
                AdventureClick(learn);
                // Pump waits until the stock has dropped by exactly one before the panel is
                // checked again.
                Pump(() => current().inventory[item] == stock - 1);
                Check(!dialog.IsDisposed, "learning stays in the same panel");
                Check(All(dialog).Single(b => b.Name == "bookStock").Text.Contains((stock - 1).ToString()), "stock updated after learning");
                IEnumerable<string> shown = owned().Select(b => Convert.ToString(b.Tag));
                List<BattlePet> pets = current().pets;
                // The comparison uses a fresh pets list looked up by id, because learning replaces
                // the state.
                Check(shown.SequenceEqual(pets.First(p => p.id == pet.id).skills.Select(k => k.id + ":" + k.tier)), "owned skills refresh after learning");
                Shot(dialog, run.output, "books-learned");
            }
            progress.seen = true;
            dialog.Close();
        }
    }
    private sealed class ItemDialogCheck
    {
        public BookProgress progress; public BookRound round; public BookClock timing; public BookHouse window; public BookRun run; public Timer timer;

        public void OnTick(object sender, EventArgs args)
        {
            // Matched by control name rather than title. The first tick that finds the dialog
            // stops the timer.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(d => d.Name == "growthItemDialog");
            if (dialog == null) return;
            timer.Stop();
            run.timings["items" + round.n + "Ms"] = timing.clock.ElapsedMilliseconds;
            Button gene = All(dialog).OfType<Button>().Single(b => b.Name == "item-gene_attack");
            // The clock is restarted after recording the open time, so "selectNMs" measures only
            // the gene item click.
            timing.clock.Restart();
            AdventureClick(gene);
            run.timings["select" + round.n + "Ms"] = timing.clock.ElapsedMilliseconds;
            if (round.n == 1) Shot(dialog, run.output, "items");
            dialog.Close();
        }
    }

    private sealed class PaintCounter
    {
        public nint[] handles; public int paints;

        /// <summary>
        /// Counts Paint events on whichever controls this handler is attached to.
        /// </summary>
        public void OnPaint(object sender, PaintEventArgs e) { paints++; }

        /// <summary>
        /// True when the control still has the handle recorded at index i, which shows the control
        /// was not recreated. Reading Handle creates a handle if none exists yet.
        /// </summary>
        public bool SameHandle(Control c, int i) { return c.Handle == handles[i]; }
    }

    private sealed class WheelRun
    {
        public Fixture fixture; public string output; public Transport transport;

        /// <summary>
        /// Also stores the Transport it creates, so later steps can reach the same instance the
        /// window uses.
        /// </summary>
        public HttpMessageHandler CreateTransport() { return transport = new Transport(fixture.origin); }
    }
    private sealed class WheelSession
    {
        public WheelRun run; public BattleState state; public BattlePet beforePet; public bool usedGene;

        /// <summary>
        /// Blocks on the task and caches the result in state. IsSelected and later checks read that
        /// cached value.
        /// </summary>
        public BattleState Load(Task<BattleState> t) { return state = t.GetAwaiter().GetResult(); }

        public bool IsSelected(BattlePet p) { return p.id == state.selected; }

        /// <summary>
        /// Works the same way as Load and overwrites the cached state with the newer snapshot.
        /// </summary>
        public BattleState Reload(Task<BattleState> t) { return state = t.GetAwaiter().GetResult(); }

        /// <summary>
        /// Compares by id against the pet captured before the wheel action, so a refreshed object
        /// for that pet still matches.
        /// </summary>
        public bool IsBeforePet(BattlePet p) { return p.id == beforePet.id; }
    }
    private sealed class WheelHouse
    {
        public WheelSession session; public WheelRun run; public BattlePetsWindow house;

        public bool HasWheelButton() { return All(house).OfType<Button>().Any(b => b.Text == "转盘"); }
    }
    private sealed class WheelReady
    {
        public WheelSession session; public WheelRun run; public BattleWheelWindow wheel;

        /// <summary>
        /// Ready only when the control named petWheelSpin is present and enabled.
        /// </summary>
        public bool CanSpin() { return All(wheel).OfType<Button>().Any(b => b.Name == "petWheelSpin" && b.Enabled); }

        /// <summary>
        /// Detects the prompt asking to confirm the previous draw, which appears when a result is
        /// still pending.
        /// </summary>
        public bool HasPendingResult() { return All(wheel).Any(c => c.Text == "确认上次抽奖结果"); }
    }
    private sealed partial class WheelScope
    {
        public WheelSession session; public WheelRun run; public BattleWheelWindow wheel;
    }
}
