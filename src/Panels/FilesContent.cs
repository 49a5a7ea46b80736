using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZaldeDor.Behaviour;
using ZaldeDor.Bindings;
using ZaldeDor.Net;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>The Files panel's views, smallest icons first; Ctrl + wheel steps through them.</summary>
public enum FilesViewMode { TinyIcons, SmallIcons, MediumIcons, LargeIcons, Details }

/// <summary>
/// The Files panel: a folder's entries in an icon grid or a details list, a ".." entry to go up,
/// and an optional second pane beside it (split view) with its own folder and view. Clicks go
/// through the Files click bindings: open (a folder opens in the panel), open the containing
/// folder, copy the path, move to the trash, add to User Apps, or open anchored to the floater.
/// Dragging an entry out hands the file to another program.
/// </summary>
public sealed class FilesContent : UserControl
{
    /// <summary>
    /// IsUp marks the ".." entry, whose Path is the parent folder.
    /// </summary>
    private sealed record FileItem(string Path, bool IsDir, bool IsUp);

    private readonly ClickBindings _bindings;
    private readonly Pane _main, _split;
    private readonly Grid _panes;
    private readonly GridSplitter _splitter;
    private readonly TextBlock _status;
    private bool _hideLabels;

    public event EventHandler? CloseRequested;
    public event EventHandler? ActionPerformed;
    public event Action<bool>? MenuOpenChanged;
    /// <summary>The main pane's entries were laid out again, so the host can fit the panel.</summary>
    public event EventHandler? Rebuilt;

    public Func<bool>? PanelTooltips { get; set; }

