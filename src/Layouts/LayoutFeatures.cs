using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ZaldeDor.Licensing;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Settings;
using ZaldeDor.Surface;

namespace ZaldeDor.Layouts;

/// <summary>
/// The floater menu's layout entries: Quick Apps, Workspaces, Panel Layouts, Snapshots,
/// Deskspaces and Saved Home Positions, and the title-bar gestures that recall the saved homes.
/// The full-version features are checked on every click, as the licence registry declares them.
/// The constructor that takes the surface itself is in LayoutFeatures.Surface.cs.
/// </summary>
public sealed partial class LayoutFeatures
{
    /// <summary>The one surface's features, for the title-bar gestures, which are hooked as each
    /// panel is built.</summary>
    private static LayoutFeatures? _current;

    private readonly ILayoutSurface _surface;
    /// <summary>The surface's window: its screens and its place on them.</summary>
    private readonly TopLevel _top;

    private static string QuickAppsPath() => Path.Combine(AppSettings.ConfigDirectory(), "window-snapshot.quick.json");

    private LayoutFeatures(ILayoutSurface surface, TopLevel top)
    {
        _surface = surface;
        _top = top;
        // The newest instance replaces any earlier one as the target of the static title-bar hooks
        // and of the Deskspaces callbacks.
        _current = this;
        Deskspaces.Leaving = RememberLayouts;
        Deskspaces.Arrived = ArriveAsync;
        Deskspaces.FloaterPoint = () => FloaterScreenPoint() is { } p ? (p.X, p.Y) : null;
        // A monitor unplugged in per-monitor mode takes its deskspace off the arrangement.
        if (top.Screens is { } screens) screens.Changed += (_, _) => _ = PruneMonitorsAsync();
    }

    // ---------------- Quick Apps ----------------

    public MenuItem QuickAppsSaveItem() => Item("Quick Apps Save",
        "Persistent quick save of your application windows - position and size of every open app window. Recall it anytime with Quick Apps Load.",
        () =>
        {
            if (!FeatureTier.Require("Layout.QuickSave") || !SnapshotsWork()) return;
            var snap = WindowSnapshots.Capture("Quick Apps");
            LayoutStore.Save(QuickAppsPath(), snap);
            LayoutToast.Show("Quick Apps", $"{snap.Windows.Count} window(s) saved.", 2000);
        });

    public MenuItem QuickAppsLoadItem() => Item("Quick Apps Load",
        "Put the application windows back where Quick Apps Save found them, starting any that have been closed.",
        async () =>
        {
            if (!FeatureTier.Require("Layout.QuickSave") || !SnapshotsWork()) return;
            if (!File.Exists(QuickAppsPath())) { LayoutToast.Show("Quick Apps", "Nothing saved yet - use Quick Apps Save first.", 3000); return; }
            // Places the windows and starts missing programs, but never closes other windows.
            var (placed, launched, _) = await WindowSnapshots.RestoreAsync(LayoutStore.Load<WindowSnapshot>(QuickAppsPath()), true, true, false);
            LayoutToast.Show("Quick Apps", $"{placed} window(s) placed, {launched} app(s) started.", 3000);
        });

    /// <summary>Quick Panels Load: the panel layout Quick Panels Save wrote, panels added or
    /// removed to match. Returns how many panels it placed.</summary>
    public int QuickLoadPanels()
    {
        if (!FeatureTier.Require("Layout.QuickSave")) return 0;
        // Returns 0 without loading anything when the feature is not licensed.
        return LayoutSync.Apply(_surface, PanelLayout.Load(PanelLayout.QuickPath()));
    }

    // ---------------- Workspaces ----------------

    public MenuItem WorkspacesMenu() => Dynamic("🗂 Workspaces",
        "Save everything about a way of working - the panel layout, the pinned User Apps, and where your programs' windows are - and bring it all back from one entry.",
        menu =>
        {
            menu.Items.Add(Item("💾 Save Current...", "Save panels, pinned apps and window positions under a name; load or delete saved ones.", async () =>
            {
                if (FeatureTier.Require("Layout.Workspaces")) await LayoutDialogs.ShowWorkspacesAsync(this);
            }));
            var all = LayoutStore.LoadWorkspaces();
            if (all.Count > 0) menu.Items.Add(new Separator());
            foreach (var w in all)
            {
                menu.Items.Add(Item(w.Name, $"{w.SectionsSummary} - saved {w.Saved:g}", async () =>
                {
                    if (!FeatureTier.Require("Layout.Workspaces")) return;
                    // A menu entry applies every section the workspace holds.
                    await ApplyWorkspaceAsync(w, w.CymerexLayout != null, w.CymerexContents != null,
                        w.WindowsLayout != null, w.WindowsContents != null);
                }));
            }
        });

