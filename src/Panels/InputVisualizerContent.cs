using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Surface;
using Path = Avalonia.Controls.Shapes.Path;

namespace ZaldeDor.Panels;

/// <summary>
/// Diagram of a mouse and a full keyboard. Mouse buttons and scroll light up
/// when pressed; the keys you're holding stay lit. The X1/X2 side buttons
/// (Back/Fwd) are two separate pills on the left side. The diagram scales with
/// the panel and can highlight a binding from the button-mapping panel.
/// </summary>
public sealed class InputVisualizerContent : UserControl, IPanelContent, IPanelContextMenu
{
    private static readonly IBrush ActiveFill = new SolidColorBrush(Color.FromRgb(255, 64, 64));
    private static readonly IBrush OutlineBrush = new SolidColorBrush(Color.FromRgb(144, 144, 144));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.FromRgb(232, 232, 232));
    private static readonly IBrush JumpLabelBg = new SolidColorBrush(Color.FromArgb(224, 224, 48, 48));
    private static readonly Dictionary<string, string> MousePartLabels = new()
    {
        ["Left"] = "L", ["Right"] = "R", ["Middle"] = "M",
        ["WheelUp"] = "Scroll ▲", ["WheelDown"] = "Scroll ▼", ["TiltLeft"] = "Tilt ◀", ["TiltRight"] = "Tilt ▶",
        ["X1"] = "Back", ["X2"] = "Fwd",
    };

    /// <summary>
    /// Process-wide (a shell setting, not per-window): when true, "X2"
    /// (forward) presses light "TiltRight" instead.
    /// </summary>
    public static bool RemapForwardToTilt = false;

    /// <summary>The size the layout was designed for, at 100%; scaled to fit the window.</summary>
    private const double NaturalWidth = 346, NaturalHeight = 414;

    /// <summary>Below this scale, a lit part gets a readable label drawn over it.</summary>
    private const double JumpScaleThreshold = 0.6;

    /// <summary>
    /// How long a poke stays lit after release, so a quick click is still
    /// visible instead of one or two rendered frames.
    /// </summary>
    private const int FlashMs = 750;

    /// <summary>
    /// How long a button stays lit at least before release actually turns it
    /// off, so a quick tap is still visible.
    /// </summary>
    private const int MinLitMs = 750;

    /// <summary>
    /// If a press's release event isn't observed, the light would stick on
    /// forever. Anything a sweep finds held for longer than this is
    /// force-released.
    /// </summary>
    private const long StaleHeldMs = 10_000;
    /// <summary>
    /// In sticky mode, clears every lit part and lights only the given mouse part.
    /// </summary>
    private void StickyLight(string key)
    {
        // Keys and extra-key pills are cleared too, so the new press shows alone.
        ClearAllActive();
        if (_mouseParts.TryGetValue(key, out var part))
            SetPartActive(part, true, MousePartLabels.GetValueOrDefault(key));
    }
    private readonly InputVizSettings _config;
    private readonly bool _persist;
    /// <summary>
    /// If true, new button/key presses don't flash on their own; instead the
    /// last one stays lit until the next one arrives.
    /// </summary>
    public bool StickyMode = false;
    private bool _liveInputStopped;

    private readonly ScaleTransform _scaleTransform;
    private readonly LayoutTransformControl _scaler;
    private readonly StackPanel _content;
    private readonly Canvas _overlay;
    private readonly Border _mouseHost;
    private readonly Border _keyboardHost;
    private readonly StackPanel _extraKeysPanel; // top-left overlay for modifiers/other keys the keyboard grid doesn't have a pill for
    private readonly TextBlock _remapNote;
    /// <summary>
    /// Static, so it is shared by every instance in the process.
    /// </summary>
    private static bool _remapNoteShown;
    private readonly Dictionary<string, Border> _mouseParts = new();
    private readonly Dictionary<string, long> _mouseHeldSince = new();
    private readonly Dictionary<string, long> _pressSeq = new();
    private long _pressCounter;
    private DispatcherTimer? _staleSweep;

    private readonly Dictionary<int, List<Border>> _keyParts = new();
    private readonly Dictionary<Border, string> _keyLabels = new();
    /// <summary>
    /// Labels drawn over lit diagram parts while the diagram is scaled too
    /// small to read them.
    /// </summary>
    private readonly Dictionary<Control, TextBlock> _jumpLabels = new();
    private readonly Dictionary<int, Border> _extraKeyPills = new();
    // Names of keys not in the keyboard grid, taken from the X key name.
    private readonly Dictionary<int, string> _extraKeyNames = new();
    private const double KeyUnit = 22;
    public const double FloaterGap = 2;

    public event EventHandler? CloseRequested, ActionPerformed;
    public InputVisualizerContent() : this(InputVizSettings.Instance, persist: true) { }

    public InputVisualizerContent(InputVizSettings config, bool persist)
    {
        _config = config;
        _persist = persist;
        InputVisualizerHotkeys.Start();
        Background = Brushes.Transparent;
        Opacity = _config.InputVizOpacity;
        _scaleTransform = new ScaleTransform(1, 1);
        _content = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
        };
        _scaler = new LayoutTransformControl
        {
            LayoutTransform = _scaleTransform,
            Child = _content,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };

        _mouseHost = new Border { Child = BuildMouseDiagram(), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        _keyboardHost = new Border { Child = BuildKeyboardDiagram(), HorizontalAlignment = HorizontalAlignment.Center };
        _mouseHost.IsVisible = _config.InputVizShowMouse;
        _keyboardHost.IsVisible = _config.InputVizShowKeyboard;
        ToolTip.SetTip(_mouseHost, "Using a mouse button-mapping tool (Logi Options+, Solaar, input-remapper, etc.)? This shows what the tool sends to the desktop — which may not be the physical button you pressed.");
        _remapNote = new TextBlock
        {
            Text = "Using a mouse button-mapping tool (Logi Options+, Solaar, input-remapper, etc.)? This shows what the tool sends to the desktop — which may not be the physical button you pressed.",
            Foreground = OutlineBrush, FontSize = 9, FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            MaxWidth = 330, Margin = new Thickness(0, 8, 0, 0),
            IsVisible = _config.InputVizShowMouse,
        };
        // Only the first instance in a session shows the note; it fades out
        // after 20 seconds.
        if (_remapNoteShown)
        {
            _remapNote.IsVisible = false;
        }
        else
        {
            _remapNoteShown = true;
            var noteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            noteTimer.Tick += (_, _) =>
            {
                noteTimer.Stop();
                // The transition is attached only now, so earlier opacity settings don't animate
                // and only the fade does.
                _remapNote.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromSeconds(1.5) } };
                _remapNote.Opacity = 0;
                // Hidden after the same 1.5 s as the fade, so the note stops taking layout space
                // once it is invisible.
                DispatcherTimer.RunOnce(() => _remapNote.IsVisible = false, TimeSpan.FromSeconds(1.5));
            };
            noteTimer.Start();
        }
        _content.Children.Add(_mouseHost);
        _content.Children.Add(_keyboardHost);
        _content.Children.Add(_remapNote);

        var root = new Grid();
        root.Children.Add(_scaler);
        // The overlay is a sibling of _scaler, not inside it. Jump labels and extra-key pills
        // therefore keep a fixed size at any zoom, and ShowJumpLabel places them in this control's
        // coordinates.
        _overlay = new Canvas { IsHitTestVisible = false };
        _extraKeysPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        Canvas.SetLeft(_extraKeysPanel, 6);
        Canvas.SetTop(_extraKeysPanel, 6);
        _overlay.Children.Add(_extraKeysPanel);
        root.Children.Add(_overlay);
        Content = root;
        AttachedToVisualTree += (_, _) =>
        {
            // Guarded: once StopLiveInput has run, a re-attach must not
            // resubscribe to live input.
            if (_liveInputStopped) return;
            // Unsubscribed first so a fast remount can't double-subscribe.
            X11RawKeys.RawInput -= OnRawInput;
            X11RawKeys.RawInput += OnRawInput;
            DispatcherTimer.RunOnce(X11RawKeys.EnsureObserver, TimeSpan.FromSeconds(3));
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Leaving the tree stops the sweep too; the next mouse button change restarts it
            // through EnsureStaleSweep.
            X11RawKeys.RawInput -= OnRawInput;
            _staleSweep?.Stop();
        };
        PointerWheelChanged += OnMouseWheel;
        SizeChanged += (_, _) => UpdateScale();
    }

    private void UpdateScale()
    {
        double w = Bounds.Width, h = Bounds.Height;
        // Before the first layout the size is zero; skipping keeps a zero or infinite scale out of
        // the transform.
        if (w <= 0 || h <= 0) return;
        // The fit factor is the smaller ratio, so the whole diagram fits; the user zoom then
        // multiplies it and the result is clamped again. Example: a 173×414 panel gives fit 0.5;
        // with zoom 1.2 that is 0.6, exactly JumpScaleThreshold, so no labels appear.
        double scale = Math.Clamp(Math.Min(w / NaturalWidth, h / NaturalHeight), 0.1, 10);
        scale = Math.Clamp(scale * _config.InputVizScale, 0.1, 10);
        _scaleTransform.ScaleX = scale;
        _scaleTransform.ScaleY = scale;
        // Jump labels were positioned for the old scale, so they are all dropped. A part only gets
        // one again the next time it is lit.
        if (_jumpLabels.Count > 0)
        {
            foreach (var lab in _jumpLabels.Values)
                _overlay.Children.Remove(lab);
            _jumpLabels.Clear();
        }
    }
    private void OnMouseWheel(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        double factor = e.Delta.Y > 0 ? 1.1 : 0.9;
        // Each notch scales the user zoom by 10%, kept within 0.3–5.0 before UpdateScale clamps
        // the final scale. Example: 1.0 → 1.1 → 1.21. Marking the event handled keeps the wheel
        // from also reaching parent handlers.
        _config.InputVizScale = Math.Clamp(_config.InputVizScale * factor, 0.3, 5.0);
        UpdateScale();
        SaveConfig();
    }
    private void SaveConfig() { if (_persist) _config.Save(); }

    /// <summary>
    /// A red label holding <paramref name="label"/>, centered over the diagram
    /// part, shown only while the diagram is scaled below
    /// <see cref="JumpScaleThreshold"/>. No-op if the label is empty, the part
    /// has no size, or its label is already showing.
    /// </summary>
    private void ShowJumpLabel(Control part, string label)
    {
        if (string.IsNullOrEmpty(label)) return;
        // Only ScaleX is checked; UpdateScale always sets both axes to the same value.
        if (_scaleTransform.ScaleX >= JumpScaleThreshold) return;
        // One label per part; a repeated press keeps the existing label.
        if (_jumpLabels.ContainsKey(part)) return;
        // Shape parts are registered as detached Borders with no bounds, so the laid-out shape in
        // Tag is measured instead.
        var target = (part.Tag as Control) ?? part;
        if (target.Bounds.Width <= 0 && target.Bounds.Height <= 0) return;
        var anchor = target.TranslatePoint(
            new Point(target.Bounds.Width / 2, target.Bounds.Height / 2),
            this);
        // TranslatePoint gives null when the part and this control share no visual tree.
        if (anchor is not { } topLeft) return;
        var txt = new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            Background = JumpLabelBg,
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(4, 1, 4, 1),
            IsHitTestVisible = false,
            ZIndex = 1000,
        };
        // The label's top-left corner goes at the part's center.
        Canvas.SetLeft(txt, topLeft.X);
        Canvas.SetTop(txt, topLeft.Y);
        _overlay.Children.Add(txt);
        _jumpLabels[part] = txt;
    }

    /// <summary>Removes <paramref name="part"/>'s active-press label, if any. No-op if none is showing.</summary>
    private void HideJumpLabel(Control part)
    {
        if (_jumpLabels.TryGetValue(part, out var lab))
        {
            _overlay.Children.Remove(lab);
            _jumpLabels.Remove(part);
        }
    }

    private Control BuildMouseDiagram()
    {
        var canvas = new Canvas { Width = 130, Height = 184 };
        var body = new Path
        {
            Data = Geometry.Parse(
                "M 65,4 C 39,4 22,27 20,60 C 18.5,88 15,118 23,146 C 31,171 47,180 65,180 C 83,180 99,171 107,146 C 115,118 111.5,88 110,60 C 108,27 91,4 65,4 Z"),
            Stroke = OutlineBrush,
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        canvas.Children.Add(body);
        // Left and right buttons: two halves of the top dome.
        var left = MakeMouseShape(
            "M 58,6 C 41,6 24,29 22,60 C 21.7,63 21.7,66 22,68 C 33,71 46,72.5 58,73 L 58,6 Z");
        canvas.Children.Add(left);
        _mouseParts["Left"] = WrapShapeBorder(left);
        var right = MakeMouseShape(
            "M 72,6 C 89,6 106,29 108,60 C 108.3,63 108.3,66 108,68 C 97,71 84,72.5 72,73 L 72,6 Z");
        canvas.Children.Add(right);
        _mouseParts["Right"] = WrapShapeBorder(right);
        var wheel = MakeMousePart(11, 36, new CornerRadius(5.5));
        Canvas.SetLeft(wheel, 59.5);
        Canvas.SetTop(wheel, 25);
        canvas.Children.Add(wheel);
        _mouseParts["Middle"] = wheel;
        // Triangles pointing up/down for wheel up/down, and left/right for
        // horizontal tilt — these fire button events (4/5/6/7), not real
        // smooth-scroll events, so they're picked out separately.
        var wheelUp = MakeTriangle(new Point(59, 23), new Point(71, 23), new Point(65, 14));
        canvas.Children.Add(wheelUp);
        _mouseParts["WheelUp"] = WrapShapeBorder(wheelUp);
        var wheelDown = MakeTriangle(new Point(59, 63), new Point(71, 63), new Point(65, 72));
        canvas.Children.Add(wheelDown);
        _mouseParts["WheelDown"] = WrapShapeBorder(wheelDown);
        var tiltLeft = MakeTriangle(new Point(54, 37), new Point(54, 49), new Point(43, 43));
        canvas.Children.Add(tiltLeft);
        _mouseParts["TiltLeft"] = WrapShapeBorder(tiltLeft);
        var tiltRight = MakeTriangle(new Point(76, 37), new Point(76, 49), new Point(87, 43));
        canvas.Children.Add(tiltRight);
        _mouseParts["TiltRight"] = WrapShapeBorder(tiltRight);
        var side4 = MakeMousePart(10, 27, new CornerRadius(5));
        Canvas.SetLeft(side4, 12);
        Canvas.SetTop(side4, 66);
        canvas.Children.Add(side4);
        _mouseParts["X1"] = side4;
        var side5 = MakeMousePart(10, 27, new CornerRadius(5));
        Canvas.SetLeft(side5, 12);
        Canvas.SetTop(side5, 97);
        canvas.Children.Add(side5);
        _mouseParts["X2"] = side5;
        AddLabel(canvas, "L", 35, 32);
        AddLabel(canvas, "R", 89, 32);
        AddLabel(canvas, "Back", 26, 74, 8);
        AddLabel(canvas, "Fwd", 26, 103, 8);
        var caption = new TextBlock
        {
            Text = "CymeRex",
            Foreground = OutlineBrush,
            FontSize = 9,
            FontStyle = FontStyle.Italic,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(caption, 50);
        Canvas.SetTop(caption, 150);
        canvas.Children.Add(caption);
        return canvas;
    }

    private static Path MakeMouseShape(string pathData) => new()
    {
        Data = Geometry.Parse(pathData),
        Stroke = OutlineBrush,
        StrokeThickness = 1,
        Fill = Brushes.Transparent,
    };

    /// <summary>
    /// A plain Border mouse part, lit through its own Background
    /// (see SetPartActive).
    /// </summary>
    private static Border MakeMousePart(double w, double h, CornerRadius radius) => new()
    {
        Width = w,
        Height = h,
        Background = Brushes.Transparent,
        BorderBrush = OutlineBrush,
        BorderThickness = new Thickness(1),
        CornerRadius = radius,
    };

    private static Polygon MakeTriangle(params Point[] points) => new()
    {
        Points = points.ToList(),
        Fill = Brushes.Transparent,
        Stroke = OutlineBrush,
        StrokeThickness = 1,
    };

    /// <summary>
    /// A shape has no Background of its own, so this detached Border holds
    /// it as Tag — SetPartActive then fills the shape instead of the Border,
    /// so every mouse part, shape or plain <see cref="MakeMousePart"/> Border,
    /// is lit the same way.
    /// </summary>
    private static Border WrapShapeBorder(Shape shape) => new() { Tag = shape };

    private void SetPartActive(Border part, bool active, string? jumpLabel = null)
    {
        // Shape parts are filled through the shape in Tag. Plain Borders and key pills are lit
        // through their Background.
        if (part.Tag is Shape s)
            s.Fill = active ? ActiveFill : Brushes.Transparent;
        else
            part.Background = active ? ActiveFill : Brushes.Transparent;
        if (active)
            ShowJumpLabel(part, jumpLabel);
        else
            HideJumpLabel(part);
    }

    private static void AddLabel(Canvas canvas, string text, double left, double top, double size = 10)
    {
        var tb = new TextBlock { Text = text, Foreground = TextBrush, FontSize = size, IsHitTestVisible = false };
        Canvas.SetLeft(tb, left);
        Canvas.SetTop(tb, top);
        canvas.Children.Add(tb);
    }

    private Control BuildKeyboardDiagram()
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.Add(BuildKeyRow(
            ("Esc", 1, new[] { 27 }),
            ("", 0.5, Array.Empty<int>()), ("F1", 1, new[] { 112 }), ("F2", 1, new[] { 113 }), ("F3", 1, new[] { 114 }), ("F4", 1, new[] { 115 }),
            ("", 0.5, Array.Empty<int>()), ("F5", 1, new[] { 116 }), ("F6", 1, new[] { 117 }), ("F7", 1, new[] { 118 }), ("F8", 1, new[] { 119 }),
            ("", 0.5, Array.Empty<int>()), ("F9", 1, new[] { 120 }), ("F10", 1, new[] { 121 }), ("F11", 1, new[] { 122 }), ("F12", 1, new[] { 123 })
        ));
        panel.Children.Add(BuildKeyRow(
            ("`", 1, new[] { 192 }), ("1", 1, new[] { 49 }), ("2", 1, new[] { 50 }), ("3", 1, new[] { 51 }), ("4", 1, new[] { 52 }),
            ("5", 1, new[] { 53 }), ("6", 1, new[] { 54 }), ("7", 1, new[] { 55 }), ("8", 1, new[] { 56 }), ("9", 1, new[] { 57 }),
            ("0", 1, new[] { 48 }), ("-", 1, new[] { 189 }), ("=", 1, new[] { 187 }), ("Backspace", 2, new[] { 8 })
        ));
        panel.Children.Add(BuildKeyRow(
            ("Tab", 1.5, new[] { 9 }), ("Q", 1, new[] { 81 }), ("W", 1, new[] { 87 }), ("E", 1, new[] { 69 }), ("R", 1, new[] { 82 }),
            ("T", 1, new[] { 84 }), ("Y", 1, new[] { 89 }), ("U", 1, new[] { 85 }), ("I", 1, new[] { 73 }), ("O", 1, new[] { 79 }),
            ("P", 1, new[] { 80 }), ("[", 1, new[] { 219 }), ("]", 1, new[] { 221 }), ("\\", 1.5, new[] { 220 })
        ));
        panel.Children.Add(BuildKeyRow(
            ("Caps", 1.75, new[] { 20 }), ("A", 1, new[] { 65 }), ("S", 1, new[] { 83 }), ("D", 1, new[] { 68 }), ("F", 1, new[] { 70 }),
            ("G", 1, new[] { 71 }), ("H", 1, new[] { 72 }), ("J", 1, new[] { 74 }), ("K", 1, new[] { 75 }), ("L", 1, new[] { 76 }),
            (";", 1, new[] { 186 }), ("'", 1, new[] { 222 }), ("Enter", 2.25, new[] { 13 })
        ));
        // Only the left Shift, Ctrl and Alt pills also take the generic codes (16, 17, 18), so a
        // side-less modifier lights the left pill.
        panel.Children.Add(BuildKeyRow(
            ("Shift", 2.25, new[] { 160, 16 }), ("Z", 1, new[] { 90 }), ("X", 1, new[] { 88 }), ("C", 1, new[] { 67 }),
            ("V", 1, new[] { 86 }), ("B", 1, new[] { 66 }), ("N", 1, new[] { 78 }), ("M", 1, new[] { 77 }), (",", 1, new[] { 188 }),
            (".", 1, new[] { 190 }), ("/", 1, new[] { 191 }), ("Shift", 2.75, new[] { 161 })
        ));
        panel.Children.Add(BuildKeyRow(
            ("Ctrl", 1.25, new[] { 162, 17 }), ("Win", 1.25, new[] { 91 }), ("Alt", 1.25, new[] { 164, 18 }),
            ("Space", 6.25, new[] { 32 }),
            ("Alt", 1.25, new[] { 165 }), ("Win", 1.25, new[] { 92 }), ("Menu", 1.25, new[] { 93 }), ("Ctrl", 1.25, new[] { 163 })
        ));
        var arrows = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        arrows.Children.Add(BuildKeyRow(("", 1, Array.Empty<int>()), ("↑", 1, new[] { 38 }), ("", 1, Array.Empty<int>())));
        arrows.Children.Add(BuildKeyRow(("←", 1, new[] { 37 }), ("↓", 1, new[] { 40 }), ("→", 1, new[] { 39 })));
        panel.Children.Add(arrows);
        return panel;
    }

    private StackPanel BuildKeyRow(params (string Label, double Width, int[] Vks)[] keys)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (label, width, vks) in keys)
        {
            // The width has the 2 px of margin taken off, so each key occupies exactly width ×
            // KeyUnit. Example: Backspace at 2 units is 42 px plus 2 px margin = 44. Each lettered
            // row sums to 15 units = 330 px, the same as the remap note's MaxWidth; plus the 8 px
            // content margin on each side this gives NaturalWidth 346.
            double w = width * KeyUnit - 2;
            // An empty code list makes an invisible spacer with no outline, never registered for
            // lighting.
            if (vks.Length == 0)
            {
                row.Children.Add(new Border { Width = w, Height = 20, Margin = new Thickness(1), Background = Brushes.Transparent });
                continue;
            }
            var pill = new Border
            {
                Width = w,
                Height = 20,
                Margin = new Thickness(1),
                Background = Brushes.Transparent,
                BorderBrush = OutlineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = TextBrush,
                    FontSize = label.Length > 2 ? 7 : 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(pill);
            _keyLabels[pill] = label;
            foreach (int vk in vks)
            {
                // One code may light several pills, and one pill may answer to several codes.
                if (!_keyParts.TryGetValue(vk, out var list))
                    _keyParts[vk] = list = new List<Border>();
                list.Add(pill);
            }
        }
        return row;
    }

    /// <summary>
    /// Raw button and key events from <see cref="X11RawKeys"/>, handed to the
    /// UI thread. Buttons 4–7 are wheel and tilt notches and only flash on press.
    /// </summary>
    private void OnRawInput(RawInputEvent e)
    {
        switch (e.Kind)
        {
            case RawInputKind.ButtonDown or RawInputKind.ButtonUp:
            {
                bool p = e.Kind == RawInputKind.ButtonDown;
                // X button numbers: 1 left, 2 middle, 3 right, 8 and 9 the side buttons. Numbers
                // not listed are ignored.
                switch (e.Code)
                {
                    case 1: Post(() => MouseButtonChanged("Left", p)); break;
                    case 2: Post(() => MouseButtonChanged("Middle", p)); break;
                    case 3: Post(() => MouseButtonChanged("Right", p)); break;
                    case 8: Post(() => MouseButtonChanged("X1", p)); break;
                    case 9: Post(() => MouseButtonChanged("X2", p)); break;
                    // Wheel and tilt notches arrive as buttons 4–7 with no real hold, so releases
                    // are ignored and each press flashes for FlashMs.
                    case 4: if (p) Post(() => WheelOrTilt("WheelUp")); break;
                    case 5: if (p) Post(() => WheelOrTilt("WheelDown")); break;
                    case 6: if (p) Post(() => WheelOrTilt("TiltLeft")); break;
                    case 7: if (p) Post(() => WheelOrTilt("TiltRight")); break;
                }
                break;
            }
            case RawInputKind.KeyDown or RawInputKind.KeyUp:
            {
                bool p = e.Kind == RawInputKind.KeyDown;
                int vk = KeySymToVk(e.KeySym);
                // A keysym of 0 or below maps to 0 and is dropped without posting anything.
                if (vk == 0) return;
                string name = e.KeyName;
                Post(() =>
                {
                    // Cached before KeyChanged because a new extra-key pill takes its text from
                    // ExtraKeyName when it is created, and a key with no name gets no pill. Only
                    // out-of-band codes (0x10000 and up) are cached; lower codes are named by the
                    // fixed table.
                    if (vk >= 0x10000 && name.Length > 0)
                        _extraKeyNames[vk] = name;
                    KeyChanged(vk, p);
                });
                break;
            }
        }
    }

    /// <summary>
    /// Diagram state is only touched inside these callbacks, on the UI thread. The event values are
    /// copied into locals before posting.
    /// </summary>
    private static void Post(Action a) => Avalonia.Threading.Dispatcher.UIThread.Post(a, DispatcherPriority.Input);

    /// <summary>
    /// Turns every lit part off, including the extra-key name pills.
    /// </summary>
    private void ClearAllActive()
    {
        foreach (var part in _mouseParts.Values)
            SetPartActive(part, false);
        foreach (var list in _keyParts.Values)
            foreach (var pill in list)
                SetPartActive(pill, false);
        // The keys are copied first because SetExtraKeyActive removes from _extraKeyPills, and
        // changing a dictionary while enumerating it throws.
        foreach (int vk in new List<int>(_extraKeyPills.Keys))
            SetExtraKeyActive(vk, false);
    }

    private void MouseButtonChanged(string button, bool pressed)
    {
        string key = RemapForwardToTilt && button == "X2" ? "TiltRight" : button;
        if (StickyMode)
        {
            if (!pressed) return;
            StickyLight(key);
            return;
        }
        if (_mouseParts.TryGetValue(key, out var part))
        {
            if (pressed)
            {
                // Sequence number for this press. The delayed off in the release branch compares
                // against it.
                _pressSeq[key] = ++_pressCounter;
                SetPartActive(part, true, MousePartLabels.GetValueOrDefault(key));
            }
            else
            {
                // The hold start is read here, before the code below drops it, so this order
                // matters. If no start is tracked (never seen pressed, or already force-released
                // by the stale sweep), the hold counts as MinLitMs and the part turns off at once.
                // Example: a release 200 ms after the press leaves the part lit for 550 ms more.
                long heldFor = _mouseHeldSince.TryGetValue(key, out long since)
                    ? Environment.TickCount64 - since
                    : MinLitMs;
                long wait = MinLitMs - heldFor;
                long seq = _pressSeq.GetValueOrDefault(key);
                if (wait <= 0)
                {
                    SetPartActive(part, false, MousePartLabels.GetValueOrDefault(key));
                }
                else
                {
                    // The delayed off only applies if no newer press of the same part came in and
                    // the part isn't held again. Without this check, a quick re-press inside the
                    // wait would be turned off while still held.
                    DispatcherTimer.RunOnce(() =>
                    {
                        if (_pressSeq.GetValueOrDefault(key) == seq && !_mouseHeldSince.ContainsKey(key))
                            SetPartActive(part, false, MousePartLabels.GetValueOrDefault(key));
                    }, TimeSpan.FromMilliseconds(wait));
                }
            }
        }
        // Held tracking uses the remapped key, so the release path and the stale sweep agree on
        // which part is lit. Sticky mode returns above, so sticky presses never reach the sweep.
        if (pressed)
            _mouseHeldSince[key] = Environment.TickCount64;
        else
            _mouseHeldSince.Remove(key);
        EnsureStaleSweep();
    }

    /// <summary>
    /// Starts (or restarts) a once-a-second sweep that force-releases mouse
    /// parts tracked as held for longer than <see cref="StaleHeldMs"/>.
    /// </summary>
    private void EnsureStaleSweep()
    {
        if (_staleSweep is not null)
        {
            // A sweep stopped on detach is restarted here rather than replaced with a second
            // timer.
            if (!_staleSweep.IsEnabled) _staleSweep.Start();
            return;
        }
        _staleSweep = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _staleSweep.Tick += (_, _) =>
        {
            if (_mouseHeldSince.Count == 0) return;
            long now = Environment.TickCount64;
            // Copied to a list because entries are removed inside the loop. A force-released part
            // has no hold start afterwards, so its late real release turns it off immediately.
            foreach (var (key, since) in _mouseHeldSince.ToList())
            {
                if (now - since <= StaleHeldMs) continue;
                _mouseHeldSince.Remove(key);
                if (_mouseParts.TryGetValue(key, out var part))
                    SetPartActive(part, false);
            }
        };
        _staleSweep.Start();
    }

    private void WheelOrTilt(string key)
    {
        if (StickyMode) { StickyLight(key); return; }
        Flash(key);
    }

    private void Flash(string partKey)
    {
        if (!_mouseParts.TryGetValue(partKey, out var part)) return;
        string label = MousePartLabels.GetValueOrDefault(partKey);
        SetPartActive(part, true, label);
        DispatcherTimer.RunOnce(() => SetPartActive(part, false, label), TimeSpan.FromMilliseconds(FlashMs));
    }

    private void KeyChanged(int vk, bool pressed)
    {
        // Keys have no minimum lit time: a pill is lit exactly while its key is down. In sticky
        // mode, releases are ignored.
        if (_keyParts.TryGetValue(vk, out var parts))
        {
            if (StickyMode)
            {
                if (!pressed) return;
                ClearAllActive();
                foreach (var p in parts)
                    SetPartActive(p, true, _keyLabels.GetValueOrDefault(p));
                return;
            }
            foreach (var p in parts)
                SetPartActive(p, pressed, _keyLabels.GetValueOrDefault(p));
            return;
        }
        if (StickyMode)
        {
            if (!pressed) return;
            ClearAllActive();
            SetExtraKeyActive(vk, true);
            return;
        }
        SetExtraKeyActive(vk, pressed);
    }

    /// <summary>
    /// Shows or hides a name pill in the top-left overlay for a key that has
    /// no pill in the keyboard diagram.
    /// </summary>
    private void SetExtraKeyActive(int vk, bool pressed)
    {
        if (!pressed)
        {
            if (_extraKeyPills.TryGetValue(vk, out var pill))
            {
                _extraKeysPanel.Children.Remove(pill);
                _extraKeyPills.Remove(vk);
            }
            return;
        }
        // A second press while the pill is shown adds nothing.
        if (_extraKeyPills.ContainsKey(vk)) return;
        string name = ExtraKeyName(vk);
        // A key with no name gets no pill.
        if (string.IsNullOrEmpty(name)) return;
        var p = new Border
        {
            Background = JumpLabelBg,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0),
            IsHitTestVisible = false,
            Child = new TextBlock { Text = name, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeight.Bold },
        };
        _extraKeysPanel.Children.Add(p);
        _extraKeyPills[vk] = p;
    }

    /// <summary>
    /// Names keys that have no pill in the diagram. Example: vk 99 gives "Num 3". Codes not in the
    /// table use the name cached from the X key name, or "" if none was seen.
    /// </summary>
    private string ExtraKeyName(int vk) => vk switch
    {
        >= 96 and <= 105 => "Num " + (vk - 96),
        106 => "Num *",
        107 => "Num +",
        109 => "Num -",
        110 => "Num .",
        111 => "Num /",
        19 => "Pause",
        144 => "NumLock",
        145 => "ScrLk",
        33 => "PgUp",
        34 => "PgDn",
        35 => "End",
        36 => "Home",
        44 => "PrtScr",
        45 => "Ins",
        46 => "Del",
        _ => _extraKeyNames.TryGetValue(vk, out var n) ? n : "",
    };

    /// <summary>
    /// X keysym → the diagram's VK conventions (diagram pill hit-testing,
    /// extra-key names). Keysym symbol values are fixed public constants from
    /// keysymdef.h.
    /// </summary>
    internal static int KeySymToVk(long sym)
    {
        if (sym <= 0) return 0;
        // Lowercase letters fold onto the uppercase codes, so a and A light the same pill.
        // Example: 0x61 becomes 65.
        if (sym >= 0x61 && sym <= 0x7A) return (int)(sym - 0x20);   // a-z → VK_A..Z
        if (sym >= 0x41 && sym <= 0x5A) return (int)sym;
        if (sym >= 0x30 && sym <= 0x39) return (int)sym;
        // Twelve consecutive keysyms map to 112..123. Example: 0xFFC0 becomes 114, the F3 pill.
        if (sym >= 0xFFBE && sym <= 0xFFC9) return (int)(112 + (sym - 0xFFBE)); // XK_F1..F12
        // These map to 96..105, which no diagram pill covers, so they show as "Num n" extra-key
        // pills.
        if (sym >= 0xFFB0 && sym <= 0xFFB9) return (int)(96 + (sym - 0xFFB0));  // XK_KP_0..9
        // KP_Enter shares 13 with Return and lights the main Enter pill. Meta and Alt share codes
        // per side. In the fallback, a keysym of 0x1234 becomes 0x11234; the Math.Min keeps the
        // cast to int from wrapping for very large keysyms.
        return sym switch
        {
            0x20 => 32,
            0x27 => 222,
            0x2C => 188,
            0x2D => 189,
            0x2E => 190,
            0x2F => 191,
            0x3B => 186,
            0x3D => 187,
            0x5B => 219,
            0x5C => 220,
            0x5D => 221,
            0x60 => 192,
            0xFE03 => 165,   // ISO_Level3_Shift (AltGr) → right Alt
            0xFE20 => 9,     // ISO_Left_Tab
            0xFF08 => 8,     // BackSpace
            0xFF09 => 9,     // Tab
            0xFF0D => 13,    // Return
            0xFF13 => 19,    // Pause
            0xFF14 => 145,   // Scroll_Lock
            0xFF1B => 27,    // Escape
            0xFF50 => 36,    // Home
            0xFF51 => 37,    // Left
            0xFF52 => 38,    // Up
            0xFF53 => 39,    // Right
            0xFF54 => 40,    // Down
            0xFF55 => 33,    // Page Up
            0xFF56 => 34,    // Page Down
            0xFF57 => 35,    // End
            0xFF61 => 44,    // Print
            0xFF63 => 45,    // Insert
            0xFF67 => 93,    // Menu
            0xFF7F => 144,   // Num_Lock
            0xFF8D => 13,    // KP_Enter
            0xFF95 => 103,   // KP_Home → Numpad 7
            0xFF96 => 100,   // KP_Left → Numpad 4
            0xFF97 => 104,   // KP_Up → Numpad 8
            0xFF98 => 102,   // KP_Right → Numpad 6
            0xFF99 => 98,    // KP_Down → Numpad 2
            0xFF9A => 105,   // KP_Prior → Numpad 9
            0xFF9B => 99,    // KP_Next → Numpad 3
            0xFF9C => 97,    // KP_End → Numpad 1
            0xFF9D => 101,   // KP_Begin → Numpad 5
            0xFF9E => 96,    // KP_Insert → Numpad 0
            0xFF9F => 110,   // KP_Delete → Num .
            0xFFAA => 106,   // KP_Multiply
            0xFFAB => 107,   // KP_Add
            0xFFAD => 109,   // KP_Subtract
            0xFFAE => 110,   // KP_Decimal
            0xFFAF => 111,   // KP_Divide
            0xFFE1 => 160,   // Shift_L
            0xFFE2 => 161,   // Shift_R
            0xFFE3 => 162,   // Control_L
            0xFFE4 => 163,   // Control_R
            0xFFE5 => 20,    // Caps_Lock
            0xFFE7 => 164,   // Meta_L
            0xFFE8 => 165,   // Meta_R
            0xFFE9 => 164,   // Alt_L
            0xFFEA => 165,   // Alt_R
            0xFFEB => 91,    // Super_L
            0xFFEC => 92,    // Super_R
            0xFFFF => 46,    // Delete
            // Anything else gets an out-of-band code from 0x10000 up, named at
            // runtime from the X key name.
            _ => (int)Math.Min(int.MaxValue, 0x10000 + sym),
        };
    }

    /// <summary>
    /// Lights up the diagram part(s) for <paramref name="sc"/>: a mouse button,
    /// a wheel or tilt direction, every step of a mouse chord, or a key.
    /// </summary>
    public void HighlightBinding(InputVizBinding sc)
    {
        void LightMouse(string? key)
        {
            if (!string.IsNullOrEmpty(key) && _mouseParts.TryGetValue(key, out var part))
                SetPartActive(part, true, MousePartLabels.GetValueOrDefault(key));
        }

        // This adds to whatever is already lit and schedules no turn-off. ShowOnlyBinding clears
        // first.
        switch (sc.Type)
        {
            case InputVizGestureType.MouseButton:
                LightMouse(MouseKey(sc.PrimaryKey));
                break;
            case InputVizGestureType.MouseWheel:
                // PrimaryKey 1 marks a horizontal wheel, shown as tilt. A direction above zero is
                // right or up; zero or below is left or down.
                LightMouse(sc.PrimaryKey == 1 ? (sc.WheelDirection > 0 ? "TiltRight" : "TiltLeft")
                    : (sc.WheelDirection > 0 ? "WheelUp" : "WheelDown"));
                break;
            case InputVizGestureType.MouseChord:
                foreach (var step in sc.ChordSequence)
                    LightMouse(MouseKey(step));
                break;
            case InputVizGestureType.KeyboardCombo:
                // Only PrimaryKey is lit. A code with no diagram pill goes to the extra-key
                // overlay, named from the binding's KeyName when it is out-of-band.
                if (_keyParts.TryGetValue(sc.PrimaryKey, out var parts))
                {
                    foreach (var p in parts)
                        SetPartActive(p, true, _keyLabels.GetValueOrDefault(p));
                }
                else
                {
                    if (sc.PrimaryKey >= 0x10000 && sc.KeyName.Length > 0)
                        _extraKeyNames[sc.PrimaryKey] = sc.KeyName;
                    SetExtraKeyActive(sc.PrimaryKey, true);
                }
                break;
        }

        // Binding codes follow their own numbering, not the X button numbers used in OnRawInput:
        // here 2 is Right and 4 is Middle. Unknown codes give "", which LightMouse skips.
        static string MouseKey(int vk) => vk switch
        {
            1 => "Left",
            2 => "Right",
            4 => "Middle",
            5 => "X1",
            6 => "X2",
            _ => "",
        };
    }

    /// <summary>
    /// Like <see cref="HighlightBinding"/>, but clears every other lit part
    /// first, so only the given binding is shown.
    /// </summary>
    public void ShowOnlyBinding(InputVizBinding sc)
    {
        ClearAllActive();
        HighlightBinding(sc);
    }

    public void StopLiveInput()
    {
        _liveInputStopped = true;
        X11RawKeys.RawInput -= OnRawInput;
    }
    /// <summary>The floater's default spot: directly below the panel,
    /// gapped off its bottom edge by <see cref="FloaterGap"/>.</summary>
    public static Point DefaultOffset(double floaterHeight) => new(0, floaterHeight + FloaterGap);

    /// <summary>Floater height last positioned for.</summary>
    private static double _lastFloaterHeight = double.NaN;

    /// <summary>
    /// Re-snaps a custom-anchored floater to <see cref="DefaultOffset"/> for
    /// the given height, but only if it still sits at the default spot for
    /// this height or for the height last positioned for.
    /// </summary>
    public static void KeepDefaultPlacement(PanelHost host, double floaterHeight)
    {
        if (host.Type != "InputViz" || host.Anchor != AnchorEdge.Custom) return;
        if (!double.IsFinite(floaterHeight) || floaterHeight <= 0) return;
        var stored = host.CustomOffset;
        // Example: if the last height was 100, the default Y is 102. On a new height of 120, a
        // stored Y of 102 still counts as default and is moved to 122. A moved floater (X ≠ 0, or
        // Y off by 0.5 or more) is left where it is. On the first call the last height is NaN, so
        // only the current height matches.
        bool atDefault = stored.X == 0
            && (Math.Abs(stored.Y - (floaterHeight + FloaterGap)) < 0.5
                || double.IsFinite(_lastFloaterHeight) && Math.Abs(stored.Y - (_lastFloaterHeight + FloaterGap)) < 0.5);
        // The height is recorded even when not snapping, so the next call compares against it. It
        // is static, shared by all floaters in the process.
        _lastFloaterHeight = floaterHeight;
        if (!atDefault) return;
        host.CustomOffset = DefaultOffset(floaterHeight);
    }

    public IEnumerable<MenuItem> BuildContextMenuItems()
    {
        var mouseItem = new MenuItem { Header = "Show Mouse", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _config.InputVizShowMouse };
        mouseItem.Click += (_, _) =>
        {
            _config.InputVizShowMouse = !_config.InputVizShowMouse;
            _mouseHost.IsVisible = _config.InputVizShowMouse;
            SaveConfig();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };
        yield return mouseItem;

        var keyboardItem = new MenuItem { Header = "Show Keyboard", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _config.InputVizShowKeyboard };
        keyboardItem.Click += (_, _) =>
        {
            _config.InputVizShowKeyboard = !_config.InputVizShowKeyboard;
            _keyboardHost.IsVisible = _config.InputVizShowKeyboard;
            SaveConfig();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };
        yield return keyboardItem;

        var resetZoom = new MenuItem { Header = "Reset Zoom" };
        resetZoom.Click += (_, _) =>
        {
            // A zoom of 1 means fit-to-panel with no extra zoom.
            _config.InputVizScale = 1;
            UpdateScale();
            SaveConfig();
        };
        yield return resetZoom;

        yield return BuildOpacityMenuItem();
    }

    private MenuItem BuildOpacityMenuItem()
    {
        var row = new Grid { Width = 160, Height = 24, ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Value is set before the handler is attached, so building the menu doesn't save anything.
        var slider = new Slider
        {
            Minimum = 10,
            Maximum = 100,
            Value = _config.InputVizOpacity * 100,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        var opLabel = new TextBlock
        {
            Text = $"{(int)slider.Value}%",
            Width = 35,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
        };
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            // The slider runs 10–100 in steps of 5, which maps to opacity 0.1–1.0.
            _config.InputVizOpacity = slider.Value / 100.0;
            Opacity = _config.InputVizOpacity;
            opLabel.Text = $"{(int)slider.Value}%";
            SaveConfig();
        };
        Grid.SetColumn(slider, 0);
        Grid.SetColumn(opLabel, 1);
        row.Children.Add(slider);
        row.Children.Add(opLabel);
        return new MenuItem { Header = row };
    }
}
