/*
 * Keeps a list of registered health checks and runs each one on a single shared 60-second
 * dispatcher timer, calling its repair whenever the check reports unhealthy. Watch adds a check,
 * creates the timer on the first registration and runs the new check at once. StopAll stops the
 * timer and empties the list, so the next Watch starts a fresh timer. A successful repair goes
 * through Repaired, which logs it and shows a toast only when NotifySelfRepair is on. Toast posts
 * its work to the UI thread and tracks the open toast in _current, so a new toast closes the
 * previous one.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour
{
    /// <summary>
    /// A guardian that tests live, state-dependent settings every minute and repairs any
    /// that are off, optionally with a toast.
    /// </summary>
    public static class SelfRepair
    {
        /// <summary>
        /// Name appears only in log lines; Message is what gets logged and toasted after a repair
        /// succeeds.
        /// </summary>
        private sealed record Check(string Name, Func<bool> IsHealthy, Action Repair, string Message);
        private static readonly List<Check> _checks = new();
        /// <summary>
        /// Null means no watchdog is running; Watch creates it lazily and StopAll resets it.
        /// </summary>
        private static DispatcherTimer? _timer;
        /// <summary>
        /// The toast on screen, if any; it is closed when the next toast opens.
        /// </summary>
        private static Window? _current;

        /// <summary>Registers a live setting to guard: checked every minute, repaired when off.</summary>
        public static void Watch(string name, Func<bool> isHealthy, Action repair, string message)
        {
            var check = new Check(name, isHealthy, repair, message);
            _checks.Add(check);
            // Only the first Watch after startup or StopAll builds the timer; later checks share
            // its tick.
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                _timer.Tick += (_, _) => RunChecks();
                _timer.Start();
            }
            // Runs synchronously on the caller, so a check that is already off is repaired, and
            // possibly toasted, before Watch returns.
            Run(check);   // repair straight away if already off
        }

        /// <summary>Stops the watchdog and forgets every check.</summary>
        public static void StopAll()
        {
            _timer?.Stop();
            _timer = null;
            _checks.Clear();
        }

        private static void RunChecks()
        {
            // Iterates a snapshot, so a check or repair that calls Watch or StopAll does not
            // change the list mid-loop.
            foreach (var c in _checks.ToArray()) Run(c);
        }

        private static void Run(Check c)
        {
            try
            {
                if (c.IsHealthy()) return;   // log only when something repairs
                Console.WriteLine($"[repair] GUARDIAN: {c.Name} failed its health check - repairing");
                // If IsHealthy or Repair throws, the catch below logs the error and Repaired is
                // skipped, so a failed repair never toasts.
                c.Repair();
                Repaired(c.Message);
            }
            catch (Exception e) { Console.WriteLine($"[repair] {c.Name}: repair failed: {e.Message}"); }
        }

        /// <summary>Logs a repair and (with notifications on) shows the toast.</summary>
        public static void Repaired(string message)
        {
            Console.WriteLine("[repair] " + message);
            if (AppSettings.Current.NotifySelfRepair) Toast(message);
        }

        /// <summary>Dark bottom-right toast window: click or wait 4 seconds to dismiss; only one ever shows.</summary>
        public static void Toast(string message)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Enforces the one-toast rule; an error from closing an already-closed window
                    // is ignored.
                    try { _current?.Close(); } catch { }
                    var dark = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(230, 10, 70, 10));
                    var toast = new Window
                    {
                        WindowDecorations = WindowDecorations.None,
                        Topmost = true,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        CanResize = false,
                        Width = 360,
                        Height = 58,
                        Background = dark,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Content = new Border
                        {
                            CornerRadius = new Avalonia.CornerRadius(7),
                            Background = dark,
                            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(180, 0, 200, 0)),
                            BorderThickness = new Avalonia.Thickness(1),
                            Padding = new Avalonia.Thickness(12, 0),
                            Child = new TextBlock
                            {
                                Text = $"⚡  {message}",
                                Foreground = Avalonia.Media.Brushes.White,
                                FontSize = 11,
                                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            }
                        }
                    };
                    toast.PointerPressed += (_, _) => { try { toast.Close(); } catch { } };
                    toast.Opened += (_, _) =>
                    {
                        // Position is in device pixels, so the logical size is scaled: at
                        // RenderScaling 2 the 360×58 toast spans 720×116 pixels and sits 14 pixels
                        // inside the work area's bottom-right corner. Without a primary screen,
                        // the first X11 monitor is used.
                        var wa = toast.Screens.Primary?.WorkingArea ?? X11Behaviour.Monitors()[0].Item2;
                        double scale = toast.RenderScaling;
                        toast.Position = new Avalonia.PixelPoint(
                            wa.Right - (int)(toast.Width * scale) - 14,
                            wa.Bottom - (int)(toast.Height * scale) - 14);
                    };
                    _current = toast;
                    toast.Show();
                    Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                    {
                        try { toast.Close(); } catch { }
                        // A newer toast may have replaced _current by now; it is cleared only if
                        // it is still this one.
                        if (ReferenceEquals(_current, toast)) _current = null;
                    }, TimeSpan.FromSeconds(4));
                }
                catch (Exception e) { Console.WriteLine("[repair] toast failed: " + e.Message); }
            });
        }
    }
}
