using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor;
using ZaldeDor.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeDor.Layouts;

/// <summary>
/// Per-monitor deskspaces: monitor enumeration and the rotate/apply/exit flows that move the
/// SHARED desktop folder's files between the space folders and the desktop (a file is
/// physically in exactly one place).
/// For every space other than the active one, DeskspaceInfo.OutIconNames lists the names it
/// has sitting on the desktop.
/// </summary>
public static class DeskspaceMultiMonitor
{
    private const int GridPx = 96;

    // ── enumeration ─────────────────────────────────────────────────────

    public static List<DeskspaceMonitor> EnumerateMonitors()
    {
        // Screens are read from a window, which must happen on the UI thread. Calls from other
        // threads are marshalled there and block until done.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(EnumerateMonitors);
        List<DeskspaceMonitor> list = new();
        try
        {
            Screens? screens = LanPresence.OwnerWindow?.Screens;
            if (screens == null) return list;
            foreach (Screen s in screens.All)
            {
                // Screens without a display name are keyed by geometry. Moving or resizing such a
                // screen therefore gives it a new id, and the saved slots for it stop matching.
                string id = string.IsNullOrWhiteSpace(s.DisplayName)
                    ? $"{s.Bounds.X},{s.Bounds.Y},{s.Bounds.Width}x{s.Bounds.Height}"
                    : s.DisplayName;
                list.Add(new DeskspaceMonitor { Id = id, Bounds = s.Bounds,
                                                Work = s.WorkingArea, IsPrimary = s.IsPrimary });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[deskspaces] monitor list failed: " + ex.Message);
        }
        // left-to-right, then top-to-bottom
        list.Sort((a, b) => a.Bounds.X != b.Bounds.X
            ? a.Bounds.X.CompareTo(b.Bounds.X)
            : a.Bounds.Y.CompareTo(b.Bounds.Y));
        // Indexes are 1-based and follow the left-to-right, then top-to-bottom order.
        for (int i = 0; i < list.Count; i++) list[i].Index = i + 1;
        return list;
    }

    /// <summary>The monitor whose bounds contain (x, y), falling back to the primary, then
    /// to the first monitor.</summary>
    public static DeskspaceMonitor? MonitorContaining(List<DeskspaceMonitor> monitors, int x, int y)
    {
        foreach (DeskspaceMonitor m in monitors)
            if (m.Bounds.Contains(new PixelPoint(x, y))) return m;
        return monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
    }

    // ── the apply / exit moves ──────────────────────────────────────────

    /// <summary>
    /// Applies a monitor→space arrangement and switches to per-monitor mode.
    /// Spaces leaving their monitor return their files to their own folder; spaces new to
    /// the map get their stored icon arrangement on their monitor and their files moved onto
    /// the desktop; the designated (or current) active space stays active when it is on the
    /// map. Returns (iconsMoved, enclosuresMoved) and fills errors.
    /// </summary>
    public static (int icons, int enclosures) Apply(
        DeskspaceFile f,
        Dictionary<string, string> desired,
        string? designated,
        List<DeskspaceMonitor> monitors,
        List<string> errors)
    {
        Deskspaces.EnsureInitialized(f);
        string? desktop = Deskspaces.DesktopPath;
        if (desktop == null) { errors.Add("This desktop has no desktop folder."); return (0, 0); }

        Dictionary<string, string> cur = CurrentOutMap(f);                  // spaceName → monitorId|""
        Dictionary<string, string> ownership = BuildOwnership(f);           // fileName → out-space name
        string outgoing = f.Active;

        // (a) current state: files nobody owns join their monitor's space, and every space
        // with files out gets its current layout snapshotted
        AbsorbUnknownFiles(f, desktop, monitors, ownership);
        SnapshotLayouts(f, desktop, monitors, ownership);

        int iconsMoved = 0;
        int enclosuresMoved = 0;
        HashSet<string> desiredNames = new(desired.Values, StringComparer.Ordinal);
        // This inverts monitor→space into space→monitor. If one space is mapped to several
        // monitors, the first entry wins.
        Dictionary<string, string> newMonitorOf = desired
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);

        // (b) spaces leaving their current monitor: whatever they own physically goes to
        // their own folder
        foreach (KeyValuePair<string, string> on
                 in cur.Where(kv => !(desiredNames.Contains(kv.Key)
                                      && newMonitorOf.TryGetValue(kv.Key, out string? nm) && nm == kv.Value)).ToList())
        {
            DeskspaceInfo? leaver = Find(f, on.Key);
            if (leaver == null) continue;
            List<string> names;
            // The active space keeps no list of its own files; when it leaves with an empty list,
            // its files are everything on the desktop not claimed by another space. Its wallpaper
            // and system icons are captured here so they can be restored when it returns.
            if (on.Key == outgoing && leaver.OutIconNames.Count == 0)
            {
                // the outgoing space owns everything on the desktop nobody else owns
                names = SafeEntries(desktop).Where(n => !ownership.ContainsKey(n)).ToList();
                (string light, string dark) = DeskspaceDesktop.GetWallpaper();
                if (string.IsNullOrEmpty(leaver.WallpaperUri)) { leaver.WallpaperUri = light; leaver.WallpaperUriDark = dark; }
                DeskspaceDesktop.CaptureSystemIcons(leaver);
            }
            else names = leaver.OutIconNames.ToList();
            // This must run before the arrivals in (c). Otherwise an arriving space's files could
            // be swept into a leaver's folder, and files with the same name would collide on the
            // desktop.
            iconsMoved += Deskspaces.MoveNamed(desktop, Deskspaces.FolderFor(leaver.Name), names, errors, null, true);
            // Moved files stop counting as owned, so the unowned-file scan above never hands them
            // to someone else.
            foreach (string n in names) ownership.Remove(n);
            leaver.OutIconNames.Clear();
            cur.Remove(on.Key);
        }

        // (c) spaces arriving: their stored arrangement on their monitor, then their files
        // onto the desktop
        foreach (string name in desiredNames)
        {
            // Spaces removed in (b) are gone from cur, so only spaces staying on the same monitor
            // are skipped.
            if (cur.ContainsKey(name)) continue;                    // already out, and where intended
            DeskspaceInfo? arriving = Find(f, name);
            if (arriving == null) { errors.Add("Deskspace \"" + name + "\" not found."); continue; }
            DeskspaceMonitor? dest = monitors.FirstOrDefault(m => m.Id == newMonitorOf[name]);
            // Icon positions are written onto the files while they are still in the space folder,
            // before the move below, so they land already arranged.
            if (dest != null) PlaceParked(arriving, dest, monitors);
            List<string> movedOut = new();
            enclosuresMoved += Deskspaces.MoveNamed(Deskspaces.FolderFor(arriving.Name), desktop, null, errors, movedOut, true);
            foreach (string n in movedOut) ownership[n] = arriving.Name;
            arriving.OutIconNames = movedOut;
        }

        // (d) the new map, the active space, and the physical wallpaper
        f.DeskspaceMonitorSlots = desired.Select(kv => new DeskspaceMonitorSlot
            { MonitorId = kv.Key, SpaceName = kv.Value }).ToList();
        f.DeskspacesPerMonitorMode = desired.Count > 0;
        foreach (DeskspaceInfo sp in f.Spaces)
            if (!desiredNames.Contains(sp.Name)) sp.OutIconNames.Clear();       // spaces off the map have nothing out
        // If the designated space is not on a non-empty map, the current active space is kept when
        // it is still shown. Failing that, the first mapped space becomes active. With an empty
        // map, Active is left unchanged.
        if (designated != null && desiredNames.Contains(designated)) f.Active = designated;
        else if (!desiredNames.Contains(f.Active) && desired.Count > 0) f.Active = desired.Values.First();

        DeskspaceInfo? active = Find(f, f.Active);
        if (active != null) DeskspaceDesktop.ApplySystemIcons(active);
        if (DeskspaceDesktop.PerMonitorWallpaperAvailable)
        {
            foreach (DeskspaceMonitor m in monitors)
                if (desired.TryGetValue(m.Id, out string? s))
                {
                    DeskspaceInfo? sp = Find(f, s);
                    if (sp != null && !string.IsNullOrEmpty(sp.WallpaperUri))
                        DeskspaceDesktop.SetWallpaperOnMonitor(m.Id, sp.WallpaperUri);
                }
        }
        else if (active != null && !string.IsNullOrEmpty(active.WallpaperUri))
            DeskspaceDesktop.SetWallpaper(active.WallpaperUri, active.WallpaperUriDark);

        return (iconsMoved, enclosuresMoved);
    }

