using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Settings;
using ZaldeDor.Tools;

namespace ZaldeDor.Behaviour
{
    /// <summary>
    /// The robot-arm feature: a window is pulled out of wherever it was and placed under the
    /// mouse, where it can be dragged onto another monitor; a later push of the same window
    /// puts it back where it was.
    /// </summary>
    public static class PullToMouse
    {
        /// <summary>
        /// Hidden windows count as Minimised; Current checks Hidden before Maximised, so a window
        /// that is both counts as minimised.
        /// </summary>
        private enum State { Normal, Maximised, Minimised }

        /// <summary>Window geometry + state for a later restore.</summary>
        private sealed record Placement(State State, X11WindowArrange.Rect Rect, PixelRect? MaximisedMonitorWork);

        /// <summary>Windows currently out with the mouse, keyed by X11 id.</summary>
        private static readonly Dictionary<nint, Placement> _pulled = new();

        /// <summary>
        /// Routes an icon gesture: the window it belongs to goes through the pull-out / restore-back cycle.
        /// </summary>
        /// <remarks>
        /// A window that's already been pulled out goes home when the pointer is over it, and is
        /// pulled to the pointer again otherwise.
        /// </remarks>
        public static void HandleIconGesture(nint id)
        {
            // Any failure here is logged and swallowed, so a gesture can never throw out of the
            // caller.
            try
            {
                if (!Exists(id)) return;
                if (Animator.IsAnimating(id)) return;   // grabbed mid-flight - leave it where it is
                // Entries for windows that have since closed are purged first, so their ids never
                // send a new window home.
                DropStale();
                // Back at base only when the pointer is still over the window's current frame.
                var at = X11Behaviour.PointerPosition();
                var frame = X11WindowArrange.FrameRect(id);
                // The pointer test is inclusive on all four edges; a missing pointer or frame
                // falls through to a pull.
                if (_pulled.TryGetValue(id, out var original) && at is var (px, py) && frame is { } f
                    && px >= f.X && px <= f.Right && py >= f.Y && py <= f.Bottom)
                {
                    // The entry is removed before the return starts, so a gesture during the
                    // homeward animation captures the window afresh.
                    _pulled.Remove(id);
                    ReturnHome(id, original);
                    return;
                }
                // otherwise pull it out, capturing its placement first if it isn't out yet
                if (!_pulled.TryGetValue(id, out var p))
                {
                    var captured = Capture(id);
                    if (captured == null) return;
                    _pulled[id] = captured;
                    p = captured;
                }
                PullWindow(id, p);
            }
            catch (Exception e) { Console.WriteLine("[pull] " + e.Message); }
        }

        public static void PullActiveWindowToMouse()
        {
            nint id = X11Behaviour.ActiveWindow();
            // Windows owned by this process are never pulled.
            if (id == nint.Zero || !Exists(id) || X11Behaviour.Pid(id) == Environment.ProcessId) return;
            if (Animator.IsAnimating(id)) return;
            DropStale();
            if (_pulled.TryGetValue(id, out var original))
            {
                PullWindow(id, original);
                return;   // already out - just follow the pointer again
            }
            var p = Capture(id);
            if (p == null) return;
            _pulled[id] = p;
            PullWindow(id, p);
        }

        public static void PushActiveWindowBack()
        {
            nint id = X11Behaviour.ActiveWindow();
            if (id == nint.Zero || !Exists(id)) return;
            if (!_pulled.TryGetValue(id, out var original)) return;   // not out - nothing to put away
            if (Animator.IsAnimating(id)) return;
            _pulled.Remove(id);
            ReturnHome(id, original);
        }

        /// <summary>
        /// Duration for a move at the given 0.05–1.0 "speed": a faster setting means a shorter
        /// pop-out/pop-back.
        /// </summary>
        private static int DurationMs(double speed)
        {
            // For example, speed 0.5 gives t = 0.4737; squared that is 0.2244, so 900 - 820 ×
            // 0.2244 ≈ 716ms.
            double t = Math.Clamp((speed - 0.05) / 0.95, 0, 1);   // 0 = slowest (0.05 → 900ms), 1 = fastest (1.0 → 80ms)
            t *= t;                                               // ease into the fast end
            return (int)(900 - 820 * t);                          // 900ms → 80ms
        }

