/*
 * Base for borderless popup windows that show a per-pixel-alpha image over an owner form. A memory
 * DC holds a 32-bit top-down DIB section, and Pixels is a GDI+ Bitmap over the same bits. Whatever
 * a subclass draws in PaintLayer's callback is therefore what UpdateLayeredWindow puts on screen.
 * The handle is created on the first paint, and the window is shown without taking focus. Dispose
 * frees the window, the bitmap and the DC.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalriNia {
    internal abstract class LayeredChatWindow : NativeWindow, IDisposable {
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref DibHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int w, int h, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr desktop, ref Point position, ref Size size, IntPtr dc, ref Point origin, uint colorKey, ref Blend blend, uint flags);
        /// <summary>
        /// Styles for a layered, non-activating tool popup. Transparent is added only for
        /// click-through windows, so that mouse input passes beneath them.
        /// </summary>
        private const int Popup = unchecked((int)0x80000000);
        private const int Layered = 0x00080000;
        private const int Transparent = 0x00000020;
        private const int Topmost = 0x00000008;
        private const int ToolWindow = 0x00000080;
        private const int NoActivate = 0x08000000;
        private const int ShowNoActivate = 4;
        private const int HideWindow = 0;
        private const uint UseAlpha = 0x2;
        /// <summary>
        /// SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE, so SetTopmost changes only the z-order.
        /// </summary>
        private const uint KeepBoundsAndFocus = 0x0013;

        protected Bitmap Pixels { get; private set; }
        /// <summary>
        /// Lets ShowWindow run only when a hidden window is being shown, and makes Hide do nothing
        /// while already hidden.
        /// </summary>
        protected bool Showing { get; private set; }
        private readonly Form owner;
        private readonly bool clickThrough;
        private readonly IntPtr source = CreateCompatibleDC(IntPtr.Zero);
        private IntPtr bitmap;
        private IntPtr previous;

        protected LayeredChatWindow(Form owner, bool clickThrough) { this.owner = owner; this.clickThrough = clickThrough; }
        internal void Hide() { if (!Showing) return; ShowWindow(Handle, HideWindow); Showing = false; }
        internal void SetTopmost(bool enabled) {
            // -1 and -2 are HWND_TOPMOST and HWND_NOTOPMOST. Before the first paint there is no
            // handle, and creation takes the topmost style from owner.TopMost instead.
            if (Handle != IntPtr.Zero) SetWindowPos(Handle, new IntPtr(enabled ? -1 : -2), 0, 0, 0, 0, KeepBoundsAndFocus);
        }

        protected void PaintLayer(Rectangle bounds, Action<Graphics> paint) {
            if (bounds.Width <= 0 || bounds.Height <= 0 || !ResizePixels(bounds.Width, bounds.Height)) { Hide(); return; }
            // With the Popup style, Parent makes the form this window's owner, so it stays above
            // that form; ToolWindow keeps it off the taskbar.
            if (Handle == IntPtr.Zero) CreateHandle(new CreateParams {
                Parent = owner.Handle, Style = Popup, Caption = "",
                ExStyle = Layered | NoActivate | ToolWindow | (owner.TopMost ? Topmost : 0) | (clickThrough ? Transparent : 0)
            });
            // A same-sized bitmap is reused without clearing, so the callback draws over the
            // previous frame and must clear it itself if needed.
            using (var g = Graphics.FromImage(Pixels)) {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                paint(g);
            }
            var size = bounds.Size;
            var position = bounds.Location;
            var origin = Point.Empty;
            // PixelAlpha 1 is AC_SRC_ALPHA. With UseAlpha, each pixel blends by its own alpha,
            // which expects premultiplied colour as in Format32bppPArgb. bounds sets the window's
            // screen position and size.
            var blend = new Blend { Opacity = 255, PixelAlpha = 1 };
            if (!UpdateLayeredWindow(Handle, IntPtr.Zero, ref position, ref size, source, ref origin, 0, ref blend, UseAlpha)) {
                Hide();
                return;
            }
            if (!Showing) { ShowWindow(Handle, ShowNoActivate); Showing = true; }
        }

        private struct Blend { public byte Operation, Flags, Opacity, PixelAlpha; }
        private struct DibHeader {
            public uint Size; public int Width, Height; public ushort Planes, Bits;
            public uint Compression, ImageSize; public int HorizontalResolution, VerticalResolution;
            public uint Colors, ImportantColors;
        }

        private bool ResizePixels(int width, int height) {
            if (Pixels != null && Pixels.Width == width && Pixels.Height == height) return true;
            ReleasePixels();
            if (source == IntPtr.Zero) return false;
            // A 40-byte BITMAPINFOHEADER. Its negative height makes the rows top-down, which
            // matches the Bitmap wrapper's stride of width × 4 starting at the first row.
            var info = new DibHeader { Size = 40, Width = width, Height = -height, Planes = 1, Bits = 32 };
            bitmap = CreateDIBSection(source, ref info, 0, out IntPtr bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero) return false;
            // The DC's earlier bitmap is kept so it can be selected back before the DIB is
            // deleted.
            previous = SelectObject(source, bitmap);
            // This Bitmap only wraps the DIB memory and does not own it.
            Pixels = new Bitmap(width, height, width * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            return true;
        }
        private void ReleasePixels() {
            if (Pixels == null) return;
            // The wrapper is disposed before the DIB it points into is freed, and the DIB is
            // deselected before it is deleted.
            Pixels.Dispose();
            Pixels = null;
            SelectObject(source, previous);
            DeleteObject(bitmap);
        }
        public virtual void Dispose() {
            Hide();
            if (Handle != IntPtr.Zero) DestroyWindow(Handle);
            ReleasePixels();
            if (source != IntPtr.Zero) DeleteDC(source);
        }
    }
}
