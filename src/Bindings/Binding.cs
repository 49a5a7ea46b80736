/*
 * Holds a panel input binding and renders its button and modifier flags as readable gesture text;
 * a second record pairs two bindings and describes them by the first one's panel and gesture.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Bindings;

public sealed record Binding(
    PanelKind Panel,
    PanelButton Button,
    Mods Modifiers,
    PanelAction Action)
{
    /// <summary>
    /// Modifiers always come in the fixed order Ctrl, Alt, Shift, Super, before the button;
    /// Shift|Ctrl with button Left gives "Ctrl+Shift+Left".
    /// </summary>
    public string Gesture =>
        Modifiers == Mods.None
            ? Button.ToString()
            : string.Join("+", DescribeMods().Append(Button.ToString()));

    private IEnumerable<string> DescribeMods()
    {
        if (Modifiers.HasFlag(Mods.Ctrl))
        {
            yield return "Ctrl";
        }

        if (Modifiers.HasFlag(Mods.Alt))
        {
            yield return "Alt";
        }

        if (Modifiers.HasFlag(Mods.Shift))
        {
            yield return "Shift";
        }

        if (Modifiers.HasFlag(Mods.Super))
        {
            yield return "Super";
        }
    }

    public override string ToString()
        => $"{Panel}: {Gesture} -> {Action}";
}

public sealed record Conflict(Binding A, Binding B)
{
    public override string ToString()
        => $"{A.Panel}: {A.Gesture} is bound to both {A.Action} and {B.Action}";
}
