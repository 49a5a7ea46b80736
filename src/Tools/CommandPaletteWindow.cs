/*
 * Shows a borderless, topmost palette: a text box over a list whose rows are rebuilt on each edit,
 * with rows from CommandPalette.Dynamic placed ahead of ranked matches from the fixed list.
 * ShowAtPointer places and activates the window. Opened then focuses the box, fills the list and,
 * for a dynamic palette, reads the clipboard. Enter or a tap passes the selected row's PaletteItem
 * to Run, which closes the window before posting the action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZaldeDor.Tools;

// A transparent, borderless window with a single text field that filters a
// list of PaletteItem. Enter or click runs the highlighted item, Esc closes.
internal sealed class CommandPaletteWindow : Window
{
    private readonly List<PaletteItem> _all;
    /// <summary>
    /// When true, Refresh puts rows from CommandPalette.Dynamic first, fed by the clipboard text
    /// read in Opened.
    /// </summary>
    private readonly bool _dynamic;
    private readonly TextBox _input;
    private readonly ListBox _list;
    private bool _executing; // suppress auto-close while an action runs
    private bool _closing;   // user/system close — don't auto-close on deactivate
    /// <summary>
    /// Stays empty until the clipboard read in Opened completes.
    /// </summary>
    private string _clipboardText = "";

    public CommandPaletteWindow(List<PaletteItem> items, bool dynamicResults)
    {
        _all = items;
        _dynamic = dynamicResults;

        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        Width = 560;
        // Height follows content, so the list's MaxHeight of 420 sets the limit on how tall the
        // window grows.
        SizeToContent = SizeToContent.Height;
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        Title = "Command Palette";

        _input = new TextBox
        {
            FontSize = 16,
            Padding = new Thickness(10, 8),
            Background = ToolUi.InputBg,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x55)),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
        };
        // Each keystroke rebuilds every row and reselects the first one.
        _input.TextChanged += (_, _) => Refresh();

        _list = new ListBox
        {
            MaxHeight = 420,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        _list.Tapped += (_, _) =>
        {
            // Each row carries its PaletteItem in Tag, which Refresh sets.
            if ((_list.SelectedItem as ListBoxItem)?.Tag is PaletteItem item) Run(item);
        };

        var panel = new StackPanel { Children = { _input, _list } };
        Content = new Border
        {
            Background = ToolUi.WindowBg,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x77)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = panel,
        };

        // Tunnel routing lets the window see keys before the focused TextBox, so the arrows and
        // Enter drive the list while typing goes on.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        Closing += (_, _) => _closing = true;
        // Losing focus dismisses the palette unless Run or a close already under way has set its
        // flag.
        Deactivated += (_, _) => { if (!_executing && !_closing) Close(); };
        Opened += async (_, _) =>
        {
            _input.Focus();
            Refresh();
            if (_dynamic)
            {
                _clipboardText = await ToolUi.ReadClipboardAsync(this);
                // The first Refresh ran without clipboard text. Only a non-empty query yields
                // dynamic rows, so a second pass is needed only then.
                if ((_input.Text ?? "").Length > 0) Refresh(); // clipboard lands late; top it up
            }
        };
    }

    // Sized to content, centred at the point the shortcut was struck.
    public void ShowAtPointer()
    {
        var pos = ZaldeDor.Platform.X11Pointer.GetPosition();
        if (pos is { } p)
        {
            // Position is in physical pixels, so sizes are scaled by the pointer's screen, or by 1
            // if no screen is found. Example: a pointer at (2000, 1000) at scale 2 gives (1440,
            // 920).
            double scale = Screens.ScreenFromPoint(new PixelPoint(p.x, p.y))?.Scaling ?? 1;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Width ~560 logical ≈ Width*scale physical; centre horizontally,
            // and put the palette under the pointer rather than dead centre.
            Position = new PixelPoint((int)(p.x - Width * scale / 2), (int)(p.y - 40 * scale));
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Show();
        Activate();
    }

    private void Refresh()
    {
        string q = (_input.Text ?? "").Trim();

        var dynamicItems = new List<PaletteItem>();
        if (q.Length > 0 && _dynamic)
            dynamicItems.AddRange(CommandPalette.Dynamic(q, _clipboardText));

        // An empty query shows the first 40 items. Otherwise a title that starts with the query
        // ranks 0, a title that contains it ranks 1, and a subtitle that contains it ranks 2; all
        // other items are dropped. OrderBy is stable, so items of equal rank keep their list
        // order. Example: "co" puts "Copy" before "Recolor".
        IEnumerable<PaletteItem> matched = q.Length == 0
            ? _all.Take(40)
            : _all
                .Select(i => (i, rank:
                    i.Title.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 :
                    i.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ? 1 :
                    i.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase) ? 2 : int.MaxValue))
                .Where(t => t.rank != int.MaxValue)
                .OrderBy(t => t.rank)
                .Select(t => t.i)
                .Take(40);

        // Dynamic rows come first and don't count toward the cap of 40.
        var shown = dynamicItems.Concat(matched).ToList();

        var children = new List<ListBoxItem>();
        foreach (var item in shown)
        {
            var li = new ListBoxItem { Padding = new Thickness(8, 5), Tag = item };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = item.Icon, FontSize = 16, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            var txt = new StackPanel();
            var title = new TextBlock { Text = item.Title, FontSize = 14, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 500 };
            txt.Children.Add(title);
            if (!string.IsNullOrEmpty(item.Subtitle))
                txt.Children.Add(new TextBlock { Text = item.Subtitle, FontSize = 11, Foreground = ToolUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 500 });
            row.Children.Add(txt);
            li.Content = row;
            children.Add(li);
        }
        _list.ItemsSource = children;
        // Preselecting the first row lets Enter run the top match at once; with no rows, Enter
        // does nothing.
        if (children.Count > 0) _list.SelectedIndex = 0;
    }

    private void Run(PaletteItem item)
    {
        _executing = true;
        Close();
        // Post so the window is gone before the action opens another window.
        Dispatcher.UIThread.Post(() =>
        {
            // Any exception from the action is written to the console and swallowed, so it can't
            // escape the dispatcher callback.
            try { item.Execute?.Invoke(); }
            catch (Exception ex) { Console.WriteLine($"[palette] '{item.Title}' failed: {ex.Message}"); }
        });
    }

    private void OnKeyDown(object? s, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Enter:
                if ((_list.SelectedItem as ListBoxItem)?.Tag is PaletteItem item) Run(item);
                e.Handled = true;
                break;
            // The list doesn't wrap: Down stops at the last row and Up at the first. On an empty
            // list SelectedIndex stays -1 for both keys.
            case Key.Down:
                if (_list.SelectedIndex < _list.ItemCount - 1) _list.SelectedIndex++;
                if (_list.SelectedItem is { } d) _list.ScrollIntoView(d);
                e.Handled = true;
                break;
            case Key.Up:
                if (_list.SelectedIndex > 0) _list.SelectedIndex--;
                if (_list.SelectedItem is { } u) _list.ScrollIntoView(u);
                e.Handled = true;
                break;
        }
    }
}
