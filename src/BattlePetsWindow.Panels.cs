/*
 * Handles tab and page switching in the battle pets window, keeps the notice and content area
 * sized to the window, and builds the wild-encounter card. The tab and page switches set view
 * fields and then call Render. Resizing either resizes an open playback view or re-renders. The
 * encounter card shows the pet's stats, aptitudes and skills, with accept and release buttons that
 * post the choice and then run an optional callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop {
sealed partial class BattlePetsWindow : PowerWindow {
  /// <summary>
  /// Resetting the scroll position to zero makes each tab open at the top instead of keeping the
  /// previous tab's offset.
  /// </summary>
  private void ShowHatchTab() { tab = "hatch"; content.AutoScrollPosition = Point.Empty; Render(); }
  private void ShowPetsTab() { tab = "pets"; content.AutoScrollPosition = Point.Empty; Render(); }
  /// <summary>
  /// Any open playback is closed and both page flags are cleared before rendering, so the list view
  /// never stays behind a replay or the adventure page.
  /// </summary>
  private void ShowAllPets() { ClosePlayback(); favoritesPage = false; adventurePage = false; StopAdventureCountdown(); Render(); }
  private void ShowFavoritePets() { ClosePlayback(); favoritesPage = true; adventurePage = false; StopAdventureCountdown(); Render(); }

  /// <summary>
  /// The notice width is clamped at zero so a very narrow window can't produce a negative width.
  /// While playback is open, only its size is updated and Render is skipped. Otherwise Render runs
  /// only once state has been loaded.
  /// </summary>
  private void WindowResized(object param0, EventArgs param1) { notice.Width = Math.Max(0, ClientSize.Width - 40); content.SetBounds(16, 124, ClientSize.Width - 32, ClientSize.Height - 140); if (playback != null) { playback.Size = new Size(content.ClientSize.Width - 24, playback.PreferredHeight); return; } if (state != null) Render(); }

  /// <summary>
  /// An egg counts as started only when startedAt is positive; zero means it has not started.
  /// </summary>
  private static bool EggStarted(BattleEgg egg) { return egg.startedAt > 0L; }

  private void ReturnFromPlayback() { ClosePlayback(); Render(); }

  /// <summary>
  /// Keys and display names are parallel arrays, so the name at index i labels the key at index i.
  /// </summary>
  private static readonly string[] PointKeys = new[] { "constitution", "magic", "strength", "endurance", "agility" };
  private static readonly string[] PointNames = new[] { "体质", "魔力", "力量", "耐力", "敏捷" };
  private static readonly string[] AptKeys = new[] { "health", "magic", "attack", "defense", "speed", "dodge" };
  private static readonly string[] AptNames = new[] { "体力", "魔法", "攻击", "防御", "速度", "闪避" };
  private sealed class FusionPicker : ComboBox {
    protected override void WndProc(ref Message message) {
      // A mouse-wheel message over a closed picker is swallowed, so scrolling the page doesn't
      // silently change the selected pet.
      if (message.Msg == 0x020A && !DroppedDown) { message.Result = IntPtr.Zero; return; }
      base.WndProc(ref message);
    }
  }

  private sealed class FusionChoice {
    internal BattlePet Pet;
    /// <summary>
    /// The combo box displays items through ToString, so this string is what each fusion choice
    /// shows.
    /// </summary>
    public override string ToString() { return Pet.name + " · " + BattlePetArt.Origin(Pet) + " · Lv." + Pet.level + " · " + BattlePetArt.Quality(Pet.quality); }
  }

  private sealed class BookChoice { internal string Id; internal BattleSkill Skill; internal int Tier, Count; }

  private Control WildEncounterControl(WildEncounter encounter, int width, Action done = null) {
    BattlePet pet = encounter.pet;
    Panel container = new Panel { Name = "wildEncounter", Width = width, Height = 320 };
    BattleFlow card = new BattleFlow { AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
    container.Controls.Add(card);
    Panel header = new Panel { Width = width - 36, Height = 90 };
    PictureBox art = new PictureBox { Image = BattlePetArt.Portrait(pet.species), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(0, 0, 100, 70) };
    // PictureBox does not dispose its Image, so the portrait is released together with the
    // control.
    art.Disposed += delegate { if (art.Image != null) art.Image.Dispose(); };
    header.Controls.Add(art);
    header.Controls.Add(new Label { Text = "发现野生宠物\r\n" + pet.name + " · 野生 · Lv." + pet.level + "\r\n" + BattlePetArt.Quality(pet.quality) + "品质 · 成长 " + pet.growth.ToString("F3"), Bounds = new Rectangle(112, 0, width - 155, 78) });
    card.Controls.Add(header);
    card.Controls.Add(new Label { Text = "今日可收留 " + state.adventure.wildRemaining + " / " + state.adventure.wildLimit + " 只", Width = width - 40, Height = 24 });
    // A stat key missing from the pet shows as "0" rather than throwing.
    card.Controls.Add(FusionValues(new[] { "气血", "魔法", "伤害", "防御", "灵力", "速度" }, new[] { "hp", "mp", "attack", "defense", "spirit", "speed" }.Select(delegate(string key) { return pet.stats.ContainsKey(key) ? Convert.ToString(pet.stats[key]) : "0"; }).ToArray(), width - 40));
    card.Controls.Add(new Label { Text = "资质", Width = width - 40, Height = 22 });
    card.Controls.Add(FusionValues(AptNames, AptKeys.Select(delegate(string key) { return !pet.aptitudes.ContainsKey(key) ? "0" : Convert.ToString(pet.aptitudes[key]); }).ToArray(), width - 40));
    card.Controls.Add(FusionSkills(pet.skills, width - 40, pet.species));
    BattleFlow actions = new BattleFlow { Height = 44, Padding = new Padding(8, 0, 0, 0) };
    container.Controls.Add(actions);
    // The card fills the space above a 44-pixel action strip. For a 320-pixel container, the card
    // spans y 10 to 274 and the buttons span 276 to 320.
    Action layout = delegate {
      int cw = Math.Max(0, container.ClientSize.Width);
      card.Bounds = new Rectangle(0, 10, cw, Math.Max(0, container.ClientSize.Height - 56));
      actions.Bounds = new Rectangle(0, Math.Max(0, container.ClientSize.Height - 44), cw, 44);
    };
    container.SizeChanged += delegate { layout(); };
    layout();
    foreach (string choice in new[] { "accept", "release" }) {
      // Release is always enabled. Accept needs at least one daily slot left and fewer than 100
      // pets.
      BattleButton button = new BattleButton { Name = "wild-" + choice, Text = choice == "accept" ? "收留" : "放走", Primary = choice == "accept", Width = 120, Height = 34, Enabled = choice != "accept" || (state.adventure.wildRemaining > 0 && state.pets.Count < 100) };
      actions.Controls.Add(button);
      // The countdown stops before the request. The done callback runs only when Send reports
      // success.
      button.Click += async delegate { Dictionary<string, object> body = AdventureBody(); body["wildId"] = encounter.wildId; body["choice"] = choice; StopAdventureCountdown(); if (!await Send("adventure-wild", body)) return; if (done != null) done(); };
    }
    // Uses the same 100-pet limit that disables the accept button, so the label explains why it is
    // greyed out.
    if (state.pets.Count >= 100) card.Controls.Add(new Label { Text = "宠物背包已满，可先腾出空位再收留。", Width = width - 40, Height = 30 });
    return container;
  }
}
}
