/*
 * Shows a borderless, always-on-top window that mirrors another window, identified by the native
 * handle passed in, through a LiveThumbnailFeed that draws into an Image. Wheel, drag and
 * right-click on the picture change a zoom factor and a pan offset kept in source pixels. The feed
 * reads them back through its Crop delegate and is kicked to redraw after each change. A corner
 * grip and an aspect menu resize the window, and a one-second timer closes it once the target no
 * longer appears among the listed client windows; closing stops both the timer and the feed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace ZaldeDor.Panels;

public sealed class PinnedPreviewWindow : Window
{
    private const double TitleBarH = 24;
    /// <summary>
    /// Native handle of the mirrored window, used for the feed, the cached last frame, the liveness
    /// check and the platform calls in ShowAppCentered.
    /// </summary>
    private readonly nint _target;
    private readonly Image _image;
    private readonly Image _icon;
    private readonly Border _content;
    private readonly LiveThumbnailFeed _feed;
    private readonly DispatcherTimer _alive;
    /// <summary>
    /// BuildAspectMenu runs twice, once for the title bar and once for the content, so each list
    /// holds one item per menu and SyncAspectMenuItems keeps both menus' check marks in step.
    /// </summary>
    private readonly List<MenuItem> _aDefault = [];
    private readonly List<MenuItem> _a169 = [];
    private readonly List<MenuItem> _aCustom = [];
    private AspectMode _aspect = AspectMode.Default;
    private enum AspectMode { Default, Force169, Custom }
    /// <summary>
    /// Zoom factor, never below 1; at 1 the whole source is shown and panning is disabled.
    /// </summary>
    private double _sourceZoom = 1;
    /// <summary>
    /// Top-left corner of the visible crop, in source pixels, kept within bounds by ClampPan.
    /// </summary>
    private double _panX;
    private double _panY;
    private bool _panning;
    private Point _panStart;
    private double _panStartX;
    private double _panStartY;
    private bool _gripping;
    private Point _gripStart;
    private Size _gripStartSize;
    /// <summary>
    /// Tick of the last wheel step that was accepted, read by WheelTooSoon.
    /// </summary>
    private long _lastWheelTick;

    public nint TargetWindow => _target;

    public PinnedPreviewWindow(nint target, string title, PixelPoint position, double width, double height, Bitmap? icon)
    {
        _target = target;
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        CanResize = false;
        Title = "CymeRex Pinned Preview";
        Background = Brush.Parse("#141414");
        Position = position;
        // The 120 by 80 floor is reused by the grip and by ReshapeToAspect.
        Width = Math.Max(120, width);
        Height = Math.Max(80, height);

        // Not hit-testable, so pointer events reach _content for zooming and panning.
        _image = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        _icon = new Image { Stretch = Stretch.Uniform, MaxWidth = 64, MaxHeight = 64, IsVisible = false, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _icon.Source = icon;
        
        var close = new Button
        {
            Content = "✕",
            Width = TitleBarH,
            Height = TitleBarH,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 10,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(close, "Close pinned preview");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);

        var label = new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var titleBar = new DockPanel
        {
            Height = TitleBarH,
            Background = new SolidColorBrush(Color.FromArgb(80, 0, 140, 255))
        };
        titleBar.Children.Add(close);
        titleBar.Children.Add(label);

        titleBar.PointerPressed += (_, e) =>
        {
            // Presses on the close button are ignored, so clicking it never starts a move drag.
            if (e.Source is Button || !e.GetCurrentPoint(titleBar).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else
            {
                // Any exception from BeginMoveDrag is swallowed, leaving the window where it is.
                try { BeginMoveDrag(e); }
                catch { }
            }
        };

        // Wire context menus
        titleBar.ContextMenu = BuildAspectMenu();

        var hint = new TextBlock
        {
            Text = "Scroll = zoom  •  Drag = pan  •  Right-click = reset",
            Foreground = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
            FontSize = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
            IsHitTestVisible = false
        };

        _content = new Border
        {
            Background = Brushes.Black,
            Margin = new Thickness(1, 0, 1, 1),
            ClipToBounds = true,
            Child = new Panel { Children = { _image, _icon } }
        };
        // The title bar and the content each get their own menu instance, because one control
        // instance cannot be attached to both.
        _content.ContextMenu = BuildAspectMenu();
        _content.PointerWheelChanged += OnWheel;
        _content.PointerPressed += OnContentPressed;
        _content.PointerMoved += OnContentMoved;
        _content.PointerReleased += (_, e) =>
        {
            // Releases that do not end a pan fall through unhandled.
            if (!_panning) return;
            _panning = false;
            e.Pointer.Capture(null);
            e.Handled = true;
        };

        var grip = new Border
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 2, 2),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            Child = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M 16 0 L 16 16 L 0 16 Z"), Fill = Brushes.Cyan, Opacity = 0.6, IsHitTestVisible = false }
        };
        // Raises the grip above _content and the hint, which share the same Grid cell.
        grip.ZIndex = 10;
        grip.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            _gripping = true;
            // Measured against the window rather than the grip, so the reference point stays fixed
            // while the window grows. For example, a start width of 320 and a pointer moved 50 to
            // the right give 370.
            _gripStart = e.GetPosition(this);
            _gripStartSize = new Size(Width, Height);
            e.Pointer.Capture(grip);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!_gripping) return;
            var p = e.GetPosition(this);
            Width = Math.Max(120, _gripStartSize.Width + p.X - _gripStart.X);
            Height = Math.Max(80, _gripStartSize.Height + p.Y - _gripStart.Y);
            // Asks the feed for a frame at the new output size during the drag.
            _feed?.Kick();
            e.Handled = true;
        };
        grip.PointerReleased += (_, e) =>
        {
            if (!_gripping) return;
            _gripping = false;
            e.Pointer.Capture(null);
            // Any manual resize switches the aspect mode to Custom.
            _aspect = AspectMode.Custom;
            SyncAspectMenuItems();
            e.Handled = true;
        };

        var body = new Grid();
        body.Children.Add(_content);
        body.Children.Add(hint);
        body.Children.Add(grip);

        var root = new DockPanel();
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        root.Children.Add(body);

        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(200, 0, 140, 255)),
            BorderThickness = new Thickness(1),
            Child = root
        };

        // Crop yields an all-zero rectangle at zoom 1 or before the source size is known.
        // Otherwise it yields the visible region: for a 1920×1080 source at zoom 2, that is
        // (_panX, _panY, 960, 540).
        _feed = new LiveThumbnailFeed(_image)
        {
            Crop = () => _sourceZoom > 1 && _feed is not null && _feed.SourceWidth > 0
                ? (_panX, _panY, _feed.SourceWidth / _sourceZoom, _feed.SourceHeight / _sourceZoom)
                : (0d, 0d, 0d, 0d),
            OutputSize = () =>
            {
                // Output size is the content area in device pixels, falling back to the window
                // size minus the border and title bar before layout. For example, 300×200 at
                // scaling 1.5 gives 450×300, with at least 1 in each dimension.
                double s = RenderScaling > 0 ? RenderScaling : 1;
                double w = _content.Bounds.Width > 0 ? _content.Bounds.Width : Width - 2;
                double h = _content.Bounds.Height > 0 ? _content.Bounds.Height : Height - TitleBarH - 1;
                return ((int)Math.Max(1, w * s), (int)Math.Max(1, h * s));
            }
        };
        // Zoom and pan are in old source pixels, so they are reset whenever the source dimensions
        // change.
        _feed.SourceSizeChanged += () =>
        {
            _sourceZoom = 1;
            _panX = 0;
            _panY = 0;
        };
        // When no live content is available, the cached last frame of the target is shown. If none
        // exists, the app icon is shown instead, or nothing if no icon was given.
        _feed.ContentAvailable += live =>
        {
            if (live)
            {
                _image.IsVisible = true;
                _icon.IsVisible = false;
                return;
            }

            var lastFrame = LiveThumbnailFeed.LastFrame(_target);
            if (lastFrame is not null)
            {
                _image.Source = lastFrame;
                _image.IsVisible = true;
                _icon.IsVisible = false;
            }
            else
            {
                _image.IsVisible = false;
                _icon.IsVisible = _icon.Source is not null;
            }
        };

        Opened += (_, _) =>
        {
            // Shows the cached frame at once, so the window is not blank until the feed delivers.
            var lastFrame = LiveThumbnailFeed.LastFrame(_target);
            if (lastFrame is not null)
                _image.Source = lastFrame;
            _feed.Start(_target);
            _alive.Start();
        };
        // The timer is created after the Opened handler is attached; that handler only runs once
        // the window is shown, by which time the timer exists.
        _alive = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _alive.Tick += (_, _) => CheckAlive();
        Closed += (_, _) =>
        {
            _alive.Stop();
            _feed.Stop();
        };
        // Any size change, including one from ReshapeToAspect or maximising, requests a frame at
        // the new size.
        SizeChanged += (_, _) => _feed.Kick();
    }

    /// <summary>
    /// Runs every second: the window stays open while the target handle is among the client windows
    /// and closes otherwise. If the enumeration throws, the exception is swallowed and the window
    /// stays open until a later tick.
    /// </summary>
    private void CheckAlive()
    {
        try
        {
            foreach (var w in Behaviour.X11Behaviour.ClientWindows())
                if (w.Item1 == _target) return;
            Close();
        }
        catch { }
    }

    /// <summary>
    /// Builds the aspect and "Show App" menu, recording each toggle item in its list. Each handler
    /// checks that the click came from its own item before acting on it.
    /// </summary>
    private ContextMenu BuildAspectMenu()
    {
        var menu = new ContextMenu();

        var miDef = new MenuItem { Header = "Aspect: Source", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _aspect == AspectMode.Default };
        miDef.Click += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, miDef)) return;
            _aspect = AspectMode.Default;
            ReshapeToAspect();
            SyncAspectMenuItems();
        };
        _aDefault.Add(miDef);

        var mi169 = new MenuItem { Header = "Aspect: 16:9", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _aspect == AspectMode.Force169 };
        mi169.Click += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, mi169)) return;
            _aspect = AspectMode.Force169;
            ReshapeToAspect();
            SyncAspectMenuItems();
        };
        _a169.Add(mi169);

        var miCustom = new MenuItem { Header = "Aspect: Custom (Drag Handle)", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _aspect == AspectMode.Custom };
        miCustom.Click += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, miCustom)) return;
            _aspect = AspectMode.Custom;
            SyncAspectMenuItems();
        };
        _aCustom.Add(miCustom);

        var miShow = new MenuItem { Header = "Show App" };
        miShow.Click += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, miShow)) return;
            ShowAppCentered();
        };

        menu.Items.Add(miDef);
        menu.Items.Add(mi169);
        menu.Items.Add(miCustom);
        menu.Items.Add(new Separator());
        menu.Items.Add(miShow);
        // Check marks are refreshed on open, since the other menu or the grip may have changed the
        // mode.
        menu.Opened += (_, _) => SyncAspectMenuItems();

        return menu;
    }

    private void SyncAspectMenuItems()
    {
        foreach (var mi in _aDefault) mi.IsChecked = _aspect == AspectMode.Default;
        foreach (var mi in _a169) mi.IsChecked = _aspect == AspectMode.Force169;
        foreach (var mi in _aCustom) mi.IsChecked = _aspect == AspectMode.Custom;
    }

    /// <summary>
    /// Keeps the width and recomputes the height from 16:9 or from the source ratio, adding the
    /// title bar. For example, a width of 320 at 16:9 gives 320/1.778 + 24 = 204. With Default mode
    /// and an unknown source size, nothing changes.
    /// </summary>
    private void ReshapeToAspect()
    {
        double ratio;
        if (_aspect == AspectMode.Force169)
            ratio = 16.0 / 9.0;
        else if (_feed.SourceWidth > 0 && _feed.SourceHeight > 0)
            ratio = (double)_feed.SourceWidth / _feed.SourceHeight;
        else
            return;
        // Custom mode reaches this code only through the Default path, since its menu handler
        // never calls ReshapeToAspect.
        Height = Math.Max(80, Width / ratio + TitleBarH);
    }

    /// <summary>
    /// Drops always-on-top, restores the target if it is hidden, and activates it. It then fits the
    /// target's frame ratio into half the monitor under the pointer and centres it on the pointer,
    /// clamped to that monitor. Failures are logged to the console and the rest is skipped.
    /// </summary>
    private void ShowAppCentered()
    {
        Topmost = false;
        try
        {
            var win = Platform.X11Windows.GetWindow(_target);
            if (win is not null && win.Hidden)
                Platform.X11Windows.Restore(_target);
            Platform.X11Windows.Activate(_target);

            var pointer = Platform.X11Pointer.GetPosition();
            if (pointer is not (int px, int py)) return;
            var frame = Platform.X11WindowArrange.FrameRect(_target);
            if (frame is not { } fr) return;
            if (fr.Width <= 0 || fr.Height <= 0) return;
            var area = Behaviour.X11Behaviour.MonitorAt(px, py, null).Item2;
            double availW = area.Width * 0.5;
            double availH = area.Height * 0.5;
            double ratio = (double)fr.Width / fr.Height;
            int tw, th;
            // Example: a 1920×1080 area gives 960×540 available; a 1280×1024 frame (ratio 1.25,
            // below 1.78) becomes 675×540, and a pointer at x=100 on a monitor starting at 0
            // clamps x to 0.
            if (ratio > availW / availH) { tw = (int)availW; th = (int)(availW / ratio); }
            else { th = (int)availH; tw = (int)(availH * ratio); }
            int x = Math.Clamp(px - tw / 2, area.X, Math.Max(area.X, area.Right - tw));
            int y = Math.Clamp(py - th / 2, area.Y, Math.Max(area.Y, area.Bottom - th));
            Platform.X11WindowArrange.Place(_target, new Platform.X11WindowArrange.Rect(x, y, tw, th), win is not null && win.Hidden);
        }
        catch (Exception ex) { Console.WriteLine($"[preview] show app failed: {ex.Message}"); }
    }

    /// <summary>
    /// Sets always-on-top again, undoing the change made in ShowAppCentered.
    /// </summary>
    public void RestoreTopmost()
    {
        Topmost = true;
    }

    /// <summary>
    /// Throttles zoom steps: any wheel event within the configured settle time, clamped to 0–400
    /// ms, is rejected. Only accepted events move the reference tick.
    /// </summary>
    private bool WheelTooSoon()
    {
        long now = Environment.TickCount64;
        if (now - _lastWheelTick < Math.Clamp(Settings.AppSettings.Current.WheelSettleMs, 0, 400))
            return true;
        _lastWheelTick = now;
        return false;
    }
    /// <summary>
    /// Zooms about the pointer. The source point under the pointer is computed first, then the pan
    /// is chosen so that the same point stays under the pointer at the new zoom. The event is
    /// marked handled even when nothing changes.
    /// </summary>
    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        int w = _feed.SourceWidth;
        int h = _feed.SourceHeight;
        if (w <= 0 || h <= 0) return;

        var p = e.GetPosition(_content);
        double rx = p.X / Math.Max(1, _content.Bounds.Width);
        double ry = p.Y / Math.Max(1, _content.Bounds.Height);
        double curW = w / _sourceZoom;
        double curH = h / _sourceZoom;
        double focusX = _panX + rx * curW;
        double focusY = _panY + ry * curH;

        if (WheelTooSoon()) { e.Handled = true; return; }
        // Each step scales by 1.15 and never goes below 1. Example: with a 1000-wide source, zoom
        // 1 and the pointer at the centre, the focus is at 500; one step up shows 869.6 wide, and
        // _panX becomes 500 − 434.8 = 65.2.
        _sourceZoom = Math.Max(1, _sourceZoom * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15));
        _panX = focusX - rx * (w / _sourceZoom);
        _panY = focusY - ry * (h / _sourceZoom);
        ClampPan();
        _feed.Kick();
    }

    /// <summary>
    /// Right-click resets zoom and pan. Left-drag starts a pan, but only while zoomed in. The
    /// pointer is captured, so moves outside the content still update the pan.
    /// </summary>
    private void OnContentPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(_content).Properties;
        if (props.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            _sourceZoom = 1;
            _panX = 0;
            _panY = 0;
            _feed.Kick();
            return;
        }
        if (props.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed || _sourceZoom <= 1) return;

        _panning = true;
        _panStart = e.GetPosition(_content);
        _panStartX = _panX;
        _panStartY = _panY;
        e.Pointer.Capture(_content);
        e.Handled = true;
    }

    private void OnContentMoved(object? sender, PointerEventArgs e)
    {
        int w = _feed.SourceWidth;
        int h = _feed.SourceHeight;
        if (!_panning || w <= 0) return;
        var p = e.GetPosition(_content);
        double curW = w / _sourceZoom;
        double curH = h / _sourceZoom;
        // The pointer offset is converted from content pixels to source pixels through the visible
        // width. Dragging right lowers _panX, so the image follows the pointer. A drag across the
        // full content width moves the pan by one visible width.
        _panX = _panStartX - (p.X - _panStart.X) / Math.Max(1, _content.Bounds.Width) * curW;
        _panY = _panStartY - (p.Y - _panStart.Y) / Math.Max(1, _content.Bounds.Height) * curH;
        ClampPan();
        _feed.Kick();
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the crop inside the source: for w=1000 at zoom 2, the visible width is 500 and _panX
    /// stays within 0–500. At zoom 1 or with an unknown size, the pan is reset to the origin.
    /// </summary>
    private void ClampPan()
    {
        int w = _feed.SourceWidth;
        int h = _feed.SourceHeight;
        if (w <= 0 || _sourceZoom <= 1)
        {
            _panX = 0;
            _panY = 0;
            return;
        }
        double curW = w / _sourceZoom;
        double curH = h / _sourceZoom;
        _panX = Math.Clamp(_panX, 0, Math.Max(0, w - curW));
        _panY = Math.Clamp(_panY, 0, Math.Max(0, h - curH));
    }
}
