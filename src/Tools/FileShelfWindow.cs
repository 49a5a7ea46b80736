/*
 * Keeps a small always-on-top list of local file and folder paths that the user drops in, and lets
 * each one be dragged back out or opened. ShowShelf keeps a single window in the static _current,
 * reusing it while it is open. Drops and ShowAndAdd feed AddFiles, which dedups into _paths and
 * calls RebuildRows. RebuildRows recreates every row from _paths and starts ResolveAsync, which
 * caches an IStorageItem per path in _items. A row can only be dragged out once its item is in
 * that cache; the drag starts from the press stored in _pressArgs after the pointer has moved 5
 * pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System.IO;
using ZaldeDor.Panels;
using ZaldeDor.Platform;

namespace ZaldeDor.Tools;

/// The File Shelf — a small frosted window that collects files you drop on it: drag more onto
/// it from the desktop, or grab them back out. It keeps the ORIGINAL paths (no copying).
internal sealed class FileShelfWindow : Window
{
    /// <summary>
    /// The shelf being reused; it is cleared only by the Closed handler of that same instance, so
    /// an older window closing cannot drop a newer one.
    /// </summary>
    private static FileShelfWindow? _current;

    /// <summary>
    /// Ordered source of truth for the rows; entries are unique under ordinal comparison.
    /// </summary>
    private readonly List<string> _paths = new();
    /// <summary>
    /// Filled asynchronously by ResolveAsync; a path with no entry here cannot be dragged out.
    /// </summary>
    private readonly Dictionary<string, IStorageItem> _items = new(StringComparer.Ordinal);
    private readonly StackPanel _rows;
    private readonly TextBlock _countText;
    /// <summary>
    /// DoDragDropAsync needs the original press event, so it is kept from PointerPressed until a
    /// drag starts or the button is released.
    /// </summary>
    private PointerPressedEventArgs? _pressArgs;
    private Point _dragStart;

    public int Count => _paths.Count;

    /// Open the shelf (reusing the open one) — placed next to the pointer — and return it.
    public static FileShelfWindow ShowShelf()
    {
        if (_current is not null)
        {
            // Any failure showing the cached window drops the reference and falls through to
            // building a new one.
            try { _current.Show(); _current.Activate(); return _current; }
            catch { _current = null; }
        }
        FileShelfWindow w = new();
        _current = w;
        w.Closed += (_, _) => { if (ReferenceEquals(_current, w)) _current = null; };
        (int X, int Y)? p = X11Pointer.GetPosition();
        if (p.HasValue)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // A pointer at (800, 300) puts the window's top-left at (824, 300), just right of the
            // cursor.
            w.Position = new PixelPoint(p.Value.X + 24, p.Value.Y);
        }
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Show();
        return w;
    }

    /// <summary>
    /// The window is shown first, so the files are added to a window that is already visible.
    /// </summary>
    public static void ShowAndAdd(IEnumerable<string> paths) => ShowShelf().AddFiles(paths);

    public FileShelfWindow()
    {
        Title = "File Shelf";
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        // Width stays at 260 while the height follows the number of rows.
        SizeToContent = SizeToContent.Height;
        Width = 260;
        RequestedThemeVariant = ThemeVariant.Dark;
        DragDrop.SetAllowDrop(this, true);

        _countText = new TextBlock { Text = "Shelf", Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        Button clear = new()
        {
            Content = "Clear", FontSize = 11, Padding = new Thickness(8, 2), Margin = new Thickness(8, 0, 4, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = new SolidColorBrush(Color.FromRgb(51, 51, 85)), Foreground = Brushes.White, BorderThickness = new Thickness(0),
        };
        // Only the path list is emptied; the row count and rows are then redrawn from it.
        clear.Click += (_, _) => { _paths.Clear(); RebuildRows(); };
        Button close = new()
        {
            Content = "✕", FontSize = 11, Padding = new Thickness(7, 2), Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
        };
        close.Click += (_, _) => Close();
        DockPanel header = new() { Margin = new Thickness(10, 7, 7, 5), Background = Brushes.Transparent };
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(clear, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(clear);
        header.Children.Add(new TextBlock { Text = "📥 ", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(_countText);

        // A left press anywhere on the header drags the borderless window around.
        header.PointerPressed += (_, e) => { if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e); };

        _rows = new StackPanel();

        TextBlock hint = new()
        {
            Text = "Drop files here (or on the Floater) — drag them out to move/copy.",
            Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 153)), FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 2, 10, 8),
        };

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(238, 28, 28, 46)), BorderBrush = new SolidColorBrush(Color.FromRgb(68, 68, 119)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Child = new StackPanel { Children = { header, _rows, hint } },
        };

        // ---- drops INTO the shelf ----
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Offering Copy only when files are present makes other drag payloads show as not
            // droppable.
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            IStorageItem[]? items = e.DataTransfer.TryGetFiles();
            if (items is { Length: > 0 })
            {
                // Items with no local path are dropped here, but the log still counts every
                // dropped item.
                AddFiles(items.Select(f => f.TryGetLocalPath()).Where(p => p is not null)!);
                FileDrops.Log("FileShelf", items.Length, "put on the File Shelf");
            }
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // The first render shows "Shelf (0)" and no rows.
        RebuildRows();
    }

    /// Add files (dedup by path) and refresh the list.
    public void AddFiles(IEnumerable<string> paths)
    {
        foreach (string p in paths)
        {
            // Adding ["/a", "/a", " "] keeps one "/a": the blank entry is skipped and the repeat
            // is found by Contains.
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (_paths.Contains(p, StringComparer.Ordinal)) continue;
            _paths.Add(p);
        }
        // The list is redrawn once after the whole batch, not per path.
        RebuildRows();
    }

    private void RebuildRows()
    {
        _countText.Text = $"Shelf ({_paths.Count})";
        _rows.Children.Clear();
        // Iterates over a copy of the list.
        foreach (string path in _paths.ToList())
        {
            // Checked on every rebuild; it picks the icon and whether to resolve the path as a
            // folder or as a file.
            bool isDir = Directory.Exists(path);
            // Fire-and-forget; it returns at once for paths that are already cached.
            _ = ResolveAsync(path, isDir);

            Border row = new() { Background = Brushes.Transparent, Padding = new Thickness(10, 4, 6, 4), Cursor = new Cursor(StandardCursorType.Hand) };
            DockPanel dock = new();
            Button remove = new()
            {
                Content = "✕", FontSize = 10, Padding = new Thickness(5, 0), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Foreground = ToolUi.Muted, Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Each remove button captures its own path, so it deletes exactly that entry.
            remove.Click += (_, _) => { _paths.Remove(path); RebuildRows(); };
            DockPanel.SetDock(remove, Dock.Right);
            dock.Children.Add(remove);
            // Trimming the trailing slash makes "/home/u/docs/" show as "docs" rather than an
            // empty name.
            TextBlock name = new() { Text = (isDir ? "📁 " : "📄 ") + Path.GetFileName(path.TrimEnd('/')), Foreground = Brushes.White, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(name, path);
            dock.Children.Add(name);
            row.Child = dock;

            row.PointerEntered += (_, _) => row.Background = ToolUi.Hover;
            row.PointerExited += (_, _) => row.Background = Brushes.Transparent;

            // drag a row back out to its original location (move or copy)
            row.PointerPressed += (_, e) =>
            {
                // Only a left press arms a drag; other buttons leave _pressArgs as it was.
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                _pressArgs = e;
                _dragStart = e.GetPosition(this);
            };
            row.PointerMoved += async (_, e) =>
            {
                if (_pressArgs is null || !e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                Point now = e.GetPosition(this);
                // A move of (3, 4) pixels is ignored; reaching 5 on either axis starts the drag.
                if (Math.Abs(now.X - _dragStart.X) < 5 && Math.Abs(now.Y - _dragStart.Y) < 5) return;
                // The stored press is consumed, so one press starts at most one drag.
                PointerPressedEventArgs p = _pressArgs; _pressArgs = null;
                // If resolution has not finished, the press has already been consumed and nothing
                // is dragged.
                if (!_items.TryGetValue(path, out IStorageItem? file)) return;   // not resolved yet
                DataTransfer dt = new();
                dt.Add(DataTransferItem.CreateFile(file));
                try
                {
                    FileDrops.OfferMoveAndCopy(p);
                    // Move, Copy and Link are all offered, so the drop target chooses what happens
                    // to the original file.
                    await DragDrop.DoDragDropAsync(p, dt, DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Link);
                }
                catch (Exception ex) { Console.WriteLine($"[tools] shelf drag failed: {ex.Message}"); }
            };
            row.PointerReleased += (_, e) =>
            {
                _pressArgs = null;
                // Releasing the right button opens the path in its default app; every release also
                // disarms the drag.
                if (e.InitialPressMouseButton == MouseButton.Right) UserAppsSource.Open(path);   // right-click opens it in its default app
            };
            _rows.Children.Add(row);
        }
    }

    /// Resolve the path to an IStorageItem (async) so it can be dragged back out later.
    private async Task ResolveAsync(string path, bool isDir)
    {
        // A path that is already resolved is not looked up again.
        if (_items.ContainsKey(path)) return;
        try
        {
            IStorageItem? item = isDir
                ? await StorageProvider.TryGetFolderFromPathAsync(path)
                : await StorageProvider.TryGetFileFromPathAsync(path);
            // A null result leaves the path out of the cache, so that row stays undraggable.
            if (item is not null) _items[path] = item;
        }
        catch { /* unresolvable — can't drag it back */ }
    }
}
