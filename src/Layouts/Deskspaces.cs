using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZaldeDor.Licensing;
using ZaldeDor.Platform;

namespace ZaldeDor.Layouts;

/// <summary>
/// Deskspaces: sets of desktop icons. The space that owns the desktop has its files ON the desktop;
/// every other space's files wait in its own folder under ~/"CymeRex Deskspaces". Switching moves
/// them (never copies, never deletes). The dialogs are in Deskspaces.Dialogs.cs, the per-monitor
/// mode in DeskspaceMultiMonitor.
/// </summary>
public static class Deskspaces
{
    /// <summary>The name the desktop's icons get when the first deskspace is made.</summary>
    private const string DefaultName = "Default";

    /// <summary>The folder holding one folder per deskspace.</summary>
    public static string StoreRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CymeRex Deskspaces");

    /// <summary>
    /// The desktop folder (XDG_DESKTOP_DIR), or null where there is none. A desktop directory set to
    /// the home folder itself (the xdg-user-dirs way of turning it off) counts as none: moving "the
    /// desktop's files" would move the whole home folder.
    /// </summary>
    public static string? DesktopPath
    {
        get
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return null;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.GetFullPath(desktop).TrimEnd('/') == Path.GetFullPath(home).TrimEnd('/') ? null : desktop;
        }
    }

    /// <summary>Set by LayoutFeatures: runs before a switch parks the outgoing space (a discrete
    /// space remembers its layouts here).</summary>
    public static Action<DeskspaceInfo>? Leaving;

    /// <summary>Set by LayoutFeatures: runs once the incoming space is on the desktop (its linked
    /// Workspace, Panel Layout and Snapshot, or its remembered layouts).</summary>
    public static Func<DeskspaceInfo, Task>? Arrived;

    /// <summary>Where the floater sits on screen, for "the space on the floater's monitor";
    /// LayoutFeatures points it at the floater, the pointer stands in until then.</summary>
    public static Func<(int X, int Y)?> FloaterPoint = X11Pointer.GetPosition;

    /// <summary>Before the first deskspace, the desktop's own icons become "Default", which owns
    /// the desktop, with the wallpaper and system icons showing now. Every space gets its folder.</summary>
    public static void EnsureInitialized(DeskspaceFile f)
    {
        if (f.Spaces.Count == 0)
        {
            var first = new DeskspaceInfo { Name = DefaultName };
            (first.WallpaperUri, first.WallpaperUriDark) = DeskspaceDesktop.GetWallpaper();
            DeskspaceDesktop.CaptureSystemIcons(first);
            f.Spaces.Add(first);
            f.Active = first.Name;
        }
        // A file naming no active space (edited by hand) hands the desktop to the first one.
        if (f.Spaces.All(s => s.Name != f.Active)) f.Active = f.Spaces[0].Name;
        foreach (var s in f.Spaces)
            Directory.CreateDirectory(FolderFor(s.Name));
    }

    public static string FolderFor(string space) => Path.Combine(StoreRoot, space);

    /// <summary>
    /// Moves the named entries (null: every entry) from one folder to another and returns how many
    /// moved. A name already taken at the destination is never overwritten: it stays put and is
    /// reported in <paramref name="errors"/>. <paramref name="keepIconPositions"/> moves through
    /// `gio move`, which carries the icon-position metadata along.
    /// </summary>
    public static int MoveNamed(string fromDir, string toDir, List<string>? names, List<string> errors,
        List<string>? movedOut, bool keepIconPositions)
    {
        List<string> entries;
        try
        {
            entries = names ?? Directory.EnumerateFileSystemEntries(fromDir).Select(Path.GetFileName).OfType<string>().ToList();
        }
        catch (Exception ex)
        {
            errors.Add($"{fromDir}: {ex.Message}");
            return 0;
        }
        Directory.CreateDirectory(toDir);
        int moved = 0;
        foreach (string name in entries)
        {
            string from = Path.Combine(fromDir, name), to = Path.Combine(toDir, name);
            // A listed name that is already gone (deleted by the user meanwhile) is skipped quietly.
            if (!File.Exists(from) && !Directory.Exists(from) && !IsLink(from)) continue;
            if (File.Exists(to) || Directory.Exists(to) || IsLink(to))
            {
                errors.Add($"\"{name}\" is already in {Path.GetFileName(toDir)} - left where it was.");
                continue;
            }
            bool ok = keepIconPositions ? DeskspaceDesktop.GioMove(from, to) : PlainMove(from, to);
            if (!ok) { errors.Add($"\"{name}\" could not be moved."); continue; }
            moved++;
            movedOut?.Add(name);
        }
        return moved;
    }

    private static bool IsLink(string path)
    {
        try { return new FileInfo(path).LinkTarget != null; }
        catch { return false; }
    }

    private static bool PlainMove(string from, string to)
    {
        try
        {
            if (Directory.Exists(from) && !IsLink(from)) Directory.Move(from, to);
            else File.Move(from, to);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Adds a space (and its folder). It starts with the wallpaper and system icons showing now.
    /// Refused, with the reason in <paramref name="err"/>, for an empty or taken name, and past the
    /// free version's deskspace count.
    /// </summary>
    public static bool Create(DeskspaceFile f, string raw, out string err)
    {
        EnsureInitialized(f);
        string name = SanitizeName(raw);
        if (name.Length == 0) { err = "Please enter a name (letters, digits, spaces)."; return false; }
        if (f.Spaces.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            err = $"There is already a deskspace called \"{name}\".";
            return false;
        }
        if (FeatureTier.IsFree && f.Spaces.Count >= FeatureTier.DeskspacesFreeCap)
        {
            err = $"Free CymeRex includes {FeatureTier.DeskspacesFreeCap} deskspaces, and you have {f.Spaces.Count} already.\n\n" +
                  "The full version removes the limit. Nothing you have already made is affected.";
            return false;
        }
        var active = f.Spaces.First(s => s.Name == f.Active);
        var space = new DeskspaceInfo
        {
            Name = name,
            ShowRecycleBin = active.ShowRecycleBin, ShowThisPC = active.ShowThisPC,
            ShowUserFiles = active.ShowUserFiles, ShowNetwork = active.ShowNetwork,
        };
        (space.WallpaperUri, space.WallpaperUriDark) = DeskspaceDesktop.GetWallpaper();
        Directory.CreateDirectory(FolderFor(name));
        f.Spaces.Add(space);
        err = "";
        return true;
    }

    /// <summary>A name that is safe as one folder name: path separators and control characters
    /// become spaces, runs of spaces collapse, at most 60 characters; "." and ".." are empty.</summary>
    public static string SanitizeName(string raw)
    {
        var chars = raw.Select(c => c == '/' || c == '\\' || char.IsControl(c) ? ' ' : c).ToArray();
        string name = string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name.Length > 60) name = name[..60].TrimEnd();
        return name is "." or ".." ? "" : name;
    }

    /// <summary>
    /// "Copy icons from" another space: launchers (.desktop files) are copied; every other file
    /// or folder is linked, so the new space shows it without a second copy of the real file.
    /// </summary>
    public static int CopyContentsFrom(DeskspaceFile f, string from, string to, List<string> errors)
    {
        var source = f.Spaces.FirstOrDefault(s => s.Name == from);
        string? desktop = DesktopPath;
        if (source == null) { errors.Add($"No deskspace is called \"{from}\"."); return 0; }
        string dest = FolderFor(to);
        Directory.CreateDirectory(dest);
        List<string> paths;
        // A space that is out has its files on the desktop: the active space all that no other
        // space put there, a space out on a monitor the names it lists.
        if (desktop != null && from == f.Active)
        {
            var others = f.Spaces.Where(s => s.Name != from).SelectMany(s => s.OutIconNames).ToHashSet();
            paths = Directory.EnumerateFileSystemEntries(desktop).Where(p => !others.Contains(Path.GetFileName(p))).ToList();
        }
        else if (desktop != null && source.OutIconNames.Count > 0)
            paths = source.OutIconNames.Select(n => Path.Combine(desktop, n)).ToList();
        else
            paths = Directory.EnumerateFileSystemEntries(FolderFor(from)).ToList();
        int copied = 0;
        foreach (string path in paths)
        {
            string target = Path.Combine(dest, Path.GetFileName(path));
            try
            {
                if (File.Exists(target) || Directory.Exists(target)) continue;
                if (path.EndsWith(".desktop", StringComparison.Ordinal) && File.Exists(path)) File.Copy(path, target);
                else File.CreateSymbolicLink(target, new FileInfo(path).LinkTarget ?? path);
                copied++;
            }
            catch (Exception ex) { errors.Add($"{Path.GetFileName(path)}: {ex.Message}"); }
        }
        return copied;
    }

    /// <summary>
    /// Gives the desktop to <paramref name="name"/>: the outgoing space's files go into its folder
    /// (with its wallpaper and system icons noted), the incoming space's come out, and its
    /// wallpaper and icons are applied. Per-monitor mode is left first. <paramref name="notify"/>
    /// shows the result as a toast.
    /// </summary>
    public static async Task SwitchAsync(string name, bool notify)
    {
        var f = LayoutStore.LoadDeskspaces();
        var errors = new List<string>();
        string? desktop = DesktopPath;
        if (desktop == null)
        {
            LayoutToast.Show("Deskspaces", "This desktop has no desktop folder, so there are no icons to switch.", 4000);
            return;
        }
        EnsureInitialized(f);
        var incoming = f.Spaces.FirstOrDefault(s => s.Name == name);
        if (incoming == null) { LayoutToast.Show("Deskspaces", $"No deskspace is called \"{name}\".", 3000); return; }
        if (name == f.Active && !f.DeskspacesPerMonitorMode)
        {
            if (notify) LayoutToast.Show("Deskspaces", $"\"{name}\" is already on the desktop.", 2000);
            return;
        }
        var outgoing = f.Spaces.First(s => s.Name == f.Active);
        Leaving?.Invoke(outgoing);

        var monitors = f.DeskspacesPerMonitorMode ? DeskspaceMultiMonitor.EnumerateMonitors() : new List<DeskspaceMonitor>();
        int parked = 0, brought = 0;
        await Task.Run(() =>
        {
            if (f.DeskspacesPerMonitorMode) DeskspaceMultiMonitor.Exit(f, monitors, errors);
            // Exit may have put the incoming space out already (it was the active one).
            if (f.Active == name) return;
            outgoing = f.Spaces.First(s => s.Name == f.Active);
            (outgoing.WallpaperUri, outgoing.WallpaperUriDark) = DeskspaceDesktop.GetWallpaper();
            DeskspaceDesktop.CaptureSystemIcons(outgoing);
            parked = MoveNamed(desktop, FolderFor(outgoing.Name), null, errors, null, true);
            brought = MoveNamed(FolderFor(name), desktop, null, errors, null, true);
            f.Active = name;
            incoming.OutIconNames.Clear();
            if (!string.IsNullOrEmpty(incoming.WallpaperUri))
                DeskspaceDesktop.SetWallpaper(incoming.WallpaperUri, incoming.WallpaperUriDark);
            DeskspaceDesktop.ApplySystemIcons(incoming);
        });
        LayoutStore.SaveDeskspaces(f);
        if (Arrived != null) await Arrived(incoming);

        if (notify || errors.Count > 0)
        {
            string msg = $"{parked} item(s) parked in \"{outgoing.Name}\", {brought} brought out.";
            if (errors.Count > 0) msg += "\n" + string.Join("\n", errors.Take(3));
            LayoutToast.Show($"Deskspace \"{name}\"", msg, 3000);
        }
    }

    /// <summary>
    /// Removes a space that does not own the desktop: every file it holds moves into
    /// <paramref name="dest"/> (onto the desktop when that space is out), then its empty folder is
    /// removed. A file that cannot move stops the removal and is reported.
    /// </summary>
    public static bool Remove(DeskspaceFile f, string name, string dest, List<string> errors, out int moved)
    {
        moved = 0;
        var space = f.Spaces.FirstOrDefault(s => s.Name == name);
        var into = f.Spaces.FirstOrDefault(s => s.Name == dest);
        if (space == null || into == null || name == f.Active || name == dest)
        {
            errors.Add($"\"{name}\" cannot be removed into \"{dest}\".");
            return false;
        }
        bool destOut = dest == f.Active || into.OutIconNames.Count > 0;
        string? desktop = DesktopPath;
        string target = destOut && desktop != null ? desktop : FolderFor(dest);
        var movedNames = new List<string>();
        int errorsBefore = errors.Count;
        moved = MoveNamed(FolderFor(name), target, null, errors, movedNames, true);
        // Names that join a space out on a monitor are that space's from now on.
        if (target == desktop && dest != f.Active) into.OutIconNames.AddRange(movedNames);
        if (errors.Count > errorsBefore) return false;
        try { Directory.Delete(FolderFor(name)); }   // never recursive: only an empty folder goes
        catch (Exception ex) { errors.Add($"The folder of \"{name}\" was left: {ex.Message}"); return false; }
        f.Spaces.Remove(space);
        return true;
    }

    /// <summary>Per-monitor mode: every monitor's deskspace moves <paramref name="direction"/>
    /// monitors over; the space that lands on the floater's monitor owns the desktop.</summary>
    public static async Task RotateDeskspacesAsync(int direction)
    {
        var f = LayoutStore.LoadDeskspaces();
        if (!f.DeskspacesPerMonitorMode)
        {
            LayoutToast.Show("Deskspaces", "Rotate works in per-monitor mode (Deskspaces › One Deskspace per Monitor).", 3000);
            return;
        }
        var monitors = DeskspaceMultiMonitor.EnumerateMonitors();
        var map = DeskspaceMultiMonitor.RotatedMap(f, monitors, direction);
        string? designated = FloaterPoint() is { } p
            && DeskspaceMultiMonitor.MonitorContaining(monitors, p.X, p.Y) is { } m
            && map.TryGetValue(m.Id, out var s) ? s : null;
        var errors = new List<string>();
        await Task.Run(() => DeskspaceMultiMonitor.Apply(f, map, designated, monitors, errors));
        LayoutStore.SaveDeskspaces(f);
        string msg = string.Join(", ", monitors.Where(x => map.ContainsKey(x.Id)).Select(x => $"{x.Index}: {map[x.Id]}"));
        if (errors.Count > 0) msg += "\n" + string.Join("\n", errors.Take(3));
        LayoutToast.Show("Deskspaces rotated", msg, 3000);
    }
}
