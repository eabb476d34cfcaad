/*
 * Supports a pet battle desktop UI. It provides a modal dialog that picks and orders up to three
 * pets for the 3v3 mode, plain data classes for fusion, gene, reset and item-batch previews, and
 * an owner-drawn item tile. It also has helpers that work out each fighter's state, current pet,
 * pose and roster text from a battle result and one event. The dialog keeps a single ordered id
 * list; every click changes that list and then redraws all slots and choice buttons from it. `Pet`
 * falls back to the plain two-pet list unless the result is in kof mode with exactly two teams.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PowerDesktop
{
internal static class BattleFormationDialog
{
/// <summary>
/// Returns the ordered id list when the dialog closes with OK and null otherwise. The starting list
/// keeps only ids found in `pets`, without repeats, capped at three, so initial [a, x, a, b, c]
/// with x unknown becomes [a, b, c].
/// </summary>
internal static List<string> Choose(Form owner, List<BattlePet> pets, IEnumerable<string> initial)
{
using(var dialog=new PowerWindow{Text="3v3 擂台 · 确认我方阵容",ClientSize=new Size(580,570),StartPosition=FormStartPosition.CenterParent}){
var ids=initial.Where(id=>pets.Any(p=>p.id==id)).Distinct().Take(3).ToList();
var desc=new Label{Text="点击下方宠物头像即可上阵，可调整出场顺序。",Bounds=new Rectangle(18,48,544,28)};
var slots=new FlowLayoutPanel{Name="kofSlots",Bounds=new Rectangle(16,80,548,180),WrapContents=false};
var status=new Label{Name="kofSelectionStatus",Bounds=new Rectangle(18,260,544,26)};
var choices=new BattleFlow{Name="kofPets",Bounds=new Rectangle(16,290,548,220),AutoScroll=true,WrapContents=true};var choiceButtons=new Dictionary<string,BattleButton>();var yes=new BattleButton{Name="kofConfirm",Text="确认出场顺序",DialogResult=DialogResult.OK,Bounds=new Rectangle(350,526,210,34),Primary=true};var no=new BattleButton{Text="取消",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(18,526,120,34)};
// Rebuilds all three slot panels on each call and disposes the old ones, and each portrait is
// disposed with its picture box. Left and right moves take the id out with RemoveAt and put it
// back with Insert at the captured index. The edge buttons are disabled, so index-1 and index+1
// always stay in range. Confirm needs at least one pet. A choice button stays enabled only while
// its pet is not placed and fewer than three pets are placed.
Action draw=null;draw=delegate(){foreach(var control in slots.Controls.Cast<Control>().ToArray()){slots.Controls.Remove(control);control.Dispose();}for(var n=0;n<3;n++){var panel=new Panel{Size=new Size(174,170),Margin=new Padding(3)};slots.Controls.Add(panel);var index=n;var pet=n<ids.Count?pets.First(p=>p.id==ids[n]):null;panel.Controls.Add(new Label{Text="第 "+(n+1)+" 位",Bounds=new Rectangle(4,0,165,22),TextAlign=ContentAlignment.MiddleCenter});if(pet==null){panel.Controls.Add(new Label{Text="空位\r\n点击下方头像上阵",Bounds=new Rectangle(4,55,165,48),TextAlign=ContentAlignment.MiddleCenter,ForeColor=PowerTheme.Muted});continue;}var art=BattleImages.Portrait(pet.species);var picture=new PictureBox{Image=art,SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(40,24,90,65)};picture.Disposed+=delegate{if(art!=null)art.Dispose();};panel.Controls.Add(picture);panel.Controls.Add(new Label{Text=pet.name+" "+BattlePetArt.Origin(pet)+" Lv."+pet.level,Bounds=new Rectangle(4,94,165,25),TextAlign=ContentAlignment.MiddleCenter});var left=new BattleButton{Text="←",Bounds=new Rectangle(4,128,48,28),Enabled=n>0};left.Click+=delegate{var id=ids[index];ids.RemoveAt(index);ids.Insert(index-1,id);draw();};var remove=new BattleButton{Text="移除",Bounds=new Rectangle(57,128,60,28)};remove.Click+=delegate{ids.RemoveAt(index);draw();};var right=new BattleButton{Text="→",Bounds=new Rectangle(122,128,48,28),Enabled=n+1<ids.Count};right.Click+=delegate{var id=ids[index];ids.RemoveAt(index);ids.Insert(index+1,id);draw();};panel.Controls.AddRange(new Control[]{left,remove,right});}yes.Enabled=ids.Count>0;status.Text="已上阵 "+ids.Count+" / 3 · "+(ids.Count==3?"队伍已满，移除伙伴后可更换":"点击下方头像上阵");foreach(var pet in pets){var button=choiceButtons[pet.id];var order=ids.IndexOf(pet.id);button.Selected=order>=0;button.Enabled=order<0&&ids.Count<3;button.Text=pet.name+"\r\n"+(order>=0?"已上阵 · 第 "+(order+1)+" 位":BattlePetArt.Origin(pet)+" Lv."+pet.level+(ids.Count==3?" · 队伍已满":" · 点击上阵"));button.Invalidate();}};
// A click adds the id only if there is room and the id is not already placed. Every button must be
// in choiceButtons before draw runs, because draw looks each one up by pet id. A repeated pet id
// would make Add throw.
foreach(var pet in pets){var id=pet.id;var button=new BattleButton{Name="kofPet-"+id,Icon=BattleImages.Portrait(pet.species),Size=new Size(126,110),Margin=new Padding(3)};button.Click+=delegate{if(ids.Count<3&&!ids.Contains(id)){ids.Add(id);draw();}};choiceButtons.Add(id,button);choices.Controls.Add(button);}
// Draws once before styling and showing, so the dialog opens already showing the initial lineup.
dialog.Controls.AddRange(new Control[]{desc,slots,status,choices,yes,no});dialog.CancelButton=no;draw();PowerTheme.Style(dialog);return dialog.ShowDialog(owner)==DialogResult.OK?ids:null;
}
}}
internal sealed class FusionShape
{
public string species;
public string name;
public string quality;
public double growthMin;
public double growthMax;
public Dictionary<string,int[]> aptitudeRanges;
public List<BattleSkill> requiredSkills;
}

internal sealed class FusionPreview
{
public string revision;
public string origin;
public int maxSkills;
public int level;
public List<BattleSkill> candidateSkills;
public List<FusionShape> possiblePets;
}
internal sealed class BattleGenePreview
{
public string name;
public string stat;
public string blocked;
public double current;
public double cap;
public double minGain;
public double maxGain;
public double afterMin;
public double afterMax;
public int used;
public int limit;
public int remaining;
public int year;
public long resetAt;
}
internal sealed class BattleResetPreview
{
public string revision;
public string origin;
public int level;
public double growthMin;
public double growthMax;
public Dictionary<string,int[]> aptitudeRanges;
}
internal sealed class BattleItemBatch
{
public BattleResetPreview reset;
public int quantity;
public int maxQuantity;
public int experience;
public int levelBefore;
public int levelAfter;
public string blocked;
public string itemId;
public BattleGenePreview gene;
}
internal static class BattleItemArt
{
internal static Bitmap Load(string id,int size)
{
// An id starting with "book:" always uses the shared book image. Any other id uses its own png if
// that file exists under Root/items and book.png if it does not. For example, "book:fire" gives
// items/book.png.
var asset=id.StartsWith("book:") ? "book" : id;
return BattleImages.Load("items/"+(File.Exists(Path.Combine(BattlePetArt.Root,"items",asset+".png")) ? asset : "book")+".png",size);
}
}
internal sealed class BattleItemTile:Button
{
private readonly Bitmap icon;private readonly string label;private readonly int count;private readonly bool reward;private readonly bool selected;
/// <summary>
/// Reward tiles use the default cursor and are not tab stops. Painting is done by the tile itself
/// with double buffering.
/// </summary>
internal BattleItemTile(string id,string name,int count,bool reward=false,bool selected=false){icon=BattleItemArt.Load(id,72);label=name;Text=name;this.count=count;this.reward=reward;this.selected=selected;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=reward?Cursors.Default:Cursors.Hand;TabStop=!reward;}
protected override void OnPaint(PaintEventArgs e)
{
// Clearing with the parent's colour makes the corners outside the rounded border blend into the
// background.
var g=e.Graphics;g.Clear(Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
using(var path=PowerTheme.Round(new Rectangle(1,1,Width-3,Height-3),12)){using(var fill=new SolidBrush(selected?Color.FromArgb(255,232,214):Color.FromArgb(255,248,235))){using(var pen=new Pen(selected?Color.FromArgb(184,106,88):PowerTheme.Line,selected?2:1)){g.FillPath(fill,path);g.DrawPath(pen,path);}}}
// A reward tile centres a 64px icon, so a 130px-wide tile draws it at x=33. A normal tile puts a
// 50px icon at x=4 and its text to the right.
var x=reward?(Width-64)/2:4;var top=reward?10:5;var icon=reward?64:50;if(this.icon!=null)g.DrawImage(this.icon,x,top,icon,icon);
TextRenderer.DrawText(g,label,Font,reward?new Rectangle(4,80,Width-8,38):new Rectangle(61,9,Width-66,23),PowerTheme.Ink,TextFormatFlags.WordBreak|(reward?TextFormatFlags.HorizontalCenter:0));
using(var count=new Font(Font.FontFamily,reward?13:9,FontStyle.Bold))TextRenderer.DrawText(g,(reward?"×":"持有 ")+this.count.ToString("N0"),count,reward?new Rectangle(4,120,Width-8,26):new Rectangle(61,35,Width-66,22),PowerTheme.Accent,reward?TextFormatFlags.HorizontalCenter:0);
}
/// <summary>
/// The tile owns the icon it loaded and disposes it along with itself.
/// </summary>
protected override void Dispose(bool disposing){if(disposing&&icon!=null)icon.Dispose();base.Dispose(disposing);}
}
internal static class BattleKof
{
internal sealed class Member
{
internal string Name;
internal string Species;
internal string State;
internal string Label;
}
/// <summary>
/// `at` is the side's current fighter index. Members before it are fallen if the last bout they
/// fought ended at 0 hp, and retired otherwise, including when no bout is found. Members after it
/// are waiting on side 0 and hidden on side 1. A hidden member gets a placeholder name and no
/// species.
/// </summary>
internal static List<Member> Members(BattleResult r,BattleEvent e,int side)
{
var at=e.fighters[side];
return r.teams[side].Select((p,n)=>{
string state = n>at?(side==1?"hidden":"waiting"):"active";
if(n<at){var last=r.bouts.LastOrDefault(b=>b.fighters[side]==n);state=last!=null&&last.final[side].hp==0?"fallen":"retired";}
else if(n==at){if(e.state[side].hp==0)state="fallen";else if(e.retired!=null&&e.retired[side])state="retired";else if(e.type=="result"&&e.actor==side)state="winner";}
return new Member{Name=state=="hidden"?"未知伙伴":p.name,Species=state=="hidden"?null:p.species,State=state,Label=state=="hidden"?"未登场":(state=="waiting"?"待出战":state=="fallen"?"已阵亡":state=="retired"?"已退场":state=="winner"?"胜出":"出战中")};
}).ToList();
}
internal static BattlePet Pet(BattleResult r,BattleEvent e,int side){return r.mode=="kof"&&r.teams.Count==2?r.teams[side][e.fighters[side]]:r.pets[side];}
internal static List<BattlePet> Pets(BattleResult r,BattleEvent e){return new List<BattlePet>{Pet(r,e,0),Pet(r,e,1)};}
internal static IEnumerable<BattlePet> All(BattleResult r){return r.mode=="kof"?r.teams.SelectMany(t=>t):r.pets;}
/// <summary>
/// Sets the fields of `pose` and returns a factor that is 1 except while a retired side leaves at
/// bout end. Event types not handled here leave `pose` untouched.
/// </summary>
internal static double Pose(BattleEvent e,int side,double time,double width,BattlePose pose)
{
if (e.type=="result" && e.retired != null && e.retired[side] && e.state[side].hp > 0) { pose.Action="idle";pose.Clip=time;return 1;}
// A retired side's factor is 1 until 300ms and then falls linearly, clamped to 0 to 1. At 475ms it
// is 0.5, and it reaches 0 at 650ms. A side at 0 hp holds its clip at 10000.
if(e.type=="bout_end"){pose.Action=e.retired[side]?(e.state[side].hp==0?"down":"idle"):"idle";pose.Clip=e.state[side].hp==0?10000:time;pose.X=width*(side==0?.32:.68);pose.Y=0;if(!e.retired[side])return 1;return BattleMotion.Clamp(1-(time-300)/350);}
// A newly entering fighter slides in from off-screen over 500ms with a cubic ease-out. With width
// 1000 at 250ms, the offset is 400×0.125=50px, to the left of 320 for side 0 and to the right of
// 680 for side 1.
if(e.type=="entry"){pose.Action=e.changed[side]&&time<500?"move":"idle";pose.X=width*(side==0?.32:.68)+(e.changed[side]?(side==0?-1:1)*(width*.32+80)*Math.Pow(1-Math.Min(1,time/500),3):0);pose.Y=0;pose.Clip=time;}return 1;
}
internal static string Roster(BattleResult r,BattleEvent e,int side)
{
// Earlier members and a current member retired on a result event get "×". Otherwise the current
// member is marked as fighting. Later side-1 names are hidden, so side 1 with at=1 reads "1 A ×  2
// B · 出战  3 ？".
var at=e.fighters[side];return string.Join("  ",r.teams[side].Select((p,n)=>(n+1)+" "+(side==1&&n>at?"？":p.name)+(n>=at&&(e.type!="result"||e.retired==null||!e.retired[side]||n!=at)?(n==at?" · 出战":""):" ×")));
}
}
}
