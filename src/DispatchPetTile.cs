/*
 * Draws a button as a rounded pet card. It shows a portrait framed in a quality-coloured border,
 * the pet's name, and either its origin and level or a dispatched status. Slot mode centres a 70px
 * portrait above the text, while list mode puts a 46px portrait left of it. Setting the flags does
 * not repaint the tile.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerDesktop {
internal sealed class DispatchPetTile : Button {
 internal readonly BattlePet Pet;internal bool Chosen;internal bool Occupied;internal bool Slot;readonly Bitmap portrait;
 /// <summary>
 /// The portrait is loaded once and disposed with the tile; painting tolerates a null portrait.
 /// </summary>
 internal DispatchPetTile(BattlePet pet,bool slot=false){Pet=pet;Slot=slot;Text=pet.name;Name="dispatch-pet-"+pet.id;portrait=BattleImages.Load("dispatch/pets/"+pet.species+".png",80);FlatStyle=FlatStyle.Flat;Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
 protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.Clear(Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
  using(GraphicsPath p=PowerTheme.Round(new RectangleF(1,1,Width-3,Height-3),10))using(SolidBrush b=new SolidBrush(Chosen?Color.FromArgb(255,234,225):PowerTheme.Paper))using(Pen pen=new Pen(Chosen?PowerTheme.Accent:PowerTheme.Line,Chosen?2:1)){g.FillPath(b,p);g.DrawPath(pen,p);}
  // For example, in slot mode with Width 100, the portrait starts at x = 15.
  Rectangle img=Slot?new Rectangle((Width-70)/2,4,70,70):new Rectangle(6,(Height-46)/2,46,46);
  // The clip trims the image corners; state is restored first so the border stroke isn't clipped.
  using(GraphicsPath p=PowerTheme.Round(img,10)){GraphicsState st=g.Save();g.SetClip(p);using(SolidBrush b=new SolidBrush(Color.FromArgb(255,245,235)))g.FillPath(b,p);if(portrait!=null)g.DrawImage(portrait,img);g.Restore(st);using(Pen pen=new Pen(DispatchArt.Quality(Pet.quality),2))g.DrawPath(pen,p);}
  Rectangle textRect=Slot?new Rectangle(5,72,Width-10,36):new Rectangle(59,12,Width-65,40);
  TextRenderer.DrawText(g,Pet.name+"\n"+(Occupied?"派遣中":BattlePetArt.Origin(Pet)+" Lv."+Pet.level),Font,textRect,Occupied?PowerTheme.Muted:PowerTheme.Ink,(Slot?TextFormatFlags.HorizontalCenter:TextFormatFlags.Left)|TextFormatFlags.EndEllipsis);
  // Slot tiles always show the badge, even when not chosen.
  if(Chosen||Slot) DispatchPaint.Badge(g,new Rectangle(Width-25,3,21,21),PowerTheme.Accent,true);}
 protected override void Dispose(bool disposing){if(disposing&&portrait!=null)portrait.Dispose();base.Dispose(disposing);}}}
