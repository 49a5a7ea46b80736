using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ZaldeDor.Surface;

namespace ZaldeDor.Layouts;

/// <summary>
/// Glides panels to their destinations instead of snapping. The surface's
/// panels are plain Canvas children, so animating is just driving
/// Canvas.Left/Top and width/height between two computed rectangles.
/// </summary>
public static class PanelAnimator
{
    public readonly record struct Target(
        PanelHost Host,
        double OffsetX,
        double OffsetY,
        double Width,
        double Height);

    /// <summary>
    /// Each glide lasts this long; the timer ticks about every FrameMs, roughly 19 frames per
    /// glide.
    /// </summary>
    public const int DurationMs = 280;
    const int FrameMs = 15;

    sealed class Run
    {
        public required PanelHost Host;
        public Rect From;
        public Rect To;
    }

    static readonly Dictionary<PanelHost, Run> _running = [];
    static DispatcherTimer? _timer;
    static DateTime _start;
    static Action? _onFrame;
    static Action? _onDone;

    /// <summary>
    /// Glide each host to floater + its offset at the given size, provided it
    /// is visible; other hosts are placed directly and not animated. onFrame
    /// fires after every frame (wire endpoints move continuously while their
    /// panel does); onDone after the last.
    /// </summary>
    public static void Slide(IEnumerable<Target> targets, Point floater, Size surface,
        bool animate, Action? onFrame = null, Action? onDone = null)
    {
        foreach (var (host, dx, dy, w, h) in targets.ToList())
        {
            // Sizes are floored at 60 by 44 so a panel never collapses below a grabbable size.
            double width = Math.Max(60, w), height = Math.Max(44, h);
            double x = floater.X + dx, y = floater.Y + dy;
            if (surface.Width > 0 && surface.Height > 0)
            {
                // Keeps at least 60 px of the panel on the surface, e.g. a 1920 px-wide surface
                // caps x at 1860; skipped while the surface has no measured size.
                x = Math.Max(0, Math.Min(x, surface.Width - 60));
                y = Math.Max(0, Math.Min(y, surface.Height - 60));
            }
            var from = CurrentRect(host);
            // record the destination geometry on the host
            host.Restore(AnchorEdge.Custom, new Point(x - floater.X, y - floater.Y), width, height);
            var to = new Rect(x, y, width, height);
            // A host with no usable start rectangle (NaN position or zero size) jumps straight to
            // its target.
            if (!animate || !host.IsVisible || !IsFinite(from))
            {
                // not animated or invisible: just land there; no animation to play
                _running.Remove(host);
                Apply(host, to);
                continue;
            }
            _running[host] = new Run { Host = host, From = from, To = to };
            Apply(host, from); // freeze at the start until the clock moves
        }

        _onFrame = onFrame;
        // With nothing to animate, both callbacks fire at once so callers always get exactly one
        // onDone.
        if (_running.Count == 0)
        {
            onFrame?.Invoke();
            onDone?.Invoke();
            return;
        }
        // A new slide arriving mid-animation chains onto the pending completion callback instead
        // of dropping it, unless it is the same delegate.
        var prevDone = _onDone;
        _onDone = prevDone is null || ReferenceEquals(prevDone, onDone) ? onDone
                  : () => { prevDone(); onDone?.Invoke(); };
        // Restarting the clock means hosts already in flight continue from their old From
        // rectangle with the new timing.
        _start = DateTime.UtcNow;
        _timer ??= CreateTimer();
        _timer.Start();
    }

    public static bool IsAnimating => _running.Count > 0;

    static DispatcherTimer CreateTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FrameMs) };
        t.Tick += (_, _) => Tick();
        return t;
    }

    static void Tick()
    {
        // t runs 0 to 1 over DurationMs; e = 1 - (1 - t)^2, so at t = 0.5 the panel is already 75%
        // of the way.
        double t = Math.Min(1.0, (DateTime.UtcNow - _start).TotalMilliseconds / DurationMs);
        double e = 1 - (1 - t) * (1 - t); // ease-out: arrive, don't linger
        foreach (var r in _running.Values)
            Apply(r.Host, Lerp(r.From, r.To, e));
        _onFrame?.Invoke();
        if (t < 1) return;
        // The final pass snaps exactly to the target, removing any rounding left by the last
        // interpolated frame.
        foreach (var r in _running.Values)
            Apply(r.Host, r.To);
        _running.Clear();
        _timer?.Stop();
        // The callback is cleared before it runs, so a Slide started inside it begins a fresh
        // chain.
        var done = _onDone;
        _onDone = null;
        _onFrame?.Invoke();
        done?.Invoke();
    }

    static Rect CurrentRect(PanelHost h)
    {
        double left = Canvas.GetLeft(h.Container);
        double top = Canvas.GetTop(h.Container);
        return new Rect(left, top, h.Container.Width, h.Container.Height);
    }

    static bool IsFinite(Rect r) =>
        double.IsFinite(r.X) && double.IsFinite(r.Y) && double.IsFinite(r.Width) && double.IsFinite(r.Height)
        && r.Width > 0 && r.Height > 0;

    static Rect Lerp(Rect a, Rect b, double e) => new(
        a.X + (b.X - a.X) * e,
        a.Y + (b.Y - a.Y) * e,
        a.Width + (b.Width - a.Width) * e,
        a.Height + (b.Height - a.Height) * e);

    static void Apply(PanelHost h, Rect r)
    {
        Canvas.SetLeft(h.Container, r.X);
        Canvas.SetTop(h.Container, r.Y);
        // Width and height are kept at least 1 so an interpolated frame never sets a zero or
        // negative size.
        h.Container.Width = Math.Max(1, r.Width);
        h.Container.Height = Math.Max(1, r.Height);
    }
}
