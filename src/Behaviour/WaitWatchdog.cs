/*
 * Tracks waits on the desktop as tickets and shows a notice while the oldest one stays unresolved.
 * Callers register tickets through Begin, WatchLaunch or WatchActivate. A single background thread
 * runs OnTick every 250 ms: it polls each ticket's done check, retires finished or timed-out
 * tickets, and picks the oldest pending one. Once that ticket is older than the first delay, it
 * posts a popup update to the UI thread, or sends a desktop notification for a UI stall, and
 * re-announces at the repeat interval. The same thread keeps a heartbeat ping posted to the UI
 * thread and raises a stall ticket when the ping goes unanswered soon after a click. Nothing is
 * tracked until ApplySettings turns _enabled on.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Settings;
using Media = Avalonia.Media;

namespace ZaldeDor.Behaviour;

/// <summary>Shows the wait notice when CymeRex is waiting on the desktop: an app it launched,
/// a window it is bringing to the front, or its own UI thread after you clicked. The notice
/// is proof CymeRex is not frozen and, when the machine is bogged down, shows live CPU, disk,
/// memory and GPU graphs (SystemPressureMonitor) with the busiest processes.</summary>
public static class WaitWatchdog
{
    /// <summary>
    /// Poll period of the watchdog loop; pressure samples, done checks and heartbeat checks all run
    /// at this rate.
    /// </summary>
    private const int TickMs = 250;
    private const long LaunchGiveUpMs = 300_000;
    private const long ActivateGiveUpMs = 20_000;
    private const long StallGiveUpMs = long.MaxValue / 4; // a UI stall resolves when the UI thread answers, success or failure
    private const int InteractionWindowMs = 3000; // a stall only counts if you clicked CymeRex this recently
    private const int RecoveryHoldMs = 3000; // pressure must read cleared this long before the notice goes on its own
    /// <summary>
    /// Settling rule for launches: the process must be at least 4 s old, and its CPU ticks must
    /// have risen by at most 3 between consecutive samples for 2 s in a row.
    /// </summary>
    private const int SettleMinAgeMs = 4000;
    private const int SettleQuietMs = 2000;
    private const long SettleCpuTicksPerSample = 3;

    /// <summary>
    /// _enabled starts false, so Begin returns null until ApplySettings enables the watchdog.
    /// </summary>
    private static volatile bool _enabled, _watchCymeRexItself = true, _showBottleneck = true, _autoDismissOnRecovery = true;
    /// <summary>
    /// Defaults in milliseconds, replaced by clamped values in ApplySettings; _suppressDepth counts
    /// nested PushSuppress calls.
    /// </summary>
    private static int _suppressDepth, _firstDelayMs = 5000, _repeatMs = 10000, _cancelAfterMs = 60000;
    private static volatile bool _shuttingDown;
    /// <summary>
    /// Created once by EnsureThread and never cleared, so a second thread is never started.
    /// </summary>
    private static Thread? _thread;
    /// <summary>
    /// Guards so the settings subscription and the input class handlers are each installed only
    /// once.
    /// </summary>
    private static bool _settingsHooked, _interactionHooked;

    private static readonly object _lock = new();
    /// <summary>
    /// Pending tickets, touched only under _lock; the watchdog thread iterates over a copy.
    /// </summary>
    private static readonly List<WaitTicket> _tickets = [];

    // Popup state, UI thread only.
    private static WaitTicket? _shownTicket;
    /// <summary>
    /// When the notice was last announced; the repeat interval is measured from here.
    /// </summary>
    private static long _lastNagTick;
    private static volatile bool _popupShown;
    private static WaitPopup? _popup;
    /// <summary>
    /// 0 or 1, swapped with Interlocked, so at most one popup update waits in the dispatcher queue.
    /// </summary>
    private static int _uiUpdateQueued;
    /// <summary>
    /// Zero means no desktop notification has been sent yet for the current showing.
    /// </summary>
    private static long _lastNotifyTick;

    // UI heartbeat: the watchdog thread pokes the UI thread at the wait cadence.
    private static long _lastInteractionTick, _pingSentTick;
    /// <summary>
    /// Set by the watchdog thread when it posts a ping, cleared by the posted callback once the UI
    /// thread runs it.
    /// </summary>
    private static volatile bool _pingOutstanding;
    /// <summary>
    /// The single stall ticket currently raised, if any.
    /// </summary>
    private static WaitTicket? _stallTicket;
    /// <summary>
    /// Set when a stall notice was cancelled or dismissed on recovery; it blocks a new stall ticket
    /// until a ping is answered.
    /// </summary>
    private static bool _stallDismissed;
    /// <summary>
    /// _sawPressure records that some reading was bogged during this showing; _recoveredSinceTick
    /// is when readings first came back clear (0 means not timing).
    /// </summary>
    private static bool _sawPressure;
    private static long _recoveredSinceTick;

    private const string Headline = "⏳  Waiting on the desktop. Please stand by.";

    private const string Reassurance =
        "CymeRex is not frozen. It is running normally and is waiting on the desktop, same as you are. " +
        "While the desktop lags, CymeRex can't respond either — it has to wait on the desktop too. It " +
        "will carry on the moment the desktop answers.";

    /// <summary>
    /// Clamps and stores every setting. Example: FirstDelaySeconds 0 becomes 1, giving 1000 ms, and
    /// RepeatSeconds 500 becomes 300, giving 300000 ms.
    /// </summary>
    public static void ApplySettings(AppSettings s)
    {
        // The handler calls back into ApplySettings for "*" or any name starting with
        // WaitWatchdog; the flag keeps those re-entries from subscribing again.
        if (!_settingsHooked)
        {
            _settingsHooked = true;
            AppSettings.Changed += name =>
            {
                if (name is "*" || name.StartsWith("WaitWatchdog", StringComparison.Ordinal)) ApplySettings(AppSettings.Current);
            };
        }
        InstallGlobalInteractionWatch();
        _enabled = s.WaitWatchdogEnabled;
        _watchCymeRexItself = s.WaitWatchdogWatchCymeRexItself;
        _showBottleneck = s.WaitWatchdogShowBottleneck;
        _autoDismissOnRecovery = s.WaitWatchdogAutoDismissOnRecovery;
        // Each graph is on only when the bottleneck display is also on, so turning that off
        // disables all four.
        SystemPressureMonitor.Configure(
            s.WaitWatchdogShowBottleneck && s.WaitWatchdogGraphCpu,
            s.WaitWatchdogShowBottleneck && s.WaitWatchdogGraphDisk,
            s.WaitWatchdogShowBottleneck && s.WaitWatchdogGraphMemory,
            s.WaitWatchdogShowBottleneck && s.WaitWatchdogGraphGpu);
        Volatile.Write(ref _firstDelayMs, Math.Clamp(s.WaitWatchdogFirstDelaySeconds, 1, 120) * 1000);
        Volatile.Write(ref _repeatMs, Math.Clamp(s.WaitWatchdogRepeatSeconds, 2, 300) * 1000);
        Volatile.Write(ref _cancelAfterMs, Math.Clamp(s.WaitWatchdogCancelAfterSeconds, 5, 600) * 1000);
        // Disabling completes every ticket and hides the notice; the thread keeps ticking and
        // hides the notice on each tick while disabled.
        if (_enabled) EnsureThread();
        else ClearAll();
    }

    /// <summary>Register a wait. isDone runs on the watchdog thread and must not block.</summary>
    public static WaitTicket? Begin(string label, WaitKind kind, Func<bool> isDone, Action? cancel = null)
    {
        // Returns null when disabled or shutting down, so callers must accept a null ticket.
        if (!_enabled || _shuttingDown) return null;
        // Activate tickets give up after 20 s, UiStall tickets effectively never, and every other
        // kind after 300 s.
        var giveUp = kind == WaitKind.Activate ? ActivateGiveUpMs
            : kind == WaitKind.UiStall ? StallGiveUpMs : LaunchGiveUpMs;
        var t = new WaitTicket(label, kind, isDone, cancel, giveUp, Environment.TickCount64);
        lock (_lock)
        {
            // At 32 tickets, the earliest one added is removed from the list before the new one
            // joins.
            if (_tickets.Count >= 32) _tickets.RemoveAt(0); // a stuck launcher must not grow the list forever
            _tickets.Add(t);
        }
        EnsureThread();
        return t;
    }

    /// <summary>Watch a just-launched process. A window of its own or any new window, the
    /// process taking focus, the process exiting, or it going quiet all count as done.</summary>
    public static WaitTicket? WatchLaunch(int pid, string label)
    {
        // A pid of zero or less yields no ticket.
        if (!_enabled || pid <= 0) return null;
        // Snapshot of the client windows that exist now, so LaunchLooksDone can spot any window
        // that appears afterwards.
        var st = new LaunchState([.. X11Behaviour.ClientWindows().Select(w => w.Win)]);
        // The cancel action kills the process only while it has no client window of its own; any
        // error, such as the process already being gone, is swallowed.
        return Begin("Opening " + DescribeTarget(label), WaitKind.Launch,
            () => LaunchLooksDone(pid, st),
            () => { try { if (!X11Behaviour.ClientWindows().Any(w => w.Pid == pid)) Process.GetProcessById(pid).Kill(); } catch { } });
    }

    /// <summary>
    /// A zero handle gives no ticket; otherwise the wait is done when that window becomes the
    /// active one.
    /// </summary>
    public static WaitTicket? WatchActivate(nint window, string label) => window == 0 ? null :
        Begin("Bringing " + label + " to the front", WaitKind.Activate, () => X11Behaviour.ActiveWindow() == window);

    /// <summary>You clicked or typed inside CymeRex.</summary>
    public static void NoteUserInteraction() => Volatile.Write(ref _lastInteractionTick, Environment.TickCount64);

    /// <summary>CymeRex itself is busy on purpose; while suppressed no notice is shown.</summary>
    public static void PushSuppress() => Interlocked.Increment(ref _suppressDepth);
    /// <summary>
    /// More pops than pushes would go negative; resetting to 0 lets a later push suppress again.
    /// </summary>
    public static void PopSuppress()
    {
        if (Interlocked.Decrement(ref _suppressDepth) < 0) Interlocked.Exchange(ref _suppressDepth, 0);
    }

    /// <summary>
    /// The flag is set first so Begin and EnsureThread refuse new work, and the loop exits after
    /// its current sleep.
    /// </summary>
    public static void Shutdown() { _shuttingDown = true; ClearAll(); }

    /// <summary>
    /// Per-launch state, read and written only by LaunchLooksDone on the watchdog thread.
    /// </summary>
    private sealed class LaunchState(HashSet<nint> before)
    {
        internal readonly HashSet<nint> WindowsBefore = before;
        internal long LastWindowScanTick;
        internal long QuietSinceTick;
        internal readonly long StartedTick = Environment.TickCount64;
        /// <summary>
        /// -1 means no CPU sample has been taken yet, so the first sample can never count as quiet.
        /// </summary>
        internal long LastCpuTicks = -1;
    }

    /// <summary>You, not CymeRex: a press or key anywhere in a CymeRex window counts. The class
    /// handlers also cover every window opened later.</summary>
    private static void InstallGlobalInteractionWatch()
    {
        if (_interactionHooked) return;
        _interactionHooked = true;
        try
        {
            // Tunnel and bubble routing, plus handled events, so a press still counts when a
            // control marks it handled.
            const RoutingStrategies tunnelAndBubble = RoutingStrategies.Tunnel | RoutingStrategies.Bubble;
            InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
                (_, _) => NoteUserInteraction(), tunnelAndBubble, handledEventsToo: true);
            InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
                (_, _) => NoteUserInteraction(), tunnelAndBubble, handledEventsToo: true);
        }
        catch (Exception ex) { Console.WriteLine("[wait] interaction watch: " + ex.Message); }
    }

    private static void EnsureThread()
    {
        // Checked again under _lock, so two concurrent callers cannot start two threads.
        if (_thread != null || _shuttingDown) return;
        lock (_lock)
        {
            if (_thread != null || _shuttingDown) return;
            _thread = new Thread(ThreadBody) { IsBackground = true, Name = "CymeRex-WaitWatchdog" };
            _thread.Start();
        }
    }

    /// <summary>
    /// A throwing tick is logged and the loop carries on; the sleep follows every tick.
    /// </summary>
    private static void ThreadBody()
    {
        while (!_shuttingDown)
        {
            try { OnTick(); }
            catch (Exception ex) { Console.WriteLine("[wait] tick: " + ex.Message); }
            Thread.Sleep(TickMs);
        }
    }

    private static void OnTick()
    {
        var now = Environment.TickCount64;
        // Heartbeat errors are ignored so that ticket polling still runs.
        try { PumpUiHeartbeat(now); } catch { }

        var showSystemPressure = _enabled && _showBottleneck && SystemPressureMonitor.AnyEnabled;
        if (showSystemPressure) SystemPressureMonitor.Poll(); // every tick, so the sparkline fills at full tick rate

        WaitTicket[] snapshot;
        // The done checks run outside the lock, so Begin is never blocked by a slow check.
        lock (_lock) snapshot = [.. _tickets];
        WaitTicket? oldest = null;
        var pending = 0;
        foreach (var t in snapshot)
        {
            if (t.Finished) continue;
            var done = false;
            // A done check that throws counts as done, so it cannot hold the notice open.
            if (t.IsDone != null) { try { done = t.IsDone(); } catch { done = true; } }
            // Example: an Activate ticket started at 1000 is given up at tick 21000, because 20000
            // >= 20000.
            if (!done && now - t.StartedTick >= t.GiveUpMs) { done = true; Console.WriteLine($"[wait] gave up on '{t.Label}' after {(now - t.StartedTick) / 1000}s"); }
            if (done) t.Complete();
            else
            {
                pending++;
                // The earliest StartedTick wins. A stall ticket carries the ping's send time, so
                // it can rank as older than the moment it was raised.
                if (oldest == null || t.StartedTick < oldest.StartedTick) oldest = t;
            }
        }
        lock (_lock) _tickets.RemoveAll(t => t.Finished);
        if (_stallTicket is { Finished: true }) _stallTicket = null;

        var suppressed = Volatile.Read(ref _suppressDepth) > 0;
        // Hides the notice when the watchdog is disabled, suppressed or has nothing pending, or
        // when the oldest ticket is younger than the first delay. Example: with a 5000 ms delay, a
        // ticket 3000 ms old keeps the notice hidden.
        if (!_enabled || suppressed || oldest == null || now - oldest.StartedTick < Volatile.Read(ref _firstDelayMs))
        {
            HidePopup();
            return;
        }
        // Readings are fetched only when pressure display is on; otherwise the list is empty and
        // recovery tracking never starts.
        var readings = showSystemPressure ? SystemPressureMonitor.BoggedReadings() : [];
        // Any bogged reading restarts the recovery timer.
        if (readings.Count > 0) { _sawPressure = true; _recoveredSinceTick = 0; }
        // Example: readings clear at tick 40000 start the timer; at 43000 the 3000 ms hold is met
        // and the oldest ticket is dismissed. A bogged reading in between resets the timer.
        if (_sawPressure && readings.Count == 0 && _autoDismissOnRecovery)
        {
            // Pressure back under its own exit line and holding for RecoveryHoldMs: the
            // machine is answering, so the notice about it is done.
            if (_recoveredSinceTick == 0) _recoveredSinceTick = now;
            else if (now - _recoveredSinceTick >= RecoveryHoldMs)
            {
                Console.WriteLine($"[wait] machine recovered - dismissing notice for '{oldest.Label}' after {(now - oldest.StartedTick) / 1000}s");
                oldest.Complete();
                if (oldest.Kind == WaitKind.UiStall) _stallDismissed = true; // a still-hung UI thread must not re-open it
                // Prunes right away so the dismissed ticket is not counted again on the next tick.
                lock (_lock) _tickets.RemoveAll(t => t.Finished);
                if (oldest == _stallTicket) _stallTicket = null;
                HidePopup();
                return;
            }
        }
        // Passes the pending count so the detail line can mention the other waits.
        ShowOrUpdate(oldest, pending, now, readings);
    }

    /// <summary>Keeps one ping to the UI thread outstanding. A stall ticket is raised only when
    /// the ping has gone unanswered for the first delay and you clicked CymeRex shortly before
    /// it was sent.</summary>
    private static void PumpUiHeartbeat(long now)
    {
        if (!_watchCymeRexItself) return;
        // Posts at Background priority, so the ping is answered only after the UI thread drains
        // its higher-priority work. Only one ping is outstanding at a time.
        if (!_pingOutstanding)
        {
            _pingOutstanding = true;
            _pingSentTick = now;
            _stallDismissed = false; // a responsive UI thread re-arms it
            Dispatcher.UIThread.Post(() => _pingOutstanding = false, DispatcherPriority.Background);
            return;
        }
        // One stall ticket at a time, and none after a dismissal until the UI thread answers.
        if (_stallTicket != null || _stallDismissed) return;
        // Example: the click must precede the ping by at most 3000 ms. A click at 10000 with a
        // ping at 12500 gives 2500 and counts; a ping at 14000 gives 4000 and is ignored.
        if (now - _pingSentTick < Volatile.Read(ref _firstDelayMs)) return;
        if (_pingSentTick - Volatile.Read(ref _lastInteractionTick) > InteractionWindowMs) return;
        // Resolves when the ping is answered. Its start is backdated to the ping's send time, so
        // it is already past the first delay and shows on this same tick.
        var t = new WaitTicket("The desktop has not come back from what you clicked",
            WaitKind.UiStall, () => !_pingOutstanding, null, StallGiveUpMs, _pingSentTick);
        _stallTicket = t;
        // Added straight to the list under the lock rather than through Begin.
        lock (_lock) _tickets.Add(t);
        Console.WriteLine($"[wait] UI thread stalled {(now - _pingSentTick) / 1000}s after a click");
    }

    /// <summary>
    /// Runs on the watchdog thread; UI work is posted to the dispatcher, except for stall notices,
    /// which go through notify-send.
    /// </summary>
    private static void ShowOrUpdate(WaitTicket ticket, int pending, long now, List<PressureReading> readings)
    {
        var renag = false;
        // On a new showing, records the ticket and starts the repeat timer. _lastNotifyTick is
        // zeroed so a stall notifies at once.
        if (!_popupShown)
        {
            _popupShown = true;
            _shownTicket = ticket;
            _lastNagTick = now;
            _lastNotifyTick = 0;
            Console.WriteLine($"[wait] notice shown for '{ticket.Label}' at {(now - ticket.StartedTick) / 1000}s");
        }
        else if (!ReferenceEquals(_shownTicket, ticket))
        {
            _shownTicket = ticket;
            _lastNagTick = now;
        }
        var elapsedS = (int)((now - ticket.StartedTick) / 1000);
        // With the default 60000 ms, the Cancel button appears from 60 s onward.
        var canCancel = now - ticket.StartedTick >= Volatile.Read(ref _cancelAfterMs);
        if (now - _lastNagTick >= Volatile.Read(ref _repeatMs))
        {
            _lastNagTick = now;
            renag = true; // reappear and pulse, but only here, never on every tick
            Console.WriteLine($"[wait] re-announced at {elapsedS}s for '{ticket.Label}'");
        }
        // Example: 2 pending gives "(+1 more action waiting)"; 4 pending gives "(+3 more actions
        // waiting)".
        var also = pending - 1 > 0 ? $"   (+{pending - 1} more action{(pending == 2 ? "" : "s")} waiting)" : "";
        var detail = $"{ticket.Label} — {elapsedS}s so far.{also}";

        if (ticket.Kind == WaitKind.UiStall)
        {
            // The UI thread is hung, so the notice goes out as a desktop notification instead.
            if (_lastNotifyTick == 0 || renag)
            {
                _lastNotifyTick = now;
                NotifySend(detail + "\n\n" + Reassurance);
            }
            return;
        }

        // When an update is already queued, this tick's text is dropped; the next tick posts fresh
        // values.
        if (Interlocked.Exchange(ref _uiUpdateQueued, 1) == 1) return; // one already pending
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _uiUpdateQueued, 0);
            // The notice may have been hidden between posting and running.
            if (!_popupShown) return;
            try
            {
                // Created lazily on the UI thread by the first update after a showing begins.
                _popup ??= CreatePopup();
                _popup.Update(detail, canCancel, readings);
                if (renag) _popup.Renag();
            }
            catch (Exception ex) { Console.WriteLine("[wait] notice failed: " + ex.Message); }
        });
    }

    /// <summary>
    /// Must run on the UI thread; the window opens off-screen and is moved into place once it
    /// opens.
    /// </summary>
    private static WaitPopup CreatePopup()
    {
        var p = new WaitPopup(onCancel: OnCancelClicked);
        p.Show();
        return p;
    }

    /// <summary>
    /// Resets pressure-recovery tracking even when nothing is shown, so each showing judges
    /// recovery afresh.
    /// </summary>
    private static void HidePopup()
    {
        _sawPressure = false;
        _recoveredSinceTick = 0;
        if (!_popupShown) return;
        _popupShown = false;
        _shownTicket = null;
        // The posted close checks _popupShown again, so a showing that began before the callback
        // runs keeps its window.
        Dispatcher.UIThread.Post(() =>
        {
            if (_popupShown) return;
            try { _popup?.Close(); } catch { }
            _popup = null;
        });
    }

    /// <summary>
    /// Called from the popup's Cancel button on the UI thread. It acts on the ticket currently
    /// shown, runs its cancel action if any, and retires the ticket like a recovery dismissal does.
    /// </summary>
    private static void OnCancelClicked()
    {
        var t = _shownTicket;
        if (t != null)
        {
            Console.WriteLine($"[wait] cancelled by user: '{t.Label}'");
            try { t.CancelAction?.Invoke(); } catch { }
            t.Complete();
            if (t.Kind == WaitKind.UiStall) _stallDismissed = true;
            lock (_lock) _tickets.RemoveAll(x => x.Finished);
            if (t == _stallTicket) _stallTicket = null;
        }
        HidePopup();
    }

    /// <summary>
    /// Completes and drops every ticket, then hides the notice.
    /// </summary>
    private static void ClearAll()
    {
        lock (_lock)
        {
            foreach (var t in _tickets) t.Complete();
            _tickets.Clear();
        }
        _stallTicket = null;
        HidePopup();
    }

    /// <summary>
    /// Does nothing when notify-send is not on the PATH. It passes the app name, normal urgency, a
    /// 10000 ms expiry, the headline as the summary, and the body. The process is not waited on.
    /// </summary>
    private static void NotifySend(string body)
    {
        try
        {
            if (!Capture.Tools.OnPath("notify-send")) return;
            var start = new ProcessStartInfo("notify-send") { UseShellExecute = false };
            foreach (var arg in new[] { "-a", "CymeRex", "-u", "normal", "-t", "10000", Headline, body }) start.ArgumentList.Add(arg);
            Process.Start(start)?.Dispose();
        }
        catch { }
    }

    /// <summary>Done when the process has an X11 client window, a window appeared that was
    /// not there before, it took focus, it exited, or it settled: its CPU time has barely
    /// moved for a while and it is past its minimum age.</summary>
    private static bool LaunchLooksDone(int pid, LaunchState st)
    {
        // The exit check runs on every call; the window, focus and CPU probes run at most once a
        // second.
        var cpu = ProcessCpuTicks(pid);
        if (cpu < 0) return true; // exited
        var now = Environment.TickCount64;
        // Probe at most once a second.
        if (now - st.LastWindowScanTick < 1000) return false;
        st.LastWindowScanTick = now;
        var windows = X11Behaviour.ClientWindows();
        if (windows.Any(w => w.Pid == pid)) return true;              // its window is up
        // Any window whose id was not in the launch snapshot counts, whoever owns it.
        if (windows.Any(w => !st.WindowsBefore.Contains(w.Win))) // or something else's
            return true;
        if (X11Behaviour.Pid(X11Behaviour.ActiveWindow()) == pid) return true; // it took focus
        // Example: samples 100 then 102 (delta 2) start the quiet period; a next sample of 110
        // (delta 8) resets it.
        if (st.LastCpuTicks >= 0 && cpu - st.LastCpuTicks <= SettleCpuTicksPerSample)
        { if (st.QuietSinceTick == 0) st.QuietSinceTick = now; }
        else st.QuietSinceTick = 0;
        st.LastCpuTicks = cpu;
        // Example: started at 0 and quiet since 3000; at 5000 the age is 5000 >= 4000 and the
        // quiet time is 2000 >= 2000, so the launch is done.
        return st.QuietSinceTick != 0 && now - st.StartedTick >= SettleMinAgeMs && now - st.QuietSinceTick >= SettleQuietMs;
    }

    /// <summary>utime+stime ticks, or -1 if the process is gone.</summary>
    private static long ProcessCpuTicks(int pid)
    {
        try
        {
            // Splits after the last ')' because the command name inside the parentheses may hold
            // spaces. f[0] is stat field 3 (state), so f[11] and f[12] are fields 14 and 15, utime
            // and stime.
            var raw = File.ReadAllText($"/proc/{pid}/stat");
            var close = raw.LastIndexOf(')');
            var f = raw[(close + 2)..].Split(' '); // f[0] is the state
            if (f[0] == "Z" || f[0] == "X") return -1; // zombie or dead: settled, waiting on its parent
            return long.Parse(f[11], System.Globalization.CultureInfo.InvariantCulture)
                 + long.Parse(f[12], System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return -1; }
    }

    /// <summary>A short name for the detail line: a URL's host, a path's basename, or the
    /// raw name.</summary>
    private static string DescribeTarget(string name)
    {
        // Empty or whitespace names fall back to the generic phrase.
        if (string.IsNullOrWhiteSpace(name)) return "the app you clicked";
        try
        {
            // Rooted paths are excluded because they parse as file URIs. A URL with no host, such
            // as a mailto address, shows its scheme instead.
            if (Uri.TryCreate(name, UriKind.Absolute, out var u) && !u.IsFile && !name.StartsWith('/'))
                return string.IsNullOrEmpty(u.Host) ? u.Scheme : u.Host;
            // Trimming a trailing slash lets "/opt/app/" yield "app"; non-path names pass through
            // unchanged.
            var leaf = name.StartsWith('/') ? Path.GetFileNameWithoutExtension(name.TrimEnd('/')) : name;
            if (!string.IsNullOrWhiteSpace(leaf)) return leaf;
        }
        catch { }
        return "the app you clicked";
    }

    /// <summary>The notice window. No decorations and not activated on show: it pops up while
    /// you are mid-click and must not steal the press. It is placed at the bottom right of the
    /// work area of the monitor under the pointer when it opens and whenever its size changes.</summary>
    private sealed class WaitPopup : Window
    {
        private readonly TextBlock _detail;
        private readonly Button _cancel;
        private readonly Border _border;
        private readonly StackPanel _bottleneck;
        private readonly TextBlock _bottleneckHeadline;
        private readonly Dictionary<PressureKind, PressureRow> _rows = [];

        /// <summary>
        /// One accent per kind, shared by a row's header and its graph; any unlisted kind uses the
        /// last color.
        /// </summary>
        private static Media.Color AccentFor(PressureKind k) => k switch
        {
            PressureKind.Cpu => Media.Color.FromRgb(0x5A, 0x9B, 0xFF),    // blue
            PressureKind.Disk => Media.Color.FromRgb(0xFF, 0xA5, 0x3B),    // orange
            PressureKind.Memory => Media.Color.FromRgb(0xC3, 0x84, 0xFF),  // purple
            _ => Media.Color.FromRgb(0x4C, 0xD9, 0x8A),                    // gpu, green
        };

        /// <summary>
        /// Percent at which each graph draws its reference line; any unlisted kind uses 70.
        /// </summary>
        private static double ExitLineFor(PressureKind k) => k switch
        {
            PressureKind.Cpu => 70,
            PressureKind.Disk => 55,
            PressureKind.Memory => 80,
            _ => 70,
        };

        internal WaitPopup(Action onCancel)
        {
            WindowDecorations = WindowDecorations.None;
            Background = Media.Brushes.Transparent;
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            CanResize = false;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Opens off-screen so it is not seen at a wrong spot before Reposition runs.
            Position = new PixelPoint(-10000, -10000);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = Headline,
                FontWeight = FontWeight.Bold, FontSize = 13, Foreground = Media.Brushes.White, TextWrapping = TextWrapping.Wrap
            });
            _detail = new TextBlock
            {
                FontSize = 11, Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(0xC8, 0xC8, 0xC8)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0)
            };
            panel.Children.Add(_detail);
            panel.Children.Add(new TextBlock
            {
                Text = Reassurance,
                FontSize = 10, FontStyle = FontStyle.Italic, Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(0x8F, 0xB8, 0xF0)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0)
            });
            _bottleneck = new StackPanel { IsVisible = false, Margin = new Thickness(0, 8, 0, 0) };
            _bottleneckHeadline = new TextBlock
            {
                FontSize = 10, FontWeight = FontWeight.SemiBold,
                Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(0xFF, 0xC1, 0x6A)),
                TextWrapping = TextWrapping.Wrap
            };
            _bottleneck.Children.Add(_bottleneckHeadline);
            panel.Children.Add(_bottleneck);
            _cancel = new Button
            {
                Content = "Cancel", Padding = new Thickness(12, 3), Margin = new Thickness(0, 9, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right, IsVisible = false
            };
            ToolTip.SetTip(_cancel, "Stop waiting on this action.");
            _cancel.Click += (_, _) => { try { onCancel(); } catch { } };
            panel.Children.Add(_cancel);

            _border = new Border
            {
                Background = new Media.SolidColorBrush(Media.Color.FromArgb(238, 28, 28, 46)),
                CornerRadius = new CornerRadius(10),
                BorderBrush = new Media.SolidColorBrush(Media.Color.FromArgb(200, 80, 150, 255)),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(14, 12),
                BoxShadow = new Media.BoxShadows(new Media.BoxShadow
                {
                    OffsetY = 3, Blur = 20, Color = Media.Color.FromArgb(150, 0, 0, 0)
                }),
                Child = panel
            };
            Content = new Border { Padding = new Thickness(0, 0, 0, 6), Child = _border };
            // On open, positioning is posted at Loaded priority so layout has set Bounds first;
            // size changes reposition at once because SizeToContent grows the height.
            Opened += (_, _) => Dispatcher.UIThread.Post(Reposition, DispatcherPriority.Loaded);
            SizeChanged += (_, _) => Reposition();
        }

        /// <summary>
        /// Assigns only values that changed, so an unchanged tick sets no properties.
        /// </summary>
        internal void Update(string detail, bool canCancel, List<PressureReading> readings)
        {
            UpdateBottleneck(readings);
            if (_detail.Text != detail) _detail.Text = detail;
            if (_cancel.IsVisible != canCancel) _cancel.IsVisible = canCancel;
        }

        /// <summary>
        /// Rows are keyed by kind, created on first use and then reused; rows for kinds missing
        /// from this reading are hidden, not removed.
        /// </summary>
        private void UpdateBottleneck(List<PressureReading> readings)
        {
            if (readings.Count == 0)
            {
                if (_bottleneck.IsVisible)
                {
                    _bottleneck.IsVisible = false;
                    foreach (var row in _rows.Values) row.Root.IsVisible = false;
                }
                return;
            }
            // The headline names the first reading in the list.
            var top = readings[0];
            var headline = string.IsNullOrWhiteSpace(top.TopProcess)
                ? $"Bottleneck: {top.Label} at {top.Percent:F0}%. This is your machine, not CymeRex."
                : $"Bottleneck: {top.Label} at {top.Percent:F0}%, mostly {top.TopProcess}. This is your machine, not CymeRex.";
            if (_bottleneckHeadline.Text != headline) _bottleneckHeadline.Text = headline;
            foreach (var r in readings)
            {
                if (!_rows.TryGetValue(r.Kind, out var row))
                {
                    row = new PressureRow(r.Kind);
                    _rows[r.Kind] = row;
                    _bottleneck.Children.Add(row.Root);
                }
                row.Update(r);
                row.Root.IsVisible = true;
            }
            foreach (var kv in _rows)
                if (!readings.Any(r => r.Kind == kv.Key)) kv.Value.Root.IsVisible = false;
            _bottleneck.IsVisible = true;
        }

        /// <summary>Pulse the border so a re-announcement is unmistakable, then rest.</summary>
        internal void Renag()
        {
            try
            {
                Topmost = false; // bring it to the top of the stack
                Topmost = true;
                var sw = Stopwatch.StartNew();
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                t.Tick += (_, _) =>
                {
                    var ms = sw.Elapsed.TotalMilliseconds;
                    if (ms >= 720) { _border.Opacity = 1; t.Stop(); return; }
                    var p = ms % 360 / 180.0; // up and down over each 360ms, twice
                    var wave = p <= 1 ? p : 2 - p;
                    _border.Opacity = 1 - 0.55 * wave;
                };
                t.Start();
            }
            catch { }
        }

        /// <summary>
        /// Anchors the window 16 px in from the bottom-right of the work area. Example: width 360
        /// at scale 1 with the work area's right edge at 1920 puts x at 1544. Height falls back to
        /// 92 before layout, and a missing pointer uses the monitor at (0, 0).
        /// </summary>
        private void Reposition()
        {
            try
            {
                var px = X11Behaviour.PointerPosition() ?? (0, 0);
                var mon = X11Behaviour.MonitorAt(px.X, px.Y);
                var scale = RenderScaling;
                var h = Bounds.Height > 0 ? Bounds.Height : 92;
                Position = new PixelPoint(mon.WorkArea.Right - (int)((Width + 16) * scale),
                    mon.WorkArea.Bottom - (int)((h + 16) * scale));
            }
            catch { }
        }

        /// <summary>One monitor's row: label and percent, a live graph, and the busiest
        /// process when one is known.</summary>
        private sealed class PressureRow
        {
            internal readonly StackPanel Root;
            internal readonly TextBlock Header;
            internal readonly PressureSparkline Graph;
            internal readonly TextBlock Culprit;

            /// <summary>
            /// Builds the header, the graph and the culprit line in the kind's accent; the culprit
            /// line starts hidden.
            /// </summary>
            internal PressureRow(PressureKind kind)
            {
                Graph = new PressureSparkline();
                Header = new TextBlock
                {
                    FontSize = 10, FontWeight = FontWeight.SemiBold,
                    Foreground = new Media.SolidColorBrush(AccentFor(kind))
                };
                Culprit = new TextBlock
                {
                    FontSize = 9, Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(0xB0, 0xB0, 0xB8)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), IsVisible = false
                };
                Root = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                Root.Children.Add(Header);
                Root.Children.Add(Graph);
                Root.Children.Add(Culprit);
            }

            /// <summary>
            /// Feeds the reading's history to the graph with that kind's line and color; the
            /// culprit line is shown only when a top process is known.
            /// </summary>
            internal void Update(PressureReading r)
            {
                var header = $"{r.Label}  {r.Percent:F0}%";
                if (Header.Text != header) Header.Text = header;
                Graph.SetData(r.History, ExitLineFor(r.Kind), AccentFor(r.Kind));
                var culprit = string.IsNullOrWhiteSpace(r.TopProcess) ? "" : "Mostly " + r.TopProcess + ".";
                if (Culprit.Text != culprit) Culprit.Text = culprit;
                Culprit.IsVisible = culprit.Length > 0;
            }
        }
    }
}
