using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>
/// The single live-thumbnail preview: a small panel below the floater
/// that mirrors the hovered window via <see cref="LiveThumbnailFeed"/>,
/// with the app icon as a fallback.
/// </summary>
public sealed class HoverPreview : Border
{
    // ---- settings accessor (always the live instance, for per-frame use) ----
    static ZaldeDor.Settings.AppSettings S => ZaldeDor.Settings.AppSettings.Current;

    const double BoxW = 356, BoxH = 200;

    readonly Image _image;
    readonly Image _icon;
    readonly LiveThumbnailFeed _feed;
    readonly DispatcherTimer _leaveTimer;   // debounce grace window
    readonly DispatcherTimer _watchdog;     // target vanished?

    // Zoom/pan state.
    double _physicalZoom = 1.0;
    double _sourceZoom = 1.0;
    double _panX, _panY;

    // Per-icon memory (PreviewPerIconState): saved state per hovered window.
    static readonly Dictionary<IntPtr, (double PhysicalZoom, double SourceZoom, double PanX, double PanY)>
        _perIcon = new();

    enum AspectMode { Default, Force169, Custom }
    AspectMode _aspect = AspectMode.Default;
    double _customW, _customH;

    Func<Rect?>? _anchor;
    Func<bool>? _overIcons;
    double _gap, _iconSize;
    bool _menuOpen;
    bool _panning;
    Point _panLast;
    // Corner grip resize (live, no screen-edge snap) — drag updates immediately.
    bool _gripping;
    Point _gripStart;
    Size _gripStartSize;
    long _lastWheelTick;                    // wheel-settle throttle (ms by tick)

    // Capture geometry before the target reports real size (first hover) — provisional.
    (int W, int H) _provisional = (1600, 900);
    bool _hadFrame;

    public IntPtr Target { get; private set; }
    public string TargetLabel { get; private set; } = "";
    public Bitmap? TargetIcon { get; private set; }
    public object? Owner { get; private set; }
    public DateTime LastLeave { get; private set; } = DateTime.MinValue;
    public bool IsShowing => IsVisible && Target != IntPtr.Zero;

    /// <summary>Fired whenever the HoverPreview moves or resizes to ensure it remains above workspace layers.</summary>
    public event Action? GeometryChanged;
    /// <summary>Fired when the preview's context menu opens/closes so the
    /// owner toggles the HoverPreview in/out of the picker exclusion.</summary>
    public event Action<bool>? MenuOpenChanged;

    /// <summary>
    /// Guards every wheel scroll site (hover preview zoom + per-icon zoom).
    /// A trackpad kinetic-scroll flick delivers many events; zoom at most
    /// once per WheelSettleMs, on the single event that opens the window;
    /// drop the rest.
    /// Returns true if the event should be handled and ignored.
    /// </summary>
    bool WheelTooSoon()
    {
        long now = Environment.TickCount64;
        // The settle window is clamped to 0..400 ms, so a negative or huge setting cannot disable
        // zoom entirely.
        if (now - _lastWheelTick < Math.Clamp(ZaldeDor.Settings.AppSettings.Current.WheelSettleMs, 0, 400))
            return true;
        _lastWheelTick = now;
        return false;
    }

    // ---------------------------------------------------------------- options

    // Fired when the preview is middle-clicked OR the context menu's
    // "Hide Until Next Hover" item is used.
    public event Action? MiddleHidden;
    public event Action<IntPtr, string>? PinRequested;

