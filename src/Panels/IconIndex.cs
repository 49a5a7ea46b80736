using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeDor.Panels;

/// <summary>
/// One shared filesystem pass that resolves an icon NAME ("firefox",
/// "system-file-manager", "drive-removable-media") to a file under the
/// standard icon roots.
///
/// Names are indexed from EVERY theme and pixmaps, and every consumer
/// resolves through this one object.
/// </summary>
public static class IconIndex
{
    // The icon THEME an app is drawn in is a runtime preference, not something
    // the filesystem says. The order here is only the tie-break: when the SAME
    // name exists in several themes, the theme earliest in this list wins, and
    // among equals the size closest to 64 wins.
    private static readonly List<string> ThemeOrder = new()
    {
        "Yaru", "Adwaita", "Papirus", "breeze", "gnome", "oxygen", "hicolor"
    };

    // Themes that often hold no usable full-colour app drawing, so a real
    // theme always beats them. These rank below every real theme and only
    // win when nothing else has the name.
    private static readonly string[] LastResortThemes =
        { "HighContrast", "mono", "LoColor" };

    /// <summary>
    /// Make the user's ACTUAL icon theme the first theme searched.
    ///
    /// On GNOME/Ubuntu that is what an app draws with. Falls back to the
    /// built-in order quietly off GNOME.
    /// </summary>
    private static void PreferDesktopTheme()
    {
        try
        {
            var psi = new ProcessStartInfo("gsettings")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("get");
            psi.ArgumentList.Add("org.gnome.desktop.interface");
            psi.ArgumentList.Add("icon-theme");

            using var p = Process.Start(psi);
            if (p is null) return;
            // On timeout the process is killed so the background pass is not held up. The built-in
            // order then stays as it is.
            if (!p.WaitForExit(2000)) { try { p.Kill(); } catch { } return; }

            // gsettings prints the value quoted, for example 'Yaru', so the quotes are removed.
            var theme = p.StandardOutput.ReadToEnd().Trim().Trim('\'', '"');
            if (theme.Length == 0) return;

            // Front of the order == best rank == searched first.
            ThemeOrder.Remove(theme);
            // The Remove above keeps the theme from appearing twice after this insert.
            ThemeOrder.Insert(0, theme);
            Console.WriteLine($"[icons] desktop icon theme is {theme}");
        }
        catch (Exception) { }
    }

    private static readonly object _gate = new();
    // Building this map walks many paths; readers see it through volatile
    // publication and wait on the build with a timeout instead of a lock.
    private static Dictionary<string, string>? _map;        // name -> best file
    private static Task? _build;
    private static int _files;
    private static long _ms;
    // Bounded so the pass always finishes.
    private const int MaxFiles = 250_000;

    /// <summary>How long the pass took and how much it found (for the log).</summary>
    public static string Status =>
        _map is null ? "icon index: not built yet"
                     : $"icon index: {_map.Count} names from {_files} files in {_ms}ms";

    public static bool IsReady => _map is not null;

    /// <summary>
    /// Build the index in the background if nothing has asked yet. Safe to call
    /// on every warm-up pass.
    /// </summary>
    public static void Warm()
    {
        lock (_gate)
        {
            // The lock makes sure that concurrent first callers start exactly one build task.
            if (_build is null)
                _build = Task.Run(Build);
        }
    }

