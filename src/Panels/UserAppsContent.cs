using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ZaldeDor.Bindings;
using ZaldeDor.Net;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>
/// The User Apps panel: what UserAppsSource lists (the pins, the Desktop and every installed
/// application) or, for a Panel Loader panel, that panel's saved list, in an icon grid. Apps
/// launch through AppLauncher, files and folders through xdg-open; a click on a folder locks
/// the Files panel on it instead, and hovering a folder shows it there.
/// </summary>
public sealed class UserAppsContent : UserControl
{
    private readonly IconGrid _grid;
    private readonly TextBlock _status;
    private List<GridItem> _items = new();
    private string? _loadedList;
    private int _loadGen;
    // The last item taken off the panel, for "Put Back": its pin line, or -1 when it was hidden.
    private (string Key, string Name, int Line)? _lastRemoved;

    public event EventHandler? CloseRequested;
    public event EventHandler? ActionPerformed;
    /// <summary>The grid was filled or rebuilt, so the host can fit the panel to it.</summary>
    public event EventHandler? ListLoaded;
    public event Action<string, bool>? FolderHover;
    public event Action<bool>? MenuOpenChanged;
    public event Action<string>? FolderLocked;
    public event Action<string>? OpenAsFilesPanelRequested;

    public Func<bool>? PanelTooltips { get; set; }
    /// <summary>0 = list order, 1 = name, 2 = folders, then apps, then files.</summary>
    public Func<int>? SortMode { get; set; }

    /// <summary>The folder the Files panel is locked on, shared by every User panel.</summary>
    public static string? LockedFolder { get; private set; }

    internal IconGrid Grid => _grid;