    public WorkspaceEntry CaptureWorkspace(string name, bool cymerexLayout, bool cymerexContents,
        bool windowsLayout, bool windowsContents)
    {
        var e = new WorkspaceEntry { Name = name, Saved = DateTime.Now };
        var parts = new List<string>();
        if (cymerexLayout) { e.CymerexLayout = _surface.CapturePanelLayout(); parts.Add("CymeRex Layout"); }
        if (cymerexContents) { e.CymerexContents = CaptureContents(); parts.Add("CymeRex Contents"); }
        // Both apps sections are the same record of the windows: one places them, the other
        // starts the programs that are missing.
        var windows = (windowsLayout || windowsContents) && WindowSnapshots.Unavailable() == null
            ? WindowSnapshots.Capture(name) : null;
        if (windowsLayout && windows != null) { e.WindowsLayout = windows; parts.Add("Apps Layout"); }
        if (windowsContents && windows != null) { e.WindowsContents = windows; parts.Add("Apps Contents"); }
        // With no sections chosen the summary is an empty string.
        e.SectionsSummary = string.Join(" + ", parts);
        return e;
    }

    /// <summary>Applies the chosen sections; Undo puts the CymeRex sections and the window
    /// positions back as they were (started programs stay open).</summary>
    public async Task ApplyWorkspaceAsync(WorkspaceEntry ws, bool cymerexLayout, bool cymerexContents,
        bool windowsLayout, bool windowsContents)
    {
        // The state before applying is captured only for the sections this workspace holds and the
        // caller asked for. Contents of programs are never captured, so Undo moves windows back
        // but never starts or closes programs.
        var before = CaptureWorkspace(ws.Name, cymerexLayout && ws.CymerexLayout != null,
            cymerexContents && ws.CymerexContents != null, windowsLayout && ws.WindowsLayout != null, false);
        await ApplySectionsAsync(ws, cymerexLayout, cymerexContents, windowsLayout, windowsContents);
        UndoService.Push($"Apply workspace \"{ws.Name}\"",
            redo: () => _ = ApplySectionsAsync(ws, cymerexLayout, cymerexContents, windowsLayout, windowsContents),
            undo: () => _ = ApplySectionsAsync(before, cymerexLayout, cymerexContents, windowsLayout, false));
        LayoutToast.Show("Workspaces", $"\"{ws.Name}\" applied.", 2500);
    }

    private async Task ApplySectionsAsync(WorkspaceEntry ws, bool cymerexLayout, bool cymerexContents,
        bool windowsLayout, bool windowsContents)
    {
        _surface.NoteAction();
        var contents = cymerexContents ? ws.CymerexContents : null;
        if (contents != null)
        {
            // The pin list and the per-panel saved lists are written before the layout is applied.
            // The User Apps panels refreshed below then read the new data.
            LayoutStore.WriteRaw(UserAppsSource.PinListPath(), contents.Pins);
            foreach (var (panel, paths) in contents.Lists) PanelLoader.SaveList(panel, paths);
        }
        // The library keeps its copy: the surface may change the layout it is given.
        if (cymerexLayout && ws.CymerexLayout != null)
            LayoutSync.Apply(_surface, LayoutStore.Clone(ws.CymerexLayout), contents?.Files);
        else if (contents != null)
            LayoutSync.ApplyFiles(_surface, contents.Files);
        // User Apps panels with a list in this workspace load it. The others refresh, because the
        // shared pin list may have changed.
        if (contents != null)
            foreach (var p in _surface.LayoutPanels)
                if (p.Content is UserAppsContent u)
                {
                    if (contents.Lists.ContainsKey(p.Name)) u.UseLoadedList(p.Name);
                    else u.Refresh();
                }

        // Apps Layout takes precedence when both are chosen. Either way the windows are placed
        // only when Apps Layout is chosen, programs are started only when this workspace has Apps
        // Contents, and nothing is ever closed.
        var windows = windowsLayout ? ws.WindowsLayout : windowsContents ? ws.WindowsContents : null;
        if (windows != null && SnapshotsWork())
            await WindowSnapshots.RestoreAsync(windows, windowsLayout, windowsContents && ws.WindowsContents != null, false);
    }

    private WorkspaceContents CaptureContents()
    {
        var c = new WorkspaceContents
        {
            Files = LayoutSync.CaptureFiles(_surface),
            Pins = LayoutStore.ReadRaw(UserAppsSource.PinListPath()),
        };
        foreach (var p in _surface.LayoutPanels)
            if (p.Content is UserAppsContent && PanelLoader.HasSavedList(p.Name))
                c.Lists[p.Name] = PanelLoader.LoadSavedPaths(p.Name);
        return c;
    }

    // ---------------- Panel Layouts ----------------

