/*
 * Polls the pointer every 250 ms on the Avalonia dispatcher and calls the summon callback when the
 * pointer is within Threshold pixels of a corner of the monitor under it. Start saves both
 * callbacks but builds the timer only once, and Stop discards the timer so a later Start builds a
 * new one. A tick resets the counter when settings, canTrigger or game mode block it, or when the
 * pointer is away from a corner.
 */
using System;
using Avalonia;
using Avalonia.Threading;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// <summary>Summons CymeRex when the pointer dwells in a screen corner.</summary>
public static class HotCorners
{
    private const int Threshold = 10; // pixels from a corner that count as touching it
    private static DispatcherTimer? _timer;
    private static Func<bool>? _canTrigger;
    private static Action? _summon;

    public static void Start(Func<bool> canTrigger, Action summon)
    {
        _canTrigger = canTrigger;
        _summon = summon;
        // Later calls swap in new callbacks but keep the running timer.
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public static void Stop() { _timer?.Stop(); _timer = null; }

    private static int _hotCornerTicks;
    private static void Tick()
    {
        try
        {
            var s = AppSettings.Current;
            if (!s.HotCornersEnabled || _canTrigger?.Invoke() != true || GameMode.ShouldSuppressGlobalGestures(false))
            { _hotCornerTicks = 0; return; }

            // Poll the pointer position instead of subscribing to pointer events.
            var pointer = X11Behaviour.PointerPosition();
            if (pointer is null) { _hotCornerTicks = 0; return; }

            int mx = pointer.Value.Item1, my = pointer.Value.Item2;
            var (m, _) = X11Behaviour.MonitorAt(mx, my, null);
            // m.Right - 1 is taken as the last column. For example, X 0 and Right 1920 put the
            // right edge at 1919, so columns 1909 to 1929 count as touching it.
            bool left = Math.Abs(mx - m.X) <= Threshold, right = Math.Abs(mx - (m.Right - 1)) <= Threshold;
            bool top = Math.Abs(my - m.Y) <= Threshold, bottom = Math.Abs(my - (m.Bottom - 1)) <= Threshold;
            bool corner = (left || right) && (top || bottom);

            if (!corner) { _hotCornerTicks = 0; return; }
            // The counter reaches 1 on the first corner tick, so summon fires at once and the
            // counter resets. A pointer left in the corner fires again on every tick.
            if (++_hotCornerTicks >= 1) // one 250ms poll
            {
                _hotCornerTicks = 0;
                Console.WriteLine($"[hotcorners] pointer in a corner at {mx},{my} - opening CymeRex");
                _summon?.Invoke();
            }
        }
        catch (Exception ex) { Console.WriteLine("[hotcorners] " + ex.Message); }
    }
}
