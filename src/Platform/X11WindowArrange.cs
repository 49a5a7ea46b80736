using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// Geometry, stacking and per-window hints of other applications' windows, over X11Behaviour's
    /// connection. Rectangles are outer frames (decorations included) in root pixels.
    /// </summary>
    public static class X11WindowArrange
    {
        public readonly record struct Rect(int X, int Y, int Width, int Height)
        {
            public int Right => X + Width;
            public int Bottom => Y + Height;
        }

        private const string LibX11 = "libX11.so.6";
        private const int NorthWestGravity = 1, FromPager = 2, Remove = 0, Add = 1;

        [DllImport(LibX11)] private static extern int XFlush(nint d);
        [DllImport(LibX11)] private static extern int XMoveResizeWindow(nint d, nint w, int x, int y, uint width, uint height);
        [DllImport(LibX11)] private static extern int XMoveWindow(nint d, nint w, int x, int y);
        [DllImport(LibX11)] private static extern int XRaiseWindow(nint d, nint w);
        [DllImport(LibX11)] private static extern int XKillClient(nint d, nint resource);
        [DllImport(LibX11)] private static extern int XDeleteProperty(nint d, nint w, nint prop);
        [DllImport(LibX11)] private static extern int XChangeProperty(nint d, nint w, nint prop, nint type, int format, int mode, ref nint data, int n);

        [DllImport(LibX11)]
        private static extern int XGetGeometry(nint d, nint drawable, out nint root, out int x, out int y,
            out uint width, out uint height, out uint border, out uint depth);

        [DllImport(LibX11)]
        private static extern bool XTranslateCoordinates(
            nint d, nint src, nint dest, int x, int y, out int destX, out int destY, out nint child);

        /// <summary>_NET_CURRENT_DESKTOP, or -1 when the window manager does not say.</summary>
        public static int CurrentDesktop() => X11Behaviour.With(_ =>
            X11Behaviour.Cardinals(X11Behaviour.Root(), "_NET_CURRENT_DESKTOP") is [var d, ..] ? (int)d : -1, -1);

        /// <summary>The window manager's _NET_WM_ALLOWED_ACTIONS where set, else WM_NORMAL_HINTS
        /// (a minimum size equal to the maximum means fixed).</summary>
        public static bool IsResizable(nint id) => X11Behaviour.With(_ =>
        {
            var allowed = X11Behaviour.Cardinals(id, "_NET_WM_ALLOWED_ACTIONS");
            if (allowed.Length > 0) return allowed.Contains((long)X11Behaviour.Atom("_NET_WM_ACTION_RESIZE"));
            // flags, x, y, w, h, min w/h, max w/h; PMinSize is bit 4 and PMaxSize bit 5.
            var h = X11Behaviour.Cardinals(id, "WM_NORMAL_HINTS");
            return !(h.Length >= 9 && (h[0] & 0x30) == 0x30 && h[5] == h[7] && h[6] == h[8]);
        }, false);

        /// <summary>Moves and resizes the frame to <paramref name="r"/>. <paramref name="placed"/>:
        /// the window is coming back from minimised, so it is restored after the move.</summary>
        public static void Place(nint id, Rect r, bool placed)
        {
            X11Behaviour.With(d =>
            {
                var (l, ri, t, b) = Extents(id);
                MoveResize(d, id, r.X, r.Y, Math.Max(1, r.Width - l - ri), Math.Max(1, r.Height - t - b));
                return 0;
            }, 0);
            if (placed) RestoreIfHidden(id);
        }

        /// <summary>Moves the frame's top-left to x,y; <paramref name="anchored"/> as Place's
        /// third argument.</summary>
        public static void MoveTo(nint id, int x, int y, bool anchored)
        {
            X11Behaviour.With(d => { MoveResize(d, id, x, y, 0, 0); return 0; }, 0);
            if (anchored) RestoreIfHidden(id);
        }

        /// <summary>The outer frame: the client's root origin and size widened by
        /// _NET_FRAME_EXTENTS. Null once the window has gone.</summary>
        public static Rect? FrameRect(nint id) => X11Behaviour.With<Rect?>(d =>
        {
            if (XGetGeometry(d, id, out _, out _, out _, out var w, out var h, out _, out _) == 0) return null;
            if (!XTranslateCoordinates(d, id, X11Behaviour.Root(), 0, 0, out var x, out var y, out _)) return null;
            var (l, r, t, b) = Extents(id);
            return new Rect(x - l, y - t, (int)w + l + r, (int)h + t + b);
        }, null);

        /// <summary>EWMH's restack request where advertised (window managers obey it from a
        /// pager), else a plain raise.</summary>
        public static void Raise(nint id)
        {
            if (X11Windows.Capabilities(false).Has("_NET_RESTACK_WINDOW"))
                X11Windows.Send(id, "_NET_RESTACK_WINDOW", "raised", FromPager, 0, 0);   // sibling None, Above
            else X11Behaviour.With(d => { XRaiseWindow(d, id); return XFlush(d); }, 0);
        }

        public static bool IsAbove(nint id) => HasState(id, "_NET_WM_STATE_ABOVE");

        public static void SetAbove(nint id, bool above) =>
            X11Windows.State(id, above ? Add : Remove, "_NET_WM_STATE_ABOVE");

        /// <summary>_NET_WM_WINDOW_OPACITY as 0..1, or null when the window sets none.</summary>
        public static double? GetOpacity(nint id) => X11Behaviour.With<double?>(_ =>
            X11Behaviour.Cardinals(id, "_NET_WM_WINDOW_OPACITY") is [var v, ..] ? (uint)v / (double)uint.MaxValue : null, null);

        /// <summary>Writes _NET_WM_WINDOW_OPACITY; null removes it, so the window is opaque
        /// again by default.</summary>
        public static void SetOpacity(nint id, double? opacity) => X11Behaviour.With(d =>
        {
            var atom = X11Behaviour.Atom("_NET_WM_WINDOW_OPACITY");
            if (opacity is not { } o) XDeleteProperty(d, id, atom);
            else
            {
                // Format-32 data goes to Xlib as C longs; 6 is XA_CARDINAL, 0 PropModeReplace.
                nint value = (nint)(long)(uint)Math.Round(Math.Clamp(o, 0, 1) * uint.MaxValue);
                XChangeProperty(d, id, atom, 6, 32, 0, ref value, 1);
            }
            return XFlush(d);
        }, 0);

        public static bool DemandsAttention(nint id) => HasState(id, "_NET_WM_STATE_DEMANDS_ATTENTION");

        public static void StopDemandingAttention(nint id) =>
            X11Windows.State(id, Remove, "_NET_WM_STATE_DEMANDS_ATTENTION");

        /// <summary>WM_CLIENT_MACHINE, "" when unset.</summary>
        public static string ClientMachine(nint id) => X11Behaviour.With(_ => X11Behaviour.Text(id, "WM_CLIENT_MACHINE"), "");

        /// <summary>XKillClient: the server drops the window's connection, which reaches a
        /// client on another machine where no pid does.</summary>
        public static void KillClient(nint id) => X11Behaviour.With(d => { XKillClient(d, id); return XFlush(d); }, 0);

        public static void Shutdown() => X11Behaviour.Close();

        private static bool HasState(nint id, string atom) => X11Behaviour.With(_ =>
            X11Behaviour.Cardinals(id, "_NET_WM_STATE").Contains((long)X11Behaviour.Atom(atom)), false);

        private static void RestoreIfHidden(nint id)
        {
            if (X11Windows.GetWindow(id) is { Hidden: true }) X11Windows.Restore(id);
        }

        /// <summary>_NET_FRAME_EXTENTS: left, right, top, bottom; zeros without one.
        /// Callers hold the connection.</summary>
        private static (int L, int R, int T, int B) Extents(nint id) =>
            X11Behaviour.Cardinals(id, "_NET_FRAME_EXTENTS") is [var l, var r, var t, var b, ..]
                ? ((int)l, (int)r, (int)t, (int)b) : (0, 0, 0, 0);

        /// <summary>
        /// _NET_MOVERESIZE_WINDOW with NorthWest gravity, so x,y is the frame's top-left whatever
        /// gravity the client asked for; width 0 moves only. Without it, the ICCCM configure
        /// request. Callers hold the connection.
        /// </summary>
        private static void MoveResize(nint d, nint id, int x, int y, int w, int h)
        {
            if (X11Windows.Capabilities(false).Has("_NET_MOVERESIZE_WINDOW"))
            {
                long flags = NorthWestGravity | (w > 0 ? 0xF00 : 0x300) | (FromPager << 12);
                X11Windows.Send(id, "_NET_MOVERESIZE_WINDOW", "placed", flags, x, y, w, h);
                return;
            }
            if (w > 0) XMoveResizeWindow(d, id, x, y, (uint)w, (uint)h);
            else XMoveWindow(d, id, x, y);
            XFlush(d);
        }
    }
}
