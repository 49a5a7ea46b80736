using System.Text.RegularExpressions;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>
/// How the Panel Loader turns a scan into panel items: the installed .desktop apps, files matched by
/// filetype category, or files matched by a custom search pattern. Lists can be saved per panel and rebuilt.
/// </summary>
public static class PanelLoader
{
    /// <summary>Hard cap on the items placed per panel.</summary>
    public const int ItemCap = 500;

    /// <summary>The single combined panel holding every .desktop launcher.</summary>
    public const string AllAppsPanelName = "All Apps";

    /// <summary>Filetype presets for the Filter pattern. "Custom" is first.</summary>
    public static IEnumerable<(string Name, string Pattern)> Presets()
    {
        // "Custom" must stay first. Its empty pattern is treated as "*" by the glob scan.
        yield return ("Custom", "");
        // Each category becomes a ';'-joined glob. For example, Archives gives
        // "*.zip;*.rar;*.7z;*.tar;*.gz".
        foreach (var c in All)
            yield return (c.Name, string.Join(";", c.Extensions.Select(e => "*." + e)));
    }

    /// <summary>The user's home folder: $HOME, or the user profile folder when it is not set.</summary>
    public static string HomeFolder()
    {
        string? home = Environment.GetEnvironmentVariable("HOME");
        // An empty $HOME is treated the same as an unset one.
        return string.IsNullOrEmpty(home) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : home;
    }

    /// <summary>
    /// The autoload-style scan: every valid .desktop entry on the machine, in name order,
    /// deduplicated by name.
    /// </summary>
    public static List<string> ScanAllApps()
    {
        // The comparison ignores case, so "Firefox" and "firefox" count as one app.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<(string Name, string Path)>();
        foreach (DesktopEntry e in DesktopEntry.LoadAll())
        {
            if (string.IsNullOrWhiteSpace(e.Name) || string.IsNullOrWhiteSpace(e.SourcePath)) continue;
            if (!seen.Add(e.Name)) continue;   // the first discovered entry of that name wins
            rows.Add((e.Name, e.SourcePath));
        }
        // Rows are sorted by display name, but only the paths are returned.
        rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return rows.Select(r => r.Path).ToList();
    }

    /// <summary>Directories the file scan never descends into: Trash contents cannot be launched from a panel.</summary>
    private static readonly HashSet<string> SkipDirNames = new(StringComparer.Ordinal) { ".Trash", "Trash" };

