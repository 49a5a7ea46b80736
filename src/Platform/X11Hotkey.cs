using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// System-wide key combos through XGrabKey on the root window. One instance holds any number of
    /// combos on its own Display; a background thread reads their KeyPress events and runs the
    /// callbacks there (off the UI thread). Dispose releases every grab.
    /// </summary>
    public sealed class X11Hotkey : IDisposable
    {
        [Flags]
        public enum Mod { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Super = 8 }

        private const string LibX11 = "libX11.so.6";
        private const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;
        private const int KeyPress = 2, GrabModeAsync = 1, BadAccess = 10;

        private delegate int XErrorHandler(nint display, nint error);

        [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
        [DllImport(LibX11)] private static extern int XCloseDisplay(nint d);
        [DllImport(LibX11)] private static extern nint XDefaultRootWindow(nint d);
        [DllImport(LibX11)] private static extern nint XStringToKeysym(string name);
        [DllImport(LibX11)] private static extern byte XKeysymToKeycode(nint d, nint keysym);
        [DllImport(LibX11)] private static extern int XGrabKey(nint d, int keycode, uint modifiers, nint window, bool ownerEvents, int pointerMode, int keyboardMode);
        [DllImport(LibX11)] private static extern int XUngrabKey(nint d, int keycode, uint modifiers, nint window);
        [DllImport(LibX11)] private static extern int XSync(nint d, bool discard);
        [DllImport(LibX11)] private static extern int XPending(nint d);
        [DllImport(LibX11)] private static extern int XNextEvent(nint d, nint ev);
        [DllImport(LibX11)] private static extern nint XSetErrorHandler(nint handler);

        // NumLock and CapsLock change the event state, so each combo is grabbed under all four
        // lock combinations and they are masked off again when matching.
        private static readonly uint[] LockVariants = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

        // Errors from XGrabKey arrive asynchronously; a handler is swapped in around XSync to
        // catch a BadAccess (combo already grabbed by another client). Kept in a static so the
        // delegate is never collected while Xlib holds its pointer.
        private static readonly XErrorHandler _onError = OnError;
        private static readonly nint _onErrorPtr = Marshal.GetFunctionPointerForDelegate(_onError);
        private static readonly object _errorGate = new();
        private static nint _errorDisplay, _previousHandler;
        private static int _errorCode;

        private readonly object _gate = new();
        private readonly Dictionary<(int Code, uint Mask), Action> _combos = new();
        private nint _display;
        private Thread? _thread;
        private volatile bool _running;

        /// <summary>Why the last Register failed.</summary>
        public string Status { get; private set; } = "nothing registered";

        public bool Register(string keysym, Mod mods, Action onPressed)
        {
            lock (_gate)
            {
                if (_display == 0 && (_display = XOpenDisplay(0)) == 0) { Status = "no X display"; return false; }
                var sym = XStringToKeysym(keysym);
                if (sym == 0) { Status = $"unknown key '{keysym}'"; return false; }
                int code = XKeysymToKeycode(_display, sym);
                if (code == 0) { Status = $"'{keysym}' is not on this keyboard"; return false; }

                uint mask = (mods.HasFlag(Mod.Ctrl) ? ControlMask : 0) | (mods.HasFlag(Mod.Alt) ? Mod1Mask : 0)
                          | (mods.HasFlag(Mod.Shift) ? ShiftMask : 0) | (mods.HasFlag(Mod.Super) ? Mod4Mask : 0);
                var root = XDefaultRootWindow(_display);
                int error;
                lock (_errorGate)
                {
                    _errorDisplay = _display;
                    _errorCode = 0;
                    _previousHandler = XSetErrorHandler(_onErrorPtr);
                    foreach (var v in LockVariants)
                        XGrabKey(_display, code, mask | v, root, false, GrabModeAsync, GrabModeAsync);
                    XSync(_display, false);
                    XSetErrorHandler(_previousHandler);
                    error = _errorCode;
                    _errorDisplay = 0;
                }
                if (error != 0)
                {
                    // Variants that did succeed are released so a refused combo holds nothing.
                    foreach (var v in LockVariants) XUngrabKey(_display, code, mask | v, root);
                    XSync(_display, false);
                    Status = error == BadAccess
                        ? $"{keysym} with {mods} is already taken by another program"
                        : $"X error {error} grabbing {keysym}";
                    return false;
                }
                _combos[(code, mask)] = onPressed;
                Status = "ok";
                if (_thread == null)
                {
                    _running = true;
                    _thread = new Thread(Loop) { IsBackground = true, Name = "x11-hotkey" };
                    _thread.Start();
                }
                return true;
            }
        }

        private static int OnError(nint display, nint error)
        {
            // Errors of other connections (Avalonia's, say) go on to the handler that was there.
            if (display != _errorDisplay)
                return _previousHandler != 0
                    ? Marshal.GetDelegateForFunctionPointer<XErrorHandler>(_previousHandler)(display, error) : 0;
            // XErrorEvent: int type, Display*, XID resourceid, unsigned long serial, then error_code.
            _errorCode = Marshal.ReadByte(error, 4 * nint.Size);
            return 0;
        }

        private void Loop()
        {
            var ev = Marshal.AllocHGlobal(192);
            try
            {
                while (_running)
                {
                    Action? fire = null;
                    lock (_gate)
                    {
                        // Polled rather than blocking so Register and Dispose can use the same
                        // connection between reads; Monitor.Wait sleeps 30 ms with the lock let go.
                        if (_display == 0 || XPending(_display) == 0) { Monitor.Wait(_gate, 30); continue; }
                        XNextEvent(_display, ev);
                        if (Marshal.ReadInt32(ev) == KeyPress)
                        {
                            // XKeyEvent: type, serial, send_event, display, window, root, subwindow,
                            // time (8 word-sized slots), then x, y, x_root, y_root, state, keycode.
                            int off = 8 * nint.Size + 16;
                            uint state = (uint)Marshal.ReadInt32(ev, off) & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
                            _combos.TryGetValue((Marshal.ReadInt32(ev, off + 4), state), out fire);
                        }
                    }
                    if (fire != null)
                        try { fire(); } catch (Exception e) { Console.WriteLine($"[hotkey] {e.Message}"); }
                }
            }
            catch (Exception e) { Status = $"hotkey loop died: {e.Message}"; }
            finally { Marshal.FreeHGlobal(ev); }
        }

        public void Dispose()
        {
            _running = false;
            _thread?.Join(500);
            lock (_gate)
            {
                if (_display == 0) return;
                var root = XDefaultRootWindow(_display);
                foreach (var (code, mask) in _combos.Keys)
                    foreach (var v in LockVariants) XUngrabKey(_display, code, mask | v, root);
                // Synced before closing so the server has released the combos by the time a new
                // instance grabs them again.
                XSync(_display, false);
                XCloseDisplay(_display);
                _display = 0;
                _combos.Clear();
            }
        }
    }
}
