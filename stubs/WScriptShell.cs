// Stand-in for the Windows COM object "WScript.Shell" (Windows Script Host), which Mono cannot
// activate: CreateShortcut(path) and the shortcut's TargetPath, Arguments, Description,
// IconLocation and Save(), the members GardenFiles calls. GardenFiles.Shell() falls back to it
// only where COM activation throws. A shortcut is kept as a small text file at the same path, one
// "Name=value" line per property, and is read back when CreateShortcut opens an existing path.
using System.IO;

namespace PowerDesktop {
internal sealed class WScriptShell {
  public WScriptShortcut CreateShortcut(string path) { return new WScriptShortcut(path); }
}

internal sealed class WScriptShortcut {
  readonly string file;
  public string TargetPath { get; set; } public string Arguments { get; set; } public string Description { get; set; } public string IconLocation { get; set; }

  internal WScriptShortcut(string path) {
    file=path; TargetPath=Arguments=Description=IconLocation="";
    // Unknown lines (or a file that is no stand-in shortcut) leave the properties empty.
    if(File.Exists(file)) foreach(var line in File.ReadAllLines(file)) { int at=line.IndexOf('='); var property=at>0?GetType().GetProperty(line.Substring(0,at)):null; if(property!=null)property.SetValue(this,line.Substring(at+1)); }
  }

  public void Save() { File.WriteAllLines(file, new[] { "TargetPath="+TargetPath, "Arguments="+Arguments, "Description="+Description, "IconLocation="+IconLocation }); }
}
}
