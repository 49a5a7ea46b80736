/*
 * Shows a dark, always-on-top Help window with shortcut tables and longer detail texts from
 * HelpContent, kept to one context unless that context is Global. The constructor builds a fixed
 * layout (title with manual links, search box, scrolling content, Close button) and then calls
 * Render with an empty query. Each edit in the search box restarts a 200 ms timer whose tick calls
 * Render with the trimmed text. Render rebuilds the shortcut panel, the detail panel and the
 * anchor map together, and clicking a section heading scrolls to its detail through that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Interactivity;
namespace ZaldeDor.Info;

public sealed class HelpViewerWindow : Window
{
    /// <summary>
    /// Static brushes, created once and shared by every instance of the window.
    /// </summary>
    private static readonly IBrush Blue = new SolidColorBrush(Color.FromRgb(0x02, 0x88, 0xD1));
    private static readonly IBrush LinkBlue = new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2));
    private static readonly IBrush Cyan = new SolidColorBrush(Color.FromRgb(0x00, 0xBC, 0xD4));
    private static readonly IBrush Body = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
    private static readonly IBrush Divider = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

    /// <summary>
    /// Holds "Global" for null or blank input; it drives both the section filter and the window
    /// heading.
    /// </summary>
    private readonly string _context;
    /// <summary>
    /// Filtered by context once in the constructor; Render only narrows this list further by the
    /// query.
    /// </summary>
    private readonly List<HelpSection> _sections;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _search;
    private readonly TextBlock _noMatch;
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// This panel and _details are cleared and refilled on every Render call.
    /// </summary>
    private readonly StackPanel _shortcuts = new();
    private readonly StackPanel _details = new();
    /// <summary>
    /// Maps a section Id to its detail header so heading clicks can scroll there; it is cleared
    /// with the panels, and when two sections share an Id the later header wins.
    /// </summary>
    private readonly Dictionary<string, Control> _anchors = new();

    /// <summary>
    /// Any failure while opening is caught and written to the console, so callers never see an
    /// exception from a Help request.
    /// </summary>
    public static void ShowHelp(string context)
    {
        try
        {
            var wnd = new HelpViewerWindow(context);
            wnd.Show();
            wnd.Activate();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[help] could not open Help: " + ex.Message);
        }
    }

    public static void ShowForPanelType(string panelType) =>
        ShowHelp(HelpContent.ContextForPanelType(panelType));

    public HelpViewerWindow(string context)
    {
        // A null, empty or whitespace context falls back to "Global".
        _context = string.IsNullOrWhiteSpace(context) ? "Global" : context;
        Title = "CymeRex - Detailed Shortcuts and Info";
        Width = 650; Height = 600;
        MinWidth = 420; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));
        Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE));
        RequestedThemeVariant = ThemeVariant.Dark;

        // A section is kept when its Contexts contain this context; under "Global" every section
        // is kept.
        _sections = HelpContent.Build()
            .Where(s => _context == "Global" || s.Contexts.Contains(_context)).ToList();

        var root = new Grid { Margin = new Thickness(16) };
        // Only row 3 takes the leftover height, so the header, search box and Close button stay
        // fixed while the content scrolls.
        root.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto");

        // Row 0: title (left) + manual links (right)
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        top.Children.Add(new TextBlock
        {
            Text = _context == "Global" ? "Global Shortcuts & Info" : _context + " Shortcuts & Info",
            FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Blue,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top
        });
        var links = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // Each link opens one manual PDF through ManualHelper; the first is bold and the rest sit
        // 4 px below the one above.
        links.Children.Add(Link("📘 CymeRex User Manual (PDF)", () => ManualHelper.Open(ManualHelper.GetUserManualPdfPath()), bold: true));
        links.Children.Add(Link("📖 Keyboard & Mouse Manual (PDF)", () => ManualHelper.Open(ManualHelper.GetManualPdfPath()), top: 4));
        links.Children.Add(Link("📖 Menus Manual (PDF)", () => ManualHelper.Open(ManualHelper.GetMenusManualPdfPath()), top: 4));
        links.Children.Add(Link("📖 Settings Manual (PDF)", () => ManualHelper.Open(ManualHelper.GetSettingsManualPdfPath()), top: 4));
        Grid.SetColumn(links, 1);
        top.Children.Add(links);
        root.Children.Add(top);

        var rule = new Border { BorderBrush = Divider, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 8, 0, 10) };
        Grid.SetRow(rule, 1);
        root.Children.Add(rule);

        // Search (Row 2)
        _search = new TextBox
        {
            PlaceholderText = "🔍 Search help…", Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x2C)),
            Foreground = Brushes.White, BorderBrush = Divider
        };
        Grid.SetRow(_search, 2);
        root.Children.Add(_search);

        // Row 3: scrollable content area
        var content = new StackPanel();
        // Scroll content order: shortcut tables, the no-match note, a divider, the "Detailed
        // Information" heading, then the detail texts.
        content.Children.Add(_shortcuts);

        _noMatch = new TextBlock
        {
            Text = "Nothing in Help matches that.",
            Foreground = Body,
            Margin = new Thickness(0, 6),
            IsVisible = false
        };
        content.Children.Add(_noMatch);

        // Section header separator for details
        content.Children.Add(new Border { BorderBrush = Divider, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 20, 0, 10) });
        content.Children.Add(new TextBlock
        {
            Text = "Detailed Information",
            FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Blue,
            Margin = new Thickness(0, 10, 0, 16)
        });
        content.Children.Add(_details);

        // Horizontal scrolling is off so long text wraps to the window width; the right padding
        // keeps text clear of the scrollbar.
        _scroll = new ScrollViewer
        {
            Content = content,
            Padding = new Thickness(0, 0, 10, 0),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Grid.SetRow(_scroll, 3);
        root.Children.Add(_scroll);

        // Row 4 (fixed): close
        var close = new Button { Content = "Close", Width = 100, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(8, 4), Margin = new Thickness(0, 16, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 4);
        root.Children.Add(close);

        Content = root;

        // Debounced filtering
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // Stopping inside the tick makes the timer fire once per pause instead of repeating.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Render((_search.Text ?? "").Trim()); };
        // Restarting on every change means typing "copy" quickly renders once, 200 ms after the
        // last letter.
        _search.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // The first Escape clears a non-empty search; a second Escape on an empty box
                // closes the window.
                if (!string.IsNullOrEmpty(_search.Text)) _search.Text = "";
                else Close();
                e.Handled = true;
            }
            else if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Selecting the existing text lets new typing replace the old query.
                _search.Focus();
                _search.SelectAll();
                e.Handled = true;
            }
        };

        // An empty query shows every section of the context.
        Render("");
    }

    /// <summary>
    /// Builds an underlined text block that acts as a link, running onClick on a left-button press.
    /// </summary>
    private static Control Link(string text, Action onClick, bool bold = false, double top = 0)
    {
        var tb = new TextBlock
        {
            Text = text, FontSize = 12, Margin = new Thickness(0, top, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Foreground = LinkBlue,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            TextDecorations = TextDecorations.Underline
        };
        tb.PointerPressed += (_, e) =>
        {
            // Presses from other buttons are ignored and left unhandled.
            if (!e.GetCurrentPoint(tb).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            onClick();
        };
        return tb;
    }

    private void Render(string query)
    {
        _shortcuts.Children.Clear();
        _details.Children.Clear();
        _anchors.Clear();

        // Lowercased and split on spaces with empty entries dropped, so "Copy  line" gives
        // ["copy", "line"] and a blank query gives no words.
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word must occur somewhere in the text, in any order, by ordinal comparison;
        // SearchText is used as given, while titles and items are lowercased before matching.
        bool Match(string text) => words.All(w => text.Contains(w, StringComparison.Ordinal));

        int shown = 0;
        foreach (var sec in _sections)
        {
            // With no words every section passes; otherwise the section's SearchText must contain
            // all of them.
            if (words.Length != 0 && !Match(sec.SearchText)) continue;
            shown++;

            // When the search hits the section heading or detail title, keep its whole
            // shortcut table; only filter items when the hit is inside the list.
            var items = words.Length == 0 || Match((sec.Title + " " + sec.DetailTitle).ToLowerInvariant())
                ? sec.Items
                : sec.Items.Where(i => Match((i.KeyCombo + " " + i.Description).ToLowerInvariant())).ToList();

            // The heading's click handler uses this Id to find the matching detail anchor.
            var id = sec.Id;
            var header = new TextBlock
            {
                Text = sec.Title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = LinkBlue,
                TextDecorations = TextDecorations.Underline,
                Cursor = new Cursor(StandardCursorType.Hand), Margin = new Thickness(0, 16, 0, 5),
                TextWrapping = TextWrapping.Wrap
            };
            header.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(header).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                ScrollToAnchor(id);
            };
            _shortcuts.Children.Add(header);

            // A section kept only through its SearchText can end up with no item rows and show
            // just its heading.
            foreach (var item in items)
            {
                // The key column is fixed at 200 px; the description fills the rest and wraps.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*"), Margin = new Thickness(0, 6) };
                row.Children.Add(new TextBlock
                {
                    Text = item.KeyCombo, FontWeight = FontWeight.SemiBold, FontSize = 13,
                    Foreground = Cyan, TextWrapping = TextWrapping.Wrap
                });
                var description = new TextBlock
                {
                    Text = item.Description, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(10, 0, 0, 0), Foreground = Body
                };
                Grid.SetColumn(description, 1);
                row.Children.Add(description);
                _shortcuts.Children.Add(row);
            }

            // Sections without detail text get no anchor, so clicking their heading does nothing.
            if (sec.Detail.Length > 0)
            {
                // DetailTitle falls back to Title when it is null.
                AddDetailedSection(sec.Id, sec.DetailTitle ?? sec.Title, sec.Detail);
            }
        }

        // The note also appears with an empty query when the context has no sections.
        _noMatch.IsVisible = shown == 0;
    }

    private void AddDetailedSection(string id, string title, string content)
    {
        // Selectable blocks let the reader select and copy the detail title and text.
        var header = new SelectableTextBlock
        {
            Text = title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Blue,
            Margin = new Thickness(0, 20, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        var detail = new SelectableTextBlock
        {
            Text = content, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = Body,
            Margin = new Thickness(0, 0, 0, 16)
        };
        // The anchor is the header, so a scroll lands on the detail's title.
        _anchors[id] = header;
        _details.Children.Add(header);
        _details.Children.Add(detail);
    }

    private void ScrollToAnchor(string id)
    {
        if (!_anchors.TryGetValue(id, out var target)) return;

        // Posted at Loaded priority so the scroll runs after pending layout, once positions are
        // known.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // The header's position in the content becomes the offset minus 4, clamped at 0; a
                // header at Y=850 gives offset 846, leaving 4 px above it.
                var p = target.TranslatePoint(new Point(0, 0), _scroll.Content as Visual);
                if (p.HasValue)
                {
                    _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, p.Value.Y - 4));
                }
                else
                {
                    // BringIntoView is the fallback when no position can be computed or the
                    // computation throws.
                    target.BringIntoView();
                }
            }
            catch
            {
                target.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }
}
