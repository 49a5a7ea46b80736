using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Bindings;

namespace ZaldeDor.Panels;

/// <summary>
/// The icon cells of the Open Apps, User Apps and Files panels: one cell per item with its
/// icon and label, an optional trailing cell, extra rows above and below, a filter and Ctrl +
/// wheel zoom. A click on a cell is turned into the PanelAction the click bindings give that
/// button and those modifiers on this kind of panel.
/// </summary>
public sealed class IconGrid : UserControl
{
    private static readonly int[] Zoom = { 16, 24, 32, 48, 64, 96 };
    private static readonly IBrush HoverBg = new SolidColorBrush(Color.FromArgb(0x30, 0x7D, 0xA2, 0xCE));
    private static readonly IBrush MutedText = Brush.Parse("#8FA6BC");

    private readonly StackPanel _body = new();
    private readonly StackPanel _above = new(), _below = new();
    private Panel _cells = new WrapPanel();
    private readonly List<GridItem> _items = new();
    private readonly Dictionary<GridItem, Border> _cellOf = new();
    private Control? _trailing;
    private int _iconSize = 32;
    private string _filter = "";
    private Border? _pressedCell;
    private PointerPressedEventArgs? _press;

    public PanelKind Kind { get; set; }
    public ClickBindings Bindings { get; set; } = ClickBindings.Defaults();
    public double CellPadding { get; set; } = 2;

    /// <summary>One full-width row per item (icon, name, detail) instead of tiles.</summary>
    public bool DetailRows { get; set; }

    public Func<GridItem, bool, string>? TooltipFor { get; set; }
    public Func<GridItem, string>? LabelFor { get; set; }
    public Func<bool>? ShowLabels { get; set; }
    public Func<bool>? ShowIcons { get; set; }
    public Func<bool>? PanelLongTooltips { get; set; }

    /// <summary>A cell's click, resolved through the bindings (None when unbound).</summary>
    public event EventHandler<(GridItem item, PanelAction action)>? ItemActivated;
    public event EventHandler<int>? IconSizeChanged;
    public event EventHandler? CellsRebuilt;
    public event Action<GridItem, bool>? ItemHover;
    /// <summary>A left press on a cell moved past the drag threshold; the click is dropped.</summary>
    public event Action<GridItem, PointerPressedEventArgs>? ItemDragged;
    /// <summary>The right button pressed on a cell while the left is held; the click is dropped.</summary>
    public event Action<GridItem>? ItemChord;

    /// <summary>Items set, the filtered-out ones included.</summary>
    public int TotalCount => _items.Count;
    public bool PointerButtonsHeld { get; private set; }

