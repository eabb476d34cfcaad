/*
 * Plays back a recorded battle inside a WinForms panel. A timer advances through the battle's
 * events, and each frame paints both sides' status bars, the arena, the sprites, the effects and
 * the floating numbers. The constructor turns the result to the owner's point of view, builds
 * per-event combo chains, cue tracks and effect plans, takes the art from a bundle, wires the
 * buttons and starts a 16 ms timer. Each tick calls Advance, which turns wall-clock time into
 * playback time and moves index and elapsed forward; UpdateLog then refreshes the caption and
 * skill log, and OnPaint draws from the same index and elapsed. Replay, skip and PreviewAt must
 * reset index, elapsed, entrySpeed and shownIndex together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop {
internal sealed class BattlePlayback : Panel {
  readonly BattleResult result;
  internal event Action Return, Favorite, Completed;
  internal string ResultId { get { return result.id; } }
  internal void SetSaved(bool saved) { favorite.Text = saved ? "已收藏到本地" : "收藏到本地"; favorite.Enabled = !saved; }
  /// <summary>
  /// The kof height is 58 px taller than the other modes, the same offset LayoutControls adds to
  /// make room for the roster strip.
  /// </summary>
  internal int PreferredHeight { get { return result.mode == "kof" ? 668 : 610; } }
  internal int EventIndex { get { return index; } }
  internal double EventTime { get { return elapsed; } }
  readonly ChatAvatar avatars; readonly string owner;
  readonly Timer timer = new Timer();
  readonly Stopwatch clock = Stopwatch.StartNew();
  readonly BattleSkillLog log = new BattleSkillLog();
  readonly List<BattleCueTrack> cueTracks;
  readonly List<BattleComboMotion> chains;
  /// <summary>
  /// Both dictionaries are replaced by the art bundle's own dictionaries in the constructor.
  /// </summary>
  Dictionary<string, Bitmap> skillIcons = new Dictionary<string, Bitmap>();
  /// <summary>
  /// Speed locked in for the current event. A speed change made with the faster button only becomes
  /// entrySpeed when Advance crosses into the next event, so one event's timing never changes
  /// partway through.
  /// </summary>
  int entrySpeed = 1;
  readonly Label turn = new Label();
  Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();
  readonly Dictionary<string, Dictionary<string, BattleAtlas>> atlas;
  readonly Bitmap background;
  readonly BattleArtBundle artBundle;
  /// <summary>
  /// Arena-sized copy of the background, scaled once and rebuilt only when the arena size changes.
  /// </summary>
  Bitmap arenaBackground;
  /// <summary>
  /// Cached roster strip for each side, paired with rosterKeys, which records what each bitmap was
  /// drawn from.
  /// </summary>
  readonly Bitmap[] rosterImages = new Bitmap[2];
  readonly string[] rosterKeys = new string[2];
  /// <summary>
  /// Count returned by BattleEffects.Draw on the most recent paint.
  /// </summary>
  internal int EffectDraws;
  readonly List<List<BattleFxPlan>> effectPlans;
  readonly Button faster = new BattleButton { Name = "battleSpeed" }, skip = new BattleButton { Name = "battleSkip" }, back = new BattleButton { Text = "返回对战" }, favorite = new BattleButton { Text = "收藏到本地" }, replay = new BattleButton { Name = "replayCurrentBattle", Text = "重播本场" };
  /// <summary>
  /// elapsed is the playback time in milliseconds into the current event, already multiplied by
  /// entrySpeed; lastClock is the stopwatch reading at the last advance.
  /// </summary>
  double elapsed, lastClock;
  /// <summary>
  /// A shownIndex of -1 forces the next UpdateLog to rewrite the caption and the log.
  /// </summary>
  int index, speed = 1, shownIndex = -1;
  bool completed;
  internal BattlePlayback(BattleResult result, ChatAvatar avatars, string owner, Func<bool> canSkip = null, int initialSpeed = 1, Action<int> speedChanged = null, bool lockReturn = false, BattleCatalog catalog = null, BattleArtBundle preparedArt = null) {
    // Only 2 is taken as given; any other initialSpeed falls back to 1.
    speed = initialSpeed == 2 ? 2 : 1;
    this.result = BattlePerspective.ForOwner(result, owner); this.avatars = avatars; this.owner = owner;
    // chains, cueTracks and effectPlans are indexed in step with this.result.events, because the
    // rest of the class looks them up by the current event index.
    entrySpeed = speed; chains = BattleComboMotion.Build(this.result.events, this.result.pets);
    cueTracks = this.result.events.Select(e => new BattleCueTrack(e, BattleKof.Pets(this.result, e), catalog)).ToList();
    artBundle = preparedArt ?? BattleArtBundle.Load(result);
    images = artBundle.Images; skillIcons = artBundle.Icons; atlas = artBundle.Atlas; background = artBundle.Background;
    effectPlans = BattleEffects.Plans(this.result, artBundle.Effects == null ? null : artBundle.Effects.Manifest);
    DoubleBuffered = true; BackColor = PowerTheme.Paper;
    log.BackColor=Color.FromArgb(255,253,249); log.BorderStyle=BorderStyle.FixedSingle;
    turn.TextAlign = ContentAlignment.MiddleCenter;
    faster.Text = "速度 ×" + speed;
    // Re-run on every tick, because canSkip can change its answer. Return stays usable unless it
    // is locked, and even when locked it becomes usable after completion or once skipping is
    // allowed.
    Action permissions=()=>{ bool allowed=canSkip!=null&&canSkip(); skip.Enabled=allowed; skip.Text=allowed?"跳过动画":"暂无权限"; if(back!=null)back.Enabled=!lockReturn||completed||allowed; };
    favorite.Click += delegate { if (Favorite != null) Favorite(); }; Controls.AddRange(new Control[] { turn, log, faster, skip, back, favorite, replay });
    // Resetting lastClock keeps the time since the last tick from being counted against the
    // restarted playback.
    replay.Click += delegate { index = 0; elapsed = 0; entrySpeed = speed; completed = false; timer.Interval = 16; shownIndex = -1; lastClock = clock.Elapsed.TotalMilliseconds; UpdateLog(); timer.Start(); Invalidate(); };
    // Advance runs first so time up to the click is used up under the current settings; the new
    // speed applies from the next event boundary.
    faster.Click += delegate { Advance(); speed = speed == 1 ? 2 : 1; faster.Text = "速度 ×" + speed; if (speedChanged != null) speedChanged(speed); };
    // Jumps to the last event with elapsed at 1000, past the 500 ms completion threshold, so the
    // next Advance marks playback complete and raises Completed.
    skip.Click += delegate { if (canSkip == null || !canSkip()) { permissions(); return; } index = result.events.Count - 1; elapsed = 1000; shownIndex = -1; lastClock = clock.Elapsed.TotalMilliseconds; UpdateLog(); Invalidate(); };
    // While return is locked and playback is unfinished, Return is raised only when skipping is
    // currently allowed.
    back.Click += delegate { if (lockReturn && !completed) { if (canSkip == null || !canSkip()) return; } if (Return != null) Return(); }; permissions();
    Resize += delegate { LayoutControls(); }; LayoutControls();
    // done holds the state from before Advance. On the tick that first completes, done is false,
    // so one last repaint happens; later ticks have both set and skip painting. The interval drops
    // to 100 ms once playback is complete or the panel is hidden or minimised.
    timer.Interval = 16; timer.Tick += delegate { permissions(); bool done = completed; Advance(); Form host = FindForm(); bool active = Visible && host != null && host.WindowState != FormWindowState.Minimized; timer.Interval = completed || !active ? 100 : 16; if (active && (!completed || !done)) Invalidate(); };
    lastClock = clock.Elapsed.TotalMilliseconds; timer.Start(); UpdateLog(); }
  void LayoutControls() {
    // In kof mode every control moves down 58 px, below the roster strip.
    int k=result.mode=="kof"?58:0;
    turn.SetBounds(8,399+k,Math.Max(1,Width-16),65);log.SetBounds(8,472+k,Math.Max(1,Width-16),87);
    // 44 px covers the 8 px outer margins plus four 7 px gaps. For example, a width of 600 gives
    // buttons 111 px wide, never less than 60.
    int w=Math.Max(60,(Width-44)/5), x=8;foreach(Button b in new[]{faster,skip,replay,back,favorite}){b.SetBounds(x,571+k,w,32);x+=w+7;} }
  void Advance() {
    double now = clock.Elapsed.TotalMilliseconds;
    // The wall-clock step is clamped to 0–100 ms so a stall does not jump ahead, then scaled; 16
    // ms at speed 2 adds 32.
    elapsed += Math.Min(100, Math.Max(0, now - lastClock)) * entrySpeed;
    lastClock = now;
    // One tick can cross several events, and the leftover time carries into the next one. The last
    // event is never left, so index stays valid.
    while (index < result.events.Count - 1 && elapsed >= cueTracks[index].Duration(entrySpeed, chains[index])) { elapsed -= cueTracks[index].Duration(entrySpeed, chains[index]); index++; entrySpeed = speed; }
    UpdateLog();
    // Completion needs 500 ms of playback time inside the last event, and the completed flag makes
    // Completed fire only once.
    if (!completed && index == result.events.Count - 1 && elapsed >= 500) {
      completed = true;
      if (Completed != null) Completed();
    }
  }
  /// <summary>
  /// Entry events, and the first event, use their own state as the "before" state, so a newly
  /// entered fighter is never shown with the previous fighter's frames.
  /// </summary>
  List<BattleFrame> Before() { return index > 0 && result.events[index].type != "entry" ? result.events[index - 1].state : result.events[index].state; }
  void UpdateLog() {
    BattleEvent e = result.events[index]; int shown = index;
    // Until the current event's impact time, the caption keeps showing the previous event, so the
    // text does not reveal the result before the hit lands.
    if (cueTracks[index].Time(elapsed, entrySpeed) < BattleMotion.Impact(e, chains[index]) && index > 0) shown--;
    // Skipped when nothing changed, so labels and the log are not rewritten on every 16 ms tick.
    if (shown == shownIndex) return;
    shownIndex = shown; BattleEvent s = result.events[shown];
    // These event types show their text alone; all others get a round-number prefix.
    turn.Text = new[] { "start", "round", "result", "entry", "bout_end" }.Contains(s.type) ? s.text : "第 " + s.round + " 回合 · " + s.text;
    // Adventure results whose winner is not side 0 show a failure line with the floor reached and
    // the reason from DefeatReason.
    if (s.type == "result" && result.adventure != null && result.winner != 0) {
      turn.Text = "挑战失败 · 第 " + result.adventure.floor + " 层\r\n" + DefeatReason(result);
    }
    turn.Name = "battleOutcome";
    UpdateSkillLog(shown);
  }
  /// <summary>
  /// Scans backwards for the last event where side 0's hp fell from a positive value to exactly 0,
  /// and reports that event's text with the earlier hp (37 then 0 gives "37 → 0"). Event 0 is only
  /// read as a "before" state. If no such drop exists, it falls back to the round count.
  /// </summary>
  internal static string DefeatReason(BattleResult result) {
    for (int i = result.events.Count - 1; i > 0; i--) {
      int before = result.events[i - 1].state[0].hp;
      if (before > 0 && result.events[i].state[0].hp == 0) return "最后一击：" + result.events[i].text + "（气血 " + before + " → 0）";
    }
    return "战斗进行了 " + result.rounds + " 回合，未能击败对手。";
  }
  /// <summary>
  /// Stops the timer and freezes the view at the given event and playback time; neither argument is
  /// range-checked here.
  /// </summary>
  internal void PreviewAt(int eventIndex, double time) { timer.Stop(); index = eventIndex; entrySpeed = speed; elapsed = time; shownIndex = -1; UpdateLog(); Invalidate(); }
  protected override void OnPaint(PaintEventArgs args) {
    base.OnPaint(args); Graphics g = args.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    BattleEvent e = result.events[index]; List<BattleFrame> before = Before();
    double impact = BattleMotion.Impact(e, chains[index]);
    double cue = cueTracks[index].Time(elapsed, entrySpeed);
    // Mana and statuses switch from the earlier state to the event's state at its impact time.
    List<BattleFrame> interval = cue < impact ? before : e.state;
    for (int i = 0; i < 2; i++) {
      int x = i == 0 ? 10 : Width / 2 + 8, w = Width / 2 - 24;
      BattlePet pet = BattleKof.Pet(result, e, i);
      avatars.Draw(g, new Rectangle(x, 7, 32, 32), result.accounts[i], this);
      TextRenderer.DrawText(g, Side(i) + " · " + result.accounts[i].displayName, Font, new Rectangle(x + 40, 9, w - 40, 24), SideColor(i), TextFormatFlags.EndEllipsis);
      TextRenderer.DrawText(g, pet.name + "  Lv." + pet.level, Font, new Point(x, 45), PowerTheme.Ink);
      // The two health values are drawn as layered bars over a full-width track, the red current
      // value on top of the orange one.
      double healthNow = BattleComboMotion.HealthAt(result.events, chains, index, elapsed, i, false);
      double healthAction = BattleComboMotion.HealthAt(result.events, chains, index, elapsed, i, true);
      Bar(g, x, 70, w, 9, 1, Color.FromArgb(239, 218, 213));
      Bar(g, x, 70, w, 9, healthAction / pet.stats["hp"], Color.FromArgb(244, 187, 103));
      Bar(g, x, 70, w, 9, healthNow / pet.stats["hp"], Color.FromArgb(194, 70, 80));
      TextRenderer.DrawText(g, (int)Math.Round(healthNow) + " / " + pet.stats["hp"], Font, new Point(x, 82), PowerTheme.Muted);
      Bar(g, x, 106, w, 4, 1, Color.FromArgb(222, 233, 243));
      Bar(g, x, 106, w, 4, (double)interval[i].mp / pet.stats["mp"], Color.FromArgb(100, 157, 211));
      DrawStatuses(g, interval[i], x, 116, w);
    }
    if (result.mode == "kof") {
      // The roster follows the same before/after-impact switch as the caption.
      for (int i = 0; i < 2; i++) DrawRoster(g, result.events[cue < impact && index > 0 ? index - 1 : index], i);
    }
    // In kof mode the arena starts 79 px lower and is 21 px shorter, leaving room for the roster.
    Rectangle arena = new Rectangle(8, result.mode == "kof" ? 232 : 153, Math.Max(1, Width - 16), result.mode == "kof" ? 218 : 239);
    using (GraphicsPath arenaFrame = PowerTheme.Round(arena, 14)) {
      // The clip is limited to the rounded arena frame until the restore below, so sprites,
      // effects and numbers cannot spill outside it.
      GraphicsState clipped = g.Save();
      g.SetClip(arenaFrame);
      g.FillRectangle(Brushes.Beige, arena);
      DrawBackground(g, arena);
      for (int i = 0; i < 2; i++) DrawPet(g, arena, e, before, i);
      EffectDraws=BattleEffects.Draw(g,arena,result,effectPlans,chains,index,cue,artBundle.Effects);
      // Walks back from the current event, making age relative to each earlier event by adding
      // that event's duration. For example, 200 ms into event 5 with event 4 lasting 600 gives
      // event 4 an age of 800. Numbers are drawn for impacts in the last 700 ms.
      double age = cue;
      for (int i = index; i >= 0; i--) {
        BattleEvent frameEvent = result.events[i];
        // Entry events end the walk, so hp changes from before a new fighter entered are never
        // shown.
        if (frameEvent.type == "entry") break;
        List<BattleFrame> framePrevious = result.events[Math.Max(0, i - 1)].state;
        double hitAge = age - BattleMotion.Impact(frameEvent, chains[i]);
        if (hitAge >= 0 && hitAge < 700) {
          for (int j = 0; j < 2; j++) {
            // A positive hp change is a heal. A loss counts as critical only on the side the event
            // targets.
            int amount = frameEvent.state[j].hp - framePrevious[j].hp;
            if (amount != 0) DrawNumber(g, arena, frameEvent, j, Math.Abs(amount), amount > 0 ? "heal" : BattleMotion.Critical(frameEvent) && frameEvent.target == j ? "critical" : "damage", hitAge, i);
          }
          if (frameEvent.type == "miss") DrawNumber(g, arena, frameEvent, frameEvent.target, 0, "miss", hitAge, i);
        }
        // Past 1350 ms no earlier event can still have a visible number, so the walk stops.
        if (age > 1350) break;
        if (i > 0) age += BattleMotion.Duration(result.events[i - 1], chains[i - 1]);
      }
      DrawSkillCue(g, arena, 0);
      DrawSkillCue(g, arena, 1);
      g.Restore(clipped);
    }
  }

  /// <summary>
  /// Scales to cover the arena with the larger ratio, centred and cropped. For example, a 584×239
  /// arena and a 1000×400 image give a scale of 0.5975, a 597.5×239 draw size and an x offset of
  /// −6.75.
  /// </summary>
  void DrawBackground(Graphics g, Rectangle arena) {
    if (background == null) return;
    if (arenaBackground == null || arenaBackground.Size != arena.Size) {
      if (arenaBackground != null) arenaBackground.Dispose();
      arenaBackground = new Bitmap(arena.Width, arena.Height, PixelFormat.Format32bppPArgb);
      using (Graphics buffer = Graphics.FromImage(arenaBackground)) {
        buffer.InterpolationMode = InterpolationMode.HighQualityBicubic;
        float scale = Math.Max(arena.Width / (float)background.Width, arena.Height / (float)background.Height);
        float drawW = background.Width * scale, drawH = background.Height * scale;
        buffer.DrawImage(background, (arena.Width - drawW) / 2, (arena.Height - drawH) / 2, drawW, drawH);
      }
    }
    g.DrawImageUnscaled(arenaBackground, arena.Location);
  }

  void UpdateSkillLog(int visible) { log.ShowEvents(result.events, cueTracks, visible, skillIcons); }

  void DrawRoster(Graphics g, BattleEvent e, int side) {
    List<BattleKof.Member> members = BattleKof.Members(result, e, side);
    // The key combines width, the font's hash and each member's state, name and species, so the
    // bitmap is redrawn only when one of these changes.
    string key = Width + "/" + Font.GetHashCode() + "/" + string.Join("|", members.Select(m => m.State + ":" + m.Name + ":" + m.Species));
    if (rosterImages[side] == null || rosterKeys[side] != key) {
      if (rosterImages[side] != null) rosterImages[side].Dispose();
      // The bitmap is opaque, so it is cleared to BackColor first to blend with the panel.
      rosterImages[side] = new Bitmap(Math.Max(1, Width / 2 - 24), 84, PixelFormat.Format24bppRgb);
      using (Graphics cache = Graphics.FromImage(rosterImages[side])) {
        cache.Clear(BackColor);
        cache.SmoothingMode = SmoothingMode.AntiAlias;
        RenderRoster(cache, members, side);
      }
      rosterKeys[side] = key;
    }
    g.DrawImageUnscaled(rosterImages[side], side == 0 ? 10 : Width / 2 + 8, 140);
  }

  void RenderRoster(Graphics g, List<BattleKof.Member> members, int side) {
    // There are always three slots; any slot without a member gets a placeholder label.
    int width = (Width / 2 - 32) / 3;
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    using (Font small = new Font(Font.FontFamily, 8f)) {
      for (int i = 0; i < 3; i++) {
        BattleKof.Member m = i < members.Count ? members[i] : null;
        // "active" and "winner" count as highlighted, and "fallen" and "retired" count as down.
        // Any other state gets neither style.
        bool active = m != null && (m.State == "active" || m.State == "winner");
        bool down = m != null && (m.State == "fallen" || m.State == "retired");
        Rectangle box = new Rectangle(i * (width + 4), 1, width, 81);
        Color accent = active ? SideColor(side) : down ? Color.FromArgb(126, 126, 126) : PowerTheme.Ink;
        using (GraphicsPath path = PowerTheme.Round(box, 8))
        using (SolidBrush fill = new SolidBrush(active ? side == 0 ? Color.FromArgb(229, 243, 253) : Color.FromArgb(255, 235, 231) : down ? Color.FromArgb(237, 237, 235) : Color.FromArgb(255, 251, 245)))
        using (Pen stroke = new Pen(active ? SideColor(side) : Color.FromArgb(218, 204, 199), active ? 2 : 1)) {
          g.FillPath(fill, path); g.DrawPath(stroke, path);
        }
        if (m == null) { RosterText(g, "空位", small, box, PowerTheme.Muted); continue; }
        RosterText(g, (i + 1).ToString(), small, new Rectangle(box.X + 2, box.Y + 1, 12, 15), accent);
        Bitmap portrait;
        // Without a species or a loaded portrait, a placeholder glyph is drawn instead.
        if (m.Species != null && artBundle.Portraits.TryGetValue(m.Species, out portrait) && portrait != null) g.DrawImage(portrait, new Rectangle(box.X + (width - 36) / 2, box.Y + 3, 36, 36));
        else RosterText(g, "？", Font, new Rectangle(box.X, box.Y + 3, width, 36), PowerTheme.Muted);
        // Down members get a translucent wash over the portrait area; fallen members also get a
        // cross.
        if (down) {
          using (SolidBrush mask = new SolidBrush(Color.FromArgb(165, 237, 237, 235))) g.FillRectangle(mask, new Rectangle(box.X + 2, box.Y + 2, width - 4, 37));
          if (m.State == "fallen") {
            using (Pen mark = new Pen(Color.FromArgb(150, 114, 114), 2)) {
              int cx = box.X + width / 2, cy = box.Y + 20;
              g.DrawLine(mark, cx - 10, cy - 10, cx + 10, cy + 10);
              g.DrawLine(mark, cx - 10, cy + 10, cx + 10, cy - 10);
            }
          }
        }
        RosterText(g, m.Name, small, new Rectangle(box.X + 2, box.Y + 40, width - 4, 18), accent);
        RosterText(g, m.Label, small, new Rectangle(box.X + 2, box.Y + 60, width - 4, 18), accent);
      }
    }
  }

  static void RosterText(Graphics g, string text, Font font, Rectangle bounds, Color color) {
    using (SolidBrush brush = new SolidBrush(color))
    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) g.DrawString(text, font, brush, bounds, format);
  }

  /// <summary>
  /// Status chips sit 35 px apart, and drawing stops before a chip would go past width. The label
  /// prefers stacks, then turns left, then the name.
  /// </summary>
  void DrawStatuses(Graphics g, BattleFrame frame, int x, int y, int width) {
    int offset = 0;
    using (Font small = new Font(Font.FontFamily, 7)) {
      foreach (BattleStatus status in BattleCueTrack.Statuses(frame)) {
        if (offset + 32 > width) break;
        Bitmap icon;
        if (skillIcons.TryGetValue(status.skill, out icon)) g.DrawImage(icon, new Rectangle(x + offset + 6, y, 20, 20));
        string label = status.stacks > 0 ? status.stacks + "层" : status.turns > 0 ? status.turns + "回合" : status.name;
        TextRenderer.DrawText(g, label, small, new Rectangle(x + offset, y + 18, 34, 13), PowerTheme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
        offset += 35;
      }
    }
  }

  /// <summary>
  /// Cue chips fill half the arena. Side 0 grows rightward from the left edge and side 1 leftward
  /// from the right edge, and chips wrap to a new row 25 px lower when the next one would not fit.
  /// </summary>
  void DrawSkillCue(Graphics g, Rectangle arena, int side) {
    List<BattleCue> cues = BattleCueTrack.Recent(cueTracks, result.events, chains, index, elapsed, side);
    if (cues.Count == 0) return;
    int available = arena.Width / 2 - 16;
    int cellWidth = (available - 4) / 2;
    int offset = 0, row = 0;
    using (Font smallFont = new Font(Font.FontFamily, 7.5f, FontStyle.Bold)) {
      foreach (BattleCue cue in cues) {
        string label = (cue.tier == 2 ? "高·" : "") + cue.name;
        // 25 px covers the icon and padding, and the width is capped at half the available space
        // so two chips fit per row.
        int width = Math.Min(cellWidth, TextRenderer.MeasureText(label, smallFont).Width + 25);
        if (offset > 0 && offset + width > available) { offset = 0; row += 25; }
        int x = side == 0 ? arena.X + 9 + offset : arena.Right - 9 - offset - width;
        Rectangle box = new Rectangle(x, arena.Y + 8 + row, width, 22);
        using (GraphicsPath path = PowerTheme.Round(box, 6))
        using (SolidBrush fill = new SolidBrush(side == 0 ? Color.FromArgb(240, 240, 250, 255) : Color.FromArgb(240, 255, 244, 239)))
        using (Pen stroke = new Pen(side == 0 ? Color.FromArgb(141, 194, 223) : Color.FromArgb(228, 167, 165))) {
          g.FillPath(fill, path); g.DrawPath(stroke, path);
        }
        Bitmap icon;
        if (skillIcons.TryGetValue(cue.skill, out icon)) g.DrawImage(icon, new Rectangle(x + 3, box.Y + 3, 16, 16));
        TextRenderer.DrawText(g, label, smallFont, new Rectangle(x + 21, box.Y + 2, width - 23, 18), PowerTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        offset += width + 4;
      }
    }
  }

  /// <summary>
  /// The ratio goes through BattleMotion.Clamp before it scales the width.
  /// </summary>
  static void Bar(Graphics g, int x, int y, int w, int h, double ratio, Color color) { using (SolidBrush brush = new SolidBrush(color)) g.FillRectangle(brush, x, y, (float)(w * BattleMotion.Clamp(ratio)), h); }
  string Side(int i) { return result.accounts[i].id == owner ? "我方" : "对方"; }
  Color SideColor(int i) { return result.accounts[i].id == owner ? Color.FromArgb(32, 104, 166) : Color.FromArgb(174, 59, 65); }
  /// <summary>
  /// If the species' atlas, the pose's action or its sheet is missing, the method returns early, so
  /// neither the sprite nor the name badge is drawn.
  /// </summary>
  void DrawPet(Graphics g, Rectangle arena, BattleEvent e, List<BattleFrame> before, int i) {
    double age = cueTracks[index].Time(elapsed, entrySpeed);
    BattlePose pose = BattleMotion.Pose(e, i, age, before, e.state, arena.Width, chains[index]);
    double opacity = BattleKof.Pose(e, i, age, arena.Width, pose); BattlePet pet = BattleKof.Pet(result, e, i);
    BattleAtlas actions; Dictionary<string, BattleAtlas> pets; Bitmap sheet;
    if (!atlas.TryGetValue(pet.species, out pets) || !pets.TryGetValue(pose.Action, out actions) || !images.TryGetValue(pet.species + "/" + pose.Action, out sheet)) return;
    bool loop = pose.Action == "idle" || pose.Action == "move" || pose.Action == "victory";
    // With a span, the clip's share of the span maps onto the frame count (250 of 500 over 8
    // frames gives frame 4). Otherwise the frame comes from fps (250 ms at 12 fps gives frame 3).
    int frame = (int)(pose.Span > 0 ? pose.Clip / pose.Span * actions.count : pose.Clip * actions.fps / 1000.0);
    // Looping actions wrap with modulo; other actions hold their last frame.
    frame = loop ? Math.Max(0, frame) % actions.count : Math.Max(0, Math.Min(actions.count - 1, frame));
    float scale = (float)Math.Max(1.0, Math.Min(1.5, pet.visualScale));
    // Feet rest at 76% of the arena height, and the sprite top sits 90 px times the scale above
    // them.
    float originX = arena.X + (float)pose.X, originY = arena.Y + arena.Height * 0.76f, spriteTop = originY - 90 * scale + (float)pose.Y;
    // The shadow is drawn only while the pet's hp, before or after impact, is above zero.
    if ((age < BattleMotion.Impact(e, chains[index]) ? before[i].hp : e.state[i].hp) > 0) using (SolidBrush shadow = new SolidBrush(Color.FromArgb((int)(40 * opacity), 62, 49, 31))) g.FillEllipse(shadow, originX - 22, originY - 4, 44, 9);
    opacity *= BattleMotion.StealthOpacity(age < BattleMotion.Impact(e, chains[index]) ? before[i] : e.state[i]);
    // Side 1 is mirrored horizontally. Drawing at −80 centres the 160 px cell on the origin.
    GraphicsState previous = g.Save(); g.TranslateTransform(originX, spriteTop); if (i == 1) g.ScaleTransform(-1, 1); g.ScaleTransform(scale, scale);
    // Native-size cells drawn unscaled use nearest-neighbour filtering; the restore below brings
    // back the bicubic mode.
    if (scale == 1 && actions.width == 160 && actions.height == 112) g.InterpolationMode = InterpolationMode.NearestNeighbor;
    if (opacity >= 1) g.DrawImage(sheet, new Rectangle(-80, 0, 160, 112), frame % actions.columns * actions.width, frame / actions.columns * actions.height, actions.width, actions.height, GraphicsUnit.Pixel);
    else if (opacity > 0) using (ImageAttributes fade = new ImageAttributes()) {
      // Matrix33 scales the alpha channel, and an opacity of 0 or less draws nothing.
      ColorMatrix m = new ColorMatrix(); m.Matrix33 = (float)opacity; fade.SetColorMatrix(m);
      g.DrawImage(sheet, new Rectangle(-80, 0, 160, 112), frame % actions.columns * actions.width, frame / actions.columns * actions.height, actions.width, actions.height, GraphicsUnit.Pixel, fade);
    }
    g.Restore(previous);
    int cx = arena.X + (int)(arena.Width * (i == 0 ? .32 : .68)); string label = Side(i) + " · " + pet.name;
    int badgeWidth = Math.Min(152, TextRenderer.MeasureText(label, Font).Width + 12);
    Rectangle badge = new Rectangle(cx - badgeWidth / 2, (int)originY + 29, badgeWidth, 22);
    using (GraphicsPath path = PowerTheme.Round(badge, 9)) { using (SolidBrush fill = new SolidBrush(Color.FromArgb(240, 255, 248, 239))) g.FillPath(fill, path); TextRenderer.DrawText(g, label, Font, badge, SideColor(i), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
  }
  /// <summary>
  /// Motion spans 700 ms, and the alpha fades over the last 220 ms (age 590 gives 127). A critical
  /// hit starts at scale 1.65 and settles through a damped oscillation. The pose is taken at impact
  /// time, so the number is anchored where the pet stood when hit.
  /// </summary>
  void DrawNumber(Graphics g, Rectangle arena, BattleEvent e, int i, int amount, string kind, double age, int eventIndex) {
    double phase = BattleMotion.Clamp(age / 700), direction = i == 0 ? -1 : 1;
    bool critical = kind == "critical", heal = kind == "heal";
    double sway = heal ? Math.Sin(phase * Math.PI) * 4 : critical ? direction * 28 * phase : direction * 8 * phase;
    double lift = heal ? -18 - 48 * BattleMotion.Ease(phase) : critical ? -20 - 60 * phase - 12 * Math.Sin(Math.PI * phase) : -18 - 40 * phase;
    double scale = critical ? 1 + .65 * Math.Exp(-age / 95) * Math.Cos(age / 65) : 1;
    int alpha = (int)(255 * BattleMotion.Clamp((700 - age) / 220));
    Color fill = heal ? Color.FromArgb(101, 227, 161) : critical ? Color.FromArgb(255, 181, 46) : kind == "miss" ? Color.FromArgb(214, 237, 255) : Color.FromArgb(255, 244, 222);
    Color outline = heal ? Color.FromArgb(24, 92, 66) : critical ? Color.FromArgb(140, 40, 34) : Color.FromArgb(84, 52, 61);
    string text = kind == "miss" ? "闪避" : (critical ? "暴击 " : "") + (heal ? "+" : "−") + amount;
    BattlePose pose = BattleMotion.Pose(e, i, BattleMotion.Impact(e, chains[eventIndex]), result.events[Math.Max(0, eventIndex - 1)].state, e.state, arena.Width, chains[eventIndex]);
    GraphicsState previous = g.Save();
    g.TranslateTransform(arena.X + (float)(pose.X + sway), arena.Y + arena.Height * .76f - 70 + (float)lift);
    if (critical) g.RotateTransform((float)(-direction * 6));
    g.ScaleTransform((float)scale, (float)scale);
    using (GraphicsPath path = new GraphicsPath())
    using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
      // Style 1 is FontStyle.Bold; the outline is stroked before the fill so the fill sits on top.
      path.AddString(text, Font.FontFamily, 1, critical ? 26 : 21, new PointF(0, 0), center);
      using (Pen edge = new Pen(Color.FromArgb(alpha, outline), 3) { LineJoin = LineJoin.Round }) g.DrawPath(edge, path);
      using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, fill))) g.FillPath(brush, path);
    }
    g.Restore(previous);
  }
  /// <summary>
  /// The art bundle is always disposed, including one passed in as preparedArt, so callers must not
  /// use it after this panel is disposed.
  /// </summary>
  protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); clock.Stop(); if(arenaBackground!=null){arenaBackground.Dispose();arenaBackground=null;} foreach(Bitmap bm in rosterImages){ if(bm!=null)bm.Dispose(); } artBundle.Dispose(); } base.Dispose(disposing); }
}
}
