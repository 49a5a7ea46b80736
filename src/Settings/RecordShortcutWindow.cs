using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldeDor.Bindings;
using ZaldeDor.Platform;

namespace ZaldeDor.Settings;

/// <summary>
/// Capture-one-shortcut modal. Opened from a single shortcut's ADD button,
/// so one capture is exactly one binding.
///
/// Press anything while it's open — a key combo, a mouse button, or a
/// wheel/tilt — and that becomes the shortcut.
///
/// Capture watches the global input feed while open (GlobalShortcuts.Recording / Observed),
/// with Avalonia key events as a fallback when the feed isn't usable.
/// CHORDS: buttons are observed from the outside while recording: hold a
/// button or two and press another, then release — the set held at the
/// moment of the last release is what gets recorded, in first-down order
/// (hold side11+side12, click side10 -> [11,12,10]). Modifier keys can't be
/// part of a chord; they are applied as modifiers of the gesture instead.
///
/// Returns null if cancelled.
/// </summary>
public sealed class RecordShortcutWindow : Window
{
    public CustomShortcut? RecordedShortcut { get; private set; }

    private readonly KeybindConflicts _conflicts;
    private readonly string _excludeId;
    private readonly TextBlock _status;
    private readonly Button _accept;
    private int _held; // buttons currently down
    private readonly List<int> _chord = new(); // distinct buttons, first-down order
    private (bool Ctrl, bool Alt, bool Shift, bool Super) _modsAtGesture;
    private bool _usingFeed;

    public static async Task<CustomShortcut?> RecordAsync(
        Window owner, KeybindConflicts conflicts, string excludeId)
    {
        var w = new RecordShortcutWindow(conflicts, excludeId);
        await w.ShowDialog(owner);
        return w._accept.IsVisible ? null : w.RecordedShortcut;
    }