    public MenuItem PanelLayoutsMenu() => Dynamic("📐 Panel Layouts",
        "Named arrangements of CymeRex's own panels - sizes, positions and the folders the Files panels show.",
        menu =>
        {
            menu.Items.Add(Item("Save Panel Layout...", "Save the panels' sizes and positions under a name.", async () =>
            {
                if (!FeatureTier.Require("Layout.PanelLayouts")) return;
                var all = LayoutStore.LoadPanelLayouts();
                var name = await AskNameAsync("Save Panel Layout", "Name for this panel layout:", $"Layout {all.Count + 1}",
                    all.Select(l => l.Name));
                if (name == null) return;
                // Saving under an existing name replaces that entry; AskNameAsync has already
                // asked. The replacement is appended, so it moves to the end of the list.
                all.RemoveAll(l => l.Name == name);
                all.Add(new NamedPanelLayout { Name = name, Saved = DateTime.Now, Layout = _surface.CapturePanelLayout(), Files = LayoutSync.CaptureFiles(_surface) });
                LayoutStore.SavePanelLayouts(all);
                LayoutToast.Show("Panel Layouts", $"\"{name}\" saved.", 2000);
            }));
            var layouts = LayoutStore.LoadPanelLayouts();
            // With nothing saved, the menu holds only the Save item.
            if (layouts.Count == 0) return;
            menu.Items.Add(new Separator());
            foreach (var layout in layouts)
            {
                menu.Items.Add(Item(layout.Name, $"Saved {layout.Saved:g}", () =>
                {
                    // The layout is the one loaded when the menu opened, so it still applies if it
                    // was removed from the library since.
                    if (FeatureTier.Require("Layout.PanelLayouts")) ApplyPanelLayout(layout);
                }));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(RemoveMenu("Remove Panel Layout", layouts.Select(l => l.Name), name =>
            {
                var all = LayoutStore.LoadPanelLayouts();
                all.RemoveAll(l => l.Name == name);
                LayoutStore.SavePanelLayouts(all);
            }));
        });

    private void ApplyPanelLayout(NamedPanelLayout layout)
    {
        var before = _surface.CapturePanelLayout();
        _surface.NoteAction();
        // A clone is applied each time, so a repeated redo starts from the saved layout and not
        // from one the surface has changed.
        int placed = LayoutSync.Apply(_surface, LayoutStore.Clone(layout.Layout), layout.Files);
        UndoService.Push($"Apply panel layout \"{layout.Name}\"",
            redo: () => LayoutSync.Apply(_surface, LayoutStore.Clone(layout.Layout), layout.Files),
            undo: () => LayoutSync.Apply(_surface, before));
        LayoutToast.Show("Panel Layouts", $"\"{layout.Name}\": {placed} panel(s) placed.", 2000);
    }

    // ---------------- Snapshots ----------------

    public MenuItem SnapshotsMenu() => Dynamic("💾 Snapshots",
        "Record the windows that are open and where they are, and put them back later.",
        menu =>
        {
            // Unavailable() returns a reason when window snapshots cannot work here, and null when
            // they can.
            if (WindowSnapshots.Unavailable() is { } why)
            {
                menu.Items.Add(new MenuItem { Header = "(unavailable: " + why + ")", IsEnabled = false });
                return;
            }
            menu.Items.Add(Item("Take Snapshot...", "Record the open windows and their positions.", async () =>
            {
                if (!FeatureTier.Require("Layout.Snapshots")) return;
                var all = LayoutStore.LoadSnapshots();
                var name = await AskNameAsync("Take Snapshot", "Name for this snapshot:", $"Snapshot {all.Count + 1}", all.Select(x => x.Name));
                if (name == null) return;
                var snap = WindowSnapshots.Capture(name);
                all.RemoveAll(x => x.Name == name);
                all.Add(snap);
                LayoutStore.SaveSnapshots(all);
                LayoutToast.Show("Snapshots", $"\"{name}\": {snap.Windows.Count} window(s) recorded.", 2000);
            }));
            var snaps = LayoutStore.LoadSnapshots();
            if (snaps.Count > 0) menu.Items.Add(new Separator());
            foreach (var snap in snaps)
            {
                menu.Items.Add(Item(snap.Name, $"{snap.Windows.Count} window(s), saved {snap.Saved:g}. Restoring closes the windows that are not in it.", async () =>
                {
                    if (!FeatureTier.Require("Layout.Snapshots")) return;
                    if (!await NetworkDialogs.ConfirmAsync("Restore Snapshot",
                            $"Restore \"{snap.Name}\"?\n\nIts windows go back where they were, closed ones are started again, and every open window that is not in the snapshot is CLOSED - save your work first.")) return;
                    // This is the only restore that closes windows not in the snapshot, and it
                    // runs only after the confirmation above.
                    var (placed, launched, closed) = await WindowSnapshots.RestoreAsync(snap, true, true, true);
                    LayoutToast.Show("Snapshots", $"\"{snap.Name}\": {placed} placed, {launched} started, {closed} closed.", 3000);
                }));
            }
            if (snaps.Count > 0)
                menu.Items.Add(RemoveMenu("Remove Snapshot", snaps.Select(x => x.Name), name =>
                {
                    var all = LayoutStore.LoadSnapshots();
                    all.RemoveAll(x => x.Name == name);
                    LayoutStore.SaveSnapshots(all);
                }));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("❓ About Snapshots", null, () => _ = NetworkDialogs.MessageAsync("About Snapshots",
                "A snapshot records the windows that are open and where each one is.\n\n" +
                "Restoring it puts those windows back in place, starts again the programs whose windows were closed since, " +
                "and CLOSES every open window that is not in the snapshot - so save your work first.\n\n" +
                "Where a window lands is finally up to the window manager.")));
        });