        /// <summary>
        /// Without ALT the window comes out maximised on the pointer's monitor; holding ALT
        /// during the pull places it in a percentage-sized box centred on the pointer instead.
        /// </summary>
        private static void PullWindow(nint id, Placement original)
        {
            var current = Current(id);
            var at = X11Behaviour.PointerPosition();
            // Without a pointer position there is no target, so nothing moves and the entry stays
            // recorded.
            if (at is not var (px, py)) return;
            // Only the middle element of MonitorAt's result is used as the target rectangle.
            var (_, monitor) = X11Behaviour.MonitorAt(px, py);
            // Percentage-sized box: a fixed portion of the monitor, centred on the pointer and kept on it.
            double pct = Math.Clamp(AppSettings.Current.OappsPullResizePercentage, 0.2, 1.0);
            // For example, a 1920×1080 monitor at 0.6 gives a 1152×648 box; the clamp keeps the
            // box between 20% and 100%.
            int pw = (int)(monitor.Width * pct), ph = (int)(monitor.Height * pct);
            // Min is applied before Max, so if the box is wider than the monitor its left edge
            // sits on the monitor's left.
            int x = Math.Max(monitor.X, Math.Min(px - pw / 2, monitor.Right - pw));
            int y = Math.Max(monitor.Y, Math.Min(py - ph / 2, monitor.Bottom - ph));
            var clamped = new X11WindowArrange.Rect(x, y, pw, ph);
            // ALT is read once here, and the same choice is used by the deferred Finish.
            bool maximisePull = !X11Behaviour.AltHeld();
            var target = maximisePull ? new X11WindowArrange.Rect(monitor.X, monitor.Y, monitor.Width, monitor.Height) : clamped;

            // Instant pull-out: no animation - the window is placed and focused at once.
            if (!AppSettings.Current.OappsPullAnimateMovement)
            {
                if (current.State == State.Minimised) X11Windows.Restore(id);
                else if (current.State == State.Maximised) X11Windows.SetMaximised(id, false);
                // The instant path always places the percentage box, even for a maximising pull;
                // Finish then maximises it.
                X11WindowArrange.Place(id, clamped, current.State == State.Minimised);
                Finish();
                return;
            }

            var from = current.Rect;
            // a minimised window is restored in place first, then animated from there
            if (current.State == State.Minimised)
            {
                X11Windows.Restore(id);
                // Restoring alone may not bring the window back at its recorded frame, so it is
                // put there before animating.
                X11WindowArrange.Place(id, from, placed: true);
            }
            // a maximised start is un-maximised at its current frame, then animated
            else if (current.State == State.Maximised)
            {
                // The maximised state is cleared before moving, since a maximised window may
                // ignore size changes.
                X11Windows.SetMaximised(id, false);
                X11WindowArrange.Place(id, from, placed: false);
            }
            // The completion callback runs later on a timer tick, so the window may have closed by
            // then.
            Animator.Animate(id, from, target, DurationMs(AppSettings.Current.OappsPullAnimationSpeed), () =>
            {
                if (!Exists(id)) return;
                X11WindowArrange.Place(id, target, placed: false);
                Finish();
            });

            // Maximising comes last, after the final placement, so the maximised state wraps the
            // pulled position.
            void Finish()
            {
                if (!Exists(id)) return;
                if (maximisePull) X11Windows.SetMaximised(id, true);
                X11Windows.Activate(id);
            }
        }

        private static void ReturnHome(nint id, Placement original)
        {
            if (!Exists(id)) return;
            bool animate = AppSettings.Current.OappsPullAnimateMovement;
            // A window maximised by the pull must be floated before it can be moved, by the
            // animator or at once; the move waits for the window manager to float it, since the
            // frame it is sized by changes with that.
            if (Current(id).State == State.Maximised)
            {
                X11Windows.SetMaximised(id, false);
                for (int i = 0; i < 25 && Current(id).State == State.Maximised; i++) Thread.Sleep(20);
            }

            // Windows that were maximised before the pull go home through the animator too:
            // there is no maximised size to animate to, so the return arrives in the monitor's
            // area and is then marked maximised again.
            if (original.State == State.Maximised && original.MaximisedMonitorWork is { } work)
            {
                var to = new X11WindowArrange.Rect(work.X, work.Y, work.Width, work.Height);
                if (!animate)
                {
                    X11Windows.SetMaximised(id, false);    // de-maximise first so the move sticks
                    X11WindowArrange.Place(id, to, placed: false);
                    X11Windows.SetMaximised(id, true);
                    return;
                }
                // If the live frame can't be read, the animation starts from the saved rect.
                var from = X11WindowArrange.FrameRect(id) ?? original.Rect;
                Animator.Animate(id, from, to, DurationMs(AppSettings.Current.OappsPullAnimationSpeed), () =>
                {
                    if (!Exists(id)) return;
                    X11Windows.SetMaximised(id, true);
                });
                return;
            }

            if (!animate)
            {
                // Instant return: place the window home and restore its minimised state at once.
                X11WindowArrange.Place(id, original.Rect, placed: false);
                // Minimising comes after placement, so the window is at its old spot when it is
                // next restored.
                if (original.State == State.Minimised) X11Windows.Minimise(id);
                return;
            }

            // from wherever the window is now (its live frame) to where it was before the pull
            var live = X11WindowArrange.FrameRect(id) ?? original.Rect;
            Animator.Animate(id, live, original.Rect, DurationMs(AppSettings.Current.OappsPullAnimationSpeed), () =>
            {
                if (!Exists(id)) return;
                // The final place repeats the target, since the last animated frame only moves and
                // resizes.
                X11WindowArrange.Place(id, original.Rect, placed: false);
                if (original.State == State.Minimised) X11Windows.Minimise(id);
            });
        }

