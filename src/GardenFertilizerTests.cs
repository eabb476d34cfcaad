/*
 * Runs an end-to-end check of the garden shop and fertilizer flow against a loopback authority
 * built from a JSON fixture, driving a GardenController and reading results back from its
 * GardenModel. Each step depends on the one before: refresh loads the shop, purchases fill the
 * inventory, planting yields a crop that is fertilized, refused a second time, harvested and sold.
 * Any failed Check throws, so the result file beside the fixture is written only when every step
 * held.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PowerDesktop {
internal static class GardenFertilizerTests {
  /// <summary>
  /// Throws rather than returning false, so the first failing step ends Wire before the PASS file
  /// is written.
  /// </summary>
  static void Check(bool ok, string label) {
    if (!ok) throw new Exception("FERTILIZER WIRE: " + label);
  }

  internal static async Task Wire(string fixture) {
    string dir = Path.GetDirectoryName(fixture);
    // Shortcuts land in a desktop folder beside the fixture, while the view folder serves as the
    // state root for both the model and GardenFiles.
    string root = Path.Combine(dir, "desktop");
    Directory.CreateDirectory(root);
    var connection = new JavaScriptSerializer().Deserialize<GardenTestConnection>(File.ReadAllText(fixture));
    using (var authority = new LoopbackGardenAuthority(connection, null)) {
      var model = new GardenModel(Path.Combine(dir, "view"), root, authority);
      var controller = new GardenController(model, new GardenFiles(Path.Combine(dir, "view"), root, null, "--plant"));
      await controller.RefreshAsync();
      Check(model.State.Shop.Count == 18, "all shop items deserialize");
      await controller.BuyItemAsync("fertilizer_basic", 2);
      await controller.BuyItemAsync("mint_seed", 1);
      Check(model.State.Wallet == 50 && model.ShopCatalog().First(p => p.ItemId == "fertilizer_basic").Stock == 2, "generic seed and fertilizer purchases use server prices");
      // A fresh requestId per call keeps this plant command from counting as a repeat of an
      // earlier one.
      GardenReply purchased = await model.CommandAsync("/plant", new { requestId = Guid.NewGuid().ToString(), seedItemId = "mint_seed" });
      GardenItem item = model.Find(purchased.CropId);
      model.AcknowledgeProjection(item.Id);
      await controller.FertilizeAsync(item.Id, "fertilizer_basic");
      // Wallet staying at 50 means fertilizing costs no coins; it must spend one of the two bought
      // fertilizers and leave the crop ripe.
      Check(model.State.Wallet == 50 && model.ShopCatalog().First(p => p.ItemId == "fertilizer_basic").Stock == 1 && model.Stage(model.Find(item.Id)) == "ripe", "typed fertilizer ID consumes one and matures crop");
      await Task.Delay(5000);
      bool refused = false;
      // Only a GardenApiException with code already_ripe counts as the refusal; any other code
      // leaves refused false and fails the next Check.
      try { await controller.FertilizeAsync(item.Id, "fertilizer_basic"); }
      catch (GardenApiException e) { refused = e.Code == "already_ripe"; }
      Check(refused && model.ShopCatalog().First(p => p.ItemId == "fertilizer_basic").Stock == 1, "mature retry preserves inventory");
      await controller.HarvestAsync(item.Id);
      await controller.SellAsync(item.Id, 1);
      // Going from 50 to 80 means the single sold item settled for 30 coins.
      Check(model.State.Wallet == 80 && model.State.Experience == 980, "normal harvest, XP and sale still settle");
      File.WriteAllText(Path.Combine(dir, "wire-result.txt"), "PASS: actual C# authenticated HTTP shop 18 goods, generic seed/fertilizer purchase, item consume and maturity, mature refusal, XP and sale; isolated temporary account/database only.");
    }
  }
}

}
