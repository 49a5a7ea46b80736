using System.Collections.Generic;
using System.Linq;
using ZaldeDor.Behaviour;
using ZaldeDor.Bindings;
using ZaldeDor.Platform;

namespace ZaldeDor.Settings;

/// <summary>
/// Checks a recorded shortcut against the other custom shortcuts and CymeRex's own ways of
/// opening, and suggests combos nothing uses yet.
/// </summary>
public sealed class KeybindConflicts
{
    public sealed record Conflict(string DisplayName, string ConflictSource);
    public sealed record Recommendation(string KeyCombo, string Reasoning);

    private readonly AppSettings _s;

    /// <summary>
    /// Keeps the reference rather than a copy, so each check sees the settings as they are at that
    /// moment.
    /// </summary>
    public KeybindConflicts(AppSettings settings) => _s = settings;

    /// <summary>Everything already on the same combo, except the binding being edited.</summary>
    public List<Conflict> CheckForConflicts(CustomShortcut shortcut, string excludeId) =>
        InUse().Where(u => u.Shortcut.Id != excludeId && u.Shortcut.IsSameCombo(shortcut))
            .Select(u => new Conflict(u.Name, u.Source)).ToList();

    /// <summary>Free combos that programs and desktops seldom claim; the same suit every action.</summary>
    public List<Recommendation> GetRecommendations(string actionId) =>
        new (CustomShortcut Shortcut, string Why)[]
        {
            (Key("Pause"), "a key almost no program uses"),
            (Key("k", ctrl: true, alt: true, shift: true), "three modifiers together are seldom taken"),
            (Key("j", ctrl: true, alt: true, shift: true), "three modifiers together are seldom taken"),
            (Key("F12", shift: true, super: true), "Super combos are mostly left to you"),
        }.Where(c => !InUse().Any(u => u.Shortcut.IsSameCombo(c.Shortcut)))
            .Select(c => new Recommendation(c.Shortcut.ToString(), c.Why)).ToList();

    /// <summary>
    /// A lazy iterator that reads the settings each time it is enumerated; GetRecommendations
    /// enumerates it again for each candidate.
    /// </summary>
    private IEnumerable<(CustomShortcut Shortcut, string Name, string Source)> InUse()
    {
        foreach (var b in _s.CustomSummonShortcuts ?? new())
            yield return (b, CymeRexActions.DisplayNameFor(b.Action), "Keybind Editor");
        const string open = "Open / Close CymeRex";
        // The hotkey's Ctrl, Alt, Shift and Super flags map one to one onto the shortcut; Super
        // becomes ModWin.
        if (SummonGestures.ParseHotkey(_s.SummonHotkey) is var (key, mods))
            yield return (Key(key, mods.HasFlag(X11Hotkey.Mod.Ctrl), mods.HasFlag(X11Hotkey.Mod.Alt),
                mods.HasFlag(X11Hotkey.Mod.Shift), mods.HasFlag(X11Hotkey.Mod.Super)), open, "the open hotkey");
        // 0 means no summon mouse button, so nothing is reported for it.
        if (_s.SummonMouseButton > 0)
            yield return (new CustomShortcut { Type = ShortcutType.MouseButton, PrimaryKey = _s.SummonMouseButton }, open, "the Toggle Hotkey mouse button");
        if (_s.CtrlAltBacktickEnabled)
            yield return (Key("grave", ctrl: true, alt: true), open, "Ctrl + Alt + Backtick");
        if (_s.LaptopHotkeyEnabled)
            yield return (Key("Scroll_Lock"), open, "the Laptop Hotkey");
    }

    private static CustomShortcut Key(string keysym, bool ctrl = false, bool alt = false, bool shift = false, bool super = false) => new()
    {
        Type = ShortcutType.KeyboardCombo, Key = keysym, ModCtrl = ctrl, ModAlt = alt, ModShift = shift, ModWin = super,
    };
}