    private static IBrush B(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));
    private RecordShortcutWindow(KeybindConflicts conflicts, string excludeId)
    {
        _conflicts = conflicts;
        _excludeId = excludeId;
        Title = "Record Shortcut"; Width = 420; Height = 270; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = B(30, 30, 30); Foreground = Brushes.White; RequestedThemeVariant = ThemeVariant.Dark;

        var root = new Grid { Margin = new Thickness(20), RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var info = new TextBlock
        {
            Text = "Do ONE of these to record it:",
            FontSize = 15, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = B(204, 204, 204), FontSize = 11,
            LineHeight = 19, VerticalAlignment = VerticalAlignment.Center,
            Inlines = new Avalonia.Controls.Documents.InlineCollection
            {
                new Avalonia.Controls.Documents.Run("1.  Press a key or combo  (e.g. Ctrl + Shift + K)"),
                new Avalonia.Controls.Documents.LineBreak(),
                new Avalonia.Controls.Documents.Run("2.  Click a mouse button  (Middle, Back, or Forward)"),
                new Avalonia.Controls.Documents.LineBreak(),
                new Avalonia.Controls.Documents.Run("3.  Tilt or scroll the wheel"),
                new Avalonia.Controls.Documents.LineBreak(),
                new Avalonia.Controls.Documents.Run("4.  Hold buttons together, then release  (e.g. hold Right, press Middle)"),
                new Avalonia.Controls.Documents.LineBreak(),
                new Avalonia.Controls.Documents.LineBreak(),
                new Avalonia.Controls.Documents.Run("Tip: hold Ctrl/Alt/Shift/Super during a mouse gesture to include it — that also unlocks plain Left/Right click.") { Foreground = B(153, 153, 153) },
            }
        };

        var cancel = new Button
        {
            Content = "Cancel", Width = 100, Background = B(51, 51, 51), Foreground = Brushes.White,
            BorderBrush = B(85, 85, 85), BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        cancel.Click += (_, _) => { RecordedShortcut = null; Close(); };

        _accept = new Button
        {
            Content = "Accept Anyway", Width = 120, Margin = new Thickness(8, 0, 0, 0),
            IsVisible = false,
            Background = B(51, 51, 51), Foreground = Brushes.White,
            BorderBrush = B(85, 85, 85), BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _accept.Click += (_, _) => { _accept.IsVisible = false; Close(); };

        var bp = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { cancel, _accept },
        };

        Grid.SetRow(info, 0); Grid.SetRow(_status, 1); Grid.SetRow(bp, 2);
        root.Children.Add(info); root.Children.Add(_status); root.Children.Add(bp);
        Content = root;

        // Recording is turned on before the feed is ensured and the handler is attached;
        // _usingFeed decides whether the key-event fallback below is used at all.
        Opened += (_, _) => { GlobalShortcuts.Recording = true; _usingFeed = GlobalShortcuts.EnsureFeed(); GlobalShortcuts.Observed += OnObserved; };
        // Unsubscribing here stops a closed window from receiving feed events.
        Closed += (_, _) => { GlobalShortcuts.Recording = false; GlobalShortcuts.Observed -= OnObserved; };
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Every key is marked handled so Enter, Escape or Tab cannot trigger the dialog's
            // buttons or move focus while recording.
            e.Handled = true;
            if (_usingFeed || RecordedShortcut != null)
                return; // the global feed is the single source of truth while recording
            // Without the feed, plain Escape cancels; Escape with a modifier is recorded as a
            // combo.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None) { Close(); return; }
            string? keysym = KeysymFor(e.Key);
            // Modifier-only and unmapped keys are skipped and recording continues.
            if (keysym == null) return;
            var m = e.KeyModifiers;
            RecordKey(keysym, (
                Ctrl: m.HasFlag(KeyModifiers.Control),
                Alt: m.HasFlag(KeyModifiers.Alt),
                Shift: m.HasFlag(KeyModifiers.Shift),
                Super: m.HasFlag(KeyModifiers.Meta)));
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void OnObserved(RawInputEvent e, (bool Ctrl, bool Alt, bool Shift, bool Super) mods)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Feed events are posted to the UI thread, so several may queue after the first
            // recording; this guard makes the first recorded gesture final and drops the rest.
            if (RecordedShortcut != null)
                return;
            switch (e.Kind)
            {
                case RawInputKind.KeyDown:
                    // An empty key name is treated like a bare modifier and ignored.
                    if (GlobalShortcuts.IsModifierKey(e.KeyName) || e.KeyName.Length == 0)
                        return; // a bare modifier is never a recordable binding
                    RecordKey(e.KeyName, mods);
                    break;
                case RawInputKind.ButtonDown:
                    // Codes 4 through 7 are wheel and tilt, which arrive as a single press with no
                    // matching hold, so they skip the chord tracking and never touch _held.
                    if (e.Code is >= 4 and <= 7)
                    {
                        // Wheel gesture = press+release as one event — record it outright.
                        _modsAtGesture = mods;
                        RecordedShortcut = new CustomShortcut
                        {
                            Type = ShortcutType.MouseWheel,
                            PrimaryKey = e.Code >= 6 ? 1 : 0,
                            WheelDirection = e.Code == 4 || e.Code == 7 ? 1 : -1,
                        };
                        ApplyMods(RecordedShortcut);
                        CheckAndShowConflictOrFinish();
                    }
                    else
                    {
                        // Chord phase: the held set only grows here (release
                        // order before the last release doesn't matter). The
                        // gesture is recorded when the LAST button releases.
                        _held++;
                        // Modifiers are taken from the latest button press, so a modifier pressed
                        // or released partway through a chord changes what gets recorded.
                        _modsAtGesture = mods;
                        // A button pressed twice during one hold appears once in the chord, but
                        // _held still counts both presses.
                        if (!_chord.Contains(e.Code))
                            _chord.Add(e.Code);
                        // Setting Inlines to null clears the numbered instructions; otherwise the
                        // Text assignment would not replace the runs shown at start.
                        _status.Inlines = null; // plain text again for the chord readout
                        _status.Text = $"Holding: {ModPrefixText()}" + string.Join(" + ", _chord.Select(ChordName))
                            + (_chord.Count == 1 ? "  (hold and press another button to chord, or release to record)" : "  (release to record)");
                    }
                    break;
                case RawInputKind.ButtonUp:
                    // Wheel and tilt releases are ignored because their presses never incremented
                    // _held.
                    if (e.Code is < 4 or > 7)
                    {
                        // Clamped at zero so a release whose press came before the window opened
                        // cannot drive the count negative and finish a later chord too early.
                        _held = Math.Max(0, _held - 1);
                        // Record only when every button is up.
                        if (_held <= 0 && _chord.Count > 0)
                            FinishChord();
                    }
                    break;
            }
        });
    }

    private void RecordKey(string keysym, (bool Ctrl, bool Alt, bool Shift, bool Super) mods)
    {
        _modsAtGesture = mods;
        RecordedShortcut = new CustomShortcut { Type = ShortcutType.KeyboardCombo, Key = keysym };
        ApplyMods(RecordedShortcut);
        CheckAndShowConflictOrFinish();
    }

    /// <summary>Readable names for the recordable buttons (BUTTON numbering:
    /// 4/5 = wheel up/down, 6/7 = tilt, 8+ = Button n).</summary>
    private static string ChordName(int b) => b switch
    {
        1 => "Left", 2 => "Middle", 3 => "Right", 8 => "Back (X1)", 9 => "Forward (X2)",
        _ when b >= 10 => $"XButton{b - 7} (Mouse {b - 4})",
        _ => $"Button {b}",
    };

    /// <summary>"Ctrl + Alt" style prefix for mods currently held, or "".</summary>
    private string ModPrefixText()
    {
        var parts = new List<string>();
        if (_modsAtGesture.Ctrl) parts.Add("Ctrl");
        if (_modsAtGesture.Alt) parts.Add("Alt");
        if (_modsAtGesture.Shift) parts.Add("Shift");
        if (_modsAtGesture.Super) parts.Add("Super");
        // Example: Ctrl and Shift held gives "Ctrl + Shift + ", so the button names can follow
        // directly.
        return parts.Count > 0 ? string.Join(" + ", parts) + " + " : "";
    }

    private void ApplyMods(CustomShortcut sc)
    {
        sc.ModCtrl = _modsAtGesture.Ctrl;
        sc.ModAlt = _modsAtGesture.Alt;
        sc.ModShift = _modsAtGesture.Shift;
        sc.ModWin = _modsAtGesture.Super;
    }

    private void FinishChord()
    {
        bool anyMod = _modsAtGesture.Ctrl || _modsAtGesture.Alt || _modsAtGesture.Shift || _modsAtGesture.Super;
        if (_chord.Count == 1)
        {
            int b = _chord[0];
            bool plainPrimaryClick = b is >= 1 and <= 3;
            if (plainPrimaryClick && !anyMod)
            {
                // A plain click can't be a usable global trigger, so refuse
                // it and keep recording.
                _chord.Clear();
                // _held is already zero here, so the next press starts a new chord from scratch.
                _status.Text = $"{ChordName(b)} click alone can't be a global trigger — hold Ctrl/Alt/Shift/Super with it, or use side buttons, the wheel, or keys.";
                return;
            }
            RecordedShortcut = new CustomShortcut { Type = ShortcutType.MouseButton, PrimaryKey = b };
        }
        else
        {
            // Any chord containing Left, Middle or Right is refused even with modifiers held; only
            // single clicks are allowed through by a modifier.
            if (_chord.Any(b => b is >= 1 and <= 3))
            {
                // Same rule as the single-click case: a chord that includes
                // the everyday left/middle/right click is refused. Chord side
                // buttons instead.
                string primary = _chord.Contains(1) ? "Left"
                    : _chord.Contains(3) ? "Right" : "Middle";
                _chord.Clear();
                _status.Text = $"Combinations that include your {primary} click can't be global triggers — chord side buttons instead, or hold Ctrl/Alt/Shift/Super with a click.";
                return;
            }
            RecordedShortcut = new CustomShortcut
            {
                Type = ShortcutType.MouseChord,
                ChordSequence = new List<int>(_chord)
            };
        }
        ApplyMods(RecordedShortcut);
        CheckAndShowConflictOrFinish();
    }

    private void CheckAndShowConflictOrFinish()
    {
        // Reached only if no shortcut was set; closing then leaves RecordAsync returning null.
        if (RecordedShortcut == null) { Close(); return; }

        // Check for conflicts
        var conflicts = _conflicts.CheckForConflicts(RecordedShortcut, _excludeId);
        if (conflicts.Count == 0)
        {
            // No conflict — proceed to finish
            Close();
            return;
        }

        // Show conflict and recommendations
        _status.Inlines = null;
        var conflictList = string.Join(", ", conflicts.Select(c => $"{c.DisplayName} ({c.ConflictSource})"));
        var text = $"⚠ This conflicts with: {conflictList}\n\nCymeRex will use the first matching binding. You can:\n1. Click 'Accept Anyway' to add this (it will shadow the other)\n2. Cancel and reassign the conflicting binding first\n3. Try one of these alternatives instead";
        // Recommendations are requested with an empty argument, so they do not depend on the
        // gesture just recorded; at most three are shown.
        var recommendations = _conflicts.GetRecommendations("");
        if (recommendations.Count > 0)
            text += "\n\n  • " + string.Join("\n  • ", recommendations.Take(3).Select(r => $"{r.KeyCombo} ({r.Reasoning})"));
        _status.Text = text;
        // RecordedShortcut stays set while the conflict is shown, so Accept Anyway only has to
        // hide this button and close; Cancel sets it back to null first.
        _accept.IsVisible = true;
    }

    /// <summary>Avalonia key → keysym token, or null for modifier-only /
    /// unsupported keys.</summary>
    private static string? KeysymFor(Key k)
    {
        // Letters are mapped to lowercase keysyms; Shift is carried as a modifier flag rather than
        // in the key name.
        if (k >= Key.A && k <= Key.Z) return ((char)('a' + (k - Key.A))).ToString();
        if (k >= Key.D0 && k <= Key.D9) return ((char)('0' + (k - Key.D0))).ToString();
        if (k >= Key.F1 && k <= Key.F24) return "F" + (k - Key.F1 + 1);
        // Example: NumPad7 gives "KP_7".
        if (k >= Key.NumPad0 && k <= Key.NumPad9) return "KP_" + (k - Key.NumPad0);
        return k switch
        {
            Key.Space => "space", Key.Return => "Return", Key.Tab => "Tab",
            Key.Back => "BackSpace", Key.Delete => "Delete", Key.Insert => "Insert",
            Key.Home => "Home", Key.End => "End", Key.PageUp => "Prior", Key.PageDown => "Next",
            Key.Left => "Left", Key.Right => "Right", Key.Up => "Up", Key.Down => "Down",
            Key.Escape => "Escape", Key.OemTilde => "grave", Key.OemMinus => "minus", Key.OemPlus => "equal",
            Key.OemOpenBrackets => "bracketleft", Key.OemCloseBrackets => "bracketright", Key.OemSemicolon => "semicolon",
            Key.OemQuotes => "apostrophe", Key.OemComma => "comma", Key.OemPeriod => "period",
            Key.OemQuestion => "slash", Key.OemPipe => "backslash", Key.PrintScreen => "Print",
            Key.Pause => "Pause", Key.Scroll => "Scroll_Lock",
            _ => null,
        };
    }
}
