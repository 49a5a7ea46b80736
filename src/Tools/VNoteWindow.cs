/*
 * Shows a bitmap in a borderless, topmost window that is hidden from the taskbar, with a thin
 * title strip above it. The wheel zooms, dragging pans the image when zoomed in or moves the
 * window when not, the edges resize the window, and the close button or a right click closes it.
 * The scale and pan transforms act as one group on the image, which scales from its top-left
 * corner, so a point's position on screen is pan + scale × point. ClampPan keeps the scaled image
 * covering the viewport after every wheel step, drag and size change. The resize handlers tunnel
 * through the window before the title bar and viewport see the event, and those inner handlers
 * also use OnEdge to leave edge presses to the resize handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZaldeDor.Settings;

namespace ZaldeDor.Tools;

// borderless always-on-top mirror of the phone photo: zoomable (wheel) + pannable
// (drag when zoomed, 1:1 resolution); DE-independent
public sealed partial class VNoteWindow : Window
{
    /// <summary>
    /// The title height is added to the requested window height, so the image area gets the full
    /// requested height; it also sizes the square close button.
    /// </summary>
    public const double TitleBarHeight = 25;
    private const double ResizeMargin = 8;
    private const double MaxZoom = 20;
    private readonly Border _viewport;
    private readonly ScaleTransform _scale = new(1, 1);
    private readonly TranslateTransform _pan = new(0, 0);
    private bool _panning;
    private Point _panStartMouse;
    /// <summary>
    /// The pan offset at the moment of the press; together with _panStartMouse, each move sets an
    /// absolute offset instead of adding up deltas.
    /// </summary>
    private double _panStartX, _panStartY;
    /// <summary>
    /// The time, from TickCount64, of the last wheel event that was accepted as a zoom step.
    /// </summary>
    private long _lastWheelTick;

    public VNoteWindow(Bitmap image, double width, double height)
    {
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = true;
        Width = width;
        // For example, a request of 300×400 gives a window 425 high.
        Height = height + TitleBarHeight;
        MinWidth = 60; MinHeight = 85; // smallest mirror before the titlebar loses its drag/close area
        Title = "VNote";
        Background = Brushes.Black;
        var titleBar = new Grid { Height = TitleBarHeight, Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        titleBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        titleBar.Children.Add(new TextBlock { Text = "VNote", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0), FontSize = 11, FontWeight = FontWeight.Bold });
        var closeBtn = new Button
        {
            Content = "✕", Width = TitleBarHeight, Height = TitleBarHeight, Padding = new Thickness(0),
            Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        closeBtn.Click += (_, _) => Close();
        Grid.SetColumn(closeBtn, 1);
        titleBar.Children.Add(closeBtn);
        titleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && !OnEdge(e))
            {
                try { BeginMoveDrag(e); } catch { }
                // Marked handled so the press does not travel any further.
                e.Handled = true;
            }
        };
        // A transform origin of (0,0) makes the image scale from its top-left corner, which the
        // pan maths in OnWheel and ClampPan assume; with Fill, a scale of 1 fills the viewport
        // exactly.
        var img = new Image { Source = image, Stretch = Stretch.Fill, RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative) };
        // The scale is applied first and the translate second, so on screen = pan + scale × local.
        var group = new TransformGroup();
        group.Children.Add(_scale);
        group.Children.Add(_pan);
        img.RenderTransform = group;
        _viewport = new Border { ClipToBounds = true, Background = Brushes.Black, Child = img };
        _viewport.PointerWheelChanged += OnWheel;
        _viewport.PointerPressed += (_, e) =>
        {
            var pt = e.GetCurrentPoint(this).Properties;
            if (pt.IsMiddleButtonPressed) // reset zoom + pan
            {
                _scale.ScaleX = _scale.ScaleY = 1;
                _pan.X = _pan.Y = 0;
                e.Handled = true;
                return;
            }
            if (!pt.IsLeftButtonPressed || OnEdge(e))
                return;
            // ScaleX and ScaleY are always set together, so checking X alone is enough.
            if (_scale.ScaleX > 1) // zoomed: drag pans the image
            {
                _panning = true;
                _panStartMouse = e.GetPosition(_viewport);
                _panStartX = _pan.X;
                _panStartY = _pan.Y;
                // Capture keeps PointerMoved events coming if the cursor leaves the viewport
                // during a drag.
                e.Pointer.Capture(_viewport);
            }
            else // 1:1: drag moves the window
            {
                try { BeginMoveDrag(e); } catch { }
            }
            e.Handled = true;
        };
        _viewport.PointerMoved += (_, e) =>
        {
            if (!_panning)
                return;
            var pos = e.GetPosition(_viewport);
            // Example: with a start pan of -50 and a mouse move of +20, the pan becomes -30 before
            // it is clamped.
            _pan.X = _panStartX + (pos.X - _panStartMouse.X);
            _pan.Y = _panStartY + (pos.Y - _panStartMouse.Y);
            ClampPan();
        };
        _viewport.PointerReleased += (_, e) =>
        {
            if (_panning)
            {
                _panning = false;
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        grid.Children.Add(titleBar);
        Grid.SetRow(_viewport, 1);
        grid.Children.Add(_viewport);
        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x02, 0x88, 0xD1)), BorderThickness = new Thickness(2),
            Background = Brushes.Black, Child = grid
        };
        // resize works everywhere (images fill the window)
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Tunnel routing runs this before the title bar and viewport handlers; marking the
            // event handled stops them from starting a move or a pan on an edge.
            var pt = e.GetCurrentPoint(this).Properties;
            if (!pt.IsLeftButtonPressed)
                return;
            var edge = EdgeAt(e);
            if (edge is null)
                return;
            try { BeginResizeDrag(edge.Value, e); } catch { }
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            var edge = EdgeAt(e);
            // Opposite corners share the same diagonal cursor, and away from the edges the cursor
            // goes back to the default.
            Cursor = edge switch
            {
                WindowEdge.NorthWest or WindowEdge.SouthEast => new Cursor(StandardCursorType.TopLeftCorner),
                WindowEdge.NorthEast or WindowEdge.SouthWest => new Cursor(StandardCursorType.TopRightCorner),
                WindowEdge.North or WindowEdge.South => new Cursor(StandardCursorType.SizeNorthSouth),
                WindowEdge.West or WindowEdge.East => new Cursor(StandardCursorType.SizeWestEast),
                _ => Cursor.Default
            };
        }, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, (_, e) =>
        {
            // Because this tunnels, a right-button release anywhere, even over the close button,
            // closes the window.
            if (e.InitialPressMouseButton == MouseButton.Right)
                Close();
        }, RoutingStrategies.Tunnel);
        // A smaller window shrinks the viewport, which can leave the pan outside its new limits.
        SizeChanged += (_, _) => ClampPan();
    }

    /// <summary>The pointer is on a resize edge, which the resize handler owns.</summary>
    private bool OnEdge(PointerEventArgs e) => EdgeAt(e) != null;

    /// <summary>
    /// Corners are tested first, so a point inside two bands counts as a diagonal: in a 300×200
    /// window, (5,195) is both left and bottom, which gives SouthWest.
    /// </summary>
    private WindowEdge? EdgeAt(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        bool left = p.X <= ResizeMargin, right = p.X >= Bounds.Width - ResizeMargin,
            top = p.Y <= ResizeMargin, bottom = p.Y >= Bounds.Height - ResizeMargin;
        if (top && left) return WindowEdge.NorthWest;
        if (top && right) return WindowEdge.NorthEast;
        if (bottom && left) return WindowEdge.SouthWest;
        if (bottom && right) return WindowEdge.SouthEast;
        if (left) return WindowEdge.West;
        if (right) return WindowEdge.East;
        if (top) return WindowEdge.North;
        if (bottom) return WindowEdge.South;
        return null;
    }

    // smooth wheel zoom toward the pointer: new zoom = old * (1 + preview_zoom_speed) or old / (1 + preview_zoom_speed), clamped
    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        long now = Environment.TickCount64;
        // The settle time is held to 0–400 ms; wheel events that arrive within it after an
        // accepted one are dropped.
        if (now - _lastWheelTick < Math.Clamp(AppSettings.Current.WheelSettleMs, 0, 400))
            return; // one wheel tick = one zoom step (trackpad burst guard)
        _lastWheelTick = now;
        double speed = AppSettings.Current.PreviewZoomSpeed;
        // With a speed of 0.25, zooming in multiplies by 1.25 and zooming out by 0.8, so one step
        // in and one step out return to the same zoom.
        double factor = e.Delta.Y > 0 ? 1 + speed : 1 / (1 + speed);
        // The lower bound of 1 means the image never gets smaller than the viewport; when the zoom
        // is already at a limit, target equals old and nothing changes.
        double old = _scale.ScaleX, target = Math.Clamp(old * factor, 1, MaxZoom);
        if (target == old)
            return;
        var p = e.GetPosition(_viewport);
        // Finds the image point under the pointer so the new pan keeps it there: with p.X 100, pan
        // 0 and zoom 1, world is 100; at 1.25 the pan becomes -25, and -25 + 125 = 100.
        double worldX = (p.X - _pan.X) / old, worldY = (p.Y - _pan.Y) / old;
        _scale.ScaleX = _scale.ScaleY = target;
        _pan.X = p.X - worldX * target;
        _pan.Y = p.Y - worldY * target;
        ClampPan();
    }

    private void ClampPan()
    {
        double s = _scale.ScaleX;
        // At scale s the image is width × s wide, so a pan between width × (1 − s) and 0 keeps it
        // covering the viewport; a width of 200 at s = 2 gives -200, and at s = 1 the pan is
        // forced to 0.
        double minX = Math.Min(0, _viewport.Bounds.Width * (1 - s));
        double minY = Math.Min(0, _viewport.Bounds.Height * (1 - s));
        _pan.X = Math.Clamp(_pan.X, minX, 0);
        _pan.Y = Math.Clamp(_pan.Y, minY, 0);
    }
}
