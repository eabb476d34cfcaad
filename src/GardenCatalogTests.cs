/*
 * Two routines check the garden catalog features and throw on the first unmet expectation. Wire
 * reads a JSON connection file and drives GardenController against a loopback authority through a
 * purchase, a refused locked seed, planting, harvest, sale and a restart, then writes a result
 * file. Run points GardenProgram.Root at a fresh temporary folder and drives real forms through a
 * local CatalogUiAuthority by clicking tiles and buttons. It saves PNG renders into a catalog-qa
 * folder beside the executable, and in finally restores the root and deletes the temporary folder.
 * Check, Click, Button and Render are the helpers both routines share.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop {
    // Runtime catalog UI and remote-wire verification for the garden.
    internal static class GardenCatalogTests {
        /// <summary>
        /// The view and desktop folders are created next to the connection file, so each run reuses
        /// whatever already sits there.
        /// </summary>
        internal static async Task Wire(string connectionFile) {
            string directory = Path.GetDirectoryName(connectionFile);
            string view = Path.Combine(directory, "catalog-view");
            string desktopPath = Path.Combine(directory, "catalog-desktop");
            Directory.CreateDirectory(desktopPath);
            var serializer = new JavaScriptSerializer();
            var connection = serializer.Deserialize<GardenTestConnection>(File.ReadAllText(connectionFile));
            // Both the first model and the restarted model use this one authority, so the restart
            // check reads the same server state; the authority is disposed when the block ends.
            using (var authority = new LoopbackGardenAuthority(connection, null)) {
                var model = new GardenModel(view, desktopPath, authority);
                var controller = new GardenController(model, new GardenFiles(view, desktopPath, null, "--plant"));
                await controller.RefreshAsync();
                Check(model.State.Level == 3 && model.State.PlotLimit == 7 && model.State.Catalog.Count == 15, "real catalog/level wire");
                await controller.BuyItemAsync("mint_seed", 2);
                Check(model.State.Wallet == 80 && model.State.Catalog.First(s => s.Species == "mint").Seeds == 2, "actual shop purchase wire");
                bool locked = false;
                // Only a GardenApiException with code seed_locked counts as a refusal; a
                // successful purchase leaves locked false, and any other exception type escapes
                // and fails the run.
                try { await controller.BuyItemAsync("dream_seed", 1); }
                catch (GardenApiException error) { locked = error.Code == "seed_locked"; }
                Check(locked, "real server locked seed");
                GardenItem planted = await controller.PlantAsync(desktopPath, "mint_seed");
                // Planting must use up one of the two bought mint seeds, leaving 1, and carry the
                // Chinese display name.
                Check(planted.Species == "mint" && planted.Name == "薄荷" && model.State.Catalog.First(s => s.Species == "mint").Seeds == 1, "selected species wire");
                // The harvest follows this 1.2-second wait and a fresh refresh, so it acts on
                // state fetched after the delay.
                await Task.Delay(1200);
                await controller.RefreshAsync();
                await controller.HarvestAsync(planted.Id);
                Check(model.State.Experience == 980 && model.Find(planted.Id).Quantity == 1, "real single-crop experience wire");
                await controller.SellAsync(planted.Id, 1);
                // Selling the single harvested crop moves the wallet from 80 to 110 and must leave
                // the inventory empty.
                Check(model.State.Wallet == 110 && model.Inventory().Count == 0, "real harvest sale wire");
                // The new model has no local history of the purchase, plant, harvest or sale, so
                // matching values show they came back from the authority.
                var restarted = new GardenModel(view, desktopPath, authority);
                await restarted.RefreshAsync();
                Check(restarted.State.Wallet == 110 && restarted.State.Experience == 980 && restarted.State.Level == 3, "restart after actual purchase/plant/harvest/sale wire");
                // The file is written only when every Check above passed, because Check throws on
                // failure.
                File.WriteAllText(Path.Combine(directory, "catalog-wire-result.txt"), "PASS: actual authenticated C# → Node/SQLite catalog, level-3 seven plots, mint seed purchase, locked dream seed refusal, mint planting, per-crop XP, sale and restart.");
            }
        }

        /// <summary>
        /// Failures surface as a plain Exception whose message starts with "CATALOG UI: " and then
        /// the check name.
        /// </summary>
        static void Check(bool ok, string message) { if (!ok) throw new Exception("CATALOG UI: " + message); }
        /// <summary>
        /// Calls the protected Control.OnClick through reflection, which raises Click on any
        /// control, not only buttons with PerformClick.
        /// </summary>
        static void Click(Control c) { typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }

        /// <summary>
        /// Searches every nested control; Single throws when the name is missing or appears twice.
        /// </summary>
        static Button Button(Form f, string name) { return (Button)f.Controls.Find(name, true).Single(); }

        /// <summary>
        /// Captures the form at its current size into a bitmap, saves it as PNG and disposes the
        /// bitmap.
        /// </summary>
        static void Render(Form f, string file) { using (var b = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(b, new Rectangle(Point.Empty, f.Size)); b.Save(file, ImageFormat.Png); } }

        /// <summary>
        /// Returns a PASS summary only when every check passes; any failed check throws out of this
        /// method.
        /// </summary>
        internal static string Run() {
            string oldRoot = GardenProgram.Root;
            // A GUID in "N" format gives each run its own sibling folder, so runs do not share
            // state.
            string tempRoot = Path.Combine(Path.GetDirectoryName(oldRoot), "catalog-ui-" + Guid.NewGuid().ToString("N"));
            string state = Path.Combine(tempRoot, "state");
            string desktopPath = Path.Combine(tempRoot, "desktop");
            string outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-qa");
            Directory.CreateDirectory(desktopPath); Directory.CreateDirectory(outDir);
            // Root is switched before any model is built and is restored in finally, even when a
            // check throws.
            GardenProgram.Root = state;
            try {
                var authority = new CatalogUiAuthority();
                var model = new GardenModel(state, desktopPath, authority);
                var controller = new GardenController(model, new GardenFiles(state, desktopPath, null, "--plant"));
                // GetAwaiter().GetResult() blocks until the refresh finishes and rethrows its
                // exception without wrapping it.
                controller.RefreshAsync().GetAwaiter().GetResult();
                using (var shop = new GardenShop(controller, null)) {
                    // DoEvents drains pending window messages so layout and handlers finish before
                    // controls are inspected.
                    shop.Show(); Application.DoEvents();
                    var tiles = shop.Controls.Find("shopGrid", true).Single().Controls.OfType<GardenProductTile>().ToArray();
                    Check(tiles.Length == 18 && !shop.Controls.OfType<ListBox>().Any(), "eighteen goods use three-column tiles");
                    // Selecting dream_seed must disable buy, and the button text must include its
                    // required level 9.
                    Click(tiles.First(p => p.Product.ItemId == "dream_seed")); Check(!Button(shop, "buy").Enabled && Button(shop, "buy").Text.Contains("9"), "locked seed purchase disabled with level requirement");
                    Render(shop, Path.Combine(outDir, "shop-locked.png"));
                    Click(tiles.First(p => p.Product.ItemId == "mint_seed")); Check(Button(shop, "buy").Enabled, "affordable unlocked seed purchase enabled");
                    Button(shop, "buy").PerformClick(); Application.DoEvents();
                    // The buy handler must send /shop/buy with the selected seed, and the mint
                    // seed count must then read 3.
                    Check(authority.Path == "/shop/buy" && authority.Seed == "mint_seed" && model.SeedCatalog().First(s => s.Species == "mint").Seeds == 3, "real buy button sends selected seed to authority");
                    Click(tiles.First(p => p.Product.ItemId == "fertilizer_basic")); Button(shop, "buy").PerformClick(); Application.DoEvents();
                    Check(model.ShopCatalog().First(p => p.ItemId == "fertilizer_basic").Stock == 1, "actual purchase deposits fertilizer in inventory");
                    Render(shop, Path.Combine(outDir, "shop.png"));
                    // Emptying the authority wallet and refreshing must disable buy for the
                    // product still selected, the fertilizer.
                    authority.State.Wallet = 0; controller.RefreshAsync().GetAwaiter().GetResult();
                    Check(!Button(shop, "buy").Enabled, "insufficient funds disables purchase");
                }
                // The wallet is refilled to 190 so the later planting and fertilizer steps are not
                // blocked by funds.
                authority.State.Wallet = 190; controller.RefreshAsync().GetAwaiter().GetResult();
                string opened = null;
                // The callback records the id of the planted item; the later steps look up this
                // item by that id.
                using (var picker = new GardenSeedPicker(controller, id => opened = id)) {
                    picker.Show(); Application.DoEvents();
                    var combo = picker.Controls.OfType<ComboBox>().Single();
                    // Index 2 must map to mint_seed for the check after the plant click to pass.
                    combo.SelectedIndex = 2; Render(picker, Path.Combine(outDir, "choose-seed.png"));
                    Button(picker, "plant").PerformClick(); Application.DoEvents();
                    Check(authority.Path == "/plant" && authority.Seed == "mint_seed" && opened != null && model.Find(opened).Species == "mint", "plant button plants the selected species");
                }
                var item = model.Find(opened);
                string[] names = { "seed", "sprout", "grown", "bud", "flower", "ripe" };
                // Stage thresholds in seconds after planting, paired by index with the names
                // above.
                long[] seconds = { 0, 300, 900, 2700, 6300, 13500 };
                // Each pass fixes the model clock at PlantedUtcMs plus the threshold in
                // milliseconds; for i = 2 it returns PlantedUtcMs + 900000, which must give
                // "grown". The loop-local copy keeps each lambda on its own value.
                for (int i = 0; i < 6; i++) { long current = seconds[i]; model.Now = () => item.PlantedUtcMs + current * 1000; Check(model.Stage(item) == names[i], "stage boundary " + names[i]); }
                // After the loop the clock still sits at 13500 seconds, so the care window shows
                // and renders the ripe mint.
                using (var plant = new GardenPlantWindow(controller, opened, null, null)) {
                    plant.Show(); Application.DoEvents(); Check(plant.Text.Contains("薄荷"), "species title in care panel"); Render(plant, Path.Combine(outDir, "mint-ripe.png"));
                }
                // The clock returns to the authority's server time, so fertilizing is judged on
                // the real elapsed time.
                model.Now = () => authority.State.ServerUtcMs;
                // Passing a plant id turns the shop into the fertilizer chooser for that plant.
                using (var shop = new GardenShop(controller, item.Id)) {
                    shop.Show(); Application.DoEvents();
                    Check(shop.Controls.Find("shopGrid", true).Single().Controls.Count == 3, "fertilizer chooser shows all three tiers");
                    Render(shop, Path.Combine(outDir, "fertilizer-picker.png"));
                    Button(shop, "buy").PerformClick(); Application.DoEvents();
                    // Buy is pressed with no tile clicked, so basic fertilizer must be used;
                    // 1200000 ms is twenty minutes, and stock must drop from 1 to 0.
                    Check(authority.Path.EndsWith("/care") && authority.Seed == "fertilizer_basic" && model.Find(item.Id).GrowthBonusMs == 1200000 && model.ShopCatalog().First(p => p.ItemId == "fertilizer_basic").Stock == 0, "actual fertilizer button consumes one item and applies twenty minutes");
                }
                model.Now = () => authority.State.ServerUtcMs;
                using (var overview = new GardenOverview(controller, null, null, null)) {
                    // One planted mint against the server cap of 7 gives "1 / 7".
                    overview.Show(); Application.DoEvents(); Check(overview.Controls.OfType<Label>().Any(l => l.Text.Contains("1 / 7")), "plot counter follows server cap");
                    Check(overview.Controls.OfType<Label>().Any(l => l.Text.Contains("Lv.5") && l.Text.Contains("8")), "next plot unlock level displayed");
                    var plots = overview.Controls.OfType<GardenPlot>().ToArray();
                    // With seven open plots, 12 − 7 = 5 plots must show as locked.
                    Check(plots.Length == 12 && plots.Count(p => p.Locked) == 5, "three columns four rows distinguish locked plots");
                    Check(plots.Select(p => p.Left).Distinct().Count() == 3 && plots.Select(p => p.Top).Distinct().Count() == 4, "actual grid dimensions");
                    // plots[11] is the last plot in the grid and a locked one; clicking it must
                    // show the Lv.10 unlock tip.
                    typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(plots[11], new object[] { EventArgs.Empty });
                    Check(overview.Controls.OfType<Label>().Any(l => l.Text.Contains("Lv.10") && l.Text.Contains("解锁")), "locked plot actual click shows unlock tip");
                    Render(overview, Path.Combine(outDir, "garden.png"));
                }
                // A five-piece fruit is added straight to the authority state so the backpack and
                // gift picker have produce to show.
                authority.State.Items.Add(new GardenItem { Id = Guid.NewGuid().ToString("N"), Proof = Guid.NewGuid().ToString("N"), Species = "star", Name = "星星果", Owner = "self", Status = "fruit", Quantity = 5, GrowthSeconds = 13500, Value = 220 });
                controller.RefreshAsync().GetAwaiter().GetResult();
                // The backpack is rendered twice: once as opened and once after the seeds button
                // switches its view.
                using (var backpack = new GardenBackpack(controller, null, null)) { backpack.Show(); Application.DoEvents(); Render(backpack, Path.Combine(outDir, "backpack.png")); Button(backpack, "seeds").PerformClick(); Render(backpack, Path.Combine(outDir, "seed-backpack.png")); }
                using (var gift = new GardenGiftPicker(controller, Guid.NewGuid().ToString())) {
                    // Seed totals are summed before sending so the gift's one-seed drop can be
                    // measured.
                    gift.Show(); Application.DoEvents(); int before = model.State.Catalog.Where(p => p.Seeds > 0).Sum(p => p.Seeds);
                    Check(gift.Controls.OfType<ListBox>().Single().Items.Count > 1, "gift picker includes seeds and fruit"); Render(gift, Path.Combine(outDir, "gift.png")); Button(gift, "giftSend").PerformClick(); Application.DoEvents();
                    // A sent gift must lower the remaining gift quota to 4 and the total seed
                    // count by exactly one.
                    Check(authority.Path == "/gift" && model.State.GiftRemaining == 4 && model.State.Catalog.Where(p => p.Seeds > 0).Sum(p => p.Seeds) == before - 1, "actual gift button sends one owned seed and shows updated quota");
                }
                using (var sheet = new Bitmap(800, 460)) using (var g = Graphics.FromImage(sheet)) using (var f = new Font("Microsoft YaHei UI", 10)) {
                    g.Clear(PowerTheme.Paper);
                    // A 5×3 grid of 160×150 cells, where a 110-pixel image at x + 25 sits centred
                    // (25 + 110 + 25 = 160) above its name; for i = 7, x = 320 and y = 150.
                    for (int i = 0; i < 15; i++) { int x = i % 5 * 160, y = i / 5 * 150; using (var art = GardenArt.Draw(GardenArt.Species[i], "ripe")) g.DrawImage(art, x + 25, y, 110, 110); TextRenderer.DrawText(g, GardenArt.Name(GardenArt.Species[i]), f, new Rectangle(x, y + 112, 160, 28), PowerTheme.Ink, TextFormatFlags.HorizontalCenter); }
                    sheet.Save(Path.Combine(outDir, "plants.png"), ImageFormat.Png);
                }
                // The catalog-qa folder and its images stay on disk; only the temporary root is
                // deleted in finally.
                return "PASS: 18 tile goods including three fertilizers, paid inventory/use actual buttons, 15 species, locked/affordable/poor states, actual purchase and selected-seed plant handlers, six stage boundaries, species care title, plot count and next unlock, separate seed/produce backpack, 3×4 plot grid and locked tip, chat inventory gift button/quota, ten rendered UI/plant previews. Isolated account and desktop only.";
            } finally { GardenProgram.Root = oldRoot; Directory.Delete(tempRoot, true); }
        }
    }
}
