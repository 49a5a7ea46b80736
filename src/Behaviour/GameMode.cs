using Avalonia;
using Avalonia.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Behaves like a game-mode setting: while a game has the screen, CymeRex stays entirely
/// out of the way, and the mouse gestures that would trigger it outside a game are
/// switched off too.
///
/// Detection is a fullscreen window on the monitor the pointer is on, or a known
/// racing/flight-sim process (or one the user listed) in front.
///
/// The keyboard shortcut and the tray double-tap always work.
/// </summary>
public static class GameMode
{
    private static DispatcherTimer? _timer;
    private static Func<bool>? _floaterVisible;
    private static Action? _hideCymeRex;
    private static long _lastSuppressLogTick;

    /// <summary>Starts checking every 2 s.</summary>
    /// <param name="isFloaterVisible">Whether CymeRex's window is currently showing.</param>
    /// <param name="hideCymeRex">Hides CymeRex's window when game mode turns on while it is showing.</param>
    public static void Start(Func<bool>? isFloaterVisible, Action? hideCymeRex)
    {
        _floaterVisible = isFloaterVisible;
        _hideCymeRex = hideCymeRex;
        // A repeat Start only swaps the callbacks; the one running timer is kept.
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => UpdateAsync();   // fire-and-forget: Tick can't await
        _timer.Start();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>Whether global mouse gestures should be ignored: game mode is on and CymeRex is hidden. Logged at most every 5 s.</summary>
    public static bool ShouldSuppressGlobalGestures(bool cymeRexVisible)
    {
        var suppress = IsActive && !cymeRexVisible;
        if (suppress && Environment.TickCount64 - _lastSuppressLogTick > 5000)
        {
            _lastSuppressLogTick = Environment.TickCount64;
            Console.WriteLine("[GameMode] input event suppressed (game mode active, CymeRex hidden)");
        }
        return suppress;
    }

    /// <summary>Forces game mode on regardless of detection; setting it re-evaluates at once.</summary>
    public static bool Manual
    {
        get => _manual;
        // The returned Task is not awaited. If a check is already running, this call is dropped
        // and the new value is only seen on the next 2 s tick.
        set { _manual = value; UpdateAsync(); }
    }
    private static bool _manual;
    public static bool IsActive { get; private set; }
    /// <summary>Fires with the new state whenever it changes.</summary>
    public static event Action<bool>? Changed;

    private static bool _checking;

    /// <summary>
    /// Re-evaluates the detection and announces a real change (hides CymeRex, toasts,
    /// calls Changed). No-op while it is already checking - the timer ticks every 2s
    /// and a probe can take longer than that. A failed probe is logged and the
    /// state stays as it was.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // The guard works because ticks and setters run on the UI thread; only Detect goes to the
        // thread pool.
        if (_checking) return;
        _checking = true;
        try
        {
            var s = AppSettings.Current;
            var manual = _manual;
            var enabled = s.GameModeEnabled;
            // Settings and monitors are copied on the UI thread before Task.Run, so Detect never
            // touches UI-owned state.
            var apps = s.GameModeApps.ToList();
            var monitors = X11Behaviour.Monitors();
            var active = manual || (enabled && await Task.Run(() => Detect(apps, monitors)));
            // Only real transitions go on, so the toast and Changed fire once per change and not
            // on every tick.
            if (active == IsActive) return;
            IsActive = active;
            Console.WriteLine("[GameMode] state -> " + (active ? "ACTIVE (mouse gestures suppressed while CymeRex hidden)" : "off (gestures live)"));
            if (active)
            {
                if (_floaterVisible?.Invoke() == true) _hideCymeRex?.Invoke();
                SelfRepair.Toast("🎮 Game Mode — CymeRex is staying out of the way. Ctrl+Alt+Space (or double-tap `) still opens it.");
            }
            Changed?.Invoke(active);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[GameMode] check failed: " + ex.Message);
        }
        finally
        {
            _checking = false;
        }
    }

    private static readonly HashSet<string> BuiltInGameExes = new(StringComparer.OrdinalIgnoreCase)
    {
        "iRacingSim64DX11", "acs", "AC2-Win64-Shipping", "AMS2AVX", "AMS2", "rFactor2", "LMU", "DCS", "FlightSimulator", "FlightSimulator2024",
    };

    /// <summary>True when the active window is fullscreen on the pointer's monitor, or belongs to a built-in or user-listed game process.</summary>
    private static bool Detect(List<string> userApps, List<(PixelRect, PixelRect)> monitors)
    {
        var window = X11Behaviour.ActiveWindow();
        // With no active window, or one that cannot be read, there is no game.
        if (window == IntPtr.Zero) return false;
        var pid = X11Behaviour.Pid(window);
        if (pid == Environment.ProcessId) return false;   // CymeRex's own windows never count
        if (X11Behaviour.IsFullscreen(window) && !X11Behaviour.IsDesktopWindow(window))
        {
            // The window's centre must sit on the same monitor as the pointer.
            var onPointerMonitor = false;
            var rect = X11WindowArrange.FrameRect(window);
            var cursor = X11Behaviour.PointerPosition();
            if (rect is { } r && cursor is { } c)
            {
                var windowMonitor = X11Behaviour.MonitorAt(r.X + r.Width / 2, r.Y + r.Height / 2, monitors);
                var pointerMonitor = X11Behaviour.MonitorAt(c.Item1, c.Item2, monitors);
                // Monitors are compared by their first rectangle. A fullscreen window on another
                // monitor falls through to the process-name check.
                onPointerMonitor = windowMonitor.Item1 == pointerMonitor.Item1;
            }
            if (onPointerMonitor) return true;
        }
        foreach (var name in X11Behaviour.ProcessNames(pid))
        {
            if (BuiltInGameExes.Contains(name)) return true;
            // User entries may be written with ".exe" and stray spaces, for example " acs.exe "
            // matches "acs".
            if (userApps.Any(a => string.Equals(StripExe(a.Trim()), name, StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    /// <summary>
    /// Slices off the last four characters; "game.EXE" gives "game".
    /// </summary>
    private static string StripExe(string a) => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a[..^4] : a;
}
