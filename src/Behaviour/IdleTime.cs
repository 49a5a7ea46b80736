using System.Runtime.InteropServices;

namespace ZaldeDor.Behaviour;

/// <summary>
/// The user's input idle time as the effects see it; the measuring is X11Behaviour.IdleMilliseconds.
/// </summary>
internal static class IdleTime
{
    private const string LibX11 = "libX11.so.6";

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(LibX11)] private static extern int XCloseDisplay(nint d);
    [DllImport(LibX11)] private static extern int XGetScreenSaver(nint d, out int timeout, out int interval, out int preferBlanking, out int allowExposures);

    private static long _nextCheck;
    private static bool _pause;
    private static int _blankAfterSeconds = -1;

    /// <summary>Where the idle time comes from (the XScreenSaver extension or the input watch).</summary>
    public static string Source
    {
        get
        {
            // IdleSource is only set by a measurement.
            X11Behaviour.IdleMilliseconds();
            return X11Behaviour.IdleSource;
        }
    }

    /// <summary>
    /// True once the user has been idle longer than the X server's screen-saver timeout: the screen
    /// is blanked by then, so animated effects would only burn CPU. Never true when the server has
    /// no timeout. Answered from a one-second cache, since the RGB timer asks on every tick.
    /// </summary>
    public static bool EffectsShouldPause()
    {
        var now = Environment.TickCount64;
        if (now < _nextCheck) return _pause;
        _nextCheck = now + 1000;
        // Read once; a later `xset s` change is picked up on the next start.
        if (_blankAfterSeconds < 0) _blankAfterSeconds = ScreenSaverTimeout();
        _pause = _blankAfterSeconds > 0 && X11Behaviour.IdleMilliseconds() >= _blankAfterSeconds * 1000L;
        return _pause;
    }

    private static int ScreenSaverTimeout()
    {
        try
        {
            var d = XOpenDisplay(0);
            if (d == 0) return 0;
            XGetScreenSaver(d, out var timeout, out _, out _, out _);
            XCloseDisplay(d);
            return timeout;
        }
        catch { return 0; }
    }
}
