/*
 * Drives the floater and the panels placed around it: it reveals them on a summon gesture,
 * dismisses them when the pointer stays outside, drags the floater, and keeps the X11 input region
 * in step so the rest of the window passes clicks through. Summon gestures come from a raw key and
 * button watcher, a registered hotkey, and a stream of raw key events checked for three key
 * combinations, and every one of them ends in SummonGesture. Each floater move goes through
 * SetFloater into RepositionPanels, which places the panels relative to the floater and then
 * reapplies the input shape. RevealInPlace, Dismiss and the periodic AutoHideTick share the
 * _revealed, Dormant, LockedOpen and _lastAction state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Behaviour;
using ZaldeDor.Bindings;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.Layouts;
using ZaldeDor.Settings;
using ZaldeDor.Tools;
using LibWindows = ZaldeDor.WindowLayout.WindowArranger;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Platform;
using ZaldeDor.WindowLayout;
using Point = Avalonia.Point;

namespace ZaldeDor.Surface;

public partial class CymeRexSurface : Window, ILayoutSurface
{
    /// <summary>
    /// Starts a one-shot delay, unless the setting is off or a folder is locked, after which the
    /// primary files panel is hidden. The flags hook each handler only once, so repeated calls do
    /// not stack duplicate handlers.
    /// </summary>
    private void ScheduleFilesHide()
    {
        if (!AppSettings.Current.HideFilesWhenNotHoveringFolder) return;

        if (UserAppsContent.LockedFolder != null) return;

        if (!_menuCountHooked)
        {
            _menuCountHooked = true;
            // Class handlers fire for every ContextMenu, so this counts all open menus and lets
            // the hide tick wait while any menu is showing. Math.Max keeps the count at zero or
            // above when a close arrives without a matching open.
            ContextMenu.OpenedEvent.AddClassHandler<ContextMenu>((_, _) => _openContextMenus++);
            ContextMenu.ClosedEvent.AddClassHandler<ContextMenu>(
                (_, _) => _openContextMenus = Math.Max(0, _openContextMenus - 1));
        }

        if (!_filesHideHooked)
        {
            _filesHideHooked = true;
            _filesHide.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once for each scheduling. The hide is
                // skipped while the panel is being used or the pointer is over it.
                _filesHide.Stop();
                var host = PrimaryFiles;
                if (host == null || !host.IsVisible || host.IsInteracting
                    || host.Container.IsPointerOver) return;
                if (_openContextMenus > 0) return;

                host.IsVisible = false;
                // Hiding the panel changes which area takes clicks, so the input region is
                // rebuilt.
                ApplyInputShape();
            };
        }

        // Stop followed by Start restarts the full interval, so each call pushes the hide back,
        // and the panel hides one interval after the last call.
        _filesHide.Stop();
        _filesHide.Start();
    }

    /// <summary>
    /// The query is evaluated lazily, so it reflects the Hidden flags at the moment it is
    /// enumerated.
    /// </summary>
    internal IEnumerable<PanelHost> HiddenPanels => _panels.Where(p => p.Hidden);

    /// <summary>
    /// Hidden is the flag saved with the layout and IsVisible is only the current display state.
    /// Stamping _lastAction stops AutoHideTick from dismissing the surface for the next 500 ms.
    /// </summary>
    private void HidePanel(PanelHost host)
    {
        host.Hidden = true;
        host.IsVisible = false;
        ApplyInputShape();
        SaveLayout();
        _lastAction = DateTime.UtcNow;
        Console.WriteLine($"[surface] hid panel '{host.Name}' - Unhide Hidden Panels brings it back");
    }

    internal void Unhide(PanelHost host)
    {
        host.Hidden = false;
        // Positions are updated before the panel appears. The panel is shown only while the
        // surface is revealed and awake; otherwise the next RevealInPlace shows it, because that
        // method shows every panel that is not hidden.
        RepositionPanels();
        if (_revealed && !Dormant) host.IsVisible = true;
        ApplyInputShape();
        SaveLayout();
        Console.WriteLine($"[surface] unhid panel '{host.Name}'");
    }

    internal void SetPositionsLocked(bool locked)
    {
        // PositionsLocked is static, so the setting applies to every PanelHost at once.
        PanelHost.PositionsLocked = locked;
        SaveLayout();
        Console.WriteLine(locked
            ? "[surface] panels anchored - dragging is off"
            : "[surface] panels free to drag");
    }

    internal void HomePositions()
    {
        // Each panel resets its own position, and then one RepositionPanels call applies all of
        // them relative to the floater.
        foreach (var p in _panels) p.GoHome();
        RepositionPanels();
        SaveLayout();
        Console.WriteLine("[surface] all panels sent home");
    }

    internal void QuickSave()
    {
        // Takes a fresh snapshot of the panels and writes it to the quick-save path. Save reports
        // success as a bool, which decides the log line.
        var layout = new PanelLayout();
        Snapshot(layout);
        Console.WriteLine(layout.Save(PanelLayout.QuickPath())
            ? $"[surface] quick panels save -> {PanelLayout.QuickPath()}"
            : "[surface] quick panels save FAILED");
    }

    internal void QuickLoad()
    {
        // With no quick-save file there is nothing to load, so the method returns before calling
        // the loader.
        if (!File.Exists(PanelLayout.QuickPath()))
        {
            Console.WriteLine("[surface] no quick save yet");
            return;
        }
        var count = Layouts.QuickLoadPanels();
        Console.WriteLine($"[surface] quick panels load - {count} panel(s) restored");
    }

    internal void OpenSettings()
    {
        // An open settings window is brought to the front instead of being created again. The
        // Closed handler clears the field, so the next call builds a new window.
        if (_settingsWindow is { IsVisible: true })
        {
            _settingsWindow.Activate();
            return;
        }

        try
        {
            _settingsWindow = new SettingsWindow(AppSettings.Current, BuildSettingsHost());
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }
        catch (Exception ex)
        {
            // A failure while building or showing the window is logged and does not propagate.
            Console.WriteLine($"[surface] settings window failed: {ex.Message}");
        }
    }

    internal void OpenTerminal()
    {
        Console.WriteLine($"[surface] terminal: {AppLauncher.OpenTerminal(null).Message}");
    }

    internal void Power(string verb)
    {
        try
        {
            // The verb goes into ArgumentList as one argument and no shell is involved. The
            // process handle is disposed without waiting, so only a failure to start is caught;
            // systemctl's exit status is never checked.
            var psi = new ProcessStartInfo("systemctl") { UseShellExecute = false };
            psi.ArgumentList.Add(verb);
            Process.Start(psi)?.Dispose();
            Console.WriteLine($"[surface] systemctl {verb}");
        }
        catch (Exception ex) { Console.WriteLine($"[surface] systemctl {verb} failed: {ex.Message}"); }
    }

    internal void ExitApp()
    {
        // The layout is saved before Close so the current panel state is kept.
        SaveLayout();
        Close();
    }

    /// <summary>
    /// Prefers the origin that X11 reports for the native window. It falls back to Avalonia's
    /// Position when there is no handle, no reported value, or any exception.
    /// </summary>
    private (int X, int Y) WindowOrigin()
    {
        try
        {
            var h = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (h != IntPtr.Zero)
            {
                var o = X11Pointer.GetWindowOrigin(h);
                if (o.HasValue) return (o.Value.Item1, o.Value.Item2);
            }
        }
        catch { }
        return (Position.X, Position.Y);
    }

    /// <summary>Screen pixels per window coordinate: canvas positions are DIPs, the screen
    /// and X11 count pixels. 1 where no scaling is reported.</summary>
    private double PixelScale => RenderScaling > 0 ? RenderScaling : 1.0;

    /// <summary>
    /// Converts screen pixels to canvas DIPs. For example, with the window origin at (100,50), a
    /// scale of 2 and the pointer at (500,450), the result is (200,200).
    /// </summary>
    private (double X, double Y) ToCanvas(int screenX, int screenY)
    {
        var o = WindowOrigin();
        double s = PixelScale;
        return ((screenX - o.X) / s, (screenY - o.Y) / s);
    }

    /// <summary>
    /// Centres the floater on the pointer, or places it at (400,400) when the pointer position is
    /// unknown.
    /// </summary>
    private void PlaceFloaterAtPointer()
    {
        var mouse = X11Pointer.GetPosition();
        if (!mouse.HasValue) { SetFloater(400, 400); return; }

        var (relX, relY) = ToCanvas(mouse.Value.Item1, mouse.Value.Item2);
        var (left, top) = ClampFloater(relX - _floater.Width / 2, relY - _floater.Height / 2, true);
        // The Math.Max(0, …) upper bound keeps Math.Clamp from throwing when the floater is larger
        // than the window. For a 1920-wide window and a 64-wide floater, left stays within
        // 0..1856.
        left = Math.Clamp(left, 0, Math.Max(0, Width - _floater.Width));
        top = Math.Clamp(top, 0, Math.Max(0, Height - _floater.Height));
        SetFloater(left, top);
    }

    private void SetFloater(double left, double top)
    {
        Canvas.SetLeft(_floater, left);
        Canvas.SetTop(_floater, top);
        RepositionPanels();
    }

    /// <summary>
    /// Reads the floater's position, resolves the lock offsets before any panel uses them, and
    /// places each panel against the floater's rectangle. The input shape is applied after the
    /// panels and the preview move because it reads their bounds.
    /// </summary>
    private void RepositionPanels()
    {
        var left = Canvas.GetLeft(_floater);
        var top = Canvas.GetTop(_floater);

        ResolvePanelLockOffsets();
        foreach (var panel in _panels)
        {
            panel.UpdatePosition(left, top, _floater.Width, _floater.Height);
            InputVisualizerContent.KeepDefaultPlacement(panel, _floater.Height);
        }
        RepositionPreview();
        ApplyInputShape();
        OpenAppsContent.SyncAttached();
        FloaterAnchor.Sync();
    }

    /// <summary>
    /// Returns quietly when there is no native handle yet. Otherwise it gathers the visible
    /// floater, the visible panels and the preview into rectangles that accept clicks.
    /// </summary>
    private void ApplyInputShape()
    {
        IntPtr xid;
        try { xid = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero; }
        catch { return; }
        if (xid == IntPtr.Zero) return;

        var regions = new List<(int X, int Y, int W, int H)>();
        if (_floater.IsVisible)
        {
            // The floater's area is padded by 3 units on every side. A 64-wide floater at x=100
            // therefore covers 97..167.
            regions.Add(((int)Canvas.GetLeft(_floater) - 3, (int)Canvas.GetTop(_floater) - 3,
                (int)_floater.Width + 6, (int)_floater.Height + 6));
        }
        foreach (var panel in _panels.Where(p => p.IsVisible))
        {
            var b = panel.Bounds;
            regions.Add(((int)b.X, (int)b.Y, (int)b.Width, (int)b.Height));
        }
        var pv = PreviewBounds;
        if (pv is { } pb) regions.Add(((int)pb.X, (int)pb.Y, (int)Math.Ceiling(pb.Width), (int)Math.Ceiling(pb.Height)));

        // Everything outside these rectangles passes clicks through, so this must run after any
        // change in visibility or position. They are in window coordinates; the input region is
        // in pixels.
        double s = PixelScale;
        // The values are scaled, and the sizes are rounded up. At a scale of 1.5, a panel at
        // (10,20) sized 100×50 becomes (15,30,150,75).
        X11InputShape.SetRegions(xid, regions.Select(r => ((int)(r.X * s), (int)(r.Y * s), (int)Math.Ceiling(r.W * s), (int)Math.Ceiling(r.H * s))));
    }

    /// <summary>
    /// A right press always goes to the right-button handler. The middle button opens the menu or
    /// taps Super, depending on SwapFloaterButtons. A left press toggles lock-open when Alt is
    /// held, and otherwise starts a possible drag.
    /// </summary>
    private void OnFloaterPressed(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetCurrentPoint(this).Properties;
        bool swap = AppSettings.Current.SwapFloaterButtons;

        if (p.IsRightButtonPressed)
        {
            OnFloaterRightPressed(e);
            return;
        }

        bool openMenu = swap && p.IsMiddleButtonPressed;
        bool tapSuper = !swap && p.IsMiddleButtonPressed;

        if (openMenu)
        {
            _lastAction = DateTime.UtcNow;
            _floaterMenu.Open(_floater);
            e.Handled = true;
            return;
        }

        if (tapSuper)
        {
            // The Super tap is skipped within 800 ms of the last summon, which RevealInPlace
            // stamps.
            if ((DateTime.UtcNow - _lastSummon).TotalMilliseconds >= 800)
                if (!X11ToolInterop.TapKey("Super_L"))
                    Console.WriteLine($"[surface] Super key tap failed: {X11ToolInterop.Status}");
            e.Handled = true;
            return;
        }

        if (!p.IsLeftButtonPressed) return;

        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            ActionDispatcher.Run("ToggleLockOpen");
            e.Handled = true;
            return;
        }

        // Records the press point, time and start position for the click-versus-drag decision on
        // release. The drag offset keeps the floater at the same grab point while it moves.
        _floaterDragActive = true;
        _dragging = false;
        _floaterDownPt = e.GetPosition(_canvas);
        _floaterDownMs = Environment.TickCount64;
        _floaterStart = new Point(Canvas.GetLeft(_floater), Canvas.GetTop(_floater));
        _dragOffset = new Point(_floaterDownPt.X - _floaterStart.X, _floaterDownPt.Y - _floaterStart.Y);
        // Capturing the pointer sends moves and the release to the floater even when the pointer
        // leaves it.
        e.Pointer.Capture(_floater);
        e.Handled = true;
    }

    private void OnFloaterMoved(object? sender, PointerEventArgs e)
    {
        // The right-button handler gets the first chance at each move.
        if (OnFloaterRightMoved(e)) return;
        if (!_floaterDragActive) return;

        var pt = e.GetPosition(_canvas);
        if (!_dragging)
        {
            // Movement up to FloaterDragDistance on both axes stays a click. Once either axis goes
            // past it, _dragging stays true for the rest of the press.
            if (Math.Abs(pt.X - _floaterDownPt.X) <= FloaterDragDistance && Math.Abs(pt.Y - _floaterDownPt.Y) <= FloaterDragDistance)
                return;
            _dragging = true;
        }

        var (left, top) = ClampFloater(pt.X - _dragOffset.X, pt.Y - _dragOffset.Y, false);
        SetFloater(left, top);
    }

    private void OnFloaterReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only the release of an active left press goes on to the click-or-drag handling below.
        if (e.InitialPressMouseButton == MouseButton.Right && OnFloaterRightReleased(e)) return;
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (!_floaterDragActive) return;
        e.Pointer.Capture(null);

        bool wasDrag = _dragging;
        _floaterDragActive = false;
        _dragging = false;

        if (wasDrag)
        {
            var now = e.GetPosition(_canvas);
            double travel = Math.Max(Math.Abs(now.X - _floaterDownPt.X), Math.Abs(now.Y - _floaterDownPt.Y));
            bool quick = Environment.TickCount64 - _floaterDownMs < FloaterClickMaxMs;
            // A drag that was both quick and short is undone: the floater returns to its start
            // position and the release counts as a click.
            if (quick && travel < FloaterClickMaxPx)
            {
                SetFloater(_floaterStart.X, _floaterStart.Y);
                wasDrag = false;
            }
        }

        if (!wasDrag)
        {
            // A click wakes a dormant surface and stamps _lastAwake. Clicks within 600 ms of that
            // wake do not toggle the desktop.
            if (Dormant)
            {
                Dormant = false;
                _lastAwake = DateTime.UtcNow;
            }
            else if ((DateTime.UtcNow - _lastAwake).TotalMilliseconds >= 600)
            {
                Console.WriteLine("[surface] floater click: toggle show desktop");
                LibWindows.ToggleDesktop();
            }
        }
        else
        {
            // The final position is clamped again before it is committed.
            var (left, top) = ClampFloater(Canvas.GetLeft(_floater), Canvas.GetTop(_floater), false);
            SetFloater(left, top);
            Console.WriteLine($"[surface] floater dragged to {left:0},{top:0}");
        }

        e.Handled = true;
    }

    private void WatchSummonKey()
    {
        // The raw-input and hotkey threads read SummonSetupWindow.IsRecording; the first read runs
        // the class's static initializer, whose brushes belong to the thread it runs on. Run it
        // here, on the UI thread, before those threads start.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SummonSetupWindow).TypeHandle);
        // After the raw watcher and the hotkey are set up, the settings and raw-input
        // subscriptions keep them current and add the key-combination gestures.
        StartRawSummon();
        RegisterSummonHotkey();
        AppSettings.Changed += OnSummonSettingChanged;
        X11RawKeys.RawInput += OnRawInputForSummon;
    }

    /// <summary>
    /// An empty or blank key setting still watches for an Escape double-tap. Success sets
    /// _rawWatchSupported and the start time, which SummonWatchHealthy reads, and the result is
    /// returned.
    /// </summary>
    private bool StartRawSummon()
    {
        var cfg = AppSettings.Current;
        string key = (cfg.SummonDoubleTapKey ?? "").Trim();
        bool tapOn = key.Length > 0;

        ApplySummonButton(cfg.SummonMouseButton);

        Action onDoubleTap = () =>
        {
            string name = tapOn ? key : "Escape";
            // A behaviour can suppress the double-tap, in which case the method logs and returns
            // without summoning.
            if (_behaviours?.SuppressMouseSummon == true) { Console.WriteLine("[surface] double-tap '" + name + "' suppressed by behaviour"); return; }
            Console.WriteLine("[surface] summon double-tap key '" + name + "'");
            SummonGesture($"double-tap {name}");
        };

        bool ok = _rawKeys.WatchDoubleTap(tapOn ? key : "Escape", onDoubleTap);

        if (!ok && tapOn)
        {
            Console.WriteLine($"[surface] double-tap summon '{key}' unavailable: {_rawKeys.Status}");
            // If the configured key cannot be watched, the watcher is replaced. The mouse button
            // is applied to the new instance again, and Escape is tried instead.
            _rawKeys.Dispose();
            _rawKeys = new X11RawKeys();
            ApplySummonButton(cfg.SummonMouseButton);
            tapOn = false;
            ok = _rawKeys.WatchDoubleTap("Escape", onDoubleTap);
        }

        if (ok)
        {
            _rawWatchSupported = true;
            _rawWatchStarted = DateTime.UtcNow;
        }

        Console.WriteLine($"[surface] summon key: {(tapOn ? _rawKeys.Status : "double-tap off - " + _rawKeys.Status)}");
        if (!ok)
            Console.WriteLine("[surface] double-tap summon unavailable; hover the dot or use the summon hotkey instead.");
        return ok;
    }

    private void ApplySummonButton(int button)
    {
        // A zero or negative setting is passed as -1, which the log reports as off.
        _rawKeys.WatchButton(button > 0 ? button : -1, () =>
        {
            if (_behaviours?.SuppressMouseSummon == true) return;
            SummonGesture("mouse button " + button);
        });
        Console.WriteLine(button > 0
            ? $"[surface] summon button: mouse {button} ({SummonGestures.ButtonLabel(button)}) - single press"
            : "[surface] summon button: off");
    }

    private void RegisterSummonHotkey()
    {
        string spec = AppSettings.Current.SummonHotkey;
        var parsed = SummonGestures.ParseHotkey(spec);
        // A spec that does not parse leaves the hotkey unregistered.
        if (parsed is not (var keysym, var mods))
        {
            Console.WriteLine("[surface] summon hotkey: off");
            return;
        }
        string label = SummonGestures.DescribeHotkey(spec);

        bool ok = _summonHotkey.Register(keysym, mods, () =>
        {
            // Presses made while the setup window is recording a gesture do not summon.
            if (SummonSetupWindow.IsRecording) return;
            SummonGesture(label);
        });

        Console.WriteLine(ok
            ? $"[surface] summon hotkey: {label} (works over VNC and remote desktop)"
            : $"[surface] summon hotkey {label} REFUSED - {_summonHotkey.Status}");
    }

    /// <summary>
    /// "*" restarts both the raw watcher and the hotkey. A button change alone only reapplies the
    /// button, because a raw restart already reapplies it through StartRawSummon.
    /// </summary>
    private void OnSummonSettingChanged(string prop)
    {
        bool key = prop == "*" || prop == nameof(AppSettings.SummonDoubleTapKey);
        bool button = prop == nameof(AppSettings.SummonMouseButton);
        bool hotkey = prop == "*" || prop == nameof(AppSettings.SummonHotkey);
        if (!key && !button && !hotkey) return;

        // The work is posted to the UI thread, is skipped once the surface has closed, and logs
        // any exception instead of throwing it.
        Dispatcher.UIThread.Post(() =>
        {
            if (_appearanceClosed) return;
            try
            {
                if (key) RestartRawSummon();
                else if (button) ApplySummonButton(AppSettings.Current.SummonMouseButton);
                if (hotkey)
                {
                    // The old hotkey is disposed and a new instance is registered.
                    _summonHotkey.Dispose();
                    _summonHotkey = new X11Hotkey();
                    RegisterSummonHotkey();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[surface] re-registering the summon failed: {ex.Message}");
            }
        });
    }

    private bool RestartRawSummon()
    {
        _rawKeys.Dispose();
        _rawKeys = new X11RawKeys();
        return StartRawSummon();
    }

    /// <summary>
    /// Turns a failed restart into an exception that carries the watcher's status.
    /// </summary>
    private void RestartSummonWatch()
    {
        if (!RestartRawSummon())
            throw new InvalidOperationException(_rawKeys.Status);
    }

    /// <summary>
    /// Healthy while observing, when the raw watch never started, or within 5 s of starting. For a
    /// watch started at t that is not observing, the result is true at t+3 s and false at t+6 s.
    /// </summary>
    private bool SummonWatchHealthy() =>
        X11RawKeys.IsObserving || !_rawWatchSupported ||
        DateTime.UtcNow - _rawWatchStarted < TimeSpan.FromSeconds(5);

    /// <summary>
    /// Modifier downs and ups update the set before the up/down split. A key-up only clears the
    /// left Ctrl flag and returns, and key-downs test the three gestures. Meta keys count as Alt.
    /// </summary>
    private void OnRawInputForSummon(RawInputEvent e)
    {
        void Summon(string what)
        {
            Console.WriteLine("[surface] gesture FIRED: " + what);
            SummonGesture(what);
        }

        if (e.Kind is not RawInputKind.KeyDown and not RawInputKind.KeyUp) return;
        string key = e.KeyName;
        bool isDown = e.Kind == RawInputKind.KeyDown;
        if (IsModifierKey(key))
        {
            if (isDown) _heldModifiers.Add(key);
            else _heldModifiers.Remove(key);
        }
        if (!isDown)
        {
            // Track the physically held left Ctrl so auto-repeat presses are
            // not taken for a second tap.
            if (key == "Control_L") _leftCtrlPhysicallyDown = false;
            return;
        }

        var cfg = AppSettings.Current;
        bool recording = SummonSetupWindow.IsRecording;
        bool anyCtrl = _heldModifiers.Contains("Control_L") || _heldModifiers.Contains("Control_R");
        bool anyAlt  = _heldModifiers.Contains("Alt_L")     || _heldModifiers.Contains("Alt_R")
                       || _heldModifiers.Contains("Meta_L") || _heldModifiers.Contains("Meta_R");
        bool anyShift = _heldModifiers.Contains("Shift_L") || _heldModifiers.Contains("Shift_R");
        bool anySuper = _heldModifiers.Contains("Super_L") || _heldModifiers.Contains("Super_R");

        if (cfg.CtrlAltBacktickEnabled && key == "grave" && anyCtrl && anyAlt && !recording)
            Summon("Ctrl+Alt+backtick");

        // The first Left Ctrl press stores its time, and a second press within DoubleTapWindowMs
        // fires. The reset to MinValue means a third press starts a new pair rather than firing
        // again. Auto-repeat downs are ignored while _leftCtrlPhysicallyDown is set.
        if (key == "Control_L")
        {
            if (cfg.DoublePressCtrlEnabled && !_leftCtrlPhysicallyDown)
            {
                var now = DateTime.UtcNow;
                if ((now - _lastLeftCtrlTap).TotalMilliseconds <= DoubleTapWindowMs)
                {
                    _lastLeftCtrlTap = DateTime.MinValue;
                    if (_behaviours?.SuppressMouseSummon != true && !recording)
                        Summon("double-tap Left Ctrl");
                }
                else _lastLeftCtrlTap = now;
            }
            _leftCtrlPhysicallyDown = true;
        }
        else if (key != "Control_R")
        {
            // Any other key except Right Ctrl breaks the pair, so Ctrl, A, Ctrl does not fire.
            _lastLeftCtrlTap = DateTime.MinValue;
        }

        // Scroll Lock summons only when it is pressed with no modifier held.
        if (cfg.LaptopHotkeyEnabled && key == "Scroll_Lock"
            && !anyCtrl && !anyAlt && !anyShift && !anySuper && !recording)
            Summon("laptop hotkey (Scroll Lock)");
    }

    private static bool IsModifierKey(string k) => k is "Control_L" or "Control_R"
        or "Alt_L" or "Alt_R" or "Meta_L" or "Meta_R" or "Shift_L" or "Shift_R"
        or "Super_L" or "Super_R";

    /// <summary>
    /// Moves the floater to the pointer before revealing. RevealInPlace alone keeps the current
    /// floater position.
    /// </summary>
    public void Reveal()
    {
        PlaceFloaterAtPointer();
        RevealInPlace();
    }

    private void RevealInPlace()
    {
        // Open-app lists are refreshed before the panels appear.
        foreach (var panel in _panels)
            if (panel.Content is OpenAppsContent list && !panel.Hidden) list.RefreshNow();

        _floater.IsVisible = true;
        RepositionPanels();
        // Panels that are not hidden are shown unless the surface is dormant. _lastSummon feeds
        // the 800 ms Super-tap check.
        foreach (var panel in _panels) if (!panel.Hidden && !Dormant) panel.IsVisible = true;
        _revealed = true;
        _lastAction = DateTime.UtcNow;
        _lastSummon = DateTime.UtcNow;
        CheckTier();
        // When the anchor holds entries, the files panel is hidden and flagged as hidden by the
        // anchor.
        if (FloaterAnchor.Count > 0 && PrimaryFiles is { IsVisible: true } files)
        {
            files.IsVisible = false;
            _filesHiddenByAnchor = true;
        }
        FloaterAnchor.SetVisible(!Dormant);
        ApplyInputShape();
        RestorePreviewOnReveal();

        Console.WriteLine($"[surface] revealed {_panels.Count(p => p.IsVisible)} panels " +
                          $"around the floater at {Canvas.GetLeft(_floater):0},{Canvas.GetTop(_floater):0}");
        // The logged rectangles add the window origin to each panel's bounds.
        var origin = WindowOrigin();
        foreach (var p in _panels.Where(p => p.IsVisible))
        {
            var b = p.Bounds;
            Console.WriteLine($"[rect] {p.Name}|{b.X + origin.X:0}|{b.Y + origin.Y:0}|{b.Width:0}|{b.Height:0}|{p.Anchor}");
        }
    }

    public void Dismiss()
    {
        // ApplyInputShape runs after everything is hidden, so the region no longer includes the
        // floater or the panels.
        HidePreviewOnDismiss();
        foreach (var panel in _panels) panel.IsVisible = false;
        FloaterAnchor.SetVisible(false);

        _floater.IsVisible = false;
        UpdateHoverVisualizer();
        _revealed = false;
        ApplyInputShape();
        Console.WriteLine("[surface] dismissed");
    }

    public void NoteAction()
    {
        // Only moves _lastAction forward. With a 3 s grace, _lastAction becomes now+3 s, and
        // AutoHideTick's 500 ms check holds off dismissal for about 3.5 s.
        var until = DateTime.UtcNow.AddSeconds(AppSettings.Current.PanelActionGraceSeconds);
        if (until > _lastAction) _lastAction = until;
    }

    private void AutoHideTick()
    {
        // Every 60th tick logs pointer and floater diagnostics.
        if (++_tick % 60 == 0)
        {
            var mouse = X11Pointer.GetPosition();
            if (mouse.HasValue)
            {
                var origin = WindowOrigin();
                double fl = Canvas.GetLeft(_floater), ft = Canvas.GetTop(_floater);
                double mx = mouse.Value.Item1 - origin.X;
                double my = mouse.Value.Item2 - origin.Y;
                bool over = mx >= fl && mx <= fl + _floater.Width &&
                            my >= ft && my <= ft + _floater.Height;
                Console.WriteLine($"[diag] pointer {mouse.Value.Item1},{mouse.Value.Item2} window@{origin.X},{origin.Y} " +
                                  $"rel {mx:0},{my:0} floater@{fl:0},{ft:0} over={over} revealed={_revealed}");
            }
        }

        if (!_revealed) return;
        if (!LockedOpen && !Dormant) UpdateHoverVisualizer();
        if (DateTime.UtcNow - _lastAction < TimeSpan.FromMilliseconds(500)) return;
        if (_dragging) return;
        // An active drag-out keeps refreshing _lastAction, so dismissal waits a further 500 ms
        // after the drag-out ends.
        if (FileDrops.DragOutActive) { _lastAction = DateTime.UtcNow; return; }
        if (_menuOpen || LockedOpen || Dormant) return;
        if (_panels.Any(p => p.IsInteracting)) return;

        var pos = X11Pointer.GetPosition();
        if (!pos.HasValue)
        {
            // An unknown or inside pointer resets the counter. The surface is dismissed only after
            // OutsideSamplesToHide consecutive samples outside the boundary.
            _outsideSamples = 0;
            return;
        }

        var (px, py) = ToCanvas(pos.Value.Item1, pos.Value.Item2);
        if (InsideBoundary(px, py)) { _outsideSamples = 0; return; }

        if (++_outsideSamples < OutsideSamplesToHide) return;
        _outsideSamples = 0;
        Dismiss();
    }

    /// <summary>
    /// An empty encompassing rectangle counts as outside. Otherwise the test uses the rectangle
    /// grown by HoverBuffer on every side.
    /// </summary>
    private bool InsideBoundary(double px, double py)
    {
        var rect = EncompassingRect();
        if (rect.Width <= 0 || rect.Height <= 0) return false;
        return px >= rect.X - HoverBuffer && px <= rect.Right + HoverBuffer &&
               py >= rect.Y - HoverBuffer && py <= rect.Bottom + HoverBuffer;
    }
    /// <summary>
    /// These properties stay unset until CreateLayoutFeatures runs.
    /// </summary>
    internal LayoutFeatures Layouts { get; private set; } = null!;
    internal ZaldeDor.Capture.CaptureService CaptureTools { get; private set; } = null!;

    private void CreateLayoutFeatures()
    {
        Layouts = new LayoutFeatures(this);
        // The getter and setter lambdas let the capture service read and change the surface's
        // current LockedOpen value. The history delegate queries recent capture paths on each
        // call.
        CaptureTools = new ZaldeDor.Capture.CaptureService(this,
            () => LockedOpen, v => LockedOpen = v);
        CommandPalette.CaptureHistory = new ZaldeDor.Tools.DelegateCaptureHistory(
            n => CaptureTools.History.GetRecentCaptures(n).Select(r => r.FilePath));
        HookFloaterFileDrop();
    }
}
