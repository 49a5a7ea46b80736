/*
 * Describes one user-defined shortcut (a keyed combo, a single mouse button, a wheel or tilt step,
 * or mouse buttons held together) and turns it into display text. ToString branches on Type,
 * prefixes ModPrefix output and names keys and buttons through KeyLabel, ButtonName or
 * ChordButtonName. IsSameCombo compares gestures only, and Clone gives a copy whose chord list is
 * independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Bindings
{
    public sealed class CustomShortcut
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        /// <summary>
        /// New shortcuts start with this action, so they fall under the InvolvesForbiddenClick
        /// check until Action is changed.
        /// </summary>
        public string Action { get; set; } = "VizCymeRex";

        public ShortcutType Type { get; set; }
        public string Key { get; set; } = "";
        public int PrimaryKey { get; set; }
        public int WheelDirection { get; set; }

        /// <summary>
        /// Button numbers for MouseChord, in order; order matters to IsSameCombo, so [1, 3] and [3,
        /// 1] are different combos.
        /// </summary>
        public List<int> ChordSequence { get; set; } = new();
        public bool ModCtrl { get; set; }
        public bool ModAlt { get; set; }
        public bool ModShift { get; set; }
        public bool ModWin { get; set; }

        /// <summary>
        /// A plain left/right/middle shortcut targeted at VizCymeRex.
        /// </summary>
        public bool InvolvesForbiddenClick()
        {
            // Buttons 1 to 3 only; a chord of [8, 9] passes while [8, 1] is flagged. Modifiers are
            // not looked at.
            static bool Plain(int b) => b is 1 or 2 or 3;
            // Only shortcuts targeting the default VizCymeRex action are checked.
            if (Action != "VizCymeRex") return false;
            return Type switch
            {
                ShortcutType.MouseButton => Plain(PrimaryKey),
                ShortcutType.MouseChord  => ChordSequence.Any(Plain),
                _ => false,
            };
        }

        private string ModPrefix()
        {
            var parts = new List<string>();
            if (ModCtrl)  parts.Add("Ctrl");
            if (ModAlt)   parts.Add("Alt");
            if (ModShift) parts.Add("Shift");
            if (ModWin)   parts.Add("Super");
            // Order is fixed as Ctrl, Alt, Shift, Super, and the trailing separator lets callers
            // prepend it directly: Ctrl and Shift give "Ctrl + Shift + ", none gives the empty
            // string.
            return parts.Count == 0 ? "" : string.Join(" + ", parts) + " + ";
        }

        /// <summary>
        /// X's button numbering is 1-based and skips 4/5/6/7 (those are the wheel), so
        /// button 8 is XButton1 and 9 is XButton2.
        /// </summary>
        public static string ButtonName(int b) => b switch
        {
            1 => "Left Click",
            2 => "Middle Click",
            3 => "Right Click",
            8 => "XButton1 (Back)",
            9 => "XButton2 (Forward)",
            >= 10 => $"XButton{b - 7} (Mouse {b - 4})",
            _ => $"Mouse Button {b}",
        };

        private static string ChordButtonName(int b) => b switch
        {
            1 => "Left",
            2 => "Middle",
            3 => "Right",
            8 => "Back (X1)",
            9 => "Forward (X2)",
            >= 10 => $"XButton{b - 7} (Mouse {b - 4})",
            _ => $"Btn {b}",
        };

        public static string KeyLabel(string keysym)
        {
            if (string.IsNullOrEmpty(keysym)) return "?";
            if (keysym.Length == 1) return keysym.ToUpperInvariant();
            // Named keysyms map to symbols or friendly names; anything else has "KP_" replaced
            // before underscores, so "KP_Page_Up" becomes "Num Page Up" rather than "KP Page Up".
            return keysym switch
            {
                "grave"        => "` (Backtick)",
                "space"        => "Space",
                "Return"       => "Enter",
                "Escape"       => "Esc",
                "Prior"        => "Page Up",
                "Next"         => "Page Down",
                "minus"        => "-",
                "equal"        => "=",
                "bracketleft"  => "[",
                "bracketright" => "]",
                "semicolon"    => ";",
                "apostrophe"   => "'",
                "comma"        => ",",
                "period"       => ".",
                "slash"        => "/",
                "backslash"    => "\\",
                "Print"        => "Print Screen",
                _              => keysym.Replace("KP_", "Num ").Replace('_', ' '),
            };
        }

        /// <summary>
        /// For wheel shortcuts PrimaryKey 1 means horizontal tilt; a positive WheelDirection reads
        /// as right or up, and zero or negative as left or down. A chord of fewer than two buttons
        /// shows just "Mouse Chord", without modifiers.
        /// </summary>
        public override string ToString() => Type switch
        {
            ShortcutType.KeyboardCombo => ModPrefix() + KeyLabel(Key),
            ShortcutType.MouseButton   => ModPrefix() + ButtonName(PrimaryKey),
            ShortcutType.MouseWheel    => ModPrefix() + (PrimaryKey == 1
                ? (WheelDirection > 0 ? "Tilt Right" : "Tilt Left")
                : (WheelDirection > 0 ? "Wheel Up" : "Wheel Down")),
            ShortcutType.MouseChord    => ChordSequence.Count < 2 ? "Mouse Chord"
                : ModPrefix() + string.Join(" + ", ChordSequence.Select(ChordButtonName)) + " (held together)",
            _ => "Unknown Shortcut",
        };

        public bool IsSameCombo(CustomShortcut other)
        {
            // Id, Name and Action are ignored, so shortcuts bound to different actions still match
            // when their gestures agree.
            if (other == null || Type != other.Type) return false;
            if (ModCtrl != other.ModCtrl || ModAlt != other.ModAlt ||
                ModShift != other.ModShift || ModWin != other.ModWin) return false;
            // Keyboard keys compare case-insensitively, so "a" matches "A"; an unrecognised Type
            // never matches, even against itself.
            return Type switch
            {
                ShortcutType.KeyboardCombo => string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase),
                ShortcutType.MouseButton   => PrimaryKey == other.PrimaryKey,
                ShortcutType.MouseWheel    => PrimaryKey == other.PrimaryKey && WheelDirection == other.WheelDirection,
                ShortcutType.MouseChord    => ChordSequence.SequenceEqual(other.ChordSequence),
                _ => false,
            };
        }

        /// <summary>
        /// ChordSequence is copied into a new list so edits to the clone's chord don't change the
        /// original.
        /// </summary>
        public CustomShortcut Clone() => new()
        {
            Id = Id, Name = Name, Action = Action, Type = Type,
            Key = Key, PrimaryKey = PrimaryKey, WheelDirection = WheelDirection,
            ChordSequence = new List<int>(ChordSequence),
            ModCtrl = ModCtrl, ModAlt = ModAlt, ModShift = ModShift, ModWin = ModWin,
        };
    }
}