    // ---------------- Deskspaces ----------------

    public MenuItem DeskspacesMenu() => Dynamic("🖥 Deskspaces",
        "Separate sets of desktop icons - Work, Gaming, Social - each with its own wallpaper. Files are only ever moved, never copied or deleted.",
        menu =>
        {
            if (Deskspaces.DesktopPath == null)
            {
                menu.Items.Add(new MenuItem { Header = "(this desktop has no desktop folder)", IsEnabled = false });
                return;
            }
            var f = LayoutStore.LoadDeskspaces();
            var slots = DeskspaceMultiMonitor.CurrentMap(f);
            var monitors = DeskspaceMultiMonitor.EnumerateMonitors();
            foreach (var space in f.Spaces)
            {
                string name = space.Name;
                // Lists the 1-based… the Index values of the monitors this space is mapped to in
                // the current per-monitor map.
                var onMonitors = monitors.Where(m => slots.TryGetValue(m.Id, out var n) && n == name).Select(m => m.Index.ToString()).ToList();
                var mi = Item(name + (onMonitors.Count > 0 ? "   (monitor " + string.Join(", ", onMonitors) + ")" : ""),
                    "Park the current desktop icons and bring out this deskspace's.", async () =>
                    {
                        if (FeatureTier.Require("Layout.Deskspaces")) await Deskspaces.SwitchAsync(name, true);
                    });
                mi.ToggleType = MenuItemToggleType.Radio;
                mi.IsChecked = name == f.Active;
                menu.Items.Add(mi);
            }
            if (f.Spaces.Count > 0) menu.Items.Add(new Separator());
            menu.Items.Add(Item("➕ Add Deskspace...", "Create a new deskspace and switch to it.", async () =>
            {
                if (FeatureTier.Require("Layout.Deskspaces")) await DeskspaceDialogs.AddAsync();
            }));
            if (f.Spaces.Count > 0)
            {
                var options = new MenuItem { Header = "⚙ Deskspace Options" };
                foreach (var space in f.Spaces)
                {
                    string name = space.Name;
                    options.Items.Add(Item(name, "System icons, wallpaper, remembered layouts and linked Workspace / Panel Layout / Snapshot.",
                        async () => await DeskspaceDialogs.OptionsAsync(name)));
                }
                menu.Items.Add(options);
                menu.Items.Add(Item("🗑 Remove Deskspace...", "Its icons move into a deskspace you pick, then the empty folder is removed.",
                    async () => await DeskspaceDialogs.RemoveAsync()));
            }
            menu.Items.Add(Item("📂 Open Deskspaces Folder", "Show the folders that hold the parked icons.", () =>
            {
                // The folder is created first so there is always something to open.
                Directory.CreateDirectory(Deskspaces.StoreRoot);
                // The folder path goes in ArgumentList and UseShellExecute is off, so xdg-open
                // gets the path as one argument with no shell parsing.
                var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                psi.ArgumentList.Add(Deskspaces.StoreRoot);
                // Only the Process handle is disposed; the opened program keeps running. Start may
                // return null.
                Process.Start(psi)?.Dispose();
            }));
            // Per-monitor mode places each space's icons on its own monitor, which needs an icon
            // program that takes positions.
            if (monitors.Count > 1 && f.Spaces.Count > 1 && DeskspaceDesktop.IconPlacementAvailable)
            {
                menu.Items.Add(new Separator());
                var perMonitor = Item("🖥 One Deskspace per Monitor", "Show a different deskspace on each monitor.", async () =>
                {
                    // The toggle direction follows the state loaded when the menu opened.
                    if (f.DeskspacesPerMonitorMode) await LeavePerMonitorAsync();
                    else await EnterPerMonitorAsync();
                });
                perMonitor.ToggleType = MenuItemToggleType.CheckBox;
                perMonitor.IsChecked = f.DeskspacesPerMonitorMode;
                menu.Items.Add(perMonitor);
                if (f.DeskspacesPerMonitorMode)
                    menu.Items.Add(Item("🔄 Rotate Deskspaces Across Monitors", "Every monitor's deskspace moves one monitor to the right.",
                        async () => await Deskspaces.RotateDeskspacesAsync(1)));
            }
            if (!DeskspaceDesktop.WallpaperAvailable)
                menu.Items.Add(new MenuItem { Header = "(wallpapers stay as they are: no gsettings or xfconf here)", IsEnabled = false });
        });

