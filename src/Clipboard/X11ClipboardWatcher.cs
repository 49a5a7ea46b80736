using System.Runtime.InteropServices;

namespace ZaldeDor.Clipboard;

/// <summary>
/// Event-driven X11 clipboard watcher using XFixes selection notifications —
/// a callback fires when the clipboard owner changes.
/// Dedicated long-lived background thread with its own Display connection.
/// X11-only: Start() returns false when no X display or XFixes is available.
/// </summary>
internal sealed class X11ClipboardWatcher : IDisposable
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXfixes = "libXfixes.so.3";
    private const ulong XFixesSetSelectionOwnerNotifyMask = 1UL;

    [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr d);
    [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr d);
    [DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr d);
    [DllImport(LibX11)] private static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
    [DllImport(LibX11)] private static extern int XPending(IntPtr d);
    [DllImport(LibX11)] private static extern int XNextEvent(IntPtr d, IntPtr ev);
    [DllImport(LibXfixes)] private static extern bool XFixesQueryExtension(IntPtr d, out int eventBase, out int errorBase);
    [DllImport(LibXfixes)] private static extern void XFixesSelectSelectionInput(IntPtr d, IntPtr win, IntPtr selection, ulong mask);

    private IntPtr _display;
    private Thread? _thread;
    private volatile bool _running;
    private int _eventBase;

    /// <summary>Fired (from the background thread) when the CLIPBOARD selection owner changes. Subscribers marshal to UI.</summary>
    public event Action? OwnerChanged;
    public string Status { get; private set; } = "not started";

    /// <summary>
    /// Returns false without throwing; Status holds the reason. Calling this twice opens a second
    /// display and starts a second thread.
    /// </summary>
    public bool Start()
    {
        try
        {
            // A null display name makes Xlib use the DISPLAY environment variable, so this fails
            // under Wayland-only sessions without XWayland.
            _display = XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero) { Status = "no X display"; return false; }
            if (!XFixesQueryExtension(_display, out _eventBase, out _)) { Status = "XFixes extension missing"; return false; }
            var root = XDefaultRootWindow(_display);
            var clip = XInternAtom(_display, "CLIPBOARD", false);
            // Asks the X server to report owner changes of CLIPBOARD on the root window; PRIMARY
            // selection changes are not reported.
            XFixesSelectSelectionInput(_display, root, clip, XFixesSetSelectionOwnerNotifyMask);
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "clipboard-watch" };
            _thread.Start();
            Status = "watching";
            return true;
        }
        catch (Exception e) { Status = $"{e.GetType().Name}: {e.Message}"; return false; }
    }

    private void Loop()
    {
        // 192 bytes covers the largest XEvent union on 64-bit Xlib; XNextEvent writes a whole
        // event here, so a smaller buffer would overrun.
        var ev = Marshal.AllocHGlobal(192);
        try
        {
            while (_running)
            {
                // Polling XPending instead of blocking in XNextEvent lets the loop see _running go
                // false within about 60 ms, so Dispose can join the thread.
                if (XPending(_display) == 0) { Thread.Sleep(60); continue; }
                XNextEvent(_display, ev); // XEvent is a discriminated union; type is the first int
                // The XFixes selection-notify event type is the extension's event base plus zero,
                // so only owner changes match; all other events are drained and dropped.
                if (Marshal.ReadInt32(ev) == _eventBase) OwnerChanged?.Invoke();
            }
        }
        catch (Exception e) { Status = $"watch loop died: {e.Message}"; }
        finally { Marshal.FreeHGlobal(ev); }
    }

    public void Dispose()
    {
        _running = false;
        // Join waits at most 500 ms; the display is closed afterwards, so a loop still inside
        // XPending at that moment would use a closed connection.
        _thread?.Join(500);
        if (_display != IntPtr.Zero) { XCloseDisplay(_display); _display = IntPtr.Zero; }
    }
}
