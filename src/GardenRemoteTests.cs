using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace PowerDesktop {
    /// <summary>
    /// Two self-tests of the garden's server-authority rules: Run drives an in-process
    /// FixtureGardenAuthority through tampering, lost-reply and restart cases, and Wire runs a
    /// shorter sequence over a LoopbackGardenAuthority described by a JSON connection file.
    /// </summary>
    internal static class GardenRemoteTests {
        /// <summary>
        /// Check counts before testing, so the total includes a failing check. It throws on the
        /// first failure, which ends Run and skips its success message.
        /// </summary>
        private static int checks; private static void Check(bool ok,string name){checks++;if(!ok)throw new Exception("REMOTE FAIL: "+name);}
        internal static string Run(){
            // A fresh GUID-named folder beside the parent of GardenProgram.Root keeps each run's
            // cache and desktop folders separate. The finally block deletes it only when the path
            // is still under that parent and keeps the "authority-tests-" prefix.
            checks=0; string temp=Path.Combine(Path.GetDirectoryName(GardenProgram.Root),"authority-tests-"+Guid.NewGuid().ToString("N")),cache=Path.Combine(temp,"view"),desktop=Path.Combine(temp,"desktop");Directory.CreateDirectory(cache);Directory.CreateDirectory(desktop);
            try{
                // The cache starts with a hand-written garden.json claiming 999999 seeds and
                // wallet, which stands in for a user-edited save file that must not be believed.
                File.WriteAllText(Path.Combine(cache,"garden.json"),"{\"Seeds\":999999,\"Wallet\":999999,\"Items\":[]}");var remote=new FixtureGardenAuthority();GardenModel model=new GardenModel(cache,desktop,remote);GardenController actions=new GardenController(model,new GardenFiles(cache,desktop,null,"--plant"));
                // Before any server read the model is not Ready and shows zero balances, so the
                // edited file was not loaded.
                Check(!model.Ready&&model.State.Seeds==0&&model.State.Wallet==0,"local edited wallet and seeds ignored before server read");
                // After one refresh the balances match the fixture's stored state (1 seed, 0
                // wallet). Now() must sit within 500 ms of the fixture's Clock.
                actions.RefreshAsync().GetAwaiter().GetResult();Check(model.Ready&&model.State.Seeds==1&&model.State.Wallet==0,"only server snapshot becomes authoritative");Check(Math.Abs(model.Now()-remote.Clock)<500,"display clock is anchored to server and monotonic elapsed time");
                // Calling model.Plant directly must throw InvalidOperationException and add no
                // item.
                bool simThrew=false;try{model.Plant("self",desktop,1);}catch(InvalidOperationException){simThrew=true;} Check(simThrew&&model.State.Items.Count==0,"local mutation entry cannot change remote state");
                // With LoseNextReply the fixture applies the plant (stored seeds 0, items 1) but
                // the client sees an IOException. The model must drop Ready, and
                // garden-pending.json must already exist in the cache.
                remote.LoseNextReply=true;bool lost=false;try{actions.PlantAsync(desktop).GetAwaiter().GetResult();}catch(IOException){lost=true;} Check(lost&&!model.Ready&&remote.Stored.Seeds==0&&remote.Stored.Items.Count==1,"ambiguous plant response does not grant locally");Check(File.Exists(Path.Combine(cache,"garden-pending.json")),"request ID persisted before sending");
                // A new model and controller over the same cache and fixture act as an app
                // restart.
                GardenModel restarted=new GardenModel(cache,desktop,remote);GardenController restartedActions=new GardenController(restarted,new GardenFiles(cache,desktop,null,"--plant"));
                // The restart's refresh must end with one item on both sides and seeds still 0, so
                // the pending request was not charged twice. The pending file is then gone.
                restartedActions.RefreshAsync().GetAwaiter().GetResult();Check(restarted.State.Seeds==0&&restarted.State.Items.Count==1&&remote.Stored.Items.Count==1,"restart replays same operation without double seed deduction");Check(!File.Exists(Path.Combine(cache,"garden-pending.json")),"confirmed pending request cleared");
                // Setting PlantedUtcMs to 0 edits only the client's copy so the plant looks
                // mature.
                GardenItem item=restarted.State.Items[0];item.PlantedUtcMs=0;
                // Harvest must fail with GardenApiException, leaving the stored item "planted" and
                // the bag empty.
                bool earlyThrew=false;try{restartedActions.HarvestAsync(item.Id).GetAwaiter().GetResult();}catch(GardenApiException){earlyThrew=true;}Check(earlyThrew&&remote.Stored.Items[0].Status=="planted"&&restarted.Inventory().Count==0,"local maturity edit cannot harvest early");
                // Advancing the fixture clock by 8000 ms, then refreshing, makes the same harvest
                // succeed: status "fruit", one bag item.
                remote.Clock+=8000;restartedActions.RefreshAsync().GetAwaiter().GetResult();restartedActions.HarvestAsync(item.Id).GetAwaiter().GetResult();Check(restarted.Inventory().Count==1&&remote.Stored.Items[0].Status=="fruit","confirmed harvest enters bag");
                // A lost feed reply leaves the stored wallet at 5 while the client drops Ready.
                remote.LoseNextReply=true;bool feedLost=false;try{restartedActions.FeedAsync().GetAwaiter().GetResult();}catch(IOException){feedLost=true;}Check(feedLost&&!restarted.Ready&&remote.Stored.Wallet==5,"lost feed response disables local economic actions");
                // After another restart the wallet reads 5 and the bag is empty, so the feed was
                // recovered once, not credited again.
                GardenModel feedRestart=new GardenModel(cache,desktop,remote);GardenController feedActions=new GardenController(feedRestart,new GardenFiles(cache,desktop,null,"--plant"));feedActions.RefreshAsync().GetAwaiter().GetResult();Check(feedRestart.State.Wallet==5&&feedRestart.Inventory().Count==0&&remote.Stored.Wallet==5,"restart recovers feed without double credit");
                // With WrongAccount set, refresh must throw InvalidDataException and leave the
                // model not Ready.
                remote.WrongAccount=true;bool accounted=false;try{feedActions.RefreshAsync().GetAwaiter().GetResult();}catch(InvalidDataException){accounted=true;}Check(accounted&&!feedRestart.Ready,"wrong-account response cannot become active");
                // A separate "offline" cache with UnavailableGardenAuthority checks that startup
                // without a server shows zero stock.
                GardenModel offline=new GardenModel(Path.Combine(temp,"offline"),desktop,new UnavailableGardenAuthority());Check(!offline.Ready&&offline.State.Seeds==0&&offline.State.Wallet==0,"offline startup has no fabricated stock");
                // desktop-view.json is searched as raw text for the economic field names, so none
                // may appear anywhere in it.
                string localFile=File.ReadAllText(Path.Combine(cache,"desktop-view.json"));Check(!localFile.Contains("Wallet")&&!localFile.Contains("Seeds")&&!localFile.Contains("PlantedUtcMs"),"local view storage contains no authoritative economic state");
                return "PASS: "+checks+" authority assertions. Edited local balances/time rejected, server clock, durable request IDs, lost replies, restart dedupe, offline lock and account isolation.";
            } finally{var full=Path.GetFullPath(temp);var test=Path.GetFullPath(Path.GetDirectoryName(GardenProgram.Root))+Path.DirectorySeparatorChar;if(full.StartsWith(test,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(temp).StartsWith("authority-tests-"))Directory.Delete(temp,true);}
        }
        /// <summary>
        /// The cache is "client-view" beside the connection file, so Wire does not share state with
        /// Run. Each failed expectation throws, and the transport is disposed in finally either
        /// way.
        /// </summary>
        internal static async Task Wire(string connectionFile){
            string root=Path.GetDirectoryName(connectionFile);string cache=Path.Combine(root,"client-view"),desktop=Path.Combine(root,"desktop");Directory.CreateDirectory(desktop);GardenTestConnection connection=new JavaScriptSerializer().Deserialize<GardenTestConnection>(File.ReadAllText(connectionFile));LoopbackGardenAuthority transport=new LoopbackGardenAuthority(connection,null);
            // The expected numbers assume the fixture starts the account at 2 seeds. Plant leaves
            // 1, and the forged maturity must be refused. The 1200 ms delay lets real server time
            // pass before refreshing and harvesting. Feeding the single fruit must give wallet 10,
            // experience 10 and an empty bag.
            try{GardenModel model=new GardenModel(cache,desktop,transport);GardenController controller=new GardenController(model,new GardenFiles(cache,desktop,null,"--plant"));await controller.RefreshAsync();if(model.State.Seeds!=2)throw new Exception("wire fixture seed count");GardenItem item=await controller.PlantAsync(desktop);if(model.State.Seeds!=1)throw new Exception("wire seed not consumed");model.Find(item.Id).PlantedUtcMs=0;bool early=false;try{await controller.HarvestAsync(item.Id);}catch(GardenApiException){early=true;}if(!early)throw new Exception("server accepted forged early maturity");await Task.Delay(1200);await controller.RefreshAsync();await controller.HarvestAsync(item.Id);if(model.Inventory().Count!=1)throw new Exception("wire harvest");await controller.FeedAsync();if(model.State.Wallet!=10||model.State.Experience!=10||model.Inventory().Count!=0)throw new Exception("wire feed/experience");
            // Overwriting garden.json with huge balances and loading a new model must still yield
            // the server's 10 wallet and 1 seed.
            File.WriteAllText(Path.Combine(cache,"garden.json"),"{\"Wallet\":1000000,\"Seeds\":1000000}");GardenModel tampered=new GardenModel(cache,desktop,transport);await tampered.RefreshAsync();if(tampered.State.Wallet!=10||tampered.State.Seeds!=1)throw new Exception("wire local tampering accepted");
            // The result file is written only after every check above passed.
            File.WriteAllText(Path.Combine(root,"authority-wire-result.txt"),"PASS: actual C# HTTP client → authenticated Node/SQLite authority. Seed consumption, forged local maturity rejection, harvest, warehouse, feed and restart after edited local balances.");
            }finally{if(transport!=null)transport.Dispose();}}
    }
    /// <summary>
    /// A fixed-size dialog that lists unlocked seeds, shows the selected one's details and plants
    /// it through the controller.
    /// </summary>
    internal sealed class GardenSeedPicker : PowerWindow {
        /// <summary>
        /// plot is passed unchanged to PlantAsync. open receives the new item's Id after a
        /// successful plant.
        /// </summary>
        readonly GardenController controller; readonly Action<string> open; readonly int? plot; readonly Label summary, detail, status; readonly ComboBox choices = new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList}; readonly PictureBox picture = new PictureBox{SizeMode=PictureBoxSizeMode.Zoom}; readonly PowerButton plant;
        /// <summary>
        /// The form subscribes to controller.Changed here and unsubscribes in Dispose. The shop
        /// button refreshes after the shop returns.
        /// </summary>
        internal GardenSeedPicker(GardenController actions,Action<string> openPlant,int? plotIndex=null){plot=plotIndex;controller=actions;open=openPlant;Text="帕瓦 · 选择种子";ClientSize=new Size(360,305);TopMost=true;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;AllowResize=false;summary=GardenUi.Label(this,"",16,50,328,22,9,true);choices.SetBounds(16,84,328,28);Controls.Add(choices);choices.SelectedIndexChanged+=delegate{Selection();};var card=GardenUi.Card(this,14,124,332,86);picture.SetBounds(7,6,74,74);card.Controls.Add(picture);detail=GardenUi.Label(card,"",88,13,232,62,8.5f,false);plant=GardenUi.Button(this,"plant","种植所选种子",14,222,192,32,Plant);GardenUi.Button(this,"shop","菜园商店",214,222,132,32,delegate{GardenUi.Shop(controller,this);RefreshState();});status=GardenUi.Label(this,"",16,266,328,31,8,false);PowerTheme.Style(this);status.ForeColor=PowerTheme.Muted;controller.Changed+=RefreshState;RefreshState();}
        /// <summary>
        /// The selected SeedItemId is saved before the list is rebuilt, so the same seed stays
        /// chosen. If it is no longer unlocked, the first seed is chosen, and with no seeds nothing
        /// is selected.
        /// </summary>
        internal void RefreshState(){if(IsDisposed)return;string selected=choices.SelectedItem is GardenSeed?((GardenSeed)choices.SelectedItem).SeedItemId:null;summary.Text=controller.Model.ProgressText;var seeds=controller.Model.SeedCatalog().Where(s=>s.Unlocked).ToArray();choices.BeginUpdate();choices.Items.Clear();choices.Items.AddRange(seeds);for(int i=0;i<seeds.Length;i++)if(seeds[i].SeedItemId==selected)choices.SelectedIndex=i;if(choices.SelectedIndex<0&&seeds.Length>0)choices.SelectedIndex=0;choices.EndUpdate();Selection();}
        /// <summary>
        /// Plant is enabled only if the controller can act, the seed count is above zero and
        /// planted plots are below PlotLimit. The status line checks in order: not Ready, plots
        /// full, no seeds of this kind, then the usual one-seed cost hint. For example, PlotLimit 4
        /// with 4 planted disables the button and shows the full-plots text even when seeds remain.
        /// </summary>
        void Selection(){var s=choices.SelectedItem as GardenSeed;if(s==null){detail.Text="升级可解锁更多种子。";plant.Enabled=false;return;}GardenUi.SetPicture(picture,"seedbag",s.Species);detail.Text=s.Name+"种子 ×"+s.Seeds+"\n生长约 "+GardenUi.Duration(s.GrowthSeconds)+"\n每株收获 +"+s.ExpGain+" 经验";plant.Enabled=controller.CanAct&&s.Seeds>0&&controller.Model.PlantedCount<controller.Model.State.PlotLimit;status.Text=!controller.Model.Ready?controller.Model.Status:controller.Model.PlantedCount>=controller.Model.State.PlotLimit?"地块已满，收获或升级后可继续种植。":s.Seeds==0?"没有这类种子，可到商店购买。":"每次种植消耗 1 粒所选种子。";}
        /// <summary>
        /// The item is planted on the real desktop folder. After the await the window may already
        /// be closed, hence the IsDisposed checks. Errors go to the status label because an async
        /// void handler cannot pass them back to the caller.
        /// </summary>
        async void Plant(){var seed=choices.SelectedItem as GardenSeed;if(seed==null)return;try{var item=await controller.PlantAsync(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),seed.SeedItemId,plot);if(!IsDisposed){Close();if(item!=null&&open!=null)open(item.Id);}}catch(Exception e){if(!IsDisposed)status.Text=e.Message;}}
        /// <summary>
        /// Unsubscribing stops Changed from calling RefreshState on a disposed form. The PictureBox
        /// image is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing){controller.Changed-=RefreshState;if(picture.Image!=null)picture.Image.Dispose();}base.Dispose(disposing);}
    }
    /// <summary>
    /// An owner-drawn, focusable shop tile. The caller sets Product and Selected, and a null
    /// Product paints nothing.
    /// </summary>
    internal sealed class GardenProductTile : Control {
        internal GardenShopItem Product; internal bool Selected;
        internal GardenProductTile(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Font=new Font("Microsoft YaHei UI",8);Cursor=Cursors.Hand;TabStop=true;AccessibleRole=AccessibleRole.PushButton;}
        /// <summary>
        /// Enter and Space raise Click, so keyboard users can choose a tile like a button.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Space){OnClick(EventArgs.Empty);e.Handled=true;}}
        /// <summary>
        /// The fill is rose when selected, warm white when unlocked and grey-pink when locked.
        /// Fertilizer items use their own art, and everything else uses the seed-bag picture. The
        /// bottom line converts ReduceSeconds to whole minutes by integer division (150 s shows 2).
        /// Locked items show the level that unlocks them.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){var product=Product;if(product==null)return;e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using(var path=PowerTheme.Round(new RectangleF(1,1,Width-2,Height-2),9))using(var fill=new SolidBrush(Selected?PowerTheme.Rose:product.Unlocked?Color.FromArgb(255,253,249):Color.FromArgb(243,234,230)))using(var line=new Pen(Selected?PowerTheme.Accent:Color.FromArgb(231,194,197))){e.Graphics.FillPath(fill,path);e.Graphics.DrawPath(line,path);}using(var image=product.Kind=="fertilizer"?GardenArt.Fertilizer(product.ItemId):GardenUi.Picture("seedbag",product.Species))e.Graphics.DrawImage(image,new Rectangle(8,26,46,46));TextRenderer.DrawText(e.Graphics,product.Name,Font,new Rectangle(5,5,Width-10,19),product.Unlocked?PowerTheme.Ink:PowerTheme.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter);TextRenderer.DrawText(e.Graphics,product.Price+" 金币",Font,new Rectangle(53,32,Width-57,19),PowerTheme.Accent,TextFormatFlags.EndEllipsis);TextRenderer.DrawText(e.Graphics,"库存 "+product.Stock,Font,new Rectangle(53,52,Width-57,19),PowerTheme.Muted,TextFormatFlags.EndEllipsis);TextRenderer.DrawText(e.Graphics,product.Unlocked?(product.Kind=="fertilizer"?"减时 "+(product.ReduceSeconds/60)+" 分钟":"Lv."+product.Level+" · 已解锁"):"Lv."+product.Level+" 解锁",Font,new Rectangle(4,78,Width-8,18),PowerTheme.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter);}
    }
}
