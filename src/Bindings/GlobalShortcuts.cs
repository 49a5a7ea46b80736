using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Bindings;

/// <summary>
/// System-wide custom shortcuts.
///
/// Keyboard combos are registered through one <see cref="X11Hotkey"/> that serves EVERY keyboard
/// shortcut. Mouse buttons, mouse chords and wheel turns are observed from the raw input feed,
/// which changes nothing for the focused app.
///
///  - <see cref="Recording"/> pauses real shortcut dispatch while the binding editor captures a
///    combo — observability without actions.
///  - <see cref="Problems"/> reports, per binding id, why a saved binding can't work.
/// </summary>
public static class GlobalShortcuts
{
    /// <summary>
    /// Set once and never cleared, so Start runs its setup at most once per process, even when the
    /// feature is unavailable and the first call returns early.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Replaced as a whole list under _gate and never mutated afterwards, so the raw-input thread
    /// can take a reference under the lock and iterate it without holding the lock.
    /// </summary>
    private static List<CustomShortcut> _bindings = new();
    private static X11Hotkey? _keys;

    private static readonly Dictionary<string, string> _problems = new();
    private static readonly object _gate = new();
    /// <summary>
    /// Non-wheel mouse buttons currently down, in press order. Chord matching compares this list
    /// position by position, so the order entries are added here is significant.
    /// </summary>
    private static readonly List<int> _held = new();

    // Modifier state maintained from the raw feed: X Button events don't carry modifier state, and
    // even key events' state bits can still carry the modifier being RELEASED.
    private static bool _ctrl, _alt, _shift, _super;
    /// <summary>
    /// Guards against subscribing OnRaw twice. A second subscription would make every mouse
    /// shortcut fire twice.
    /// </summary>
    private static bool _feed;

    /// <summary>Pauses all real shortcut dispatch (used while the binding editor is capturing).</summary>
    public static bool Recording { get; set; }

    /// <summary>Observer tap: every raw input event with the modifier state tracked so far — lets the
    /// editor capture a chord (e.g. Mouse1 + Mouse2) without intercepting anything.</summary>
    public static event Action<RawInputEvent, (bool Ctrl, bool Alt, bool Shift, bool Super)>? Observed;

    /// <summary>Why each saved binding currently can't work (combo collision or a refused grab),
    /// keyed by binding id. Empty when everything's fine.</summary>
    public static IReadOnlyDictionary<string, string> Problems
    {
        // Returns a copy, so callers never observe Reload clearing and refilling the live
        // dictionary part-way through.
        get { lock (_gate) return new Dictionary<string, string>(_problems); }
    }

    public static bool Available => FeatureGate.IsAvailable(Feature.GlobalHotkeys);

    public static void Start()
    {
        if (_started) return;
        _started = true;
        if (!Available)
        {
            Console.WriteLine($"[keybinds] not available: {FeatureGate.WhyUnavailable(Feature.GlobalHotkeys)}");
            return;
        }
        EnsureFeed();
        // Registered only after the availability check passes, so an unavailable feature never
        // reacts to settings changes.
        AppSettings.Changed += name =>
        {
            // "*" stands for every setting changing at once, for example after a whole-settings
            // load. Other setting names are ignored so unrelated saves don't rebuild the grabs.
            if (name != "*" && name != nameof(AppSettings.Current.CustomSummonShortcuts)) return;
            // Posted to the UI thread, which serialises reloads whatever thread raised Changed.
            Dispatcher.UIThread.Post(Reload);
        };
        Reload();
    }

    /// <summary>Releases the keyboard grabs; the surface calls it as it closes.</summary>
    public static void Stop()
    {
        X11Hotkey? keys;
        lock (_gate) { keys = _keys; _keys = null; }
        keys?.Dispose();
    }