    public IconGrid()
    {
        _body.Children.Add(_above);
        _body.Children.Add(_cells);
        _body.Children.Add(_below);
        Content = new ScrollViewer
        {
            Content = _body,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        AddHandler(PointerPressedEvent, (_, _) => PointerButtonsHeld = true, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, (_, _) => PointerButtonsHeld = false, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerCaptureLostEvent, (_, _) => PointerButtonsHeld = false, RoutingStrategies.Tunnel, handledEventsToo: true);
        PointerWheelChanged += OnWheel;
    }

    public int IconSize
    {
        get => _iconSize;
        set
        {
            if (_iconSize == value) return;
            _iconSize = value;
            RebuildCells();
        }
    }

    /// <summary>A cell after the items, such as Open Apps' clock.</summary>
    public Control? TrailingCell
    {
        get => _trailing;
        set
        {
            if (ReferenceEquals(_trailing, value)) return;
            if (_trailing != null) _cells.Children.Remove(_trailing);
            _trailing = value;
            if (value != null) _cells.Children.Add(value);
        }
    }

    public void SetItems(IEnumerable<GridItem> items)
    {
        _items.Clear();
        _items.AddRange(items);
        RebuildCells();
    }

    /// <summary>
    /// Takes new names, details and tags for the same items in the same order without
    /// rebuilding the cells; each item keeps the icon it already shows.
    /// </summary>
    public void UpdateItemsInPlace(List<GridItem> items)
    {
        if (items.Count != _items.Count) { SetItems(items); return; }
        for (int i = 0; i < items.Count; i++)
        {
            var old = _items[i];
            var item = new GridItem { Name = items[i].Name, Detail = items[i].Detail, IconPath = old.IconPath, Icon = old.Icon, Tag = items[i].Tag };
            _items[i] = item;
            if (!_cellOf.Remove(old, out var cell)) continue;
            _cellOf[item] = cell;
            cell.Tag = item;
            if (cell.Child is Panel { Children: var parts } && parts.OfType<TextBlock>().LastOrDefault() is { } label)
                label.Text = LabelFor?.Invoke(item) ?? item.Name;
            SetTip(cell, item);
        }
        ApplyFilter();
    }

    public void SetExtras(Control[] above, Control[] below)
    {
        _above.Children.Clear();
        _above.Children.AddRange(above);
        _below.Children.Clear();
        _below.Children.AddRange(below);
    }

    /// <summary>Shows only the items whose label, name or detail contains the text.</summary>
    public void SetFilter(string text)
    {
        _filter = text ?? "";
        ApplyFilter();
    }

    public Control? CellFor(GridItem item) => _cellOf.GetValueOrDefault(item);

    /// <summary>The size each shown cell wants, the trailing cell last.</summary>
    public List<Size> SlotSizes()
    {
        var sizes = new List<Size>();
        foreach (var c in _cells.Children.Where(c => c.IsVisible))
        {
            c.Measure(Size.Infinity);
            sizes.Add(c.DesiredSize);
        }
        return sizes;
    }

    public void RebuildCells()
    {
        _cellOf.Clear();
        _cells.Children.Clear();
        // Rows stack; tiles wrap at the grid's width.
        Panel host = DetailRows ? new StackPanel() : new WrapPanel();
        _body.Children[1] = host;
        _cells = host;
        foreach (var item in _items)
        {
            var cell = MakeCell(item);
            _cellOf[item] = cell;
            _cells.Children.Add(cell);
        }
        if (_trailing != null) _cells.Children.Add(_trailing);
        ApplyFilter();
        CellsRebuilt?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyFilter()
    {
        foreach (var (item, cell) in _cellOf)
            cell.IsVisible = _filter.Length == 0
                || new[] { LabelFor?.Invoke(item), item.Name, item.Detail }
                    .Any(s => s?.Contains(_filter, StringComparison.CurrentCultureIgnoreCase) == true);
    }

    private Border MakeCell(GridItem item)
    {
        bool labels = ShowLabels?.Invoke() ?? true;
        // A cell never ends up empty: without labels the icon always shows.
        bool icons = (ShowIcons?.Invoke() ?? true) || !labels;
        string text = LabelFor?.Invoke(item) ?? item.Name;
        int size = DetailRows ? Math.Min(_iconSize, 24) : _iconSize;

        Control? icon = !icons ? null : item.Icon is { } bmp
            ? new Image { Source = bmp, Width = size, Height = size }
            : new Border
            {
                // No icon file: the first letter on a plain tile.
                Width = size, Height = size, CornerRadius = new CornerRadius(3),
                Background = Brush.Parse("#2A3A4E"),
                Child = new TextBlock
                {
                    Text = text.Length > 0 ? text[..1].ToUpperInvariant() : "?",
                    FontSize = Math.Max(8, size * 0.5), Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };

        Panel content;
        if (DetailRows)
        {
            var row = new DockPanel();
            if (icon != null) { icon.Margin = new Thickness(0, 0, 4, 0); DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon); }
            var detail = new TextBlock { Text = item.Detail ?? "", FontSize = 9, Foreground = MutedText, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(detail, Dock.Right);
            row.Children.Add(detail);
            row.Children.Add(new TextBlock { Text = text, FontSize = 10, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            content = row;
        }
        else
        {
            var tile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            if (icon != null) { icon.HorizontalAlignment = HorizontalAlignment.Center; tile.Children.Add(icon); }
            if (labels)
                tile.Children.Add(new TextBlock
                {
                    Text = text, FontSize = 9, Foreground = Brushes.White,
                    // Labelled tiles share one width, so the columns line up.
                    Width = Math.Max(_iconSize, 56), TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            content = tile;
        }

        var cell = new Border
        {
            Padding = new Thickness(CellPadding),
            CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent,
            Child = content,
            Tag = item,
        };
        SetTip(cell, item);
        cell.PointerEntered += (_, _) => { cell.Background = HoverBg; ItemHover?.Invoke((GridItem)cell.Tag!, true); };
        cell.PointerExited += (_, _) => { cell.Background = Brushes.Transparent; ItemHover?.Invoke((GridItem)cell.Tag!, false); };
        cell.PointerPressed += (_, e) => { _pressedCell = cell; _press = e; };
        cell.PointerMoved += (_, e) =>
        {
            // A second button pressed while the first is held arrives as a move, not a press.
            var now = e.GetCurrentPoint(cell).Properties;
            if (_pressedCell == cell && ItemChord != null && now.IsLeftButtonPressed
                && now.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
            {
                _pressedCell = null;
                e.Handled = true;
                ItemChord((GridItem)cell.Tag!);
                return;
            }
            if (_pressedCell != cell || _press is not { } press || ItemDragged == null) return;
            if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
            var d = e.GetPosition(cell) - press.GetPosition(cell);
            if (Math.Abs(d.X) < 5 && Math.Abs(d.Y) < 5) return;
            _pressedCell = null;
            ItemDragged((GridItem)cell.Tag!, press);
        };
        cell.PointerReleased += (_, e) =>
        {
            bool pressedHere = _pressedCell == cell;
            _pressedCell = null;
            // A click is a press and release on the same cell; sliding off it cancels.
            var at = e.GetPosition(cell);
            if (!pressedHere || at.X < 0 || at.Y < 0 || at.X > cell.Bounds.Width || at.Y > cell.Bounds.Height) return;
            var action = ActionFor(Bindings, Kind, e.InitialPressMouseButton, e.KeyModifiers);
            ItemActivated?.Invoke(this, ((GridItem)cell.Tag!, action));
            e.Handled = true;
        };
        return cell;
    }

    private void SetTip(Border cell, GridItem item)
    {
        var tip = TooltipFor?.Invoke(item, PanelLongTooltips?.Invoke() ?? false) ?? item.Name;
        ToolTip.SetTip(cell, string.IsNullOrEmpty(tip) ? null : tip);
    }

    /// <summary>The bound action for a mouse button and the modifiers held with it.</summary>
    private static PanelAction ActionFor(ClickBindings bindings, PanelKind kind, MouseButton button, KeyModifiers keys)
    {
        PanelButton? b = button switch
        {
            MouseButton.Left => PanelButton.Left,
            MouseButton.Right => PanelButton.Right,
            MouseButton.Middle => PanelButton.Middle,
            MouseButton.XButton1 => PanelButton.X1,
            MouseButton.XButton2 => PanelButton.X2,
            _ => null,
        };
        if (b == null) return PanelAction.None;
        var mods = Mods.None;
        if (keys.HasFlag(KeyModifiers.Control)) mods |= Mods.Ctrl;
        if (keys.HasFlag(KeyModifiers.Alt)) mods |= Mods.Alt;
        if (keys.HasFlag(KeyModifiers.Shift)) mods |= Mods.Shift;
        if (keys.HasFlag(KeyModifiers.Meta)) mods |= Mods.Super;
        return bindings.Resolve(kind, b.Value, mods);
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.Handled || !e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0) return;
        int at = Array.FindIndex(Zoom, z => z >= _iconSize);
        if (at < 0) at = Zoom.Length - 1;
        int next = Zoom[Math.Clamp(at + (e.Delta.Y > 0 ? 1 : -1), 0, Zoom.Length - 1)];
        e.Handled = true;
        if (next == _iconSize) return;
        IconSize = next;
        IconSizeChanged?.Invoke(this, next);
    }
}
