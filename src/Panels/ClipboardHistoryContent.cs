/*
 * Shows the shared clipboard history store as a filterable list of rows and lets the user select
 * entries, copy them back, pin them or delete them. When the panel is attached to the visual tree
 * it subscribes to the store's Changed event, starts the store with the top-level clipboard if
 * there is one, and rebuilds the list. Detaching unsubscribes. Selection-only actions call Rebuild
 * directly. Pin and delete only change the store and rely on its Changed event, which is posted to
 * the UI thread. Selection is kept as entry ids, so it survives rebuilds, and _visible holds the
 * displayed order used by range selection and by every toolbar action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZaldeDor.Clipboard;

namespace ZaldeDor.Panels;

/// <summary>
/// The clipboard manager panel: every distinct thing the user copies, kept
/// until erased. A filter bar, an entry list (text and images), and a
/// selection toolbar — pick one or several entries (ctrl+click, shift+click,
/// Select All) and Copy back / Pin / Delete. Clicking an entry copies it
/// back immediately.
/// </summary>
public sealed class ClipboardHistoryContent : UserControl, IPanelContent
{
    /// <summary>
    /// Semi-transparent cyan for selected rows. HoverBrush is applied only to unselected rows, so
    /// hovering never hides the selection highlight.
    /// </summary>
    private static readonly IBrush SelBrush = new SolidColorBrush(Color.FromArgb(90, 76, 217, 230));
    private static readonly IBrush HoverBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(170, 170, 204));

    /// <summary>
    /// This is a shared singleton, so every instance of this panel reads and changes the same
    /// history.
    /// </summary>
    private readonly ClipboardHistory _store = ClipboardHistory.Instance;
    private readonly TextBox _search;
    private readonly StackPanel _rows;
    private readonly TextBlock _selInfo, _status;
    /// <summary>
    /// Hides the status line four seconds after the last non-empty SetStatus. Each new status
    /// restarts the countdown.
    /// </summary>
    private readonly DispatcherTimer _statusClear = new() { Interval = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// Holds ids rather than entries, so a selection survives Rebuild creating fresh rows. Rebuild
    /// prunes it to ids still in the store.
    /// </summary>
    private readonly HashSet<string> _selected = new();
    /// <summary>
    /// The filtered, ordered list currently on screen. Shift-click ranges index into it, and
    /// Selection() filters it, so selected entries hidden by the filter are never acted on.
    /// </summary>
    private List<ClipboardEntry> _visible = new();
    /// <summary>
    /// Set by plain and ctrl clicks. If the anchored entry is later filtered out or removed,
    /// FindIndex gives -1 and shift-click selects nothing.
    /// </summary>
    private string? _anchorId;

    public event System.EventHandler? CloseRequested;
    public event System.EventHandler? ActionPerformed;

    public ClipboardHistoryContent()
    {
        Background = Brushes.Transparent;
        Focusable = true;

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };

        // The filter bar.
        _search = new TextBox
        {
            Margin = new Thickness(4, 4, 4, 2), Padding = new Thickness(6, 3, 6, 3),
            Background = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
            Foreground = Brushes.White, CaretBrush = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
            BorderThickness = new Thickness(1), FontSize = 12, MinHeight = 0,
        };
        ToolTip.SetTip(_search, "Type to filter clipboard history");
        // Every keystroke in the filter rebuilds all rows, including decoding the image thumbnails
        // again.
        _search.TextChanged += (_, _) => Rebuild();
        Grid.SetRow(_search, 0);
        root.Children.Add(_search);

        // The selection toolbar: count on the left, actions on the right.
        var toolbar = new DockPanel { Margin = new Thickness(4, 0, 4, 2) };
        _selInfo = new TextBlock { Foreground = Muted, FontSize = 10, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0) };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        buttons.Children.Add(ToolButton("☑ All", "Select every entry shown (Ctrl+A)", SelectAll));
        buttons.Children.Add(ToolButton("📋 Copy", "Copy the selected entries back to the clipboard (Enter). Several texts join line by line; one image copies as a picture", CopySelection));
        buttons.Children.Add(ToolButton("📌 Pin", "Pin or unpin the selected entries", PinSelection));
        buttons.Children.Add(ToolButton("✕ Delete", "Remove the selected entries (Delete)", DeleteSelection));
        DockPanel.SetDock(buttons, Dock.Right);
        toolbar.Children.Add(buttons);
        toolbar.Children.Add(_selInfo);
        Grid.SetRow(toolbar, 1);
        root.Children.Add(toolbar);

        // The entry list.
        _rows = new StackPanel();
        var scroll = new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scroll, 2);
        root.Children.Add(scroll);

        _status = new TextBlock { Foreground = Muted, FontSize = 10, Margin = new Thickness(6, 1, 6, 3), IsVisible = false,
            TextWrapping = TextWrapping.Wrap };
        _statusClear.Tick += (_, _) => { _statusClear.Stop(); _status.IsVisible = false; };
        Grid.SetRow(_status, 3);
        root.Children.Add(_status);

        Content = root;

        // Keyboard: ctrl+A select all, Delete remove, Enter copy, Escape clears the selection.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // Focusing the panel itself after a click anywhere keeps Ctrl+A, Delete and Enter working
        // once the search box has had focus.
        PointerPressed += (_, _) => { Focus(); ActionPerformed?.Invoke(this, System.EventArgs.Empty); };

        AttachedToVisualTree += (_, _) =>
        {
            _store.Changed += OnHistoryChanged;
            // With no top level or no clipboard the store is not started, but the list still
            // rebuilds from whatever the store already holds. Start runs again on every attach.
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip != null)
            {
                _store.Start(clip);
            }

            Rebuild();
        };
        // Without this the singleton store would keep rebuilding a panel that is no longer shown.
        DetachedFromVisualTree += (_, _) => _store.Changed -= OnHistoryChanged;
        // Fills the list before the panel is attached, while the store may not yet be started by
        // this panel.
        Rebuild();
    }

    /// <summary>
    /// Posting runs the rebuild on the UI thread, whichever thread raises Changed, and after the
    /// current handler returns.
    /// </summary>
    private void OnHistoryChanged() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // While the filter box has focus, Ctrl+A, Delete and Enter keep their usual text-editing
        // meaning. Only Escape passes through, and it clears the selection but leaves the typed
        // filter.
        if (_search.IsFocused && e.Key != Key.Escape)
        {
            return;
        }

        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (e.Key == Key.A && ctrl)
        {
            SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            DeleteSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CopySelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape clears the selection but leaves the anchor, so a later shift-click still
            // ranges from it.
            _selected.Clear();
            Rebuild();
            e.Handled = true;
        }
    }

    /// <summary>Rebuild the row list for the current filter and selection.</summary>
    private void Rebuild()
    {
        // An empty query matches everything. Text entries match on the first line or the full
        // text. Image entries match on the first line or when the query is part of the word
        // "image", so "ima" or "AGE" lists every image but "img" does not.
        string q = (_search.Text ?? "").Trim();
        bool Matches(ClipboardEntry e) => q.Length == 0
            || e.FirstLine.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            || (!e.IsImage && e.Text.Contains(q, System.StringComparison.OrdinalIgnoreCase))
            || (e.IsImage && "image".Contains(q, System.StringComparison.OrdinalIgnoreCase));

        // Pinned entries float to the top (kept forever), the rest follow by
        // recency — a filter never reorders within a group.
        _visible = _store.Entries.Where(e => e.Pinned && Matches(e))
            .Concat(_store.Entries.Where(e => !e.Pinned && Matches(e))).ToList();
        // Drops only ids that left the store. Ids merely hidden by the filter stay selected, so
        // the "n selected" count can include entries that Copy, Pin and Delete will skip.
        _selected.IntersectWith(_store.Entries.Select(e => e.Id));

        _rows.Children.Clear();
        foreach (var e in _visible)
        {
            _rows.Children.Add(BuildRow(e));
        }

        // Entry rows are the only children, so zero means no entry is visible. The message tells
        // an empty history apart from a filter with no matches.
        if (_rows.Children.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = q.Length == 0
                    ? "Clipboard history is empty — copy some text or an image!"
                    : "No matches.",
                Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 170)), FontSize = 11,
                Margin = new Thickness(8, 6, 8, 6), TextWrapping = TextWrapping.Wrap,
            });
        }

        // With nothing selected, the info line counts the whole store, not the filtered view. For
        // example, 12 entries with 1 image shows "12 entries · 1 image · keeps " followed by
        // _store.Max.
        int n = _selected.Count;
        int images = _store.Entries.Count(e => e.IsImage);
        _selInfo.Text = n > 0
            ? $"{n} selected"
            : $"{_store.Entries.Count} entries · {images} image{(images == 1 ? "" : "s")} · keeps {_store.Max}";
    }

    /// <summary>One row: a selectable card with the entry's preview and a
    /// tiny pin / remove pair, plus a full preview on hover.</summary>
    private Control BuildRow(ClipboardEntry e)
    {
        // The selected state is read once here, since rows are rebuilt after every selection
        // change. The hover handlers check the live set instead.
        bool selected = _selected.Contains(e.Id);

        var row = new Border
        {
            Background = selected ? SelBrush : Brushes.Transparent,
            Padding = new Thickness(6, 3, 2, 3),
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        var inner = new DockPanel();

        var remove = SmallButton("✕", "Remove from history");
        // The id is dropped first so no stale selection remains. The row itself goes away only
        // when the store's change leads to a rebuild.
        remove.Click += (_, _) => { _selected.Remove(e.Id); _store.Remove(e); };
        DockPanel.SetDock(remove, Dock.Right);
        inner.Children.Add(remove);

        var pin = SmallButton(e.Pinned ? "📌" : "📍", e.Pinned ? "Unpin" : "Pin (kept forever, shown first)");
        pin.Opacity = e.Pinned ? 1 : 0.45;
        // Reads e.Pinned at click time and flips it through the store.
        pin.Click += (_, _) => _store.SetPinned(e, !e.Pinned);
        DockPanel.SetDock(pin, Dock.Right);
        inner.Children.Add(pin);

        if (e.IsImage)
        {
            // Decoded at 44 px to match the Image height. This is null for a missing or unreadable
            // file, and the thumbnail is then blank.
            var bmp = LoadImage(e.ImagePath, 44);
            var thumb = new Image
            {
                Source = bmp, Height = 44, MaxWidth = 120, Stretch = Avalonia.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(thumb, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            DockPanel.SetDock(thumb, Dock.Left);
            inner.Children.Add(thumb);

            inner.Children.Add(new TextBlock
            {
                Text = (e.Pinned ? "📌 " : "") + $"Image  {e.Width}×{e.Height}\n{e.At:MMM d, HH:mm}",
                Foreground = Brushes.White, FontSize = 11,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });

            // Full preview on hover — a large tooltip of the same image.
            var preview = new Border { Background = Brushes.Black, Padding = new Thickness(4), Child = new Image
            {
                Source = LoadImage(e.ImagePath, 360), MaxWidth = 480, MaxHeight = 360,
                Stretch = Avalonia.Media.Stretch.Uniform,
            } };
            ToolTip.SetTip(row, preview);
            ToolTip.SetShowDelay(row, 250);
        }
        else
        {
            var text = new TextBlock
            {
                Text = (e.Pinned ? "📌 " : "") + e.FirstLine,
                Foreground = Brushes.White, FontSize = 12,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
            // Long texts are cut to the first 600 characters plus an ellipsis so the tooltip stays
            // a manageable size.
            ToolTip.SetTip(text, e.Text.Length > 600 ? e.Text[..600] + "…" : e.Text);
            inner.Children.Add(text);
        }

        row.Child = inner;
        row.PointerEntered += (_, _) => { if (!_selected.Contains(e.Id)) row.Background = HoverBrush; };
        row.PointerExited += (_, _) => { if (!_selected.Contains(e.Id)) row.Background = Brushes.Transparent; };
        // The row takes its own left press, so the panel host doesn't start a move, capture the
        // pointer and keep the release from the row.
        row.PointerPressed += (_, args) =>
        {
            if (args.GetCurrentPoint(row).Properties.IsLeftButtonPressed) args.Handled = true;
        };
        row.PointerReleased += (_, args) =>
        {
            // On release no button is pressed any more, so the button that started the press is
            // checked instead.
            if (args.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            Focus();
            ActionPerformed?.Invoke(this, System.EventArgs.Empty);
            bool ctrl = args.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool shift = args.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // Without ctrl the range replaces the selection; with ctrl it is added. The anchor
            // does not move. For example, anchor at index 5 and a click at index 2 selects indices
            // 2 through 5, four entries.
            if (shift && _anchorId != null)
            {
                // Range select from the anchor to here.
                int a = _visible.FindIndex(x => x.Id == _anchorId), b = _visible.IndexOf(e);
                if (a >= 0 && b >= 0)
                {
                    if (!ctrl)
                    {
                        _selected.Clear();
                    }

                    for (int i = System.Math.Min(a, b); i <= System.Math.Max(a, b); i++)
                    {
                        _selected.Add(_visible[i].Id);
                    }
                }
            }
            else if (ctrl)
            {
                // Toggles the entry: Remove returns false when the id was absent, and it is then
                // added. The anchor moves even when the entry is deselected.
                if (!_selected.Remove(e.Id))
                {
                    _selected.Add(e.Id);
                }

                _anchorId = e.Id;
            }
            else
            {
                // A plain click copies the entry straight back.
                _selected.Clear();
                _selected.Add(e.Id);
                _anchorId = e.Id;
                CopyEntries(new[] { e });
            }

            // Recreates every row, including the one just clicked, to redraw the selection
            // highlight.
            Rebuild();
        };
        return row;
    }

    // ---- selection actions ----

    private IEnumerable<ClipboardEntry> Selection()
        => _visible.Where(e => _selected.Contains(e.Id));

    /// <summary>
    /// Selects only the entries the filter shows, and leaves the anchor where it was.
    /// </summary>
    private void SelectAll()
    {
        _selected.Clear();
        foreach (var e in _visible)
        {
            _selected.Add(e.Id);
        }

        Rebuild();
    }

    private void CopySelection()
    {
        var sel = Selection().ToList();
        if (sel.Count == 0)
        {
            SetStatus("📋 Nothing selected — click an entry, Ctrl+click for more.");
            return;
        }

        CopyEntries(sel);
    }

    /// <summary>
    /// The status message comes from the store's CopyBack result; this method only prefixes it with
    /// the clipboard icon.
    /// </summary>
    private async void CopyEntries(System.Collections.Generic.IList<ClipboardEntry> sel) =>
        SetStatus("📋 " + await _store.CopyBack(sel));

    private void PinSelection()
    {
        var sel = Selection().ToList();
        if (sel.Count == 0)
        {
            return;
        }

        // A mixed selection pins everything; an all-pinned selection is
        // unpinned.
        bool anyUnpinned = sel.Any(e => !e.Pinned);
        _store.SetPinned(sel, anyUnpinned);
    }

    private void DeleteSelection()
    {
        var sel = Selection().ToList();
        if (sel.Count == 0)
        {
            return;
        }

        // Each id leaves the selection before its entry leaves the store.
        foreach (var e in sel)
        {
            _selected.Remove(e.Id);
            _store.Remove(e);
        }
    }

    /// <summary>
    /// Empty text hides the line and stops the timer. Any other text shows it and restarts the
    /// four-second countdown.
    /// </summary>
    private void SetStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = text.Length > 0;
        _statusClear.Stop();
        if (text.Length > 0)
        {
            _statusClear.Start();
        }
    }

    /// <summary>Decode an image file for display, downscaled for cheap
    /// rendering (height 0 keeps the full resolution).</summary>
    private static Bitmap? LoadImage(string path, int decodeHeight)
    {
        // Any failure returns null: a missing file, a read error or undecodable data.
        try
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            // The stream is disposed when the method returns, after the decoder has read it.
            using var stream = System.IO.File.OpenRead(path);
            return decodeHeight > 0
                ? Bitmap.DecodeToHeight(stream, decodeHeight, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality)
                : new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The click is wired to the given action. SmallButton, by contrast, leaves its Click handler
    /// to the caller.
    /// </summary>
    private static Button ToolButton(string content, string tip, System.Action onClick)
    {
        var b = new Button
        {
            Content = content, FontSize = 10, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(2, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
            BorderThickness = new Thickness(0), Foreground = Brushes.White,
            Cursor = new Cursor(StandardCursorType.Hand), MinHeight = 0,
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    private static Button SmallButton(string content, string tip)
    {
        var b = new Button
        {
            Content = content, FontSize = 10, Padding = new Thickness(4, 0), Margin = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand), Foreground = Muted, MinHeight = 0,
        };
        ToolTip.SetTip(b, tip);
        return b;
    }
}
