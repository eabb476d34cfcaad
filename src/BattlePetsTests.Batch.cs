/*
 * Drives the battle pets window through scripted UI steps against a fixture backend, checking
 * window state and saving screenshots to a folder next to the connection file. RunBatch and
 * RunCatalog each read the fixture path from BATTLE_TEST_CONNECTION, log a session in, show the
 * window and wait for its first load. A WinForms timer is started before the click that opens a
 * dialog, then polls Application.OpenForms for that dialog by name or title. An exception inside a
 * tick is stored, the dialog is closed, and the exception is rethrown after the timer is disposed.
 * CheckPetAttributes walks the attribute and aptitude tabs of a window that is already shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PowerDesktop {
internal static partial class BattlePetsTests {
  private static void CheckPetAttributes(BattlePetsWindow house, Func<BattleState> current, string output){
    AdventureClick(Find(house,"属性"));
    // Free points and a copy of the stats are taken before any draft, so later checks compare
    // against pre-save values even though current() is read again after each step.
    var original=current().pets.First(p=>p.id==current().selected);var free=original.freePoints;
    var stats=new Dictionary<string,int>(original.stats);
    var strength=All(house).OfType<NumericUpDown>().Single(c=>c.Name=="point-strength");
    // Setting the spinner starts a draft, and the save button turning enabled is the signal that
    // the preview has been built.
    strength.Value=2;
    Pump(()=>All(house).OfType<Button>().Any(b=>b.Name=="saveAllocation"&&b.Enabled));
    Check(current().pets.First(p=>p.id==original.id).freePoints==free,"preview does not spend points");
    // Widening the window by 24 px forces a relayout, and the drafted value of 2 must survive it.
    house.Width+=24;Pump(()=>All(house).OfType<Button>().Any(b=>b.Name=="saveAllocation"&&b.Enabled));
    Check(All(house).OfType<NumericUpDown>().Single(c=>c.Name=="point-strength").Value==2,"resize retains draft");
    var target=new Dictionary<string,int>(stats);
    // Each non-empty gain label is named allocationGain-<stat> and holds that stat's preview
    // increase; for example, a label allocationGain-attack showing 3 raises target["attack"] by 3.
    // The stat must already be a key in stats.
    foreach(var label in All(house).OfType<Label>().Where(l=>l.Name.StartsWith("allocationGain-"))){
      if(label.Text.Length>0){Check(label.ForeColor==Color.FromArgb(35,134,70),"gain is independent green text");
      target[label.Name.Substring("allocationGain-".Length)]+=int.Parse(label.Text);}
    }
    var allocationScroll=All(house).OfType<FlowLayoutPanel>().First(c=>c.AutoScroll);
    // Brings the save button into the scrolled view so the screenshot includes it.
    allocationScroll.ScrollControlIntoView(All(house).Single(c=>c.Name=="saveAllocation"));
    Shot(house,output,"attributes-preview");AdventureClick(Find(house,"确认加点"));
    // Waits until exactly two points are spent; for example, 10 free points must become 8.
    Pump(()=>current().pets.First(p=>p.id==original.id).freePoints==free-2);
    var saved=current().pets.First(p=>p.id==original.id);
    // hit and dodge are left out of the comparison, and every other previewed value must equal the
    // saved stat.
    Check(target.Where(v=>v.Key!="hit"&&v.Key!="dodge").All(v=>saved.stats[v.Key]==v.Value),"saved attributes match preview");
    AdventureClick(Find(house,"资质"));
    var aptitudes=All(house).OfType<BattleAptitudeBar>().ToArray();
    Check(aptitudes.Length==6&&aptitudes.All(b=>b.Maximum>0&&b.Value>0),"six aptitude bars with species caps");
    // The scroll panel is queried again after the tab switch instead of reusing the earlier
    // reference.
    allocationScroll=All(house).OfType<FlowLayoutPanel>().First(c=>c.AutoScroll);
    allocationScroll.ScrollControlIntoView(aptitudes.Last());
    // Leaves the window on the skills tab.
    Shot(house,output,"aptitude-bars");AdventureClick(Find(house,"技能"));
  }
  internal static string RunBatch(){
    var file=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");var output=Path.Combine(Path.GetDirectoryName(file),"native-batch");Directory.CreateDirectory(output);
    var fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
    // A GUID-named profile directory gives each run an empty profile.
    var profile=Path.Combine(output,"profile-"+Guid.NewGuid().ToString("N"));
    using(var session=new MessengerSession(profile,()=>new Transport(fixture.origin))){
      Await(session.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
      // Installed before the window is created so that awaited continuations return to the UI
      // thread.
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      using(var house=new BattlePetsWindow(session,false)){house.Show();Pump(()=>All(house).Any(c=>c.Text=="我的宠物蛋"));
        AdventureClick(Find(house,"宠物"));
        // Reads the window's private state field by reflection so inventory counts can be checked
        // directly.
        var state=typeof(BattlePetsWindow).GetField("state",BindingFlags.Instance|BindingFlags.NonPublic);
        // These baseline counts anchor the later checks, which expect each count to drop by
        // exactly five.
        var food=((BattleState)state.GetValue(house)).inventory["growth_food"];var gene=((BattleState)state.GetValue(house)).inventory["gene_attack"];
        var step=0;Exception error=null;var clock=Stopwatch.StartNew();
        // Each 70 ms tick runs at most one step. A tick returns early while the use button is
        // disabled, which is how the script waits out a pending request.
        using(var timer=new Timer{Interval=70}){timer.Tick+=delegate{
          var dialog=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="growthItemDialog");if(dialog==null)return;try{
            // The 15-second limit covers the whole script, and the dialog's feedback text is
            // included in the failure.
            if(clock.ElapsedMilliseconds>15000)throw new Exception("Batch UI timeout at step "+step+": "+All(dialog).Single(c=>c.Name=="itemFeedback").Text);
            var use=All(dialog).OfType<Button>().Single(b=>b.Name=="useGrowthItem");var quantity=All(dialog).OfType<NumericUpDown>().Single();
            Action<string> quick=name=>AdventureClick(All(dialog).OfType<Button>().Single(b=>b.Name==name));
            // Food is selected before the Enabled check because nothing is chosen yet.
            if(step==0){step++;quick("item-growth_food");return;}
            if(!use.Enabled)return;
            if(step==1){quick("itemQuantityQuick-5");step++;return;}
            if(step==2){Check(quantity.Value==5&&use.Text=="使用 5 个","food quantity and button");
              Shot(dialog,output,"food-five");step++;AdventureClick(use);return;}
            if(step==3){Check(((BattleState)state.GetValue(house)).inventory["growth_food"]==food-5,"food consumes five once");
              quick("item-gene_attack");step++;return;}
            // Three quick picks happen in one tick, and only the last choice, five, must remain.
            if(step==4){quick("itemQuantityQuick-10");quick("itemQuantityQuick-1");quick("itemQuantityQuick-5");step++;return;}
            if(step==5){Check(quantity.Value==5&&use.Text=="使用 5 个","latest preview wins");
              Shot(dialog,output,"gene-five");step++;AdventureClick(use);return;}
            if(step==6){Check(((BattleState)state.GetValue(house)).inventory["gene_attack"]==gene-5,"gene consumes five");
              // After five gene uses the annual quota must read 25 of 30 remaining.
              Check(All(dialog).Any(c=>c.Text.Contains("今年剩余 25 / 30")),"five annual uses");quick("itemQuantityQuick-0");step++;return;}
            // The maximum is the smaller of stock and remaining quota. The minus and plus checks
            // expect gene-6 and gene-5, so they assume stock is at most 25 at this point; for
            // example, gene 20 gives a maximum of 15, then 14 after minus and 15 after plus.
            if(step==7){Check(quantity.Value==Math.Min(gene-5,25),"maximum respects remaining stock");quick("itemQuantityMinus");step++;return;}
            if(step==8){Check(quantity.Value==gene-6,"minus quantity");quick("itemQuantityPlus");step++;return;}
            if(step==9){Check(quantity.Value==gene-5,"plus quantity");quick("item-skill_reset");step++;return;}
            // The reset item is expected to lock the quantity at 1.
            if(step==10){Check(!quantity.Enabled&&quantity.Value==1,"skill reset is single use");quick("item-point_reset");step++;return;}
            // Step becomes 12 here, which is the only path that satisfies the final step check.
            if(step==11){Check(!quantity.Enabled&&quantity.Value==1,"point reset is single use");timer.Stop();step++;dialog.Close();}
            }catch(Exception ex){error=ex;timer.Stop();dialog.Close();}
          };timer.Start();AdventureClick(Find(house,"养成道具"));
        }
        // Rethrows on the calling thread the failure captured inside a tick.
        if(error!=null)throw error;
        Check(step==12,"all batch UI steps");house.Close();
      }
    }
    return "PASS: batch quantity controls, five food / gene uses, previews, stock, annual quota, latest response, single-use resets";
  }
  internal static string RunCatalog(){
    var file=Environment.GetEnvironmentVariable("BATTLE_TEST_CONNECTION");var output=Path.Combine(Path.GetDirectoryName(file),"native-catalog");Directory.CreateDirectory(output);
    var fixture=MessengerStore.Json().Deserialize<Fixture>(File.ReadAllText(file));
    // The profile directory has a fixed name, so it is reused across runs.
    using(var session=new MessengerSession(Path.Combine(output,"profile"),()=>new Transport(fixture.origin))){
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      Await(session.Login("https://battle-fixture.invalid",fixture.usernames[0],fixture.password,null));
      using(var house=new BattlePetsWindow(session,false)){house.Show();Pump(()=>All(house).Any(c=>c.Text=="我的宠物蛋"));
        Exception error=null;bool seen=false;
        using(var timer=new Timer{Interval=100}){timer.Tick+=delegate{
          // The timer stops on first sight of the dialog so the script runs once, and the finally
          // block closes the dialog whether checks pass or fail.
          var dialog=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Name=="petCatalog");if(dialog==null)return;timer.Stop();
          try{
            Check(All(dialog).Single(c=>c.Name=="catalogPetSkillDetail").Text.Length>0,"initial skill detail is visible");
            var species=All(dialog).OfType<BattleButton>().Where(b=>b.Name.StartsWith("catalogSpecies-")).ToArray();
            Check(species.Length==18&&species.All(b=>b.Icon!=null),"all 18 native portraits load");
            // Every species is clicked in turn, and each must show six aptitude bars and icons on
            // its birth-skill buttons.
            foreach(var button in species){button.PerformClick();
              Check(All(dialog).OfType<BattleAptitudeBar>().Count()==6,"six species aptitude caps");
              Check(All(dialog).OfType<BattleButton>().Where(b=>b.Name.StartsWith("catalogBirth-")).All(b=>b.Icon!=null),"birth skill icons load");
            }
            // The predicate clicks species in order until one shows a special skill, then that
            // species is clicked again. First throws if none shows one.
            var target=species.First(t=>{t.PerformClick();return All(dialog).OfType<BattleButton>().Any(b=>b.Special);});target.PerformClick();
            var special=All(dialog).OfType<BattleButton>().First(b=>b.Special);special.PerformClick();
            Check(All(dialog).Single(c=>c.Name=="catalogPetSkillDetail").Text.Contains("特殊技能"),"special skill description");
            Check(All(dialog).OfType<BattleButton>().Any(b=>b.Talent),"required birth skills retain talent tags");
            Shot(dialog,output,"pet-catalog");
            var name=All(dialog).Single(c=>c.Name=="catalogPetName").Text;var input=All(dialog).OfType<TextBox>().Single();
            // Maps the text box's top-left corner into dialog coordinates, where it must sit more
            // than 50 px down.
            Check(dialog.PointToClient(input.PointToScreen(Point.Empty)).Y>50,"search field stays below window title");
            // Searching the shown pet's own name must leave exactly one species.
            input.Text=name;Check(All(dialog).OfType<BattleButton>().Count(b=>b.Name.StartsWith("catalogSpecies-"))==1,"name search");
            // Clearing the text restores the full list before the type filter is tested.
            input.Text="不存在的物种";Check(All(dialog).Any(c=>c.Text=="没有符合条件的宠物"),"empty search");input.Text="";
            var kind=All(dialog).OfType<ComboBox>().Single();
            // Index 1 must narrow the list below 18, and index 0 is restored before the resize.
            kind.SelectedIndex=1;Check(All(dialog).OfType<BattleButton>().Count(b=>b.Name.StartsWith("catalogSpecies-"))<18,"type filter");kind.SelectedIndex=0;
            dialog.ClientSize=new Size(640,680);
            Check(!All(dialog).OfType<FlowLayoutPanel>().Any(p=>p.HorizontalScroll.Visible),"compact catalog has no horizontal overflow");
            Shot(dialog,output,"pet-catalog-compact");
          // seen is set only when every check passed.
          seen=true;}catch(Exception ex){error=ex;}finally{dialog.Close();}
        };timer.Start();Find(house,"宠物图鉴").PerformClick();}
        if(error!=null)throw error;Check(seen,"pet catalog opened");
        // The skill catalog is found by its window title rather than by Name.
        Find(house,"宠物").PerformClick();
        using(var timer=new Timer{Interval=100}){timer.Tick+=delegate{
          var catalog=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Text=="技能图鉴");if(catalog==null)return;timer.Stop();
          // Only buttons with an icon are counted, and exactly three of those 45 may be special.
          try{var buttons=All(catalog).OfType<BattleButton>().Where(b=>b.Icon!=null).ToArray();Check(buttons.Length==45,"45 skill entries");
            Check(buttons.Count(b=>b.Special)==3,"only three special skills tagged");
            // The cast requires the button's parent to be scrollable; scrolling makes the entry
            // visible before it is clicked and captured.
            var button=Find(catalog,"蛮力肌群");ScrollableControl holder=(ScrollableControl)button.Parent;holder.ScrollControlIntoView(button);
            button.PerformClick();
            Check(All(catalog).OfType<Label>().Any(l=>l.Text.Contains("特殊技能")),"special label in skill detail");
            Shot(catalog,output,"special-skills");
          }catch(Exception ex){error=ex;}finally{catalog.Close();}
        };timer.Start();Find(house,"技能图鉴").PerformClick();}
        if(error!=null)throw error;
        house.Close();
      }
    }
    // Returned only after both catalog scripts finish without a stored exception.
    return "PASS: 18 pet portraits, six aptitude caps, birth skills and talent/special tags, name/type filters, empty search, compact layout and 45 skill entries.";
  }
}
}