        private static bool Exists(nint id) => id != nint.Zero && X11Windows.GetWindow(id) != null;

        private static void DropStale()
        {
            // The keys are copied to a list first, because removing while enumerating the
            // dictionary would throw.
            foreach (var k in _pulled.Keys.Where(k => !Exists(k)).ToList()) _pulled.Remove(k);
        }

        /// <summary>Live state of a window as a Placement (Rect = its current outer frame).</summary>
        private static Placement Current(nint id)
        {
            var w = X11Windows.GetWindow(id);
            // An unreadable frame falls back to an 800×600 rect at the origin.
            var rect = X11WindowArrange.FrameRect(id) ?? new X11WindowArrange.Rect(0, 0, 800, 600);
            var state = w == null ? State.Normal : w.Hidden ? State.Minimised : w.Maximised ? State.Maximised : State.Normal;
            return new Placement(state, rect, null);
        }

        private static Placement Capture(nint id)
        {
            var p = Current(id);
            if (p.State != State.Maximised) return p;
            // Maximised: also remember the monitor the window is maximised on.
            var c = p.Rect;
            // The monitor is looked up from the frame's centre point.
            var (_, mon) = X11Behaviour.MonitorAt(c.X + c.Width / 2, c.Y + c.Height / 2);
            return p with { MaximisedMonitorWork = mon };
        }

        // ---- positional animator -------------------------------------------------

        private static class Animator
        {
            private static readonly Dictionary<nint, DispatcherTimer> _active = new();

            public static bool IsAnimating(nint id) => _active.ContainsKey(id);

            /// <summary>Eases <paramref name="id"/> from <paramref name="from"/> to <paramref name="to"/> over <paramref name="durationMs"/> (0 = apply the target now).</summary>
            public static void Animate(nint id, X11WindowArrange.Rect from, X11WindowArrange.Rect to, int durationMs, Action? onComplete)
            {
                // Starting a new animation stops any running one for the same window, so only one
                // timer ever drives it.
                if (_active.Remove(id, out var prev)) prev.Stop();
                // A zero duration or a vanished window ends at once, but onComplete still runs,
                // and its callers check Exists themselves.
                if (durationMs <= 0 || !Exists(id))
                {
                    if (Exists(id)) Apply(id, to);
                    onComplete?.Invoke();
                    return;
                }
                var sw = Stopwatch.StartNew();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
                timer.Tick += (_, _) =>
                {
                    // Progress comes from elapsed wall time, not tick count, so late ticks don't
                    // stretch the duration.
                    double t = Math.Min(1, sw.Elapsed.TotalMilliseconds / durationMs);
                    // For example, at t = 0.5 this gives e = 0.875, so most of the move happens
                    // early.
                    double e = 1 - Math.Pow(1 - t, 3);          // ease-out cubic
                    Apply(id, Lerp(from, to, e));
                    if (t >= 1)
                    {
                        timer.Stop();
                        _active.Remove(id);
                        onComplete?.Invoke();
                    }
                };
                _active[id] = timer;
                timer.Start();
            }

            private static X11WindowArrange.Rect Lerp(X11WindowArrange.Rect a, X11WindowArrange.Rect b, double t) =>
                new(a.X + (int)((b.X - a.X) * t), a.Y + (int)((b.Y - a.Y) * t),
                    a.Width + (int)((b.Width - a.Width) * t), a.Height + (int)((b.Height - a.Height) * t));

            private static void Apply(nint id, X11WindowArrange.Rect r) => X11ToolInterop.MoveResize(id, r.X, r.Y, r.Width, r.Height);
        }
    }
}