    /// <summary>
    /// Resolve an icon name to a file. Rooted paths come back as-is when the
    /// file exists.
    /// </summary>
    public static string? Lookup(string? iconName)
    {
        if (string.IsNullOrWhiteSpace(iconName)) return null;

        // A rooted path is the answer as given.
        if (Path.IsPathRooted(iconName))
            return File.Exists(iconName) ? iconName : null;

        Warm();                       // no-op when already running
        var map = _map;
        if (map is null)
        {
            // Wait a bounded while for the pass rather than returning null on
            // every first lookup.
            try { _build!.Wait(TimeSpan.FromSeconds(6)); } catch { }
            map = _map;
        }
        // After the 6-second wait times out, this returns null. Every later call waits again until
        // the map is published.
        if (map is null) return null;                 // still building; retry later

        // Keys are stored lower-cased with the extension dropped, so the lookup is normalised the
        // same way.
        var key = StripImageExtension(iconName).ToLowerInvariant();
        if (map.TryGetValue(key, out var hit)) return hit;

        // A desktop file may use a reverse-domain name like `org.mozilla.firefox`
        // while the icon on disk is `firefox`. Match the tail too.
        var dot = key.LastIndexOf('.');
        // The bounds make sure the tail is non-empty. For example, "org.mozilla.firefox" falls
        // back to "firefox", but "firefox." gets no retry.
        if (dot > 0 && dot < key.Length - 1 &&
            map.TryGetValue(key.Substring(dot + 1), out hit)) return hit;

        return null;
    }

    public static IReadOnlyDictionary<string, string> All()
    {
        Warm();
        if (_map is null)
        {
            // Same Wait as Lookup, for the same reason.
            try { _build!.Wait(TimeSpan.FromSeconds(6)); } catch { }
        }
        // While the map is unbuilt, each call gets a new empty dictionary, not the shared map.
        return _map ?? new Dictionary<string, string>();
    }

    private static string StripImageExtension(string name)
    {
        foreach (var ext in new[] { ".png", ".xpm", ".svg" })
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return name[..^ext.Length];
        return name;
    }

