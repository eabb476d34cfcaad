/*
 * Plain data types for a garden game, holding only public or internal fields and default values,
 * with no logic beyond one ToString override. GardenState gathers the whole picture: a seed
 * catalog, shop items, planted items and transaction strings, plus level, wallet and plot
 * counters. Each GardenItem carries its own growth stages and care history.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop {
/// <summary>
/// One planted entry. Until other values are assigned it starts with PlotIndex -1, one tomato, and
/// moisture, nutrients and pests at 65, 55 and 15.
/// </summary>
public sealed class GardenItem {
  public string Id, Proof;
  public int PlotIndex=-1; public string Owner; public string Species="tomato"; public int Quantity=1;
  public List<GardenStageTime> Stages=new List<GardenStageTime>(); public int Moisture=65, Nutrients=55, Pests=15;
  public List<GardenCareRecord> History=new List<GardenCareRecord>();
  public string Status; public string DesktopPath; public long PlantedUtcMs; public int GrowthSeconds; public int Value;
  public bool Projected; public string Name, SeedItemId; public int ExpGain; public long CareUtcMs, GrowthBonusMs, HarvestedUtcMs;
}
/// <summary>
/// EndSeconds is a double, so a stage boundary can fall between whole seconds.
/// </summary>
public sealed class GardenStageTime { public int Stage; public double EndSeconds; }
/// <summary>
/// ToString returns Name followed by a fixed suffix, so a list showing seeds displays that text; a
/// null Name gives just the suffix.
/// </summary>
public sealed class GardenSeed { public int Id, Level, SeedPrice, Price, ExpGain, GrowthSeconds, Seeds; public string Species; public string SeedItemId, Name; public bool Unlocked; public override string ToString(){return Name+"种子";} }
public sealed class GardenShopItem { public int Id, Level, Price, ReduceSeconds, Stock; public string ItemId, Kind, Name, Description, Species; public bool Unlocked; }
public sealed class GardenCareRecord { public long UtcMs; public string Action, Text; }
/// <summary>
/// Unlike its public neighbours, this type and its fields are internal.
/// </summary>
sealed class GardenCondition { internal int Moisture, Nutrients, Pests, Health; internal double Progress; internal int RemainingSeconds; }
public sealed class GardenState {
  /// <summary>
  /// Schema defaults to 2; the test fixture's reply sets 3.
  /// </summary>
  public int Schema=2, GiftRemaining=5, Wallet, Revision, Seeds;
  /// <summary>
  /// Twelve entries, matching the default PlotLimit of 12: the first six plots need level 1, and
  /// the rest need levels 3, 5, 7, 8, 9 and 10.
  /// </summary>
  public int[] PlotUnlockLevels=new[] {1,1,1,1,1,1,3,5,7,8,9,10};
  public string AccountId;
  public GardenWheelState Wheel;
  public long ServerUtcMs;
  public int Experience, NextLevelExperience, NextPlotLevel, NextPlotLimit;
  public int Level=1, PlotLimit=12; public List<GardenSeed> Catalog=new List<GardenSeed>();
  public List<GardenShopItem> Shop=new List<GardenShopItem>();
  public List<GardenItem> Items=new List<GardenItem>(); public List<string> Transactions=new List<string>();
}
}