    /// <summary>Leaves per-monitor mode: Apply with an empty map, then the active space's
    /// files back onto the desktop with its wallpaper and system icons.</summary>
    public static (int icons, int enclosures) Exit(DeskspaceFile f, List<DeskspaceMonitor> monitors, List<string> errors)
    {
        // The active space is remembered before Apply, because Apply may change f.Active. Apply
        // with an empty map sends every out space home, the active one included, and the second
        // move here brings the preferred space's files back.
        string prefer = f.Active;
        (int icons, int enclosures) = Apply(f, new Dictionary<string, string>(), prefer, monitors, errors);
        DeskspaceInfo? a = Find(f, prefer);
        string? desktop = Deskspaces.DesktopPath;
        if (a != null && desktop != null)
        {
            List<string> movedOut = new();
            // Moved with the final flag false, unlike the moves in Apply.
            enclosures += Deskspaces.MoveNamed(Deskspaces.FolderFor(a.Name), desktop, null, errors, movedOut, false);
            a.OutIconNames.Clear();
            f.Active = a.Name;
            if (!string.IsNullOrEmpty(a.WallpaperUri)) DeskspaceDesktop.SetWallpaper(a.WallpaperUri, a.WallpaperUriDark);
            DeskspaceDesktop.ApplySystemIcons(a);
        }
        f.DeskspacesPerMonitorMode = false;
        f.DeskspaceMonitorSlots.Clear();
        return (icons, enclosures);
    }

