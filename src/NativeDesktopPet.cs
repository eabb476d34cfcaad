/*
 * Checks the walk and jump animations of a Sprites set and wraps the Win32 calls that draw and
 * verify a layered pet window. MovementSpriteTests reads frames both from Sprites.Items and
 * through Sprites.Frame. It compares the returned cache keys and Bitmap instances to prove frame
 * timing, mirroring, loop seams and which jump poses appear while moving. Native draws a bitmap
 * with per-pixel alpha through UpdateLayeredWindow and sets process DPI awareness. Its CheckWindow
 * confirms a drawn window's position and extended styles, and that hit-testing passes through
 * transparent pixels but not opaque ones.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
namespace PowerDesktop
{
    internal static class MovementSpriteTests
    {
        internal static string Run(Sprites sprites)
        {
            // Both walk directions must have twelve frames of 75 ms each, a 900 ms cycle, and each
            // left frame must mirror its right counterpart.
            Animation right = sprites.Items["walk-right"], left = sprites.Items["walk-left"];
            Require(right.Frames.Length == 12 && left.Frames.Length == 12, "Walking must use all twelve poses including the in-between frames.");
            int checks = 0;
            for (int i = 0; i < 12; i++)
            {
                Require(right.Durations[i] == 75 && left.Durations[i] == 75, "Walk cadence must be twelve equal 75ms frames.");
                checks++;
                SpriteMirrorTests.AssertMirrored(right.Frames[i], left.Frames[i]);
                checks++;
                // The lowest opaque row of every walk frame must sit within 1 px of row 195 so the
                // feet do not bob.
                Require(Math.Abs(BottomOpaque(right.Frames[i]) - 195) <= 1, "Walk feet drift from the planted baseline.");
                checks++;
                // Adjacent frames are compared with wraparound, so (i + 1) % 12 also compares
                // frame 11 against frame 0.
                Require(!SamePixels(right.Frames[i], right.Frames[(i + 1) % 12]), "Walk contains duplicate adjacent poses, including the loop seam.");
                checks++;
                foreach (string state in new[] { "walk-right", "walk-left" })
                {
                    // Worked example: for i = 2 the sample time is (150 + 37.5) / 1000 = 0.1875 s,
                    // the middle of frame 2. Adding 0.9 s must give the same key and the same
                    // cached Bitmap instance.
                    double time = (i * 75 + 37.5) / 1000.0;
                    Bitmap first = sprites.Frame(state, time, 0, 1.0, out string key), repeat = sprites.Frame(state, time + 0.9, 0, 1.0, out string repeatKey);
                    Require(key.StartsWith(state + ":" + i + ":"), "Walking skipped an in-between frame.");
                    Require(key == repeatKey && ReferenceEquals(first, repeat), "Walk no longer loops every 900ms.");
                    // These samples fall 1 ms either side of each 75 ms boundary. For i = 1, 0.149
                    // s must be in frame 1 and 0.151 s in frame 2.
                    sprites.Frame(state, (i * 75 + 74) / 1000.0, 0, 1.0, out string endKey);
                    sprites.Frame(state, (i * 75 + 76) / 1000.0, 0, 1.0, out string nextKey);
                    Require(endKey.StartsWith(state + ":" + i + ":") && nextKey.StartsWith(state + ":" + ((i + 1) % 12) + ":"), "Walk changed frames before or after its equal cadence boundary.");
                    checks += 3;
                }
            }
            foreach (string state in new[] { "walk-right", "walk-left" })
            {
                // At the seam, 0.899 s must still be frame 11 and 0.900 s must already be frame 0,
                // so the loop neither pauses nor drops its last frame.
                sprites.Frame(state, 0.899, 0, 1.0, out string before);
                sprites.Frame(state, 0.900, 0, 1.0, out string seam);
                Require(before.StartsWith(state + ":11:") && seam.StartsWith(state + ":0:"), "Walk cycle has a pause or a missing final in-between frame at its seam.");
                checks++;
            }
            foreach (double scale in new[] { 0.75, 1.0, 1.5, 2.0 })
            {
                // The "jump" frame at time 0 is the reference for every moving jump sample. The
                // overload with a progress argument, here given time progress * 8.0, must return
                // this exact key and instance for jump and cross-jump at every sampled progress,
                // including 0 and 1.
                Bitmap planted = sprites.Frame("jump", 0, 0, scale, out string takeoff);
                foreach (string state in new[] { "jump", "cross-jump" })
                    foreach (double progress in new[] { 0.0, 0.1, 0.3, 0.6, 0.79, 0.92, 0.999, 1.0 })
                    {
                        Bitmap airborne = sprites.Frame(state, progress * 8.0, 0, scale, progress, out string airKey);
                        Require(airKey == takeoff && ReferenceEquals(planted, airborne), "Moving jump selected a planted takeoff or landing frame.");
                        checks++;
                    }
                // The stationary poses must come from distinct jump frames: ready from frame 0,
                // contact at 0.05 s from frame 3 and settled landing at 0.20 s from frame 4. None
                // of them may share the airborne cache key.
                Bitmap anticipation = sprites.Frame("jump-ready", 0, 0, scale, out string readyKey);
                sprites.Frame("jump-land", 0.05, 0, scale, out string contactKey);
                Bitmap landing = sprites.Frame("jump-land", 0.20, 0, scale, out string landKey);
                Require(readyKey.StartsWith("jump:0:") && contactKey.StartsWith("jump:3:") && landKey.StartsWith("jump:4:"), "Stationary anticipation/landing poses lost their registration.");
                Require(readyKey != takeoff && contactKey != takeoff && landKey != takeoff, "Airborne and planted frames share a renderer cache entry.");
                checks++;
                // The airborne frame and the settled landing frame must end on the same bottom row
                // within max(1, scale) px, so the art adds no vertical offset of its own.
                Require(Math.Abs(BottomOpaque(planted) - BottomOpaque(landing)) <= Math.Max(1, scale), "Airborne art adds a second vertical offset to the brain flight path and pops at landing.");
                checks++;
            }
            return "PASS: " + checks + " movement sprite checks; twelve distinct mirrored walk poses, equal 75ms cadence, 900ms loops and planted baselines, airborne-only moving jumps and separate stationary takeoff/landing frames.";
        }

        private static bool SamePixels(Bitmap a, Bitmap b)
        {
            // Compares over a's dimensions, pixel by pixel, and stops at the first ARGB
            // difference.
            for (int y = 0; y < a.Height; y++)
                for (int x = 0; x < a.Width; x++)
                    if (a.GetPixel(x, y).ToArgb() != b.GetPixel(x, y).ToArgb()) return false;
            return true;
        }

        private static int BottomOpaque(Bitmap frame)
        {
            // Scans rows from the bottom up and returns the first row holding a pixel with alpha
            // above 128. A fully transparent frame yields -1.
            for (int y = frame.Height - 1; y >= 0; y--)
                for (int x = 0; x < frame.Width; x++)
                    if (frame.GetPixel(x, y).A > 128) return y;
            return -1;
        }

        private static void Require(bool condition, string message)
        {
            // This Require keeps no count, so Run tallies its checks itself.
            if (!condition) throw new InvalidOperationException(message);
        }
    }

    internal static class Native
    {
        /// <summary>
        /// Standard Win32 message codes for left mouse button press and release.
        /// </summary>
        internal const uint WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// The sequential layout matches the Win32 POINT structure passed by reference to
        /// UpdateLayeredWindow and by value to WindowFromPoint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Point
        {
            public int X;
            public int Y;
            public Point(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Size
        {
            public int Width;
            public int Height;
            public Size(int w, int h) { Width = w; Height = h; }
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes in the same order as the Win32 BLENDFUNCTION structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Blend
        {
            public byte Op;
            public byte Flags;
            public byte Alpha;
            public byte Format;
        }

        /// <summary>
        /// SetLastError = true lets Draw read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr hwnd,
            IntPtr dc,
            ref Point dst,
            ref Size size,
            IntPtr src,
            ref Point origin,
            uint key,
            ref Blend blend,
            uint flags
        );

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        internal static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point point);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out Rect rect);
        internal static string CheckWindow(IntPtr window, Bitmap bitmap, int x, int y)
        {
            // The window rectangle must equal the bitmap placed at (x, y), with width and height
            // taken as Right - x and Bottom - y.
            if (!GetWindowRect(window, out Rect actual) || actual.Left != x || actual.Top != y ||
                actual.Right - x != bitmap.Width || actual.Bottom - y != bitmap.Height)
                throw new Exception("Window position/size verification failed.");
            // Index -20 is GWL_EXSTYLE, and 0x08080080 combines WS_EX_NOACTIVATE, WS_EX_LAYERED
            // and WS_EX_TOOLWINDOW. All three bits must be set.
            int style = GetWindowLong(window, -20);
            if ((style & 0x08080080) != 0x08080080) throw new Exception("Layered/tool/no-activation window styles missing.");
            // The top-left corner pixel is expected to be transparent, so a hit there means the
            // window catches clicks it should pass through.
            if (WindowFromPoint(new Point(x, y)) == window) throw new Exception("Transparent corner intercepts mouse.");
            bool hit = false;
            // Opaque pixels (alpha above 250) are sampled every third row and column until one
            // hit-tests to this window. Once the inner break sets hit, the outer condition ends
            // the row loop.
            for (int yy = 0; yy < bitmap.Height && !hit; yy += 3)
                for (int xx = 0; xx < bitmap.Width; xx += 3)
                    if (bitmap.GetPixel(xx, yy).A > 250)
                    {
                        hit = WindowFromPoint(new Point(x + xx, y + yy)) == window;
                        if (hit) break;
                    }
            if (!hit) throw new Exception("Opaque pet area did not receive pointer hit test.");
            return "PASS: native position, layered/no-activate styles, transparent click-through, opaque hit target.";
        }
        internal static void EnableDpi()
        {
            try
            {
                // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2. If that call returns false, or
                // the function is absent on older Windows, the system-wide SetProcessDPIAware is
                // used instead.
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
            }
            catch (EntryPointNotFoundException)
            {
            }

            SetProcessDPIAware();
        }

        internal static void Draw(IntPtr hwnd, Bitmap bitmap, int x, int y)
        {
            IntPtr screenDc = IntPtr.Zero;
            IntPtr memoryDc = IntPtr.Zero;
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;

            try
            {
                // UpdateLayeredWindow copies from a bitmap selected into a source DC, so a
                // compatible memory DC is created from the screen DC.
                screenDc = GetDC(IntPtr.Zero);
                memoryDc = CreateCompatibleDC(screenDc);

                // GetHbitmap creates a new GDI bitmap owned by this method, and the finally block
                // deletes it.
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                oldBitmap = SelectObject(memoryDc, hBitmap);

                Point location = new Point(x, y);
                Point source = new Point(0, 0);
                Size size = new Size(bitmap.Width, bitmap.Height);
                // A constant alpha of 255 leaves only the bitmap's per-pixel alpha in control of
                // transparency.
                Blend blend = new Blend
                {
                    Op = 0,      // AC_SRC_OVER
                    Flags = 0,
                    Alpha = 255,
                    Format = 1   // AC_SRC_ALPHA
                };

                const uint firstUse = 0x00000002; // ULW_ALPHA
                // Position and size are passed on every call, so each draw also moves the window
                // and resizes it to the bitmap.
                if (!UpdateLayeredWindow(
                    hwnd,
                    screenDc,
                    ref location,
                    ref size,
                    memoryDc,
                    ref source,
                    0,
                    ref blend,
                    firstUse))
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // The old bitmap is selected back first, because a GDI bitmap still selected into
                // a DC cannot be deleted. Each handle is then freed in reverse order of creation,
                // only if it was obtained.
                if (oldBitmap != IntPtr.Zero)
                    SelectObject(memoryDc, oldBitmap);

                if (hBitmap != IntPtr.Zero)
                    DeleteObject(hBitmap);

                if (memoryDc != IntPtr.Zero)
                    DeleteDC(memoryDc);

                if (screenDc != IntPtr.Zero)
                    ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        /// <summary>
        /// Mirrors the Win32 RECT structure, whose Right and Bottom edges are exclusive, so width
        /// and height come from plain subtraction.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }
    }
}