    private async Task EnterPerMonitorAsync()
    {
        if (!FeatureTier.Require("Layout.DeskspaceMonitors")) return;
        var f = LayoutStore.LoadDeskspaces();
        Deskspaces.EnsureInitialized(f);
        var monitors = DeskspaceMultiMonitor.EnumerateMonitors();
        // Free users are stopped before any icon is moved.
        if (FeatureTier.IsFree && monitors.Count > FeatureTier.DeskspaceMonitorsFreeCap)
        {
            await NetworkDialogs.MessageAsync("CymeRex - Free Version",
                $"Free CymeRex shows per-monitor Deskspaces on up to {FeatureTier.DeskspaceMonitorsFreeCap} monitors, and this desktop has {monitors.Count}.\n\n" +
                "The full version removes the limit. Nothing you have already made is affected.");
            return;
        }
        Dictionary<string, string> map;
        // With exactly two monitors the user picks a space for each. With three or more the
        // default map is used, seeded by the monitor under the floater, or by null when the
        // floater's screen point is unknown.
        if (monitors.Count == 2)
        {
            // Two monitors: the user picks a space for each; one space cannot be on both.
            var names = f.Spaces.Select(s => s.Name).ToList();
            var picked = await LayoutDialogs.PickTwoAsync("One Deskspace per Monitor",
                monitors[0].Label, names, monitors[1].Label, names, "Apply");
            // Cancelling the picker leaves everything as it was.
            if (picked is not { } p) return;
            map = new() { [monitors[0].Id] = p.Item1, [monitors[1].Id] = p.Item2 };
        }
        else
        {
            var at = FloaterScreenPoint();
            map = DeskspaceMultiMonitor.DefaultMap(f, monitors,
                at is { } pt ? DeskspaceMultiMonitor.MonitorContaining(monitors, pt.X, pt.Y)?.Id : null);
        }
        var errors = new List<string>();
        // Moving the icons runs off the UI thread. The errors list is filled there and only read
        // after the await. The arrangement is saved back on the caller's thread.
        var (icons, enclosures) = await Task.Run(() => DeskspaceMultiMonitor.Apply(f, map, f.Active, monitors, errors));
        LayoutStore.SaveDeskspaces(f);
        LayoutToast.Show("Deskspaces per monitor", $"{icons} item(s) parked, {enclosures} brought out." + Problems(errors), 3000);
    }

    private async Task LeavePerMonitorAsync()
    {
        var f = LayoutStore.LoadDeskspaces();
        var monitors = DeskspaceMultiMonitor.EnumerateMonitors();
        var errors = new List<string>();
        await Task.Run(() => DeskspaceMultiMonitor.Exit(f, monitors, errors));
        LayoutStore.SaveDeskspaces(f);
        LayoutToast.Show("Deskspaces", $"One deskspace again: \"{f.Active}\"." + Problems(errors), 3000);
    }

    private async Task PruneMonitorsAsync()
    {
        var f = LayoutStore.LoadDeskspaces();
        // Outside per-monitor mode an unplugged monitor changes nothing.
        if (!f.DeskspacesPerMonitorMode) return;
        var monitors = DeskspaceMultiMonitor.EnumerateMonitors();
        var errors = new List<string>();
        // The arrangement is saved, and the user told, only when a monitor was actually pruned.
        if (await Task.Run(() => DeskspaceMultiMonitor.PruneMissingMonitors(f, monitors, errors)))
        {
            LayoutStore.SaveDeskspaces(f);
            LayoutToast.Show("Deskspaces", "A monitor went away; its deskspace was parked." + Problems(errors), 3000);
        }
    }

    private static string Problems(List<string> errors) =>
        errors.Count == 0 ? "" : "\n" + string.Join("\n", errors.Take(3));

    /// <summary>The floater's top-left in screen pixels.</summary>
    private PixelPoint? FloaterScreenPoint()
    {
        // Any failure to map the point gives null, which callers treat as "position unknown".
        try { return _top.PointToScreen(_surface.FloaterCanvasPosition); }
        catch { return null; }
    }

    /// <summary>The config files a discrete deskspace keeps as its own. Network identity, chat
    /// and clipboard history live elsewhere and stay shared.</summary>
    private static string[] DiscreteFiles() =>
    [
        AppSettings.DefaultPath(), PanelLayout.DefaultPath(), LayoutStore.WorkspacesPath, LayoutStore.PanelLayoutsPath,
        LayoutStore.SnapshotsPath, LayoutStore.HomeLayoutsPath, LayoutStore.PanelColorsPath,
    ];