    /// <summary>
    /// Starts the raw input feed and wires the modifier/observer taps WITHOUT touching any grabs —
    /// for features that need raw input (combo capture) but not global hotkeys. False when
    /// the feed can't be read.
    /// </summary>
    public static bool EnsureFeed()
    {
        // Repeat calls report the current observing state rather than retrying a feed that failed
        // earlier.
        if (_feed) return X11RawKeys.IsObserving;
        _feed = true;
        // A failure here is only logged. The handler is still subscribed below, and the return
        // value reports whether input is actually arriving.
        try { X11RawKeys.EnsureObserver(); }
        catch (Exception ex) { Console.WriteLine($"[keybinds] raw feed: {ex.Message}"); }
        X11RawKeys.RawInput += OnRaw;
        return X11RawKeys.IsObserving;
    }

    /// <summary>
    /// Rebuilds the keyboard grabs from the saved bindings. Re-runs whenever the shortcuts are
    /// saved, so editing a key never leaves a stale grab behind.
    /// </summary>
    public static void Reload()
    {
        // Also blocks calls made before Start, so no grabs are ever created while the feature is
        // off.
        if (!_started || !Available) return;

        // Cloned so later edits to the settings objects can't change bindings while the input
        // thread is matching against them.
        var bindings = (AppSettings.Current.CustomSummonShortcuts ?? new List<CustomShortcut>())
            .Select(b => b.Clone()).ToList();

        X11Hotkey? previous = _keys;
        var grab = new X11Hotkey();
        var problems = new Dictionary<string, string>();
        int grabbed = 0;

        // Keyboard bindings with no key are skipped silently and are never listed in Problems.
        foreach (var b in bindings.Where(b => b.Type == ShortcutType.KeyboardCombo && b.Key.Length > 0))
        {
            X11Hotkey.Mod mods = X11Hotkey.Mod.None;
            if (b.ModCtrl) mods |= X11Hotkey.Mod.Ctrl;
            if (b.ModAlt) mods |= X11Hotkey.Mod.Alt;
            if (b.ModShift) mods |= X11Hotkey.Mod.Shift;
            if (b.ModWin) mods |= X11Hotkey.Mod.Super;
            string action = b.Action;
            // Only earlier bindings are compared, so the first binding with a given combo wins and
            // each later duplicate is reported against its own id.
            if (bindings.TakeWhile(x => !ReferenceEquals(x, b)).Any(x => x.IsSameCombo(b)))
            {
                problems[b.Id] = "an earlier binding already uses this combo";
                continue;
            }
            // The previous grab set is released just before the first registration, so its combos
            // are free to be grabbed again. If nothing registers at all, the line after the loop
            // releases it instead.
            previous?.Dispose();
            previous = null;
            // The action id is copied into a local so the callback keeps this binding's action,
            // not whatever b refers to later.
            if (grab.Register(b.Key, mods, () => Fire(action))) grabbed++;
            else problems[b.Id] = grab.Status;
        }
        previous?.Dispose(); // nothing registered — drop the old set

        // The grab, the bindings and the problems are swapped together, so readers never pair a
        // new binding list with old problems.
        lock (_gate)
        {
            _keys = grab;
            _bindings = bindings;
            _problems.Clear();
            foreach (var kv in problems) _problems[kv.Key] = kv.Value;
        }
        Console.WriteLine($"[keybinds] {bindings.Count} binding(s), {grabbed} keyboard combo(s) grabbed, {problems.Count} refused");
    }

    private static void Fire(string actionId)
    {
        // Applies to keyboard grabs as well as mouse input, so the editor can record a combo that
        // is already bound without running its action.
        if (Recording) return;
        ActionDispatcher.Run(actionId);
    }

