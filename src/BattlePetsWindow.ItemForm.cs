/*
 * Supports the battle pet item dialog and the stat point allocation card. Choosing an item or
 * changing the quantity leads to a delayed server preview. A counter drops any preview whose
 * response arrives after a newer request has started. The adjusting flag stops code-driven
 * quantity changes from starting another preview. Using an item sends a feed request, or a reset
 * that is first confirmed in a modal dialog. The allocation card uses the same delay and counter
 * for its points preview, and its save is tied to the preview's revision.
 */
using System;
using System.Windows.Forms;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace PowerDesktop {
    sealed partial class BattlePetsWindow : PowerWindow {
        sealed partial class ItemForm {
            internal sealed class PetEntry {
                public ItemForm items;
                public ItemPetScope scope;
                public BattlePet pet;
                public BattleGenePreview gp;
                public bool isPet(BattlePet p) {
                    return p.id == scope.id;
                }
                public bool matchesFilter(KeyValuePair<string, int> pair) {
                    // Filter index 0 passes every item. Index 1 passes only experience items, 2
                    // passes aptitude or growth items, 3 passes skill resets and 4 passes point
                    // resets. Any other index passes nothing.
                    return items.filter.SelectedIndex == 0
                        || items.filter.SelectedIndex == 1 && scope.window.catalog.items[pair.Key].effect == "experience"
                        || items.filter.SelectedIndex == 2 && new[]{"aptitude", "growth"}.Contains(scope.window.catalog.items[pair.Key].effect)
                        || items.filter.SelectedIndex == 3 && scope.window.catalog.items[pair.Key].effect == "skillReset"
                        || items.filter.SelectedIndex == 4 && scope.window.catalog.items[pair.Key].effect == "pointReset";
                }
                public bool isSelected(KeyValuePair<string, int> p) {
                    return p.Key == items.selected;
                }
                public string formatStat(double v) {
                    // Growth values show three decimals and other stats show whole numbers, so
                    // 1.23456 shows as "1.235" for growth and as "1" for any other stat.
                    return gp.stat == "growth" ? v.ToString("0.000") : v.ToString("0");
                }
                public bool isSpecies(BattleSpecies v) {
                    return v.id == pet.species;
                }
            }
            internal sealed class ItemChoice {
                public ItemForm items;
                public string itemId;
                public void choose_Click(object sender, EventArgs e) {
                    // Clearing confirmingReset puts the use button back to its normal label for
                    // the new item.
                    items.selected = itemId;
                    items.confirmingReset = false;
                    // The flag makes the ValueChanged event raised by setting Value return early
                    // in refreshPreview, so no preview starts here.
                    items.adjusting = true;
                    items.amount.Value = 1;
                    items.adjusting = false;
                    items.feedback.Text = "";
                    items.draw();
                }
            }
            internal sealed class RangeFormatter {
                public Func<double, string> num;
                public string range(double a, double b) {
                    // With a whole-number formatter, range(3, 5) gives "3 – 5" and range(4, 4)
                    // gives just "4".
                    return num(a) + (a == b ? "" : " – " + num(b));
                }
            }
            /// <summary>
            /// Subscribes the dialog's controls to this form's handlers and sets the two delegates
            /// the handlers call.
            /// </summary>
            internal void Bind() {
                // The ValueChanged handler calls updateQuantity, so the delegate must be assigned
                // before the events are subscribed.
                updateQuantity = refreshPreview;
                draw = Draw;
                amount.ValueChanged += quantityChanged;
                less.Click += Decrease;
                more.Click += Increase;
                filter.SelectedIndexChanged += ResetConfirmation;
                use.Click += use_Click;
            }
            async Task refreshPreview() {
                // No preview runs while code is setting the quantity, while a use is in flight,
                // with nothing selected, or after the dialog has closed.
                if (adjusting || sending || selected == "" || dialogScope.dialog.IsDisposed) return;
                // Any later preview, or a use, increments revision, so the checks after each await
                // drop this call as stale.
                int serial = ++revision;
                string expectedItem = selected;
                // Clearing batch blocks use_Click until a fresh preview arrives.
                batch = null;
                use.Enabled = false;
                use.Text = "正在预览…";
                // A burst of quantity changes within 120 ms leaves only the last call alive, so
                // only that one reaches the server.
                await Task.Delay(120);
                if (serial != revision || dialogScope.dialog.IsDisposed || !petScope.window.Current) return;
                // If the request fails, the error is shown only when this call is still the latest
                // and the dialog is still open.
                try {
                    var preview = await petScope.window.client.BattlePets<BattleItemBatch>("/feed-preview", new Dictionary<string, object> {{"petId", petScope.id}, {"itemId", expectedItem}, {"quantity", (int)amount.Value}});
                    // The item is checked as well, since the user may have picked another item
                    // while the request was pending.
                    if (serial != revision || dialogScope.dialog.IsDisposed || !petScope.window.Current || selected != expectedItem) return;
                    batch = preview;
                    adjusting = true;
                    // The server may clamp the quantity: a request for 10 with maxQuantity 6 sets
                    // Maximum 6 and shows the returned quantity. Maximum stays at least 1 even
                    // when nothing can be used.
                    amount.Maximum = Math.Max(1, preview.maxQuantity);
                    amount.Value = Math.Max(1, preview.quantity);
                    adjusting = false;
                    bool supported = new[]{"experience","aptitude","growth"}.Contains(petScope.window.catalog.items[expectedItem].effect);
                    // Quantity controls are only enabled for experience, aptitude and growth
                    // items, and only when at least one item can be used.
                    amount.Enabled = less.Enabled = more.Enabled = quick.Enabled = supported && preview.maxQuantity > 0;
                    if (preview.gene != null) {
                        var gp = preview.gene;
                        Func<double, string> num = v => gp.stat == "growth" ? v.ToString("0.000") : v.ToString("0");
                        // For growth with current 1.2 and an after range of 1.25 to 1.3, the
                        // middle line reads "1.200 → 1.250 – 1.300". The last line is either the
                        // reason for the block or the expected gain range.
                        this.preview.Text = gp.name + "\r\n\r\n" + num(gp.current) + " → " + num(gp.afterMin) + (gp.afterMin == gp.afterMax ? "" : " – " + num(gp.afterMax)) + "\r\n\r\n" + (preview.blocked == "gene_limit" ? "今年的使用次数已用完" : preview.blocked != "" ? "已达到提升上限" : "预计提升 +" + num(gp.minGain) + (gp.minGain == gp.maxGain ? "" : " – " + num(gp.maxGain)));
                    } else if (petScope.window.catalog.items[expectedItem].effect == "experience") this.preview.Text = "宠物经验\r\n\r\n+" + preview.experience.ToString("N0") + "\r\n\r\n" + (preview.blocked == "item_required" ? "道具数量不足" : preview.blocked != "" ? "已达到等级上限" : "Lv." + preview.levelBefore + " → Lv." + preview.levelAfter);
                    use.Text = confirmingReset ? "确认洗宠" : "使用 " + Math.Max(1, preview.quantity) + " 个";
                    use.Enabled = preview.maxQuantity > 0 && !sending;
                } catch (Exception error) { if (serial == revision && !dialogScope.dialog.IsDisposed && petScope.window.Current) { feedback.Text = BattlePetArt.Error(error); use.Text = "预览未完成"; } }
            }
            /// <summary>
            /// The handler goes through the updateQuantity delegate that Bind assigned.
            /// </summary>
            async void quantityChanged(object sender, EventArgs e) {
                await updateQuantity();
            }
            async void use_Click(object sender, EventArgs e) {
                if (sending || selected == "" || batch == null) return;
                // Both resets confirm in a modal dialog. Yielding first lets the click return, so
                // the confirmation runs its loop from the window's loop, not inside the click.
                if (new[] { "skillReset", "pointReset" }.Contains(petScope.window.catalog.items[selected].effect)) {
                    await Task.Yield();
                    if (sending || selected == "" || batch == null || dialogScope.dialog.IsDisposed) return;
                }
                if (petScope.window.catalog.items[selected].effect == "skillReset") {
                    var current = petScope.window.state.pets.FirstOrDefault(p => p.id == petScope.id);
                    // A skill reset needs the pet in the window state and reset data in the
                    // preview, and it goes ahead only if the user confirms.
                    if (current == null || batch.reset == null || !petScope.window.ConfirmPetReset(current, dialogScope.dialog)) return;
                }
                confirmingReset = false;
                sending = true;
                // Incrementing revision discards any preview still pending, so it cannot rewrite
                // the controls during the send.
                revision++;
                list.Enabled = filter.Enabled = use.Enabled = amount.Enabled = less.Enabled = more.Enabled = quick.Enabled = false;
                if (petScope.window.catalog.items[selected].effect == "pointReset") {
                    var target = petScope.window.state.pets.FirstOrDefault(p => p.id == petScope.id);
                    // If the pet is no longer in the state, nothing is sent, but the code below
                    // still runs and re-enables the list and filter.
                    if (target != null) await petScope.window.ResetPetPoints(target, dialogScope.dialog);
                } else {
                    var args = petScope.window.With("petId", petScope.id);
                    args["itemId"] = selected;
                    // A skill reset sends the previewed reset revision instead of a quantity, and
                    // every other item sends the chosen amount.
                    if (petScope.window.catalog.items[selected].effect == "skillReset") args["expectedReset"] = batch.reset.revision;
                    if (petScope.window.catalog.items[selected].effect != "skillReset") args["quantity"] = (int)amount.Value;
                    await petScope.window.Send("feed", args);
                }
                // If the dialog closed during the request, the method stops here and sending stays
                // set.
                if (dialogScope.dialog.IsDisposed) return;
                sending = false;
                feedback.Text = petScope.window.notice.Text;
                // Only the list and filter are re-enabled here; the other controls are left for
                // draw.
                list.Enabled = filter.Enabled = true;
                draw();
            }
        }
        sealed class QuickAmount {
            public ItemForm items;
            public int chosen;
            public void quick_Click(object sender, EventArgs e) {
                // A chosen value of 0 means use the maximum, and any other value is capped, so 10
                // with Maximum 6 gives 6. Setting Value raises ValueChanged, which starts a
                // preview.
                items.amount.Value = chosen == 0 ? items.amount.Maximum : Math.Min(items.amount.Maximum, chosen);
            }
        }
        sealed class ResetScope {
            public BattlePetsWindow window;
            public BattlePet pet;
        }
        sealed class ResetConfirm {
            public PowerWindow confirm;
            public void cancel_Click(object sender, EventArgs e) {
                confirm.DialogResult = DialogResult.Cancel;
                confirm.Close();
            }
        }
        sealed class ResetAccept {
            public ResetConfirm dialog;
            public ResetScope scope;
            public BattleButton accept;
            public async void accept_Click(object sender, EventArgs e) {
                // The whole confirmation window is disabled while the reset request runs, so
                // neither button can be pressed twice.
                dialog.confirm.Enabled = false;
                accept.Text = "正在重置…";
                bool done = await scope.window.Send("reset", scope.window.With("petId", scope.pet.id));
                if (!dialog.confirm.IsDisposed) {
                    // The result is OK only when Send reports success; after a failure the dialog
                    // closes as cancelled.
                    dialog.confirm.DialogResult = done ? DialogResult.OK : DialogResult.Cancel;
                    dialog.confirm.Close();
                }
            }
        }
        sealed partial class AllocationCard {
            public Dictionary<string, int> draft;
            public string key;
            public FlowLayoutPanel card;
            public Dictionary<string, Label> gains;
            public string[] keys;
            public Label remaining;
            public Dictionary<string, NumericUpDown> inputs;
            public Label status;
            public BattleButton save;
            public BattleAllocationPreview preview;
            /// <summary>
            /// Each refresh increments this counter, and responses from older refreshes are
            /// ignored.
            /// </summary>
            public int sequence;
            public Func<Task> update;
            public BattlePetsWindow window;
            public BattlePet pet;
            public async Task refresh() {
                int serial = ++sequence;
                preview = null;
                save.Enabled = false;
                foreach (var gain in gains.Values) gain.Text = "";
                var points = inputs.ToDictionary(p => p.Key, p => (int)p.Value.Value);
                // The draft keeps the entered points so they can be kept when the card is rebuilt.
                foreach (string k in PointKeys) draft[k] = points[k];
                int used = points.Values.Sum();
                remaining.Text = "剩余点数  " + (pet.freePoints - used);
                // With 10 free points, 7 used and 3 in this input, Maximum becomes max(3, 10 - 7 +
                // 3) = 6. Taking the larger with the current value keeps Maximum from falling
                // below what is entered.
                foreach (string k in PointKeys) inputs[k].Maximum = Math.Max(inputs[k].Value, pet.freePoints - used + points[k]);
                // A zero or over-budget total is settled locally without a server request.
                if (used == 0) { status.Text = ""; return; }
                if (used > pet.freePoints) { status.Text = "可分配点数不足"; return; }
                status.Text = "正在计算…";
                await Task.Delay(180);
                // The preview is dropped if the window is no longer current, the card is gone, a
                // newer refresh started, or another card owns allocationKey.
                if (!window.Current || card.IsDisposed || serial != sequence || key != window.allocationKey) return;
                try {
                    var result = await window.client.BattlePets<BattleAllocationPreview>("/allocation-preview", new Dictionary<string, object> {{"petId", pet.id}, {"points", points}});
                    if (!window.Current || card.IsDisposed || serial != sequence || key != window.allocationKey) return;
                    // A changed revision means the pet was updated elsewhere, so this preview
                    // would not match the stats on screen.
                    if (result.revision != pet.allocationRevision) { status.Text = "宠物属性已变化，请刷新后重新预览。"; return; }
                    preview = result;
                    foreach (string k in keys) {
                        // A preview stat of 120 against a current 110 shows "+10"; no change or a
                        // loss shows nothing.
                        int gain = result.stats[k] - pet.stats[k];
                        gains[k].Text = gain > 0 ? "+" + gain : "";
                    }
                    status.Text = "预览中，确认后生效";
                    save.Enabled = true;
                } catch (Exception error) { if (window.Current && !card.IsDisposed && serial == sequence) status.Text = BattlePetArt.Error(error); }
            }
            /// <summary>
            /// Saves the previewed points; the revision ties the save to the preview on screen.
            /// The draft is dropped first, so the page redrawn after the save starts from zero.
            /// </summary>
            public async void save_Click(object sender, EventArgs e) {
                if (preview == null) return;
                save.Enabled = false;
                status.Text = "正在保存…";
                var body = window.With("petId", pet.id);
                body["points"] = inputs.ToDictionary(p => p.Key, p => (int)p.Value.Value);
                body["revision"] = preview.revision;
                // Clearing the key also makes any pending refresh of this card return without
                // showing its result.
                window.allocationKey = "";
                // On failure the server notice is shown, save is enabled again and the key is
                // restored so previews work again. If the card is gone, nothing is changed.
                if (!await window.Send("allocate", body) && !card.IsDisposed) { status.Text = window.notice.Text; save.Enabled = true; window.allocationKey = key; }
            }
            public void openFood() {
                // Opens the item dialog on its food items for this pet.
                window.ShowItems("food", pet.id, null);
            }
        }
    }
}
