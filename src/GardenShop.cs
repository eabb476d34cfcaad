/*
 * Drives one window in two modes: with no crop id it is the garden shop, where a product is bought
 * in a chosen quantity, and with a crop id it is a fertilizer picker that applies one backpack
 * fertilizer to that crop. RefreshState reads the controller's catalog, keeps the selection valid
 * and rebuilds product tiles only when the product list changes. Selection then derives the
 * detail, button and status text from the selected product. Buy runs the controller call and shows
 * its result or error. The window follows controller.Changed from construction until Dispose.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerDesktop
{
    internal sealed class GardenShop : PowerWindow
    {
        /// <summary>
        /// Source of Model, CanAct, Busy and the Changed event; the handler added in the
        /// constructor is removed again in Dispose.
        /// </summary>
        readonly GardenController controller;
        /// <summary>
        /// Null selects shop mode; any other value selects fertilizer mode, which filters the
        /// catalog to fertilizers and hides the quantity box.
        /// </summary>
        readonly string cropId;
        readonly Label wallet;
        readonly Label detail;
        readonly Label status;
        readonly PowerButton buy;
        readonly Panel grid = new Panel { AutoScroll = true };
        /// <summary>
        /// Limited to 1..99. In fertilizer mode it stays hidden at 1, so the computed total equals
        /// the unit price.
        /// </summary>
        readonly NumericUpDown quantity = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 99,
            Value = 1
        };
        /// <summary>
        /// ItemId of the chosen product; it is empty only when the filtered catalog is empty, which
        /// leaves the buy button disabled.
        /// </summary>
        string selected = "";
        /// <summary>
        /// Kept index-aligned with the filtered product array, because RefreshState writes
        /// tiles[i].Product from products[i].
        /// </summary>
        readonly System.Collections.Generic.List<GardenProductTile> tiles =
            new System.Collections.Generic.List<GardenProductTile>();

        /// <summary>
        /// Builds every control first and only then subscribes and refreshes, because RefreshState
        /// and Selection write to wallet, detail, buy and status.
        /// </summary>
        internal GardenShop(GardenController actions, string crop = null)
        {
            controller = actions;
            cropId = crop;
            var crops = cropId != null;
            var plant = crops
                ? controller.Model.Find(crop)
                : null;
            // In fertilizer mode the title names the plant, with a generic word as fallback when
            // the id no longer resolves.
            Text = crops
                ? "帕瓦 · 选择肥料 · "
                + (plant == null
                    ? "植物"
                    : GardenModel.PlantName(plant))
                : "帕瓦 · 菜园商店";
            // Fertilizer mode needs about one tile row (grid height 108), while the shop shows
            // three rows (330) and scrolls beyond that.
            ClientSize = new Size(440, crops ? 322 : 544);
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition =
                FormStartPosition.CenterParent;
            AllowResize = false;
            wallet = GardenUi.Label(
                this,
                "",
                16,
                50,
                408,
                24,
                9.0f,
                true);
            GardenUi.Label(
                this,
                crops
                    ? "选择背包里的肥料，"
                    + "每次消耗 1 个。"
                    : "点击商品选择数量，"
                    + "购买后放入背包。",
                16,
                78,
                408,
                22,
                8.0f,
                false);
            grid.Name = "shopGrid";
            grid.SetBounds(
                14,
                105,
                412,
                crops ? 108 : 330);
            Controls.Add(grid);
            // Top edge of the detail, quantity, button and status block, so one value places them
            // all below the grid in either mode.
            var bottom = crops ? 220 : 443;
            detail = GardenUi.Label(
                this,
                "",
                16,
                bottom,
                408,
                34,
                8.0f,
                false);
            quantity.SetBounds(
                16,
                bottom + 40,
                66,
                28);
            quantity.Visible = !crops;
            Controls.Add(quantity);
            // A new quantity changes the total, the button caption and whether the wallet
            // suffices.
            quantity.ValueChanged += delegate
            {
                Selection();
            };
            buy = GardenUi.Button(
                this,
                "buy",
                crops
                    ? "使用所选肥料 ×1"
                    : "购买",
                crops
                    ? 14
                    : 94,
                bottom + 38,
                crops
                    ? 282
                    : 332,
                31,
                Buy);
            // The shop button exists only in fertilizer mode; afterwards the picker refreshes, so
            // fertilizer bought there shows up in the stock counts.
            if (crops)
                GardenUi.Button(
                    this,
                    "shop",
                    "商店",
                    304,
                    bottom + 38,
                    122,
                    31,
                    delegate
                    {
                        GardenUi.Shop(
                            controller,
                            this);
                        RefreshState();
                    });
            status = GardenUi.Label(
                this,
                "",
                16,
                bottom + 75,
                408,
                26,
                8.0f,
                false);
            PowerTheme.Style(this);
            status.ForeColor = PowerTheme.Muted;
            // Lets purchases or ticks made elsewhere update this window; Dispose detaches the
            // handler so a closed form is not kept alive.
            controller.Changed +=
                RefreshState;
            RefreshState();
        }
        internal void RefreshState()
        {
            // Stops a late Changed or shop-button callback from touching controls that are already
            // gone.
            if (IsDisposed)
                return;
            wallet.Text =
                controller.Model.ProgressText;
            // Fertilizer mode keeps only products of kind "fertilizer"; shop mode keeps the whole
            // catalog.
            var products = controller.Model
                .ShopCatalog()
                .Where(p => cropId == null
                    || p.Kind == "fertilizer")
                .ToArray();
            // A selection that is no longer listed is replaced. Fertilizer mode prefers the first
            // product in stock and falls back to the first product. Shop mode takes the first
            // product. The selection becomes empty when nothing is listed.
            if (!products.Any(
                p => p.ItemId == selected))
                selected = (products.FirstOrDefault(
                    p => cropId == null
                        || p.Stock > 0)
                    ?? products.FirstOrDefault())
                    == null
                    ? ""
                    : (products.FirstOrDefault(
                        p => cropId == null
                            || p.Stock > 0)
                        ?? products.First())
                    .ItemId;
            // Tiles are rebuilt only when the count or the ItemId order differs, so repeated
            // refreshes keep the existing tile controls.
            if (tiles.Count != products.Length
                || tiles.Where(
                    (t, i) =>
                        t.Product.ItemId
                        != products[i].ItemId)
                    .Any())
            {
                foreach (var tile in tiles)
                    tile.Dispose();
                tiles.Clear();
                for (var i = 0;
                    i < products.Length;
                    i++)
                {
                    var tile = new
                        GardenProductTile
                        {
                            Product = products[i],
                            Name = "product_"
                                + products[i]
                                    .ItemId
                        };
                    // Three columns on a 132×104 pitch with 124×98 tiles; product 4 (i=4) lands in
                    // column 1, row 1 at (132, 104).
                    tile.SetBounds(
                        (i % 3) * 132,
                        (i / 3) * 104,
                        124,
                        98);
                    tile.Click += delegate
                    {
                        selected = tile
                            .Product.ItemId;
                        Selection();
                    };
                    grid.Controls.Add(tile);
                    tiles.Add(tile);
                }
                // Ceiling of the count divided by three gives the row count; 7 products give
                // (7+2)/3 = 3 rows, so a 312 px scroll height.
                grid.AutoScrollMinSize =
                    new Size(
                        0,
                        ((products.Length + 2) / 3)
                            * 104);
            }
            // Runs on every refresh, even without a rebuild, so changed price and stock reach the
            // tiles and their accessible names.
            for (var i = 0;
                i < products.Length;
                i++)
            {
                tiles[i].Product=products[i];
                tiles[i].AccessibleName =
                    products[i].Name + " "
                    + products[i].Price
                    + " 金币，库存 "
                    + products[i].Stock;
            }
            Selection();
        }
        /// <summary>
        /// Applies the current selection to the tile highlights and to the detail text, button and
        /// status; quantity changes, tile clicks and every refresh call it.
        /// </summary>
        void Selection()
        {
            // Looks the product up in the unfiltered catalog; the ItemId can only come from the
            // filtered list, so both agree.
            var product = controller.Model
                .ShopCatalog()
                .FirstOrDefault(x =>
                    x.ItemId == selected);
            foreach (var tile in tiles)
            {
                tile.Selected =
                    tile.Product.ItemId
                    == selected;
                tile.Invalidate();
            }
            // With no product the button is disabled and the older detail and status text stay as
            // they were.
            if (product == null)
            {
                buy.Enabled = false;
                return;
            }
            var crops =
                cropId != null;
            var crop = crops
                ? controller.Model.Find(
                    cropId)
                : null;
            // Unit price times quantity; for example price 12 and quantity 3 give 36, which
            // becomes the caption "购买 3 个 · 36 金币".
            var total = product.Price
                * (int)quantity.Value;
            detail.Text =
                product.Name + " · 库存 "
                + product.Stock + "\n"
                + product.Description;
            // The quantity box stays disabled while the controller cannot act or the product is
            // still level-locked.
            quantity.Enabled =
                controller.CanAct
                && product.Unlocked;
            buy.Text = crops
                ? "使用 "
                    + product.Name
                    + " ×1"
                : product.Unlocked
                    ? "购买 "
                        + quantity.Value
                        + " 个 · "
                        + total
                        + " 金币"
                    : "Lv."
                        + product.Level
                        + " 解锁";
            // Fertilizer mode needs stock, a crop that exists in "planted" status and a stage
            // other than "ripe". Shop mode only needs a wallet of at least the total.
            buy.Enabled =
                controller.CanAct
                && product.Unlocked
                && (crops
                ? product.Stock > 0
                    && crop != null
                    && crop.Status
                        == "planted"
                    && controller.Model
                        .Stage(crop)
                        != "ripe"
                : controller.Model
                    .State.Wallet
                    >= total);
            // Conditions are checked in a fixed order of priority: model not ready, then busy,
            // then the crop or stock state in fertilizer mode, then the lock level or a shortfall
            // in the shop; affordable shop items get an empty status.
            status.Text =
                !controller.Model.Ready
                ? controller.Model.Status
                : controller.Busy
                ? "正在处理…"
                : crops
                ? crop == null
                    || crop.Status
                        != "planted"
                    || controller.Model
                        .Stage(crop)
                        == "ripe"
                    ? "作物已成熟或已收获，无需使用肥料。"
                    : product.Stock == 0
                    ? "没有这类肥料，可以到商店购买。"
                    : "剩余时间不足时只加速到成熟。"
                : !product.Unlocked
                ? "收获获得经验，升至 Lv."
                    + product.Level
                    + " 解锁。"
                : controller.Model.State.Wallet
                    < total
                ? "金币不足，可出售背包里的收获物。"
                : "";
        }
        /// <summary>
        /// async void lets it serve as a button callback; every exception is caught below, so none
        /// escapes to the UI thread.
        /// </summary>
        async void Buy()
        {
            var product = controller.Model
                .ShopCatalog()
                .FirstOrDefault(x =>
                    x.ItemId == selected);
            if (product == null)
                return;
            try
            {
                string result;
                // The crop's own id goes with fertilizing. The quantity is read as it stands when
                // Buy is clicked.
                if (cropId != null)
                    result = await controller
                        .FertilizeAsync(
                            cropId,
                            product.ItemId);
                else
                    result = await controller
                        .BuyItemAsync(
                            product.ItemId,
                            (int)
                                quantity
                                    .Value);
                // The window may close during the await, so its controls are touched only if it
                // still exists.
                if (!IsDisposed)
                {
                    RefreshState();
                    // Set after RefreshState, because Selection inside it would overwrite the
                    // status with its own text.
                    status.Text = result;
                    // The fertilizer picker closes after one successful use; the shop stays open
                    // for more purchases.
                    if (cropId != null)
                        Close();
                }
            }
            catch (Exception ex)
            {
                // A failed call shows its message in the status line and leaves the selection as
                // it was.
                if (!IsDisposed)
                    status.Text = ex.Message;
            }
        }
        /// <summary>
        /// Detaches from controller.Changed only on explicit disposal, so the controller no longer
        /// holds this form.
        /// </summary>
        protected override void Dispose(
            bool disposing)
        {
            if (disposing)
                controller.Changed -=
                    RefreshState;
            base.Dispose(disposing);
        }
    }
}