    /// <summary>The rotation, free of UI: every space <paramref name="direction"/> monitors
    /// over (wrapping), so with direction 1 monitor N shows what monitor N-1 showed before.</summary>
    public static Dictionary<string, string> RotatedMap(DeskspaceFile f, List<DeskspaceMonitor> monitors, int direction)
    {
        List<string> ids = monitors.Select(m => m.Id).ToList();
        Dictionary<string, string> cur = CurrentMap(f);
        List<string> names = ids.Select(id => cur.TryGetValue(id, out string? n) ? n : "").ToList();
        // With fewer than two monitors, rotation is a no-op and the current map is returned as is.
        if (names.Count < 2) return cur;
        // Normalises any direction, negative included, into 0..Count-1. E.g. 3 monitors, direction
        // -1: ((-1 % 3) + 3) % 3 = 2.
        int rot = ((direction % names.Count) + names.Count) % names.Count;
        Dictionary<string, string> target = new();
        for (int i = 0; i < ids.Count; i++)
        {
            // Monitor i takes the space that sat rot monitors before it. With 3 monitors and rot
            // 1, monitor 0 gets the name from monitor 2. Empty slots stay empty and are left out
            // of the target.
            string n = names[((i - rot) + names.Count) % names.Count];
            if (!string.IsNullOrEmpty(n)) target[ids[i]] = n;
        }
        return target;
    }

    /// <summary>The current arrangement, or empty when per-monitor mode is off.</summary>
    public static Dictionary<string, string> CurrentMap(DeskspaceFile f)
    {
        Dictionary<string, string> dict = new(StringComparer.Ordinal);
        if (!f.DeskspacesPerMonitorMode) return dict;
        foreach (DeskspaceMonitorSlot slot in f.DeskspaceMonitorSlots)
            if (!string.IsNullOrEmpty(slot.MonitorId) && !string.IsNullOrEmpty(slot.SpaceName))
                dict[slot.MonitorId] = slot.SpaceName;
        return dict;
    }

    /// <summary>The default arrangement: the floater's monitor shows the active space; the
    /// other spaces fill the remaining monitors in order. Without the floater's monitor the
    /// active space goes to the first monitor.</summary>
    public static Dictionary<string, string> DefaultMap(DeskspaceFile f, List<DeskspaceMonitor> monitors, string? floaterMonitorId)
    {
        Dictionary<string, string> map = new();
        List<string> others = f.Spaces.Select(d => d.Name).Where(n => n != f.Active).ToList();
        foreach (DeskspaceMonitor m in monitors)
        {
            if (m.Id == floaterMonitorId) map[m.Id] = f.Active;
            else if (others.Count > 0) { map[m.Id] = others[0]; others.RemoveAt(0); }
        }
        // If the floater's monitor is unknown or missing, the first monitor is overwritten with
        // the active space. The space that was placed there is dropped from the map.
        if (!map.ContainsValue(f.Active) && monitors.Count > 0) map[monitors[0].Id] = f.Active;
        return map;
    }