    public FilesContent(ClickBindings bindings)
    {
        _bindings = bindings;
        _main = new Pane(this);
        _split = new Pane(this);
        // Only the main pane's rebuilds raise Rebuilt, because only the main pane sizes the panel.
        _main.Grid.CellsRebuilt += (_, _) => Rebuilt?.Invoke(this, EventArgs.Empty);

        _splitter = new GridSplitter { Width = 4, Background = Brush.Parse("#254056"), IsVisible = false };
        _split.View.IsVisible = false;
        // The columns are main pane, splitter and split pane. The split column stays at width 0
        // while the split is closed.
        _panes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,0") };
        Grid.SetColumn(_splitter, 1);
        Grid.SetColumn(_split.View, 2);
        _panes.Children.Add(_main.View);
        _panes.Children.Add(_splitter);
        _panes.Children.Add(_split.View);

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
        dock.Children.Add(_panes);
        Content = dock;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseRequested?.Invoke(this, EventArgs.Empty); };
        _main.Show(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    public string CurrentFolder => _main.Folder;
    public bool SplitView => _split.View.IsVisible;
    public bool IsDetailsView => ViewMode == FilesViewMode.Details;
    public double ListHeight => _main.Grid.Bounds.Height;

    public FilesViewMode ViewMode
    {
        get => _main.Mode;
        set => _main.SetMode(value);
    }

    public bool HideLabels
    {
        get => _hideLabels;
        set
        {
            _hideLabels = value;
            // Both panes read _hideLabels through ShowLabels, so both must rebuild.
            _main.Grid.RebuildCells();
            _split.Grid.RebuildCells();
        }
    }

    /// <summary>The main pane's cell sizes, for fitting the panel to them.</summary>
    public List<Size> TileSizes() => _main.Grid.SlotSizes();

    /// <summary>Shows the folder in the main pane; false when it does not exist or cannot be read.</summary>
    public bool ShowFolder(string path) => _main.Show(path);

    /// <summary>Opens the second pane on the main pane's folder, or closes it.</summary>
    public void ToggleSplitView()
    {
        bool open = !SplitView;
        // The split pane keeps its last folder between openings. If the first Show fails, Folder
        // stays empty and the next opening tries again.
        if (open && _split.Folder.Length == 0) _split.Show(_main.Folder);
        _split.View.IsVisible = _splitter.IsVisible = open;
        // Reopening resets the panes to equal halves, dropping any splitter drag.
        _panes.ColumnDefinitions[0].Width = GridLength.Star;
        _panes.ColumnDefinitions[2].Width = open ? GridLength.Star : new GridLength(0);
        Rebuilt?.Invoke(this, EventArgs.Empty);
    }

    private void Dispatch(Pane pane, GridItem item, PanelAction action)
    {
        if (item.Tag is not FileItem f) return;
        // ".." only ever goes up.
        if (f.IsUp)
        {
            // Every other action on ".." is ignored, so delete or pin never touches the parent.
            if (action == PanelAction.OpenFile) pane.Show(f.Path);
            return;
        }
        string name = Path.GetFileName(f.Path);
        switch (action)
        {
            case PanelAction.None:
                SetStatus("that gesture is not bound in this panel");
                return;
            // This case must stay before the plain OpenFile case, or folders would be launched
            // instead of shown.
            case PanelAction.OpenFile when f.IsDir:
                pane.Show(f.Path);
                return;
            case PanelAction.OpenFile:
                Report(UserAppsSource.Open(f.Path));
                NewItemPrompts.FileOpened(f.Path);
                break;
            case PanelAction.OpenContainingFolder:
                // Entries are always children of a shown folder, so they have a parent.
                Report(UserAppsSource.Open(Path.GetDirectoryName(f.Path)!));
                break;
            case PanelAction.CopyPath:
                // Fire-and-forget: these tasks report their own outcome through the status line.
                _ = CopyPathAsync(f.Path);
                break;
            case PanelAction.DeleteFile:
                _ = DeleteAsync(pane, f.Path);
                break;
            case PanelAction.PinItem:
                bool pinned = UserAppsSource.Pin(f.Path);
                if (pinned) NewItemPrompts.NotifyPinned(f.Path);
                SetStatus(pinned ? $"added {name} to User Apps" : $"{name} is already in User Apps");
                break;
            case PanelAction.OpenAnchoredToFloater:
                if (f.IsDir) FloaterAnchor.OpenFolderAnchored(f.Path);
                else FloaterAnchor.OpenFileAnchored(f.Path);
                SetStatus("opening " + name + " beside the floater");
                break;
            case PanelAction.ShowContextMenu:
                ShowMenu(pane, item);
                break;
            default:
                SetStatus($"action {action} is not valid in the Files panel");
                return;
        }
        // Unbound, invalid and folder-navigation gestures return early and never raise
        // ActionPerformed.
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }

    private void ShowMenu(Pane pane, GridItem item)
    {
        var menu = new ContextMenu();
        foreach (var (header, action) in new[]
        {
            ("Open", PanelAction.OpenFile), ("Open Containing Folder", PanelAction.OpenContainingFolder),
            ("Open Anchored to CymeRex", PanelAction.OpenAnchoredToFloater), ("Add to User Apps", PanelAction.PinItem),
            ("Copy Full Path", PanelAction.CopyPath), ("Delete", PanelAction.DeleteFile),
        })
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => Dispatch(pane, item, action);
            menu.Items.Add(mi);
        }
        menu.Opened += (_, _) => MenuOpenChanged?.Invoke(true);
        menu.Closed += (_, _) => MenuOpenChanged?.Invoke(false);
        // When the item's cell cannot be found, the menu is anchored to the panel itself.
        menu.Open(pane.Grid.CellFor(item) ?? this);
    }

