/*
 * Builds the battle lobby and its modal dialogs from the shared state, catalog and client
 * snapshot. Lobby assembles the lobby cards: the selected pet with its roster, stats and skills,
 * matchmaking, friend invites and battle records. The item, skill-book and pet-reset dialogs each
 * run modally over this window. Playback helpers create, load and tear down replay controls, and
 * local favorites read saved replays from disk. Dispose stops both timers before releasing avatars
 * and clearing content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop {
  sealed partial class BattlePetsWindow : PowerWindow {
    /// <summary>
    /// Shows a modal list of inventory items for a pet; "books" and "food" hand off to their own
    /// dialogs and return, so the list built here covers the remaining types.
    /// </summary>
    void ShowItems(string type, string id, string target) {
    var canLearn = type == "books";
    if (canLearn) { ShowSkillBooks(id); return; }
    if (type == "food") { ShowGrowthItems(id); return; }
    // The using block disposes the dialog and its rows once ShowDialog returns.
    using (var dialog = new PowerWindow {
      Text = type == "books" ? "学习技能" : type == "food" ? "养成道具" : "使用孵化道具",
      ClientSize = new Size(440, 490),
      StartPosition = FormStartPosition.CenterParent
    }) {
      // A top-down panel with no wrapping, so rows stack in one scrolling column; layout is
      // suspended while rows are added.
      var items = new FlowLayoutPanel { Bounds = new Rectangle(16, 54, 408, 420), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
      dialog.Controls.Add(items);
      items.SuspendLayout();
      var any = 0;
      // Only stacks with a positive count are listed; any counts listed rows so an empty-state
      // label can be shown.
      foreach (var pair in state.inventory.Where((x) => x.Value > 0)) {
        var itemId = ""; var name = ""; var description = "";
        if (canLearn) {
          // Skill-book keys split on ':' into three parts: the second is the skill id and the
          // third is the tier, where "2" adds the advanced prefix.
          var parts = pair.Key.Split(':');
          var skill = parts.Length == 3 ? catalog.skills.FirstOrDefault((x) => x.id == parts[1]) : null;
          if (skill == null) continue;
          itemId = pair.Key;
          name = (parts[2] == "2" ? "高级" : "") + skill.name;
          description = skill.description;
        } else {
          BattleItem item;
          if (!catalog.items.TryGetValue(pair.Key, out item)) continue;
          var growthEffects = new[] { "experience", "aptitude", "growth", "skillReset", "pointReset" };
          // Keeps an item only when its effect is a growth effect exactly when the type is "food";
          // since "food" returned earlier, growth items such as experience or reset items are
          // skipped here.
          if ((type == "food") != growthEffects.Contains(item.effect)) continue;
          itemId = pair.Key; name = item.name; description = item.description;
        }
        any++;
        var row = new Panel { Width = 380, Height = 132, Margin = new Padding(0, 0, 0, 10) };
        var left = 0;
        // Each icon is loaded fresh at 64 px and owned by its PictureBox; the Disposed handler
        // frees it when the dialog tears down the row.
        var icon = (canLearn ? BattleImages.Load("skills/" + itemId.Split(':')[1] + ".png", 64) : BattleItemArt.Load(itemId, 64));
        var picture = new PictureBox { Image = icon, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(0, 4, 48, 48) };
        picture.Disposed += (unusedSender, unusedArgument) => icon.Dispose();
        row.Controls.Add(picture); left = 60;
        row.Controls.Add(new Label { Text = name + " ×" + pair.Value + "\r\n" + description, Bounds = new Rectangle(left, 0, 370 - left, 92) });
        var use = new BattleButton { Text = "使用", Primary = true, Bounds = new Rectangle(left, 96, 100, 32) };
        row.Controls.Add(use); items.Controls.Add(row);
        // ItemUse sends the item (item, feed or learn) and closes the dialog once it went through.
        // For the hatch accelerator, a use that would end the current phase asks once more first.
        use.Click += new ItemUse { owner = this, type = type, id = id, target = target, pair = pair, items = items, dialog = dialog, itemId = itemId, name = name, itemRow = row, use = use }.Use;
      }
      // Shown when no inventory entry passed the filters, so the dialog never opens empty.
      if (any == 0) items.Controls.Add(new Label { Text = "暂无可用道具。", Width = 370, Height = 40 });
      items.ResumeLayout();
      PowerTheme.Style(dialog);
      dialog.ShowDialog(this);
    }
  }
    /// <summary>
    /// Fills the lobby with cards in a fixed order: roster, adventure entry, matchmaking, invites
    /// and records.
    /// </summary>
    void Lobby() {
    var pet = state.pets.FirstOrDefault((x) => x.id == state.selected);
    // With no selected pet, the roster card only shows a hint and the details section is skipped.
    var roster = Card("出战宠物"); if (pet == null) roster.Controls.Add(Label("先在宠物屋孵化并选择出战宠物。", 26));
    else {
    // Roster switching is locked while queued for a match or while this account has a pending
    // outgoing invite.
    var petActionsBusy = state.queue != null ||
      state.invites.Any((i) => i.sender == client.Snapshot().accountId && i.status == "pending");
      var selectedWidth = roster.Width - 30;
      BattleButton selectedButton = null;
      var petRoster = new BattleFlow { Name = "battleRoster", Width = selectedWidth, Height = 110, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty };
        foreach (var choice in state.pets) {
          // The selected pet's own button is disabled, so a click can only come from another pet.
          var button = new BattleButton { Text = choice.name, OriginTag = BattlePetArt.Origin(choice), Name = "battlePet-" + choice.id, Icon = BattleImages.Portrait(choice.species), Selected = choice.id == pet.id, Size = new Size(76, 86), Margin = new Padding(3), Enabled = !petActionsBusy && choice.id != pet.id };
          button.Click += (sender, unusedArgument) => {
            var clicked = (BattleButton)sender;
            // Moves the highlight to the clicked button before the request, then skips
            // ChooseStarter if the button is already being torn down, for example by a re-render.
            if (selectedButton != null && selectedButton != clicked) selectedButton.Selected = false;
            selectedButton = clicked;
            clicked.Selected = true;
            if (clicked.Disposing || clicked.IsDisposed || clicked.Parent == null) return;
            _ = ChooseStarter(choice);
          };
          petRoster.Controls.Add(button);
          if (choice.id == pet.id) selectedButton = button;
        }
        roster.Controls.Add(petRoster);
        // Example: selectedWidth 600 gives illustration 196, infoLeft 212, infoWidth 388 and five
        // skills per row (388/76); seven skills need two rows, so details are max(230, 142+152) =
        // 294 tall.
        var illustrationWidth = Math.Min(196, selectedWidth / 3);
        var infoLeft = illustrationWidth + 16;
        var infoWidth = selectedWidth - infoLeft;
        // Max keeps at least one skill per row when infoWidth is below 76, which also avoids
        // dividing by zero.
        var skillsPerRow = Math.Max(1, infoWidth / 76);
        var skillRows = (pet.skills.Count + skillsPerRow - 1) / skillsPerRow;
        var details = new Panel { Name = "battlePetDetails", Width = selectedWidth, Height = Math.Max(230, 142 + skillRows * 76) };
        details.Controls.Add(new BattleScene(pet.species, null) { Bounds = new Rectangle(0, 8, illustrationWidth, 210) });
        details.Controls.Add(new Label { Text = pet.name + "  Lv." + pet.level + " · " + BattlePetArt.Origin(pet), Font = new Font(this.Font.FontFamily, 14, FontStyle.Bold), Bounds = new Rectangle(infoLeft, 5, infoWidth, 30) });
        details.Controls.Add(new Label { Text = BattlePetArt.Quality(pet.quality) + "品质 · 成长 " + pet.growth.ToString("F3"), Bounds = new Rectangle(infoLeft, 39, infoWidth, 24), ForeColor = PowerTheme.Muted });
        var statNames = new[] { "hp", "mp", "attack", "defense", "speed", "spirit" };
        var labels = new[] { "气血", "魔法", "伤害", "防御", "速度", "灵力" };
        // Six stats in two columns: i%2 picks the column and i/2 the row, 23 px apart from y 69,
        // so the three rows end before the skill grid at 142.
        for (var i = 0; i < statNames.Length; i++)
          details.Controls.Add(new Label { Text = labels[i] + " " + pet.stats[statNames[i]], Bounds = new Rectangle(infoLeft + (i % 2) * (infoWidth / 2), 69 + (i / 2) * 23, infoWidth / 2, 23) });
        var skills = new BattleFlow { Name = "battlePetSkills", Bounds = new Rectangle(infoLeft, 142, infoWidth, Math.Max(76, skillRows * 76)), WrapContents = true, Margin = Padding.Empty };
        foreach (var owned in pet.skills) {
          // Owned skills missing from the catalog get no button.
          var skill = catalog.skills.FirstOrDefault((x) => x.id == owned.id); if (skill == null) continue;
          var skillIcon = BattleImages.Load("skills/" + owned.id + ".png", 64);
          var skillButton = new BattleButton { Text = skill.name, Tag = owned.id, Icon = skillIcon, Advanced = owned.tier == 2, Talent = IsTalent(pet.species, owned.id), Size = new Size(70, 70), Margin = new Padding(3) };
          skillButton.Click += (unusedSender, unusedArgument) => ShowPopup(catalog.skills.First((x) => x.id == owned.id), owned);
          skills.Controls.Add(skillButton);
        }
        details.Controls.Add(skills);
        roster.Controls.Add(details);
        // Scrolling is posted with BeginInvoke so it runs after the new roster has been laid out.
        if (selectedButton != null)
          this.BeginInvoke(new Action(() => petRoster.ScrollControlIntoView(selectedButton)));
    }
    AdventureEntry();
    // Matchmaking is disabled while an outgoing invite is pending; without a pending invite the
    // invite card lists unblocked friends instead.
    var invite = state.invites.FirstOrDefault((i) => i.sender == client.Snapshot().accountId && i.status == "pending");
    var action = Card("匹配对战");
    action.Controls.Add(Label(state.queue == null ? "单宠自动对战，按速度顺序行动。" : "正在寻找对手，超时会自动退出队列。", 26));
    // The same button starts or cancels matching depending on whether a queue entry exists.
    Button(action, state.queue == null ? "开始匹配" : "取消匹配", Match, pet != null && invite == null);
    var invites = Card("邀请对战"); if (invite != null) {
      invites.Controls.Add(Label("邀请已发送，等待回应。", 26));
      Button(invites, "取消邀请", Cancel, true);
    } else foreach (var friend in client.Snapshot().friends.Where((f) => !f.blocked)) {
      var row = Row(invites);
      var avatar = new PictureBox { Size = new Size(32, 32) }; avatar.Paint += (unusedSender, paintArgs) => avatars.Draw(paintArgs.Graphics, new Rectangle(0, 0, 32, 32), friend.account, avatar);
      row.Controls.Add(avatar); row.Controls.Add(new Label { Text = friend.Name, Width = 200, Height = 30 });
      Button(row, "1v1 切磋", async () => await InviteFriend(friend), pet != null && state.queue == null);
      // 3v3 needs only some pet to exist, while 1v1 needs a selected pet; both need no active
      // queue.
      Button(row, "3v3 擂台", async () => await InviteFormation(friend), state.pets.Count > 0 && state.queue == null);
    }
    var records = Card("对战记录");
    foreach (var item in state.battles) {
    // Copies the id so each record's button opens its own result.
    var id = item.id;
      Button(records, "查看战报 · " + DateTimeOffset.FromUnixTimeMilliseconds(item.created).LocalDateTime.ToString("MM-dd HH:mm"), () => OpenResult(id), true);
    }
  }
    /// <summary>
    /// Raises playbackGeneration, clears the loading and fetch markers, then disposes and drops the
    /// current playback control.
    /// </summary>
    void ClosePlayback() {
      playbackGeneration++; loadingPlayback = false; fetchingResult = null;
      if (playback != null) { playback.Dispose(); playback = null; }
    }
    /// <summary>
    /// Lists replays stored on this device; the outer catch covers a directory that can't be
    /// listed, and each button catches its own failure and reports it in notice.
    /// </summary>
    void FavoriteList() {
      var card = Card("本地收藏");
      card.Controls.Add(Label("完整战报保存在这台设备，按账号独立存放。", 28));
      try {
        var items = favorites.List();
        foreach (var item in items) {
          // Falls back to savedAt when the replay has no positive created time.
          card.Controls.Add(Label(item.title + " · " + DateTimeOffset.FromUnixTimeMilliseconds(item.created > 0 ? item.created : item.savedAt).LocalDateTime.ToString("MM-dd HH:mm"), 26));
          var row = Row(card);
          Button(row, "播放收藏", () => {
            // A local replay opens at once: its art is decoded here, on the click.
            try { var result = favorites.Read(item.id).result; LoadPlayback(result, BattleArtBundle.Load(result)); } catch { notice.Text = "本地战报未能读取，请检查文件。"; }
          }, true);
          Button(row, "取消收藏", () => {
            // Render rebuilds the page so the removed favorite drops out of the list.
            try { favorites.Remove(item.id); Render(); } catch { notice.Text = "取消收藏失败，请检查本地目录权限。"; }
          }, true);
        }
        if (items.Count == 0) card.Controls.Add(Label("暂无收藏，在战报中点击“收藏到本地”。", 26));
      } catch { notice.Text = "无法读取本地收藏目录。"; }
    }
    /// <summary>
    /// Builds a playback control for a result; the skip callback is evaluated by the playback,
    /// allowing skips only while this view is current and the state permits it.
    /// </summary>
    BattlePlayback CreatePlayback(BattleResult result, bool live = false, BattleArtBundle art = null) {
      return new BattlePlayback(result, avatars, client.Snapshot().accountId,
      () => Current && state != null && state.canSkipBattle,
      BattlePlaybackSettings.Read(client.ProfileDirectory),
      (value) => {
        // Speed changes are saved to the profile directory; a failure is only reported, and
        // playback goes on.
        try { BattlePlaybackSettings.Save(client.ProfileDirectory, value); }
        catch { notice.Text = "倍速未能保存到本地。"; }
      }, live, catalog, art) {
      // Fills the content width minus 24; "kof" mode gets a taller control, 668 instead of 610.
      Size = new Size(content.ClientSize.Width - 24, result.mode == "kof" ? 668 : 610)
      };
    }
    /// <summary>
    /// Splits the span from start to readyAt into equal phases and shows progress within the
    /// current phase. Example: start 0, readyAt 90000 ms, 3 phases gives 30000 ms each; at now
    /// 45000 the phase is 1, fraction 0.5 and 15 s remain to the next phase.
    /// </summary>
    static void UpdateIncubation(BattleProgress progress, BattleEgg egg, long now, int phases) {
      // timelineStartedAt overrides startedAt when set, so the phases are measured from it.
      var start = egg.timelineStartedAt > 0 ? egg.timelineStartedAt : egg.startedAt;
      // Both Max guards keep phaseLength positive when readyAt isn't after start or phases is
      // zero.
      var phaseLength = (double)Math.Max(1L, egg.readyAt - start) / Math.Max(1, phases);
      // Clamped so that before start the phase is 0 and after readyAt it stays on the last phase.
      var phase = Math.Max(0, Math.Min(phases - 1, (int)Math.Floor((now - start) / phaseLength)));
      var phaseStart = start + phaseLength * phase;
      var phaseEnd = start + phaseLength * (phase + 1);
      progress.Fraction = Math.Max(0d, Math.Min(1d, (now - phaseStart) / phaseLength));
      // Ceiling rounds partial seconds up, so the countdown reads 00:00:01 rather than zero before
      // the phase ends.
      var remaining = TimeSpan.FromSeconds(Math.Max(0d, Math.Ceiling((phaseEnd - now) / 1000d))).ToString("hh\\:mm\\:ss");
      // Once readyAt is reached the caption says complete; on the last phase it counts down to
      // hatching instead of the next phase.
      progress.Caption = now >= egg.readyAt ? "孵化完成" : (phase == phases - 1 ? "距离孵化完成 " : "距离下一阶段 ") + remaining;
      progress.Invalidate();
    }
    protected override void Dispose(bool disposing) {
      if (disposing) {
        // Raises playbackGeneration and stops each timer before disposing it, then releases
        // avatars and clears the content.
        playbackGeneration++;
        adventureTimer.Stop();
        adventureTimer.Dispose();
        poll.Stop();
        poll.Dispose();
        avatars.Dispose();
        Clear();
      }
      base.Dispose(disposing);
    }
    void ShowSkillBooks(string petId) {
      // The adventure countdown is paused while this modal dialog is open and re-armed after it
      // closes.
      StopAdventureCountdown();
      using (var dialog = new PowerWindow { Text = "学习技能", Name = "skillBookDialog", ClientSize = new Size(720, 734), StartPosition = FormStartPosition.CenterParent }) {
        var portrait = new PictureBox { Bounds = new Rectangle(20, 48, 50, 50), SizeMode = PictureBoxSizeMode.Zoom };
        var petName = new Label { Bounds = new Rectangle(82, 52, 616, 42), UseMnemonic = false };
        var ownedHeading = new Label { Name = "bookOwnedHeading", Bounds = new Rectangle(20, 106, 410, 22) };
        var ownedGrid = new BattleFlow { Name = "bookOwnedGrid", Bounds = new Rectangle(18, 130, 684, 126), AutoScroll = true };
        var filters = new FlowLayoutPanel { Name = "skillBookRail", Bounds = new Rectangle(18, 278, 420, 36) };
        var grid = new BattleFlow { Name = "bookGrid", Bounds = new Rectangle(18, 321, 420, 352) };
        var previous = new BattleButton { Name = "booksPrevious", Text = "上一页", Bounds = new Rectangle(20, 688, 94, 30) };
        var pageText = new Label { Name = "booksPage", Bounds = new Rectangle(121, 688, 209, 30), TextAlign = ContentAlignment.MiddleCenter };
        var next = new BattleButton { Name = "booksNext", Text = "下一页", Bounds = new Rectangle(338, 688, 94, 30) };
        var detail = new Panel { Bounds = new Rectangle(452, 278, 250, 440), BackColor = Color.FromArgb(255, 243, 233) };
        var art = new PictureBox { Bounds = new Rectangle(93, 14, 64, 64), SizeMode = PictureBoxSizeMode.Zoom };
        var title = new Label { Name = "bookTitle", Bounds = new Rectangle(10, 88, 230, 46), TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        var stock = new Label { Name = "bookStock", Bounds = new Rectangle(10, 134, 230, 25), TextAlign = ContentAlignment.MiddleCenter };
        var description = new Label { Name = "bookDescription", Bounds = new Rectangle(14, 170, 222, 138), UseMnemonic = false };
        var feedback = new Label { Name = "bookFeedback", Bounds = new Rectangle(14, 311, 222, 64), ForeColor = PowerTheme.Accent, UseMnemonic = false };
        var use = new BattleButton { Name = "learnBook", Text = "学习技能", Primary = true, Bounds = new Rectangle(14, 386, 222, 38) };
        // Controls are added before styling so PowerTheme.Style reaches them all.
        detail.Controls.AddRange(new Control[] { art, title, stock, description, feedback, use });
        dialog.Controls.AddRange(new Control[] { portrait, petName, ownedHeading, ownedGrid, filters, grid, previous, pageText, next, detail });
        PowerTheme.Style(dialog);
        // The current pet's portrait; BuildBookUi wires the grid, filters, paging and the two-click
        // learn, and redraws when the window's state changes until the dialog closes.
        var current = state.pets.FirstOrDefault((x) => x.id == petId);
        if (current != null) portrait.Image = BattleImages.Portrait(current.species);
        EventHandler redraw = BuildBookUi(petId, dialog, petName, ownedHeading, ownedGrid, filters, grid, previous, pageText, next, art, title, stock, description, feedback, use);
        dialog.ShowDialog(this);
        // Unhooks the redraw handler from changed after the dialog closes, so the closed dialog's
        // controls are no longer updated.
        changed -= redraw;
        // PictureBox doesn't dispose its Image, so the portrait and the last detail image are
        // released here.
        if (portrait.Image != null) portrait.Image.Dispose();
        if (art.Image != null) art.Image.Dispose();
      }
      ArmAdventureCountdown();
    }
    /// <summary>
    /// Asks to confirm a reset of the pet; returns true only when the confirm button closed the
    /// dialog with OK, and closing it any other way gives false.
    /// </summary>
    bool ConfirmPetReset(BattlePet pet, IWin32Window owner) {
      // Height is capped at 770 and at the screen's working area minus 40; the body, notice and
      // buttons are placed from this height.
      using (var dialog = new PowerWindow { Name = "petResetDialog", Text = "确认洗宠", ClientSize = new Size(430, Math.Min(770, Screen.FromControl(this).WorkingArea.Height - 40)), StartPosition = FormStartPosition.CenterParent }) {
        var body = new Panel { Bounds = new Rectangle(20, 54, 390, dialog.ClientSize.Height - 240), AutoScroll = true };
        // The preview height grows by 68 per row of four skills: five skills give (5+3)/4 = 2
        // rows, so 420 + 136 = 556.
        body.Controls.Add(FusionParent(pet, "Reset", 420 + (pet.skills.Count + 3) / 4 * 68));
        dialog.Controls.Add(body);
        dialog.Controls.Add(new Label {
          Text = "消耗基因重构剂 ×1，重生成同物种、同品质的 0 级宝宝。\r\n原等级、加点、资质、成长及全部技能将清除，无法恢复。\r\n年度资质药已用次数保留。",
          ForeColor = PowerTheme.Accent,
          Bounds = new Rectangle(24, dialog.ClientSize.Height - 170, 382, 105)
        });
        // Both buttons set DialogResult, so either one closes the modal dialog without a click
        // handler.
        var cancel = new BattleButton { Text = "取消", Bounds = new Rectangle(24, dialog.ClientSize.Height - 52, 120, 34), DialogResult = DialogResult.Cancel };
        var confirm = new BattleButton { Name = "confirmPetReset", Text = "确认洗宠", Primary = true, Bounds = new Rectangle(210, dialog.ClientSize.Height - 52, 195, 34), DialogResult = DialogResult.OK };
        dialog.Controls.AddRange(new Control[] { cancel, confirm });
        PowerTheme.Style(dialog);
        return dialog.ShowDialog(owner) == DialogResult.OK;
      }
    }
  }
}