    /// <summary>Before a discrete deskspace is parked: its whole CymeRex world and its window
    /// positions are stored with it.</summary>
    private void RememberLayouts(DeskspaceInfo space)
    {
        if (!space.AutoRememberLayouts) return;
        // Geometry and settings are written out first, so the raw files read below hold the
        // current state.
        _surface.CommitGeometry();
        AppSettings.Current.Save();
        var auto = new DeskspaceAutoLayout();
        // Each file is stored by file name only. ArriveAsync looks it up by the same key, and a
        // file missing from the store is left as it is on arrival.
        foreach (var path in DiscreteFiles()) auto.Files[Path.GetFileName(path)] = LayoutStore.ReadRaw(path);
        // When snapshots are unavailable, the space is remembered without window positions.
        if (WindowSnapshots.Unavailable() == null) auto.Windows = WindowSnapshots.Capture(space.Name);
        space.AutoLayout = auto;
    }

    /// <summary>After a deskspace came out: what it remembered, then what it is linked to.
    /// Windows are only repositioned here, never started or closed unasked.</summary>
    private async Task ArriveAsync(DeskspaceInfo space)
    {
        if (space.AutoRememberLayouts && space.AutoLayout is { } auto)
        {
            foreach (var path in DiscreteFiles())
                if (auto.Files.TryGetValue(Path.GetFileName(path), out var json)) LayoutStore.WriteRaw(path, json);
            // The settings are reloaded from the file just written. If that load fails, the
            // settings in use are kept.
            var settings = AppSettings.Load(AppSettings.DefaultPath());
            if (!settings.LoadFailed)
            {
                AppSettings.Current.CopyFrom(settings);
                AppSettings.NotifyChanged("*");
            }
            // Rebuilds the panels from the panel layout file just written back.
            LayoutSync.Apply(_surface, PanelLayout.Load());
            // Windows are placed only: nothing is started and nothing is closed.
            if (auto.Windows != null && SnapshotsWork()) await WindowSnapshots.RestoreAsync(auto.Windows, true, false, false);
        }
        // Links are checked with Includes, not Require, so an arrival skips unlicensed links
        // instead of running the licence check. The linked workspace is applied after the
        // remembered layouts and may override them. The snapshot link runs last, so its window
        // positions win.
        if (space.LinkedWorkspace.Length > 0 && FeatureTier.Includes("Layout.Workspaces")
            && LayoutStore.LoadWorkspaces().LastOrDefault(w => w.Name == space.LinkedWorkspace) is { } ws)
            await ApplySectionsAsync(ws, ws.CymerexLayout != null, ws.CymerexContents != null, ws.WindowsLayout != null, false);
        if (space.LinkedPanelLayout.Length > 0 && FeatureTier.Includes("Layout.PanelLayouts")
            && LayoutStore.LoadPanelLayouts().FirstOrDefault(l => l.Name == space.LinkedPanelLayout) is { } pl)
            LayoutSync.Apply(_surface, LayoutStore.Clone(pl.Layout), pl.Files);
        if (space.LinkedSnapshot.Length > 0 && FeatureTier.Includes("Layout.Snapshots") && SnapshotsWork()
            && LayoutStore.LoadSnapshots().FirstOrDefault(x => x.Name == space.LinkedSnapshot) is { } snap)
            await WindowSnapshots.RestoreAsync(snap, true, false, false);
    }

    // ---------------- Saved Home Positions ----------------

