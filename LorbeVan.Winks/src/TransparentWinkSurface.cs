/*
 * Shows a caller-supplied bitmap in place of a control by drawing it into a layered, click-through
 * child window of the control's top-level window. The constructor creates that window and gives
 * the control an empty region, so the control's own window shows nothing. Each Draw copies the
 * bitmap to premultiplied ARGB, moves the surface over the control's current screen rectangle and
 * updates it with UpdateLayeredWindow. Finish and Dispose hide the surface and stop later draws.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorbeVan.Winks {
    internal class TransparentWinkSurface : NativeWindow, IDisposable {
        private struct POINT { public int X; public int Y; public POINT(int x,int y){X=x;Y=y;} }
        private struct SIZE { public int W; public int H; public SIZE(int w,int h){W=w;H=h;} }
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct BLEND { public byte Op; public byte Flags; public byte Alpha; public byte Format; }
        private struct RECT { public int L; public int T; public int R; public int B; }
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRectRgn(int l,int t,int r,int b);
        [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr h, IntPtr region, bool redraw);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr screen, ref POINT dest, ref SIZE size, IntPtr source, ref POINT origin, uint key, ref BLEND blend, uint flags);

        private readonly Control source;
        /// <summary>
        /// Top-level ancestor (GetAncestor flag 2, GA_ROOT): it is the parent of the surface, and
        /// when it is minimized or hidden the surface is hidden too.
        /// </summary>
        private IntPtr root;
        private bool ended;

        public TransparentWinkSurface(Control control) {
            source = control;
            root = GetAncestor(control.Handle, 2);
            // WS_EX_NOACTIVATE, WS_EX_LAYERED and WS_EX_TRANSPARENT mean no focus, pixels only
            // from UpdateLayeredWindow, and mouse input passing through. Draw later sets the real
            // position and size in place of 1x1.
            var cp = new CreateParams {
                Caption = "LorbeVan wink surface",
                ClassName = null,
                Parent = root,
                Style = unchecked((int)0x40000000), // WS_CHILD
                ExStyle = 0x08000000 | 0x00080000 | 0x00000020,
                X = 0, Y = 0, Width = 1, Height = 1
            };
            CreateHandle(cp);
            IntPtr empty = CreateRectRgn(0, 0, 0, 0);
            // The system owns the region only once SetWindowRgn succeeds, so it is deleted here
            // only on failure.
            if (SetWindowRgn(control.Handle, empty, true) == 0) DeleteObject(empty);
        }

        public void Draw(Bitmap original) {
            if (ended || Handle == IntPtr.Zero || source.IsDisposed) return;
            if (IsIconic(root) || !IsWindowVisible(root)) { ShowWindow(Handle, 0); return; }
            RECT wr; if (!GetWindowRect(source.Handle, out wr)) return;
            var clientTopLeft = new POINT(0, 0);
            ClientToScreen(root, ref clientTopLeft);
            // SourceCopy copies the original's alpha as is instead of blending it over the empty
            // bitmap.
            using (var bmp = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppPArgb)) {
                using (var g = Graphics.FromImage(bmp)) {
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImageUnscaled(original, 0, 0);
                }
                IntPtr screenDc = GetDC(IntPtr.Zero), memDc = CreateCompatibleDC(screenDc);
                IntPtr hBmp = bmp.GetHbitmap(Color.FromArgb(0)), old = SelectObject(memDc, hBmp);
                try {
                    // Screen position minus the root's client origin: a control at screen (300,
                    // 200) with the client area at (100, 50) gives (200, 150).
                    var pos = new POINT(wr.L - clientTopLeft.X, wr.T - clientTopLeft.Y);
                    var size = new SIZE(bmp.Width, bmp.Height);
                    var origin = new POINT(0, 0);
                    // Format 1 (AC_SRC_ALPHA) with constant alpha 255 lets the bitmap's per-pixel
                    // alpha alone set transparency.
                    var blend = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
                    SetWindowPos(Handle, IntPtr.Zero, pos.X, pos.Y, size.W, size.H, 0x0010);
                    // Flag 2 is ULW_ALPHA; a failure throws, and the finally block still frees the
                    // GDI objects.
                    if (!UpdateLayeredWindow(Handle, screenDc, ref pos, ref size, memDc, ref origin, 0, ref blend, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    ShowWindow(Handle, 4);
                } finally {
                    // The old bitmap is reselected first, since GDI cannot delete a bitmap still
                    // selected into a DC.
                    SelectObject(memDc, old); DeleteObject(hBmp); DeleteDC(memDc); ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }
        /// <summary>
        /// Hides the surface but leaves the source control's empty region in place.
        /// </summary>
        public void Finish() { ended = true; if (Handle != IntPtr.Zero) ShowWindow(Handle, 0); }
        public void Dispose() { Finish(); if (Handle != IntPtr.Zero) DestroyHandle(); }
    }
}
