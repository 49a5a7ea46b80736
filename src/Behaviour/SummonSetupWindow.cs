// First-run + Settings-invoked window that RECORDS the user's
// own summon gesture. Covers everything the watcher can see: side mouse buttons (left, middle and
// right clicks and plain wheel scrolling are excluded), double-tapping a key, and modifier+key hotkeys (including super-only).

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Layouts;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Borderless, always-on-top dialog that listens to global raw input while open and turns the first
/// recognised key, key combo or mouse button into a candidate gesture; Accept writes that candidate
/// into exactly one of the three summon settings, Cancel keeps the existing ones, and both mark
/// setup as completed.
/// </summary>
public sealed class SummonSetupWindow : Window
{
    // Mouse summon is disabled while recording so the gesture cannot open CymeRex and steal focus.
    public static bool IsRecording { get; private set; }

    static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(200, 200, 200));
    static readonly IBrush Faint = new SolidColorBrush(Color.FromRgb(136, 136, 136));
    static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(255, 176, 64));

    /// <summary>
    /// Shared settings object; DoAccept and DoCancel change it and save it in place.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly bool _isFirstRun;
    /// <summary>
    /// Called when the user repeats the current candidate, so the gesture can be tried live;
    /// exceptions from it are swallowed in Process.
    /// </summary>
    private readonly System.Action _flashOpen;
    private readonly global::Avalonia.Controls.TextBlock _pickedText;
    private readonly global::Avalonia.Controls.TextBlock _hint;
    // The latest recognised gesture. Pressing the combo again (CymeRex pops open) is what "tries it out";
    // Accept commits it. A changed gesture replaces it.
    private Candidate? _candidate;
    /// <summary>
    /// Together with _lastTick this detects one physical press being delivered twice; it is updated
    /// on every accepted event, including test repeats.
    /// </summary>
    private Candidate? _lastProcessed;
    private long _lastTick;
    /// <summary>
    /// Live held state of the modifier keys, updated on both press and release in Handle; they only
    /// affect which Kind a later non-modifier key becomes.
    /// </summary>
    private bool _ctrl, _alt, _shift, _super;
    /// <summary>
    /// Set by whichever of Accept or Cancel runs first, so Enter followed by a button click, or
    /// Accept then Escape, cannot save or close twice.
    /// </summary>
    private bool _done;

    private enum Kind { Button, DoubleTap, Hotkey }
    /// <summary>
    /// Button is only meaningful for Kind.Button (0 otherwise) and Key is "" for buttons, so Same
    /// compares all four fields without a per-kind case.
    /// </summary>
    private sealed record Candidate(Kind Kind, int Button, string Key, X11Hotkey.Mod Mods)
    {
        public override string ToString() => Kind switch
        {
            Kind.Button => SummonGestures.ButtonLabel(Button),
            Kind.DoubleTap => $"Double-tap {SummonGestures.KeyLabel(Key)}",
            _ => SummonGestures.DescribeHotkey(SummonGestures.FormatHotkey(Key, Mods)),
        };
        public bool Same(Candidate o) => Kind == o.Kind && Button == o.Button && Key == o.Key && Mods == o.Mods;
    }

    public SummonSetupWindow(AppSettings settings, bool isFirstRun, System.Action flashOpen)
    {
        _settings = settings;
        _isFirstRun = isFirstRun;
        _flashOpen = flashOpen;

        Title = "CymeRex - how to open CymeRex";
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Default size used only if PositionOnCursorMonitor throws, because its empty catch leaves
        // these values in place.
        Width = 420;
        Height = 600;
        // Kept invisible until Opened has moved it to the pointer's monitor, so it never shows at
        // an unpositioned spot first.
        Opacity = 0;

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = isFirstRun ? "Welcome — how do you want to open CymeRex?" : "Set how to open CymeRex",
            FontWeight = FontWeight.Bold, FontSize = 15, Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap,
        });
        info.Children.Add(new TextBlock
        {
            Text = "Press the key or click you want to use — it lights up below. Press it again to test (CymeRex "
                 + "pops open for a second). Then Accept and Apply.",
            FontSize = 11, Foreground = Muted, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap,
        });
        _pickedText = new TextBlock
        {
            Text = "Waiting for your gesture…",
            FontSize = 13, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A)),
        };
        info.Children.Add(_pickedText);
        root.Children.Add(info);

        var visualizer = new global::ZaldeDor.Panels.InputVisualizerContent { StickyMode = true };
        var vizWrap = new Border
        {
            Child = visualizer, Background = new SolidColorBrush(Color.FromRgb(20, 20, 32)),
            CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetRow(vizWrap, 1);
        root.Children.Add(vizWrap);

        var bottom = new StackPanel();
        _hint = new TextBlock
        {
            Text = "Tip: your left/right/middle mouse clicks and plain wheel scrolling can't be used (they're needed "
                 + "for everyday clicking and scrolling) — try a side button, the wheel tilt, or a key combo.",
            FontSize = 9, Foreground = Faint, Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        };
        bottom.Children.Add(_hint);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = MakeButton("Cancel", Color.FromRgb(42, 42, 64), Color.FromRgb(61, 61, 92), false);
        cancel.Click += (_, _) => DoCancel();
        var accept = MakeButton("Accept and Apply", Color.FromRgb(46, 125, 50), Color.FromRgb(61, 92, 61), true);
        accept.Margin = new Thickness(8, 0, 0, 0);
        accept.Click += (_, _) => DoAccept();
        row.Children.Add(cancel);
        row.Children.Add(accept);
        bottom.Children.Add(row);
        Grid.SetRow(bottom, 2);
        root.Children.Add(bottom);

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 46)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(18),
            BorderBrush = new SolidColorBrush(Color.FromRgb(61, 61, 92)), BorderThickness = new Thickness(1.5),
            Child = root,
        };

        Opened += (_, _) =>
        {
            PositionOnCursorMonitor();
            // Recording starts only once the window is open, and Closed undoes both the flag and
            // the subscription, so mouse summon resumes however the window is closed.
            IsRecording = true;
            X11RawKeys.RawInput += OnRaw;
            // Subscribe before ensuring the observer runs, so the first raw event it produces
            // already reaches OnRaw.
            X11RawKeys.EnsureObserver();
            Opacity = 1;
        };
        Closed += (_, _) =>
        {
            X11RawKeys.RawInput -= OnRaw;
            IsRecording = false;
        };
        KeyDown += (_, e) =>
        {
            // These keys only arrive here when the dialog has focus; Handle drops them from the
            // global stream so they act as Cancel and Accept and never become a gesture.
            if (e.Key == Key.Escape) { DoCancel(); e.Handled = true; }
            else if (e.Key == Key.Enter) { DoAccept(); e.Handled = true; }
        };
    }

    static Button MakeButton(string text, Color bg, Color border, bool bold) => new()
    {
        Content = text,
        Background = new SolidColorBrush(bg), BorderBrush = new SolidColorBrush(border),
        BorderThickness = new Thickness(1), Foreground = Brushes.White,
        Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
        Padding = new Thickness(13, 6), FontSize = 11,
        FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
    };

    /// <summary>First run only: offer the choice once.</summary>
    public static void ShowFirstRunIfNeeded(AppSettings s, System.Action flashOpen)
    {
        // Returns early when setup was already accepted or cancelled once, because both paths save
        // SummonSetupCompleted, or when the feature gate is closed.
        if (s.SummonSetupCompleted || !FeatureGate.IsAvailable(Feature.SummonSetup))
        {
            return;
        }
        try
        {
            new SummonSetupWindow(s, isFirstRun: true, flashOpen).Show();
        }
        catch (System.Exception ex)
        {
            // Construction or Show failures are logged and swallowed so a broken dialog does not
            // stop the caller.
            System.Console.WriteLine("[summon-setup] " + ex.Message);
        }
    }

    private void DoAccept()
    {
        if (_done)
        {
            return;
        }
        // Accept with nothing picked turns the hint orange and leaves the window open instead of
        // saving.
        if (_candidate == null)
        {
            _hint.Text = "Press the key or click you want first — then Accept and Apply.";
            _hint.Foreground = Warn;
            return;
        }
        // Only the setting for the candidate's kind is overwritten; the other two summon settings
        // keep their values. A hotkey is stored as the string from FormatHotkey, a button as its
        // raw code, and a double-tap as the key name.
        switch (_candidate.Kind)
        {
            case Kind.Button:
                _settings.SummonMouseButton = _candidate.Button;
                AppSettings.NotifyChanged(nameof(AppSettings.SummonMouseButton));
                break;
            case Kind.DoubleTap:
                _settings.SummonDoubleTapKey = _candidate.Key;
                AppSettings.NotifyChanged(nameof(AppSettings.SummonDoubleTapKey));
                break;
            default:
                _settings.SummonHotkey = SummonGestures.FormatHotkey(_candidate.Key, _candidate.Mods);
                AppSettings.NotifyChanged(nameof(AppSettings.SummonHotkey));
                break;
        }
        _done = true;
        // Marked completed before saving so the first-run dialog is not offered again.
        _settings.SummonSetupCompleted = true;
        _settings.Save();
        LayoutToast.Show("CymeRex is ready", $"CymeRex will now open when you: {_candidate}", 3000);
        Close();
    }

    private void DoCancel()
    {
        if (_done)
        {
            return;
        }
        _done = true;
        // Cancel also counts as completed: the user keeps the current gestures and is not asked
        // again at the next start.
        _settings.SummonSetupCompleted = true;
        _settings.Save();
        if (_isFirstRun)
        {
            LayoutToast.Show("CymeRex keeps its ready-made gestures",
                "To open CymeRex: " + SummonGestures.DescribeAll(_settings) + ". "
                + "Pick your own gesture anytime: Settings › Inputs › \"Set how to open CymeRex...\"", 3000);
        }
        Close();
    }

    /// <summary>
    /// Raw events are marshalled onto the UI thread with Post because Handle and Process update
    /// TextBlocks.
    /// </summary>
    private void OnRaw(RawInputEvent e) => Dispatcher.UIThread.Post(() => Handle(e));

    private void Handle(RawInputEvent e)
    {
        // Posted events can still be queued after the window closes or is hidden, even though
        // Closed has unsubscribed; they are ignored here.
        if (!IsVisible)
        {
            return;
        }
        switch (e.Kind)
        {
            case RawInputKind.KeyDown:
            case RawInputKind.KeyUp:
            {
                bool down = e.Kind == RawInputKind.KeyDown;
                switch (e.KeyName)
                {
                    // A modifier press or release only updates the held state and returns, so a
                    // modifier alone never becomes a candidate.
                    case "Control_L" or "Control_R": _ctrl = down; return;
                    // Meta and ISO_Level3_Shift are treated as Alt for hotkey purposes.
                    case "Alt_L" or "Alt_R" or "Meta_L" or "Meta_R" or "ISO_Level3_Shift": _alt = down; return;
                    case "Shift_L" or "Shift_R": _shift = down; return;
                    case "Super_L" or "Super_R" or "Hyper_L" or "Hyper_R": _super = down; return;
                }
                // Only key presses with a name go on to make a candidate; releases were needed
                // above just to clear modifier flags.
                if (!down || string.IsNullOrEmpty(e.KeyName))
                {
                    return;
                }
                // Escape/Enter are driven by the dialog's own KeyDown (Cancel / Accept) — don't let the
                // global grab also "pick" them as a gesture when those keys are the only thing pressed.
                if (e.KeyName is "Escape" or "Return" or "KP_Enter")
                {
                    return;
                }
                // Shift alone does not turn a key into a hotkey: Shift+A becomes a double-tap
                // candidate for that key, while Ctrl+Shift+A becomes a hotkey with both Ctrl and
                // Shift.
                if (_ctrl || _alt || _super)
                {
                    var mods = X11Hotkey.Mod.None;
                    if (_ctrl) mods |= X11Hotkey.Mod.Ctrl;
                    if (_alt) mods |= X11Hotkey.Mod.Alt;
                    if (_shift) mods |= X11Hotkey.Mod.Shift;
                    if (_super) mods |= X11Hotkey.Mod.Super;
                    Process(new Candidate(Kind.Hotkey, 0, e.KeyName, mods));
                }
                else
                {
                    Process(new Candidate(Kind.DoubleTap, 0, e.KeyName, X11Hotkey.Mod.None));
                }
                return;
            }
            case RawInputKind.ButtonDown:
            // Standard X11 numbering: 1 left, 2 middle, 3 right. These are rejected with a message
            // and no candidate is recorded.
            if (e.Code is 1 or 3 or 2)
            {
                ShowClickRejected(e.Code == 1 ? "Left" : e.Code == 3 ? "Right" : "Middle");
                break;
            }
            // Buttons 4 and 5 are vertical wheel steps in X11; other codes, such as side buttons
            // or wheel tilt, fall through to become a Button candidate.
            if (e.Code is 4 or 5)
            {
                _hint.Text = "Plain wheel scrolling can't open CymeRex (you scroll all day!) — try the wheel tilt, a mouse side button, or a key.";
                _hint.Foreground = Warn;
                break;
            }
            Process(new Candidate(Kind.Button, e.Code, "", X11Hotkey.Mod.None));
            return;
        }
    }

    /// <summary>One handler for a recognised gesture. The first press selects it and shows it; a DIFFERENT
    /// key or gesture replaces it; pressing the SAME gesture again is the "test" — it re-summons. The same
    /// event arriving twice within 150 ms is ignored.</summary>
    private void Process(Candidate c)
    {
        // Example: a candidate arrives at tick 1000 and the same one again at 1080; 80 is under
        // 150, so the second is dropped. If it arrives again at 1200, 200 is past the window, so
        // it is processed, and because it matches _candidate it triggers the test flash.
        long now = Environment.TickCount64;
        // The same press can arrive twice in quick succession.
        if (_lastProcessed != null && c.Same(_lastProcessed) && now - _lastTick < 150)
        {
            return;
        }
        _lastProcessed = c;
        _lastTick = now;

        // A repeat of the current candidate only runs the test and leaves the selection and text
        // unchanged; any different candidate replaces it below.
        if (_candidate != null && c.Same(_candidate))
        {
            try
            {
                _flashOpen?.Invoke();
            }
            catch
            {
            }
            return;
        }
        _candidate = c;
        _pickedText.Text = "You picked:  " + c;
        _hint.Text = "Press it again to test — CymeRex will pop open. Then Accept and Apply, or press something else to change it.";
        _hint.Foreground = Faint;
    }

    private void ShowClickRejected(string which)
    {
        // Left clicks on the dialog's own Accept and Cancel buttons also reach the global stream,
        // so no warning is shown while the pointer is over this window.
        if (IsPointerOverThis())
        {
            return;
        }
        _hint.Text = $"Your {which} mouse click can't be part of opening CymeRex (you click all day!) — " +
                     "try a side button, the wheel tilt, or a key combo.";
        _hint.Foreground = Warn;
    }

    private bool IsPointerOverThis()
    {
        var ptr = X11Behaviour.PointerPosition();
        if (ptr == null)
        {
            return false;
        }
        // Position is in device pixels but Bounds is in scaled units, so the size is multiplied by
        // RenderScaling. Example: at Position (1270, 151) with width 640 and scale 1, x from 1270
        // to 1909 counts as inside.
        var scale = RenderScaling;
        var pos = Position;
        int x = ptr.Value.Item1;
        int y = ptr.Value.Item2;
        return x >= pos.X && x < pos.X + Bounds.Width * scale && y >= pos.Y && y < pos.Y + Bounds.Height * scale;
    }

    private void PositionOnCursorMonitor()
    {
        try
        {
            // If the pointer cannot be read, the monitor at the origin is used.
            var p = X11Behaviour.PointerPosition() ?? (0, 0);
            var r = X11Behaviour.MonitorAt(p.Item1, p.Item2, null).Item2;
            double scale = RenderScaling;
            // Monitor size is divided by the scale to get window units. Example: 1920x1080 at
            // scale 1 gives w = max(360, 640) = 640 and h = min(1060, max(420, 777.6)) = 777.6.
            double monW = r.Width / scale, monH = r.Height / scale;
            double w = Math.Max(360, monW / 3.0);
            // Taller — the full-size Inputs panel needs room under it to test a gesture.
            double h = Math.Min(monH - 20, Math.Max(420, monH * 0.72));
            Width = w; Height = h;
            // Right-aligned with a 10-unit gap and vertically centred, converted back to pixels.
            // With the example above, x = r.Right - 650 and y = r.Y + (int)151.2 = r.Y + 151; at
            // scale 2 the horizontal offset becomes 1300 pixels.
            Position = new PixelPoint(r.Right - (int)((w + 10) * scale), r.Y + (int)(((monH - h) / 2) * scale));
        }
        catch
        {
        }
    }
}
