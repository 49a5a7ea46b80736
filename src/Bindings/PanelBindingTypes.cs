namespace ZaldeDor.Bindings;

/// <summary>The panels whose icon clicks can be rebound; one Bindings tab each, in this order.</summary>
public enum PanelKind { OpenApps, UserApps, Files }

/// <summary>What a click on a panel icon does. None leaves the click unbound.</summary>
public enum PanelAction
{
    None,
    ActivateWindow, MinimiseWindow, MaximiseWindow, CloseWindow, ToggleMinimise, ShowContextMenu,
    LaunchApp, LaunchAppNewInstance, ShowAppProperties, PinItem, UnpinItem,
    OpenFile, OpenContainingFolder, CopyPath, DeleteFile, OpenAnchoredToFloater,
}

/// <summary>The mouse button of a binding; rows sort by this order.</summary>
public enum PanelButton { Left, Right, Middle, X1, X2 }

/// <summary>Modifier keys held with a click or shortcut; combined as flags.</summary>
[System.Flags]
public enum Mods { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Super = 8 }

/// <summary>The kind of input a custom shortcut is recorded from.</summary>
public enum ShortcutType { KeyboardCombo, MouseButton, MouseWheel, MouseChord }
