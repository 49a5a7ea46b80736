using System.Text.Json;
using Avalonia.Threading;
using ZaldeDor.Panels;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Offers new things for User Apps through the NewItemBar: an application whose window shows
/// up for the first time (PromptForNewApps) and a file opened from a Files panel for the first
/// time (PromptForNewContent). Add pins it, Later asks again next start, Never stops asking.
/// Answers are kept in new-items.json in the config folder; one item is offered at a time.
/// </summary>
public static class NewItemPrompts
{
    private sealed class Known
    {
        public List<string> SeenApps { get; set; } = new();
        public List<string> NeverApps { get; set; } = new();
        public List<string> SeenFiles { get; set; } = new();
        public List<string> NeverFiles { get; set; } = new();
    }

    private static readonly List<(string path, string name, bool isFile, bool inPanel)> _queue = new();
    // "Later" holds for this run only, so the item is asked about again next start.
    private static readonly HashSet<string> _later = new(StringComparer.Ordinal);
    private static Known? _known;
    private static Dictionary<string, DesktopEntry>? _apps;
    private static DispatcherTimer? _scan;
    private static Action<string>? _onPinned;

    public static event Action? Changed;

    /// <summary>The item on offer, or null.</summary>
    public static (string path, string name, bool isFile, bool inPanel)? Current =>
        _queue.Count > 0 ? _queue[0] : null;

    private static string StorePath => Path.Combine(AppSettings.ConfigDirectory(), "new-items.json");

    private static Known Store
    {
        get
        {
            if (_known != null) return _known;
            try { _known = File.Exists(StorePath) ? JsonSerializer.Deserialize<Known>(File.ReadAllText(StorePath)) : null; }
            catch (Exception ex) { Console.WriteLine("[newitems] ignoring unreadable new-items.json: " + ex.Message); }
            return _known ??= new Known();
        }
    }

    private static void Save()
    {
        try { File.WriteAllText(StorePath, JsonSerializer.Serialize(Store, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { Console.WriteLine("[newitems] could not save new-items.json: " + ex.Message); }
    }

    /// <summary>Starts looking at the open windows every 3 s; onPinned hears of every pin made here.</summary>
    public static void Start(Action<string>? onPinned)
    {
        _onPinned = onPinned;
        if (_scan != null) return;
        _scan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _scan.Tick += (_, _) => ScanWindows();
        _scan.Start();
        ScanWindows();
    }

    public static void Stop()
    {
        _scan?.Stop();
        _scan = null;
        _onPinned = null;
        _queue.Clear();
        Changed?.Invoke();
    }

    public static NewItemBar CreateBar() => new();

    private static void ScanWindows()
    {
        if (!AppSettings.Current.PromptForNewApps) return;
        foreach (var (_, pid, _, _) in X11Behaviour.ClientWindows())
        {
            if (pid <= 0 || pid == Environment.ProcessId) continue;
            if (X11Behaviour.ExePath(pid) is { } exe) Offer(exe, isFile: false);
        }
    }

    /// <summary>A Files panel opened this file.</summary>
    public static void FileOpened(string path)
    {
        if (_scan != null && AppSettings.Current.PromptForNewContent) Offer(path, isFile: true);
    }

    private static void Offer(string path, bool isFile)
    {
        var k = Store;
        if ((isFile ? k.SeenFiles : k.SeenApps).Contains(path) || (isFile ? k.NeverFiles : k.NeverApps).Contains(path)
            || _later.Contains(path) || _queue.Any(q => q.path == path) || UserAppsSource.IsPinned(path))
            return;
        var entry = isFile ? null : EntryFor(path);
        if (entry != null && UserAppsSource.IsPinned(entry.SourcePath)) return;
        // In the panel already: an installed app, or a file on the Desktop, which User Apps lists.
        bool inPanel = isFile
            ? Path.GetDirectoryName(path) == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop")
            : entry != null;
        _queue.Add((path, entry?.Name ?? Path.GetFileName(path), isFile, inPanel));
        if (_queue.Count == 1) Changed?.Invoke();
    }

    // The installed app whose Exec runs this program, matched by file name.
    private static DesktopEntry? EntryFor(string exe)
    {
        if (_apps == null)
        {
            _apps = new Dictionary<string, DesktopEntry>(StringComparer.Ordinal);
            foreach (var e in DesktopEntry.LoadAll())
                if (DesktopEntry.Tokenise(e.ExecCommand()) is { Count: > 0 } argv)
                    _apps.TryAdd(Path.GetFileName(argv[0]), e);
        }
        return _apps.GetValueOrDefault(Path.GetFileName(exe));
    }

    /// <summary>Pins the item on offer (an app by its .desktop file when it has one).</summary>
    public static void AddCurrent()
    {
        if (Current is not { } c) return;
        string pin = c.isFile ? c.path : EntryFor(c.path)?.SourcePath ?? c.path;
        if (UserAppsSource.Pin(pin)) _onPinned?.Invoke(pin);
        (c.isFile ? Store.SeenFiles : Store.SeenApps).Add(c.path);
        Save();
        Next();
    }

    public static void AskLater()
    {
        if (Current is not { } c) return;
        _later.Add(c.path);
        Next();
    }

    public static void Never()
    {
        if (Current is not { } c) return;
        (c.isFile ? Store.NeverFiles : Store.NeverApps).Add(c.path);
        Save();
        Next();
    }

    private static void Next()
    {
        _queue.RemoveAt(0);
        Changed?.Invoke();
    }

    /// <summary>Something was pinned elsewhere (Open Apps, a Files panel): it is not offered
    /// any more, and the User panels hear of it.</summary>
    public static void NotifyPinned(string exe)
    {
        Drop(exe);
        _onPinned?.Invoke(exe);
    }

    /// <summary>Never offer this program.</summary>
    public static void ExcludeApp(string exe)
    {
        Store.NeverApps.Add(exe);
        Save();
        Drop(exe);
    }

    private static void Drop(string path)
    {
        bool wasCurrent = Current?.path == path;
        _queue.RemoveAll(q => q.path == path);
        if (wasCurrent) Changed?.Invoke();
    }

    public static void ResetSeenApps()
    {
        Store.SeenApps.Clear();
        Store.NeverApps.Clear();
        Save();
    }

    public static void ResetSeenContent()
    {
        Store.SeenFiles.Clear();
        Store.NeverFiles.Clear();
        Save();
    }
}
