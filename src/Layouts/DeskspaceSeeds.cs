using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ZaldeDor.Platform;

namespace ZaldeDor.Layouts;

/// <summary>
/// Starting contents for a new deskspace, read from the desktop's own records: recently opened
/// files and folders (recently-used.xbel), the most used apps (GNOME Shell's application_state),
/// the dock's pinned apps (org.gnome.shell favorite-apps) and the apps with a window open. Files
/// and folders arrive as links to the real thing, apps as copies of their launchers; nothing real
/// is moved or copied. Each source is offered only where its record exists.
/// </summary>
public static class DeskspaceSeeds
{
    private static string DataHome
    {
        get
        {
            string? d = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return string.IsNullOrEmpty(d) || !Path.IsPathRooted(d)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : d;
        }
    }

    private static string RecentFile => Path.Combine(DataHome, "recently-used.xbel");
    private static string AppStateFile => Path.Combine(DataHome, "gnome-shell", "application_state");

    public static bool RecentAvailable => File.Exists(RecentFile);
    public static bool MostUsedAvailable => File.Exists(AppStateFile);
    public static bool PinnedAvailable => PinnedIds().Count > 0;
    public static bool RunningAvailable => WindowSnapshots.Unavailable() == null;

    /// <summary>Links to the most recently used files and folders that still exist, newest first.</summary>
    public static int SeedRecentItems(string space, List<string> err, int max)
    {
        List<string> paths;
        try
        {
            paths = XDocument.Load(RecentFile).Descendants("bookmark")
                .Select(b => (Href: (string?)b.Attribute("href") ?? "",
                              When: (string?)b.Attribute("visited") ?? (string?)b.Attribute("modified") ?? ""))
                .Where(b => b.Href.StartsWith("file://", StringComparison.Ordinal))
                // ISO 8601 times sort as text.
                .OrderByDescending(b => b.When, StringComparer.Ordinal)
                .Select(b => new Uri(b.Href).LocalPath)
                .Where(p => File.Exists(p) || Directory.Exists(p))
                .Distinct()
                .Take(max)
                .ToList();
        }
        catch (Exception ex)
        {
            err.Add("recent items: " + ex.Message);
            return 0;
        }
        int made = 0;
        foreach (string p in paths)
        {
            try
            {
                File.CreateSymbolicLink(FreeName(space, Path.GetFileName(p.TrimEnd('/'))), p);
                made++;
            }
            catch (Exception ex) { err.Add($"{Path.GetFileName(p)}: {ex.Message}"); }
        }
        return made;
    }

    /// <summary>Launchers of the apps GNOME Shell scores highest.</summary>
    public static int SeedMostUsedApps(string space, List<string> err, int max)
    {
        List<string> ids;
        try
        {
            ids = XDocument.Load(AppStateFile).Descendants("application")
                .OrderByDescending(a => double.TryParse((string?)a.Attribute("score"), out var s) ? s : 0)
                .Select(a => (string?)a.Attribute("id") ?? "")
                .Where(id => id.Length > 0)
                .ToList();
        }
        catch (Exception ex)
        {
            err.Add("app usage: " + ex.Message);
            return 0;
        }
        // Ids whose launcher was uninstalled are skipped without counting against max.
        return CopyLaunchers(space, ids.Select(FindLauncher).OfType<string>().Take(max), err);
    }

    public static int SeedPinnedTaskbarApps(string space, List<string> err)
    {
        var launchers = new List<string>();
        foreach (string id in PinnedIds())
        {
            if (FindLauncher(id) is { } path) launchers.Add(path);
            else err.Add($"{id}: launcher not found");
        }
        return CopyLaunchers(space, launchers, err);
    }

    /// <summary>Launchers of the apps with a window open, matched by the window's class to a
    /// launcher's StartupWMClass or file name.</summary>
    public static int SeedRunningApps(string space, List<string> err)
    {
        var launchers = new List<string>();
        foreach (var w in X11Windows.ListWindows().Windows.Where(w => w.Pid != Environment.ProcessId))
        {
            var path = FindLauncherForClass(w.WmClass, w.WmInstance);
            if (path == null) { err.Add($"{w.Label}: no launcher found"); continue; }
            if (!launchers.Contains(path)) launchers.Add(path);
        }
        return CopyLaunchers(space, launchers, err);
    }

    /// <summary>org.gnome.shell favorite-apps, e.g. "['firefox.desktop', 'org.gnome.Nautilus.desktop']";
    /// empty where the schema is not installed.</summary>
    private static List<string> PinnedIds()
    {
        string? v = DeskspaceDesktop.Run("gsettings", "get", "org.gnome.shell", "favorite-apps");
        if (v == null) return new List<string>();
        return v.Split('\'').Where((_, i) => i % 2 == 1).Where(s => s.EndsWith(".desktop", StringComparison.Ordinal)).ToList();
    }

    private static IEnumerable<string> ApplicationDirs()
    {
        yield return Path.Combine(DataHome, "applications");
        string dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS") is { Length: > 0 } d ? d : "/usr/local/share:/usr/share";
        foreach (string dir in dirs.Split(':', StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir, "applications");
    }

    /// <summary>A desktop-file id to its file: the first data directory wins, as in the XDG spec.</summary>
    private static string? FindLauncher(string id) =>
        ApplicationDirs().Select(d => Path.Combine(d, id)).FirstOrDefault(File.Exists);

    private static string? FindLauncherForClass(string wmClass, string wmInstance)
    {
        foreach (string dir in ApplicationDirs().Where(Directory.Exists))
            foreach (string file in Directory.EnumerateFiles(dir, "*.desktop"))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                if (string.Equals(id, wmClass, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(id, wmInstance, StringComparison.OrdinalIgnoreCase))
                    return file;
                try
                {
                    if (File.ReadLines(file).Any(l => l.StartsWith("StartupWMClass=", StringComparison.Ordinal)
                            && string.Equals(l["StartupWMClass=".Length..].Trim(), wmClass, StringComparison.OrdinalIgnoreCase)))
                        return file;
                }
                catch { }
            }
        return null;
    }

    private static int CopyLaunchers(string space, IEnumerable<string> launchers, List<string> err)
    {
        int made = 0;
        foreach (string src in launchers)
        {
            try
            {
                string dest = FreeName(space, Path.GetFileName(src));
                File.Copy(src, dest);
                // Desktop icon programs only run launchers that are executable.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(dest, File.GetUnixFileMode(dest) | UnixFileMode.UserExecute);
                made++;
            }
            catch (Exception ex) { err.Add($"{Path.GetFileName(src)}: {ex.Message}"); }
        }
        return made;
    }

    /// <summary>A path in the space's folder for <paramref name="name"/>, numbered ("name (2)")
    /// when the name is taken.</summary>
    private static string FreeName(string space, string name)
    {
        string dir = Deskspaces.FolderFor(space);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name);
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int n = 2; File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget != null; n++)
            path = Path.Combine(dir, $"{stem} ({n}){ext}");
        return path;
    }
}