    public UserAppsContent(ClickBindings bindings)
    {
        _grid = new IconGrid { Kind = PanelKind.UserApps, Bindings = bindings, IconSize = 32, CellPadding = 2 };
        _grid.ItemActivated += (_, e) => Dispatch(e.item, e.action);
        _grid.ItemHover += (item, entered) =>
        {
            if (item.Tag is LaunchItem { Kind: LaunchKind.Folder, Path: { } path }) FolderHover?.Invoke(path, entered);
        };
        _grid.TooltipFor = (item, longTips) => PanelTooltips?.Invoke() == false ? ""
            : longTips && !string.IsNullOrEmpty(item.Detail) ? item.Name + "\n" + item.Detail : item.Name;
        _grid.CellsRebuilt += (_, _) => ListLoaded?.Invoke(this, EventArgs.Empty);

        _status = new TextBlock
        {
            FontSize = 9,
            Foreground = Brush.Parse("#7DA2CE"),
            Margin = new Thickness(3, 1, 3, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var dock = new DockPanel();
        DockPanel.SetDock(_status, Dock.Bottom);
        dock.Children.Add(_status);
        dock.Children.Add(_grid);
        Content = dock;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseRequested?.Invoke(this, EventArgs.Empty); };
        Refresh();
    }

    /// <summary>Shows the Panel Loader's saved list for this panel instead of User Apps.</summary>
    public void UseLoadedList(string panel)
    {
        _loadedList = panel;
        Refresh();
    }

    /// <summary>Reads the list again, off the UI thread; a newer refresh wins over an older one.</summary>
    public async void Refresh()
    {
        int gen = ++_loadGen;
        string? list = _loadedList;
        int size = _grid.IconSize;
        List<GridItem> items;
        try
        {
            items = await Task.Run(() =>
            {
                var removed = AppSettings.Current.UserGridRemoved ?? new List<string>();
                return (list == null ? UserAppsSource.LoadAll() : PanelLoader.LoadSavedItems(list))
                    .Where(li => !removed.Contains(PinKey(li)))
                    .Select(li => new GridItem { Name = li.Name, Detail = li.Detail, IconPath = li.IconPath, Icon = IconCache.Get(li.IconPath, size), Tag = li })
                    .ToList();
            });
        }
        catch (Exception ex)
        {
            SetStatus("could not read the list: " + ex.Message);
            return;
        }
        if (gen != _loadGen) return;
        _items = items;
        Resort();
    }

    /// <summary>Lays the items out again in the current sort mode.</summary>
    public void Resort()
    {
        static int Rank(GridItem g) => ((LaunchItem)g.Tag!).Kind switch { LaunchKind.Folder => 0, LaunchKind.App => 1, _ => 2 };
        IEnumerable<GridItem> sorted = (SortMode?.Invoke() ?? 0) switch
        {
            1 => _items.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
            2 => _items.OrderBy(Rank).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => _items,
        };
        _grid.SetItems(sorted.ToList());
        SetStatus(_items.Count == 1 ? "1 item" : $"{_items.Count} items");
    }

    // The pin line of an item: its path, or an app's .desktop file.
    private static string PinKey(LaunchItem li) => li.Path ?? li.Entry!.SourcePath;

    private void Dispatch(GridItem item, PanelAction action)
    {
        if (item.Tag is not LaunchItem li) return;
        switch (action)
        {
            case PanelAction.None:
                SetStatus("that gesture is not bound in this panel");
                return;
            case PanelAction.LaunchApp when li.Kind == LaunchKind.Folder:
                ToggleLock(li.Path!);
                break;
            case PanelAction.LaunchApp:
            case PanelAction.LaunchAppNewInstance:
                Open(li, action == PanelAction.LaunchAppNewInstance);
                break;
            case PanelAction.ShowAppProperties:
                _ = NetworkDialogs.MessageAsync(li.Name, Properties(li));
                break;
            case PanelAction.PinItem:
                Pin(li);
                break;
            case PanelAction.UnpinItem:
                Remove(li);
                break;
            case PanelAction.ShowContextMenu:
                ShowMenu(item, li);
                break;
            default:
                SetStatus($"action {action} is not valid in the User Apps panel");
                return;
        }
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }

    private void Open(LaunchItem li, bool newInstance)
    {
        var r = li.Entry is { } entry ? AppLauncher.Launch(entry, newInstance) : UserAppsSource.Open(li.Path!);
        SetStatus(r.Ok ? r.Message : "FAILED: " + r.Message);
    }

    // A click on the locked folder unlocks it; any other folder takes the lock.
    private void ToggleLock(string path)
    {
        if (LockedFolder == path)
        {
            LockedFolder = null;
            SetStatus("Files panel unlocked");
            return;
        }
        LockedFolder = path;
        FolderLocked?.Invoke(path);
        SetStatus("Files panel locked on " + path);
    }

    private void Pin(LaunchItem li)
    {
        var key = PinKey(li);
        SetStatus(UserAppsSource.PinFirst(key) ? $"pinned {li.Name} first" : $"{li.Name} is already pinned");
        Refresh();
    }

    /// <summary>Unpins the item; an item that is not pinned (the Desktop's, an installed
    /// app) is hidden from the grid instead.</summary>
    private void Remove(LaunchItem li)
    {
        var key = PinKey(li);
        if (UserAppsSource.Unpin(key, out int line))
            _lastRemoved = (key, li.Name, line);
        else
        {
            var s = AppSettings.Current;
            (s.UserGridRemoved ??= new List<string>()).Add(key);
            s.Save();
            _lastRemoved = (key, li.Name, -1);
        }
        SetStatus("removed " + li.Name);
        Refresh();
    }

    private void PutBack()
    {
        if (_lastRemoved is not { } r) return;
        _lastRemoved = null;
        if (r.Line >= 0)
            UserAppsSource.PinAt(r.Key, r.Line);
        else if (AppSettings.Current.UserGridRemoved?.Remove(r.Key) == true)
            AppSettings.Current.Save();
        SetStatus("put back " + r.Name);
        Refresh();
    }

    private void ShowMenu(GridItem item, LaunchItem li)
    {
        var menu = new ContextMenu();
        void Mi(string header, Action act)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => { act(); ActionPerformed?.Invoke(this, EventArgs.Empty); };
            menu.Items.Add(mi);
        }

        Mi("Open", () => Open(li, false));
        if (li.Kind == LaunchKind.Folder)
        {
            Mi("Open in File Manager Anchored to CymeRex", () => FloaterAnchor.OpenFolderAnchored(li.Path!));
            Mi("Open as Files Panel", () => OpenAsFilesPanelRequested?.Invoke(li.Path!));
        }
        else if (li.Kind == LaunchKind.File)
            Mi("Open Anchored to CymeRex", () => FloaterAnchor.OpenFileAnchored(li.Path!));
        menu.Items.Add(new Separator());
        if (!UserAppsSource.IsPinned(PinKey(li))) Mi("Pin First", () => Pin(li));
        Mi("Remove from Panel", () => Remove(li));
        if (_lastRemoved is { } r) Mi($"Put Back \"{r.Name}\"", PutBack);

        menu.Opened += (_, _) => MenuOpenChanged?.Invoke(true);
        menu.Closed += (_, _) => MenuOpenChanged?.Invoke(false);
        menu.Open(_grid.CellFor(item) ?? this);
    }

    private static string Properties(LaunchItem li)
    {
        var lines = new List<string> { "Kind: " + li.Kind };
        if (li.Entry is { } e)
        {
            lines.Add("Desktop file: " + e.SourcePath);
            lines.Add("Command: " + e.ExecCommand());
            if (e.Comment.Length > 0) lines.Add("Comment: " + e.Comment);
        }
        else lines.Add("Path: " + li.Path);
        return string.Join("\n", lines);
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
        Console.WriteLine("[userapps] " + text.Replace("\n", " | "));
    }
}
