using System;
using System.Collections.Generic;

namespace ZaldeDor.Settings;

/// <summary>The app's hooks for the Settings window.</summary>
public sealed class SettingsHost
{
    /// <summary>
    /// All hooks are required, so the host cannot be built with one missing; AddPanel takes a
    /// nullable argument.
    /// </summary>
    public required Action<string?> AddPanel { get; init; }
    public required Action<string> Power { get; init; }
    public required Action RestartApp { get; init; }
    public required Action ResetPanelSizes { get; init; }
    public required Action SetDefaultLayout { get; init; }
    public required Action ResetLayoutToDefaults { get; init; }
    /// <summary>The panels currently on screen: (GUID, display name) pairs.</summary>
    public required Func<IReadOnlyList<(string Guid, string Name)>> ListPanels { get; init; }
    /// <summary>
    /// Given a panel GUID from ListPanels.
    /// </summary>
    public required Func<string, string> TitleOf { get; init; }
    /// <summary>
    /// Checked before DeletePanel is offered for a panel.
    /// </summary>
    public required Func<string, bool> CanDelete { get; init; }
    public required Action<string> DeletePanel { get; init; }
    public required Action TestIdleAnimation { get; init; }
    public required Action OpenSummonSetup { get; init; }
}
