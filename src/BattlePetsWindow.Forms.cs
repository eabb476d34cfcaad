/*
 * Holds the per-dialog state and event handlers for two pet dialogs: one fuses two pets, the other
 * uses items on a single pet. FusionForm asks the server for a new preview whenever either picker
 * changes, and a sequence counter makes it ignore responses that arrive late. Submitting takes a
 * second, confirming click, and a successful fusion records the resulting pet in the shared
 * FusionScope before closing the dialog. ItemForm rebuilds its item list and effect preview from
 * the window's state and catalog each time Draw runs, keeping the selection valid and the quantity
 * spinner within the owned count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerDesktop {
    internal sealed partial class BattlePetsWindow : PowerWindow {
        /// <summary>
        /// completedPet is set only by a successful Submit and stays null if the dialog closes any
        /// other way.
        /// </summary>
        private sealed class FusionScope { public BattlePet completedPet; public BattlePetsWindow window; }
        private sealed class FusionDialogScope { public FusionScope fusion; public PowerWindow dialog;
            public void CloseDialog(object sender, EventArgs e) { dialog.Close(); }
        }
        /// <summary>
        /// sequence counts preview requests, confirmed records the first Submit click, and
        /// submitting blocks picker refreshes, closing and re-submission while a fusion request is
        /// in flight.
        /// </summary>
        private sealed class FusionForm { public FusionDialogScope dialogScope; public FusionScope fusion; public FusionPicker first; public FusionPicker second; public FlowLayoutPanel preview; public Label warning; public BattleButton submit; public BattleButton cancel; public int sequence; public bool confirmed; public bool submitting; public FusionPreview data; public string firstId; public string secondId; public Action<string, int> line; public Func<Task> refresh;
            /// <summary>
            /// UseMnemonic is off so that an ampersand in the text shows literally instead of
            /// marking an access key.
            /// </summary>
            public void AddLine(string text, int height) { preview.Controls.Add(new Label{ Text = text, Width = 756, Height = height, UseMnemonic = false }); }
            public async Task RefreshPreview() {
                // Capturing the incremented counter lets later checks drop stale replies: if
                // request 3 returns after a picker change has started request 4, current is 3 but
                // sequence is 4, so the result is ignored.
                int current = ++sequence;
                // Any refresh throws away the earlier preview and confirmation, so the submit
                // button stays off until a fresh preview arrives.
                confirmed = false;
                data = null;
                submit.Enabled = false;
                submit.Text = "合宠";
                warning.Text = "合宠将消耗两只宠物，请确认结果身份与等级。";
                // The controls are copied with ToArray first because disposing a control removes
                // it from the collection being walked.
                foreach (Control control in preview.Controls.Cast<Control>().ToArray()) {
                    control.Dispose();
                }
                BattlePet firstPet = ((FusionChoice)first.SelectedItem).Pet;
                BattlePet secondPet = ((FusionChoice)second.SelectedItem).Pet;
                firstId = firstPet.id;
                secondId = secondPet.id;
                // When the same pet is in both pickers, only a message is shown, no request is
                // sent and submit stays disabled.
                if (firstPet.id == secondPet.id) {
                    line("请选择两只不同的宠物。", 30);
                    return;
                }
                fusion.window.FusionComparison(preview, firstPet, secondPet);
                // This placeholder is the last control in the panel, and it is removed again once
                // the preview result arrives.
                line("正在预览…", 28);
                try {
                    FusionPreview result = await fusion.window.client.BattlePets<FusionPreview>("/fusion-preview/" + firstPet.id + "/" + secondPet.id, null);
                    // The result is dropped if the dialog is gone, a newer refresh or Closing has
                    // bumped sequence, or the window is no longer Current.
                    if (dialogScope.dialog.IsDisposed || current != sequence || !fusion.window.Current) return;
                    data = result;
                    preview.Controls[preview.Controls.Count - 1].Dispose();
                    line("合宠预览", 26);
                    fusion.window.FusionOutcome(preview, data);
                    warning.Text = fusion.window.FusionIdentity(data);
                    submit.Enabled = true;
                } catch (Exception ex) {
                    // An error is shown only for the latest request, and submit stays disabled.
                    if (!dialogScope.dialog.IsDisposed && current == sequence) {
                        warning.Text = BattlePetArt.Error(ex);
                    }
                }
            }
            public async void FirstChanged(object sender, EventArgs e) {
                if (submitting) return;
                await refresh();
            }
            public async void SecondChanged(object sender, EventArgs e) {
                if (submitting) return;
                await refresh();
            }
            /// <summary>
            /// Closing is refused while a fusion is being sent; otherwise sequence is bumped so
            /// that any pending preview reply is discarded.
            /// </summary>
            public void Closing(object sender, FormClosingEventArgs e) {
                if (submitting) {
                    e.Cancel = true;
                    return;
                }
                sequence++;
            }
            /// <summary>
            /// The first click with a valid preview only names the two pets to be consumed and
            /// relabels the button; the second click sends. RefreshPreview clears confirmed, so
            /// changing either pet requires confirming again.
            /// </summary>
            public async void Submit(object sender, EventArgs e) {
                if (data == null || submitting) return;
                if (!confirmed) {
                    confirmed = true;
                    warning.Text = "将消耗「" + ((FusionChoice)first.SelectedItem).Pet.name + "」和「" + ((FusionChoice)second.SelectedItem).Pet.name + "」。材料无法恢复。";
                    warning.Text = warning.Text + "\r\n" + fusion.window.FusionIdentity(data);
                    submit.Text = "确认消耗并合宠";
                    return;
                }
                submitting = true;
                // Chained assignment turns off both pickers, submit and cancel together, and
                // hiding the ControlBox removes the window's close button as well.
                first.Enabled = (second.Enabled = (submit.Enabled = (cancel.Enabled = false)));
                dialogScope.dialog.ControlBox = false;
                Dictionary<string, object> body = fusion.window.With("firstId", firstId);
                body["secondId"] = secondId;
                // The revision of the preview the user confirmed is sent along with both ids.
                body["expectedPreview"] = data.revision;
                bool done = await fusion.window.Send("fusion", body);
                // submitting is cleared before the disposed check so the flag never stays set.
                submitting = false;
                if (dialogScope.dialog.IsDisposed) return;
                // Success needs both a true Send result and an outcome in state; completedPet is
                // the pet whose id matches outcome["petId"], or null if no such pet is in the
                // list.
                if (done && fusion.window.state.outcome != null) {
                    fusion.completedPet = fusion.window.state.pets.FirstOrDefault(IsOutcomePet);
                    dialogScope.dialog.Close();
                } else {
                    // Submit is not re-enabled here; it comes back only if the refresh yields a
                    // preview. The notice text is copied after the refresh so that the refresh's
                    // default warning does not overwrite it.
                    first.Enabled = (second.Enabled = (cancel.Enabled = true));
                    dialogScope.dialog.ControlBox = true;
                    await refresh();
                    warning.Text = fusion.window.notice.Text;
                }
            }
            public async void Retry(object sender, EventArgs e) {
                await refresh();
            }
            private bool IsOutcomePet(BattlePet p) {
                return p.id == Convert.ToString(fusion.window.state.outcome["petId"]);
            }
        }
        /// <summary>
        /// id names the pet that the item dialog acts on.
        /// </summary>
        private sealed class ItemPetScope { public BattlePetsWindow window; public string id; }
        private sealed class ItemDialogScope { public PowerWindow dialog; }
        private sealed partial class ItemForm { public ItemDialogScope dialogScope; public ItemPetScope petScope; public PictureBox portrait; public Label petTitle; public ComboBox filter; public BattleFlow list; public PictureBox art; public Label itemName; public Label desc; public Label preview; public Label quota; public BattleButton use; public Label feedback; public string selected; public bool sending; public bool confirmingReset; public NumericUpDown amount; public BattleButton less; public BattleButton more; public Panel quick; public int revision; public bool adjusting; public BattleItemBatch batch; public Func<Task> updateQuantity; public Action draw;
            /// <summary>
            /// Decrease stops at 1 and Increase stops at the spinner's Maximum.
            /// </summary>
            public void Decrease(object sender, EventArgs e) { amount.Value = Math.Max(1, amount.Value - 1); }
            public void Increase(object sender, EventArgs e) { amount.Value = Math.Min(amount.Maximum, amount.Value + 1); }
            /// <summary>
            /// Draw closes the dialog if its pet has left the window's state, for example after
            /// being consumed.
            /// </summary>
            public void Draw() {
                if (dialogScope.dialog.IsDisposed) return;
                var pet = petScope.window.state.pets.FirstOrDefault(p => p.id == petScope.id);
                if (pet == null) { dialogScope.dialog.Close(); return; }
                petTitle.Text = pet.name + " · " + BattlePetArt.Origin(pet) + " · Lv." + pet.level + "\r\n选择道具，查看使用效果";
                // The portrait is loaded only once, while the tile list and item art are rebuilt
                // on every Draw.
                if (portrait.Image == null) portrait.Image = BattlePetArt.Portrait(pet.species);
                PetEntry scope = new PetEntry { items = this, scope = petScope, pet = pet };
                // An item is kept only if it has a positive count, exists in the catalog, has one
                // of the five pet-usable effects and passes the filter predicate.
                var items=petScope.window.state.inventory.Where(pair => pair.Value > 0 && petScope.window.catalog.items.ContainsKey(pair.Key) && new[]{"experience","aptitude","growth","skillReset","pointReset"}.Contains(petScope.window.catalog.items[pair.Key].effect)).Where(scope.matchesFilter).ToList();
                // The current selection is kept if it is still listed; otherwise the first item is
                // chosen, or an empty string when the list is empty.
                if (!items.Any(pair=>pair.Key==selected)) selected=items.Count>0?items[0].Key:"";
                // Tiles are removed from the front and disposed one by one, with layout suspended
                // until the new tiles are added.
                list.SuspendLayout(); while(list.Controls.Count>0){ Control old=list.Controls[0]; list.Controls.RemoveAt(0); old.Dispose(); }
                foreach(var itemPair in items){ string itemId=itemPair.Key;
                    var tile=new BattleItemTile(itemId,petScope.window.catalog.items[itemId].name,itemPair.Value,false,itemId==selected){Name="item-"+itemId,Size=new Size(202,65),Margin=new Padding(0,0,0,7)};
                    tile.Click+=new ItemChoice{items=this,itemId=itemId}.choose_Click; list.Controls.Add(tile);
                } list.ResumeLayout();
                // The previous item image is disposed before a new one is loaded, so each redraw
                // does not leak an image.
                if(art.Image!=null){art.Image.Dispose();art.Image=null;}
                if(selected==""){ itemName.Text="暂无此类道具"; desc.Text=preview.Text=quota.Text=""; use.Enabled=false; return; }
                var item=petScope.window.catalog.items[selected]; art.Image=BattleItemArt.Load(selected,84);
                itemName.Text=item.name; desc.Text=item.description;
                BattleGenePreview gp; bool hasGene=pet.genePreviews.TryGetValue(selected,out gp);
                // With a gene preview, any blocked reason means the limit is reached. Otherwise
                // experience items hit the limit at the level cap (level 60 with a cap of 60,
                // say), and point resets hit it when no points are allocated.
                bool atLimit = hasGene ? !string.IsNullOrEmpty(gp.blocked) : (item.effect=="experience" && pet.level>=petScope.window.catalog.levelCap) || (item.effect=="pointReset" && pet.allocated.Values.Sum()==0);
                // Growth values show three decimals and other stats show whole numbers; range
                // collapses equal bounds, so 1.2 to 1.2 shows "1.200".
                if(hasGene){ Func<double,string> num=v=>gp.stat=="growth"?v.ToString("0.000"):v.ToString("0"); Func<double,double,string> range=(a,b)=>a==b?num(a):num(a)+"–"+num(b);
                    preview.Text=gp.name+"\r\n\r\n"+num(gp.current)+" → "+range(gp.afterMin,gp.afterMax)+"\r\n\r\n"+(gp.blocked=="gene_limit"?"今年的使用次数已用完":atLimit?"已达到提升上限":"预计提升 +"+range(gp.minGain,gp.maxGain));
                    // A positive limit shows the remaining uses for the year; otherwise the growth
                    // cap is shown.
                    quota.Text=gp.limit>0?"今年剩余 "+gp.remaining+" / "+gp.limit+" 次\r\n六种资质药共用":"成长上限 "+num(gp.cap);
                } else if(item.effect=="pointReset"){ preview.Text="返还后天已分配属性点\r\n\r\n"+pet.allocated.Values.Sum()+" 点"; quota.Text=atLimit?"没有可重置的已分配点数":"消耗潜能重塑剂 ×1"; }
                else if(item.effect=="skillReset"){ var sp=petScope.window.catalog.species.FirstOrDefault(v=>v.id==pet.species); preview.Text="可能获得的天生技能\r\n\r\n"+(sp!=null?string.Join("、",sp.birth.Select(v=>petScope.window.catalog.skills.First(s=>s.id==v.id).name+(v.required?"（天赋）":""))):""); quota.Text="同物种、同品质 → 0 级宝宝\r\n等级、加点、资质、成长和技能重新生成"; }
                else { preview.Text="宠物经验\r\n\r\n+"+item.amount.ToString("N0")+"\r\n\r\n"+(atLimit?"已达到等级上限":"用于当前宠物"); quota.Text=""; }
                // adjusting is raised while the spinner is clamped: owning 3 with a value of 5
                // gives 3, and Maximum is at least 1. updateQuantity is started without being
                // awaited.
                use.Text=confirmingReset?"确认洗宠":"使用 1 个"; use.Enabled=false; adjusting=true; amount.Maximum=Math.Max(1,petScope.window.state.inventory[selected]); amount.Value=Math.Min(amount.Value,amount.Maximum); adjusting=false; _=updateQuantity();
            }
            /// <summary>
            /// Leaving reset-confirmation mode redraws through the draw delegate so the button
            /// label goes back to the single-use text.
            /// </summary>
            public void ResetConfirmation(object sender, EventArgs e) { confirmingReset=false; draw(); }
            public bool IsPet(BattlePet p) {
                return p.id == petScope.id;
            }
            public bool IsSamePet(BattlePet p) {
                return p.id == petScope.id;
            }
            /// <summary>
            /// Format uses the same growth and other-stat number format as num in Draw.
            /// </summary>
            internal sealed class GeneScope { public ItemForm form; public ItemDialogScope dialogScope; public ItemPetScope petScope; public BattleGenePreview gp;
                public string Format(double v) {
                    return gp.stat == "growth" ? v.ToString("0.000") : v.ToString("0");
                }
            }
        }
    }
}
