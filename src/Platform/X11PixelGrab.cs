using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// Window and screen pixels over an X connection of their own, so that large image transfers
    /// never hold up X11Behaviour's lock. A window is read through XComposite where the server has
    /// it, so covered windows still give their own pixels and a minimised one its last picture;
    /// otherwise with XGetImage on the window. X11WindowThumbnail and Capture.ScreenGrab hand on
    /// to this class.
    /// </summary>
    public static class X11PixelGrab
    {
        private const string LibX11 = "libX11.so.6";
        private const string LibXcomposite = "libXcomposite.so.1";
        private const string LibXfixes = "libXfixes.so.3";
        private const int ZPixmap = 2, IsViewable = 2, CompositeRedirectAutomatic = 0;

        /// <summary>Every use of _display and the tables below happens under this lock.</summary>
        private static readonly object _gate = new();
        private static nint _display;
        private static int _composite = -1, _fixes = -1;   // -1 unknown, 0 absent, 1 present
        private static readonly HashSet<nint> _redirected = new();
        /// <summary>
        /// The last pixmap named for each window, with the window's size then. A named pixmap
        /// outlives the window's unmapping, which is how a minimised window still has a picture.
        /// </summary>
        private static readonly Dictionary<nint, (nint Pixmap, int W, int H, int Border)> _pixmaps = new();

        [StructLayout(LayoutKind.Sequential)]
        private struct XWindowAttributes
        {
            public int x, y, width, height, border_width, depth;
            public nint visual, root;
            public int @class, bit_gravity, win_gravity, backing_store;
            public nint backing_planes, backing_pixel;
            public int save_under;
            public nint colormap;
            public int map_installed, map_state;
            public nint all_event_masks, your_event_mask, do_not_propagate_mask;
            public int override_redirect;
            public nint screen;
        }

        /// <summary>The leading fields of Xlib's XImage, up to the ones read here.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XImageHead
        {
            public int width, height, xoffset, format;
            public nint data;
            public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XFixesCursorImage
        {
            public short x, y;
            public ushort width, height, xhot, yhot;
            public nuint cursor_serial;
            public nint pixels;
        }

        [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
        [DllImport(LibX11)] private static extern int XCloseDisplay(nint d);
        [DllImport(LibX11)] private static extern int XDefaultScreen(nint d);
        [DllImport(LibX11)] private static extern nint XRootWindow(nint d, int s);
        [DllImport(LibX11)] private static extern int XDisplayWidth(nint d, int s);
        [DllImport(LibX11)] private static extern int XDisplayHeight(nint d, int s);
        [DllImport(LibX11)] private static extern int XFree(nint p);
        [DllImport(LibX11)] private static extern int XFreePixmap(nint d, nint pixmap);
        [DllImport(LibX11)] private static extern int XGetWindowAttributes(nint d, nint w, out XWindowAttributes attrs);
        [DllImport(LibX11)] private static extern int XDestroyImage(nint image);

        [DllImport(LibX11)]
        private static extern nint XGetImage(nint d, nint drawable, int x, int y, uint w, uint h, nuint planes, int format);

        [DllImport(LibXcomposite)] private static extern bool XCompositeQueryExtension(nint d, out int ev, out int err);
        [DllImport(LibXcomposite)] private static extern int XCompositeQueryVersion(nint d, ref int major, ref int minor);
        [DllImport(LibXcomposite)] private static extern void XCompositeRedirectWindow(nint d, nint w, int update);
        [DllImport(LibXcomposite)] private static extern nint XCompositeNameWindowPixmap(nint d, nint w);

        [DllImport(LibXfixes)] private static extern bool XFixesQueryExtension(nint d, out int ev, out int err);
        [DllImport(LibXfixes)] private static extern nint XFixesGetCursorImage(nint d);

        /// <summary>The window's current picture scaled to fit a size x size square, aspect kept.</summary>
        public static (byte[] bgra, int w, int h)? GrabWindow(nint id, int size)
        {
            var f = Window(id, 0, 0, 0, 0, size, size, fit: true);
            return f is null ? null : (f.Bgra, f.Width, f.Height);
        }

        /// <summary>Closes the connection; the server then drops its pixmaps and redirections.</summary>
        public static void Shutdown()
        {
            lock (_gate)
            {
                if (_display != nint.Zero) XCloseDisplay(_display);
                _display = nint.Zero;
                _composite = _fixes = -1;
                _redirected.Clear();
                _pixmaps.Clear();
            }
        }

        /// <summary>
        /// A window's picture, cropped to (cx, cy, cw, ch) in window pixels (a zero width or height
        /// means the whole window) and scaled to ow x oh, or to fit inside it when fit is set.
        /// </summary>
        internal static ThumbnailFrame? Window(nint win, double cx, double cy, double cw, double ch, int ow, int oh, bool fit)
        {
            lock (_gate)
            {
                if (win == nint.Zero || ow <= 0 || oh <= 0 || !Open()) return null;
                if (XGetWindowAttributes(_display, win, out var a) == 0)
                {
                    // The window is gone: let go of what was kept for it.
                    if (_pixmaps.Remove(win, out var old)) XFreePixmap(_display, old.Pixmap);
                    _redirected.Remove(win);
                    return null;
                }
                bool live = a.map_state == IsViewable;
                nint drawable = win;
                int sw = a.width, sh = a.height, border = 0;
                if (HasComposite())
                {
                    if (live)
                    {
                        // Automatic redirection leaves the window drawn on screen as before and gives
                        // it a pixmap of its own that windows above it do not paint over. The server
                        // refuses a second redirection from the same client, hence the set.
                        if (_redirected.Add(win)) XCompositeRedirectWindow(_display, win, CompositeRedirectAutomatic);
                        // A resize or a remap gives the window a new pixmap, so it is named afresh
                        // on every grab. One named while the window was being unmapped holds
                        // nothing, so the last good one is kept until the new one reads.
                        var fresh = XCompositeNameWindowPixmap(_display, win);
                        if (Read(fresh, a.border_width, a.border_width, 1, 1) is null)
                        {
                            XFreePixmap(_display, fresh);
                            live = false;
                        }
                        else
                        {
                            if (_pixmaps.Remove(win, out var old)) XFreePixmap(_display, old.Pixmap);
                            _pixmaps[win] = (fresh, sw, sh, a.border_width);
                        }
                    }
                    if (!_pixmaps.TryGetValue(win, out var kept)) return null;
                    // The pixmap covers the border too, so the window's own pixels start inside it.
                    (drawable, sw, sh, border) = kept;
                }
                else if (!live) return null;   // XGetImage of an unmapped window has nothing to give

                int x = 0, y = 0, w = sw, h = sh;
                if (cw > 0 && ch > 0)
                {
                    // A pan that overshoots after the window shrank is pulled back inside it.
                    w = Math.Clamp((int)Math.Round(cw), 1, sw);
                    h = Math.Clamp((int)Math.Round(ch), 1, sh);
                    x = Math.Clamp((int)Math.Round(cx), 0, sw - w);
                    y = Math.Clamp((int)Math.Round(cy), 0, sh - h);
                }
                if (w <= 0 || h <= 0) return null;
                var px = Read(drawable, x + border, y + border, w, h);
                if (px is null) return null;
                if (fit)
                {
                    double s = Math.Min((double)ow / w, (double)oh / h);
                    ow = Math.Max(1, (int)Math.Round(w * s));
                    oh = Math.Max(1, (int)Math.Round(h * s));
                }
                return new ThumbnailFrame(ow, oh, Scale(px, w, h, ow, oh), sw, sh, live);
            }
        }

        /// <summary>Size of the root window, which spans every monitor; (0, 0) without a display.</summary>
        internal static (int w, int h) ScreenSize()
        {
            lock (_gate)
            {
                if (!Open()) return (0, 0);
                int s = XDefaultScreen(_display);
                return (XDisplayWidth(_display, s), XDisplayHeight(_display, s));
            }
        }

        /// <summary>
        /// A rectangle of the root window as BGRA, with the mouse pointer drawn in when asked
        /// (XGetImage never includes it); null when the server gives no 32-bit picture.
        /// </summary>
        internal static byte[]? Screen(int x, int y, int w, int h, bool pointer)
        {
            lock (_gate)
            {
                if (!Open()) return null;
                var px = Read(XRootWindow(_display, XDefaultScreen(_display)), x, y, w, h);
                if (px != null && pointer) DrawPointer(px, x, y, w, h);
                return px;
            }
        }

        private static bool Open()
        {
            // A failed open leaves _display at zero, so the next call tries again.
            if (_display != nint.Zero) return true;
            try { _display = XOpenDisplay(nint.Zero); }
            catch { _display = nint.Zero; }
            return _display != nint.Zero;
        }

        private static bool HasComposite()
        {
            if (_composite < 0)
            {
                // NameWindowPixmap arrived in Composite 0.2.
                int major = 0, minor = 4;
                try
                {
                    _composite = XCompositeQueryExtension(_display, out _, out _)
                        && XCompositeQueryVersion(_display, ref major, ref minor) != 0
                        && (major > 0 || minor >= 2) ? 1 : 0;
                }
                catch { _composite = 0; }   // libXcomposite not installed
            }
            return _composite == 1;
        }

        /// <summary>Reads a rectangle of a drawable; only the 32-bit little-endian layout is taken.</summary>
        private static byte[]? Read(nint drawable, int x, int y, int w, int h)
        {
            nint img = XGetImage(_display, drawable, x, y, (uint)w, (uint)h, nuint.MaxValue, ZPixmap);
            if (img == nint.Zero) return null;
            try
            {
                var head = Marshal.PtrToStructure<XImageHead>(img);
                if (head.bits_per_pixel != 32 || head.byte_order != 0) return null;
                var px = new byte[w * h * 4];
                for (int r = 0; r < h; r++)
                    Marshal.Copy(head.data + r * head.bytes_per_line, px, r * w * 4, w * 4);
                // The fourth byte is padding (or a window's own alpha); the picture is opaque.
                for (int i = 3; i < px.Length; i += 4) px[i] = 255;
                return px;
            }
            finally { XDestroyImage(img); }
        }

        private static void DrawPointer(byte[] px, int x0, int y0, int w, int h)
        {
            if (_fixes < 0)
                try { _fixes = XFixesQueryExtension(_display, out _, out _) ? 1 : 0; }
                catch { _fixes = 0; }
            if (_fixes != 1) return;
            nint p = XFixesGetCursorImage(_display);
            if (p == nint.Zero) return;
            try
            {
                var c = Marshal.PtrToStructure<XFixesCursorImage>(p);
                // x, y is the hotspot on the screen.
                int left = c.x - c.xhot - x0, top = c.y - c.yhot - y0;
                for (int j = 0; j < c.height; j++)
                    for (int i = 0; i < c.width; i++)
                    {
                        int dx = left + i, dy = top + j;
                        if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                        // Each pixel is a C long holding premultiplied ARGB in its low 32 bits.
                        uint argb = (uint)Marshal.ReadIntPtr(c.pixels, (j * c.width + i) * nint.Size);
                        uint keep = 255 - (argb >> 24);
                        int o = (dy * w + dx) * 4;
                        for (int k = 0; k < 3; k++)
                            px[o + k] = (byte)Math.Min(255, ((argb >> (8 * k)) & 0xff) + px[o + k] * keep / 255);
                    }
            }
            finally { XFree(p); }
        }

        /// <summary>Box-filter scale: each output pixel averages the source pixels it covers.</summary>
        private static byte[] Scale(byte[] src, int sw, int sh, int dw, int dh)
        {
            if (sw == dw && sh == dh) return src;
            var dst = new byte[dw * dh * 4];
            for (int y = 0; y < dh; y++)
            {
                int y0 = (int)((long)y * sh / dh), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * sh / dh));
                for (int x = 0; x < dw; x++)
                {
                    int x0 = (int)((long)x * sw / dw), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * sw / dw));
                    long b = 0, g = 0, r = 0, n = (long)(x1 - x0) * (y1 - y0);
                    for (int j = y0; j < y1; j++)
                        for (int i = (j * sw + x0) * 4, e = (j * sw + x1) * 4; i < e; i += 4)
                        { b += src[i]; g += src[i + 1]; r += src[i + 2]; }
                    int o = (y * dw + x) * 4;
                    dst[o] = (byte)(b / n); dst[o + 1] = (byte)(g / n); dst[o + 2] = (byte)(r / n); dst[o + 3] = 255;
                }
            }
            return dst;
        }
    }
}