    private async Task CopyPathAsync(string path)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) { SetStatus("no clipboard here"); return; }
        await clipboard.SetTextAsync(path);
        SetStatus("copied " + path);
    }

    private async Task DeleteAsync(Pane pane, string path)
    {
        string name = Path.GetFileName(path);
        // Nothing is touched unless the user confirms. The folder is reloaded whether the move
        // succeeded or not.
        if (!await NetworkDialogs.ConfirmAsync("Delete", $"Move \"{name}\" to the trash?")) return;
        try
        {
            MoveToTrash(path);
            SetStatus($"moved {name} to the trash");
        }
        catch (Exception ex) { SetStatus($"FAILED to delete {name}: {ex.Message}"); }
        pane.Show(pane.Folder);
    }

    /// <summary>The desktop's trash as the XDG trash spec keeps it: the entry goes to
    /// Trash/files and a .trashinfo beside it in Trash/info says where it came from.</summary>
    private static void MoveToTrash(string path)
    {
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string trash = Path.Combine(string.IsNullOrEmpty(dataHome)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share") : dataHome, "Trash");
        // CreateDirectory also returns a folder that already exists.
        string files = Directory.CreateDirectory(Path.Combine(trash, "files")).FullName;
        string info = Directory.CreateDirectory(Path.Combine(trash, "info")).FullName;

        string name = Path.GetFileName(path), target = name;
        // On a clash "a.txt" becomes "a 2.txt", then "a 3.txt". A leftover .trashinfo with that
        // name counts as a clash too, so it is never overwritten.
        for (int n = 2; Path.Exists(Path.Combine(files, target)) || File.Exists(Path.Combine(info, target + ".trashinfo")); n++)
            target = $"{Path.GetFileNameWithoutExtension(name)} {n}{Path.GetExtension(name)}";
        // The info file comes first, so a crash never leaves a trashed file nobody can restore.
        string infoFile = Path.Combine(info, target + ".trashinfo");
        // Each path segment is percent-encoded and the slashes are kept: "/home/x/my file" becomes
        // "/home/x/my%20file". DeletionDate is local time with no zone.
        File.WriteAllText(infoFile, "[Trash Info]\nPath=" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) +
                                    $"\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        try
        {
            // Directory.Move cannot cross file systems, so such a move throws and the info file is
            // removed.
            if (Directory.Exists(path)) Directory.Move(path, Path.Combine(files, target));
            else File.Move(path, Path.Combine(files, target));
        }
        catch
        {
            // Removing the info file leaves no restore entry for a file that was never moved. The
            // rethrow lets the caller show the error.
            File.Delete(infoFile);
            throw;
        }
    }

    /// <summary>
    /// async void: every failure after the first await is caught here and shown in the status line.
    /// </summary>
    private async void DragOut(Pane pane, GridItem item, PointerPressedEventArgs press)
    {
        // ".." cannot be dragged out.
        if (item.Tag is not FileItem { IsUp: false } f || TopLevel.GetTopLevel(this) is not { } top) return;
        try
        {
            IStorageItem? storage = f.IsDir
                ? await top.StorageProvider.TryGetFolderFromPathAsync(f.Path)
                : await top.StorageProvider.TryGetFileFromPathAsync(f.Path);
            if (storage == null) return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(storage));
            FileDrops.OfferMoveAndCopy(press);
            // Shift asks for a move outright; otherwise the target picks.
            var effects = press.KeyModifiers.HasFlag(KeyModifiers.Shift)
                ? DragDropEffects.Move : DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
            // Only a move takes the entry out of this folder, so only a move needs a reload.
            if (await DragDrop.DoDragDropAsync(press, data, effects) == DragDropEffects.Move)
                pane.Show(pane.Folder);
        }
        catch (Exception ex) { SetStatus("drag failed: " + ex.Message); }
    }

    private void Report(AppLauncher.Result r) => SetStatus(r.Ok ? r.Message : "FAILED: " + r.Message);

    private void SetStatus(string text)
    {
        _status.Text = text;
        Console.WriteLine("[files] " + text.Replace("\n", " | "));
    }

    /// <summary>One folder view: its path on top, its entries below.</summary>
    private sealed class Pane
    {
        private readonly FilesContent _owner;
        private readonly TextBlock _header;
        public readonly IconGrid Grid;
        public readonly DockPanel View = new();
        public string Folder = "";
        public FilesViewMode Mode = FilesViewMode.MediumIcons;

        public Pane(FilesContent owner)
        {
            _owner = owner;
            Grid = new IconGrid { Kind = PanelKind.Files, Bindings = owner._bindings, CellPadding = 2 };
            Grid.ShowLabels = () => !owner._hideLabels;
            // Tooltips are empty when panel tooltips are off. With long tooltips an entry shows
            // its full path, while ".." always shows its name.
            Grid.TooltipFor = (item, _) => owner.PanelTooltips?.Invoke() == false ? ""
                : item.Tag is FileItem { IsUp: false } f && AppSettings.Current.LongTooltips ? f.Path : item.Name;
            Grid.ItemActivated += (_, e) => owner.Dispatch(this, e.item, e.action);
            Grid.ItemDragged += (item, press) => owner.DragOut(this, item, press);
            _header = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#8FA6BC"),
                Margin = new Thickness(3, 0, 3, 1),
                TextTrimming = TextTrimming.PrefixCharacterEllipsis,
            };
            DockPanel.SetDock(_header, Dock.Top);
            View.Children.Add(_header);
            View.Children.Add(Grid);
            // Ctrl + wheel steps this pane's view instead of zooming the icons.
            View.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
            {
                // Wheel up goes to the next, larger view and wheel down to the previous one. The
                // result is clamped, so wheel up in Details stays in Details.
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0) return;
                e.Handled = true;
                SetMode((FilesViewMode)Math.Clamp((int)Mode + (e.Delta.Y > 0 ? 1 : -1), 0, (int)FilesViewMode.Details));
            }, RoutingStrategies.Tunnel);
        }

        public void SetMode(FilesViewMode mode)
        {
            Mode = mode;
            Grid.DetailRows = mode == FilesViewMode.Details;
            // Reloading applies the new icon size to the items.
            if (Folder.Length > 0) Show(Folder);
        }

        public bool Show(string path)
        {
            string folder;
            List<FileSystemInfo> entries;
            try
            {
                // GetFullPath sits inside the try so invalid paths are reported too. Folder and
                // header change only after the folder has been read, so a failed Show leaves the
                // old listing.
                folder = Path.GetFullPath(path);
                // Dot files stay hidden, as file managers keep them.
                entries = new DirectoryInfo(folder).EnumerateFileSystemInfos().Where(i => !i.Name.StartsWith('.')).ToList();
            }
            catch (Exception ex)
            {
                _owner.SetStatus($"cannot show {path}: {ex.Message}");
                return false;
            }
            Folder = folder;
            _header.Text = folder;
            int size = Mode switch { FilesViewMode.TinyIcons => 16, FilesViewMode.SmallIcons => 24, FilesViewMode.LargeIcons => 48, _ => 32 };
            // Details rows always use 16 px icons. Any mode not listed gets 32.
            Grid.IconSize = Mode == FilesViewMode.Details ? 16 : size;

            var items = new List<GridItem>();
            // A root folder has no parent and so gets no ".." entry.
            if (Path.GetDirectoryName(folder) is { } parent)
                items.Add(new GridItem { Name = "..", Icon = IconCache.Get(UserAppsSource.FolderIcon(parent), Grid.IconSize), Tag = new FileItem(parent, true, true) });
            // Folders first; Settings' Sort Files By orders each group (latest used, newest and
            // largest first), and names break ties.
            var sorted = entries.OrderBy(e => e is FileInfo);
            sorted = AppSettings.Current.FilesFolderSortMode switch
            {
                "Recent" => sorted.ThenByDescending(e => e.LastAccessTimeUtc),
                "Date" => sorted.ThenByDescending(e => e.LastWriteTimeUtc),
                "Size" => sorted.ThenByDescending(e => (e as FileInfo)?.Length ?? 0),
                "Type" => sorted.ThenBy(e => e.Extension, StringComparer.CurrentCultureIgnoreCase),
                _ => sorted,
            };
            foreach (var e in sorted.ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                bool dir = e is DirectoryInfo;
                string detail = (e is FileInfo fi ? SizeText(fi.Length) + "  " : "") + e.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                var icon = dir ? UserAppsSource.FolderIcon(e.FullName) : UserAppsSource.FileIcon(e.FullName);
                items.Add(new GridItem { Name = e.Name, Detail = detail, IconPath = icon, Icon = IconCache.Get(icon, Grid.IconSize), Tag = new FileItem(e.FullName, dir, false) });
            }
            Grid.SetItems(items);
            // The count leaves out ".." and dot files. Only the main pane writes the status line.
            if (this == _owner._main) _owner.SetStatus(entries.Count == 1 ? "1 item" : $"{entries.Count} items");
            return true;
        }

        /// <summary>
        /// 1023 gives "1023 B" and 1536 gives "1.5 KB". The 1L keeps the GB boundary in long
        /// arithmetic.
        /// </summary>
        private static string SizeText(long bytes) =>
            bytes < 1024 ? bytes + " B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
            : bytes < 1L << 30 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1073741824.0:0.#} GB";
    }
}
