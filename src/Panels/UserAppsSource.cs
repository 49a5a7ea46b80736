using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ZaldeDor.Panels;

/// <summary>
/// One thing that can be shown in the User Apps grid: an application, a
/// folder, or a file.  Applications keep a reference to their parsed
/// DesktopEntry so they can be launched properly; everything else is just
/// opened with xdg-open.
/// </summary>
public sealed class LaunchItem
{
    public required string Name { get; init; }
    public required LaunchKind Kind { get; init; }

    /// <summary>Shown under the name: a command, a comment or a path.</summary>
    public string Detail { get; init; } = "";

    /// <summary>Resolved icon file, or null.</summary>
    public string? IconPath { get; init; }

    public DesktopEntry? Entry { get; init; }

    /// <summary>Absolute path, for folders and files.</summary>
    public string? Path { get; init; }
}

/// <summary>
/// Builds the User Apps grid.
///
/// The source is a plain text file of what you pin, plus the desktop
/// (anything on the Desktop is already there), plus every installed
/// application.
/// </summary>
public static class UserAppsSource
{
    /// <summary>~/.config/cymerex/userapps.txt</summary>
    public static string PinListPath()
    {
        string cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A relative XDG_CONFIG_HOME is ignored, matching the base-directory rule that only
        // absolute values count.
        if (string.IsNullOrWhiteSpace(cfg) || !Path.IsPathRooted(cfg))
            cfg = Path.Combine(Home(), ".config");
        return Path.Combine(cfg, "cymerex", "userapps.txt");
    }

