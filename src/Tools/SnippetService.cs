using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZaldeDor.Behaviour;
using ZaldeDor.Platform;

namespace ZaldeDor.Tools;

/// <summary>
/// Types a text snippet into the window that had focus before the palette or picker opened, key by
/// key through XTEST, as if typed on the keyboard.
/// </summary>
internal static class SnippetService
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXtst = "libXtst.so.6";
    private const uint XK_Return = 0xff0d, XK_Tab = 0xff09, XK_Shift_L = 0xffe1;

    [DllImport(LibX11)] private static extern byte XKeysymToKeycode(nint d, nint keysym);
    [DllImport(LibX11)] private static extern nint XkbKeycodeToKeysym(nint d, byte keycode, int group, int level);
    [DllImport(LibX11)] private static extern int XDisplayKeycodes(nint d, out int min, out int max);
    [DllImport(LibX11)] private static extern nint XGetKeyboardMapping(nint d, byte first, int count, out int symsPerCode);
    [DllImport(LibX11)] private static extern int XChangeKeyboardMapping(nint d, int first, int symsPerCode, nint[] syms, int count);
    [DllImport(LibX11)] private static extern int XFree(nint p);
    [DllImport(LibX11)] private static extern int XSync(nint d, bool discard);
    [DllImport(LibX11)] private static extern int XFlush(nint d);
    [DllImport(LibXtst)] private static extern bool XTestQueryExtension(nint d, out int ev, out int err, out int major, out int minor);
    [DllImport(LibXtst)] private static extern int XTestFakeKeyEvent(nint d, uint keycode, bool isPress, nint delay);

    private static nint _target;

    /// <summary>Remembers the focused window; called before the palette takes the focus. When that is
    /// this program's own (the floater menu took it), the topmost window of another program.</summary>
    public static void CaptureTarget()
    {
        _target = X11Behaviour.ActiveWindow();
        if (X11Behaviour.Pid(_target) == Environment.ProcessId) _target = X11Behaviour.TopmostForeignWindow();
    }

    /// <summary>
    /// Gives the remembered window the focus back and types the text into it. Runs off the UI
    /// thread: each key waits a moment so the receiving program keeps up.
    /// </summary>
    public static void TypeIntoTarget(string text)
    {
        var target = _target;
        _ = Task.Run(() =>
        {
            try
            {
                if (target != 0 && X11Behaviour.ActiveWindow() != target)
                {
                    X11Windows.Activate(target);
                    // The window manager hands the focus over in its own time.
                    for (int i = 0; i < 50 && X11Behaviour.ActiveWindow() != target; i++) Thread.Sleep(20);
                }
                Type(text);
            }
            catch (Exception ex) { Console.WriteLine("[snippets] typing failed: " + ex.Message); }
        });
    }

    private static void Type(string text)
    {
        if (!X11Behaviour.With(d => XTestQueryExtension(d, out _, out _, out _, out _), false))
        {
            Console.WriteLine("[snippets] no X connection, or the XTEST extension is missing");
            return;
        }
        // A keycode with no symbols, borrowed for characters the keyboard map lacks.
        byte spare = 0;
        foreach (var rune in text.Replace("\r\n", "\n").EnumerateRunes())
        {
            uint sym = rune.Value switch
            {
                '\n' => XK_Return,
                '\t' => XK_Tab,
                // Latin-1 keysyms equal their code points; the rest of Unicode is 0x01000000 + it.
                < 0x100 => (uint)rune.Value,
                _ => 0x01000000u | (uint)rune.Value,
            };
            bool borrowed = false;
            X11Behaviour.With(d =>
            {
                byte code = XKeysymToKeycode(d, (nint)sym);
                bool shift = false;
                if (code != 0 && XkbKeycodeToKeysym(d, code, 0, 0) != (nint)sym)
                {
                    // On the shifted level, or only reachable through another modifier.
                    shift = XkbKeycodeToKeysym(d, code, 0, 1) == (nint)sym;
                    if (!shift) code = 0;
                }
                if (code == 0)
                {
                    if (spare == 0) spare = SpareKeycode(d);
                    if (spare == 0) return false;
                    XChangeKeyboardMapping(d, spare, 2, new[] { (nint)sym, (nint)sym }, 1);
                    XSync(d, false);
                    code = spare;
                    borrowed = true;
                }
                byte shiftCode = shift ? XKeysymToKeycode(d, (nint)XK_Shift_L) : (byte)0;
                if (shiftCode != 0) XTestFakeKeyEvent(d, shiftCode, true, 0);
                XTestFakeKeyEvent(d, code, true, 0);
                XTestFakeKeyEvent(d, code, false, 0);
                if (shiftCode != 0) XTestFakeKeyEvent(d, shiftCode, false, 0);
                XFlush(d);
                return true;
            }, false);
            // Programs read a changed keyboard map only when they next look a key up, so a
            // borrowed key keeps its symbol a little longer.
            Thread.Sleep(borrowed ? 40 : 8);
        }
        if (spare != 0)
            X11Behaviour.With(d =>
            {
                XChangeKeyboardMapping(d, spare, 2, new nint[] { 0, 0 }, 1);
                return XFlush(d);
            }, 0);
    }

    /// <summary>The highest keycode with no symbols on it, or 0 when every keycode is in use.
    /// Callers hold the connection.</summary>
    private static byte SpareKeycode(nint d)
    {
        XDisplayKeycodes(d, out int min, out int max);
        var map = XGetKeyboardMapping(d, (byte)min, max - min + 1, out int per);
        if (map == 0) return 0;
        try
        {
            for (int code = max; code >= min; code--)
            {
                bool empty = true;
                for (int i = 0; i < per && empty; i++)
                    empty = Marshal.ReadIntPtr(map, ((code - min) * per + i) * IntPtr.Size) == 0;
                if (empty) return (byte)code;
            }
            return 0;
        }
        finally { XFree(map); }
    }
}
