/*
 * Locates an Avalonia window's on-screen rectangle in physical pixels and tests the pointer
 * position from X11Pointer against it. IsOver, IsWithin and DistanceOutside all build on
 * WindowRect, and each returns a neutral result when either position is unknown.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using System;

namespace ZaldeDor.Platform
{
    public static class PointerOver
    {
        // Window rect in physical pixels, using the X11 origin when available.
        // Returns physical top-left and size, or null. RenderScaling converts logical to physical px.
        public static (int x, int y, int w, int h)? WindowRect(Window w)
        {
            // The native handle is used as an X11 window id; if it cannot be read, the origin
            // falls back to Avalonia's Position.
            nint xid;
            try { xid = w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero; }
            catch { xid = IntPtr.Zero; }

            var origin = xid != IntPtr.Zero ? X11Pointer.GetWindowOrigin(xid) : null;
            int x = origin?.x ?? w.Position.X, y = origin?.y ?? w.Position.Y;
            double s = w.RenderScaling > 0 ? w.RenderScaling : 1;
            // Uses laid-out Bounds when available, else the requested Width, then scales to
            // physical pixels.
            int pw = (int)((w.Bounds.Width  > 0 ? w.Bounds.Width  : w.Width)  * s);
            int ph = (int)((w.Bounds.Height > 0 ? w.Bounds.Height : w.Height) * s);
            if (pw <= 0 || ph <= 0) return null;
            return (x, y, pw, ph);
        }

        public static bool IsOver(Window w)
        {
            var r = WindowRect(w); var p = X11Pointer.GetPosition();
            if (r == null || p == null) return false;
            // The edges count as inside, so a pointer exactly on the right or bottom edge still
            // matches.
            return p.Value.x >= r.Value.x && p.Value.x <= r.Value.x + r.Value.w
                && p.Value.y >= r.Value.y && p.Value.y <= r.Value.y + r.Value.h;
        }

        /// <summary>
        /// Same test as IsOver, with the rectangle grown by buffer pixels on every side.
        /// </summary>
        public static bool IsWithin(Window w, int buffer)
        {
            var r = WindowRect(w); var p = X11Pointer.GetPosition();
            if (r == null || p == null) return false;
            return p.Value.x >= r.Value.x - buffer && p.Value.x <= r.Value.x + r.Value.w + buffer
                && p.Value.y >= r.Value.y - buffer && p.Value.y <= r.Value.y + r.Value.h + buffer;
        }

        // Euclidean distance from the pointer to the window rect; 0 if inside.
        public static int DistanceOutside(Window w)
        {
            var r = WindowRect(w); var p = X11Pointer.GetPosition();
            // Unknown geometry reports the largest distance, so callers treat the pointer as far
            // away.
            if (r == null || p == null) return int.MaxValue;
            // Horizontal gap to the nearest edge, or 0 when the pointer is within the x range. For
            // example, a rect at x 100 with width 200 and the pointer at x 330 gives dx 30.
            int dx = Math.Max(0, Math.Max(r.Value.x - p.Value.x, p.Value.x - (r.Value.x + r.Value.w)));
            int dy = Math.Max(0, Math.Max(r.Value.y - p.Value.y, p.Value.y - (r.Value.y + r.Value.h)));
            return dx == 0 && dy == 0 ? 0 : (int)Math.Sqrt((double)dx * dx + (double)dy * dy);
        }

        /// <summary>
        /// True as soon as any non-null window has the pointer within buffer; null entries are
        /// skipped.
        /// </summary>
        public static bool IsWithinAny(int buffer, params Window[] windows)
        {
            foreach (var w in windows)
                if (w != null && IsWithin(w, buffer)) return true;
            return false;
        }
    }
}
