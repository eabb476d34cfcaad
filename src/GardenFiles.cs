/*
 * Keeps desktop shortcuts that stand for garden items in step with each item's stage, and draws
 * the stage icons they point to. Every public operation first checks ownership: the shortcut must
 * sit at the expected desktop path, be a regular file and carry a description holding the item's
 * id and proof, with a matching text file under the items folder. Create writes that text file and
 * then the shortcut; Sync rewrites the shortcut through SaveLink when its icon or launch command
 * differs, or deletes it once the stage is destroyed, eaten or fruit. Shortcuts are handled
 * through late-bound WScript.Shell calls, with each COM object released in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace PowerDesktop {
internal sealed class GardenFiles {
  /// <summary>
  /// Roots are made absolute once, so later case-insensitive comparisons against GetFullPath
  /// results line up.
  /// </summary>
  readonly string root, desktop, icons, launcher, openFlag;

  internal GardenFiles(string stateRoot, string desktopRoot, string executable = null, string flag = "--plant") {
    root = Path.GetFullPath(stateRoot);
    desktop = Path.GetFullPath(desktopRoot);
    icons = Path.Combine(root, "icons");
    // Without an explicit executable, shortcuts launch GardenPet.exe from the application base
    // directory; Matches and LaunchesPanel compare against this exact path.
    launcher = executable ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GardenPet.exe");
    openFlag = flag;
    Directory.CreateDirectory(icons); Directory.CreateDirectory(Path.Combine(root,"items")); Directory.CreateDirectory(Path.Combine(root,"projections"));
    // Generic stage icons are drawn only when missing, so existing icon files are never
    // overwritten.
    foreach(string stage in new[]{"seed","sprout","flower","ripe","fruit"}) if(!File.Exists(IconPath(stage))) CreateIcon(stage, IconPath(stage));
  }

  string IconPath(string stage) { return Path.Combine(icons, stage + ".ico"); }
  /// <summary>
  /// Per-species icons are drawn lazily on first request and then reused from disk under a v2-
  /// prefixed name.
  /// </summary>
  string IconPath(GardenItem item, string stage) { var path=Path.Combine(icons,"v2-"+GardenArt.Safe(item.Species)+"-"+stage+".ico"); if(!File.Exists(path))GardenArt.Icon(item.Species,stage,path); return path; }
  string Target(GardenItem item) { return Path.Combine(root,"items",item.Id+".txt"); }
  /// <summary>
  /// The only accepted location is the desktop root plus a fixed prefix and the first eight
  /// characters of the Id, so Id abcdef12-9999 maps to the name ending in -abcdef12.lnk; Id and
  /// Proof must both pass GardenModel.ValidId first.
  /// </summary>
  bool ExpectedPath(GardenItem item) { return GardenModel.ValidId(item.Id) && GardenModel.ValidId(item.Proof) && String.Equals(Path.GetFullPath(item.DesktopPath), Path.Combine(desktop,"帕瓦菜园-"+item.Id.Substring(0,8)+".lnk"), StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Reparse points are rejected, so a symbolic link or junction at the path is not treated as the
  /// item's own file.
  /// </summary>
  static bool Regular(string path) { return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint)==0; }
  // Mono cannot activate COM (NotImplementedException); there the stand-in stubs/WScriptShell.cs takes the same calls.
  static object Shell() { try { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); } catch(NotImplementedException) { return new WScriptShell(); } }
  static void Release(object value) { if(Marshal.IsComObject(value))Marshal.ReleaseComObject(value); }
  /// <summary>
  /// Members are invoked by name so the same calls work on whichever object Shell returned.
  /// </summary>
  static object Link(object shell, string path) { return shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path }); }
  static object Get(object link, string name) { return link.GetType().InvokeMember(name, BindingFlags.GetProperty, null, link, null); }
  static void Set(object link, string name, object value) { link.GetType().InvokeMember(name, BindingFlags.SetProperty, null, link, new[] { value }); }

  internal bool Owned(GardenItem item) {
    if(!ExpectedPath(item) || !Regular(item.DesktopPath) || !Regular(Target(item)))return false;
    return Matches(item, item.DesktopPath);
  }

  string Arguments(GardenItem item) { return openFlag + " " + item.Id + " " + item.Proof; }

  /// <summary>
  /// Two shortcut shapes are accepted: one pointing straight at the item's text file with empty
  /// arguments, or one pointing at the launcher with flag, id and proof as arguments. Either way
  /// the description must be PowerGarden:id:proof, and any exception while reading counts as no
  /// match.
  /// </summary>
  bool Matches(GardenItem item, string path) {
    if(!Regular(path) || !Regular(Target(item)))return false;
    var shell = Shell(); object link = null;
    try {
      link = Link(shell, path);
      string target = (string)Get(link, "TargetPath"), arguments = (string)Get(link, "Arguments");
      return ((String.Equals(target,Target(item),StringComparison.OrdinalIgnoreCase) && arguments == "")
        || (String.Equals(target,launcher,StringComparison.OrdinalIgnoreCase) && arguments == Arguments(item))) && (string)Get(link, "Description") == "PowerGarden:"+item.Id+":"+item.Proof;
    } catch { return false; }
    finally { if(link!=null)Release(link); Release(shell); }
  }

  internal void Create(GardenItem item, string stage) {
    if(!ExpectedPath(item))throw new IOException("物品路径无效。");
    // An already owned shortcut is only unhidden and reused, so repeating Create is harmless; any
    // other file at that path stops creation instead of being overwritten.
    if(File.Exists(item.DesktopPath)) { if(Owned(item)){ File.SetAttributes(item.DesktopPath, File.GetAttributes(item.DesktopPath) & ~FileAttributes.Hidden); return; } throw new IOException("目标位置已有文件，已停止创建。"); }
    string proof="帕瓦菜园实验物品 "+item.Id+"\r\n验证标记 "+item.Proof+"\r\n",body=proof+"点击桌面植物打开管理面板；拖动只调整位置。\r\n";
    // An existing text file is kept only if it is regular and holds the current body or one of two
    // other accepted texts with the same id and proof lines; CreateNew makes the write fail rather
    // than replace a file that appeared in between.
    if(File.Exists(Target(item))) { if(!Regular(Target(item))||(File.ReadAllText(Target(item))!=body&&File.ReadAllText(Target(item))!=proof+"点击桌面番茄打开管理面板；拖动只调整位置。\r\n"&&File.ReadAllText(Target(item))!=proof+"只有真正拖动才拔起；双击仅打开说明。\r\n"))throw new IOException("物品说明文件冲突，已停止操作。"); }
    else using (var output=new FileStream(Target(item), FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var writer=new StreamWriter(output)) writer.Write(body);
    // The text file must exist before the shortcut, because Owned and Matches both require it.
    SaveLink(item, stage);
    DesktopShell.Created(item.DesktopPath);
  }

  void SaveLink(GardenItem item, string stage) {
    // A GUID in the temporary name keeps concurrent saves for the same item from colliding.
    var shell=Shell(); object link=null; string temp=Path.Combine(desktop,"帕瓦菜园-暂存-"+item.Id+"-"+Guid.NewGuid().ToString("N")+".lnk");
    // The shortcut is fully built, saved and hidden under the temporary name before the real path
    // is touched, so the visible shortcut changes in a single replace or move.
    try { link=Link(shell,temp); Set(link,"TargetPath",launcher); Set(link,"Arguments",Arguments(item)); Set(link,"Description","PowerGarden:"+item.Id+":"+item.Proof); Set(link,"IconLocation",IconPath(item,stage)+",0"); link.GetType().InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null); Release(link); link=null; File.SetAttributes(temp,FileAttributes.Hidden);
      // Replace is retried up to five more times, 75 ms apart, only for IOExceptions whose HResult
      // low 16 bits are 32 or 33; ownership is rechecked before each attempt so a file that
      // changed identity is never replaced.
      if(File.Exists(item.DesktopPath)){for(int i=0;;i++){if(!Owned(item))throw new IOException("桌面物品身份改变，已停止更新。");try{File.Replace(temp,item.DesktopPath,null);break;}catch(IOException e){if(i>=5||((e.HResult&0xffff)!=32&&(e.HResult&0xffff)!=33))throw;Thread.Sleep(75);}}}else File.Move(temp,item.DesktopPath); File.SetAttributes(item.DesktopPath, FileAttributes.Normal); }
    finally { if(link!=null)Release(link); Release(shell); if(Matches(item,temp))File.Delete(temp); }
  }

  /// <summary>
  /// Returns null for a shortcut that is not owned; otherwise the raw path,index string as stored
  /// in the shortcut.
  /// </summary>
  internal string IconLocation(GardenItem item) {
    if(!Owned(item))return null;
    var shell=Shell(); object link=Link(shell,item.DesktopPath);
    try { return (string)Get(link,"IconLocation"); }
    finally { Release(link); Release(shell); }
  }

  internal bool LaunchesPanel(GardenItem item) {
    if(!Owned(item))return false; var shell=Shell(); object link=Link(shell,item.DesktopPath);
    try { return String.Equals((string)Get(link,"TargetPath"),launcher,StringComparison.OrdinalIgnoreCase)&&(string)Get(link,"Arguments")==Arguments(item); }
    finally { Release(link); Release(shell); }
  }

  /// <summary>
  /// A shortcut that fails the ownership check is left in place without error.
  /// </summary>
  internal void RemoveDesktopProjection(GardenItem item) { if(Owned(item)) { File.Delete(item.DesktopPath); DesktopShell.Removed(item.DesktopPath); } }

  internal void Sync(GardenItem item, string stage, DesktopShell shell) {
    if(!Owned(item))return; if((File.GetAttributes(item.DesktopPath)&FileAttributes.Hidden)!=0)File.SetAttributes(item.DesktopPath,File.GetAttributes(item.DesktopPath)&~FileAttributes.Hidden);
    // These stages have no desktop form, so the shortcut is deleted rather than redrawn.
    if(stage=="destroyed" || stage=="eaten" || stage=="fruit") { File.Delete(item.DesktopPath); DesktopShell.Removed(item.DesktopPath); return; }
    // SaveLink writes the icon as path plus ",0", so any other value, or a shortcut that no longer
    // launches the panel, triggers a rewrite and an optional shell refresh.
    if(IconLocation(item)!=IconPath(item,stage)+",0" || !LaunchesPanel(item)) { SaveLink(item,stage); if(shell!=null)shell.Refresh(item.DesktopPath);}
  }

  /// <summary>
  /// Draws a 128x128 ARGB image; any stage not named below falls through to the stem-and-leaves
  /// drawing with the tall stem.
  /// </summary>
  internal static void CreateIcon(string stage, string file) {
    using (var bitmap=new Bitmap(128,128,PixelFormat.Format32bppArgb))
    using (var graphics=Graphics.FromImage(bitmap)) {
      graphics.SmoothingMode=SmoothingMode.AntiAlias; graphics.Clear(Color.Transparent);
      if(stage!="fruit" && stage!="seedbag")using(var soil=new SolidBrush(Color.FromArgb(125,79,52)))graphics.FillEllipse(soil,12,96,104,25);
      using(var pen=new Pen(Color.FromArgb(51,142,67),9)) using(var leaf=new SolidBrush(Color.FromArgb(74,175,79))) {
        if(stage=="seedbag") {
          using(var bag=new SolidBrush(Color.FromArgb(245,225,184)))graphics.FillRectangle(bag,26,14,76,101);
          using(var line=new Pen(Color.FromArgb(186,134,95),3)){graphics.DrawRectangle(line,26,14,76,101);graphics.DrawLine(line,26,28,102,28);}
          using(var seed=new SolidBrush(Color.FromArgb(232,71,65)))graphics.FillEllipse(seed,44,47,42,42);
          graphics.FillPolygon(leaf,new[]{new Point(64,52),new Point(49,39),new Point(62,43),new Point(72,36),new Point(73,45),new Point(87,42)});
        }
        else if(stage=="seed"){using(var seed=new SolidBrush(Color.FromArgb(228,188,111)))graphics.FillEllipse(seed,51,88,26,19);}
        else if(stage=="fruit") {
          using(var apple=new SolidBrush(Color.FromArgb(232,71,65)))graphics.FillEllipse(apple,25,31,80,79);
          graphics.FillPolygon(leaf,new[]{new Point(64,39),new Point(42,23),new Point(62,29),new Point(73,14),new Point(72,29),new Point(92,24)});
          using(var shine=new SolidBrush(Color.FromArgb(170,255,255,255)))graphics.FillEllipse(shine,42,43,12,21);
        }
        else {
          // Sprout stems end at y 60, every other stage reaching this branch ends at 33, with
          // leaves shifted to match.
          graphics.DrawLine(pen,64,103,64,stage=="sprout"?60:33);
          graphics.FillEllipse(leaf,30,stage=="sprout"?62:58,34,19); graphics.FillEllipse(leaf,65,stage=="sprout"?48:42,35,19);
          // Five petals sit 72 degrees apart on a radius of 13 around the flower center.
          if(stage=="flower") { using(var yellow=new SolidBrush(Color.FromArgb(255,211,87)))for(int i=0;i<5;i++){double a=i*Math.PI*2/5;graphics.FillEllipse(yellow,54+(float)Math.Cos(a)*13,25+(float)Math.Sin(a)*13,20,20);} using(var center=new SolidBrush(Color.FromArgb(204,130,37)))graphics.FillEllipse(center,59,30,13,13);}
          if(stage=="ripe")using(var red=new SolidBrush(Color.FromArgb(232,71,65))){graphics.FillEllipse(red,32,67,32,31);graphics.FillEllipse(red,70,56,32,31);}
        }
      }
      // Writes an ICO file holding one PNG image: a 6-byte header with type 1 and one entry, then
      // a 16-byte entry giving 128x128, 1 plane, 32 bits, the PNG length and offset 22, which is
      // the 6 plus 16 bytes before the image data.
      using(var stream=new MemoryStream()){ bitmap.Save(stream,ImageFormat.Png); byte[] png=stream.ToArray(); using(var writer=new BinaryWriter(File.Create(file))){writer.Write((ushort)0);writer.Write((ushort)1);writer.Write((ushort)1);writer.Write((byte)128);writer.Write((byte)128);writer.Write((byte)0);writer.Write((byte)0);writer.Write((ushort)1);writer.Write((ushort)32);writer.Write(png.Length);writer.Write(22);writer.Write(png);} }
    }
  }
}

}