    private static void OnRaw(RawInputEvent e)
    {
        try
        {
            // Track modifier state FIRST — ourselves, since observation doesn't put the keys
            // through the process's own key-state handling.
            switch (e.Kind)
            {
                // Modifiers are updated before Observed is raised, so the capturing editor sees
                // the state that includes the key just pressed.
                case RawInputKind.KeyDown: SetMod(e.KeyName, true); break;
                case RawInputKind.KeyUp: SetMod(e.KeyName, false); break;
                case RawInputKind.ButtonDown:
                    // Wheel clicks (X buttons 4–7) aren't "held" in any user-visible sense — they're
                    // one-shot detents — so they never enter _held.
                    if (e.Code is < 4 or > 7)
                        lock (_held) { if (!_held.Contains(e.Code)) _held.Add(e.Code); }
                    // Button codes are matched raw: 1 stands for Mouse1, and so on.
                    break;
                case RawInputKind.ButtonUp:
                    lock (_held) _held.Remove(e.Code);
                    break;
            }

            // Raised for every event, even while Recording, because the editor depends on this
            // tap.
            Observed?.Invoke(e, (_ctrl, _alt, _shift, _super));

            // Mouse shortcuts fire only on press, so a release never triggers an action.
            if (Recording || e.Kind != RawInputKind.ButtonDown) return;

            List<CustomShortcut> snapshot;
            // The bindings reference is taken under the lock, and the list itself is never
            // mutated, so iterating it afterwards is consistent.
            lock (_gate) snapshot = _bindings;
            if (snapshot.Count == 0) return;

            CustomShortcut? match = null;
            if (e.Code is >= 4 and <= 7)
            {
                // Wheel events aren't held buttons — no chord machinery; one direction is ONE event.
                // 4 = up, 5 = down (vertical wheel), 6 = left, 7 = right (horizontal wheel).
                int primary = e.Code >= 6 ? 1 : 0;
                // For example, code 4 gives primary 0 and dir 1, code 6 gives primary 1 and dir
                // -1.
                int dir = e.Code is 4 or 7 ? 1 : -1;
                match = snapshot.FirstOrDefault(b => b.Type == ShortcutType.MouseWheel && b.PrimaryKey == primary
                    && b.WheelDirection == dir && ModsMatch(b));
            }
            else
            {
                List<int> held;
                // Copied so a ButtonUp arriving on another thread can't change the list during
                // SequenceEqual.
                lock (_held) held = _held.ToList();

                // Two or more buttons held: look for a chord in the order they were pressed;
                // otherwise a lone-button shortcut.
                if (held.Count >= 2)
                    match = snapshot.FirstOrDefault(b => b.Type == ShortcutType.MouseChord
                        && b.ChordSequence.SequenceEqual(held) && ModsMatch(b));
                else
                    match = snapshot.FirstOrDefault(b => b.Type == ShortcutType.MouseButton
                        && b.PrimaryKey == e.Code && ModsMatch(b));
            }
            // At most one action fires per event: the first matching binding in saved order.
            if (match != null) Fire(match.Action);
        }
        catch (Exception ex) { Console.WriteLine($"[keybinds] {ex.Message}"); }
    }

    /// <summary>
    /// Requires exact equality, so Ctrl+Mouse4 does not fire a Mouse4 binding, and a modifier held
    /// on top of a binding's modifiers blocks the match.
    /// </summary>
    private static bool ModsMatch(CustomShortcut b) =>
        b.ModCtrl == _ctrl && b.ModAlt == _alt && b.ModShift == _shift && b.ModWin == _super;

    private static void SetMod(string keysym, bool down)
    {
        switch (keysym)
        {
            case "Control_L": case "Control_R": _ctrl = down; break;
            // Meta and Alt count as one modifier, because saved bindings have only ModAlt.
            case "Alt_L": case "Alt_R": case "Meta_L": case "Meta_R": _alt = down; break;
            case "Shift_L": case "Shift_R": _shift = down; break;
            // Hyper is folded into Super, matching ModWin.
            case "Super_L": case "Super_R": case "Hyper_L": case "Hyper_R": _super = down; break;
        }
    }

    /// <summary>
    /// Includes lock keys and ISO_Level3_Shift, which SetMod doesn't track, so the editor can treat
    /// them as modifiers even though they can never be part of a combo's modifier state.
    /// </summary>
    public static bool IsModifierKey(string keysym) => keysym switch
    {
        "Control_L" or "Control_R" or "Caps_Lock" or "Alt_L" or "Alt_R" or "Meta_L" or "Meta_R"
        or "Shift_L" or "Shift_R" or "Super_L" or "Super_R" or "Hyper_L" or "Hyper_R"
        or "ISO_Level3_Shift" or "Num_Lock" => true,
        _ => false
    };
}