    public MenuItem SavedHomePositionsMenu() => Dynamic("🏠 Saved Home Positions",
        "Several saved arrangements of every panel's size and position, each recalled with a slide. The mouse wheel over a title bar steps through them; a double-click on a title bar flips between Home 1 and the last one used.",
        menu =>
        {
            var file = LayoutStore.LoadHomes();
            foreach (var h in file.Homes)
            {
                string name = h.Name;
                // The dot marks the home used last.
                menu.Items.Add(Item((name == file.LastUsed ? "● " : "    ") + name, "Slide the panels to this home.", () => RecallHome(name)));
            }
            if (file.Homes.Count > 0) menu.Items.Add(new Separator());
            var saveAs = new MenuItem { Header = "Save current as..." };
            saveAs.Items.Add(Item("＋ New home", "Save the panels' current sizes and positions as a new home.", async () =>
            {
                // The default name counts the homes as loaded when the menu opened. The taken
                // names are reloaded, so a home saved since still asks before it is replaced.
                var name = await AskNameAsync("Saved Home Positions", "Name for this home:", $"Home {file.Homes.Count + 1}",
                    LayoutStore.LoadHomes().Homes.Select(x => x.Name));
                if (name != null) SaveHome(name);
            }));
            foreach (var h in file.Homes)
            {
                string name = h.Name;
                saveAs.Items.Add(Item(name, "Replace this home with the panels' current sizes and positions.", () => SaveHome(name)));
            }
            menu.Items.Add(saveAs);
            if (file.Homes.Count == 0) return;
            var rename = new MenuItem { Header = "Rename..." };
            foreach (var h in file.Homes)
            {
                string name = h.Name;
                rename.Items.Add(Item(name, null, async () =>
                {
                    var all = LayoutStore.LoadHomes();
                    // The home's own name is left out of the taken list, so keeping it unchanged
                    // does not ask to replace anything.
                    var to = await AskNameAsync("Rename Home", $"New name for \"{name}\":", name, all.Homes.Select(x => x.Name).Where(x => x != name));
                    // The home may have been removed while the dialog was open.
                    if (to == null || all.Homes.FirstOrDefault(x => x.Name == name) is not { } home) return;
                    home.Name = to;
                    // LastUsed and LastOther follow the rename, so the gestures keep finding the
                    // home.
                    if (all.LastUsed == name) all.LastUsed = to;
                    if (all.LastOther == name) all.LastOther = to;
                    LayoutStore.SaveHomes(all);
                }));
            }
            menu.Items.Add(rename);
            menu.Items.Add(RemoveMenu("Remove...", file.Homes.Select(x => x.Name), name =>
            {
                var all = LayoutStore.LoadHomes();
                all.Homes.RemoveAll(x => x.Name == name);
                LayoutStore.SaveHomes(all);
            }));
        });

    private void SaveHome(string name)
    {
        var fl = _surface.FloaterCanvasPosition;
        var layout = new PanelLayout();
        // Homes keep where each panel actually is, as an offset from the floater, which is what a
        // glide moves it back to.
        foreach (var p in _surface.LayoutPanels)
        {
            var b = p.Bounds;
            // Panels without a finite position or a positive size are left out of the home.
            if (!double.IsFinite(b.X) || !double.IsFinite(b.Y) || b.Width <= 0 || b.Height <= 0) continue;
            layout.Set(p.Name, new PanelGeometry
            {
                Anchor = nameof(AnchorEdge.Custom), Dx = b.X - fl.X, Dy = b.Y - fl.Y,
                Width = b.Width, Height = b.Height, Type = p.Type, Hidden = p.Hidden,
            });
        }
        var file = LayoutStore.LoadHomes();
        var home = file.Homes.FirstOrDefault(h => h.Name == name);
        // A new home is appended to the end. An existing one is replaced in place and keeps its
        // position in the list.
        if (home == null) file.Homes.Add(home = new NamedPanelLayout { Name = name });
        home.Saved = DateTime.Now;
        home.Layout = layout;
        // Saving a home makes it the last used, which is what the ● mark and the gestures go by.
        file.LastUsed = name;
        LayoutStore.SaveHomes(file);
        LayoutToast.Show("Saved Home Positions", $"\"{name}\" saved.", 2000);
    }

    private void RecallHome(string name)
    {
        var file = LayoutStore.LoadHomes();
        if (file.Homes.FirstOrDefault(h => h.Name == name) is not { } home) return;
        var targets = new List<PanelAnimator.Target>();
        foreach (var p in _surface.LayoutPanels)
            if (home.Layout.For(p.Name) is { } g)
                targets.Add(new PanelAnimator.Target(p, g.Dx, g.Dy, g.Width, g.Height));
        _surface.NoteAction();
        // The input shape follows every frame, and the final geometry is committed once the slide
        // ends.
        PanelAnimator.Slide(targets, _surface.FloaterCanvasPosition, _surface.SurfaceSize, true,
            onFrame: _surface.RefreshInputShape, onDone: _surface.CommitGeometry);
        file.LastUsed = name;
        // Homes[0] exists here because the home was found. LastOther remembers the last home other
        // than the first, for FlipHome.
        if (name != file.Homes[0].Name) file.LastOther = name;
        LayoutStore.SaveHomes(file);
        Console.WriteLine($"[layouts] home \"{name}\" recalled");
    }

    /// <summary>The mouse wheel over a title bar: the next (+1) or previous (-1) saved home.</summary>
    private void StepHome(int direction)
    {
        var homes = LayoutStore.LoadHomes();
        int n = homes.Homes.Count;
        if (n == 0) return;
        int at = homes.Homes.FindIndex(h => h.Name == homes.LastUsed);
        // Wraps in both directions, since C# % can return a negative number. With n = 3 and the
        // last used home at 0, stepping -1 gives ((0 - 1) % 3 + 3) % 3 = 2. When the last used
        // name is not in the list, +1 starts at the first home and -1 at the last.
        int next = at < 0 ? (direction > 0 ? 0 : n - 1) : ((at + direction) % n + n) % n;
        RecallHome(homes.Homes[next].Name);
    }

