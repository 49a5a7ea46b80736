using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZaldeDor.Platform
{
    public enum RawInputKind { KeyDown, KeyUp, ButtonDown, ButtonUp }

    /// <summary>One raw event: KeyName/KeySym for keys (unshifted level), Code the X button number for buttons.</summary>
    public readonly record struct RawInputEvent(RawInputKind Kind, string KeyName, long KeySym, int Code);

    /// <summary>
    /// Passive global key and button observer over XInput2 raw events on the root window: it sees
    /// everything without grabbing, so the focused app still gets its input. The static side is one
    /// shared observer thread (RawInput is raised on it); instances watch for a double-tapped key
    /// or a mouse button on top of it.
    /// </summary>
    public sealed class X11RawKeys : IDisposable
    {
        private const string LibX11 = "libX11.so.6";
        private const string LibXi = "libXi.so.6";
        private const int GenericEvent = 35, XIAllMasterDevices = 1;
        private const int XI_RawKeyPress = 13, XI_RawKeyRelease = 14, XI_RawButtonPress = 15, XI_RawButtonRelease = 16;
        private const int DoubleTapMs = 400;

        [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
        [DllImport(LibX11)] private static extern int XCloseDisplay(nint d);
        [DllImport(LibX11)] private static extern nint XDefaultRootWindow(nint d);
        [DllImport(LibX11)] private static extern bool XQueryExtension(nint d, string name, out int opcode, out int ev, out int err);
        [DllImport(LibX11)] private static extern int XNextEvent(nint d, nint ev);
        [DllImport(LibX11)] private static extern bool XGetEventData(nint d, nint cookie);
        [DllImport(LibX11)] private static extern void XFreeEventData(nint d, nint cookie);
        [DllImport(LibX11)] private static extern int XSync(nint d, bool discard);
        [DllImport(LibX11)] private static extern nint XkbKeycodeToKeysym(nint d, uint keycode, int group, int level);
        [DllImport(LibX11)] private static extern nint XKeysymToString(nint keysym);
        [DllImport(LibX11)] private static extern nint XStringToKeysym(string name);
        [DllImport(LibXi)] private static extern int XIQueryVersion(nint d, ref int major, ref int minor);
        [DllImport(LibXi)] private static extern int XISelectEvents(nint d, nint window, nint masks, int count);

        private static readonly object _observerGate = new();
        private static nint _display;
        private static int _opcode;
        private static volatile bool _observing;
        private static string _observerStatus = "not started";

        /// <summary>Every raw key and button event, raised on the observer thread.</summary>
        public static event Action<RawInputEvent>? RawInput;

        public static bool IsObserving => _observing;

        /// <summary>Starts the shared observer unless it is running; a failed start is retried on the next call.</summary>
        public static void EnsureObserver()
        {
            lock (_observerGate)
            {
                if (_observing) return;
                try
                {
                    if (_display == 0 && (_display = XOpenDisplay(0)) == 0) { _observerStatus = "no X display"; return; }
                    if (!XQueryExtension(_display, "XInputExtension", out _opcode, out _, out _))
                    { _observerStatus = "XInput extension missing"; return; }
                    // 2.2 is asked for because raw events reach the root regardless of grabs only
                    // for clients that announce 2.1 or later.
                    int major = 2, minor = 2;
                    if (XIQueryVersion(_display, ref major, ref minor) != 0 || major < 2 || (major == 2 && minor < 1))
                    { _observerStatus = $"XInput2 too old ({major}.{minor})"; return; }

                    // XIEventMask { int deviceid; int mask_len; unsigned char* mask; }
                    var bits = Marshal.AllocHGlobal(4);
                    var mask = Marshal.AllocHGlobal(8 + nint.Size);
                    try
                    {
                        Marshal.WriteInt32(bits, (1 << XI_RawKeyPress) | (1 << XI_RawKeyRelease)
                                                 | (1 << XI_RawButtonPress) | (1 << XI_RawButtonRelease));
                        Marshal.WriteInt32(mask, 0, XIAllMasterDevices);
                        Marshal.WriteInt32(mask, 4, 4);
                        Marshal.WriteIntPtr(mask, 8, bits);
                        if (XISelectEvents(_display, XDefaultRootWindow(_display), mask, 1) != 0)
                        { _observerStatus = "XISelectEvents refused"; return; }
                        // Synced so the selection is in force when this returns.
                        XSync(_display, false);
                    }
                    finally { Marshal.FreeHGlobal(mask); Marshal.FreeHGlobal(bits); }

                    _observing = true;
                    _observerStatus = "observing XInput2 raw events";
                    new Thread(ObserveLoop) { IsBackground = true, Name = "x11-raw-input" }.Start();
                }
                catch (Exception e) { _observerStatus = $"{e.GetType().Name}: {e.Message}"; }
            }
        }

        private static void ObserveLoop()
        {
            // Only this thread touches the display once it runs, so it can block in XNextEvent.
            var ev = Marshal.AllocHGlobal(192);
            // XGenericEventCookie: type, serial, send_event, display, then int extension, int evtype,
            // unsigned cookie, void* data. XIRawEvent after its header: Time, deviceid, sourceid, detail.
            int extOff = 4 * nint.Size, dataOff = extOff + 8 + (nint.Size == 8 ? 8 : 4);
            int detailOff = 4 * nint.Size + 8 + nint.Size + 8;
            try
            {
                while (true)
                {
                    XNextEvent(_display, ev);
                    if (Marshal.ReadInt32(ev) != GenericEvent || Marshal.ReadInt32(ev, extOff) != _opcode) continue;
                    if (!XGetEventData(_display, ev)) continue;
                    RawInputEvent e;
                    try
                    {
                        int type = Marshal.ReadInt32(ev, extOff + 4);
                        int detail = Marshal.ReadInt32(Marshal.ReadIntPtr(ev, dataOff), detailOff);
                        if (type is XI_RawButtonPress or XI_RawButtonRelease)
                            e = new(type == XI_RawButtonPress ? RawInputKind.ButtonDown : RawInputKind.ButtonUp, "", 0, detail);
                        else
                        {
                            // Level 0 of group 0, so Shift+a still reports "a".
                            var sym = XkbKeycodeToKeysym(_display, (uint)detail, 0, 0);
                            var name = sym == 0 ? "" : Marshal.PtrToStringAnsi(XKeysymToString(sym)) ?? "";
                            e = new(type == XI_RawKeyPress ? RawInputKind.KeyDown : RawInputKind.KeyUp, name, (long)sym, detail);
                        }
                    }
                    finally { XFreeEventData(_display, ev); }

                    // Each subscriber runs on its own so one that throws can't starve the rest.
                    if (RawInput is { } handlers)
                        foreach (Action<RawInputEvent> h in handlers.GetInvocationList())
                            try { h(e); } catch (Exception ex) { Console.WriteLine($"[rawkeys] {ex.Message}"); }
                }
            }
            catch (Exception e) { _observerStatus = $"observer died: {e.Message}"; }
            finally
            {
                Marshal.FreeHGlobal(ev);
                lock (_observerGate)
                {
                    _observing = false;
                    XCloseDisplay(_display);
                    _display = 0;
                }
            }
        }

        // ---------------- instance: double-tap and button watches ----------------

        private readonly object _gate = new();
        private readonly HashSet<int> _othersDown = new();
        private long _tapSym;
        private Action? _onDoubleTap, _onButton;
        private int _button = -1;
        private bool _tapDown;
        private long _lastTap;
        private bool _subscribed;

        public string Status { get; private set; } = "not watching";

        /// <summary>Calls <paramref name="onDoubleTap"/> when the key is pressed twice, on its own, within 400 ms.</summary>
        public bool WatchDoubleTap(string keysym, Action onDoubleTap)
        {
            var sym = (long)XStringToKeysym(keysym);
            if (sym == 0) { Status = $"unknown key '{keysym}'"; return false; }
            if (!Subscribe()) return false;
            lock (_gate) { _tapSym = sym; _onDoubleTap = onDoubleTap; _lastTap = 0; }
            Status = $"double-tap {keysym} ({_observerStatus})";
            return true;
        }

        /// <summary>Calls <paramref name="onPress"/> on each press of X button <paramref name="button"/>; -1 turns it off.</summary>
        public void WatchButton(int button, Action onPress)
        {
            lock (_gate) { _button = button; _onButton = button > 0 ? onPress : null; }
            if (button > 0) Subscribe();
        }

        private bool Subscribe()
        {
            EnsureObserver();
            if (!IsObserving) { Status = _observerStatus; return false; }
            lock (_gate)
            {
                if (!_subscribed) { RawInput += OnRaw; _subscribed = true; }
            }
            return true;
        }

        private void OnRaw(RawInputEvent e)
        {
            Action? fire = null;
            lock (_gate)
            {
                switch (e.Kind)
                {
                    case RawInputKind.ButtonDown when e.Code == _button:
                        fire = _onButton;
                        break;
                    case RawInputKind.KeyDown when e.KeySym == _tapSym && _tapSym != 0:
                        // A press while already down is auto-repeat, not a tap.
                        if (_tapDown) break;
                        _tapDown = true;
                        long now = Environment.TickCount64;
                        if (_othersDown.Count > 0) _lastTap = 0;
                        else if (_lastTap != 0 && now - _lastTap <= DoubleTapMs) { _lastTap = 0; fire = _onDoubleTap; }
                        else _lastTap = now;
                        break;
                    case RawInputKind.KeyUp when e.KeySym == _tapSym:
                        _tapDown = false;
                        break;
                    case RawInputKind.KeyDown:
                        // Any other key between the taps (or held with them) breaks the pair.
                        _othersDown.Add(e.Code);
                        _lastTap = 0;
                        break;
                    case RawInputKind.KeyUp:
                        _othersDown.Remove(e.Code);
                        break;
                }
            }
            fire?.Invoke();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_subscribed) RawInput -= OnRaw;
                _subscribed = false;
                _onDoubleTap = _onButton = null;
            }
        }
    }
}