    /// <summary>Drops monitors that no longer exist from the arrangement: with at most one
    /// surviving space per-monitor mode is left, otherwise the surviving arrangement is
    /// applied. Returns whether anything changed.</summary>
    public static bool PruneMissingMonitors(DeskspaceFile f, List<DeskspaceMonitor> monitors, List<string> errors)
    {
        if (!f.DeskspacesPerMonitorMode) return false;
        HashSet<string> ids = new(monitors.Select(m => m.Id));
        Dictionary<string, string> cur = CurrentMap(f);
        Dictionary<string, string> survivors = cur
            .Where(kv => ids.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // Removing a monitor that held no space needs no re-apply.
        if (survivors.Count == cur.Count) return false;     // the removed one held no space
        // One surviving space is no per-monitor arrangement, so the mode is left entirely.
        if (survivors.Count <= 1) { Exit(f, monitors, errors); return true; }
        Apply(f, survivors, null, monitors, errors);
        return true;
    }

    // ── icon bookkeeping ────────────────────────────────────────────────

    private static DeskspaceInfo? Find(DeskspaceFile f, string name)
        => f.Spaces.FirstOrDefault(d => d.Name == name);

    private static IEnumerable<string> SafeEntries(string dir)
    {
        try { return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName)
                      .Where(n => !string.IsNullOrEmpty(n))!.Cast<string>().ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>space name → monitor id for every space with files on the desktop: a space
    /// with a monitor, or the active space with "".</summary>
    private static Dictionary<string, string> CurrentOutMap(DeskspaceFile f)
    {
        Dictionary<string, string> dict = new(StringComparer.Ordinal);
        if (f.DeskspacesPerMonitorMode)
            foreach (DeskspaceMonitorSlot slot in f.DeskspaceMonitorSlots)
                if (!string.IsNullOrEmpty(slot.SpaceName)) dict[slot.SpaceName] = slot.MonitorId;
        // The active space always counts as out, on "" (no monitor) unless a slot places it.
        if (!string.IsNullOrEmpty(f.Active) && !dict.ContainsKey(f.Active)) dict[f.Active] = "";
        return dict;
    }

    /// <summary>Which non-active space each file on the desktop was put there for.</summary>
    private static Dictionary<string, string> BuildOwnership(DeskspaceFile f)
    {
        Dictionary<string, string> dict = new(StringComparer.Ordinal);
        foreach (DeskspaceInfo sp in f.Spaces)
            if (sp.Name != f.Active)
                foreach (string n in sp.OutIconNames)
                    dict[n] = sp.Name;
        return dict;
    }

    /// <summary>Files on the desktop nobody owns (created by an app, or dropped on the
    /// desktop): given to the space shown on the monitor under the file's icon, else to the
    /// active space.</summary>
    private static void AbsorbUnknownFiles(
        DeskspaceFile f,
        string desktop,
        List<DeskspaceMonitor> monitors,
        Dictionary<string, string> ownership)
    {
        // Only runs in per-monitor mode. Outside it, unowned files belong implicitly to the active
        // space.
        if (!f.DeskspacesPerMonitorMode) return;
        Dictionary<string, string> current = CurrentMap(f);
        DeskspaceInfo? active = Find(f, f.Active);
        foreach (string name in SafeEntries(desktop))
        {
            if (ownership.ContainsKey(name)) continue;
            // Files the active space already lists are skipped, so they are never handed to
            // another space.
            if (active != null && active.OutIconNames.Contains(name)) continue;
            if (DeskspaceDesktop.IconPlacementAvailable
                && DeskspaceDesktop.ReadIconPosition(Path.Combine(desktop, name), monitors) is (int ix, int iy)
                && MonitorContaining(monitors, ix, iy) is DeskspaceMonitor iconMonitor
                && current.TryGetValue(iconMonitor.Id, out string? owner) && owner != f.Active)
            {
                ownership[name] = owner;
                DeskspaceInfo? ownerSpace = Find(f, owner);
                // The owner's slot names a space that no longer exists; the file is still marked
                // owned so it is not given to the active space.
                if (ownerSpace == null) continue;
                ownerSpace.OutIconNames.Add(name);
                continue;
            }
            active?.OutIconNames.Add(name);
        }
    }

    /// <summary>Stores work-area-relative icon layouts for the active space and every space
    /// on a monitor. When the active space lists no files of its own, its files are the
    /// desktop's minus those owned by other spaces.</summary>
    private static void SnapshotLayouts(
        DeskspaceFile f,
        string desktop,
        List<DeskspaceMonitor> monitors,
        Dictionary<string, string> ownership)
    {
        if (!DeskspaceDesktop.IconPlacementAvailable) return;
        Dictionary<string, string> current = CurrentMap(f);
        foreach (DeskspaceInfo sp in f.Spaces)
        {
            bool isActive = sp.Name == f.Active;
            // Only spaces with files currently on the desktop have positions to snapshot.
            if (!isActive && !current.ContainsValue(sp.Name)) continue;
            List<string> files;
            if (isActive && sp.OutIconNames.Count == 0)
                files = SafeEntries(desktop).Where(n => !ownership.ContainsKey(n)).ToList();
            else files = sp.OutIconNames;
            List<IconLayoutEntry> layout = new();
            foreach (string name in files)
            {
                // A file with no readable icon position is left out of the layout.
                if (DeskspaceDesktop.ReadIconPosition(Path.Combine(desktop, name), monitors) is not (int px, int py)) continue;
                if (MonitorContaining(monitors, px, py) is not DeskspaceMonitor m) continue;
                layout.Add(new IconLayoutEntry
                {
                    Name = name,
                    X = (double)(px - m.Work.X) / Math.Max(1, m.Work.Width),
                    Y = (double)(py - m.Work.Y) / Math.Max(1, m.Work.Height)
                });
            }
            // An empty read keeps the previous layout rather than erasing it.
            if (layout.Count > 0) sp.IconLayout = layout;
        }
    }

    /// <summary>Re-creates a space's stored icon arrangement onto its (new) monitor: cell by
    /// cell from its saved relative position, first free cell if taken or not stored.</summary>
    private static void PlaceParked(DeskspaceInfo space, DeskspaceMonitor m, List<DeskspaceMonitor> monitors)
    {
        if (!DeskspaceDesktop.IconPlacementAvailable) return;
        string spaceDir = Deskspaces.FolderFor(space.Name);
        List<string> entries = SafeEntries(spaceDir).ToList();
        // The grid has at least 1×1 cells even when the work area is smaller than one 96 px cell.
        int cols = Math.Max(1, m.Work.Width / GridPx);
        int rows = Math.Max(1, m.Work.Height / GridPx);
        bool[,] used = new bool[cols, rows];
        List<string> untaken = new();
        foreach (string name in entries)
        {
            IconLayoutEntry? e = space.IconLayout.FirstOrDefault(x => x.Name == name);
            if (e != null)
            {
                // Maps a relative position (0..1) of the work area back onto its cell, the same
                // scale the snapshot used; positions past the last whole cell are clamped. E.g.
                // work width 1920, X 0.5: 0.5 × 1920 / 96 = 10, column 10, clamped to 0..19.
                int col = Math.Clamp((int)Math.Round(e.X * m.Work.Width / (double)GridPx), 0, cols - 1);
                int row = Math.Clamp((int)Math.Round(e.Y * m.Work.Height / (double)GridPx), 0, rows - 1);
                // When two saved positions fall in the same cell, the later file goes to the
                // first-free pass below.
                if (!used[col, row])
                {
                    used[col, row] = true;
                    DeskspaceDesktop.WriteIconPosition(Path.Combine(spaceDir, name),
                        m.Work.X + col * GridPx, m.Work.Y + row * GridPx, monitors);
                    continue;
                }
            }
            untaken.Add(name);
        }
        foreach (string name in untaken)
        {
            bool placed = false;
            // Free cells are filled column by column, top to bottom.
            for (int c = 0; c < cols && !placed; c++)
                for (int r = 0; r < rows && !placed; r++)
                    if (!used[c, r])
                    {
                        used[c, r] = true;
                        DeskspaceDesktop.WriteIconPosition(Path.Combine(spaceDir, name),
                            m.Work.X + c * GridPx, m.Work.Y + r * GridPx, monitors);
                        placed = true;
                    }
            // Once the grid is full, the remaining icons stack at the work area's top-left corner.
            if (!placed) DeskspaceDesktop.WriteIconPosition(Path.Combine(spaceDir, name), m.Work.X, m.Work.Y, monitors);
        }
    }
}
