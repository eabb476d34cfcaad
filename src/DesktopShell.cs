using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace PowerDesktop {
/// <summary>
/// The desktop's own icon view, reached through the shell: ShellWindows finds the desktop window,
/// its top-level browser gives the active view, and the view's IFolderView lists the items.
/// Outside Windows there is no shell, so it stays without a view: no window, no entries.
/// </summary>
internal sealed class DesktopShell : IDisposable {
  // Only the methods called are declared; _VtblGapN_M skips M slots of the real vtable.
  [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
  interface IShellWindows { void _VtblGap1_8(); [return: MarshalAs(UnmanagedType.IDispatch)] object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object location, [MarshalAs(UnmanagedType.Struct)] ref object root, int kind, out int hwnd, int options); }
  [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IServiceProvider { [return: MarshalAs(UnmanagedType.IUnknown)] object QueryService(ref Guid service, ref Guid id); }
  [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellBrowser { void _VtblGap1_12(); IShellView QueryActiveShellView(); }
  [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellView { IntPtr GetWindow(); }
  [ComImport, Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IFolderView { void _VtblGap1_3(); IntPtr Item(int index); int ItemCount(int flags); void _VtblGap2_3(); Point GetItemPosition(IntPtr child); }
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern void SHChangeNotify(int change, int flags, string path, IntPtr unused);
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool SHGetPathFromIDListW(IntPtr list, StringBuilder path);
  [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hwnd, ref Point point);
  [DllImport("user32.dll")] static extern bool IsChild(IntPtr parent, IntPtr hwnd);

  IFolderView view;
  /// <summary>The view window (SHELLDLL_DefView); the icon list (SysListView32) is its child.</summary>
  internal readonly IntPtr ViewWindow;

  internal DesktopShell() {
    if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return;
    var windows=(IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
    // CSIDL_DESKTOP (0) as location, SWC_DESKTOP (8), SWFO_NEEDDISPATCH (1). No desktop window means no view.
    object location=0, root=null; int hwnd;
    var desktop=(IServiceProvider)windows.FindWindowSW(ref location, ref root, 8, out hwnd, 1); Marshal.ReleaseComObject(windows);
    if(desktop==null)return;
    Guid service=new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837"), id=typeof(IShellBrowser).GUID; // SID_STopLevelBrowser
    var shellView=((IShellBrowser)desktop.QueryService(ref service, ref id)).QueryActiveShellView();
    ViewWindow=shellView.GetWindow(); view=(IFolderView)shellView;
  }

  internal bool ContainsWindow(IntPtr hwnd) { return ViewWindow!=IntPtr.Zero && hwnd!=IntPtr.Zero && (hwnd==ViewWindow || IsChild(ViewWindow, hwnd)); }

  /// <summary>
  /// Items with a file-system path; flags are SVGIO flags (2 = SVGIO_ALLVIEW, every item in view order).
  /// The desktop is the namespace root, so each child id is also an absolute id.
  /// </summary>
  internal IEnumerable<DesktopEntry> Entries(int flags = 2) {
    var entries=new List<DesktopEntry>(); if(view==null)return entries;
    for(int i=0, n=view.ItemCount(flags); i<n; i++) { IntPtr child=view.Item(i); var path=new StringBuilder(260);
      try { if(SHGetPathFromIDListW(child, path))entries.Add(new DesktopEntry(path.ToString(), i)); } finally { Marshal.FreeCoTaskMem(child); } }
    return entries;
  }

  /// <summary>The item's position in the view, moved to screen coordinates.</summary>
  internal Point ScreenPosition(DesktopEntry entry) {
    IntPtr child=view.Item(entry.Index);
    try { var point=view.GetItemPosition(child); ClientToScreen(ViewWindow, ref point); return point; } finally { Marshal.FreeCoTaskMem(child); }
  }

  // SHCNE_UPDATEITEM, SHCNE_CREATE and SHCNE_DELETE with SHCNF_PATHW (5), so the view re-reads the file.
  internal void Refresh(string path) { SHChangeNotify(0x2000, 5, path, IntPtr.Zero); }
  internal static void Created(string path) { SHChangeNotify(0x2, 5, path, IntPtr.Zero); }
  internal static void Removed(string path) { SHChangeNotify(0x4, 5, path, IntPtr.Zero); }

  public void Dispose() { if(view!=null)Marshal.ReleaseComObject(view); view=null; }
}

internal sealed class DesktopEntry {
  internal readonly string Path; internal readonly int Index;
  internal DesktopEntry(string path, int index) { Path=path; Index=index; }
}
}
