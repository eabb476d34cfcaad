/*
 * Installs a system-wide low-level mouse hook and turns left clicks on desktop-shell items into
 * open requests. The hook callback only updates the gesture and posts work to the owner form's
 * thread. On press, Arm reads the accessible name under the pointer and stores a matching shell
 * entry as the candidate, tagged with the press number. On an accepted release, the posted check
 * opens that candidate only if it is still current and the pointer is over the shell.
 */
using Accessibility;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PowerDesktop {
    internal sealed class GardenClickMonitor : IDisposable {
        [StructLayout(LayoutKind.Sequential)] private struct MouseInfo { internal Point Point; internal uint MouseData, Flags, Time; internal UIntPtr Extra; }
        private delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc callback, IntPtr module, uint thread);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
        [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromPoint(Point point, [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible, [MarshalAs(UnmanagedType.Struct)] out object child);

        private readonly DesktopShell shell;
        private readonly Form owner;
        private readonly Action<string> open;
        private readonly Action<string> log;
        private readonly Func<string, bool> owned;
        private readonly GardenClickGesture gesture = new GardenClickGesture();
        /// <summary>
        /// Kept in a field so the delegate given to native code stays reachable while the hook is
        /// installed; if it were collected, the native callback would fail.
        /// </summary>
        private readonly HookProc callback;
        private IntPtr hook;
        private string candidate;
        /// <summary>
        /// Press number that Arm last ran for. The release check compares against it so a candidate
        /// from an earlier press is never opened.
        /// </summary>
        private int candidateSequence;

        internal GardenClickMonitor(DesktopShell desktop, Form form, Func<string, bool> owns, Action<string> onClick, Action<string> logger) {
            shell = desktop; owner = form; owned = owns; open = onClick; log = logger;
            callback = Mouse;
            // Hook type 14 is the low-level mouse hook, and thread 0 makes it see input from every
            // thread.
            hook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private IntPtr Mouse(int code, IntPtr message, IntPtr data) {
            if (code >= 0) {
                var payload = (MouseInfo)Marshal.PtrToStructure(data, typeof(MouseInfo));
                var point = payload.Point;
                int value = message.ToInt32();
                if (value == 0x201) { gesture.Press(point); int sequence = gesture.Sequence; Post(() => Arm(point, sequence)); }
                else if (value == 0x200) gesture.Move(point);
                else if (value == 0x202) { bool accepted = gesture.Release(point); int sequence = gesture.Sequence; if (accepted) Post(() => { if (candidateSequence == sequence && candidate != null && shell.ContainsWindow(WindowFromPoint(point)) && owned.Invoke(candidate)) { log("plant-click " + Path.GetFileName(candidate)); open(candidate); } }); }
            }
            // Always passes the message on, so clicks still reach their windows.
            return CallNextHookEx(hook, code, message, data);
        }

        /// <summary>
        /// Queues work on the form's thread, keeping accessibility and shell calls out of the hook
        /// callback. Errors are logged, and if BeginInvoke throws InvalidOperationException the
        /// action is dropped.
        /// </summary>
        private void Post(Action action) { try { owner.BeginInvoke((Action)(() => { try { action(); } catch (Exception error) { log("plant-click error=" + error.Message); } })); } catch (InvalidOperationException) { } }

        private void Arm(Point point, int sequence) {
            candidate = null; candidateSequence = sequence;
            if (!shell.ContainsWindow(WindowFromPoint(point))) return;
            IAccessible accessible; object child;
            if (AccessibleObjectFromPoint(point, out accessible, out child) != 0 || accessible == null) return;
            // Only names that start with the fixed prefix count. A name may match an entry's file
            // name with or without its extension.
            try { string name = accessible.get_accName(child); if (string.IsNullOrEmpty(name) || !name.StartsWith("帕瓦菜园-", StringComparison.Ordinal)) return; var e = shell.Entries().FirstOrDefault(x => Path.GetFileName(x.Path) == name || Path.GetFileNameWithoutExtension(x.Path) == name); if (e != null && owned(e.Path)) candidate = e.Path; }
            catch { } finally { Marshal.ReleaseComObject(accessible); }
        }
        public void Dispose() { if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
    }
}
