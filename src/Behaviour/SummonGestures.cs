using System;
using System.Collections.Generic;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// All "how CymeRex opens" gesture vocabulary + pure parsing helpers.
/// No UI interaction happens here - it only parses bindings and
/// formats them as readable text.
public static class SummonGestures {
  // ── hotkey string parsing ──
  public static (string Key, X11Hotkey.Mod Mods)? ParseHotkey(
    string? text) {
    if (string.IsNullOrWhiteSpace(text)) return null;
    // TrimEntries and RemoveEmptyEntries let "ctrl + + alt" or a trailing "+" collapse cleanly, so
    // "+" itself can never be the key.
    string[] parts = text.Split('+',
      StringSplitOptions.RemoveEmptyEntries |
      StringSplitOptions.TrimEntries);
    if (parts.Length == 0) return null;
    X11Hotkey.Mod mods = X11Hotkey.Mod.None;
    // Every part but the last must be a known modifier; the last part is always taken as the key,
    // unchecked. A lone "ctrl" therefore parses as key "ctrl" with no modifiers.
    foreach (string part in parts[..^1]) switch (part.ToLowerInvariant()) {
      case "ctrl" or "control":
        mods |= X11Hotkey.Mod.Ctrl;
        break;
      case "alt":
        mods |= X11Hotkey.Mod.Alt;
        break;
      case "shift":
        mods |= X11Hotkey.Mod.Shift;
        break;
      case "super" or "win":
        mods |= X11Hotkey.Mod.Super;
        break;
      default:
        return null; // unknown modifier → not a valid hotkey
    }
    // Key keeps its original case while modifiers are matched case-insensitively.
    return (parts[^1], mods);
  }

  /// <summary>
  /// Modifiers are written in a fixed order (ctrl, alt, shift, super) so the same binding always
  /// stores as the same string, e.g. Super|Ctrl with "grave" gives "ctrl+super+grave".
  /// </summary>
  public static string FormatHotkey(string key, X11Hotkey.Mod mods) {
    var parts = new List<string>();
    if (mods.HasFlag(X11Hotkey.Mod.Ctrl)) parts.Add("ctrl");
    if (mods.HasFlag(X11Hotkey.Mod.Alt)) parts.Add("alt");
    if (mods.HasFlag(X11Hotkey.Mod.Shift)) parts.Add("shift");
    if (mods.HasFlag(X11Hotkey.Mod.Super)) parts.Add("super");
    parts.Add(key);
    return string.Join("+", parts);
  }

  /// <summary>
  /// Single-character keysyms are upper-cased, e.g. "a" gives "A"; other names just swap
  /// underscores for spaces, e.g. "Caps_Lock" gives "Caps Lock".
  /// </summary>
  public static string KeyLabel(string keysym) => keysym switch {
    "grave" => "` (backtick)",
    "space" => "Space",
    "Scroll_Lock" => "Scroll Lock",
    "Pause" => "Pause",
    "Menu" => "Menu",
    _ when keysym.Length == 1 => keysym.ToUpperInvariant(),
    _ => keysym.Replace('_', ' '),
  };

  /// A human-readable name for an X11 *pointer* button index. 6/7 are
  /// the tilt wheel halves, 8/9 are usually the back/forward side
  /// buttons; anything else gets a generic numbered label.
  public static string ButtonLabel(int button) => button switch {
    6 => "Wheel Tilt Left",
    7 => "Wheel Tilt Right",
    8 => "Back side button (Mouse 4)",
    9 => "Forward side button (Mouse 5)",
    _ => $"Mouse button {button}",
  };

  /// A readable form of a hotkey string, e.g. "Ctrl + ` (backtick)".
  /// Returns an empty string when the hotkey can't be parsed.
  public static string DescribeHotkey(string hotkey) {
    (string Key, X11Hotkey.Mod Mods) = ParseHotkey(hotkey) ?? default;
    // A failed parse yields default, whose Key is null, so null here means the hotkey was not
    // valid.
    if (Key == null) return "";
    var parts = new List<string>();
    if (Mods.HasFlag(X11Hotkey.Mod.Ctrl)) parts.Add("Ctrl");
    if (Mods.HasFlag(X11Hotkey.Mod.Alt)) parts.Add("Alt");
    if (Mods.HasFlag(X11Hotkey.Mod.Shift)) parts.Add("Shift");
    if (Mods.HasFlag(X11Hotkey.Mod.Super)) parts.Add("Super");
    parts.Add(KeyLabel(Key));
    return string.Join(" + ", parts);
  }

  /// Compose every enabled gesture into one readable sentence. Falls
  /// back to a placeholder when nothing is enabled yet.
  public static string DescribeAll(AppSettings s) {
    var bits = new List<string>();
    if (!string.IsNullOrWhiteSpace(s.SummonDoubleTapKey))
      bits.Add("double-tap " + KeyLabel(s.SummonDoubleTapKey));
    // Zero or negative means no mouse button is bound.
    if (s.SummonMouseButton > 0)
      bits.Add("press the " + ButtonLabel(s.SummonMouseButton));
    if (!string.IsNullOrWhiteSpace(s.SummonHotkey))
      bits.Add("press " + DescribeHotkey(s.SummonHotkey));
    // Example: a double-tap of "grave" plus button 8 gives "double-tap ` (backtick), or press the
    // Back side button (Mouse 4)".
    return bits.Count == 0 ? "(none)" : string.Join(", or ", bits);
  }
}
