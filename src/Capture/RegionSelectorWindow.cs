/*
 * Shows a dimmed overlay that covers the whole virtual screen and lets the user drag out a capture
 * rectangle. When it opens, the window takes the virtual screen's physical bounds, converts them
 * to device-independent size, centres the hint and, in screen mode, adds an audio-source dropdown.
 * Pointer down, move and up draw a dashed band in canvas coordinates, and on release the band is
 * turned into a global physical-pixel CaptureRect. Esc, right-click, a drag under 5 units and
 * closing the window all resolve null, and F resolves to the full virtual screen when
 * AllowFullScreenShortcut is set. SelectAsync shows the window and returns the task, and the first
 * result set wins.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace ZaldeDor.Capture;

/// <summary>Full-screen transparent drag surface for picking a recording region; resolves to the
/// chosen region (physical pixels, global coords) or null if cancelled.</summary>
internal sealed class RegionSelectorWindow : Window
{
    private readonly TaskCompletionSource<CaptureRect?> _result = new();
    private readonly Canvas _canvas;
    private readonly Rectangle _band;
    private readonly TextBlock _hint;
    private Border? _audioBar;
    private Point _start;
    private bool _dragging;
    /// <summary>
    /// These are the virtual screen bounds in physical pixels, filled in on Opened. They are used
    /// for positioning and as the F-key fallback.
    /// </summary>
    private CaptureRect _screen;

    /// <summary>
    /// The hint text reads this flag only in Opened, so it must be set before SelectAsync for the F
    /// hint to appear. The key handler reads it on every key press.
    /// </summary>
    public bool AllowFullScreenShortcut { get; set; }

    /// <summary>Screen mode passes its settings so an "Audio:" dropdown appears in the middle of
    /// the selection surface. Leave null (Region mode) for no audio control.</summary>
    public CaptureSettings? AudioOptionsSettings { get; set; }

    public RegionSelectorWindow()
    {
        OverlayKit.MakeBorderless(this);
        Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0));
        Cursor = new Cursor(StandardCursorType.Cross);
        Focusable = true;

        _hint = new TextBlock { Text = "Drag to select a region   •   Esc or right-click to cancel", Foreground = Brushes.White,
                                FontSize = 15, FontWeight = FontWeight.SemiBold,
                                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 5, OffsetX = 0, OffsetY = 1, Opacity = 1 } };
        _band = new Rectangle { Stroke = Brushes.White, StrokeThickness = 2, StrokeDashArray = new AvaloniaList<double> { 4, 2 },
                                Fill = new SolidColorBrush(Color.FromArgb(35, 255, 255, 255)), IsVisible = false };
        _canvas = new Canvas { Background = Brushes.Transparent };
        _canvas.Children.Add(_hint);
        _canvas.Children.Add(_band);
        Content = _canvas;

        Opened += (_, _) =>
        {
            _screen = OverlayKit.VirtualScreen(this);
            Position = new PixelPoint(_screen.X, _screen.Y);
            // Width/Height are device-independent — convert from physical pixels (Position uses
            // physical). Assigning physical straight through oversizes the window on scaled displays.
            double s = RenderScaling;
            // For example, a 3840×2160 physical virtual screen at scale 2 gives a window of
            // 1920×1080.
            Width = _screen.Width / s;
            Height = _screen.Height / s;
            if (AllowFullScreenShortcut) _hint.Text = "Drag to select a region   •   F for full screen   •   Esc or right-click to cancel";
            // The hint is measured against an infinite size to get its natural size before layout.
            // That size centres it horizontally and places it 60 units above the vertical centre.
            _hint.Measure(Avalonia.Size.Infinity);
            Canvas.SetLeft(_hint, (Width - _hint.DesiredSize.Width) / 2);
            Canvas.SetTop(_hint, (Height - _hint.DesiredSize.Height) / 2 - 60);
            // The audio bar is built only after Width and Height are set, because its placement
            // reads them.
            if (AudioOptionsSettings != null) BuildAudioBar();
            Activate();
            Focus();
        };
        Closed += (_, _) => _result.TrySetResult(null);

        PointerPressed += OnDown;
        PointerMoved += OnMove;
        PointerReleased += OnUp;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Finish(null);
            else if (AllowFullScreenShortcut && e.Key == Key.F)
            {
                // F = full screen: entire desktop (or virtual screen) — bigger than any single display.
                var (x, y, w, h) = ScreenGrab.GetVirtualScreenRect();
                // When ScreenGrab reports a non-positive width, the bounds captured at open are
                // used instead.
                Finish(w > 0 ? new CaptureRect(x, y, w, h) : _screen);
            }
        };
    }

    public Task<CaptureRect?> SelectAsync()
    {
        Show();
        return _result.Task;
    }

    private void Finish(CaptureRect? r)
    {
        _result.TrySetResult(r);
        try { Close(); } catch { }
    }

    /// <summary>Builds an "Audio: [none|system|microphone|both]" dropdown placed in the middle of
    /// the selection surface. Selecting one writes straight through to the capture settings;
    /// choosing a microphone also persists that device to the shared app-wide input setting.</summary>
    private void BuildAudioBar()
    {
        // This is non-null here because Opened calls this method only when the property is set.
        var s = AudioOptionsSettings!;
        var app = Settings.AppSettings.Current;

        var combo = new ComboBox { MinWidth = 260, FontSize = 13 };
        // Each Tag pairs an audio-source kind (0–3) with a microphone id. A null id means "leave
        // the shared input device alone", "" is the system-default entry, and listed devices from
        // index 4 onward carry kind 2 and their own id.
        combo.Items.Add(new ComboBoxItem { Content = "🔇  No audio", Tag = (0, (string?)null) });
        combo.Items.Add(new ComboBoxItem { Content = "🔊  System audio (what you hear)", Tag = (1, (string?)null) });
        combo.Items.Add(new ComboBoxItem { Content = "🎤  Microphone — system default", Tag = (2, "") });
        combo.Items.Add(new ComboBoxItem { Content = "🔊🎤  System audio + microphone (game and your voice)", Tag = (3, (string?)null) });

        try
        {
            // If the microphone listing fails, the error is logged and the four fixed entries
            // remain usable.
            if (ZaldeDor.Tools.PactlDevices.IsAvailable)
                foreach (var mic in ZaldeDor.Tools.PactlDevices.Get(render: false))
                    combo.Items.Add(new ComboBoxItem { Content = "🎤  " + mic.Name, Tag = (2, mic.Id) });
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("[capture] could not list microphones: " + ex.Message);
        }

        // Microphone (2) defaults to the "system default" entry unless a listed device matches
        // the saved input device id.
        int index = Math.Clamp(s.CaptureVideoAudioSource, 0, 3);
        if (index == 2)
        {
            // The search starts at index 4, the first listed device. If no device id matches the
            // saved one, index stays 2, the system-default entry.
            for (int i = 4; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem it && it.Tag is ValueTuple<int, string?>(int kind, var id) && id == app.VoiceToTextInputDeviceId)
                {
                    index = i;
                    break;
                }
            }
        }
        combo.SelectedIndex = index;

        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is not ComboBoxItem { Tag: ValueTuple<int, string?>(int kind, var id) }) return;
            s.CaptureVideoAudioSource = kind;
            s.Save();
            // For kinds 0, 1 and 3 the id is null, so only the capture setting changes. Picking
            // "system default" writes "" as the shared input id when it differs from the current
            // one.
            if (id != null && id != app.VoiceToTextInputDeviceId)
            {
                app.VoiceToTextInputDeviceId = id;
                app.Save();
                // Listeners are notified only after the new id has been saved.
                Settings.AppSettings.NotifyChanged(nameof(Settings.AppSettings.VoiceToTextInputDeviceId));
            }
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "Record audio:", Foreground = Brushes.White, FontSize = 13,
                                         VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        row.Children.Add(combo);

        _audioBar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 25, 25, 25)),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 7),
            Cursor = new Cursor(StandardCursorType.Arrow), Child = row,
        };
        _canvas.Children.Add(_audioBar);
        _audioBar.Measure(Avalonia.Size.Infinity);
        // The bar is centred horizontally with its top 10 units above the vertical centre, below
        // the hint.
        Canvas.SetLeft(_audioBar, (Width - _audioBar.DesiredSize.Width) / 2);
        Canvas.SetTop(_audioBar, Height / 2 - 10);
    }

    private void OnDown(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetCurrentPoint(this);
        if (p.Properties.IsRightButtonPressed) { Finish(null); return; }
        if (!p.Properties.IsLeftButtonPressed) return;
        // Let the Audio: dropdown (screen mode only) take its own clicks without
        // being mistaken for the start of a new rectangle.
        if (_audioBar != null && _audioBar.IsPointerOver) return;
        _start = e.GetPosition(_canvas);
        _dragging = true;
        _band.IsVisible = true;
        Canvas.SetLeft(_band, _start.X);
        Canvas.SetTop(_band, _start.Y);
        // The band starts at zero size and only grows on the first move.
        _band.Width = _band.Height = 0;
        // Capturing the pointer to the canvas keeps the move and release events coming to this
        // window during the drag.
        e.Pointer.Capture(_canvas);
    }

    private void OnMove(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        var cur = e.GetPosition(_canvas);
        // Taking the minimum corner and the absolute size lets a drag in any direction produce a
        // rectangle with positive size.
        Canvas.SetLeft(_band, System.Math.Min(_start.X, cur.X));
        Canvas.SetTop(_band, System.Math.Min(_start.Y, cur.Y));
        _band.Width = System.Math.Abs(cur.X - _start.X);
        _band.Height = System.Math.Abs(cur.Y - _start.Y);
    }

    private void OnUp(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);

        var end = e.GetPosition(_canvas);
        double x = System.Math.Min(_start.X, end.X), y = System.Math.Min(_start.Y, end.Y);
        double w = System.Math.Abs(end.X - _start.X), h = System.Math.Abs(end.Y - _start.Y);
        // A drag under 5 units on either axis is treated as a stray click and cancels with null.
        if (w < 5 || h < 5) { Finish(null); return; }

        // Window-local logical → global physical
        double s = RenderScaling;
        // For example, with Position (-1920, 0), scale 1.25 and a band of x = 100, y = 40, w =
        // 400, h = 300, the result is (-1795, 50, 500, 375).
        Finish(new CaptureRect(Position.X + (int)System.Math.Round(x * s), Position.Y + (int)System.Math.Round(y * s),
                               (int)System.Math.Round(w * s), (int)System.Math.Round(h * s)));
    }
}
