using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;

namespace ZaldeDor.Layouts;

/// <summary>
/// The desktop-side backends for Free-Arrange:
///
///   • the desktop WALLPAPER, through GSettings on GNOME / Cinnamon / MATE and xfconf on Xfce.
///
///   • the desktop-ICON toggles (Computer / Home / Trash / Network), managed by whichever program owns the
///     desktop: the Desktop Icons NG extension (ding@rastersoft.com), nemo-desktop, caja, nautilus with
///     --force-desktop, or xfdesktop.
///
///   • the desktop-ICON POSITIONS, stored per file as a `metadata::*-icon-position` attribute through `gio`.
/// </summary>
public static class DeskspaceDesktop
{
    /// <summary>
    /// Runs a program and returns its standard output, or null on any failure. Blocking with a timeout:
    /// these back the settings window, not the per-frame path. The helper is killed on expiry.
    /// </summary>
    internal static string? Run(string exe, params string[] args)
        => RunTimed(3000, exe, args);

    internal static string? RunTimed(int timeoutMs, string exe, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var p = Process.Start(psi);
            if (p is null) return null;

            // Both streams are drained concurrently, before the wait, so a chatty helper cannot block on a full pipe.
            var stdout = p.StandardOutput.ReadToEndAsync();
            // stdout is awaited through Result only after the process exits; stderr is read just
            // to keep its pipe empty.
            _ = p.StandardError.ReadToEndAsync();

            // On timeout the process is killed and the caller gets null, the same as any failure,
            // so a hung helper never blocks past the limit.
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(); } catch { /* already gone */ }
                return null;
            }
            // A non-zero exit counts as failure even when output was printed, so callers can treat
            // null as "key or command missing".
            return p.ExitCode == 0 ? stdout.Result : null;
        }
        catch { return null; }
    }

    private static bool OnPath(string exe) => LayoutToast.OnPath(exe);

    private static string CurrentDesktop
        => (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").ToUpperInvariant();

    // ── Schema lookup ──
    // A schema the system binary does not know may still ship with a GNOME Shell extension in its own
    // `schemas` directory; then every call goes through `--schemadir`.
    private static readonly Dictionary<string, Schema?> _schemas = new();

    private static Schema? FindSchema(string id, params string[] extensionUuids)
    {
        lock (_schemas)
        {
            // Misses are cached too (stored as null), so an absent schema is probed only once per
            // run.
            if (_schemas.TryGetValue(id, out var found)) return found;
            Schema? hit = null;
            if (OnPath("gsettings"))
            {
                // list-keys fails for a schema the system does not know, which is how the system
                // binary is tested first.
                if (Run("gsettings", "list-keys", id) is not null)
                    hit = new Schema(id, null);
                else
                {
                    // Try the extension's own schema directory, user install first.
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    foreach (string uuid in extensionUuids)
                        foreach (string root in new[] { Path.Combine(home, ".local/share/gnome-shell/extensions"),
                                                        "/usr/share/gnome-shell/extensions",
                                                        "/usr/local/share/gnome-shell/extensions" })
                        {
                            string dir = Path.Combine(root, uuid, "schemas");
                            // The first directory that knows the schema wins; later roots are
                            // still looped over but skipped once hit is set.
                            if (hit is null && Directory.Exists(dir)
                                && Run("gsettings", "--schemadir", dir, "list-keys", id) is not null)
                                hit = new Schema(id, dir);
                        }
                }
            }
            _schemas[id] = hit;
            return hit;
        }
    }

    private static bool HasKey(Schema s, string key)
        => (Run("gsettings", s.Args("list-keys", s.Id)) ?? "").Split('\n').Any(l => l.Trim() == key);

    private static string GetKey(Schema s, string key)
    {
        string v = Run("gsettings", s.Args("get", s.Id, key))?.Trim() ?? "";
        return v.Length >= 2 && v[0] == '\'' && v[^1] == '\'' ? v[1..^1] : v;
    }

    private static void SetKey(Schema s, string key, string value)
        => Run("gsettings", s.Args("set", s.Id, key, value));

    // ════════════════════════════════════════════════════════════════════
    // WALLPAPER
    // ════════════════════════════════════════════════════════════════════

    private enum WallKind { None, Gnome, Cinnamon, Mate, Xfce }

    private static WallKind? _wall;
    private static WallKind Wall
    {
        get
        {
            // Detection runs once per process; a desktop change after that is not seen.
            if (_wall is { } w) return w;
            // Ask the running session first.
            string cd = CurrentDesktop;
            WallKind result = WallKind.None;
            // The session variable decides first, so a GNOME schema installed on an Xfce or
            // Cinnamon system is not picked by mistake.
            if (cd.Contains("XFCE") && OnPath("xfconf-query")) result = WallKind.Xfce;
            else if (cd.Contains("CINNAMON") && FindSchema("org.cinnamon.desktop.background") is not null) result = WallKind.Cinnamon;
            else if (cd.Contains("MATE") && FindSchema("org.mate.background") is not null) result = WallKind.Mate;
            // Fall back to the generic backgrounds
            else if (FindSchema("org.gnome.desktop.background") is { } gs && HasKey(gs, "picture-uri")) result = WallKind.Gnome;
            else if (FindSchema("org.cinnamon.desktop.background") is not null) result = WallKind.Cinnamon;
            else if (FindSchema("org.mate.background") is not null) result = WallKind.Mate;
            else if (OnPath("xfconf-query") && XfceImageProps().Count > 0) result = WallKind.Xfce;
            // Caches None too, which keeps the wallpaper section hidden for the rest of the run.
            return (_wall = result).Value;
        }
    }

    /// <summary>False where no wallpaper backend was found — there the section is hidden outright.</summary>
    public static bool WallpaperAvailable => Wall != WallKind.None;

    /// <summary>
    /// True on Xfce ONLY — the one desktop here that gives each monitor its own image path
    /// (`last-image` is per monitor and per workspace).
    /// </summary>
    public static bool PerMonitorWallpaperAvailable => Wall == WallKind.Xfce;

    /// <summary>
    /// The desktop's current wallpaper value, as `(picture-uri, picture-uri-dark)`. Only GNOME has a dark entry.
    /// </summary>
    public static (string Light, string Dark) GetWallpaper()
    {
        return Wall switch
        {
            WallKind.Gnome => ReadPair(FindSchema("org.gnome.desktop.background")!),
            WallKind.Cinnamon => (GetKey(FindSchema("org.cinnamon.desktop.background")!, "picture-uri"), ""),
            WallKind.Mate => (GetKey(FindSchema("org.mate.background")!, "picture-filename"), ""),
            WallKind.Xfce => (FirstXfceImage(), ""),
            _ => ("", ""),
        };
    }

    private static (string, string) ReadPair(Schema s)
        => (GetKey(s, "picture-uri"), HasKey(s, "picture-uri-dark") ? GetKey(s, "picture-uri-dark") : "");

    private static string FirstXfceImage()
    {
        var first = XfceImageProps().FirstOrDefault();
        // Only the first listed last-image is read; other monitors or workspaces may hold
        // different images.
        return first is null ? "" : (Run("xfconf-query", "-c", "xfce4-desktop", "-p", first)?.Trim() ?? "");
    }

    /// <summary>
    /// Empty writes nothing. `dark` is used ONLY on GNOME; when empty the light value is written to the dark
    /// entry too. Cinnamon, MATE and Xfce have no dark entry, so the parameter is ignored there.
    /// </summary>
    public static void SetWallpaper(string value, string dark = "")
    {
        if (string.IsNullOrEmpty(value)) return;
        switch (Wall)
        {
            case WallKind.Gnome:
                {
                    var s = FindSchema("org.gnome.desktop.background")!;
                    string u = ToUri(value);
                    // Reading before writing avoids a redundant set, which would still notify
                    // every listener of the key.
                    if (GetKey(s, "picture-uri") != u) SetKey(s, "picture-uri", u);
                    if (HasKey(s, "picture-uri-dark"))
                    {
                        // Follow the colour scheme: a dark-preferring GNOME shows the DARK entry.
                        string du = string.IsNullOrEmpty(dark) ? u : ToUri(dark);
                        if (GetKey(s, "picture-uri-dark") != du) SetKey(s, "picture-uri-dark", du);
                    }
                    break;
                }
            case WallKind.Cinnamon:
                SetKey(FindSchema("org.cinnamon.desktop.background")!, "picture-uri", ToUri(value));
                break;
            case WallKind.Mate:
                SetKey(FindSchema("org.mate.background")!, "picture-filename", ToPath(value));
                break;
            case WallKind.Xfce:
                // Every image property.
                foreach (string prop in XfceImageProps())
                    Run("xfconf-query", "-c", "xfce4-desktop", "-p", prop, "-s", ToPath(value));
                break;
        }
    }

    /// <summary>
    /// Sets ONE monitor's image. Xfce is the only desktop that gives each monitor its own `last-image`, so
    /// elsewhere this does nothing and the caller keeps using SetWallpaper().
    /// When no existing property names the monitor, the workspace-0 property is created.
    /// </summary>
    public static void SetWallpaperOnMonitor(string monitorName, string value)
    {
        if (Wall != WallKind.Xfce || string.IsNullOrEmpty(value)) return;
        // The trailing slash keeps "monitor1" from also matching "monitor10".
        var props = XfceImageProps().Where(p => p.Contains("/monitor" + monitorName + "/", StringComparison.Ordinal)).ToList();
        if (props.Count == 0)
            props.Add("/backdrop/screen0/monitor" + monitorName + "/workspace0/last-image");
        foreach (var prop in props)
            // -n with -t creates the property when it does not exist yet.
            Run("xfconf-query", "-c", "xfce4-desktop", "-p", prop, "-n", "-t", "string", "-s", ToPath(value));
    }

    private static List<string> XfceImageProps()
        => (Run("xfconf-query", "-c", "xfce4-desktop", "-l") ?? "")
              .Split('\n').Select(l => l.Trim())
              .Where(l => l.EndsWith("/last-image", StringComparison.Ordinal)).ToList();

    /// <summary>A bare path becomes a file:// URI; anything already a URI is kept.</summary>
    public static string ToUri(string v)
        => v.StartsWith("file://", StringComparison.Ordinal) || v.Contains("://")
            ? v : new Uri(Path.GetFullPath(v)).AbsoluteUri;

    public static string ToPath(string v)
    {
        if (v.StartsWith("file://", StringComparison.Ordinal))
        {
            try { return new Uri(v).LocalPath; }
            catch { }
        }
        return v;
    }

    /// <summary>The basename of a stored value wherever it points.</summary>
    public static string FileNameOf(string v)
        => string.IsNullOrEmpty(v) ? "" : Path.GetFileName(ToPath(v));

    /// <summary>
    /// A random real image from the system wallpaper folders.
    /// Returns "" when nothing is installed — caller treats that as "can't".
    /// </summary>
    public static string PickRandomStockWallpaper(string? avoid = null)
    {
        try
        {
            // avoid may be a bare path or a file:// URI. Compare in path space.
            string avoidPath = string.IsNullOrEmpty(avoid) ? "" : ToPath(avoid);
            string[] roots = { "/usr/share/backgrounds", "/usr/share/wallpapers", "/usr/local/share/backgrounds" };
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            var all = roots.Where(Directory.Exists)
                .SelectMany(r => { try { return Directory.EnumerateFiles(r, "*", opts).ToList(); } catch { return new List<string>(); } })
                .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                .Where(f => !string.Equals(f, avoidPath, StringComparison.Ordinal))
                .ToList();
            // Returns "" when nothing matches, including when the only image is the one to avoid.
            return all.Count == 0 ? "" : all[Random.Shared.Next(all.Count)];
        }
        catch { return ""; }
    }

    // ════════════════════════════════════════════════════════════════════
    // DESKTOP-ICON TOGGLES
    // ════════════════════════════════════════════════════════════════════

    public enum IconHost { None, Ding, Nemo, Caja, Nautilus, Xfdesktop }
    public enum SystemIcon { RecycleBin, ThisPC, UserFiles, Network, ControlPanel }

    /// <summary>
    /// The program that owns the desktop icons. The lookup scans /proc, so it is cached for 30 s.
    /// </summary>
    public static IconHost Host
    {
        get
        {
            // Within 30 s the cached host is returned even if the icon program has since started
            // or quit.
            if (_host is { } h && (DateTime.UtcNow - _hostAt).TotalSeconds < 30) return h;
            _host = DetectHost();
            _hostAt = DateTime.UtcNow;
            return _host.Value;
        }
    }
    private static IconHost? _host;
    private static DateTime _hostAt;

    private static IconHost DetectHost()
    {
        // Must be CONFIRMED RUNNING: read each process's command line.
        try
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                string pid = Path.GetFileName(dir);
                // Only numeric /proc entries are processes; entries like "self" or "sys" are
                // skipped.
                if (pid.Length == 0 || !char.IsDigit(pid[0])) continue;
                string cmdline;
                // cmdline is NUL-separated; turning NULs into spaces lets the first token give the
                // executable, though a path with spaces is split wrongly.
                try { cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' '); }
                catch { continue; }
                if (cmdline.Length == 0) continue;
                // The extension runs inside a script interpreter, so it is recognised by its UUID
                // or name anywhere in the command line, not by the executable.
                if (cmdline.Contains("ding@rastersoft.com") || cmdline.Contains("desktop-icons-ng")) return IconHost.Ding;
                string exe = Path.GetFileName(cmdline.Split(' ')[0]);
                if (exe == "nemo-desktop") return IconHost.Nemo;
                if (exe == "xfdesktop") return IconHost.Xfdesktop;
                // caja runs outside MATE too, as a plain file manager, so it counts as the desktop
                // host only in a MATE session.
                if (exe == "caja" && CurrentDesktop.Contains("MATE")) return IconHost.Caja;
                if (exe == "nautilus-desktop" || (exe == "nautilus" && cmdline.Contains("--force-desktop")))
                    return IconHost.Nautilus;
            }
        }
        catch { }

        // No icon backend at all.
        return IconHost.None;
    }

    public static IReadOnlyList<(SystemIcon Kind, string Label)> SystemIconsAvailable()
    {
        var list = new List<(SystemIcon, string)>();
        if (IconBackend() is not { } b) return list;
        if (b.Keys.ContainsKey(SystemIcon.RecycleBin)) list.Add((SystemIcon.RecycleBin, "Trash"));
        if (b.Keys.ContainsKey(SystemIcon.ThisPC)) list.Add((SystemIcon.ThisPC, b.Kind == IconHost.Xfdesktop ? "File System" : "Computer"));
        if (b.Keys.ContainsKey(SystemIcon.UserFiles)) list.Add((SystemIcon.UserFiles, "Home"));
        if (b.Keys.ContainsKey(SystemIcon.Network)) list.Add((SystemIcon.Network, b.Kind == IconHost.Ding ? "Network drives" : "Network"));
        return list;
    }

    private sealed record Schema(string Id, string? Dir)
    {
        public string[] Args(params string[] rest)
        {
            var all = new List<string>();
            if (Dir is not null) { all.Add("--schemadir"); all.Add(Dir); }
            all.AddRange(rest);
            return all.ToArray();
        }
    }

    private sealed record IconToggles(IconHost Kind, Schema? Schema, Dictionary<SystemIcon, string> Keys);

    private static IconToggles? _toggles;
    private static bool _togglesProbed;

    private static IconToggles? IconBackend()
    {
        // The backend is probed once per run, unlike Host which refreshes every 30 s; a later host
        // change leaves the old toggles in use.
        if (_togglesProbed) return _toggles;     // the probes below fork gsettings + list-keys
        _togglesProbed = true;

        switch (Host)
        {
            case IconHost.Ding:
                _toggles = TogglesFor(IconHost.Ding, FindSchema("org.gnome.shell.extensions.ding", "ding@rastersoft.com"), new[]
                {
                    (SystemIcon.RecycleBin, "show-trash"),
                    (SystemIcon.UserFiles, "show-home"),
                    (SystemIcon.Network, "show-network-volumes"),
                });
                break;
            case IconHost.Nemo:
                _toggles = TogglesFor(IconHost.Nemo, FindSchema("org.nemo.desktop"), new[]
                {
                    (SystemIcon.RecycleBin, "trash-icon-visible"),
                    (SystemIcon.ThisPC, "computer-icon-visible"),
                    (SystemIcon.UserFiles, "home-icon-visible"),
                    (SystemIcon.Network, "network-icon-visible"),
                });
                break;
            case IconHost.Caja:
                _toggles = TogglesFor(IconHost.Caja, FindSchema("org.mate.caja.desktop"), new[]
                {
                    (SystemIcon.RecycleBin, "trash-icon-visible"),
                    (SystemIcon.ThisPC, "computer-icon-visible"),
                    (SystemIcon.UserFiles, "home-icon-visible"),
                    (SystemIcon.Network, "network-icon-visible"),
                });
                break;
            case IconHost.Nautilus:
                _toggles = TogglesFor(IconHost.Nautilus, FindSchema("org.gnome.nautilus.desktop"), new[]
                {
                    (SystemIcon.RecycleBin, "trash-icon-visible"),
                    (SystemIcon.UserFiles, "home-icon-visible"),
                    (SystemIcon.Network, "network-icon-visible"),
                });
                break;
            // Xfce needs xfconf-query; without it the case falls to default and no toggles are
            // offered.
            case IconHost.Xfdesktop when OnPath("xfconf-query"):
                _toggles = new IconToggles(IconHost.Xfdesktop, null, new()
                {
                    [SystemIcon.RecycleBin] = "/desktop-icons/file-icons/show-trash",
                    [SystemIcon.ThisPC] = "/desktop-icons/file-icons/show-filesystem",
                    [SystemIcon.UserFiles] = "/desktop-icons/file-icons/show-home",
                });
                break;
            default:
                _toggles = null;
                break;
        }
        return _toggles;
    }

    private static IconToggles? TogglesFor(IconHost kind, Schema? s, params (SystemIcon, string)[] keys)
    {
        if (s is null) return null;
        // Keep ONLY the keys THIS schema declares.
        var have = (Run("gsettings", s.Args("list-keys", s.Id)) ?? "").Split('\n').Select(l => l.Trim()).ToHashSet();
        // A ThisPC or Network entry whose key the installed version lacks is dropped, so
        // SystemIconsAvailable never offers a toggle that cannot be written.
        var known = keys.Where(k => have.Contains(k.Item2)).ToDictionary(k => k.Item1, k => k.Item2);

        // A schema that declares none of the keys counts as no backend.
        if (known.Count == 0) return null;
        return new IconToggles(kind, s, known);
    }

    // `gsettings get` prints a bool as bare true/false; xfconf as string "true"/"false".
    private static bool? ReadToggle(IconToggles b, string key)
    {
        string? v = b.Kind == IconHost.Xfdesktop
            ? Run("xfconf-query", "-c", "xfce4-desktop", "-p", key)
            : Run("gsettings", b.Schema!.Args("get", b.Schema.Id, key));
        v = v?.Trim();
        // Anything other than true or false, including a failed read, gives null.
        return v == "true" ? true : v == "false" ? false : null;
    }

    /// <summary>Skips when unchanged, so an unchanged key is never re-written.</summary>
    private static void WriteToggle(IconToggles b, string key, bool on)
    {
        // A failed read gives null, which never equals on, so the write still happens.
        if (ReadToggle(b, key) == on) return;
        if (b.Kind == IconHost.Xfdesktop)
            Run("xfconf-query", "-c", "xfce4-desktop", "-p", key, "-n", "-t", "bool", "-s", on ? "true" : "false");
        else
            Run("gsettings", b.Schema!.Args("set", b.Schema.Id, key, on ? "true" : "false"));
    }

    /// <summary>
    /// Each key is read on its own: an unreadable key leaves the space's value untouched rather than
    /// being taken for "off".
    /// </summary>
    public static void CaptureSystemIcons(DeskspaceInfo space)
    {
        if (IconBackend() is not { } b) return;
        foreach (var (kind, key) in b.Keys)
        {
            // Skipping unreadable keys keeps the space's current value instead of treating the
            // icon as hidden.
            if (ReadToggle(b, key) is not { } on) continue;
            switch (kind)
            {
                case SystemIcon.RecycleBin: space.ShowRecycleBin = on; break;
                case SystemIcon.ThisPC: space.ShowThisPC = on; break;
                case SystemIcon.UserFiles: space.ShowUserFiles = on; break;
                case SystemIcon.Network: space.ShowNetwork = on; break;
            }
        }
    }

    public static void ApplySystemIcons(DeskspaceInfo space)
    {
        if (IconBackend() is not { } b) return;
        foreach (var (kind, key) in b.Keys)
        {
            bool on = kind switch
            {
                SystemIcon.RecycleBin => space.ShowRecycleBin,
                SystemIcon.ThisPC => space.ShowThisPC,
                SystemIcon.UserFiles => space.ShowUserFiles,
                SystemIcon.Network => space.ShowNetwork,
                _ => false,
            };
            WriteToggle(b, key, on);
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // ICON POSITIONS
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// True when `gio` is present and the icon host is one that stores per-file positions
    /// (Desktop Icons NG, Nemo, Caja or Nautilus).
    /// </summary>
    public static bool IconPlacementAvailable
        => OnPath("gio") && Host is IconHost.Ding or IconHost.Nemo or IconHost.Caja or IconHost.Nautilus;

    /// <summary>
    /// The specific reason icons are not movable right now.
    /// </summary>
    public static string IconPlacementUnavailableReason => !OnPath("gio")
        ? "needs the 'gio' tool (package libglib2.0-bin / glib2)"
        : Host switch
        {
            IconHost.Xfdesktop => "Xfce's desktop keeps icon positions to itself, so CymeRex cannot put each space's icons on its own monitor",
            IconHost.None => "no desktop-icon program was found (GNOME needs the Desktop Icons NG extension)",
            _ => "this desktop's icon program does not accept icon positions",
        };

    /// <summary>The per-file attribute the desktop's icon program stores a position under.</summary>
    private static string PositionKey => Host switch
    {
        IconHost.Nemo => "metadata::nemo-icon-position",
        IconHost.Caja => "metadata::caja-icon-position",
        _ => "metadata::nautilus-icon-position",
    };

    /// <summary>
    /// The position recorded against <paramref name="path"/>, or null when there is none. On Nemo the
    /// stored position is relative to the monitor tagged in `metadata::nemo-monitor`, so that monitor's
    /// origin is added back.
    /// </summary>
    public static (int X, int Y)? ReadIconPosition(string path, IReadOnlyList<DeskspaceMonitor> monitors)
    {
        // Both attributes are requested together so one gio call gives position and monitor tag.
        var read = Run("gio", "info", "-a", PositionKey + ",metadata::nemo-monitor", path);
        if (read is null) return null;
        (int X, int Y)? hit = null;
        int tag = -1;
        foreach (var line in read.Split('\n'))
        {
            string attr = line.Trim();
            if (attr.Length == 0) continue;
            // The value starts after the first single colon following the "::" of the name; when
            // no "::" is present IndexOf gives -1, so the search begins at 1 and the StartsWith
            // test drops the line.
            int valueAt = attr.IndexOf(':', attr.IndexOf("::", StringComparison.Ordinal) + 2);
            if (!attr.StartsWith("metadata::", StringComparison.Ordinal) || valueAt < 0) continue;
            string name = attr[..valueAt].Trim(), value = attr[(valueAt + 1)..].Trim();
            if (name == PositionKey)
            {
                var xy = value.Split(',');
                // Malformed positions are ignored; with no valid one the method returns null even
                // if a monitor tag exists.
                if (xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                    hit = (x, y);
            }
            else if (name == "metadata::nemo-monitor" && int.TryParse(value, out int m)) tag = m;
        }
        if (hit is not { } found) return null;
        // A tag outside the monitor list (stale metadata or fewer monitors now) leaves the stored
        // value as is rather than indexing out of range.
        return Host == IconHost.Nemo && tag >= 0 && tag < monitors.Count
            ? (found.X + monitors[tag].Bounds.X, found.Y + monitors[tag].Bounds.Y)
            : found;
    }

    /// <summary>
    /// `x,y` is a desktop-wide PIXEL position. On Nemo it is stored relative to the monitor that contains
    /// it, together with that monitor's index.
    /// </summary>
    public static void WriteIconPosition(string path, int x, int y, IReadOnlyList<DeskspaceMonitor> monitors)
    {
        if (Host == IconHost.Nemo)
        {
            // Nemo's icon view runs per monitor and only shows icons whose nemo-monitor is its own.
            int m = 0;
            for (int i = 0; i < monitors.Count; i++)
                if (monitors[i].Bounds.Contains(new PixelPoint(x, y))) { m = i; break; }
            var home = monitors.Count > 0 ? monitors[m] : null;
            // The monitor tag is written before the position so the per-monitor view never pairs
            // the new position with the old monitor.
            Run("gio", "set", path, "metadata::nemo-monitor", m.ToString());

            // The per-monitor view adds its own origin to the stored position.
            Run("gio", "set", path, PositionKey, $"{x - (home?.Bounds.X ?? 0)},{y - (home?.Bounds.Y ?? 0)}");
            return;
        }
        Run("gio", "set", path, PositionKey, $"{x},{y}");
    }

    /// <summary>
    /// Moves a file or folder with `gio move` so its metadata travels along; falls back to a plain move.
    /// </summary>
    public static bool GioMove(string from, string to)
    {
        // gio move gets 10 s instead of 3 s, since moving a folder across file systems copies its
        // data.
        if (OnPath("gio") && RunTimed(10000, "gio", "move", "-T", from, to) is not null) return true;
        try
        {
            // The fallback move drops the gio metadata, so a stored icon position does not follow
            // the file.
            if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
            return true;
        }
        catch { return false; }
    }
}
