using System;
using System.Collections.Generic;

namespace ZaldeDor.Settings;

/// <summary>The app's hooks for the Settings window.</summary>
public sealed class SettingsHost
{
    /// <summary>
    /// Every hook is optional: the window hides or disables what an unset hook would drive, and
    /// <c>new SettingsHost()</c> gives a window with none of them. AddPanel takes a nullable argument.
    /// </summary>
    public Action<string?>? AddPanel { get; init; }
    public Action<string>? Power { get; init; }
    public Action? RestartApp { get; init; }
    public Action? ResetPanelSizes { get; init; }
    public Action? SetDefaultLayout { get; init; }
    public Action? ResetLayoutToDefaults { get; init; }
    /// <summary>The panels currently on screen: (name, type) pairs.</summary>
    public Func<IReadOnlyList<(string Name, string Type)>>? ListPanels { get; init; }
    /// <summary>
    /// Given a panel name from ListPanels.
    /// </summary>
    public Func<string, string>? TitleOf { get; init; }
    /// <summary>
    /// Checked before DeletePanel is offered for a panel.
    /// </summary>
    public Func<string, bool>? CanDelete { get; init; }
    public Action<string>? DeletePanel { get; init; }
    public Func<bool>? TestIdleAnimation { get; init; }
    public Action? OpenSummonSetup { get; init; }
}
