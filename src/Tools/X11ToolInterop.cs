using System;
using System.Runtime.InteropServices;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Tools;

/// <summary>
/// The small X calls the tools make: a synthetic key tap (XTEST), the colour picker's pointer grab
/// and pixel reads, and per-frame window moves. All over X11Behaviour's shared connection.
/// </summary>
internal static class X11ToolInterop
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXtst = "libXtst.so.6";
    public const uint Button1Mask = 1 << 8, Button3Mask = 1 << 10;
    private const int XC_crosshair = 34, GrabModeAsync = 1, ZPixmap = 2;
    private const uint PointerEvents = (1 << 2) | (1 << 3) | (1 << 6);   // ButtonPress, ButtonRelease, PointerMotion

    [DllImport(LibX11)] private static extern int XDefaultScreen(nint d);
    [DllImport(LibX11)] private static extern int XDisplayWidth(nint d, int screen);
    [DllImport(LibX11)] private static extern int XDisplayHeight(nint d, int screen);
    [DllImport(LibX11)] private static extern nint XStringToKeysym(string name);
    [DllImport(LibX11)] private static extern byte XKeysymToKeycode(nint d, nint keysym);
    [DllImport(LibX11)] private static extern int XFlush(nint d);
    [DllImport(LibX11)] private static extern int XSync(nint d, bool discard);
    [DllImport(LibX11)] private static extern nint XCreateFontCursor(nint d, uint shape);
    [DllImport(LibX11)] private static extern int XFreeCursor(nint d, nint cursor);
    [DllImport(LibX11)] private static extern int XGrabPointer(nint d, nint window, bool ownerEvents, uint eventMask,
        int pointerMode, int keyboardMode, nint confineTo, nint cursor, nint time);
    [DllImport(LibX11)] private static extern int XUngrabPointer(nint d, nint time);
    [DllImport(LibX11)] private static extern bool XQueryPointer(nint d, nint w, out nint root, out nint child,
        out int rx, out int ry, out int wx, out int wy, out uint mask);
    [DllImport(LibX11)] private static extern nint XGetImage(nint d, nint drawable, int x, int y, uint w, uint h, nuint planes, int format);
    [DllImport(LibX11)] private static extern nuint XGetPixel(nint image, int x, int y);
    [DllImport(LibX11)] private static extern int XDestroyImage(nint image);
    [DllImport(LibX11)] private static extern int XQueryKeymap(nint d, byte[] keys);
    [DllImport(LibX11)] private static extern int XMoveResizeWindow(nint d, nint w, int x, int y, uint width, uint height);
    [DllImport(LibXtst)] private static extern bool XTestQueryExtension(nint d, out int ev, out int err, out int major, out int minor);
    [DllImport(LibXtst)] private static extern int XTestFakeKeyEvent(nint d, uint keycode, bool isPress, nint delay);

    /// <summary>Only touched inside X11Behaviour.With, i.e. under its lock.</summary>
    private static nint _cursor;

    public static string Status { get; private set; } = "not used yet";

    /// <summary>Status for the callers that report it: With returns its fallback without running f
    /// when there is no connection (or f threw), so that reason stands unless f replaces it.</summary>
    private static bool Report(Func<nint, bool> f)
    {
        Status = "no X connection, or the X call failed";
        return X11Behaviour.With(f, false);
    }

    private static bool Done(bool ok, string why)
    {
        Status = ok ? "ok" : why;
        return ok;
    }

    /// <summary>A synthetic press and release of the key, as if typed.</summary>
    public static bool TapKey(string keysym) => Report(d =>
    {
        if (!XTestQueryExtension(d, out _, out _, out _, out _)) return Done(false, "XTEST extension missing");
        var sym = XStringToKeysym(keysym);
        if (sym == 0) return Done(false, $"unknown key '{keysym}'");
        uint code = XKeysymToKeycode(d, sym);
        if (code == 0) return Done(false, $"'{keysym}' is not on this keyboard");
        XTestFakeKeyEvent(d, code, true, 0);
        XTestFakeKeyEvent(d, code, false, 0);
        XFlush(d);
        return Done(true, "");
    });

    /// <summary>Grabs the pointer globally with a crosshair so picking clicks reach no window.</summary>
    public static bool GrabForPick() => Report(d =>
    {
        if (_cursor == 0) _cursor = XCreateFontCursor(d, XC_crosshair);
        int r = XGrabPointer(d, X11Behaviour.Root(), false, PointerEvents, GrabModeAsync, GrabModeAsync, 0, _cursor, 0);
        XFlush(d);
        // GrabSuccess 0; AlreadyGrabbed 1, GrabInvalidTime 2, GrabNotViewable 3, GrabFrozen 4.
        return Done(r == 0, r == 1 ? "another program holds the pointer" : $"pointer grab refused ({r})");
    });

    public static void Ungrab() => X11Behaviour.With(d =>
    {
        XUngrabPointer(d, 0);
        if (_cursor != 0) { XFreeCursor(d, _cursor); _cursor = 0; }
        // The grab sent its pointer events to this connection; nothing reads them, so drop them.
        XSync(d, true);
        return true;
    }, false);

    public static (int x, int y, uint mask)? QueryPointer() => X11Behaviour.With<(int, int, uint)?>(d =>
        XQueryPointer(d, X11Behaviour.Root(), out _, out _, out var x, out var y, out _, out _, out var mask)
            ? (x, y, mask) : null, null);

    /// <summary>The root window's pixel at (x, y), or null off screen.</summary>
    public static (byte r, byte g, byte b)? GetPixel(int x, int y) => X11Behaviour.With<(byte, byte, byte)?>(d =>
    {
        // Outside the root XGetImage raises BadMatch, so the bounds are checked first.
        int s = XDefaultScreen(d);
        if (x < 0 || y < 0 || x >= XDisplayWidth(d, s) || y >= XDisplayHeight(d, s)) return null;
        var img = XGetImage(d, X11Behaviour.Root(), x, y, 1, 1, nuint.MaxValue, ZPixmap);
        if (img == 0) return null;
        try
        {
            // TrueColor 24/32-bit visuals hold 0xRRGGBB.
            ulong p = XGetPixel(img, 0, 0);
            return ((byte)(p >> 16), (byte)(p >> 8), (byte)p);
        }
        finally { XDestroyImage(img); }
    }, null);

    public static bool EscapeDown() => X11Behaviour.With(d =>
    {
        var keys = new byte[32];
        XQueryKeymap(d, keys);
        int code = XKeysymToKeycode(d, 0xff1b);   // XK_Escape
        return code != 0 && (keys[code >> 3] & (1 << (code & 7))) != 0;
    }, false);

    /// <summary>Moves and sizes a window in one request; called once per animation frame.</summary>
    public static void MoveResize(nint id, int x, int y, int w, int h) => X11Behaviour.With(d =>
    {
        // A zero size is a BadValue error, so a frame never shrinks below one pixel.
        XMoveResizeWindow(d, id, x, y, (uint)Math.Max(1, w), (uint)Math.Max(1, h));
        XFlush(d);
        return true;
    }, false);
}