    public HoverPreview()
    {
        IsVisible = false;
        ZIndex = 100;
        Background = Brushes.Black;
        BorderThickness = new Thickness(1);
        BorderBrush = Brush.Parse("#3B82F6");
        Width = 240; Height = 150;   // provisional; geometry updates from live size
        ClipToBounds = true;

        _image = new Image { Stretch = Stretch.Fill, Margin = new Thickness(1), IsHitTestVisible = false };
        _icon = new Image { Stretch = Stretch.Uniform, MaxWidth = 64, MaxHeight = 64,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            IsHitTestVisible = false, IsVisible = false };

        // Corner resize grip: bottom-right, left-drag resizes live.
        // Right-click still opens the preview menu over the grip — the menu
        // remains fully reachable. Positioned AFTER the image in the Panel
        // so the grip draws on top.
        var grip = new Border
        {
            Width = 12, Height = 12,
            Background = Brushes.Transparent,   // invisible hit area (draws nothing)
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M 12 0 L 12 12 L 0 12 Z"),
                Fill = Brush.Parse("#5500AAFF"),   // subtle blue corner wedge
                IsHitTestVisible = false
            },
        };
        grip.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            _gripping = true;
            // Grip positions are taken in the parent's coordinates. The preview itself resizes
            // during the drag, so its own coordinates would shift under the pointer.
            _gripStart = e.GetPosition(this.Parent as Visual ?? this);
            _gripStartSize = new Size(Width, Height);
            e.Pointer.Capture(grip);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!_gripping) return;
            var p = e.GetPosition(this.Parent as Visual ?? this);
            // During the drag each side is floored at 15px on its own. The aspect-keeping floor
            // applies on release.
            double w = Math.Max(15, _gripStartSize.Width + (p.X - _gripStart.X));
            double h = Math.Max(15, _gripStartSize.Height + (p.Y - _gripStart.Y));
            Width = w; Height = h;
            RequestFrame();
            GeometryChanged?.Invoke();
            e.Handled = true;
        };
        grip.PointerReleased += (_, e) =>
        {
            if (!_gripping) return;
            _gripping = false;
            e.Pointer.Capture(null);
            // Floor: shortest side 15px, aspect-clamped.
            double w = Width, h = Height;
            if (w > 0 && h > 0)
            {
                var ratio = w / h;
                if (w < 15) { w = 15; h = 15 / ratio; }
                if (h < 15) { h = 15; w = 15 * ratio; }
            }
            // Releasing the grip switches to Custom, so later source-size changes keep the dragged
            // size.
            _customW = w; _customH = h;
            _aspect = AspectMode.Custom;
            Width = w; Height = h;
            RequestFrame();
            GeometryChanged?.Invoke();
            e.Handled = true;
        };

        var grid = new Panel();
        grid.Children.Add(_image);
        grid.Children.Add(_icon);
        grid.Children.Add(grip);
        Child = grid;

        // Output size is read per captured frame, so every resize re-renders
        // at the new size.
        _feed = new LiveThumbnailFeed(_image)
        {
            Crop = CurrentCrop,
            OutputSize = () =>
            {
                // Render into a physical-pixel buffer (overlay box minus
                // border × output scale → 1:1 on screen), so HiDPI outputs
                // don't blur.
                double s = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
                // Example: a 356x200 box at scaling 2 renders (352x196)*2 = 704x392 pixels, at
                // least 1x1.
                return ((int)Math.Max(1, (Width - 4) * s), (int)Math.Max(1, (Height - 4) * s));
            },
        };
        // A new source size can change both the aspect and the pan range.
        _feed.SourceSizeChanged += () => ApplyZoomConstraints();
        _feed.ContentAvailable += live => ShowContent(live);

        // The grace is the Files panel's hover grace; the target is checked as often as the pinned
        // preview checks its own.
        _leaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _leaveTimer.Tick += (_, _) => LeaveTimerTick();
        _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _watchdog.Tick += (_, _) => Watchdog();

        PointerEntered += (_, _) => _leaveTimer.Stop();
        // Leaving only records the time. Hiding is started by the caller through ScheduleHide.
        PointerExited += (_, _) => { LastLeave = DateTime.UtcNow; };
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += (_, e) =>
        {
            if (_panning) { _panning = false; e.Pointer.Capture(null); e.Handled = true; }
        };
        PointerWheelChanged += OnWheel;
        ContextMenu = BuildMenu();
    }

    // ------------------------------------------------------------ show / hide

    /// <summary>
    /// Show the live preview over `w`. `anchor()` is the current floater box
    /// (recomputed each call/watchdog tick so the preview tracks mini↔compact).
    /// `overIcons()` is the "still hovering the icon layout?" predicate.
    /// </summary>
    public void ShowFor(object owner, X11Window w, Bitmap? icon, Func<Rect?> anchor,
                        Func<bool> overIcons, double iconSize, double gap)
    {
        _leaveTimer.Stop();
        // Same window, same owner: don't restart the feed (avoids flicker).
        if (IsShowing && Target == w.Id && Owner == owner) return;

        // keepOwner stays true because the owner and anchor are set again just below. The forced
        // hide also saves per-icon state for the previous target.
        Hide(force: true, keepOwner: true);

        Owner = owner;
        _anchor = anchor;
        _overIcons = overIcons;
        _iconSize = iconSize;
        _gap = gap;

        Target = w.Id;
        TargetLabel = w.Label;
        TargetIcon = icon;

        // Provisional aspect for the VERY first frame of a window we have
        // never captured: last known source size else live frame bounds
        // else 1600x900. One-frame re-layout corrects it.
        _provisional = LiveThumbnailFeed.LastSourceSize(w.Id)
            ?? (X11WindowArrange.FrameRect(w.Id) is var fr && fr.HasValue
                && fr.Value.Width > 0 && fr.Value.Height > 0
                ? (fr.Value.Width, fr.Value.Height)
                : (1600, 900));

        // Per-icon zoom/pan memory: restore this window's saved zoom/pan
        // (visualization only — sampling and fps untouched). First show of a
        // window gets the zoom-1 default.
        if (ZaldeDor.Settings.AppSettings.Current.PreviewPerIconState)
        {
            bool had = _perIcon.TryGetValue(w.Id, out var zp);
            _physicalZoom = had ? zp.PhysicalZoom : 1.0;
            _sourceZoom = had ? zp.SourceZoom : 1.0;
            _panX = had ? zp.PanX : 0;
            _panY = had ? zp.PanY : 0;
            // A new window in memory mode gets a pan centred on the source. At zoom 1 that works
            // out to 0.
            if (!had)
            {
                var srcInit = SourceSize();
                _panX = (srcInit.W - srcInit.W / _sourceZoom) / 2.0;
                _panY = (srcInit.H - srcInit.H / _sourceZoom) / 2.0;
            }
        }

        _image.Opacity = ZaldeDor.Settings.AppSettings.Current.PreviewOpacity;
        _icon.Opacity = ZaldeDor.Settings.AppSettings.Current.PreviewOpacity;

        _hadFrame = false;
        // Re-show while the shared feed still has a frame (e.g. picker ↔ floater
        // churn) → show it immediately. Otherwise fall back to the app icon.
        ShowContent(LiveThumbnailFeed.LastFrame(w.Id) == null ? false : null);

        IsVisible = true;
        // raise is false here because GeometryChanged fires once after the feed starts.
        ApplyZoomConstraints(raise: false);

        _feed.Start(w.Id);
        _watchdog.Start();
        GeometryChanged?.Invoke();
    }

    /// <summary>True source size of the captured frame; until the feed has one, the
    /// provisional size for the current target.</summary>
    (int W, int H) SourceSize()
    {
        // A feed size from a different target is stale, so the provisional size is used instead.
        if (_feed.SourceWidth <= 0 || _feed.SourceHeight <= 0 || _feed.Target != Target)
            return _provisional;
        return (_feed.SourceWidth, _feed.SourceHeight);
    }

    void ShowContent(bool? live)
    {
        if (live == true)
        {
            _hadFrame = true;
            _image.IsVisible = true;
            _icon.IsVisible = false;
        }
        else if (live == false && _hadFrame)
        {
            // A real frame was already painted — repainting here would just
            // paint the app icon over it.
            return;
        }
        else
        {
            // Fallback in order: (1) any live frame we have for this
            // window — keeps/restores the live image if a new feed start
            // failed to produce one; (2) the window's own app icon.
            var cached = Target != IntPtr.Zero ? LiveThumbnailFeed.LastFrame(Target) : null;
            if (cached != null)
            {
                _image.Source = cached;
                _image.IsVisible = true;
                _icon.IsVisible = false;
            }
            else if (live == false)
            {
                _image.IsVisible = false;
                _icon.Source = TargetIcon;
                _icon.IsVisible = TargetIcon != null;
            }
            // else: capture still in flight and nothing cached yet — leave
            // the current visibility as it is.
        }
    }

    public void Hide(bool force = false) => Hide(force, false);

    void Hide(bool force, bool keepOwner)
    {
        // Without force, an open menu blocks the hide so the menu is not left over a vanished
        // preview.
        if (!force && _menuOpen) return;   // never auto-hide a menu-open HoverPreview (no stranded-open)
        _leaveTimer.Stop();
        _watchdog.Stop();
        // Per-icon save-on-hide (PreviewPerIconState). In-memory only.
        if (Target != IntPtr.Zero && ZaldeDor.Settings.AppSettings.Current.PreviewPerIconState)
            _perIcon[Target] = (_physicalZoom, _sourceZoom, _panX, _panY);
        _feed.Stop();
        bool was = IsVisible;
        Target = IntPtr.Zero;
        TargetIcon = null;
        IsVisible = false;
        _panning = false;
        if (!keepOwner) { Owner = null; _anchor = null; _overIcons = null; }
        // Raise only when visibility actually changed.
        if (was) GeometryChanged?.Invoke();
    }

    /// <summary>Start the grace timer; after grace the preview vanishes unless
    /// the cursor is back on the preview/icons... (caller re-tests).</summary>
    public void ScheduleHide()
    {
        _leaveTimer.Stop();
        _leaveTimer.Start();
    }

    /// <summary>Owner-provided predicate: true while ANY of this preview's
    /// context menus is open (a submenu can be open with this one's Opened
    /// flag already cleared). Keeps leave/watchdog from tearing the bridge
    /// out from under an open submenu.</summary>
    public Func<bool>? AnyMenuOpen { get; set; }

    void LeaveTimerTick()
    {
        _leaveTimer.Stop();
        // A submenu of this preview's context menu is still open: the pointer
        // is legitimately off the preview — re-arm, never tear the bridge away.
        if (IsVisible && AnyMenuOpen?.Invoke() == true) { _leaveTimer.Start(); return; }
        // Hide only if the pointer is on neither the preview nor the icons.
        if (IsVisible && !IsPointerOver && !(_overIcons?.Invoke() ?? false)
            && !_menuOpen && !_panning && !_gripping)
            Hide();
    }

    void Watchdog()
    {
        if (!IsVisible) { _watchdog.Stop(); return; }

        // Never race/hide while a HoverPreview context menu is open.
        if (_menuOpen) return;

        // Close when our target closed, or the HoverPreview no longer resolves
        // its anchor.
        var anchor = _anchor?.Invoke();
        // A lost anchor means the floater is gone, so the hide is forced.
        if (anchor == null) { Hide(true); return; }

        try
        {
            // Any failure while listing client windows is swallowed, and the preview stays up
            // until the next tick.
            var clients = ZaldeDor.Behaviour.X11Behaviour.ClientWindows();
            bool present = false;
            foreach (var win in clients)
                if (win.Item1 == Target) { present = true; break; }
            if (!present) { Hide(true); return; }
        }
        catch { }
    }

    // ---------------------------------------------------------------- zoom/pan

    /// <summary>
    /// Recompute the overlay box (aspect mode + physical zoom, floor ⇒ the
    /// icon's footprint) and the pan clamp when a new source size arrives or a
    /// toggle changes. `raise` re-stacks the HoverPreview above the workspaces.
    /// </summary>
    public void ApplyZoomConstraints(bool raise = true)
    {
        // Position is updated even when nothing is targeted, so the box keeps tracking the anchor.
        // Sizing needs a target.
        if (_anchor?.Invoke() is not { } a) return;
        Canvas.SetLeft(this, a.X);
        Canvas.SetTop(this, a.Bottom + _gap);

        if (Target == IntPtr.Zero) return;

        double w, h;
        if (_aspect == AspectMode.Custom)
        {
            w = _customW; h = _customH;
        }
        else
        {
            var src = SourceSize();
            // Aspect is height over width. The source aspect is guarded against a zero width, and
            // 16:9 is 9/16.
            double ar = _aspect == AspectMode.Force169
                ? 9.0 / 16.0
                : (double)src.H / Math.Max(1, src.W);
            // Fit inside 356x200: start at full width, and if too tall cap the height and widen
            // back. Example: a 1600x900 source gives 356x200.25, which is capped to 200x355.6.
            // Physical zoom then scales both sides.
            w = BoxW; h = BoxW * ar;
            if (h > BoxH) { h = BoxH; w = h / ar; }
            w *= _physicalZoom; h *= _physicalZoom;
        }
        // Floor: whichever of width/height lands shorter is 15px.
        // Keep the aspect while clamping.
        if (w > 0 && h > 0)
        {
            // The 15px floor keeps the aspect. Example: 30x10 becomes 45x15.
            double ar = w / h;
            if (w < 15) { w = 15; h = 15 / ar; }
            if (h < 15) { h = 15; w = 15 * ar; }
        }
        Width = w; Height = h;
        ClampPan();
        RequestFrame();
        if (raise) GeometryChanged?.Invoke();
    }

    /// <summary>
    /// Keys `+`/`-` while the HoverPreview is the focus sink: physical zoom around
    /// the center, same lower bound (icon footprint). False when not shown.
    /// </summary>
    public bool ZoomPhysical(bool zoomIn)
    {
        if (!IsShowing) return false;
        if (WheelTooSoon()) return true;   // hold-to-repeat settle; focus sink stays = no drift
        double f = ZaldeDor.Settings.AppSettings.Current.PreviewZoomSpeed;
        _physicalZoom *= zoomIn ? (1.0 + f) : 1.0 / (1.0 + f);
        // Physical zoom floor: the default box width times the zoom is at least the icon size.
        double floor = _iconSize / BoxW;
        if (_physicalZoom < floor) _physicalZoom = floor;
        // A keyboard zoom leaves Custom, because Custom sizing ignores physical zoom and the key
        // would have no effect.
        if (_aspect == AspectMode.Custom) _aspect = AspectMode.Default;
        ApplyZoomConstraints();
        return true;
    }

    void ClampPan()
    {
        var src = SourceSize();
        // Crop size in source pixels is the source size over the source zoom. At zoom 2 on a
        // 1600x900 source that is 800x450, so the pan range is 0..800 by 0..450.
        double srcW = src.W, srcH = src.H;
        double cw = srcW / _sourceZoom, ch = srcH / _sourceZoom;
        if (_panX < 0) _panX = 0;
        if (_panY < 0) _panY = 0;
        // The upper clamp runs after the lower one, so if the crop were ever wider than the
        // source, the pan would end up negative.
        if (_panX + cw > srcW) _panX = srcW - cw;
        if (_panY + ch > srcH) _panY = srcH - ch;
    }

    /// <summary>Crop handed to the feed's render; all zero at zoom 1 (full frame).</summary>
    (double X, double Y, double W, double H) CurrentCrop()
    {
        // At source zoom 1 or below the crop is all zeros, so the feed renders the full frame and
        // the pan values are ignored.
        if (_sourceZoom <= 1.0) return (0, 0, 0, 0);
        var src = SourceSize();
        double srcW = src.W, srcH = src.H;
        return (_panX, _panY, srcW / _sourceZoom, srcH / _sourceZoom);
    }

    void RequestFrame() => _feed.Kick();

    void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!IsShowing) return;
        var p = e.GetPosition(this);
        double nx = p.X / Math.Max(1, Width);
        double ny = p.Y / Math.Max(1, Height);
        var src = SourceSize();
        double srcW = src.W, srcH = src.H;

        // Point under cursor in source coords must stay fixed.
        double cw = srcW / _sourceZoom, ch = srcH / _sourceZoom;
        double sx = _panX + nx * cw;
        double sy = _panY + ny * ch;

        // One zoom per WheelSettleMs window: the first event of a scroll
        // gesture zooms, the rest are dropped. Returning early here also
        // preserves the cursor-anchored pan invariant.
        if (WheelTooSoon()) { e.Handled = true; return; }

        double factor = ZaldeDor.Settings.AppSettings.Current.PreviewZoomSpeed;
        // Only the sign of Delta.Y is used, so a large delta zooms by the same single step as a
        // small one.
        _sourceZoom *= e.Delta.Y > 0 ? (1.0 + factor) : 1.0 / (1.0 + factor);
        // Source zoom never drops below 1, because zooming out past the full frame has nothing
        // more to show.
        if (_sourceZoom < 1.0) _sourceZoom = 1.0;

        double ncw = srcW / _sourceZoom, nch = srcH / _sourceZoom;
        // Example: on a 1600-wide source at zoom 1 with the cursor at nx 0.5, sx is 800. At speed
        // 0.25 the zoom becomes 1.25, ncw is 1280 and panX is 800 - 640 = 160.
        _panX = sx - nx * ncw;
        _panY = sy - ny * nch;
        ClampPan();
        RequestFrame();
        e.Handled = true;
    }

    void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(this).Properties;
        if (props.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)
        {
            // Let the owner suppress the preview until a new window is hovered.
            MiddleHidden?.Invoke();
            Hide(force: true);
            e.Handled = true;
        }
        else if (props.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && IsShowing)
        {
            _panning = true;
            _panLast = e.GetPosition(this.Parent as Visual ?? this);
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }

    void OnMoved(object? sender, PointerEventArgs e)
    {
        if (!_panning) return;

        var p = e.GetPosition(this.Parent as Visual ?? this);
        double dx = p.X - _panLast.X;
        double dy = p.Y - _panLast.Y;
        _panLast = p;

        var src = SourceSize();
        // Source pixels per screen pixel along the width. The same factor is used for Y, which
        // holds only while the box keeps the source aspect.
        double scaleInv = (src.W / _sourceZoom) / Math.Max(1, Width);
        // Pan moves opposite to the drag so the image follows the pointer.
        _panX -= dx * scaleInv;
        _panY -= dy * scaleInv;
        ClampPan();
        RequestFrame();
        e.Handled = true;
    }

    // ------------------------------------------------------------------- menu

    ContextMenu BuildMenu()
    {
        // Pin control (topmost item): asks the owner to pin the hovered window.
        var pin = new MenuItem { Header = "📌 Pin in Place" };
        ToolTip.SetTip(pin, "Lock the preview panel at its current position. It stays visible and topmost while you work elsewhere, ignoring floater movement. Click the ✕ or uncheck to release.");
        pin.Click += (_, e) =>
        {
            // Click bubbles from child items, so only this item's own click is handled. The same
            // guard is used on the other items.
            if (e.Source != pin) return;
            if (Target != IntPtr.Zero) PinRequested?.Invoke(Target, TargetLabel);
        };

        var perIcon = new MenuItem
        {
            Header = "Per-Icon Zoom/Pan Memory",
            ToggleType = MenuItemToggleType.CheckBox,
        };
        var aDefault = new MenuItem { Header = "Aspect: Source", ToggleType = MenuItemToggleType.CheckBox };
        ToolTip.SetTip(aDefault, "Size the preview to match the real aspect ratio of the source window.");
        var a169 = new MenuItem { Header = "Aspect: 16:9", ToggleType = MenuItemToggleType.CheckBox };
        ToolTip.SetTip(a169, "Force the preview panel to a 16:9 widescreen ratio.");
        var aCustom = new MenuItem { Header = "Aspect: Custom (Drag Handle)", ToggleType = MenuItemToggleType.CheckBox };
        ToolTip.SetTip(aCustom, "Keep the panel at the size you dragged it to.");

        void RefreshAspectMenu()
        {
            aDefault.IsChecked = _aspect == AspectMode.Default;
            a169.IsChecked = _aspect == AspectMode.Force169;
            aCustom.IsChecked = _aspect == AspectMode.Custom;
        }

        aDefault.Click += (_, e) =>
        {
            if (e.Source != aDefault) return;
            _aspect = AspectMode.Default;
            RefreshAspectMenu();
            ApplyZoomConstraints();
        };
        a169.Click += (_, e) =>
        {
            if (e.Source != a169) return;
            _aspect = AspectMode.Force169;
            RefreshAspectMenu();
            ApplyZoomConstraints();
        };
        aCustom.Click += (_, e) =>
        {
            if (e.Source != aCustom) return;
            _aspect = AspectMode.Custom;
            // Fallback size when there is no layout size yet.
            _customW = Width > 0 ? Width : 240;
            _customH = Height > 0 ? Height : 135;
            RefreshAspectMenu();
        };

        // Opacity as a bare slider, placed BELOW the aspect options, inside a
        // StaysOpenOnClick item so dragging never closes the menu.
        var opDisplay = new MenuItem
        {
            Header = "Opacity"
        };
        var opSlider = new Slider
        {
            Minimum = 10, Maximum = 100, Width = 110, TickFrequency = 5, IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var opLabel = new TextBlock
        {
            Width = 35, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right, FontWeight = FontWeight.Bold, FontSize = 10,
            Margin = new Thickness(4, 0, 0, 0),
        };
        // Set while the menu loads the stored value, so opening the menu does not write and save
        // the setting.
        bool syncing = false;
        opSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty || syncing) return;
            AppSettings.Current.PreviewOpacity = opSlider.Value / 100.0;
            opLabel.Text = $"{(int)opSlider.Value}%";
            _image.Opacity = AppSettings.Current.PreviewOpacity;
            _icon.Opacity = AppSettings.Current.PreviewOpacity;
            Save(nameof(AppSettings.PreviewOpacity));
        };
        opDisplay.Items.Add(new MenuItem
        {
            StaysOpenOnClick = true,
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(5, 2, 5, 2),
                Children = { opSlider, opLabel },
            },
        });

        // Per-icon memory toggle.
        perIcon.Click += (_, e) =>
        {
            if (e.Source != perIcon) return;
            AppSettings.Current.PreviewPerIconState = !AppSettings.Current.PreviewPerIconState;
            perIcon.IsChecked = AppSettings.Current.PreviewPerIconState;
            // Turning memory off clears all saved states, so turning it back on starts from
            // defaults.
            if (!AppSettings.Current.PreviewPerIconState) _perIcon.Clear();
            Save(nameof(AppSettings.PreviewPerIconState));
        };

        // "Hide Until Next Hover": identical to middle-click (see above).
        var hideItem = new MenuItem { Header = "Hide Until Next Hover (Middle Click)" };
        ToolTip.SetTip(hideItem, "Dismiss the preview now — it won't reappear until you hover an icon again. You can also Middle-Click the preview to hide it.");
        hideItem.Click += (_, e) =>
        {
            if (e.Source != hideItem) return;
            MiddleHidden?.Invoke();
            Hide(force: true);
        };

        var menu = new ContextMenu();
        menu.Items.Add(pin);
        menu.Items.Add(new Separator());
        menu.Items.Add(perIcon);
        menu.Items.Add(new Separator());
        menu.Items.Add(aDefault);
        menu.Items.Add(a169);
        menu.Items.Add(aCustom);
        menu.Items.Add(new Separator());
        menu.Items.Add(opDisplay);
        menu.Items.Add(new Separator());
        menu.Items.Add(hideItem);
        menu.Opened += (_, _) =>
        {
            _menuOpen = true;
            _leaveTimer.Stop();
            syncing = true;
            opSlider.Value = Math.Round(AppSettings.Current.PreviewOpacity * 100);
            syncing = false;
            opLabel.Text = $"{(int)Math.Round(AppSettings.Current.PreviewOpacity * 100)}%";
            perIcon.IsChecked = AppSettings.Current.PreviewPerIconState;
            RefreshAspectMenu();
            MenuOpenChanged?.Invoke(true);
        };
        menu.Closed += (_, _) =>
        {
            _menuOpen = false;
            MenuOpenChanged?.Invoke(false);
            // The menu may close while the pointer is off the preview — re-arm
            // the grace so the preview isn't orphaned.
            if (IsVisible && !IsPointerOver && !(_overIcons?.Invoke() ?? false))
                ScheduleHide();
        };
        return menu;
    }

    static void Save(string prop)
    {
        // A failed save is only logged. Listeners are notified either way.
        var r = ZaldeDor.Settings.AppSettings.Current.Save();
        if (!r.Ok) System.Console.WriteLine("[preview] settings not saved: " + r.Message);
        ZaldeDor.Settings.AppSettings.NotifyChanged(prop);
    }
}
