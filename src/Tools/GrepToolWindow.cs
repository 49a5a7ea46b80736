/*
 * Builds a grep-style search window in code and runs each search on a worker thread. SearchAsync
 * reads every option control once and checks the folder and the find text. It then builds one line
 * predicate with BuildMatcher and walks the tree through EnumerateFiles, skipping filtered and
 * binary-looking files and turning each hit and its context lines into ResultRow items. Rows reach
 * the bound _results collection either live through the UI dispatcher or in one batch when the
 * search ends. Copy, open-at-line and zoom actions work from each row's stored path and line, not
 * from its displayed text. _cts is shared by a running search, the Cancel button and the window's
 * Closed handler.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeDor.Tools;

/// <summary>
/// Grep Files tool — recursively searches files under a folder for a string / regex,
/// with file-pattern + include/exclude-extension filters, context lines around each match, a results
/// limit, and word wrap.
/// </summary>
internal sealed class GrepToolWindow : Window
{
    /// <summary>
    /// Used when Max Results is blank, not a number, negative or zero. It is also the box's initial
    /// text.
    /// </summary>
    private const int DefaultMaxResults = 5000;
    /// <summary>
    /// Upper bound for Max Results: ParseNonNegativeInt clamps larger entries to it, so typing
    /// 999999 runs as 100000.
    /// </summary>
    private const int HardMaxResults = 100_000;
    /// <summary>
    /// Counted in SearchAsync before the extension and binary filters, so skipped files count too.
    /// The walk stops once the counter passes this value, and this limit does not set the truncated
    /// flag.
    /// </summary>
    private const int MaxFilesScanned = 50_000;

    // One entry in the results box — hidden metadata (source file + line) carried alongside the
    // already-formatted display text, so double-click/context-menu handlers don't have to re-parse
    // text whose layout differs between header lines, match/context lines, and "···" gap markers.
    private enum RowKind { Header, Context, Match, Gap }

    /// <summary>
    /// Header and Gap rows are created with no FilePath and a LineNumber of 0. Only Context and
    /// Match rows carry a path and a 1-based line number.
    /// </summary>
    private sealed class ResultRow
    {
        public string Display { get; set; } = "";
        public string? FilePath { get; set; }
        public int LineNumber { get; set; }
        public RowKind Kind { get; set; }
        /// <summary>
        /// Double-click and the "Open File at Line" item also require a non-null FilePath before
        /// they use a row.
        /// </summary>
        public bool IsOpenable => Kind is RowKind.Context or RowKind.Match;
    }

    /// <summary>
    /// Non-null only while a search runs: SearchAsync creates it, and its finally block sets it
    /// back to null. The null-conditional calls in the Cancel and Closed handlers make them no-ops
    /// when no search is running.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly TextBox _folderBox;
    private readonly TextBox _filePatternBox;
    private readonly TextBox _includeExtBox;
    private readonly TextBox _excludeExtBox;
    private readonly TextBox _searchTextBox;
    private readonly TextBox _beforeBox;
    private readonly TextBox _afterBox;
    private readonly TextBox _maxResultsBox;
    private readonly TextBox _maxDepthBox;
    private readonly CheckBox _regex;
    private readonly CheckBox _caseInsensitive;
    private readonly CheckBox _wholeWord;
    private readonly CheckBox _invert;
    private readonly CheckBox _recurse;
    private readonly CheckBox _wrap;
    private readonly CheckBox _verbose;
    private readonly Button _cancelBtn;
    private readonly Button _searchBtn;
    private readonly ListBox _resultsList;
    private readonly TextBlock _status;

    /// <summary>
    /// Bound as the ListBox ItemsSource, so it is changed only on the UI thread. The worker in
    /// SearchAsync therefore adds rows through AddRow rather than touching this collection
    /// directly.
    /// </summary>
    private readonly ObservableCollection<ResultRow> _results = [];

    public GrepToolWindow()
    {
        ToolUi.Dress(this, "Grep", 720);
        Height = 640;
        MinWidth = 540;
        MinHeight = 420;
        ShowInTaskbar = true;

        // Nine rows in order: folder, file pattern, extension filters, find text, option
        // checkboxes, numeric options, actions, results and status. The results list gets row 7,
        // the only star row, so it takes all spare height.
        Grid root = new()
        {
            Margin = new Avalonia.Thickness(12),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*,Auto"),
        };

        // ── Folder row ──
        Grid folderRow = new()
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("70,*,Auto"),
        };
        folderRow.Children.Add(new TextBlock { Text = "Folder:", VerticalAlignment = VerticalAlignment.Center });
        // Defaults to the user's home folder, so a search can run without browsing first.
        _folderBox = new TextBox
        {
            Margin = new Avalonia.Thickness(4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        Grid.SetColumn(_folderBox, 1);
        folderRow.Children.Add(_folderBox);
        Button browseBtn = new() { Content = "Browse...", Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        // When the picker returns null, the folder box keeps its current text.
        browseBtn.Click += async (_, _) =>
        {
            string? picked = await Panels.PanelLoaderUi.PickFolderAsync(this, "Choose the folder to search", _folderBox.Text);
            if (picked is not null) _folderBox.Text = picked;
        };
        Grid.SetColumn(browseBtn, 2);
        folderRow.Children.Add(browseBtn);
        Add(root, folderRow, 0);

        // ── File pattern row ──
        Grid fileRow = new()
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("70,*"),
        };
        TextBlock filesLabel = new() { Text = "Files:", VerticalAlignment = VerticalAlignment.Center };
        // EnumerateFiles splits this on semicolons and matches each piece against file names only.
        const string filesTip = "Wildcard file name pattern(s), semicolon-separated. Example: *.cs;*.txt;*.md";
        ToolTip.SetTip(filesLabel, filesTip);
        fileRow.Children.Add(filesLabel);
        // The *.* default depends on the Win32 match type set in EnumerateFiles so that files
        // without an extension still match.
        _filePatternBox = new TextBox
        {
            Margin = new Avalonia.Thickness(4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = "*.*",
        };
        ToolTip.SetTip(_filePatternBox, filesTip);
        Grid.SetColumn(_filePatternBox, 1);
        fileRow.Children.Add(_filePatternBox);
        Add(root, fileRow, 1);

        // ── Extension filter row ──
        Grid extRow = new()
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("70,*,70,*"),
        };
        extRow.Children.Add(new TextBlock { Text = "Include Ext:", VerticalAlignment = VerticalAlignment.Center, FontSize = 11 });
        // ParseExtensionList also accepts semicolons and strips leading dots, so ".py; js" behaves
        // like "py,js".
        _includeExtBox = new TextBox { Margin = new Avalonia.Thickness(4, 0, 10, 0), VerticalContentAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_includeExtBox, "Comma-separated extensions to allow, e.g. py,js,ts — leave blank to allow any extension (still subject to Files above).");
        Grid.SetColumn(_includeExtBox, 1);
        extRow.Children.Add(_includeExtBox);
        TextBlock excludeLabel = new() { Text = "Exclude Ext:", VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
        Grid.SetColumn(excludeLabel, 2);
        extRow.Children.Add(excludeLabel);
        // Include entries are compared with Path.GetExtension, but these entries are tested as
        // file-name suffixes. That is what lets multi-part entries such as min.js work.
        _excludeExtBox = new TextBox { Margin = new Avalonia.Thickness(4, 0), VerticalContentAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_excludeExtBox, "Comma-separated extensions to skip, e.g. log,tmp,min.js — leave blank to exclude nothing.");
        Grid.SetColumn(_excludeExtBox, 3);
        extRow.Children.Add(_excludeExtBox);
        Add(root, extRow, 2);

        // ── Search text row ──
        Grid searchRow = new()
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("70,*"),
        };
        searchRow.Children.Add(new TextBlock { Text = "Find:", VerticalAlignment = VerticalAlignment.Center });
        _searchTextBox = new TextBox { Margin = new Avalonia.Thickness(4, 0), VerticalContentAlignment = VerticalAlignment.Center };
        // Enter starts a search only while the Search button is enabled, so pressing it during a
        // search does not start a second, overlapping run.
        _searchTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _searchBtn.IsEnabled) { e.Handled = true; _ = SearchAsync(); }
        };
        Grid.SetColumn(_searchTextBox, 1);
        searchRow.Children.Add(_searchTextBox);
        Add(root, searchRow, 3);

        // ── Options checkboxes ──
        WrapPanel optionsPanel = new() { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        // Regex and Whole Word both go through the Regex branch of BuildMatcher. Plain text
        // without whole-word matching uses a substring test.
        _regex = Check(optionsPanel, "Regex", false, "Treat \"Find:\" as a .NET regular expression instead of plain text.");
        _caseInsensitive = Check(optionsPanel, "Case Insensitive", true, "Ignore uppercase vs. lowercase when matching (like grep -i).");
        _wholeWord = Check(optionsPanel, "Whole Word Only", false, "Only match whole words, not substrings inside a longer word (like grep -w).");
        _invert = Check(optionsPanel, "Invert Match", false, "Show lines that do NOT match instead of lines that do (like grep -v).");
        // The last checkbox in the panel, so the following line removes the right margin that
        // Check adds.
        _recurse = Check(optionsPanel, "Include Subfolders", true);
        _recurse.Margin = new Avalonia.Thickness(0);
        Add(root, optionsPanel, 4);

        // ── Numeric options row ──
        WrapPanel numRow = new() { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        // SearchAsync caps Before and After at 100 each. Text that is not a number, or is
        // negative, falls back to 0.
        _beforeBox = Num(numRow, "Before:", "0", 50, "Lines of context to show before each match (like grep -B).");
        _afterBox = Num(numRow, "After:", "0", 50, "Lines of context to show after each match (like grep -A).");
        _maxResultsBox = Num(numRow, "Max Results:", DefaultMaxResults.ToString(), 64, "Stop after this many matching lines, so a huge/unexpected search can't freeze the app.");
        // Depth counts levels below the chosen folder. With 1, the folder and its direct
        // subfolders are searched. SearchAsync turns 0 into int.MaxValue, which means no limit.
        _maxDepthBox = Num(numRow, "Max Depth:", "0", 50, "Limit how many subfolder levels deep to recurse. 0 = unlimited.");
        Add(root, numRow, 5);

        // ── Word wrap + search button ──
        Grid actionRow = new()
        {
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
        };
        StackPanel leftControls = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        _wrap = Check(leftControls, "Word Wrap", false, "Wrap long result lines instead of scrolling sideways.");
        _wrap.VerticalAlignment = VerticalAlignment.Center;
        // Toggling also switches the horizontal scrollbar between Auto and Disabled, which
        // ApplyWrap handles along with rebuilding the rows.
        _wrap.IsCheckedChanged += (_, _) => ApplyWrap();

        // Read once when a search starts, so toggling it mid-search does not change that run's
        // delivery mode.
        _verbose = Check(leftControls, "Verbose", true,
            "Show folder names and results live while searching. Uncheck for maximum speed on big searches — results appear all at once when the search finishes.");
        _verbose.VerticalAlignment = VerticalAlignment.Center;

        // Each click moves the results font size by one point, kept within 7 to 28 by
        // AdjustResultsFont.
        Button smallerBtn = new() { Content = "A−", Width = 32, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(smallerBtn, "Smaller results text (Ctrl+Mouse Wheel over the results works too).");
        smallerBtn.Click += (_, _) => AdjustResultsFont(-1);
        Button largerBtn = new() { Content = "A+", Width = 32, Margin = new Avalonia.Thickness(4, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(largerBtn, "Larger results text (Ctrl+Mouse Wheel over the results works too).");
        largerBtn.Click += (_, _) => AdjustResultsFont(1);
        leftControls.Children.Add(smallerBtn);
        leftControls.Children.Add(largerBtn);
        actionRow.Children.Add(leftControls);

        StackPanel searchControls = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        _cancelBtn = new Button { Content = "Cancel", Width = 80, IsEnabled = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The worker loop and EnumerateFiles check the token with ThrowIfCancellationRequested.
        // The resulting OperationCanceledException is caught in SearchAsync, which shows the count
        // found so far.
        _cancelBtn.Click += (_, _) => _cts?.Cancel();
        // Disabled for the whole of a search and re-enabled in SearchAsync's finally block, which
        // is also the gate checked by the find box's Enter handler.
        _searchBtn = new Button { Content = "Search", Width = 80, Margin = new Avalonia.Thickness(6, 0, 0, 0), IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The returned task is discarded; SearchAsync updates the status line and button states
        // itself.
        _searchBtn.Click += (_, _) => _ = SearchAsync();

        searchControls.Children.Add(_cancelBtn);
        searchControls.Children.Add(_searchBtn);
        actionRow.Children.Add(searchControls);
        Add(root, actionRow, 6);

        // ── Results ──
        _resultsList = new ListBox
        {
            FontFamily = ToolUi.Mono,
            FontSize = 11,
            SelectionMode = SelectionMode.Multiple,
            ItemsSource = _results,
            ItemTemplate = new FuncDataTemplate<ResultRow>((row, _) =>
            {
                // Built for each realized item. The wrap and trimming choice is read from the
                // checkbox at that moment. Rows that have a path also get it as a tooltip, so the
                // full path stays visible when the text is trimmed.
                TextBlock tb = new() { Text = row?.Display ?? "" };
                if (row?.FilePath is not null) ToolTip.SetTip(tb, row.FilePath);
                tb.TextTrimming = _wrap.IsChecked == true ? TextTrimming.None : TextTrimming.CharacterEllipsis;
                tb.TextWrapping = _wrap.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;
                return tb;
            }),
        };
        // A zero minimum height and thin padding keep each result item about one text line tall,
        // so more rows fit on screen.
        _resultsList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(4, 0)),
                        new Setter(Layoutable.MinHeightProperty, 0.0) }
        });
        // Matches the initial unchecked Word Wrap state; ApplyWrap switches this afterwards.
        ScrollViewer.SetHorizontalScrollBarVisibility(_resultsList, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // Header and gap rows fail the IsOpenable pattern, so double-clicking them does nothing.
        _resultsList.DoubleTapped += (_, _) =>
        {
            if (_resultsList.SelectedItem is ResultRow { IsOpenable: true, FilePath: not null } row)
                OpenFileAtLine(row.FilePath, row.LineNumber);
        };
        // Registered for the tunnel phase, so the list handles Ctrl+wheel before its inner content
        // scrolls with it. Without Ctrl, the handler returns and the event continues as normal.
        _resultsList.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            // Ctrl+Mouse Wheel zooms the results text, like a document viewer.
            if ((e.KeyModifiers & KeyModifiers.Control) == 0) return;
            // Any upward delta enlarges the text by one point. Any other delta, including zero,
            // shrinks it, whatever the wheel step size.
            AdjustResultsFont(e.Delta.Y > 0 ? 1 : -1);
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _resultsList.KeyDown += (_, e) =>
        {
            // Copies the selection in list order, not in the order it was clicked, with one line
            // per row.
            if (e.Key == Key.C && (e.KeyModifiers & KeyModifiers.Control) != 0)
            {
                _ = CopyRowsAsync(SelectedRowsInDisplayOrder());
                e.Handled = true;
            }
        };

        ContextMenu resultsMenu = new();
        resultsMenu.Items.Add(MenuItem("Copy", "Ctrl+C", () => _ = CopyRowsAsync(SelectedRowsInDisplayOrder())));
        // Ignores the selection and copies every row, including headers and "···" gap markers.
        resultsMenu.Items.Add(MenuItem("Copy All Results", null, () => _ = CopyRowsAsync(_results)));
        // Copies the path only, using the selected row's file or else the first result that has
        // one.
        resultsMenu.Items.Add(MenuItem("Copy File Path", null, () => _ = CopyFilePathAsync()));
        resultsMenu.Items.Add(new Separator());
        resultsMenu.Items.Add(MenuItem("Open File at Line", "Double-Click", () =>
        {
            if (_resultsList.SelectedItem is ResultRow { IsOpenable: true, FilePath: not null } row)
                OpenFileAtLine(row.FilePath, row.LineNumber);
        }));
        _resultsList.ContextMenu = resultsMenu;

        Add(root, _resultsList, 7);

        _status = new TextBlock
        {
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.Parse("#888888"), 1.0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Add(root, _status, 8);

        Content = root;

        // Closing during a search cancels the worker, so it stops walking the disk once the window
        // is gone.
        Closed += (_, _) => _cts?.Cancel();
        Opened += (_, _) => _searchTextBox.Focus();
    }

    private static void Add(Grid g, Control c, int row) { Grid.SetRow(c, row); g.Children.Add(c); }

    /// <summary>
    /// Every checkbox gets a 14-unit right margin for spacing inside its panel. Callers reset it
    /// where it is not wanted, as with Include Subfolders.
    /// </summary>
    private static CheckBox Check(Panel parent, string text, bool isChecked, string? tip = null)
    {
        CheckBox cb = new() { Content = text, IsChecked = isChecked, Margin = new Avalonia.Thickness(0, 0, 14, 0) };
        if (tip is not null) ToolTip.SetTip(cb, tip);
        parent.Children.Add(cb);
        return cb;
    }

    /// <summary>
    /// Adds a label and a right-aligned text box side by side, and both share the tooltip. Only the
    /// box is returned. Its text is not checked here but parsed when a search starts.
    /// </summary>
    private static TextBox Num(Panel parent, string label, string value, double width, string? tip = null)
    {
        TextBlock l = new() { Text = label, VerticalAlignment = VerticalAlignment.Center };
        if (tip is not null) ToolTip.SetTip(l, tip);
        parent.Children.Add(l);
        TextBox tb = new()
        {
            Text = value,
            Width = width,
            TextAlignment = TextAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(4, 0, 14, 0),
        };
        if (tip is not null) ToolTip.SetTip(tb, tip);
        parent.Children.Add(tb);
        return tb;
    }

    /// <summary>
    /// gesture doubles as a display hint. "Ctrl+C" becomes a real KeyGesture label, "Double-Click"
    /// becomes a tooltip, and null leaves the item plain.
    /// </summary>
    private static MenuItem MenuItem(string header, string? gesture, Action onClick)
    {
        MenuItem mi = new() { Header = header };
        if (gesture is not null)
        {
            // Show the shortcut the results list already uses — but only for Ctrl+C, since the rest
            // are double-click-only (no keyboard gesture to display).
            mi.InputGesture = gesture == "Ctrl+C" ? new KeyGesture(Key.C, KeyModifiers.Control) : null;
        }
        if (gesture == "Double-Click") ToolTip.SetTip(mi, "Double-Click");
        mi.Click += (_, _) => onClick();
        return mi;
    }

    /// <summary>
    /// Returns fallback for null, non-numeric or negative text, and otherwise the value capped at
    /// max. For example, "250" with max 100 gives 100, and "-3" gives fallback.
    /// </summary>
    private static int ParseNonNegativeInt(string? text, int fallback, int max = int.MaxValue)
        => int.TryParse(text, out int v) && v >= 0 ? Math.Min(v, max) : fallback;

    /// <summary>
    /// Everything up to the await runs on the UI thread and copies control values into locals. The
    /// worker then uses only those locals, the counters, AddRow and the token.
    /// </summary>
    private async Task SearchAsync()
    {
        string root = (_folderBox.Text ?? "").Trim();
        // A blank pattern is normalized to *.*.
        string filePattern = string.IsNullOrWhiteSpace(_filePatternBox.Text) ? "*.*" : _filePatternBox.Text.Trim();
        // The find text is not trimmed, so leading and trailing spaces are part of the search.
        string searchText = _searchTextBox.Text ?? "";
        bool useRegex = _regex.IsChecked == true;
        bool caseInsensitive = _caseInsensitive.IsChecked == true;
        bool wholeWord = _wholeWord.IsChecked == true;
        bool invert = _invert.IsChecked == true;
        bool recurse = _recurse.IsChecked == true;
        int before = ParseNonNegativeInt(_beforeBox.Text, 0, 100);
        int after = ParseNonNegativeInt(_afterBox.Text, 0, 100);
        int maxResults = ParseNonNegativeInt(_maxResultsBox.Text, DefaultMaxResults, HardMaxResults);
        // Zero does not mean unlimited here; it is replaced by the default cap.
        if (maxResults == 0) maxResults = DefaultMaxResults;
        int maxDepth = ParseNonNegativeInt(_maxDepthBox.Text, 0);
        // From here on, a blank, invalid or 0 depth means the walk has no depth limit.
        maxDepth = maxDepth <= 0 ? int.MaxValue : maxDepth;

        HashSet<string> includeExt = ParseExtensionList(_includeExtBox.Text);
        HashSet<string> excludeExt = ParseExtensionList(_excludeExtBox.Text);

        // The checks below return early with only a status message; the buttons and previous
        // results are left as they were.
        if (root.Length == 0 || !Directory.Exists(root))
        {
            _status.Text = "That folder doesn't exist — use Browse... to pick a real one.";
            return;
        }
        if (string.IsNullOrEmpty(searchText))
        {
            _status.Text = "Type something in \"Find:\" first.";
            return;
        }
        // BuildMatcher returns null only when the Regex constructor throws, and then regexError
        // holds that exception's message.
        Func<string, bool>? isMatch = BuildMatcher(searchText, useRegex, caseInsensitive, wholeWord, invert, out string? regexError);
        if (isMatch is null) { _status.Text = "Invalid regex: " + regexError; return; }

        // Cleared before the worker starts, so rows from a previous search never mix with new
        // ones.
        _results.Clear();
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        _searchBtn.IsEnabled = false;
        _cancelBtn.IsEnabled = true;
        bool verbose = _verbose.IsChecked == true;
        _status.Text = verbose ? "Searching..." : "Searching (fast mode — results appear when done)...";

        // Verbose mode reports each folder as it's reached, and streams result rows into the list
        // live via the Dispatcher. Fast mode skips every per-folder/per-row UI hop entirely — it
        // buffers matches on the worker thread and dumps them all at once when the search finishes,
        // which is much faster on large/deep trees.
        IProgress<string>? progress = verbose ? new Progress<string>(dir => _status.Text = "Searching... " + dir) : null;
        // Touched only by the worker until the await completes. It is then read on the UI thread
        // in the finally block, so the two never use it at the same time.
        List<ResultRow>? buffered = verbose ? null : [];

        void AddRow(ResultRow row)
        {
            // In verbose mode each row is posted to the dispatcher separately, which is the
            // per-row cost that fast mode avoids.
            if (buffered is not null) buffered.Add(row);
            else Dispatcher.UIThread.Post(() => _results.Add(row));
        }

        // The worker writes these counters, and code after the await and in the cancel handler
        // reads them for the status text.
        int filesScanned = 0, filesMatched = 0, matchCount = 0;
        bool truncated = false;

        try
        {
            // The token is also passed to Task.Run, so a cancel before the delegate starts still
            // ends in OperationCanceledException.
            await Task.Run(() =>
            {
                foreach (string file in EnumerateFiles(root, filePattern, recurse, maxDepth, progress, ct))
                {
                    ct.ThrowIfCancellationRequested();
                    // Incremented before the check, so the loop breaks on the file after
                    // MaxFilesScanned and the status reports one more than the limit as scanned.
                    if (++filesScanned > MaxFilesScanned) break;

                    // The extension without its dot. A file with no extension gives an empty
                    // string, which passes only when the include list is empty.
                    string ext = Path.GetExtension(file).TrimStart('.');
                    if (includeExt.Count > 0 && !includeExt.Contains(ext)) continue;
                    // Excluded extensions are matched at the name's end, so "min.js" skips a.min.js.
                    if (excludeExt.Any(x => Path.GetFileName(file).EndsWith("." + x, StringComparison.OrdinalIgnoreCase))) continue;
                    // The file is opened once here for the zero-byte check and again below to read
                    // its lines.
                    if (LooksBinary(file)) continue;

                    string[] lines;
                    // Any read failure skips the file with no message.
                    try { lines = File.ReadAllLines(file); }
                    catch { continue; }

                    bool headerAdded = false;
                    // Index of the last line already written for this file, or -1 before any. It
                    // stops overlapping context windows from printing a line twice.
                    int lastContextEmitted = -1;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!isMatch(lines[i])) continue;

                        matchCount++;
                        if (!headerAdded)
                        {
                            headerAdded = true;
                            filesMatched++;
                            AddRow(new ResultRow { Display = "── " + file + " ──", Kind = RowKind.Header });
                        }

                        // Example with before=2 and after=1: matches at indexes 5 and 7 give
                        // windows 3..6 and then 5..8. The second starts printing at 7 because 6
                        // was already written, so no gap row appears. A later match at 20 gives
                        // 18..21, and since 18 > 8+1 a "···" row comes first.
                        int ctxStart = Math.Max(0, i - before);
                        int ctxEnd = Math.Min(lines.Length - 1, i + after);
                        if (lastContextEmitted >= 0 && ctxStart > lastContextEmitted + 1)
                            AddRow(new ResultRow { Display = "  ···", Kind = RowKind.Gap });

                        for (int j = Math.Max(ctxStart, lastContextEmitted + 1); j <= ctxEnd; j++)
                        {
                            // Only the line that triggered this window gets the ">" marker. A
                            // later match already written as context keeps its context marker.
                            bool isMatchLine = j == i;
                            string marker = isMatchLine ? ">" : " ";
                            AddRow(new ResultRow
                            {
                                Display = $"{marker}{j + 1,6}: {lines[j].TrimEnd()}",
                                FilePath = file,
                                LineNumber = j + 1,
                                Kind = isMatchLine ? RowKind.Match : RowKind.Context,
                            });
                        }
                        lastContextEmitted = ctxEnd;

                        // The limit counts matching lines, not rows. The check runs after the
                        // context loop, so the last match's trailing context is still included.
                        if (matchCount >= maxResults) { truncated = true; break; }
                    }
                    // Ends the file loop too, so no further files are opened after the limit is
                    // reached.
                    if (truncated) break;
                }
            }, ct);

            // Runs back on the UI thread after the await; the truncated wording tells the user
            // more matches may exist.
            _status.Text = truncated
                ? $"Stopped at {maxResults} match(es) (there may be more) — {filesMatched} file(s) so far, {filesScanned} scanned."
                : $"{matchCount} match(es) in {filesMatched} file(s) — {filesScanned} file(s) scanned.";
        }
        catch (OperationCanceledException) { _status.Text = $"Cancelled — {matchCount} match(es) found so far."; }
        finally
        {
            // Fast-mode results all land at once here, after the whole search finished — the worker
            // thread itself can't touch the UI, so this is the handoff point back onto the UI thread.
            if (buffered is not null)
                foreach (ResultRow row in buffered) _results.Add(row);
            // Buttons and _cts are reset on every exit path, including cancellation.
            _searchBtn.IsEnabled = true;
            _cancelBtn.IsEnabled = false;
            _cts = null;
        }
    }

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, starting at depth 0. It yields files
    /// lazily, so a break or cancellation in SearchAsync stops the walk partway through the tree.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string root, string pattern, bool recurse, int maxDepth,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Semicolon-separated alternatives, each matched against file NAMES only (not full paths —
        // Directory.GetFiles' pattern matching doesn't reliably do folder globs like **/bin/**).
        string[] patterns = pattern.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Pattern text made only of separators, such as ";;", falls back to matching every name.
        if (patterns.Length == 0) patterns = ["*"];

        // Walk the tree ourselves with MatchType.Win32 so "*.*" keeps matching extension-less files
        // (Win32 semantics where a trailing/embedded "*.*" still matches files with no extension at
        // all, e.g. "Dockerfile" — MatchType.Simple only matches names that actually contain a ".").
        EnumerationOptions opts = new()
        {
            MatchCasing = MatchCasing.CaseInsensitive,
            MatchType = MatchType.Win32,
            IgnoreInaccessible = true,
            RecurseSubdirectories = false, // we recurse manually, below
            AttributesToSkip = FileAttributes.None,
        };

        Stack<(string Dir, int Depth)> stack = new();
        stack.Push((root, 0));

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            (string dir, int depth) = stack.Pop();
            // Reported before the folder's files are listed. Progress<T> posts each report to the
            // context it was created on, here the UI thread.
            progress?.Report(dir);

            // A file matched by more than one pattern (for example *.cs and *.*) is yielded once
            // per folder. The ordinal comparer drops only exact path duplicates.
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (string pat in patterns)
            {
                string[] matches;
                // A folder that can't be listed, or a pattern it rejects, skips only that pattern
                // for this folder.
                try { matches = Directory.GetFiles(dir, pat, opts); }
                catch { continue; }
                // Sorted per pattern, so files come out in pattern order first and ordinal name
                // order within each pattern.
                Array.Sort(matches, StringComparer.Ordinal);
                foreach (string file in matches)
                    if (seen.Add(file)) yield return file;
            }

            // A subfolder is pushed only when its depth, one more than the current folder's, is
            // still within maxDepth.
            if (recurse && depth + 1 <= maxDepth)
            {
                string[] subdirs;
                try
                {
                    subdirs = Directory.GetDirectories(dir, "*", new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        // Skip directory symlinks/junctions — otherwise a link back up the tree
                        // would send this walk around in circles.
                        AttributesToSkip = FileAttributes.ReparsePoint,
                    });
                }
                catch { continue; }
                // Ordinal sorting makes the order independent of culture.
                Array.Sort(subdirs, StringComparer.Ordinal);
                // Push in reverse so the stack pops in sorted order (deterministic results).
                for (int i = subdirs.Length - 1; i >= 0; i--)
                    stack.Push((subdirs[i], depth + 1));
            }
        }
    }

    /// <summary>
    /// Builds one predicate from the four options, and it is used for every line of every file. For
    /// example, plain "a.b" with Whole Word becomes \b(?:a\.b)\b, and Invert wraps whichever
    /// predicate was built.
    /// </summary>
    private static Func<string, bool>? BuildMatcher(string searchText, bool useRegex,
        bool caseInsensitive, bool wholeWord, bool invert, out string? regexError)
    {
        regexError = null;
        Func<string, bool> raw;
        if (useRegex || wholeWord)
        {
            // Regex path is also used for the plain-substring-vs-whole-word distinction.
            string pattern = useRegex ? searchText : Regex.Escape(searchText);
            // The non-capturing group keeps alternations such as foo|bar inside both word
            // boundaries.
            if (wholeWord) pattern = @"\b(?:" + pattern + @")\b";
            try
            {
                Regex rx = new(pattern, caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None);
                // The regex is built once per search and reused for every line.
                raw = rx.IsMatch;
            }
            catch (Exception ex)
            {
                regexError = ex.Message;
                return null;
            }
        }
        else
        {
            StringComparison comparison = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The plain path captures searchText and the comparison, with no regex involved.
            raw = line => line.Contains(searchText, comparison);
        }

        // Invert is applied last, so with Invert checked every non-matching line counts as a hit
        // and gets its own context.
        return invert ? line => !raw(line) : raw;
    }

    /// <summary>
    /// Splits on commas or semicolons, trims entries and strips leading dots. For example, "Py,
    /// .JS;;" yields {Py, JS}, compared case-insensitively. Empty or null text gives an empty set,
    /// which the include check treats as no filter.
    /// </summary>
    private static HashSet<string> ParseExtensionList(string? text) =>
        new(
            (text ?? "")
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.TrimStart('.')),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Treats a file as binary if its first 8192 bytes contain a zero byte. An empty file reads 0
    /// bytes and counts as text. Failing to open or read returns true, so the caller skips the
    /// file.
    /// </summary>
    private static bool LooksBinary(string path)
    {
        try
        {
            using FileStream fs = File.OpenRead(path);
            byte[] buffer = new byte[8192];
            // Only the n bytes actually returned by this single read are checked.
            int n = fs.Read(buffer, 0, buffer.Length);
            for (int i = 0; i < n; i++)
                if (buffer[i] == 0) return true;
            return false;
        }
        catch { return true; }
    }

    private void ApplyWrap()
    {
        bool wrap = _wrap.IsChecked == true;
        ScrollViewer.SetHorizontalScrollBarVisibility(_resultsList,
            wrap ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                 : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // Re-render rows so existing items pick up the new wrap/trim mode (new ones get it from
        // the DataTemplate above). Cheap enough — this only runs when the checkbox toggles.
        List<ResultRow> snapshot = _results.ToList();
        _results.Clear();
        foreach (ResultRow row in snapshot) _results.Add(row);
    }

    /// <summary>
    /// Clamped to 7 through 28, so further zoom at either end has no effect.
    /// </summary>
    private void AdjustResultsFont(double delta)
        => _resultsList.FontSize = Math.Clamp(_resultsList.FontSize + delta, 7, 28);

    /// <summary>
    /// All currently SELECTED rows, in stable display (search) order — not the order the user
    /// clicked things in.
    /// </summary>
    private List<ResultRow> SelectedRowsInDisplayOrder()
    {
        // A null SelectedItems means nothing is selected. ResultRow does not override equality, so
        // rows are matched by reference.
        HashSet<ResultRow> selected = _resultsList.SelectedItems?.Cast<ResultRow>().ToHashSet() ?? [];
        return _results.Where(selected.Contains).ToList();
    }

    /// <summary>Copies the given rows' display text (the same lines shown) to the clipboard.</summary>
    private async Task CopyRowsAsync(IEnumerable<ResultRow> rows)
    {
        // Header and gap rows are copied exactly as displayed.
        List<string> lines = rows.Select(r => r.Display).ToList();
        if (lines.Count == 0) { _status.Text = "Nothing selected to copy."; return; }
        // The bool returned by ToolUi.CopyAsync picks the status message.
        bool copied = await ToolUi.CopyAsync(this, string.Join(Environment.NewLine, lines));
        _status.Text = copied ? $"Copied {lines.Count} line(s) to clipboard." : "Couldn't access the clipboard.";
    }

    /// <summary>Copies just the selected row's file path (not its line text) — prefers a selected row with a path, falls back to the first result with one.</summary>
    private async Task CopyFilePathAsync()
    {
        // Rows without a path, such as headers and gaps, are passed over in both searches.
        ResultRow? row = SelectedRowsInDisplayOrder().FirstOrDefault(r => r.FilePath is not null)
                      ?? _results.FirstOrDefault(r => r.FilePath is not null);
        if (row?.FilePath is null) { _status.Text = "No file path to copy — select a result line first."; return; }
        bool copied = await ToolUi.CopyAsync(this, row.FilePath);
        _status.Text = copied ? "Copied path: " + row.FilePath : "Couldn't access the clipboard.";
    }

    /// <summary>
    /// Opens the source file with a line-aware editor found on PATH and falls back to the user's
    /// default app when nothing line-aware is installed — so double-click or the context menu never
    /// silently does nothing.
    /// </summary>
    private void OpenFileAtLine(string path, int line)
    {
        (string exe, string editorName, string[] args)[] candidates =
        [
            ("code", "VS Code", ["--goto", $"{path}:{line}"]),
            ("codium", "VSCodium", ["--goto", $"{path}:{line}"]),
            ("gnome-text-editor", "Text Editor", [$"+{line}", path]),
            ("gedit", "gedit", [$"+{line}", path]),
            ("kate", "Kate", ["--line", line.ToString(), path]),
            ("xed", "xed", [$"+{line}", path]),
            ("pluma", "Pluma", [$"+{line}", path]),
            ("mousepad", "Mousepad", [$"--line={line}", path]),
        ];
        // Candidates are tried in list order, and the first one found on PATH that starts without
        // throwing wins. ArgumentList passes each argument separately, so paths with spaces need
        // no manual quoting.
        foreach ((string exe, string editorName, string[] args) in candidates)
        {
            string? fullPath = FindOnPath(exe);
            if (fullPath is null) continue;
            try
            {
                ProcessStartInfo psi = new(fullPath) { UseShellExecute = false };
                foreach (string a in args) psi.ArgumentList.Add(a);
                // The Process object is disposed right away; the editor keeps running on its own.
                Process.Start(psi)?.Dispose();
                _status.Text = $"Opened in {editorName} at line {line}.";
                return;
            }
            catch { continue; }
        }
        // Reached only when no candidate was found or every start attempt threw.
        ZaldeDor.Panels.UserAppsSource.Open(path);
        _status.Text = "Opened in the default app (no line-aware editor found, so no line jump).";
    }

    private static string? FindOnPath(string exe)
    {
        // PATH is split on ':', the Unix separator. Entries are checked in order, and file
        // existence is the only test.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string candidate = Path.Combine(dir, exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* unreadable/invalid PATH entry — keep looking */ }
        }
        return null;
    }
}