    /// <summary>
    /// Walks <paramref name="root"/> (depth-first when recursive, else only its immediate contents),
    /// checking for a stop every iteration and visiting each directory before it is enumerated.
    /// Directories that fail to enumerate are skipped silently.
    /// </summary>
    private static void Walk(string root, bool recursive, Func<bool> shouldStop, Action<string> visitDirectory,
        IProgress<string>? progress, CancellationToken ct)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        int visited = 0;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // The stop check runs before each pop, so once the cap is reached no further directory
            // is visited.
            if (shouldStop()) return;
            // The stack is LIFO, so the walk goes depth-first. Siblings are visited in the reverse
            // of GetDirectories order.
            string dir = stack.Pop();
            visited++;
            // Progress is reported only for every 10th directory, to keep UI updates infrequent on
            // large trees.
            if (progress != null && visited % 10 == 0) progress.Report(dir);
            visitDirectory(dir);
            if (!recursive) continue;
            string[] subdirs;
            // A directory whose subfolders cannot be listed is still visited itself; only its
            // descent is skipped.
            try { subdirs = Directory.GetDirectories(dir); }
            catch { continue; }
            foreach (var sub in subdirs)
            {
                if (ShouldSkipDir(sub)) continue;
                // Reparse points (symlinked folders) are not followed, so a link pointing back up
                // the tree cannot make the walk loop forever.
                try { if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                catch { continue; }   // unreadable subfolder - skip it
                stack.Push(sub);
            }
        }
    }

    /// <summary>
    /// The loader's directory-skip rule: Trash contents are inert, so the file scan never offers them.
    /// Matches ".Trash" and ".Trash-*" (".Trash-1000", ...) and the visible "Trash" folder - but for "Trash"
    /// only at the XDG trash path <c>~/.local/share/Trash</c>, so a user's own folder that happens to be
    /// named Trash elsewhere is still a valid scan target.
    /// </summary>
    private static bool ShouldSkipDir(string fullPath)
    {
        string name = Path.GetFileName(fullPath);
        // ".Trash-<uid>" folders such as ".Trash-1000" are per-user trash folders at volume roots.
        // They are skipped wherever they occur.
        if (name.StartsWith(".Trash-", StringComparison.Ordinal)) return true;
        return SkipDirNames.Contains(name)
               && (name != "Trash" || fullPath.EndsWith("/.local/share/Trash", StringComparison.Ordinal));
    }

    /// <summary>Files in <paramref name="roots"/> (and every subdirectory when recursive) whose extension
    /// matches, capped at <paramref name="cap"/>.</summary>
    public static List<string> ScanFilesByExtensions(IEnumerable<string> roots, string[] extensions, bool recursive,
        int cap = ItemCap, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var results = new List<string>();
        // This normalises "jpg", ".jpg" and "JPG" all to ".jpg", matching the lower-cased
        // Path.GetExtension result below.
        var extSet = new HashSet<string>(extensions.Select(x => "." + x.TrimStart('.').ToLowerInvariant()));
        // Duplicate roots are scanned only once, so the same files are not collected twice.
        foreach (var root in roots.Distinct(StringComparer.Ordinal))
        {
            if (results.Count >= cap) break;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            // Passing the cap as the stop predicate ends Walk early. The check at the top of the
            // loop also skips any remaining roots.
            Walk(root, recursive, () => results.Count >= cap, dir =>
            {
                string[] files;
                try { files = Directory.GetFiles(dir); }
                catch { return; }
                foreach (var f in files)
                {
                    if (results.Count >= cap) break;
                    // A file without an extension yields "" and never matches, since every set
                    // entry starts with '.'.
                    if (extSet.Contains(Path.GetExtension(f).ToLowerInvariant())) results.Add(f);
                }
            }, progress, ct);
        }
        return results;
    }

    /// <summary>
    /// Files whose file name matches the given glob (';'-separated patterns) or regex, in root and,
    /// when <paramref name="recursive"/>, in every subfolder, capped at <paramref name="cap"/>.
    /// </summary>
    public static List<string> ScanFilesByPattern(string root, string pattern, bool useRegex, bool recursive,
        int cap = ItemCap, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return results;

        if (useRegex)
        {
            Regex rx;
            // IgnoreCase keeps regex matching consistent with the case-insensitive glob branch.
            // The regex is tested against the file name only, not the full path.
            try { rx = new Regex(pattern, RegexOptions.IgnoreCase); }
            catch { return results; }   // invalid regex makes no match
            Walk(root, recursive, () => results.Count >= cap, dir =>
            {
                string[] files;
                try { files = Directory.GetFiles(dir); }
                catch { return; }
                foreach (var f in files)
                {
                    if (results.Count >= cap) break;
                    if (rx.IsMatch(Path.GetFileName(f))) results.Add(f);
                }
            }, progress, ct);
        }
        else
        {
            string[] patterns = pattern.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An empty or all-separator pattern, including the "Custom" preset's "", means every
            // file.
            if (patterns.Length == 0) patterns = ["*"];
            // RecurseSubdirectories stays false because Walk does the descending itself, so the
            // trash and reparse-point skips apply. Letting GetFiles recurse would bypass both.
            var opts = new EnumerationOptions
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                IgnoreInaccessible = true,
                RecurseSubdirectories = false
            };
            Walk(root, recursive, () => results.Count >= cap, dir =>
            {
                foreach (var p in patterns)
                {
                    if (results.Count >= cap) break;
                    string[] files;
                    try { files = Directory.GetFiles(dir, p, opts); }
                    catch { continue; }
                    foreach (var f in files)
                    {
                        if (results.Count >= cap) break;
                        results.Add(f);
                    }
                }
            }, progress, ct);
        }
        // A file that matches two glob patterns, such as "*.txt;a*", is added twice above and
        // appears only once here. The returned count can therefore be below cap even when the cap
        // stopped the scan.
        return results.Distinct(StringComparer.Ordinal).ToList();
    }

    // ---------------- saved panel lists ----------------

    /// <summary>
    /// Where a panel's generated item list lives, keyed by panel name (characters not allowed in a
    /// file name become '_'), so saving again replaces it.
    /// </summary>
    public static string ListPath(string panelName)
    {
        // '/' is replaced explicitly alongside the platform's invalid characters. For example,
        // "Work/Docs" maps to "Work_Docs.txt". Different names can map to the same file and then
        // share a list.
        string safe = new string(panelName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' ? '_' : c).ToArray());
        return Path.Combine(AppSettings.ConfigDirectory(), "panel-loader", safe.Trim() + ".txt");
    }

    /// <summary>True when a list was saved for this panel.</summary>
    public static bool HasSavedList(string panelName) => File.Exists(ListPath(panelName));

    /// <summary>Persists a panel's generated item list, one path per line under a small comment header.</summary>
    public static bool SaveList(string panelName, IEnumerable<string> paths)
    {
        try
        {
            string file = ListPath(panelName);
            // GetDirectoryName cannot be null here, because ListPath always combines a folder with
            // the file name.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var lines = new List<string>
            {
                "# CymeRex Panel Loader - items of the panel \"" + panelName + "\"",
                "# One path per line: a .desktop entry, a file or a folder. Lines starting with # are ignored."
            };
            // The saved list is capped at ItemCap just like the scans, so a reload never exceeds
            // it.
            lines.AddRange(paths.Take(ItemCap));
            File.WriteAllLines(file, lines);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[panelloader] could not save the list for '{panelName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>The paths saved for a panel, comments and blank lines dropped; empty when there were none.</summary>
    public static List<string> LoadSavedPaths(string panelName)
    {
        try
        {
            string file = ListPath(panelName);
            if (!File.Exists(file)) return new List<string>();
            // Lines are trimmed before the '#' test, so indented comments are dropped as well.
            return File.ReadAllLines(file).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[panelloader] could not read the list for '{panelName}': {ex.Message}");
            return new List<string>();
        }
    }

    /// <summary>Removes a panel's saved list. Missing list is fine.</summary>
    public static void DeleteList(string panelName)
    {
        try { string file = ListPath(panelName); if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) { Console.WriteLine($"[panelloader] could not delete the list for '{panelName}': {ex.Message}"); }
    }

    /// <summary>
    /// The panel's saved paths rebuilt into <see cref="LaunchItem"/>s.
    /// </summary>
    public static List<LaunchItem> LoadSavedItems(string panelName) =>
        ItemsFromPaths(LoadSavedPaths(panelName));

    /// <summary>Builds launch items from already-generated paths, skipping duplicates. Used by
    /// <see cref="LoadSavedItems"/>.</summary>
    public static List<LaunchItem> ItemsFromPaths(IEnumerable<string> paths)
    {
        var items = new List<LaunchItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // One seen set is shared across all paths, so repeated entries in a saved list produce one
        // item.
        foreach (var p in paths) UserAppsSource.AddPath(items, seen, p);
        return items;
    }

    // ---------------- multiply in stack ----------------

    /// <summary>
    /// CymeRex panel offsets for the multiply stack: 3 panels per column, each column one panel-width
    /// further left; within a column panels go downward, one panel height + gap apart, starting one
    /// panel height + gap below the root panel.
    /// </summary>
    public static (double X, double Y) StackOffset(int index, double panelWidth, double panelHeight, double gap = 10)
    {
        // Example: index 4 with width 200, height 100 and gap 10 gives column 1, row 1. That
        // yields X = -210 and Y = 110 + 110 = 220. Index 0 sits directly below the root at (0,
        // 110).
        int column = index / 3;
        int row = index % 3;
        return (-column * (panelWidth + gap), panelHeight + gap + row * (panelHeight + gap));
    }

    /// <summary>A named list of file extensions.</summary>
    public sealed record Category(string Name, string[] Extensions)
    {
        /// <summary>The lower-cased name.</summary>
        public string Lower => Name.ToLowerInvariant();
    }

    /// <summary>
    /// These initializers run in textual order, so every category must be declared above All;
    /// moving one below it would leave a null entry in All.
    /// </summary>
    public static readonly Category Images = new("Images", ["jpg", "jpeg", "png", "gif", "bmp", "webp", "tiff", "tif", "ico", "svg"]);
    public static readonly Category Videos = new("Videos", ["mp4", "mkv", "avi", "mov", "wmv", "flv", "webm", "m4v"]);
    public static readonly Category Documents = new("Documents", ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "odt", "csv"]);
    public static readonly Category Audio = new("Audio", ["mp3", "wav", "flac", "aac", "ogg", "wma", "m4a"]);
    public static readonly Category Archives = new("Archives", ["zip", "rar", "7z", "tar", "gz"]);

    /// <summary>Every filetype category.</summary>
    public static readonly Category[] All = [Images, Videos, Documents, Audio, Archives];
}