    /// <summary>A double-click on a title bar: Home 1, or from Home 1 back to the last other home used.</summary>
    private void FlipHome()
    {
        var homes = LayoutStore.LoadHomes();
        if (homes.Homes.Count == 0) return;
        string first = homes.Homes[0].Name;
        // Away from Home 1, a double-click goes to Home 1.
        if (homes.LastUsed != first) { RecallHome(first); return; }
        // From Home 1 it goes to the last other home if that still exists, else to the last home
        // in the list. With only one home nothing happens.
        string? other = homes.Homes.Any(h => h.Name == homes.LastOther) ? homes.LastOther
            : homes.Homes.Count > 1 ? homes.Homes[^1].Name : null;
        if (other != null) RecallHome(other);
    }

    /// <summary>Every panel's title bar: the wheel steps through the Saved Home Positions (Ctrl +
    /// wheel stays the icon zoom) and a double-click flips between Home 1 and the last one used.</summary>
    public static void HookTitleBar(Border titleBar)
    {
        titleBar.PointerWheelChanged += (_, e) =>
        {
            // Ctrl + wheel is left unhandled so the icon zoom still gets it.
            if (_current == null || e.Delta.Y == 0 || e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
            // With no homes the event stays unhandled and keeps routing.
            if (LayoutStore.LoadHomes().Homes.Count == 0) return;
            // Wheel down (negative Delta.Y) steps to the next home, wheel up to the previous one.
            _current.StepHome(e.Delta.Y < 0 ? 1 : -1);
            e.Handled = true;
        };
        // Tunnel, handled or not: the title bar's own press handler starts a move.
        titleBar.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (_current != null && e.ClickCount == 2 && e.GetCurrentPoint(titleBar).Properties.IsLeftButtonPressed)
                _current.FlipHome();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    // ---------------- helpers ----------------

    private static bool SnapshotsWork()
    {
        // No reason means snapshots work. Otherwise the reason is shown and the caller stops.
        if (WindowSnapshots.Unavailable() is not { } why) return true;
        LayoutToast.Show("Window positions", "Not available here: " + why, 3000);
        return false;
    }

    /// <summary>A name typed by the user, trimmed; null when cancelled or empty. Taking a name
    /// that exists asks first, since it replaces that entry.</summary>
    private static async Task<string?> AskNameAsync(string title, string prompt, string initial, IEnumerable<string> taken)
    {
        var name = (await NetworkDialogs.TextEntryAsync(title, prompt, initial))?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        // The name is matched after trimming and with case-sensitive equality. Declining the
        // replacement cancels.
        if (taken.Contains(name) && !await NetworkDialogs.ConfirmAsync(title, $"\"{name}\" exists already. Replace it?")) return null;
        return name;
    }

    private static MenuItem RemoveMenu(string header, IEnumerable<string> names, Action<string> remove)
    {
        var menu = new MenuItem { Header = header };
        foreach (var name in names)
        {
            menu.Items.Add(Item(name, null, async () =>
            {
                // Nothing is removed unless confirmed. Each remove callback reloads the file, so
                // it works on the library as it is now.
                if (await NetworkDialogs.ConfirmAsync(header, $"Remove \"{name}\"?")) remove(name);
            }));
        }
        return menu;
    }

    /// <summary>A submenu filled each time it opens, so it always shows the library as saved now.</summary>
    private static MenuItem Dynamic(string header, string tip, Action<MenuItem> fill)
    {
        var menu = new MenuItem { Header = header };
        ToolTip.SetTip(menu, tip);
        // A placeholder makes it a submenu before the first opening.
        menu.Items.Add(new MenuItem { Header = "...", IsEnabled = false });
        menu.SubmenuOpened += (_, e) =>
        {
            // Nested submenus raise the event too (it bubbles); only this menu's own opening refills.
            if (!ReferenceEquals(e.Source, menu)) return;
            menu.Items.Clear();
            // If fill throws, the menu keeps whatever items were added before the failure.
            try { fill(menu); }
            catch (Exception ex) { Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); }
        };
        return menu;
    }

    private static MenuItem Item(string header, string? tip, Action onClick) =>
        Item(header, tip, () => { onClick(); return Task.CompletedTask; });

    /// <summary>Like the floater menu's items: the click is logged, and a failing handler is
    /// logged instead of taking the menu down.</summary>
    private static MenuItem Item(string header, string? tip, Func<Task> onClick)
    {
        var mi = new MenuItem { Header = header };
        if (tip != null) ToolTip.SetTip(mi, tip);
        // The handler is async void, so the catch below is what keeps a failing action from
        // escaping the event.
        mi.Click += async (_, e) =>
        {
            // A click bubbles up through the parent items; only the clicked item runs.
            if (!ReferenceEquals(e.Source, mi)) return;
            Console.WriteLine("[menu] " + header);
            try { await onClick(); }
            catch (Exception ex) { Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); }
        };
        return mi;
    }
}
