using System;
using System.Collections.Generic;
using ZaldeDor.Settings;

namespace ZaldeDor.Layouts;

// The shapes of the layout library's JSON files (LayoutStore). Every class keeps a parameterless
// constructor and settable members so that LayoutStore.Load can read it back.

/// <summary>deskspaces.json: every deskspace, which one owns the desktop, and the per-monitor
/// arrangement.</summary>
public sealed class DeskspaceFile
{
    public string Active { get; set; } = "";
    public List<DeskspaceInfo> Spaces { get; set; } = new();
    public List<DeskspaceMonitorSlot> DeskspaceMonitorSlots { get; set; } = new();
    public bool DeskspacesPerMonitorMode { get; set; }
}

public sealed class DeskspaceInfo
{
    public string Name { get; set; } = "";
    /// <summary>In per-monitor mode, the names this (non-active) space has out on the desktop.</summary>
    public List<string> OutIconNames { get; set; } = new();
    public string WallpaperUri { get; set; } = "";
    public string WallpaperUriDark { get; set; } = "";
    public bool ShowRecycleBin { get; set; } = true;
    public bool ShowThisPC { get; set; } = true;
    public bool ShowUserFiles { get; set; } = true;
    public bool ShowNetwork { get; set; }
    public bool AutoRememberLayouts { get; set; }
    /// <summary>What "Discrete desktop" stored when this space was last left; null when off.</summary>
    public DeskspaceAutoLayout? AutoLayout { get; set; }
    public string LinkedWorkspace { get; set; } = "";
    public string LinkedPanelLayout { get; set; } = "";
    public string LinkedSnapshot { get; set; } = "";
    public List<IconLayoutEntry> IconLayout { get; set; } = new();
}

/// <summary>A discrete deskspace's own CymeRex world: the config files it keeps to itself (raw, by
/// file name) and where the windows were.</summary>
public sealed class DeskspaceAutoLayout
{
    public Dictionary<string, string> Files { get; set; } = new();
    public WindowSnapshot? Windows { get; set; }
}

public sealed class DeskspaceMonitorSlot
{
    public string MonitorId { get; set; } = "";
    public string SpaceName { get; set; } = "";
}

/// <summary>An icon's position as a fraction of its monitor's work area.</summary>
public sealed class IconLayoutEntry
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class FilesPanelState
{
    public string Folder { get; set; } = "";
    public string ViewMode { get; set; } = "";
}

/// <summary>workspaces.json: a saved way of working, in up to four sections; a section left out
/// is null.</summary>
public sealed class WorkspaceEntry
{
    public string Name { get; set; } = "";
    public DateTime Saved { get; set; }
    public string SectionsSummary { get; set; } = "";
    public PanelLayout? CymerexLayout { get; set; }
    public WindowSnapshot? WindowsLayout { get; set; }
    public WorkspaceContents? CymerexContents { get; set; }
    public WindowSnapshot? WindowsContents { get; set; }
}

/// <summary>What the CymeRex panels hold: each Files panel's folder, the pinned User Apps, and the
/// lists the Panel Loader filled panels with.</summary>
public sealed class WorkspaceContents
{
    public Dictionary<string, FilesPanelState> Files { get; set; } = new();
    public string Pins { get; set; } = "";
    public Dictionary<string, List<string>> Lists { get; set; } = new();
}

/// <summary>panel-layouts.json and home-layouts.json entries: a named panel arrangement.</summary>
public sealed class NamedPanelLayout
{
    public string Name { get; set; } = "";
    public DateTime Saved { get; set; }
    public PanelLayout Layout { get; set; } = new();
    public Dictionary<string, FilesPanelState>? Files { get; set; }
}

/// <summary>window-snapshots.json entries: the open windows and where they were.</summary>
public sealed class WindowSnapshot
{
    public string Name { get; set; } = "";
    public DateTime Saved { get; set; }
    public List<SnapshotWindow> Windows { get; set; } = new();
}

public sealed class SnapshotWindow
{
    /// <summary>The X window id at capture, which still finds the window within the same session.</summary>
    public long Id { get; set; }
    public string WmClass { get; set; } = "";
    public string WmInstance { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The owning process's command line, for relaunching; empty when unknown.</summary>
    public List<string> Command { get; set; } = new();
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Minimised { get; set; }
    public bool Maximised { get; set; }
}

/// <summary>home-layouts.json: the Saved Home Positions, the one recalled last, and the last one
/// recalled that is not Home 1 (the other end of the title-bar double-click).</summary>
public sealed class HomeLayoutFile
{
    public List<NamedPanelLayout> Homes { get; set; } = new();
    public string LastUsed { get; set; } = "";
    public string LastOther { get; set; } = "";
}

/// <summary>panel-colors.json: colour overrides by panel name, by panel type and by custom
/// group, in the mode the Settings window picks (AppSettings.PanelColorMode).</summary>
public sealed class PanelColorFile
{
    public Dictionary<string, string> Panels { get; set; } = new();
    public Dictionary<string, string> Types { get; set; } = new();
    public List<PanelColorGroup> Groups { get; set; } = new();
    /// <summary>Image style: an image path per panel, type or group key.</summary>
    public Dictionary<string, string> Images { get; set; } = new();
}

public sealed class PanelColorGroup
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public List<string> Members { get; set; } = new();
}
