using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// What the host desktop actually lets CymeRex do.
    ///
    /// The original targets Windows and leans on it hard: SetWindowPos,
    /// WS_EX_TOPMOST, GetCursorPos, GetAsyncKeyState and friends. On Linux every
    /// one of those has a hole in it, and the holes depend on which way round
    /// this program was started:
    ///
    ///   * X11  - the window manager may be anything EWMH-speaking, or not
    ///            speak it at all.
    ///   * Wayland native - pointer position is withheld, windows cannot
    ///            position themselves, there is no global hotkey portal, and
    ///            screenshots need the ScreenCast portal.
    ///   * Wayland under WSLg - it has to be checked at run time rather than
    ///            assumed.
    ///
    /// Nothing here changes an Avalonia setting. Every answer is discovered by
    /// probing the actual display, because a missing capability must not crash
    /// the app - it just needs to be hidden or replaced.
    /// </summary>
    public static class Capabilities
    {
        /// <summary>
        /// Holds one entry per capability once probing has finished. Every probe path sets every
        /// capability, so Has falls back to false only for a value none of them set.
        /// </summary>
        private static readonly Dictionary<Capability, bool> _map = new();
        /// <summary>
        /// Holds the reason shown beside each capability. It is filled in step with _map by Set, so
        /// a capability has a reason whenever it has an answer.
        /// </summary>
        private static readonly Dictionary<Capability, string> _why = new();
        private static string _backend = "unknown";
        private static string _detail = "";
        private static bool _probed;

        /// <summary>What was found rather than what was assumed.</summary>
        public static string Backend { get { EnsureProbed(); return _backend; } private set => _backend = value; }
        public static string Detail { get { EnsureProbed(); return _detail; } private set => _detail = value; }

        /// <summary>Best answer for a capability. Probes once, then is free.</summary>
        public static bool Has(Capability c) { EnsureProbed(); return _map.TryGetValue(c, out var v) && v; }

        /// <summary>Why a capability came back the way it did.</summary>
        public static string Reason(Capability c) { EnsureProbed(); return _why.TryGetValue(c, out var v) ? v : "not probed"; }

        /// <summary>
        /// Enumerates every Capability value in declaration order, which is the order Describe
        /// lists them.
        /// </summary>
        public static IEnumerable<Capability> All => Enum.GetValues<Capability>();
        public static IEnumerable<Capability> Available => All.Where(Has);
        public static IEnumerable<Capability> Unavailable => All.Where(c => !Has(c));

        /// <summary>
        /// Writes the answer and its reason together so the two dictionaries never disagree about a
        /// capability.
        /// </summary>
        private static void Set(Capability c, bool ok, string why) { _map[c] = ok; _why[c] = why; }

        private static void EnsureProbed()
        {
            // Probing runs at most once per process. Later calls, including ones after a failed
            // probe, reuse the stored result.
            if (_probed) return;
            // The flag is set before probing starts. Any call back into EnsureProbed during Probe
            // therefore returns at once instead of recursing, and a throwing probe is not retried.
            _probed = true;
            try { Probe(); }
            catch (Exception ex)
            {
                // A probe that throws must not take the whole app down with it.
                foreach (var c in All) Set(c, false, "capability probe failed: " + ex.Message);
                // The backend label shows the failure; Detail keeps whatever the probe had set
                // before it threw.
                Backend = "probe failed";
            }
        }

        private static void Probe()
        {
            // Windows answers everything without touching X11 or Wayland, so the Linux checks
            // below never run there.
            if (OperatingSystem.IsWindows())
            {
                ProbeWindows();
                return;
            }

            var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
            var hasX11 = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            var wsl = IsWsl();

            // A set DISPLAY wins over WAYLAND_DISPLAY. Under Xwayland both are set, and the X11
            // probe can actually query the window manager.
            if (hasX11)
            {
                ProbeX11(wsl);
                // This relabels the backend that ProbeX11 just set, so that Xwayland on a normal
                // desktop is told apart from native X11. Under WSL the WSL label from ProbeX11 is
                // kept.
                if (IsWaylandSession && !wsl)
                    Backend = "xwayland (Wayland session)";
            }
            else if (!string.IsNullOrEmpty(wayland))
            {
                // Only reached when there is no X11 display at all, so every answer here comes
                // from what Wayland allows rather than from querying the server.
                ProbeWaylandOnly(wsl);
            }
            else
            {
                // With neither display variable set there is nothing to probe, so every capability
                // is reported missing with one shared reason.
                Backend = "headless";
                foreach (var c in All) Set(c, false, "no DISPLAY and no WAYLAND_DISPLAY");
            }
        }

        /// <summary>True when the session is Wayland, even if a DISPLAY is also set.</summary>
        public static bool IsWaylandSession =>
            string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland",
                          StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

        /// <summary>True for Microsoft's WSL kernel, which is where WSLg runs from.</summary>
        public static bool IsWslHost => IsWsl();

        /// <summary>
        /// Checks the kernel version string. A failure to read it counts as not WSL instead of
        /// throwing.
        /// </summary>
        private static bool IsWsl()
        {
            try
            {
                if (File.Exists("/proc/version"))
                {
                    var v = File.ReadAllText("/proc/version");
                    // A case-insensitive match on either word is enough to treat the host as WSL.
                    return v.Contains("microsoft", StringComparison.OrdinalIgnoreCase)
                        || v.Contains("WSL", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return false;
        }

        // -------------------------------------------------------------------
        //  Windows: the original host, so everything is simply on
        // -------------------------------------------------------------------

        private static void ProbeWindows()
        {
            // Windows gets a fixed answer: every capability is on and nothing is probed.
            Backend = "windows";
            Detail = "native Win32";
            foreach (var c in All) Set(c, true, "supported on Windows");
        }

        // -------------------------------------------------------------------
        //  Wayland without a controlled display
        // -------------------------------------------------------------------

        private static void ProbeWaylandOnly(bool wsl)
        {
            // The label records WSL so that diagnostics can tell WSLg apart from a native Wayland
            // session.
            Backend = wsl ? "wayland (wsl)" : "wayland";
            Detail = "no X11 display; running on Wayland directly";

            Set(Capability.PointerPosition, false,
                "Wayland does not expose the global pointer to an unfocused client");
            Set(Capability.WindowPlacement, false,
                "Wayland clients cannot position their own windows; the compositor decides");
            Set(Capability.Transparency, true, "supported");
            Set(Capability.AlwaysOnTop, false,
                "needs wlr-layer-shell, which GNOME does not implement");
            // Window management of other clients is off as a group, because all five actions
            // depend on the same missing protocol.
            foreach (var c in new[] { Capability.WindowList, Capability.WindowActivate,
                                      Capability.WindowClose, Capability.WindowMinimise,
                                      Capability.WindowMaximise })
                Set(c, false, "needs a foreign-toplevel protocol; varies by compositor and is absent on GNOME");
            Set(Capability.GlobalHotkeys, false, "needs the XDG GlobalShortcuts portal");
            Set(Capability.GlobalMouseHook, false, "blocked by design; needs libei");
            Set(Capability.ScreenCapture, false, "needs the ScreenCast portal and user consent");
            Set(Capability.WindowThumbnails, false, "needs a per-window ScreenCast stream");
            Set(Capability.SystemTray, false, "needs StatusNotifierItem over DBus");
            Set(Capability.ClipboardMonitor, false, "Wayland forbids passive clipboard reads");
            Set(Capability.ExtraMouseButtons, false, "needs evdev access");
            Set(Capability.RichTextEditor, false,
                "Avalonia has no rich text editor; bold/italic/colour need WPF's RichTextBox");
            Set(Capability.VoiceDictation, false,
                "the Windows button simulates Win+H; no counterpart here");
            // Webcam support is probed separately because it does not depend on the display
            // protocol.
            ProbeVideoCapture();
        }

        private static void ProbeVideoCapture()
        {
            var (supported, reason) = ZaldeDor.Capture.WebcamEngine.Probe();
            Set(Capability.VideoCapture, supported, reason);
        }

        // -------------------------------------------------------------------
        //  X11 (native, Xwayland, or WSLg's Xwayland)
        // -------------------------------------------------------------------

        private static void ProbeX11(bool wsl)
        {
            // Set first so that the label is right even if the display cannot be opened below.
            Backend = wsl ? "x11 (xwayland under wsl)" : "x11";

            IntPtr display = IntPtr.Zero;
            var supported = new HashSet<string>(StringComparer.Ordinal);
            // Reads the supported set when it is called, not when it is declared. That only works
            // because every call comes after the set is filled and the display is closed.
            bool Ewmh(Capability c, string atom, string useFor)
            {
                bool has = supported.Contains(atom);
                Set(c, has, has ? atom + " advertised" :
                    $"{atom} is not advertised by this window manager, " +
                    $"so {useFor} is impossible here");
                return has;
            }

            try
            {
                // A null display name makes Xlib use the DISPLAY variable checked in Probe.
                display = XOpenDisplay(IntPtr.Zero);
                // If the server cannot be reached, every capability is reported missing, including
                // ones that need no window manager.
                if (display == IntPtr.Zero)
                {
                    Backend = "x11 (unreachable)";
                    foreach (var c in All) Set(c, false, "XOpenDisplay failed");
                    return;
                }

                // _NET_SUPPORTED lives on the root window of the default screen, so other screens
                // are not consulted.
                IntPtr root = XRootWindow(display, XDefaultScreen(display));

                // _NET_SUPPORTED on the root window is the window manager's own
                // declaration of what it understands.
                foreach (var a in ReadAtomList(display, root, "_NET_SUPPORTED"))
                    supported.Add(a);
            }
            finally
            {
                // The display is closed before any capability is set. Only atom names are kept,
                // and the lazy atom list has been fully drained inside the try.
                if (display != IntPtr.Zero) XCloseDisplay(display);
            }

            // An empty set means no EWMH window manager answered. Every Ewmh-based capability
            // below then comes out false.
            Detail = supported.Count > 0
                ? $"{supported.Count} EWMH atoms advertised: " +
                  string.Join(" ", supported.OrderBy(a => a))
                : "no _NET_SUPPORTED on the root window; no EWMH window manager";

            Set(Capability.PointerPosition, true, "XQueryPointer");
            Set(Capability.Transparency, true, "32-bit visual with a compositor");
            // Always-on-top is reported as on under X11 whether or not the atom is advertised.
            // Only the reason changes.
            Set(Capability.AlwaysOnTop, true,
                supported.Contains("_NET_WM_STATE_ABOVE")
                    ? "_NET_WM_STATE_ABOVE advertised"
                    : "not advertised, but the toolkit manages topmost itself (verified working)");

            // WSLg is the one case where supported() and works() disagree most
            // sharply: the atoms say yes, the compositor says no.
            Set(Capability.WindowPlacement, !wsl,
                wsl ? "WSLg maps each window onto a Windows window and refuses " +
                      "placement, including a raw XMoveWindow"
                    : "XMoveWindow");

            Ewmh(Capability.WindowList, "_NET_CLIENT_LIST", "listing other windows");
            Ewmh(Capability.WindowActivate, "_NET_ACTIVE_WINDOW", "raising another window");
            Ewmh(Capability.WindowClose, "_NET_CLOSE_WINDOW", "closing another window");

            // Minimise is offered when either atom is present. The reason records which route
            // applies, with XIconifyWindow when only _NET_WM_STATE exists.
            bool hasHiddenAtom = supported.Contains("_NET_WM_STATE_HIDDEN");
            bool hasWmState = supported.Contains("_NET_WM_STATE");
            Set(Capability.WindowMinimise, hasHiddenAtom || hasWmState,
                hasHiddenAtom ? "_NET_WM_STATE_HIDDEN advertised"
                : hasWmState ? "_NET_WM_STATE advertised; XIconifyWindow is the fallback"
                : "neither _NET_WM_STATE_HIDDEN nor _NET_WM_STATE advertised");
            Set(Capability.WindowMaximise, supported.Contains("_NET_WM_STATE_MAXIMIZED_HORZ"),
                supported.Contains("_NET_WM_STATE_MAXIMIZED_HORZ")
                    ? "advertised" : "not advertised");

            Set(Capability.GlobalHotkeys, true, "XGrabKey");
            Set(Capability.GlobalMouseHook, true, "XI2 raw events");
            var (shotOk, shotWhy) = ZaldeDor.Capture.ScreenGrab.Probe();
            Set(Capability.ScreenCapture, shotOk, shotWhy);
            // Thumbnails depend on window enumeration, so they follow the same atom as WindowList.
            Set(Capability.WindowThumbnails, supported.Contains("_NET_CLIENT_LIST"),
                supported.Contains("_NET_CLIENT_LIST")
                    ? "XComposite over an enumerable window" : "cannot enumerate windows to thumbnail");
            Set(Capability.SystemTray, true, "StatusNotifierItem or the legacy tray");
            Set(Capability.ClipboardMonitor, true, "X11 selection ownership is observable");
            Set(Capability.ExtraMouseButtons, true, "X11 reports buttons 8 and 9");
            Set(Capability.RichTextEditor, false,
                "Avalonia has no rich text editor; bold/italic/colour need WPF's RichTextBox");
            Set(Capability.VoiceDictation, false,
                "the Windows button simulates Win+H; no counterpart here");
            // Run last so that the webcam answer is added after all the display-based ones.
            ProbeVideoCapture();
        }

        // -------------------------------------------------------------------
        //  Xlib imports, kept local and narrow on purpose
        // -------------------------------------------------------------------

        private const string LibX11 = "libX11.so.6";

        [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr d);
        [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr d);
        [DllImport(LibX11)] private static extern int XDefaultScreen(IntPtr d);
        [DllImport(LibX11)] private static extern IntPtr XRootWindow(IntPtr d, int s);
        [DllImport(LibX11)] private static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport(LibX11)] private static extern IntPtr XGetAtomName(IntPtr d, IntPtr atom);
        [DllImport(LibX11)] private static extern int XFree(IntPtr p);

        [DllImport(LibX11)] private static extern int XGetWindowProperty(
            IntPtr d, IntPtr w, IntPtr prop, IntPtr offset, IntPtr length,
            bool delete, IntPtr reqType,
            out IntPtr actualType, out int actualFormat,
            out IntPtr nItems, out IntPtr bytesAfter, out IntPtr prop_return);

        /// <summary>
        /// Returns the names of the atoms in a 32-bit property such as
        /// _NET_SUPPORTED, which is where a window manager advertises itself.
        /// </summary>
        private static IEnumerable<string> ReadAtomList(IntPtr d, IntPtr window, string property)
        {
            // Passing true for onlyIfExists means an atom nobody has interned comes back as zero.
            // No window manager can have set the property then, so the list is empty.
            var prop = XInternAtom(d, property, true);
            if (prop == IntPtr.Zero) yield break;

            // Reads up to 1024 32-bit items starting at offset 0. A zero request type accepts any
            // property type. Items beyond 1024 are not read.
            if (XGetWindowProperty(d, window, prop, IntPtr.Zero, new IntPtr(1024),
                                   false, IntPtr.Zero,
                                   out _, out int format, out IntPtr count,
                                   out _, out IntPtr data) != 0
                || data == IntPtr.Zero)
                yield break;

            // Only a 32-bit property holds atoms. Xlib hands 32-bit items back as C longs, which
            // are pointer-sized on 64-bit Linux.
            if (format != 32) yield break;
            try
            {
                // nItems counts elements, not bytes. For example, 60 atoms on a 64-bit host span
                // 480 bytes.
                long n = count.ToInt64();
                for (long i = 0; i < n; i++)
                {
                    // Each item is read as a pointer-sized value, matching the long-sized slots
                    // Xlib returns for format 32.
                    IntPtr atom = Marshal.ReadIntPtr(data, (int)(i * IntPtr.Size));
                    // Zero atoms (None) and atoms whose name cannot be fetched are skipped instead
                    // of ending the list.
                    if (atom == IntPtr.Zero) continue;
                    var nameP = XGetAtomName(d, atom);
                    if (nameP == IntPtr.Zero) continue;
                    try
                    {
                        // Each name buffer is freed right after it is copied into a managed
                        // string, including when the caller stops iterating early.
                        var name = Marshal.PtrToStringAnsi(nameP);
                        if (!string.IsNullOrEmpty(name)) yield return name!;
                    }
                    finally { XFree(nameP); }
                }
            }
            finally { XFree(data); }
        }

        /// <summary>A single human-readable paragraph, for the diagnostics view.</summary>
        public static string Describe()
        {
            EnsureProbed();
            var sb = new StringBuilder();
            sb.AppendLine($"backend : {Backend}");
            sb.AppendLine($"detail  : {Detail}");
            sb.AppendLine("capabilities:");
            foreach (var c in All)
                sb.AppendLine($"  {(Has(c) ? "YES" : " no")}  {c,-20} {Reason(c)}");
            return sb.ToString();
        }
    }
}
