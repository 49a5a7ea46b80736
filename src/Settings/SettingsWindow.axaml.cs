/*
 * Builds a settings window entirely in code and wires its controls to properties of settings
 * objects. The text, number, list, colour, combo and path factories read a property through a
 * getter, write accepted input back, report each edit through Commit, and register a reloader
 * through Track so that later changes show up in the control. A search box scores indexed rows
 * against the typed words, tolerates one typo per word, ranks starred favourites higher and jumps
 * to the matching tab and row. The bottom-bar buttons revert, reset, export or import settings.
 * Revert and Reset both copy values through Restore, and Revert only has something to return to
 * after TakeSnapshots has serialised the bound objects. Per-tab helpers fill the panel list, the
 * widget hint, the diagnostics line, the Help sections and the Menus tab.
 */
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldeDor.Bindings;
using ZaldeDor.Info;
using ZaldeDor.Net;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    // One row in the search index: the tab it belongs to, its label, its searchable
    // text and the control it was built from.
    private sealed class SearchEntry
    {
        /// <summary>
        /// Tab index the row lives on; the bottom bar's buttons use -1 and are filtered out of
        /// results.
        /// </summary>
        public int Tab;
        public string Label = "";
        public string Text = "";
        public Control? Row;
        /// <summary>
        /// Built with the invariant culture: tab 3 with label "Theme" gives "3|Theme". This string
        /// is what the favourites list stores, so two rows on one tab with the same label share a
        /// star.
        /// </summary>
        public string Key => Tab.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Label;
    }

    private sealed record TT(string Title, string Body, string? Extra = null)
    {
        /// <summary>
        /// Joins the three parts with single spaces; a null Extra still leaves a trailing space.
        /// </summary>
        public override string ToString() => Title + " " + Body + " " + Extra;
    }

    // A bound control, the settings properties it edits, its tab and an optional refresher.
    private sealed class Bound
    {
        /// <summary>
        /// The object whose properties Props names; Restore and TakeSnapshots group bindings by
        /// this reference, not by value.
        /// </summary>
        public object Target = null!;
        public string[] Props = [];
        public int Tab;
        public System.Action? Refresh;
    }

    /// <summary>
    /// Sets up the window's size, dark theme and compact control styles in code. The "flash" style
    /// applies only to a Grid, so the highlight that Jump adds shows on rows that are Grids.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "CymeRex Settings";
        Width = 680;
        Height = 600;
        MinWidth = 560;
        MinHeight = 420;
        RequestedThemeVariant = ThemeVariant.Dark;
        Background = new ImmutableSolidColorBrush(0xFF0B1016);
        FontSize = 12;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFD6E2F0)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("note"))
        {
            Setters =
            {
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF8FA3B8)),
                new Setter(TextBlock.FontSizeProperty, 11d),
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2, 4, 2)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("flash"))
        {
            Setters =
            {
                new Setter(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x3354A0E0)),
            }
        });
    }

    /// <summary>
    /// Holds the filter and sort keys UpdateSearch uses over (entry, score) pairs: keep scores
    /// above zero, order by score, then by tab.
    /// </summary>
    private sealed class SearchRanking
    {
        public static readonly SearchRanking Instance = new SearchRanking();
        public SearchRanking() { }
        internal bool HasScore(System.ValueTuple<SettingsWindow.SearchEntry, int> x) => x.Item2 > 0;
        internal int ScoreOf(System.ValueTuple<SettingsWindow.SearchEntry, int> x) => x.Item2;
        internal int TabOf(System.ValueTuple<SettingsWindow.SearchEntry, int> x) => x.Item1.Tab;
    }

    /// <summary>
    /// Panel that Section appends Quick Reference sections to.
    /// </summary>
    private StackPanel _helpTab = null!;
    /// <summary>
    /// Panel that FactLine writes its lead-and-text lines into.
    /// </summary>
    private StackPanel _crash = null!;
    /// <summary>
    /// Created by DiagnosticStatusLine; it must exist before RefreshDiagStatus runs, including the
    /// call SideEffect makes when the logging switch changes.
    /// </summary>
    private TextBlock _diagStatus = null!;

    // ------------------------------------------------------ text control factories

    /// <summary>
    /// A text box bound through <paramref name="get"/> and <paramref name="set"/>; set returns
    /// false to reject the text, which is then put back when the box loses focus. While the box
    /// has focus a refresh leaves what is being typed alone.
    /// </summary>
    private TextBox TxtF(Func<string> get, Func<string, bool> set, object t, string[] props,
        object? tip = null, double width = double.NaN, bool readOnly = false, bool multiline = false)
    {
        // A NaN width leaves the box sized by layout.
        var box = new TextBox
        {
            Width = width,
            IsReadOnly = readOnly,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Tip(box, tip);
        void Load()
        {
            // Skipped while focused, so a refresh triggered by another control never overwrites
            // text the user is typing.
            if (!box.IsFocused) box.Text = get();
        }
        Load();
        // Load's own assignment fires this handler too. It does not commit in that case, because
        // the text then equals get(). Rejected text stays in the box uncommitted.
        box.TextChanged += (_, _) =>
        {
            if (box.Text is { } v && v != get() && set(v)) Commit(t, props);
        };
        // Reloading on focus loss replaces rejected or adjusted input with what is actually
        // stored.
        box.LostFocus += (_, _) => Load();
        // Registers Load as this control's refresher for the target's listed properties.
        Track(t, props, Load);
        return box;
    }

    /// <summary>
    /// A null property shows as an empty box; every text is accepted.
    /// </summary>
    private TextBox Str(object t, string prop, object? tip = null, double width = double.NaN, bool readOnly = false)
        => TxtF(() => (string?)GetV(t, prop) ?? "", v => { SetV(t, prop, v); return true; }, t, [prop], tip, width, readOnly);

    /// <summary>
    /// A number box, showing the stored value times <paramref name="scale"/> in
    /// <paramref name="fmt"/>; entries outside min..max are clamped.
    /// </summary>
    private TextBox Num(object t, string prop, double min, double max, object? tip = null,
        double width = double.NaN, bool readOnly = false, string fmt = "G", double scale = 1)
        => TxtF(() => (Convert.ToDouble(GetV(t, prop), CultureInfo.InvariantCulture) * scale).ToString(fmt, CultureInfo.InvariantCulture),
            v =>
            {
                // Text that does not parse, such as "" or "1e", is rejected and the stored value
                // stays as it was.
                if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
                // The clamp works in display units before dividing. With scale 100 and max 100,
                // typing 150 stores 1.0, and the box shows "100" once it loses focus.
                SetV(t, prop, Math.Clamp(d, min, max) / scale);
                return true;
            }, t, [prop], tip, width, readOnly);

    /// <summary>A comma-separated list edited as one line of text.</summary>
    private TextBox ListTxt(object t, string prop, object? tip = null)
        => TxtF(() => string.Join(", ", (IEnumerable<string>?)GetV(t, prop) ?? []), v =>
        {
            // "a, ,b" becomes ["a", "b"], since empty pieces are dropped and the rest trimmed; an
            // empty box stores an empty list.
            SetV(t, prop, v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());
            return true;
        }, t, [prop], tip);

    /// <summary>A hex colour box with a swatch that opens the palette.</summary>
    private Control Colour(object t, string prop, string? tip = null, double width = double.NaN)
    {
        // Defaults to 100 wide when no width is given.
        var box = TxtF(() => (string?)GetV(t, prop) ?? "", v =>
        {
            // Trimmed before both the check and the store, so " #FF0000 " is kept as "#FF0000";
            // anything else is not stored.
            if (!AppSettings.IsHexColour(v.Trim())) return false;
            SetV(t, prop, v.Trim());
            return true;
        }, t, [prop], tip, double.IsNaN(width) ? 100 : width);
        var swatch = new Button { Width = 24, Height = 20, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Tip(swatch, "Click to pick a colour.");
        // Six columns: each 22-pixel button plus its 2-pixel margins on both sides takes 26.
        var palette = new WrapPanel { Width = 6 * 26 };
        foreach (var hex in Palette)
        {
            var pick = new Button { Width = 22, Height = 22, Margin = new Thickness(2), Background = Brush(hex) };
            // The box takes the colour and commits it like a typed value.
            pick.Click += (_, _) => { box.Text = hex; swatch.Flyout!.Hide(); };
            palette.Children.Add(pick);
        }
        swatch.Flyout = new Flyout { Content = palette };
        // Follows the box text, not the stored value, so the swatch previews a valid colour as it
        // is typed and shows transparent for invalid text.
        void Paint() => swatch.Background = AppSettings.IsHexColour(box.Text?.Trim() ?? "") ? Brush(box.Text!.Trim()) : Brushes.Transparent;
        Paint();
        box.TextChanged += (_, _) => Paint();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        row.Children.Add(swatch);
        return row;
    }

    /// <summary>
    /// A combo box over <paramref name="items"/>. Values compare as invariant text, so a stored 8
    /// matches a boxed 8 whatever the property's numeric type.
    /// </summary>
    private ComboBox CmbF(Func<object?> get, Action<object?> set, object t, string[] props,
        (string Name, object? Value)[] items, object? tip, double width)
    {
        // Only the names are shown; the values stay in items and are matched by index.
        var cb = new ComboBox { ItemsSource = items.Select(i => i.Name).ToList(), Width = width, VerticalAlignment = VerticalAlignment.Center };
        Tip(cb, tip);
        // When no item's value matches the stored one, FindIndex gives -1 and nothing is selected.
        void Load() => cb.SelectedIndex = Array.FindIndex(items, i => Inv(i.Value) == Inv(get()));
        Load();
        cb.SelectionChanged += (_, _) =>
        {
            // An empty selection is ignored. A selection set by Load already equals the stored
            // value, so it does not commit again.
            if (cb.SelectedIndex >= 0 && Inv(items[cb.SelectedIndex].Value) != Inv(get()))
            {
                set(items[cb.SelectedIndex].Value);
                Commit(t, props);
            }
        };
        Track(t, props, Load);
        return cb;
    }

    /// <summary>A path box with a Browse button beside it.</summary>
    private Control PathPick(Func<string> get, Action<string> set, object t, string[] props, string title,
        bool folder = false, bool createIfMissing = false, string? placeholder = null, string button = "Browse...",
        double buttonWidth = 70, bool exportMode = false, bool jsonOnly = false)
    {
        // The title is also used as the box's tooltip.
        var box = TxtF(get, v => { set(v); return true; }, t, props, title);
        box.PlaceholderText = placeholder;
        var browse = new Button { Content = button, Width = buttonWidth, Margin = new Thickness(4, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        browse.Click += async (_, _) =>
        {
            string cur = box.Text ?? "";
            // A folder that does not exist yet is made, so the picker can open on it.
            if (folder && createIfMissing && cur.Length > 0 && !Directory.Exists(cur))
            {
                // A failure is only reported; the picker still opens, without a start folder.
                try { Directory.CreateDirectory(cur); }
                catch (Exception ex) { SetStatus($"Could not create {cur}: {ex.Message}"); }
            }
            // Export mode offers a save dialog seeded with the current file name. Otherwise an
            // open dialog runs, limited to *.json when jsonOnly is set.
            var path = exportMode
                ? await PickSaveFileAsync(title, Path.GetFileName(cur))
                : await PickFile(title, folder, jsonOnly ? ["*.json"] : null, cur);
            // A cancelled picker returns null and leaves the box alone. A chosen path goes through
            // the box, so TxtF commits it like typed text.
            if (path != null) box.Text = path;
        };
        // The button is added first and docked right, so the box, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(browse, Dock.Right);
        var dock = new DockPanel();
        dock.Children.Add(browse);
        dock.Children.Add(box);
        return dock;
    }

    // ------------------------------------------------------------------ pickers

    /// <summary>The picker opens where <paramref name="start"/> is (its folder, for a file).</summary>
    private async Task<string?> PickFile(string title, bool folder, string[]? patterns, string? start)
    {
        // An empty start, or an existing folder, is used as is; anything else gives its parent, so
        // "/home/u/a.json" opens in "/home/u".
        var dir = string.IsNullOrEmpty(start) || Directory.Exists(start) ? start : Path.GetDirectoryName(start);
        // With no directory there is no suggested start location, and the picker opens wherever
        // the platform chooses.
        var at = string.IsNullOrEmpty(dir) ? null : await StorageProvider.TryGetFolderFromPathAsync(dir);
        IStorageItem? item = folder
            ? (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, SuggestedStartLocation = at })).FirstOrDefault()
            : (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                SuggestedStartLocation = at,
                FileTypeFilter = patterns == null ? null : [new FilePickerFileType(title) { Patterns = patterns }]
            })).FirstOrDefault();
        // Cancelling gives null, and so does a picked item that has no local path.
        return item?.TryGetLocalPath();
    }

    private Task<string?> PickFileAsync(string title, string[] patterns) => PickFile(title, false, patterns, null);

    private async Task<string?> PickSaveFileAsync(string title, string suggestedName)
        => (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = title, SuggestedFileName = suggestedName }))?.TryGetLocalPath();

    // ------------------------------------------------------------------- search

    /// <summary>
    /// The search box over every row and button. Each word may carry one typo; Enter jumps to the
    /// first match; ☆ keeps an entry among the favourites, which the empty box lists when it has
    /// focus and which rank first.
    /// </summary>
    private Control BuildSearch()
    {
        // Search box; the results panel it controls is placed over the content, which the ZIndex
        // of 1 keeps on top.
        _searchBox = new TextBox { PlaceholderText = "🔍 Search settings…", Margin = new Thickness(0, 0, 0, 6) };
        _searchList = new ListBox();
        _searchPanel = new Border
        {
            IsVisible = false,
            ZIndex = 1,
            Background = Brush("#F2111922"),
            BorderBrush = Brush("#3E5A78"),
            BorderThickness = new Thickness(1),
            Child = _searchList
        };
        // Running on focus as well as on edits lets an empty, focused box list the favourites.
        _searchBox.TextChanged += (_, _) => UpdateSearch();
        _searchBox.GotFocus += (_, _) => UpdateSearch();
        // Posted, so a click on a result has moved the focus into the list before this looks.
        _searchBox.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // The panel stays open while there is a query or the list holds the keyboard focus.
            if (string.IsNullOrWhiteSpace(_searchBox.Text) && !_searchList.IsKeyboardFocusWithin) _searchPanel.IsVisible = false;
        });
        _searchBox.KeyDown += (_, e) =>
        {
            // The first row in the list is the best match, because UpdateSearch has already sorted
            // it.
            if (e.Key == Key.Enter && _searchList.Items.OfType<Control>().FirstOrDefault()?.Tag is SearchEntry first)
            {
                Jump(first);
                // Off the box, as a click on a result takes it: the emptied box would list the
                // favourites again, over the tab, while it has the focus.
                (_tabs.ContainerFromIndex(first.Tab) as InputElement)?.Focus();
            }
            else if (e.Key == Key.Escape) _searchBox.Text = "";
        };
        _searchList.SelectionChanged += (_, _) =>
        {
            // Picking a row jumps at once; Jump then clears the box, which rebuilds the list.
            if (_searchList.SelectedItem is Control { Tag: SearchEntry e }) Jump(e);
        };
        return _searchBox;
    }

    private void UpdateSearch()
    {
        // The query is lowercased and split on spaces; repeated spaces give no empty words.
        var words = (_searchBox.Text ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var fav = S.SettingsSearchFavorites;
        // An empty query lists only favourites, in index order. Otherwise favourites score four
        // times as much. A starred label hit on one word (12) outranks any unstarred one-word hit
        // (at most 3), and ties go by tab order.
        var hits = words.Length == 0
            ? _search.Where(e => fav.Contains(e.Key)).Select(e => (e, 1))
            : _search.Select(e => (e, Score(e, words) * (fav.Contains(e.Key) ? 4 : 1)))
                .Where(SearchRanking.Instance.HasScore).OrderByDescending(SearchRanking.Instance.ScoreOf).ThenBy(SearchRanking.Instance.TabOf);
        // Entries hidden on this desktop are not offered; the bottom bar's buttons have no tab.
        _searchList.ItemsSource = hits.Select(h => h.e).Where(e => e.Tab >= 0 && Shown(e.Row)).DistinctBy(e => e.Row).Take(40).Select(SearchItem).ToList();
        // The panel shows for any query, or for an empty focused box that has favourites to list.
        _searchPanel.IsVisible = words.Length > 0 || (_searchBox.IsFocused && _searchList.ItemCount > 0);
    }

    /// <summary>
    /// Per query word: 3 in the label, 2 in the tip text, 1 within one typo of a word of it; a
    /// word found nowhere makes the whole score 0.
    /// </summary>
    private static int Score(SearchEntry e, string[] words)
    {
        // Only the label is lowercased here; Text and its tokens are compared as stored.
        var label = e.Label.ToLowerInvariant();
        var tokens = e.Text.Split([' ', ',', '.', ':', ';', '(', ')', '-', '/', '"', '\''], StringSplitOptions.RemoveEmptyEntries);
        int score = 0;
        foreach (var w in words)
        {
            // A word in the label scores 3, in the text 2, and otherwise 1 for a one-typo match
            // with a token. Words under four letters get no typo allowance. For "font siz" against
            // the label "Font size", both words hit the label, for 6.
            int s = label.Contains(w) ? 3 : e.Text.Contains(w) ? 2 : w.Length >= 4 && tokens.Any(t => Near(t, w)) ? 1 : 0;
            // Every word must match somewhere, so one miss drops the entry entirely.
            if (s == 0) return 0;
            score += s;
        }
        return score;
    }

    /// <summary>True when a and b differ by one added, dropped or changed letter at most.</summary>
    private static bool Near(string a, string b)
    {
        // Lengths differing by two or more need at least two edits.
        if (Math.Abs(a.Length - b.Length) > 1) return false;
        int i = 0, j = 0, edits = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            // A second mismatch ends the check. At a mismatch, equal lengths step past one letter
            // in both (a change), while otherwise only the longer string steps (a dropped letter).
            if (++edits > 1) return false;
            if (a.Length >= b.Length) i++;
            if (b.Length >= a.Length) j++;
        }
        // Letters left over after the loop count as edits. "colour" and "colur" mismatch once at
        // o/u, then finish level, giving 1: near. "cat" and "cats" finish with one letter of
        // "cats" left over, which is also near.
        return edits + (a.Length - i) + (b.Length - j) <= 1;
    }

    /// <summary>
    /// Walks up through the parents; any hidden ancestor hides the row. A null control counts as
    /// shown.
    /// </summary>
    private static bool Shown(Control? c)
    {
        for (; c != null; c = c.Parent as Control)
            if (!c.IsVisible) return false;
        return true;
    }

    private Control SearchItem(SearchEntry e)
    {
        bool fav = S.SettingsSearchFavorites.Contains(e.Key);
        var star = new Button { Content = fav ? "★" : "☆", Padding = new Thickness(4, 0), Margin = new Thickness(0, 0, 6, 0), Background = Brushes.Transparent };
        Tip(star, fav ? "Remove from favorites." : "Keep in favorites.");
        star.Click += (_, _) =>
        {
            // Remove returns false when the key was absent, so one click toggles the star either
            // way.
            if (!S.SettingsSearchFavorites.Remove(e.Key)) S.SettingsSearchFavorites.Add(e.Key);
            Commit(S, nameof(AppSettings.SettingsSearchFavorites));
            // The list is rebuilt so the star and the ranking reflect the change straight away.
            UpdateSearch();
        };
        // The tab index is always at least 0 here, because UpdateSearch drops tab -1 entries
        // before building rows.
        var text = new TextBlock { Text = $"{e.Label}   ·   {_tabNames[e.Tab]}", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        // The entry rides on the row's Tag, where the Enter and selection handlers read it back.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Tag = e };
        row.Children.Add(star);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Shows the entry's tab, scrolls the entry into view and flashes it.</summary>
    private void Jump(SearchEntry e)
    {
        // Clearing the text reruns UpdateSearch, which can reopen the favourites while the box has
        // focus. The panel is hidden after that, for this reason.
        _searchBox.Text = "";
        _searchPanel.IsVisible = false;
        _tabs.SelectedIndex = e.Tab;
        // An entry with no control only switches the tab.
        if (e.Row is not { } row) return;
        // Once the tab's content is attached, so there is a scroll viewer to move.
        Dispatcher.UIThread.Post(() =>
        {
            row.BringIntoView();
            // The flash class is taken off again 1.5 seconds later.
            row.Classes.Add("flash");
            DispatcherTimer.RunOnce(() => row.Classes.Remove("flash"), TimeSpan.FromSeconds(1.5));
        }, DispatcherPriority.Loaded);
    }

    // --------------------------------------------------------------- bottom bar

    private Control BuildBottomButtons()
    {
        // The bar is always in view, so its buttons are no search targets (tab -1).
        _buildTab = -1;
        // The status text fills the left column; the button group takes the auto-sized right
        // column.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6, 0, 0) };
        bar.Children.Add(_status);
        var buttons = Buttons(bar,
            Btn("Revert Tab", "Undo the changes made on this tab since the window was opened.", () => Revert(_tabs.SelectedIndex)),
            Btn("Revert All", "Undo every change made since the window was opened, on every tab.", () => Revert(null)),
            Btn("Reset Defaults", "Put every setting in this window back to its factory value.", () => _ = ResetDefaultsAsync()),
            Btn("Export...", "Save your settings to a file.", () => _ = ExportAsync()),
            Btn("Import...", "Load your settings from a file; the current ones are backed up first.", () => _ = ImportAsync()));
        Grid.SetColumn(buttons, 1);
        return bar;
    }

    /// <summary>
    /// Puts back the values the window opened with, for one tab or every tab (null); the click
    /// bindings go back with the Inputs tab.
    /// </summary>
    private void Revert(int? tab)
    {
        // Each snapshot is deserialised into a new object of the live object's runtime type and
        // keyed by the live object's reference.
        var opened = _snapshots.ToDictionary(kv => kv.Key, kv => JsonSerializer.Deserialize(kv.Value, kv.Key.GetType()), ReferenceEqualityComparer.Instance);
        // Objects with no snapshot map to null, which Restore skips.
        Restore(b => tab == null || b.Tab == tab, t => opened.GetValueOrDefault(t));
        if (tab == null || tab == _keybindTab)
        {
            // Every current binding is cleared to None before the snapshot is reapplied, so
            // bindings added since the window opened are removed, not just overwritten.
            foreach (var b in S.Clicks.All.ToList()) S.Clicks.Set(b.Panel, b.Button, b.Modifiers, PanelAction.None);
            foreach (var b in _clicksSnapshot) S.Clicks.Set(b.Panel, b.Button, b.Modifiers, b.Action);
            Commit(S, nameof(AppSettings.Clicks));
        }
        // The tab name comes from _tabNames by the same index as the tab control.
        SetStatus(tab == null ? "Every change since the window opened is undone." : $"The changes on the {_tabNames[tab.Value]} tab are undone.");
    }

    /// <summary>
    /// Copies the bound properties the filter picks from the object <paramref name="source"/> gives
    /// for their settings object, refreshes the controls and commits what changed.
    /// </summary>
    private void Restore(Func<Bound, bool> which, Func<object, object?> source)
    {
        // Keyed by reference, so two settings objects that are equal by value still commit
        // separately.
        var changed = new Dictionary<object, HashSet<string>>(ReferenceEqualityComparer.Instance);
        foreach (var b in _bound.Where(which))
        {
            if (source(b.Target) is not { } from) continue;
            foreach (var p in b.Props)
            {
                var pi = Prop(b.Target, p);
                var v = pi.GetValue(from);
                // Unchanged values are skipped, so an object with no differences is never
                // committed.
                if (Equals(pi.GetValue(b.Target), v)) continue;
                pi.SetValue(b.Target, v);
                (changed.TryGetValue(b.Target, out var set) ? set : changed[b.Target] = []).Add(p);
            }
        }
        // Every control reloads before the commits, and each object then commits once with the
        // names of the properties that actually changed.
        RefreshAll();
        foreach (var (t, props) in changed) Commit(t, props.ToArray());
    }

    private async Task ResetDefaultsAsync()
    {
        // The reset only goes ahead once the user confirms.
        if (!await NetworkDialogs.ConfirmAsync("Reset Defaults", "Put every setting in this window back to its factory value? Revert All can still undo this until the window is closed.")) return;
        // One fresh instance per type is created on first use and reused, so all bindings of the
        // same type compare against the same defaults.
        var fresh = new Dictionary<Type, object>();
        // The main settings type takes its values from Default(); every other type is built by its
        // parameterless constructor, which may be non-public.
        Restore(_ => true, t => fresh.TryGetValue(t.GetType(), out var d) ? d
            : fresh[t.GetType()] = t is AppSettings ? AppSettings.Default() : Activator.CreateInstance(t.GetType(), true)!);
        SetStatus("Every setting in this window is back to its factory value.");
    }

    private async Task ExportAsync()
    {
        var path = await PickSaveFileAsync("Export Settings", "CymeRex_Settings.json");
        if (path == null) return;
        // The status line shows the save result's message when saving fails.
        var r = S.Save(path);
        SetStatus(r.Ok ? "Settings exported to " + path : r.Message);
    }

    private async Task ImportAsync()
    {
        var path = await PickFileAsync("Import Settings", ["*.json"]);
        // A cancelled picker imports nothing.
        if (path != null) await LoadFavoriteAsync(path);
    }

    // -------------------------------------------------------------------- state

    /// <summary>What Revert goes back to: every bound settings object as JSON, and the click bindings.</summary>
    private void TakeSnapshots()
    {
        // Each object is serialised once, even when many controls are bound to it, using its
        // runtime type so that derived properties are included.
        foreach (var o in _bound.Select(b => b.Target).Distinct(ReferenceEqualityComparer.Instance))
            _snapshots[o!] = JsonSerializer.Serialize(o, o!.GetType());
        // Copied into a new list; Revert replays this copy after clearing the live bindings.
        _clicksSnapshot = S.Clicks.All.ToList();
    }

    private void RefreshAll()
    {
        // Bindings without a refresher are skipped.
        foreach (var b in _bound) b.Refresh?.Invoke();
    }

    /// <summary>
    /// What an edit does beyond the property itself: the other controls showing that property
    /// follow it, and the diagnostics line follows the logging switch.
    /// </summary>
    private void SideEffect(object target, string prop)
    {
        // The matching bindings are copied first, so the loop is not enumerating _bound while the
        // refreshers run.
        foreach (var b in _bound.Where(b => ReferenceEquals(b.Target, target) && b.Props.Contains(prop)).ToList())
            b.Refresh?.Invoke();
        if (prop == nameof(AppSettings.DiagnosticLoggingEnabled)) RefreshDiagStatus();
    }

    // ---------------------------------------------------------- per-tab helpers

    private void ClearFavorite()
    {
        // Setting the path to empty is how the favourite is cleared.
        S.FavoriteSettingsPath = "";
        RefreshAll();
        // Cleared, shown, then committed like any edit.
        Commit(S, "FavoriteSettingsPath");
    }

    private Action? PowerAction(string verb)
    {
        // Gives null when the host offers no power hook.
        if (_host.Power == null) return null;
        // Pending saves are flushed before the power verb runs, so recent edits are written first.
        return () => { FlushSaves(); _host.Power(verb); };
    }

    private static void UpdatePathState(TextBlock pathStatus)
    {
        // PATH is split on ':' and both sides lose trailing slashes before an ordinal compare, so
        // "/home/u/.local/bin/" matches "/home/u/.local/bin".
        var dir = Path.GetDirectoryName(CommandPath);
        bool onPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(p => string.Equals(p.TrimEnd('/'), dir!.TrimEnd('/'), StringComparison.Ordinal));
        // Blank when the command file does not exist; otherwise a message saying whether its
        // folder is on PATH.
        pathStatus.Text = !File.Exists(CommandPath) ? "" : onPath ? "Type 'cymerex' in any terminal to start CymeRex (" + CommandPath + ")." : $"Installed as {CommandPath}, but {dir} is not on your PATH yet - most distributions add it at your next login.";
    }

    /// <summary>
    /// The language code is the stored value; the name is what the combo shows.
    /// </summary>
    private static (string Name, object? Value)[] LanguageItems()
        => Localizer.LanguageChoices().Select(l => (l.Name, (object?)l.Code)).ToArray();

    private void RebuildPanelList(StackPanel list)
    {
        // Clears the rows first; a host that cannot list panels leaves the list empty.
        list.Children.Clear();
        if (_host.ListPanels == null) return;
        foreach (var (id, type) in _host.ListPanels())
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2) };
            // The panel id is shown when the host gives no title.
            string shown = _host.TitleOf?.Invoke(id) ?? id;
            row.Children.Add(new TextBlock { Text = shown + " (" + type + ")", VerticalAlignment = VerticalAlignment.Center });
            // A Delete button appears when the host can delete and either has no CanDelete check
            // or that check allows this id.
            if (_host.DeletePanel != null && (_host.CanDelete?.Invoke(id) ?? true))
            {
                var del = new Button { Content = "Delete", Width = 60, Foreground = Brushes.IndianRed, Margin = new Thickness(5, 0, 0, 0) };
                del.Click += async (_, _) =>
                {
                    // The confirmation is asked only while ConfirmPanelDelete is on.
                    if (S.ConfirmPanelDelete && !await NetworkDialogs.ConfirmAsync("Confirm Delete", "Are you sure you want to delete panel '" + shown + "'?")) return;
                    _host.DeletePanel(id);
                    // The whole list is rebuilt so the deleted panel's row disappears.
                    RebuildPanelList(list);
                };
                Grid.SetColumn(del, 1);
                row.Children.Add(del);
            }
            list.Children.Add(row);
        }
    }

    /// <summary>Shows the hint when any widget is enabled but there is no Widgets panel.</summary>
    private void RefreshWidgetsHint(Border hint)
    {
        // Hidden when the host can neither list nor add panels.
        if (_host.ListPanels == null || _host.AddPanel == null) { hint.IsVisible = false; return; }
        bool anyWidget = W.ShowClock || W.ShowBandwidthMonitor || W.ShowCpuWidget || W.ShowMemoryWidget || W.ShowDiskWidgets;
        // A panel counts as present when widgets are shown in Oapps or any panel has the type
        // "Widgets".
        bool hasPanel = S.ShowWidgetsInOapps || _host.ListPanels().Any(p => p.Type == "Widgets");
        hint.IsVisible = anyWidget && !hasPanel;
    }

    private CheckBox WidgetChk(Border hint, string prop, string tip)
    {
        var c = Chk(W, prop, tip, false);
        // The hint is re-evaluated on every toggle of the box.
        c.IsCheckedChanged += (_, _) => RefreshWidgetsHint(hint);
        return c;
    }

    private void UpdateAdapterInfo(TextBlock info)
    {
        var name = W.BandwidthNetworkAdapter;
        // Matches the adapter by exact name; an empty name means auto-detect and skips the lookup.
        var ni = string.IsNullOrEmpty(name) ? null : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
        // Speed is in bits per second; integer division turns 1,000,000,000 into 1000 Mbit/s, and
        // a speed of zero or less is left out.
        info.Text = string.IsNullOrEmpty(name) ? "Auto-detect follows the busiest adapter that reaches the internet."
            : ni == null ? name + " is not present right now; the busiest adapter is used until it is back."
            : $"{ni.Name}: {ni.NetworkInterfaceType}, {ni.OperationalStatus}" + (ni.Speed > 0 ? $", {ni.Speed / 1_000_000} Mbit/s" : "");
    }

    private static void SafetyReviewLines(StackPanel sec)
    {
        // The heading and summary go on one highlighted line, with the body in smaller text
        // beneath.
        var (heading, summary, body) = SafetyReview.HelpText();
        Note(sec, heading + " — " + summary, 11, null, "#8FD694");
        Note(sec, body, 10);
    }

    private TextBlock DiagnosticStatusLine(StackPanel sec)
    {
        // Starts empty and is filled by RefreshDiagStatus straight away.
        _diagStatus = Note(sec, "", 10);
        RefreshDiagStatus();
        return _diagStatus;
    }

    private void RefreshDiagStatus()
    {
        var log = new FileInfo(DiagnosticLog.LogPath);
        // Recording is reported when either the setting or the marker enables it. A new FileInfo
        // each time reads the file's current size, so 1536 bytes shows as "1.5 KB".
        _diagStatus.Text = (S.DiagnosticLoggingEnabled || DiagnosticLog.EnabledByMarker ? "Recording. " : "Not recording. ")
            + (log.Exists ? $"Log: {log.FullName} ({log.Length / 1024.0:0.#} KB)" : "No log file yet.");
    }

    private static void OpenDiagnosticFolder() => Capture.Tools.OpenFolderAndSelectFile(DiagnosticLog.LogPath);

    /// <summary>A Quick Reference section of the Help tab.</summary>
    private void Section(string title, params string[] lines)
    {
        // Every section goes into the Help tab's panel with the same colour.
        var sec = Sec(_helpTab, title, "#0288D1", 6);
        foreach (var line in lines) Note(sec, line, 11, new Thickness(0, 0, 0, 2));
    }

    /// <summary>
    /// Writes a "lead: text" line into the crash panel.
    /// </summary>
    private void FactLine(string lead, string text) => Legal(_crash, lead + ": ", text);

    // ---------------------------------------------------------------- Menus tab

    private void BuildMenusTabBody(StackPanel content)
    {
        var org = Sec(content, "Floater Menu Organizer", "#FF7043", 4);
        Note(org, "Rearrange the Floater's right-click menu. Untick an entry to hide it; select one and use ▲ / ▼ to move it, ◀ to pull it out of its submenu, or ▶ to push it into the submenu above it.");
        // The stored values 0 to 5 follow the order of the names listed here.
        _menuOrderCombo = Cmb(S, nameof(AppSettings.MenuOrderMode),
            [("Default (as built)", 0), ("Custom", 1), ("Most Used", 2), ("Most Recent", 3), ("Alphabetical", 4), ("Categorized", 5)],
            "How the entries of each menu level are ordered.", 200);
        // Posted so the rebuild runs after the selection change completes; skipped while values load.
        _menuOrderCombo.SelectionChanged += (_, _) => { if (!_loading) Dispatcher.UIThread.Post(RebuildMenuTree); };
        Row(org, "Order by:", "Default keeps the menu as built; Custom uses your own order; Most Used and Most Recent follow your clicks; Alphabetical sorts by name; Categorized puts submenus and commands under their own headings.", _menuOrderCombo);
        _menuTree = new TreeView { Height = 280 };
        org.Children.Add(new Border { BorderBrush = Brush("#3E3E42"), BorderThickness = new Thickness(1), Child = _menuTree });
        var move = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        void MoveButton(string text, double width, string tip, Action act)
        {
            var b = new Button { Content = text, Width = width, Margin = new Thickness(0, 0, 4, 4) };
            Tip(b, tip);
            // An exception from a move goes to the status line instead of escaping the click
            // handler.
            b.Click += (_, _) => { try { act(); } catch (Exception ex) { SetStatus("Menus: " + ex.Message); } };
            move.Children.Add(b);
        }
        MoveButton("▲", 36, "Move the selected entry up.", () => MoveSelected(-1));
        MoveButton("▼", 36, "Move the selected entry down.", () => MoveSelected(1));
        MoveButton("◀", 36, "Pull the selected entry out of its submenu.", MenuMoveOut);
        MoveButton("▶", 36, "Push the selected entry into the submenu above it.", MenuMoveIn);
        MoveButton("Show / Hide", 90, "Show or hide the selected entry.", MenuToggleHide);
        MoveButton("↺ Reset to Default", 130, "Show every entry again, in the menu's own order.", MenuReset);
        org.Children.Add(move);
        // Without a live floater the tree has nothing to list, so a note explains why.
        if (MenuOrganizer.Live == null) Note(org, "The Floater menu is listed here while CymeRex's floater is running.", 10);

        var presets = Sec(content, "Menu Presets", "#FF7043");
        Note(presets, "Save the whole arrangement under a name, and share it as a file.");
        _menuPresetName = new TextBox { PlaceholderText = "Preset name", Width = 180 };
        _menuPresetCombo = new ComboBox { Width = 180, Margin = new Thickness(6, 0, 0, 0), PlaceholderText = "Saved presets" };
        var names = new StackPanel { Orientation = Orientation.Horizontal };
        names.Children.Add(_menuPresetName);
        names.Children.Add(_menuPresetCombo);
        presets.Children.Add(names);
        var pb = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        void PresetButton(string text, double width, Func<Task> act)
        {
            var b = new Button { Content = text, Width = width, Margin = new Thickness(0, 0, 4, 0) };
            // Async actions are awaited inside the try, so their failures reach the status line
            // too.
            b.Click += async (_, _) => { try { await act(); } catch (Exception ex) { SetStatus("Menu Presets: " + ex.Message); } };
            pb.Children.Add(b);
        }
        PresetButton("Save", 70, MenuPresetSaveAsync);
        // Load and Delete are synchronous and are wrapped as completed tasks to share the button
        // helper.
        PresetButton("Load", 70, () => { MenuPresetLoad(); return Task.CompletedTask; });
        PresetButton("Delete", 70, () => { MenuPresetDelete(); return Task.CompletedTask; });
        PresetButton("Export...", 80, MenuPresetExportAsync);
        PresetButton("Import...", 80, MenuPresetImportAsync);
        presets.Children.Add(pb);
        // The preset names and the menu tree are each filled once while the tab is built.
        RefreshMenuPresetCombo();
        RebuildMenuTree();
    }
}
