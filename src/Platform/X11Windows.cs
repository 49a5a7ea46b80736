using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// Other applications' top-level windows, read and driven through EWMH over the connection
    /// X11Behaviour keeps. Every request is a message to the window manager, which may ignore it.
    /// </summary>
    public static class X11Windows
    {
        /// <summary>The outcome of a window request; Message describes the new state on success
        /// and the reason on failure.</summary>
        public readonly record struct Result(bool Ok, string Message);

        /// <summary>FromClientList is false when the window manager publishes no
        /// _NET_CLIENT_LIST and the windows come from the X server's tree instead.</summary>
        public sealed record WindowList(List<X11Window> Windows, bool FromClientList);

        private const string LibX11 = "libX11.so.6";
        private const long SubstructureNotifyMask = 1L << 19, SubstructureRedirectMask = 1L << 20;
        private const int ClientMessage = 33;
        // _NET_WM_STATE actions and the "pager" source indication, which window managers obey
        // as a user's request rather than an application's.
        private const int Remove = 0, Add = 1, FromPager = 2;

        [StructLayout(LayoutKind.Sequential, Size = 192)]   // the size of the XEvent union
        private struct XClientMessageEvent
        {
            public int type; public nint serial; public int send_event; public nint display;
            public nint window; public nint message_type; public int format;
            public nint l0, l1, l2, l3, l4;
        }

        [DllImport(LibX11)] private static extern int XSendEvent(nint d, nint w, bool propagate, nint mask, ref XClientMessageEvent e);
        [DllImport(LibX11)] private static extern int XFlush(nint d);
        [DllImport(LibX11)] private static extern int XIconifyWindow(nint d, nint w, int screen);
        [DllImport(LibX11)] private static extern int XDefaultScreen(nint d);
        [DllImport(LibX11)] private static extern int XMapWindow(nint d, nint w);
        [DllImport(LibX11)] private static extern nint XGetAtomName(nint d, nint atom);
        [DllImport(LibX11)] private static extern int XFree(nint p);
        [DllImport(LibX11)] private static extern int XQueryTree(nint d, nint w, out nint root, out nint parent, out nint children, out uint n);

        private static EwmhCapabilities? _caps;

        /// <summary>The X connection's state, for messages.</summary>
        public static string Status
        {
            get
            {
                var name = Environment.GetEnvironmentVariable("DISPLAY");
                if (string.IsNullOrEmpty(name)) return "DISPLAY is not set";
                return X11Behaviour.With(_ => "connected to " + name, "cannot open display " + name);
            }
        }

        /// <summary>What the window manager advertises in _NET_SUPPORTED; read once, again when
        /// <paramref name="refresh"/> is set.</summary>
        public static EwmhCapabilities Capabilities(bool refresh)
        {
            if (_caps != null && !refresh) return _caps;
            return _caps = X11Behaviour.With<EwmhCapabilities?>(d =>
            {
                var root = X11Behaviour.Root();
                var supported = new List<string>();
                foreach (var atom in X11Behaviour.Cardinals(root, "_NET_SUPPORTED", 0, 4096))
                {
                    var p = XGetAtomName(d, (nint)atom);
                    if (p == nint.Zero) continue;
                    supported.Add(Marshal.PtrToStringAnsi(p) ?? "");
                    XFree(p);
                }
                // The check window names itself in its own _NET_SUPPORTING_WM_CHECK; a stale one
                // left by a window manager that has gone does not.
                var check = X11Behaviour.Cardinals(root, "_NET_SUPPORTING_WM_CHECK");
                var wm = check.Length > 0 ? (nint)check[0] : nint.Zero;
                bool present = wm != nint.Zero && X11Behaviour.Cardinals(wm, "_NET_SUPPORTING_WM_CHECK").FirstOrDefault() == wm;
                var name = present ? X11Behaviour.Text(wm, "_NET_WM_NAME") : null;
                return new EwmhCapabilities(true, present, name, supported, null);
            }, null) ?? new EwmhCapabilities(false, false, null, Array.Empty<string>(), Status);
        }

        /// <summary>Application windows in _NET_CLIENT_LIST order (docks, panels and
        /// skip-taskbar windows left out), or the server's stacking order without it.</summary>
        public static WindowList ListWindows()
        {
            bool fromList = Capabilities(false).CanList;
            return X11Behaviour.With(_ =>
            {
                var ids = fromList ? X11Behaviour.ClientWindows().Select(c => c.Win) : TreeClients();
                return new WindowList(ids.Select(Read).ToList(), fromList);
            }, new WindowList(new List<X11Window>(), fromList));
        }

        /// <summary>The window as it is now, or null once it has gone.</summary>
        public static X11Window? GetWindow(nint id) => X11Behaviour.With(_ =>
        {
            bool known = Capabilities(false).CanList
                ? X11Behaviour.Cardinals(X11Behaviour.Root(), "_NET_CLIENT_LIST", 0, 65536).Contains(id)
                : X11Behaviour.Cardinals(id, "WM_STATE").Length > 0;
            return known ? Read(id) : null;
        }, null);

        public static Result Activate(nint id) =>
            Send(id, "_NET_ACTIVE_WINDOW", "activated", FromPager, 0, 0);

        public static Result Close(nint id) =>
            Send(id, EwmhCapabilities.CloseWindowAtom, "close requested", 0, FromPager);

        /// <summary>EWMH's _NET_WM_STATE_HIDDEN where advertised, and always ICCCM's iconify
        /// request: several window managers advertise HIDDEN but only set it themselves.</summary>
        public static Result Minimise(nint id)
        {
            if (Capabilities(false).Has(EwmhCapabilities.HiddenAtom)) State(id, Add, EwmhCapabilities.HiddenAtom);
            return X11Behaviour.With<Result?>(d =>
            {
                XIconifyWindow(d, id, XDefaultScreen(d));
                XFlush(d);
                return new Result(true, "minimised");
            }, null) ?? NoServer();
        }

        /// <summary>Out of minimised: HIDDEN removed, and the window mapped, which is ICCCM's
        /// way back from the iconic state.</summary>
        public static Result Restore(nint id)
        {
            if (Capabilities(false).Has(EwmhCapabilities.HiddenAtom)) State(id, Remove, EwmhCapabilities.HiddenAtom);
            return X11Behaviour.With<Result?>(d =>
            {
                XMapWindow(d, id);
                XFlush(d);
                return new Result(true, "restored");
            }, null) ?? NoServer();
        }

        public static Result ToggleMinimise(nint id)
        {
            if (GetWindow(id) is not { } w) return Gone(id);
            if (!w.Hidden) return Minimise(id);
            var r = Restore(id);
            if (r.Ok) Activate(id);
            return r;
        }

        public static Result ToggleMaximise(nint id) =>
            GetWindow(id) is { } w ? SetMaximised(id, !w.Maximised) : Gone(id);

        public static Result SetMaximised(nint id, bool maximised)
        {
            if (!Capabilities(false).Has(EwmhCapabilities.WmStateAtom))
                return new Result(false, "the window manager does not advertise _NET_WM_STATE");
            var r = State(id, maximised ? Add : Remove, EwmhCapabilities.MaxHorzAtom, EwmhCapabilities.MaxVertAtom);
            return r.Ok ? r with { Message = maximised ? "maximised" : "restored" } : r;
        }

        /// <summary>A _NET_WM_STATE change of one or two atoms; shared with X11WindowArrange.</summary>
        internal static Result State(nint id, int action, string atom, string? atom2 = null) =>
            X11Behaviour.With<Result?>(_ => Send(id, EwmhCapabilities.WmStateAtom, "state changed", action,
                (long)X11Behaviour.Atom(atom), atom2 == null ? 0 : (long)X11Behaviour.Atom(atom2), FromPager), null) ?? NoServer();

        /// <summary>A client message about <paramref name="id"/> to the root window, where the
        /// window manager listens for EWMH requests.</summary>
        internal static Result Send(nint id, string message, string done, params long[] data) =>
            X11Behaviour.With<Result?>(d =>
            {
                var e = new XClientMessageEvent
                {
                    type = ClientMessage, send_event = 1, display = d, window = id,
                    message_type = X11Behaviour.Atom(message), format = 32,
                };
                var l = new long[5];
                data.CopyTo(l, 0);
                (e.l0, e.l1, e.l2, e.l3, e.l4) = ((nint)l[0], (nint)l[1], (nint)l[2], (nint)l[3], (nint)l[4]);
                if (XSendEvent(d, X11Behaviour.Root(), false, (nint)(SubstructureRedirectMask | SubstructureNotifyMask), ref e) == 0)
                    return new Result(false, message + " could not be sent");
                XFlush(d);
                return new Result(true, done);
            }, null) ?? NoServer();

        private static Result NoServer() => new(false, "no X11 connection - " + Status);
        private static Result Gone(nint id) => new(false, $"window 0x{id.ToInt64():x} is gone");

        /// <summary>Without _NET_CLIENT_LIST: the managed windows (those with WM_STATE) among the
        /// root's children and, under a reparenting window manager, their frames' children.
        /// Callers hold the connection.</summary>
        private static List<nint> TreeClients()
        {
            var found = new List<nint>();
            foreach (var top in Children(X11Behaviour.Root()))
            {
                if (X11Behaviour.Cardinals(top, "WM_STATE").Length > 0) { found.Add(top); continue; }
                found.AddRange(Children(top).Where(c => X11Behaviour.Cardinals(c, "WM_STATE").Length > 0));
            }
            return found;
        }

        private static List<nint> Children(nint w)
        {
            var list = new List<nint>();
            X11Behaviour.With(d =>
            {
                if (XQueryTree(d, w, out _, out _, out var kids, out var n) == 0) return 0;
                for (int i = 0; i < n; i++) list.Add(Marshal.ReadIntPtr(kids, i * nint.Size));
                if (kids != nint.Zero) XFree(kids);
                return 0;
            }, 0);
            return list;
        }

        /// <summary>Reads one window's properties. Callers hold the connection.</summary>
        private static X11Window Read(nint w)
        {
            var state = X11Behaviour.Cardinals(w, "_NET_WM_STATE");
            bool Has(string atom) => state.Contains((long)X11Behaviour.Atom(atom));
            var title = X11Behaviour.Text(w, "_NET_WM_NAME");
            var pid = X11Behaviour.Cardinals(w, "_NET_WM_PID");
            var desk = X11Behaviour.Cardinals(w, "_NET_WM_DESKTOP");
            var wmState = X11Behaviour.Cardinals(w, "WM_STATE");
            var (instance, klass) = X11Behaviour.WmClass(w);
            var (argb, iw, ih) = Icon(w);
            return new X11Window
            {
                Id = w,
                Title = title.Length > 0 ? title : X11Behaviour.Text(w, "WM_NAME"),
                WmInstance = instance,
                WmClass = klass,
                Pid = pid.Length > 0 ? (int)pid[0] : -1,
                // 0xFFFFFFFF (all desktops) becomes -1 through the cast.
                Desktop = desk.Length > 0 ? (int)desk[0] : -1,
                // ICCCM's IconicState (3) counts too, for window managers without HIDDEN.
                Hidden = Has(EwmhCapabilities.HiddenAtom) || (wmState.Length > 0 && wmState[0] == 3),
                Maximised = Has(EwmhCapabilities.MaxHorzAtom) && Has(EwmhCapabilities.MaxVertAtom),
                IconArgb = argb, IconWidth = iw, IconHeight = ih,
            };
        }

        /// <summary>
        /// _NET_WM_ICON holds images back to back as width, height, then width*height ARGB values.
        /// Only the headers are read while walking it, then the one image kept: the smallest at
        /// least 48 px wide, else the largest.
        /// </summary>
        private static (uint[]? Argb, int W, int H) Icon(nint w)
        {
            long offset = 0, best = -1;
            int bw = 0, bh = 0;
            while (X11Behaviour.Cardinals(w, "_NET_WM_ICON", offset, 2) is [var iw, var ih])
            {
                if (iw <= 0 || ih <= 0 || iw > 1024 || ih > 1024) break;
                bool better = best < 0 || (bw < 48 ? iw > bw : iw >= 48 && iw < bw);
                if (better) (best, bw, bh) = (offset, (int)iw, (int)ih);
                offset += 2 + iw * ih;
            }
            if (best < 0) return (null, 0, 0);
            var px = X11Behaviour.Cardinals(w, "_NET_WM_ICON", best + 2, (long)bw * bh);
            return px.Length == bw * bh ? (px.Select(v => (uint)v).ToArray(), bw, bh) : (null, 0, 0);
        }
    }
}