    /// <summary>
    /// The ROOTS, not the whole filesystem: the places a desktop icon
    /// actually lives.
    /// </summary>
    public static IEnumerable<string> Roots()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(data))
            data = Path.Combine(home, ".local", "share");

        yield return Path.Combine(home, ".icons");
        yield return Path.Combine(data, "icons");

        // XDG_DATA_DIRS is where distro and Flatpak icons live.
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        if (string.IsNullOrWhiteSpace(dirs))
            dirs = "/usr/local/share:/usr/share";
        // Empty entries from "::" or a trailing colon are dropped, so no relative "icons" path is
        // produced.
        foreach (var part in dirs.Split(':', StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(part, "icons");

        // Pixmaps are whole FILES, not themed names.
        yield return "/usr/share/pixmaps";

        yield return "/var/lib/flatpak/exports/share/icons";
        yield return Path.Combine(data, "flatpak", "exports", "share", "icons");

        // Snap ships its desktop entries with the matching icons.
        yield return "/var/lib/snapd/desktop/icons";
    }

    private static void Build()
    {
        var sw = Stopwatch.StartNew();
        // This runs before any Score call, because ThemeRank reads ThemeOrder and the desktop
        // theme must already be at the front.
        PreferDesktopTheme();

        var map = new Dictionary<string, string>(8192, StringComparer.Ordinal);
        // Best rank seen so far per name; a later candidate only replaces it
        // when it ranks strictly better.
        var bestRank = new Dictionary<string, int>(8192, StringComparer.Ordinal);

        int count = 0;
        foreach (var root in Roots())
        {
            if (count >= MaxFiles) break;
            if (!Directory.Exists(root)) continue;

            foreach (var file in Walk(root))
            {
                // Every file counts toward the cap, not just PNG and XPM. The file that brings the
                // count to MaxFiles is not indexed.
                if (++count >= MaxFiles) break;

                var ext = Path.GetExtension(file);
                // Only PNG and XPM files are indexed.
                int extRank = ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ? 0
                            : ext.Equals(".xpm", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
                if (extRank < 0) continue;

                var key = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                // A file named only by its extension, such as ".png", gives no usable key and is
                // skipped.
                if (key.Length == 0) continue;

                var rank = Score(file, extRank);
                // Only a strictly lower rank replaces the entry, so on a tie the file walked first
                // keeps the name.
                if (!bestRank.TryGetValue(key, out var bestSoFar) || rank < bestSoFar)
                {
                    bestRank[key] = rank;
                    map[key] = file;
                }
            }
        }

        _files = count;
        _ms    = sw.ElapsedMilliseconds;
        // Published last, after _files and _ms are set, so a reader that sees a non-null map also
        // sees the finished counts.
        Volatile.Write(ref _map, map);
        Console.WriteLine("[icons] " + Status);
    }

    /// <summary>Higher is worse. Theme first, then PNG/XPM, then size.</summary>
    private static int Score(string file, int extRank)
    {
        int sizeFromPath = SizeFromPath(file);
        // An unknown size is worse than any known one.
        int sizePenalty = sizeFromPath > 0 ? Math.Abs(sizeFromPath - 64) : 400;
        // Weights keep the tiers apart: size tops out below 1,000 and format below 100,000, so a
        // better theme always wins. Example: Adwaita at list position 1, PNG, in 48x48 scores
        // 1*100,000 + 0 + |48-64| = 100,016; the same file as XPM scores 101,016.
        return ThemeRank(file) * 100_000 + extRank * 1_000 + sizePenalty;
    }

    private static int ThemeRank(string file)
    {
        // .../icons/<Theme>/... or ~/.icons/<Theme>/... — the directory right after `icons`.
        var parts = file.Split('/', '\\');
        string theme = "";
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (parts[i].TrimStart('.').Equals("icons", StringComparison.OrdinalIgnoreCase))
            {
                theme = parts[i + 1];
                break;
            }
        }
        // Loose files outside an icons tree have no theme.
        if (theme.Length == 0) return ThemeOrder.Count;

        // Last-resort themes rank below every other theme.
        foreach (var last in LastResortThemes)
            if (theme.StartsWith(last, StringComparison.OrdinalIgnoreCase))
                return ThemeOrder.Count + 10;

        // A prefix match, so variants such as "Yaru-dark" take Yaru's rank. Last-resort themes are
        // checked first, so they never reach this list.
        for (int i = 0; i < ThemeOrder.Count; i++)
            if (theme.StartsWith(ThemeOrder[i], StringComparison.OrdinalIgnoreCase))
                return i;                                     // Yaru, Adwaita, ...

        return ThemeOrder.Count;                              // unknown theme
    }

    /// <returns>
    /// The width from the nearest `48x48` / `256x256` directory component, or 0
    /// when the path has none (theme `scalable` dirs, root pixmaps).
    /// </returns>
    private static int SizeFromPath(string file)
    {
        for (var dir = Path.GetDirectoryName(file); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            var component = Path.GetFileName(dir.AsSpan());
            int x = component.IndexOf('x');
            // Skips components with no 'x' or with nothing on one side of it. Components that are
            // not two integers, such as "scalable", fall through to the parent directory.
            if (x <= 0 || x >= component.Length - 1)
                continue;

            if (int.TryParse(component[..x], out int width) &&
                int.TryParse(component[(x + 1)..], out int height))
            {
                return width;
            }
        }

        return 0;
    }

    private static IEnumerable<string> Walk(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();

            string[] subs;
            // An unreadable directory contributes no subdirectories, and its files are still
            // tried.
            try { subs = Directory.GetDirectories(dir); }
            catch (Exception) { subs = Array.Empty<string>(); }

            // Subdirectories are pushed before this directory's files are yielded. Because of the
            // stack, the walk order is depth-first in reverse listing order, which decides ties.
            foreach (var sub in subs) stack.Push(sub);

            string[] files;
            // When the files can't be listed, the directory is skipped, but its subdirectories are
            // already queued.
            try { files = Directory.GetFiles(dir); }
            catch (Exception) { continue; }

            foreach (var f in files) yield return f;
        }
    }

    /// <returns>
    /// The first installed icon from `names`, in the order the caller lists them.
    /// </returns>
    public static string? First(params string[] names)
    {
        // Only while the index is unbuilt can each name cost up to the 6-second wait in Lookup.
        foreach (var name in names)
        {
            var hit = Lookup(name);
            if (hit is not null) return hit;
        }
        return null;
    }
}
