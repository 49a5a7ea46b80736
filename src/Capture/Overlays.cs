/*
 * Two borderless overlay windows serve a screen recording: a draggable control pill with an
 * elapsed timer, Stop, pen and clear buttons, and a transparent pen layer laid over the recorded
 * area. The pill creates the pen layer on the first pen click, toggles its drawing mode and closes
 * it when the pill closes. The Stop button, a right-click on the pill and Escape all raise the
 * same stop event. The pen layer switches between click-through and capturing drags by setting its
 * input region, with hit-testing as the fallback.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Platform;

namespace ZaldeDor.Capture;

/// <summary>
/// Recording-control panel: a small always-on-top pill with a red dot + elapsed timer + Stop — the on-screen way
/// to stop a screen recording.
/// </summary>
internal sealed class RecordingOverlayWindow : Window
{
    private readonly TextBlock _time;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set at construction, so the timer counts from when the pill was created, not from when it is
    /// shown.
    /// </summary>
    private readonly DateTime _start = DateTime.Now;
    /// <summary>
    /// Stays null until the first pen click, and is closed in the Closed handler.
    /// </summary>
    private RecordingPenOverlay? _pen;

    /// <summary>Raised when the user asks to stop the recording from the pill.</summary>
    public event Action? StopRequested;

    /// <param name="recordRect">The recorded area (for positioning + the optional pen layer).</param>
    public RecordingOverlayWindow(CaptureRect recordRect)
    {
        OverlayKit.MakeBorderless(this);
        SizeToContent = SizeToContent.WidthAndHeight;

        var dot = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Red, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        _time = new TextBlock { Text = "00:00", Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        var label = new TextBlock { Text = "Recording…", Foreground = Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        var stop = OverlayKit.PillButton("⏹ Stop", Color.FromRgb(0xE5, 0x3E, 0x3E), new Thickness(10, 3, 10, 3));
        stop.Click += (_, _) => StopRequested?.Invoke();

        // Clear button (hidden until the pen is first used) + pen toggle (off by default).
        bool penDrawing = false;
        var penOff = Color.FromRgb(0x33, 0x33, 0x55);
        var penOn = Color.FromRgb(0xE5, 0x8E, 0x1A);
        var penBtn = OverlayKit.PillButton("✏", penOff, new Thickness(8, 3, 8, 3),
            tip: "Recording Pen — draw on the recording. Click again to stop drawing (strokes stay visible and recorded).");
        penBtn.Margin = new Thickness(6, 0, 0, 0);
        var clearBtn = OverlayKit.PillButton("🧹", penOff, new Thickness(8, 3, 8, 3), tip: "Clear all pen strokes");
        clearBtn.Margin = new Thickness(4, 0, 0, 0);
        clearBtn.IsVisible = false;
        penBtn.Click += (_, _) =>
        {
            // Created and shown only on the first click; later clicks reuse the same layer and
            // only flip its mode.
            if (_pen == null) { _pen = new RecordingPenOverlay(recordRect); _pen.Show(); }
            penDrawing = !penDrawing;
            _pen.SetDrawingMode(penDrawing);
            penBtn.Background = new SolidColorBrush(penDrawing ? penOn : penOff);
            // Stays visible after drawing is switched off, because the strokes remain on screen.
            clearBtn.IsVisible = true;
            // Toggling Topmost off and back on re-applies it, raising the pill again after the pen
            // layer appears.
            Topmost = false; Topmost = true;
        };
        clearBtn.Click += (_, _) => _pen?.ClearStrokes();

        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(12, 7, 12, 7) };
        row.Children.Add(dot);
        row.Children.Add(label);
        row.Children.Add(_time);
        row.Children.Add(stop);
        row.Children.Add(penBtn);
        row.Children.Add(clearBtn);

        var pill = OverlayKit.Pill(row);
        Content = pill;

        pill.PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(this).Properties;
            if (p.IsRightButtonPressed) { StopRequested?.Invoke(); return; }
            // Drags start only on a left press that did not land on a button; drag failures are
            // swallowed.
            if (p.IsLeftButtonPressed && e.Source is not Button)
                try { BeginMoveDrag(e); } catch { }
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) StopRequested?.Invoke(); };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            var span = DateTime.Now - _start;
            // Minutes are not wrapped into hours: 125 s shows "02:05", and 6000 s shows "100:00".
            _time.Text = $"{(int)span.TotalMinutes:00}:{span.Seconds:00}";
        };
        _timer.Start();

        Closed += (_, _) => { _timer.Stop(); try { _pen?.Close(); } catch { } };

        // After the pill sizes itself: park it just above/below the recorded area (kept on-screen) so it stays visible.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            double s = RenderScaling;
            // Bounds are in device-independent units; multiplying by RenderScaling gives pixels to
            // match recordRect, e.g. 200 at scale 1.5 gives 300.
            int w = (int)(Bounds.Width * s), h = (int)(Bounds.Height * s);
            var vs = OverlayKit.VirtualScreen(this);
            // Centres the pill over the area. Math.Max keeps the upper clamp bound at least vs.X,
            // so a pill wider than the screen still clamps. For X=100, Width=800 and w=300, x is
            // 350.
            int x = Math.Clamp(recordRect.X + (recordRect.Width - w) / 2, vs.X, Math.Max(vs.X, vs.X + vs.Width - w));
            // Prefers 4 px above the area, then 4 px below if that fits, otherwise 16 px inside
            // its top. For an area at Y=0 with h=30, above gives -34, so below is used.
            int y = recordRect.Y - h - 4 >= vs.Y ? recordRect.Y - h - 4
                  : recordRect.Y + recordRect.Height + 4 + h <= vs.Y + vs.Height ? recordRect.Y + recordRect.Height + 4
                  : recordRect.Y + 16;
            Position = new PixelPoint(x, y);
        }, DispatcherPriority.Loaded);
    }
}

/// <summary>
/// Optional pen layer for recordings: a transparent overlay placed over the recorded area so annotation lands
/// inside the recording. Click-through until drawing is switched on.
/// </summary>
internal sealed class RecordingPenOverlay : Window
{
    private readonly Canvas _ink;
    private readonly CaptureRect _rect;
    private Polyline? _current;
    /// <summary>
    /// Both fields are non-null only between a left press in drawing mode and the release.
    /// </summary>
    private List<Point>? _points;
    private bool _drawing;

    public RecordingPenOverlay(CaptureRect recordRect)
    {
        _rect = recordRect;
        OverlayKit.MakeBorderless(this);
        _ink = new Canvas { Background = Brushes.Transparent };
        Content = _ink;

        Opened += (_, _) =>
        {
            Position = new PixelPoint(_rect.X, _rect.Y);
            double scale = RenderScaling;
            // The rectangle is in physical pixels, so dividing by scaling sizes the window to
            // cover it exactly: 1920 px at scale 2 gives 960.
            Width = _rect.Width / scale;
            Height = _rect.Height / scale;
            // Runs again here because before opening there may be no handle, and ApplyInputShape
            // then does nothing.
            ApplyInputShape();
        };

        _ink.PointerPressed += (_, e) =>
        {
            if (!_drawing || !e.GetCurrentPoint(_ink).Properties.IsLeftButtonPressed) return;
            _points = new List<Point> { e.GetPosition(_ink) };
            _current = new Polyline
            {
                Stroke = Brushes.Red,
                StrokeThickness = 4,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Points = new List<Point>(_points),
            };
            _ink.Children.Add(_current);
            // Capture keeps moves and the release coming to the canvas even if the pointer leaves
            // it mid-stroke.
            e.Pointer.Capture(_ink);
        };

        _ink.PointerMoved += (_, e) =>
        {
            if (_current == null || _points == null) return;
            _points.Add(e.GetPosition(_ink));
            // The whole point list is copied on every move, so the cost per move grows with the
            // stroke's length.
            _current.Points = new List<Point>(_points);
        };

        _ink.PointerReleased += (_, e) =>
        {
            // Clearing these ends the stroke, so later moves are ignored by the null check.
            _current = null;
            _points = null;
            e.Pointer.Capture(null);
        };
    }

    public void ClearStrokes() => _ink.Children.Clear();

    public void SetDrawingMode(bool drawing)
    {
        _drawing = drawing;
        ApplyInputShape();
    }

    /// <summary>
    /// Sets the X11 input region per mode (empty = click-through, full = capture pen drags). If that isn't
    /// possible, falls back to toggling the window's IsHitTestVisible.
    /// </summary>
    private void ApplyInputShape()
    {
        IntPtr xid = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (xid == IntPtr.Zero) return;
        // Drawing mode uses one rectangle covering the whole window in pixels. Otherwise the
        // region is empty, so input passes through to whatever lies below.
        var rects = _drawing
            ? new (int x, int y, int w, int h)[] { (0, 0, _rect.Width, _rect.Height) }
            : Array.Empty<(int x, int y, int w, int h)>();
        // Used only when SetRegions reports failure.
        if (!X11InputShape.SetRegions(xid, rects)) IsHitTestVisible = _drawing;
    }
}