    private static string Home() =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Everything, pinned entries first.  Deduplicated by path, so an
    /// application that is pinned twice still appears once.
    /// </summary>
    public static List<LaunchItem> LoadAll()
    {
        var items = new List<LaunchItem>();
        // Ordinal comparison, so paths differing only in case are distinct items, as they are on a
        // Linux file system.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (string pinned in PinnedPaths())
            AddPath(items, seen, pinned);

        // The Desktop, read live, so files and shortcuts appear as you drop them.
        string desktop = Path.Combine(Home(), "Desktop");
        if (Directory.Exists(desktop))
        {
            // Sorted by name in the current culture, ignoring case, so Desktop items have a stable
            // order; an unreadable Desktop adds nothing.
            foreach (string path in SafeEntries(desktop)
                         .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
            {
                AddPath(items, seen, path);
            }
        }

        // And every application on the system.
        try
        {
            foreach (DesktopEntry entry in DesktopEntry.LoadAll())
            {
                // Applications are deduplicated by display name, not by file; two installed
                // entries sharing a Name show once, and the first one returned wins.
                if (seen.Add("app:" + entry.Name))
                {
                    items.Add(new LaunchItem
                    {
                        Name    = entry.Name,
                        Kind    = LaunchKind.App,
                        Detail  = string.IsNullOrWhiteSpace(entry.Comment)
                                  ? entry.ExecCommand() : entry.Comment,
                        IconPath = IconIndex.Lookup(entry.IconName),
                        Entry   = entry,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[userapps] could not read installed applications: {ex.Message} "
                + $"- showing the {items.Count} pinned and desktop item(s) anyway");
        }

        return items;
    }

    /// <summary>Adds one path, as an application, folder or file as appropriate.</summary>
    internal static void AddPath(List<LaunchItem> items, HashSet<string> seen, string path)
    {
        // Folders and files share the seen set with "app:"-prefixed application names; the prefix
        // keeps an application called like a path from colliding with it. Duplicate paths are
        // dropped here, so the first occurrence wins: pinned before Desktop.
        if (!seen.Add(path)) return;

        if (Directory.Exists(path))
        {
            items.Add(new LaunchItem
            {
                Name   = Path.GetFileName(path.TrimEnd('/')) is { Length: > 0 } n ? n : path,
                Kind   = LaunchKind.Folder,
                Detail = path,
                IconPath = FolderIcon(path),
                Path   = path,
            });
            return;
        }

        if (!File.Exists(path)) return;

        if (Path.GetExtension(path).Equals(".desktop", StringComparison.OrdinalIgnoreCase))
        {
            DesktopEntry? e = DesktopEntry.TryParse(path);
            if (e is not null && !string.IsNullOrWhiteSpace(e.Name))
            {
                // Pinning an application by its .desktop path makes it one.
                seen.Add("app:" + e.Name);   // so the LoadAll pass does not add it twice
                items.Add(new LaunchItem
                {
                    Name     = e.Name,
                    Kind     = LaunchKind.App,
                    Detail   = string.IsNullOrWhiteSpace(e.Comment) ? e.ExecCommand() : e.Comment,
                    IconPath = IconIndex.Lookup(e.IconName),
                    Entry    = e,
                });
                return;
            }
            // An unreadable .desktop file is shown for what it is.
        }

        items.Add(new LaunchItem
        {
            Name     = Path.GetFileName(path),
            Kind     = LaunchKind.File,
            Detail   = path,
            IconPath = FileIcon(path),
            Path     = path,
        });
    }

    /// <summary>
    /// The pin list, one path per line.  Lines starting with # and blank
    /// lines are ignored, and ~/ is expanded.  The file is seeded on first
    /// run, because an empty grid gives the user nothing to edit.
    /// </summary>
    private static IEnumerable<string> PinnedPaths()
    {
        string list = PinListPath();

        if (!File.Exists(list))
        {
            // Seeded the first time, so the grid is not empty.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(list)!);
                File.WriteAllText(list, DefaultPinList());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[userapps] could not seed {list}: {ex.Message}");
                // Returning nothing here leaves the file absent, so seeding is retried on the next
                // load.
                return Array.Empty<string>();
            }
        }

        try
        {
            return File.ReadAllLines(list)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#'))
                .Select(Expand)
                .ToList();
        }
        catch (Exception)
        {
            // A list that exists but cannot be read yields an empty pin set rather than failing
            // the whole grid.
            return Array.Empty<string>();
        }
    }

    /// <summary>~/ -> the user's home directory.</summary>
    private static string Expand(string line)
    {
        if (line.StartsWith("~/", StringComparison.Ordinal))
            return Path.Combine(Home(), line[2..]);
        return line;
    }

    private static string DefaultPinList()
    {
        return
            "# CymeRex - User Apps panel\n" +
            "# One path per line: a program, a file or a folder. They are all shortcuts.\n" +
            "# Lines starting with # are ignored. ~/ means your home directory.\n" +
            "# Anything on your Desktop is added automatically; this list comes first.\n" +
            "\n" +
            "~/\n" +
            "~/Documents\n" +
            "~/Downloads\n" +
            "~/Pictures\n" +
            "~/Music\n" +
            "~/Videos\n";
    }

    /// <summary>
    /// Adds a path to the end of the pin list.  Returns false if it is
    /// already pinned (or the file could not be written).
    ///
    /// Pinning is of a SHORTCUT, not a moved thing: the file or folder is
    /// not touched.
    /// </summary>
    public static bool Pin(string path)
    {
        try
        {
            string list = PinListPath();
            Directory.CreateDirectory(Path.GetDirectoryName(list)!);

            var have = File.Exists(list) ? File.ReadAllLines(list).ToList() : new List<string>();
            // Compared against each trimmed line after ~/ expansion, so a path already pinned in
            // ~/ form is not written a second time.
            if (have.Any(l => Expand(l.Trim()) == path))
                return false;                       // already pinned

            have.Add(path);
            File.WriteAllLines(list, have);
            // Called only after the list was written; a failure in it never turns a successful pin
            // into false.
            ForgetRemoved(path);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[userapps] pin failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Takes a newly pinned path off the settings' list of removed grid
    /// items, so it shows again.
    /// </summary>
    private static void ForgetRemoved(string path)
    {
        try
        {
            var s = Settings.AppSettings.Current;
            var removed = s.UserGridRemoved;
            // Saved only when something was actually removed, so pinning an item that was never
            // hidden writes no settings.
            if (removed is { Count: > 0 } && removed.Remove(path))
                s.Save();
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Removes a path from the pin list.  Its line is cut out entirely (so
    /// the file does not fill up with blanks), and the 0-based index it
    /// held is returned in lineIndex so an Undo can put it back exactly
    /// where it was.
    ///
    /// Only a line whose trimmed, expanded text IS the path is removed -
    /// a weaker comparison could take an unrelated line with it.  Nothing
    /// else on disk is touched.
    /// </summary>
    public static bool Unpin(string path, out int lineIndex)
    {
        lineIndex = -1;
        try
        {
            string list = PinListPath();
            if (!File.Exists(list))
                return false;                       // nothing pinned, nothing to do

            var lines = File.ReadAllLines(list).ToList();
            // Comments and blank lines are skipped and each line is trimmed and expanded before
            // comparing, so "~/Music" matches the full home path but a substring or a
            // commented-out line never does.
            int at = lines.FindIndex(l => l.Trim().Length > 0
                                        && !l.TrimStart().StartsWith('#')
                                        && Expand(l.Trim()) == path);
            if (at < 0)
                return false;                       // not pinned

            lines.RemoveAt(at);
            File.WriteAllLines(list, lines);
            // Set only after the write succeeds; on any failure lineIndex stays -1, which PinAt
            // clamps to the top.
            lineIndex = at;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[userapps] unpin failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Puts PATH back at index LINEINDEX (0-based) of the pin list, or at
    /// the end if the list has since grown shorter than that.  Returns
    /// false if it is already pinned.
    /// </summary>
    public static bool PinAt(string path, int lineIndex)
    {
        try
        {
            // IsPinned compares expanded paths, so "~/x" and its full form count as the same pin.
            if (IsPinned(path)) return false;

            string list = PinListPath();
            Directory.CreateDirectory(Path.GetDirectoryName(list)!);

            var lines = File.Exists(list) ? File.ReadAllLines(list).ToList() : new List<string>();
            // A stale index is clamped: negative goes to the start, anything past the end appends,
            // so Undo still succeeds after the list shrank.
            int at = Math.Clamp(lineIndex, 0, lines.Count);
            lines.Insert(at, path);
            File.WriteAllLines(list, lines);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[userapps] pin failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Whether a path is currently in the pin list (expanded, so
    /// ~/ and its full form count as the same thing).</summary>
    public static bool IsPinned(string path)
    {
        try { return PinnedPaths().Any(p => p == path); }
        catch { return false; }
    }

    /// <summary>
    /// Adds a path at the FIRST pinned slot.  Lines starting with # are
    /// comments and are skipped, so the new pin lands before the first
    /// real entry.  Returns false if already pinned.
    /// </summary>
    public static bool PinFirst(string path)
    {
        try
        {
            if (IsPinned(path)) return false;
            string list = PinListPath();
            Directory.CreateDirectory(Path.GetDirectoryName(list)!);

            var lines = File.Exists(list) ? File.ReadAllLines(list).ToList() : new List<string>();
            // The first non-blank, non-comment line; if there is none, the pin goes at the end,
            // after the header comments.
            int at = lines.FindIndex(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'));
            if (at < 0) at = lines.Count;
            lines.Insert(at, path);
            File.WriteAllLines(list, lines);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[userapps] pin failed: " + ex.Message);
            return false;
        }
    }

    private static IEnumerable<string> SafeEntries(string dir)
    {
        // EnumerateFileSystemEntries is lazy, so errors met while iterating, not just on the first
        // call, reach the caller rather than this catch.
        try { return Directory.EnumerateFileSystemEntries(dir); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    // ------------------------------------------------------------ icons

    internal static string FolderIcon(string path)
    {
        string leaf = Path.GetFileName(path.TrimEnd('/')).ToLowerInvariant();
        // Compared after trimming slashes, so the seeded "~/" entry, which expands to home plus a
        // trailing slash, still gets the home icon.
        if (path.TrimEnd('/') == Home().TrimEnd('/'))
            return IconIndex.First("user-home", "folder-home", "folder");

        return leaf switch
        {
            "documents"  => IconIndex.First("folder-documents",  "user-documents",  "folder"),
            "downloads"  => IconIndex.First("folder-download",   "folder-downloads", "user-download", "folder"),
            "pictures"   => IconIndex.First("folder-pictures",   "user-pictures",   "folder"),
            "music"      => IconIndex.First("folder-music",      "user-music",      "folder"),
            "videos"     => IconIndex.First("folder-videos",     "user-videos",     "folder"),
            "desktop"    => IconIndex.First("user-desktop",      "folder"),
            _            => IconIndex.First("folder"),
        };
    }

    internal static string FileIcon(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png" or ".jpg" or ".gif" or ".bmp" or ".svg" or ".ico" or ".jpeg" or ".webp"
                => IconIndex.First("image-x-generic", "image", "text-x-generic"),
            ".mp4" or ".wmv" or ".avi" or ".mkv" or ".mov" or ".webm"
                => IconIndex.First("video-x-generic", "video", "text-x-generic"),
            ".mp3" or ".wav" or ".aac" or ".ogg" or ".m4a" or ".flac"
                => IconIndex.First("audio-x-generic", "audio", "text-x-generic"),
            ".pdf"
                => IconIndex.First("application-pdf", "x-office-document", "text-x-generic"),
            ".zip" or ".tar" or ".rar" or ".bz2" or ".gz" or ".xz" or ".7z"
                => IconIndex.First("package-x-generic", "application-x-archive", "text-x-generic"),
            ".cpp" or ".sh" or ".py" or ".pl" or ".rb" or ".js" or ".cs" or ".c" or ".h"
                => IconIndex.First("text-x-script", "text-x-generic"),
            ".doc" or ".odt" or ".rtf" or ".docx"
                => IconIndex.First("x-office-document", "text-x-generic"),
            ".ods" or ".xls" or ".csv" or ".xlsx"
                => IconIndex.First("x-office-spreadsheet", "text-x-generic"),
            ".ppt" or ".odp" or ".pptx"
                => IconIndex.First("x-office-presentation", "text-x-generic"),
            _ => IsExecutable(path)
                ? IconIndex.First("application-x-executable", "text-x-generic")
                : IconIndex.First("text-x-generic", "text"),
        };
    }

    /// <summary>Whether the file has an execute bit set.  Linux and macOS only.</summary>
    private static bool IsExecutable(string path)
    {
        // File.GetUnixFileMode is unsupported on Windows, so other systems report not executable
        // without calling it.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return false;
        try
        {
            // Any one execute bit counts, so a file executable by others only is still shown as a
            // program.
            return (File.GetUnixFileMode(path)
                        & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch (Exception) { return false; }
    }

    // ---------------------------------------------------------- launching

    /// <summary>
    /// Opens a file or folder with xdg-open - the route every Linux
    /// file manager uses.
    /// </summary>
    public static AppLauncher.Result Open(string path)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "xdg-open",
                UseShellExecute    = false,
                WorkingDirectory   = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? Home(),
            };
            psi.ArgumentList.Add(path);

            Process? p = Process.Start(psi);
            if (p is null) return new AppLauncher.Result(false, "xdg-open returned nothing", -1);

            try { Behaviour.WaitWatchdog.WatchLaunch(p.Id, path); } catch { /* non-fatal */ }
            // Only the Process handle is released; xdg-open keeps running and its exit code is
            // never checked, so success means it was started.
            p.Dispose();
            return new AppLauncher.Result(true, "opened " + Path.GetFileName(path.TrimEnd('/')), -1);
        }
        catch (Exception ex)
        {
            return new AppLauncher.Result(false, "could not open: " + ex.Message, -1);
        }
    }
}
