/* Stand-in for the Windows API (user32, gdi32, kernel32, shell32, oleacc) under Mono on Linux.
 * Each entry point the programs import is exported here as a plain stand-in that does nothing
 * and returns a neutral success value; the programs' App.config maps the Windows DLL names to
 * this library with <dllmap ... os="!windows"/>, which Windows ignores. A layered window drawn
 * through UpdateLayeredWindow therefore shows nothing on X11; the frames are still computed. */
#include <stdint.h>
#include <string.h>
#include <dlfcn.h>

typedef intptr_t H;
#define API __attribute__((visibility("default")))

/* user32: layered drawing, DPI, focus and window queries */
API int UpdateLayeredWindow(H w, H dc, void *dst, void *size, H src, void *origin, unsigned key, void *blend, unsigned flags) { return 1; }
API H GetDC(H w) { return 1; }
API int ReleaseDC(H w, H dc) { return 1; }
API int SetProcessDPIAware(void) { return 1; }
API int SetProcessDpiAwarenessContext(H context) { return 1; }
API int DestroyIcon(H icon) { return 1; }
API H WindowFromPoint(int64_t point) { return 0; }
API H GetForegroundWindow(void) { return 0; }
API H GetActiveWindow(void) { return 0; }
API int GetWindowLong(H w, int index) { return 0; }
API int GetWindowLongW(H w, int index) { return 0; }
API int GetWindowRect(H w, int *rect) { memset(rect, 0, 4 * sizeof(int)); return 1; }
API H SendMessage(H w, unsigned msg, H wp, H lp) { return 0; }
API H SendMessageW(H w, unsigned msg, H wp, H lp) { return 0; }
API int PostMessage(H w, unsigned msg, H wp, H lp) { return 1; }
API int PostMessageW(H w, unsigned msg, H wp, H lp) { return 1; }
API int EnumWindows(void *callback, H value) { return 1; }
API unsigned GetWindowThreadProcessId(H w, unsigned *process) { if (process) *process = 0; return 0; }
API H GetThreadDesktop(unsigned thread) { return 1; }
API int GetUserObjectInformation(H obj, int index, void *info, unsigned length, unsigned *needed) { if (needed) *needed = 0; return 0; }
API int GetUserObjectInformationW(H obj, int index, void *info, unsigned length, unsigned *needed) { if (needed) *needed = 0; return 0; }
API H SetWindowsHookEx(int id, void *callback, H module, unsigned thread) { return 1; }
API H SetWindowsHookExW(int id, void *callback, H module, unsigned thread) { return 1; }
API int UnhookWindowsHookEx(H hook) { return 1; }
API H CallNextHookEx(H hook, int code, H w, H l) { return 0; }
API int ClientToScreen(H w, void *point) { return 1; }
API int IsChild(H parent, H w) { return 0; }

/* gdi32: the memory DC around UpdateLayeredWindow */
API H CreateCompatibleDC(H dc) { return 1; }
API int DeleteDC(H dc) { return 1; }
API H SelectObject(H dc, H obj) { return 1; }
/* Under Mono, Bitmap.GetHbitmap hands out a libgdiplus image clone as the HBITMAP; release it
 * here as Windows would, or the pet leaks one frame per draw. */
API int DeleteObject(H obj) {
    static int (*dispose)(H) = 0;
    if (!dispose) dispose = (int (*)(H))dlsym(RTLD_DEFAULT, "GdipDisposeImage");
    if (dispose && obj > 1) dispose(obj);
    return 1;
}

/* kernel32 */
API unsigned GetCurrentThreadId(void) { return 1; }
API H GetModuleHandle(const void *name) { return 1; }
API H GetModuleHandleW(const void *name) { return 1; }

/* shell32: no shell icons, item paths or change notices here */
API H SHGetFileInfo(const void *path, unsigned attributes, void *info, unsigned size, unsigned flags) { return 0; }
API H SHGetFileInfoW(const void *path, unsigned attributes, void *info, unsigned size, unsigned flags) { return 0; }
API int SHGetPathFromIDListW(const void *list, uint16_t *path) { if (path) path[0] = 0; return 0; }
API void SHChangeNotify(int change, unsigned flags, const void *item1, const void *item2) { }

/* oleacc: no accessible object under the pointer (E_FAIL) */
API int AccessibleObjectFromPoint(int64_t point, void **accessible, void *child) { if (accessible) *accessible = 0; return (int)0x80004005u; }
