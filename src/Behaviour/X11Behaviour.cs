using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using System.Threading;
using ZaldeDor.Platform;

namespace ZaldeDor.Behaviour;

/// <summary>
/// X11 reads via the EWMH root properties every window manager publishes, reached through
/// libX11 directly.
/// </summary>
internal static class X11Behaviour
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXss = "libXss.so.1";  // XScreenSaver extension (libxss1)

    /// <summary>
    /// Every use of _display and _atoms happens under this lock. That includes the idle poll timer,
    /// which runs on a pool thread.
    /// </summary>
    private static readonly object _gate = new();
    private static readonly Dictionary<string, nint> _atoms = new(StringComparer.Ordinal);
    private static nint _display;
    /// <summary>
    /// Probed once. After it reaches 0, idle time never asks the extension again.
    /// </summary>
    private static int _xss = -1;   // -1 unknown, 0 absent, 1 present
    private static nint _xssInfo;
    public static string IdleSource { get; private set; } = "not probed";

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(LibX11)] private static extern int XDefaultScreen(nint d);
    [DllImport(LibX11)] private static extern nint XRootWindow(nint d, int s);
    [DllImport(LibX11)] private static extern int XFree(nint p);
    [DllImport(LibX11)] private static extern int XCloseDisplay(nint d);
    [DllImport(LibX11)] private static extern nint XSetErrorHandler(nint handler);

    private delegate int XErrorHandler(nint display, nint error);
    /// <summary>Kept in a field so the collector never frees the native thunk.</summary>
    private static readonly XErrorHandler _quietErrors = (_, _) => 0;

    [DllImport(LibX11, CharSet = CharSet.Ansi)]
    private static extern nint XInternAtom(
        nint d, [MarshalAs(UnmanagedType.LPStr)] string name, bool onlyIfExists);

    [DllImport(LibX11)]
    private static extern int XGetWindowProperty(
        nint d, nint w, nint prop, nint offset, nint length, bool delete, nint reqType,
        out nint actualType, out int actualFormat, out nint nitems, out nint bytesAfter, out nint data);

    [DllImport(LibX11)]
    private static extern bool XQueryPointer(
        nint d, nint w, out nint root, out nint child,
        out int rx, out int ry, out int wx, out int wy, out uint mask);

    [DllImport(LibXss)]
    private static extern int XScreenSaverQueryExtension(nint d, out int ev, out int err);

    [DllImport(LibXss)]
    private static extern nint XScreenSaverAllocInfo();

    [DllImport(LibXss)]
    private static extern int XScreenSaverQueryInfo(nint d, nint drawable, nint info);

    // ---------------- connection + atoms ----------------

    private static bool Open()
    {
        // The connection is opened once and kept. A failed open leaves _display at zero, so the
        // next call tries again.
        if (_display != nint.Zero) return true;
        try { _display = XOpenDisplay(nint.Zero); }
        catch { _display = nint.Zero; }
        if (_display == nint.Zero) return false;
        try
        {
            // Xlib's default error handler exits the process, and a window that closes between
            // a listing and a read of its properties raises BadWindow. A handler someone else
            // set (Avalonia sets its own) is put back.
            var prev = XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(_quietErrors));
            if (prev != NativeLibrary.GetExport(NativeLibrary.Load(LibX11), "_XDefaultError"))
                XSetErrorHandler(prev);
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Runs <paramref name="f"/> on the shared connection under _gate, for the Platform classes
    /// that share it; <paramref name="fallback"/> when there is no connection or f throws.
    /// </summary>
    internal static T With<T>(Func<nint, T> f, T fallback)
    {
        lock (_gate)
        {
            if (!Open()) return fallback;
            try { return f(_display); }
            catch { return fallback; }
        }
    }

    /// <summary>Closes the shared connection; the next call opens a new one.</summary>
    internal static void Close()
    {
        lock (_gate)
        {
            if (_display != nint.Zero) XCloseDisplay(_display);
            _display = nint.Zero;
        }
    }

    internal static nint Root() => XRootWindow(_display, XDefaultScreen(_display));

    /// <summary>
    /// Callers hold _gate. Zero results are cached too, so an atom that failed to intern is not
    /// retried.
    /// </summary>
    internal static nint Atom(string name)
    {
        if (_atoms.TryGetValue(name, out var a)) return a;
        try { a = XInternAtom(_display, name, false); }
        catch { a = nint.Zero; }
        // XInternAtom is called with onlyIfExists false, so it creates a missing atom rather than
        // returning zero.
        _atoms[name] = a;
        return a;
    }

    /// <summary>Reads a CARDINAL/WINDOW property as 32-bit server values (format-32 properties
    /// are arrays of machine longs regardless of word size).</summary>
    internal static long[] Cardinals(nint window, string property, long offset = 0, long length = 1024)
    {
        var atom = Atom(property);
        if (window == nint.Zero || atom == nint.Zero) return Array.Empty<long>();

        nint data = nint.Zero;
        try
        {
            // Offset and length count 32-bit units, so by default at most 1024 values are read. A
            // reqType of zero accepts any property type, which is why WM_STATE's own type passes.
            if (XGetWindowProperty(_display, window, atom, new nint(offset), new nint(length), false,
                    nint.Zero, out var type, out var fmt, out var n, out _, out data) != 0
                || data == nint.Zero || type == nint.Zero || fmt != 32)
                return Array.Empty<long>();

            // Format 32 comes back as C longs: 8 bytes each on 64-bit, 4 on 32-bit. The 32-bit
            // read is taken as unsigned so IDs above 2^31 stay positive.
            var count = n.ToInt64();
            var values = new long[count];
            for (var i = 0; i < count; i++)
                values[i] = nint.Size == 8
                    ? Marshal.ReadInt64(data, i * 8)
                    : (uint)Marshal.ReadInt32(data, i * 4);
            return values;
        }
        catch { return Array.Empty<long>(); }
        finally { if (data != nint.Zero) XFree(data); }
    }

    // ---------------- EWMH reads ----------------

    /// <summary>_NET_ACTIVE_WINDOW (WINDOW on the root).</summary>
    public static nint ActiveWindow()
    {
        lock (_gate)
        {
            if (!Open()) return nint.Zero;
            var w = Cardinals(Root(), "_NET_ACTIVE_WINDOW");
            return w.Length > 0 ? (nint)w[0] : nint.Zero;
        }
    }

    /// <summary>_NET_WM_STATE of the window contains _NET_WM_STATE_FULLSCREEN.</summary>
    public static bool IsFullscreen(nint window)
    {
        lock (_gate)
        {
            if (!Open() || window == nint.Zero) return false;
            var full = Atom("_NET_WM_STATE_FULLSCREEN");
            foreach (var v in Cardinals(window, "_NET_WM_STATE"))
                if ((nint)v == full) return true;
            return false;
        }
    }

    /// <summary>_NET_WM_WINDOW_TYPE contains _NET_WM_WINDOW_TYPE_DESKTOP.</summary>
    public static bool IsDesktopWindow(nint window)
    {
        lock (_gate)
        {
            if (!Open() || window == nint.Zero) return false;
            var desk = Atom("_NET_WM_WINDOW_TYPE_DESKTOP");
            foreach (var v in Cardinals(window, "_NET_WM_WINDOW_TYPE"))
                if ((nint)v == desk) return true;
            return false;
        }
    }

    /// <summary>
    /// Application windows per _NET_CLIENT_LIST minus every window that is not a real
    /// application (the taskbar/overview test): dock, desktop, toolbar, splash, menu and
    /// notification types, plus anything flagged skip-taskbar. Returns each window with its
    /// _NET_WM_PID (-1 when unset) and its WM_CLASS instance/class pair.
    /// </summary>
    public static List<(nint Win, int Pid, string Instance, string Class)> ClientWindows()
    {
        var result = new List<(nint, int, string, string)>();
        lock (_gate)
        {
            if (!Open()) return result;
            var skip = new HashSet<nint>
            {
                Atom("_NET_WM_WINDOW_TYPE_DOCK"), Atom("_NET_WM_WINDOW_TYPE_DESKTOP"),
                Atom("_NET_WM_WINDOW_TYPE_TOOLBAR"), Atom("_NET_WM_WINDOW_TYPE_SPLASH"),
                Atom("_NET_WM_WINDOW_TYPE_MENU"), Atom("_NET_WM_WINDOW_TYPE_NOTIFICATION"),
            };
            var skipTaskbar = Atom("_NET_WM_STATE_SKIP_TASKBAR");

            foreach (var raw in Cardinals(Root(), "_NET_CLIENT_LIST"))
            {
                var w = (nint)raw;
                // A window is dropped if any of its types is in the skip set.
                if (Cardinals(w, "_NET_WM_WINDOW_TYPE").Any(t => skip.Contains((nint)t))) continue;
                if (Cardinals(w, "_NET_WM_STATE").Any(t => (nint)t == skipTaskbar)) continue;

                var pidVals = Cardinals(w, "_NET_WM_PID");
                // -1 marks a window with no _NET_WM_PID.
                var pid = pidVals.Length > 0 ? (int)pidVals[0] : -1;
                var (instance, klass) = WmClass(w);
                result.Add((w, pid, instance, klass));
            }
        }
        return result;
    }

    /// <summary>A text property (format 8): UTF-8 when typed UTF8_STRING, Latin-1 otherwise;
    /// "" when unset.</summary>
    internal static string Text(nint window, string property)
    {
        var atom = Atom(property);
        nint data = nint.Zero;
        try
        {
            if (window == nint.Zero || XGetWindowProperty(_display, window, atom, nint.Zero, new nint(4096),
                    false, nint.Zero, out var type, out var fmt, out var n, out _, out data) != 0
                || data == nint.Zero || fmt != 8)
                return "";
            var bytes = new byte[(int)n.ToInt64()];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            return (type == Atom("UTF8_STRING") ? System.Text.Encoding.UTF8 : System.Text.Encoding.Latin1)
                .GetString(bytes).TrimEnd('\0');
        }
        catch { return ""; }
        finally { if (data != nint.Zero) XFree(data); }
    }

    internal static (string Instance, string Class) WmClass(nint window)
    {
        var atom = Atom("WM_CLASS");
        nint data = nint.Zero;
        try
        {
            // WM_CLASS: two consecutive STRING property values, each NUL-terminated — instance, then class.
            if (XGetWindowProperty(_display, window, atom, nint.Zero, new nint(256), false,
                    nint.Zero, out _, out var fmt, out var n, out _, out data) != 0
                || data == nint.Zero || fmt != 8)
                return ("", "");

            // For format 8, n counts bytes, and the embedded NULs are kept so Split can separate
            // the parts. A window with only an instance gets "" as its class.
            var parts = (Marshal.PtrToStringAnsi(data, (int)n.ToInt64()) ?? "").Split('\0');
            return (parts.Length > 0 ? parts[0] : "", parts.Length > 1 ? parts[1] : "");
        }
        catch { return ("", ""); }
        finally { if (data != nint.Zero) XFree(data); }
    }

    /// <summary>Topmost real window per _NET_CLIENT_LIST_STACKING (bottom-to-top order):
    /// this process's own windows, iconic, dock/desktop/notification/tooltip-typed and
    /// skip-taskbar windows excluded.</summary>
    public static nint TopmostForeignWindow() => TopmostForeignWindow(nint.Zero);

    /// <summary>
    /// Topmost real foreign window; when <paramref name="orAboveIfThis"/> is set, always-on-top
    /// windows other than it are skipped.
    /// </summary>
    public static nint TopmostForeignWindow(nint orAboveIfThis)
    {
        lock (_gate)
        {
            if (!Open()) return nint.Zero;
            var me = Environment.ProcessId;
            var stack = Cardinals(Root(), "_NET_CLIENT_LIST_STACKING");
            // The stacking list runs bottom to top, so walking from the end meets the topmost
            // window first.
            for (var i = stack.Length - 1; i >= 0; i--)
            {
                var w = (nint)stack[i];
                var pid = Cardinals(w, "_NET_WM_PID");
                if (pid.Length > 0 && (int)pid[0] == me) continue;

                var wmState = Cardinals(w, "WM_STATE");
                // A first value of 3 is the ICCCM IconicState.
                if (wmState.Length > 0 && wmState[0] == 3) continue;  // iconic

                var types = Cardinals(w, "_NET_WM_WINDOW_TYPE");
                // Atom lookups are cached, so repeating them for every window costs a dictionary
                // hit.
                if (types.Contains((long)Atom("_NET_WM_WINDOW_TYPE_DOCK"))) continue;
                if (types.Contains((long)Atom("_NET_WM_WINDOW_TYPE_DESKTOP"))) continue;
                if (types.Contains((long)Atom("_NET_WM_WINDOW_TYPE_NOTIFICATION"))) continue;
                if (types.Contains((long)Atom("_NET_WM_WINDOW_TYPE_TOOLTIP"))) continue;

                var state = Cardinals(w, "_NET_WM_STATE");
                if (state.Contains((long)Atom("_NET_WM_STATE_SKIP_TASKBAR"))) continue;

                // An always-on-top window counts only when it IS the one asked about.
                if (orAboveIfThis != nint.Zero && w != orAboveIfThis
                    && state.Contains((long)Atom("_NET_WM_STATE_ABOVE"))) continue;
                return w;
            }
            return nint.Zero;
        }
    }

    /// <summary>
    /// Is window <paramref name="a"/> stacked above window <paramref name="b"/> per
    /// _NET_CLIENT_LIST_STACKING? False when either is not listed.
    /// </summary>
    public static bool IsStackedAbove(nint a, nint b)
    {
        lock (_gate)
        {
            if (!Open()) return false;
            var stack = Cardinals(Root(), "_NET_CLIENT_LIST_STACKING");
            // A higher index means higher in the stack. A window missing from the list gives -1
            // and makes the result false.
            var idxA = Array.IndexOf(stack, (long)a);
            var idxB = Array.IndexOf(stack, (long)b);
            return idxA >= 0 && idxB >= 0 && idxA > idxB;
        }
    }

    /// <summary>_NET_WM_PID of the window, or -1 when unavailable.</summary>
    public static int Pid(nint window)
    {
        lock (_gate)
        {
            if (!Open() || window == nint.Zero) return -1;
            var pid = Cardinals(window, "_NET_WM_PID");
            return pid.Length > 0 ? (int)pid[0] : -1;
        }
    }

    /// <summary>Pointer position in root coordinates via XQueryPointer.</summary>
    public static (int X, int Y)? PointerPosition()
    {
        lock (_gate)
        {
            if (!Open()) return null;
            try
            {
                XQueryPointer(_display, Root(), out _, out _, out var rx, out var ry,
                    out _, out _, out _);
                return (rx, ry);
            }
            catch { return null; }
        }
    }

    /// <summary>Mod1 (Alt) currently held, per the server's pointer/keyboard state.</summary>
    public static bool AltHeld()
    {
        lock (_gate)
        {
            if (!Open()) return false;
            try
            {
                XQueryPointer(_display, Root(), out _, out _, out _, out _,
                    out _, out _, out var mask);
                // Mod1Mask is bit 3 (value 8) of the X modifier mask.
                const uint Mod1Mask = 1 << 3;
                return (mask & Mod1Mask) != 0;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// The process identities behind an X client: /proc/PID/exe, then /proc/PID/cmdline
    /// argv[0], then /proc/PID/comm, basename with any ".exe" stripped.
    /// </summary>
    public static IEnumerable<string> ProcessNames(int pid)
    {
        // This is an iterator, so /proc is read on first enumeration, not at the call. The same
        // name can come back from more than one source.
        if (pid <= 0) yield break;

        string? fromExe = null, fromCmdline = null, fromComm = null;
        try { fromExe = new System.IO.FileInfo($"/proc/{pid}/exe").LinkTarget; } catch { }
        try
        {
            var cmd = System.IO.File.ReadAllText($"/proc/{pid}/cmdline");
            var nul = cmd.IndexOf('\0');
            // cmdline holds NUL-separated arguments; the text before the first NUL is argv[0].
            fromCmdline = nul >= 0 ? cmd[..nul] : cmd;
        }
        catch { }
        // The kernel truncates comm to 15 characters, which is why it is tried last.
        try { fromComm = System.IO.File.ReadAllText($"/proc/{pid}/comm").Trim(); } catch { }

        foreach (var raw in new[] { fromExe, fromCmdline, fromComm })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Backslashes are normalised so Windows-style paths also reduce to a basename. For
            // example, "C:\apps\tool.exe" yields "tool".
            var s = raw.Replace('\\', '/');
            s = s[(s.LastIndexOf('/') + 1)..];
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
            if (s.Length > 0) yield return s;
        }
    }

    /// <summary>
    /// The client process's executable target path, or null.
    /// </summary>
    public static string? ExePath(int pid)
    {
        if (pid <= 0) return null;
        try
        {
            var link = new System.IO.FileInfo($"/proc/{pid}/exe").LinkTarget;
            if (string.IsNullOrWhiteSpace(link)) return null;
            // A replaced executable reads as "path (deleted)".
            return link.EndsWith(" (deleted)", StringComparison.Ordinal)
                ? link[..^" (deleted)".Length] : link;
        }
        catch { return null; }
    }

    /// <summary>Root-coordinate monitor rects (bounds + working area) from the main window's
    /// screens — X11 root space coincides with the screens' space. One full-HD rect as
    /// fallback when no screens are available.</summary>
    public static List<(PixelRect Bounds, PixelRect WorkArea)> Monitors()
    {
        var list = new List<(PixelRect, PixelRect)>();
        try
        {
            // This runs outside _gate because it reads Avalonia screens, not the X connection. Any
            // failure falls through to the fallback rect.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime c
                && c.MainWindow is { } window)
                foreach (var screen in window.Screens.All)
                    list.Add((screen.Bounds, screen.WorkingArea));
        }
        catch { }

        // This guarantees a non-empty list, which MonitorAt's First() relies on.
        if (list.Count == 0)
            list.Add((new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1080)));
        return list;
    }

    /// <summary>Monitor containing the point, nearest monitor when the point is in a gap
    /// between screens.</summary>
    public static (PixelRect Bounds, PixelRect WorkArea) MonitorAt(
        int x, int y, List<(PixelRect Bounds, PixelRect WorkArea)>? monitors = null)
    {
        // An empty or null list triggers a fresh query, which never comes back empty.
        var list = monitors is { Count: > 0 } ? monitors : Monitors();
        foreach (var m in list)
            if (x >= m.Bounds.X && x < m.Bounds.Right && y >= m.Bounds.Y && y < m.Bounds.Bottom)
                return m;

        return list.OrderBy(m => Dist(m.Bounds, x, y)).First();
    }

    private static double Dist(PixelRect r, int x, int y)
    {
        // Right and Bottom are exclusive, so the last inside column is Right - 1. With X = 0 and
        // width 1920, x = 1925 gives dx = 6. The result stays squared because it is only compared.
        double dx = x < r.X ? r.X - x : x >= r.Right ? x - r.Right + 1 : 0;
        double dy = y < r.Y ? r.Y - y : y >= r.Bottom ? y - r.Bottom + 1 : 0;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Global input-idle in ms.
    ///
    /// First choice: the XScreenSaver extension (libxss1): XScreenSaverQueryInfo over the
    /// root window returns the server's idle time directly.
    /// Where the extension is absent: an input watch fed by raw input events and a pointer
    /// poll; idle is measured since the last input observed.
    /// </summary>
    public static long IdleMilliseconds()
    {
        lock (_gate)
        {
            if (_xss != 0 && Open())
            {
                try
                {
                    if (_xss < 0)
                    {
                        _xss = XScreenSaverQueryExtension(_display, out _, out _) != 0 ? 1 : 0;
                        if (_xss == 1) _xssInfo = XScreenSaverAllocInfo();
                        // A failed allocation is treated the same as an absent extension.
                        if (_xssInfo == nint.Zero) _xss = 0;
                    }
                    if (_xss == 1 && XScreenSaverQueryInfo(_display, Root(), _xssInfo) != 0)
                    {
                        IdleSource = "XScreenSaver extension";
                        // XScreenSaverInfo is laid out as Window, int state, int kind, unsigned
                        // long til_or_since, then idle. That puts idle at offset 24 on 64-bit and
                        // 16 on 32-bit.
                        var offset = nint.Size + 8 + nint.Size;  // window, state, kind, til_or_since
                        return nint.Size == 8
                            ? Marshal.ReadInt64(_xssInfo, offset)
                            : (uint)Marshal.ReadInt32(_xssInfo, offset);
                    }
                }
                catch (DllNotFoundException) { _xss = 0; }
                catch (EntryPointNotFoundException) { _xss = 0; }
                catch { }
            }
        }
        // This is reached after the lock is released. The poll takes _gate itself through
        // PointerPosition.
        return InputWatch.IdleMilliseconds();
    }

    private static class InputWatch
    {
        /// <summary>
        /// Starts at class initialisation, so idle is measured from first use until input is seen.
        /// </summary>
        private static long _lastInputTick = Environment.TickCount64;
        /// <summary>
        /// Holding the timer in a static field keeps it from being garbage-collected.
        /// </summary>
        private static Timer? _poll;
        private static (int X, int Y)? _lastPointer;
        private static bool _started;

        public static long IdleMilliseconds()
        {
            if (!_started) Start();
            X11Behaviour.IdleSource = _started
                ? "input watch (install libxss1 for the XScreenSaver extension)"
                : "unavailable";
            // Clamp at zero.
            return Math.Max(0, Environment.TickCount64 - Interlocked.Read(ref _lastInputTick));
        }

        private static void Start()
        {
            // Set before subscribing, so a failing observer setup is not retried on later calls.
            _started = true;

            // Raw input events stamp the last-input tick.
            ZaldeDor.Platform.X11RawKeys.RawInput += _ =>
                Interlocked.Exchange(ref _lastInputTick, Environment.TickCount64);
            try { ZaldeDor.Platform.X11RawKeys.EnsureObserver(); } catch { }

            // The pointer is polled every 100 ms, first after 100 ms, so pointer idle time is
            // accurate to about that.
            _poll = new Timer(_ =>
            {
                try
                {
                    var pointer = PointerPosition();
                    if (pointer is null) return;
                    // The very first sample is a baseline, not an observed move —
                    // stamping it would leave the estimate permanently zero on a
                    // pointer-free server with no key events.
                    if (_lastPointer is { } last && last != pointer.Value)
                        Interlocked.Exchange(ref _lastInputTick, Environment.TickCount64);
                    _lastPointer = pointer;
                }
                catch { }
            }, null, 100, 100);
        }
    }
}
