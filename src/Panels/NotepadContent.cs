/*
 * A single-note editor panel. On first attachment to the visual tree it opens the most recently
 * modified note from a note store, or creates one if none exist. Edits are written back 800 ms
 * after typing stops, and also on Ctrl+S, on detach, and at process exit. The fields _currentPath,
 * _savedText and _pendingText are shared by the text-changed handler, the save timer, the key
 * handler and both shutdown paths. Saves do nothing until Open has set a path. A toolbar adds font
 * sizing, a find bar, clipboard-history insertion and clear-with-confirm, and file or text drops
 * are inserted at the caret.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldeDor.Clipboard;
using ZaldeDor.Platform;
using ZaldeDor.Bindings;
using TextBox = Avalonia.Controls.TextBox;

namespace ZaldeDor.Panels;

/// <summary>
/// The panel builds its whole control tree in code in the constructor. It accepts drops through
/// DropEffects and Dropped.
/// </summary>
public class NotepadContent : UserControl, IFileDropTarget
{
    /// <summary>
    /// Each keystroke restarts the timer, so a burst of typing is saved once. For example, three
    /// seconds of continuous typing produces a single write about 0.8 s after the last key.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(800);

    private static readonly IBrush NavBar = Brush.Parse("#33FFFFFF");
    private static readonly IBrush NavText = Brush.Parse("#DBEAFE");
    private static readonly IBrush TextPrimary = Brush.Parse("#E5EDF7");
    private static readonly IBrush TextSecondary = Brush.Parse("#7DA2CE");

    /// <summary>
    /// CloseRequested is raised by Esc when the find bar is closed. ActionPerformed follows a
    /// confirmed clear or an insertion at the caret. The host decides what either means.
    /// </summary>
    public event EventHandler? CloseRequested;
    public event EventHandler? ActionPerformed;

    private void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
    private void NoteAction() => ActionPerformed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// These are injected by the three-argument constructor. The clock is read only for the
    /// timestamp in the Ctrl+S status message.
    /// </summary>
    private readonly NoteStore _store;
    private readonly Func<DateTime> _clock;
    private readonly DispatcherTimer _saveTimer;

    private readonly TextBox _editor;
    private readonly TextBlock _fontLabel;
    private readonly Border _searchBar;
    private readonly TextBox _searchBox;
    private readonly TextBlock _searchCount;
    private readonly Button _clearBtn;
    private readonly TextBlock _status;

    /// <summary>
    /// Preferences load in the field initializer, before the constructor body runs, so the editor
    /// and the size label start at the stored font size.
    /// </summary>
    private readonly NotepadPrefs _prefs = NotepadPrefs.Load();
    /// <summary>
    /// SetStatus restarts this timer, so a status stays visible until four seconds after the latest
    /// message.
    /// </summary>
    private readonly DispatcherTimer _statusClear = new() { Interval = TimeSpan.FromSeconds(4) };

    // Which note is open + the last thing written to disk. The editor always
    // holds _pendingText; it is _savedText once the timer has fired.
    private string? _currentPath;
    private string  _savedText = "";
    private string  _pendingText = "";

    // While true editor text changes are just the initial load and must not
    // schedule a save.
    private bool _loading;

    /// <summary>
    /// Load runs only on the first attachment. A later reattach keeps whatever is already in the
    /// editor.
    /// </summary>
    private bool    _loaded;
    /// <summary>
    /// The exact delegate is kept because unsubscribing from ProcessExit needs the same instance
    /// that was added.
    /// </summary>
    private EventHandler? _exitHook;
    /// <summary>
    /// Start offsets of each match, in ascending order. _matchIdx indexes into this list and is -1
    /// when no match is selected.
    /// </summary>
    private readonly List<int> _matches = new();
    private int     _matchIdx = -1;

    public NotepadContent() : this(ClickBindings.Defaults())
    {
    }
    /// <summary>
    /// This default uses a store rooted at NoteStore.DefaultRoot() with the wall clock for both the
    /// store and the panel.
    /// </summary>
    public NotepadContent(ClickBindings bindings)
        : this(bindings, new NoteStore(NoteStore.DefaultRoot(), () => DateTime.Now), () => DateTime.Now) { }

    /// <summary>
    /// No disk access happens here. Reading notes waits for the first attachment, so the
    /// constructor only builds controls and wires events.
    /// </summary>
    public NotepadContent(ClickBindings bindings, NoteStore store, Func<DateTime> clock)
    {
        _store = store;
        _clock = clock;

        // --- toolbar ---
        var bold   = Tool("B", "Bold (Ctrl+B) - toggles bold on the current selection.", 18, 10, bold: true);
        var italic = Tool("I", "Italic (Ctrl+I) - toggles italic on the current selection.", 18, 10, italic: true);
        var color  = Tool("🎨", "Text Colour - applies a swatch to the current selection.", 22, 10);
        var fontDn = Tool("A-", "Decrease Font Size - shrinks the whole note by 1pt per click (floor: 6pt).", 22, 8);
        _fontLabel = new() { Text = _prefs.FontSize.ToString("0"), FontSize = 8, Width = 18, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = TextSecondary };
        var fontUp  = Tool("A+", "Increase Font Size - grows the whole note by 1pt per click (ceiling: 36pt).", 22, 8);
        var voice   = Tool("🎤", "Voice Dictation - the operating system's voice typing at your cursor.", 22, 9);
        var histBtn = Tool("📋", "Clipboard History - CymeRex's own list of recent text snippets.", 22, 9);
        _clearBtn   = Tool("🗑", "Clear All - wipes everything in this Notepad panel. Asks first; no undo.", 22, 9);
        var search  = Tool("🔍", "Search (Ctrl+F) - find in this note. Enter jumps to the next match, Esc closes.", 22, 9);

        // DockPanel places left-docked children from the left edge in the order they are added.
        // Right-docked children start at the right edge, so voice ends up rightmost and search
        // innermost.
        foreach (var b in new[] { bold, italic, color, fontDn }) { DockPanel.SetDock(b, Dock.Left); }
        DockPanel.SetDock(_fontLabel, Dock.Left); DockPanel.SetDock(fontUp, Dock.Left);
        foreach (var b in new[] { voice, histBtn, _clearBtn, search }) { DockPanel.SetDock(b, Dock.Right); }

        // LastChildFill is off so that the last added button (search) keeps its 22 px width
        // instead of stretching across the gap.
        var chrome = new DockPanel { LastChildFill = false, Height = 20, Background = NavBar };
        chrome.Children.Add(bold); chrome.Children.Add(italic); chrome.Children.Add(color);
        chrome.Children.Add(fontDn); chrome.Children.Add(_fontLabel); chrome.Children.Add(fontUp);
        chrome.Children.Add(voice); chrome.Children.Add(histBtn); chrome.Children.Add(_clearBtn);
        chrome.Children.Add(search);

        // Only the bold, italic, colour, voice and history buttons are passed to FeatureGate. Font
        // size, clear and search are left ungated.
        FeatureGate.Gate(bold, Feature.RichTextEditing);
        FeatureGate.Gate(italic, Feature.RichTextEditing);
        FeatureGate.Gate(color, Feature.RichTextEditing);
        FeatureGate.Gate(voice, Feature.VoiceDictation);
        FeatureGate.Gate(histBtn, Feature.ClipboardHistory);

        // The font buttons request a size one step away. SetFontSize clamps the value and ignores
        // no-op steps.
        fontDn.Click += (_, _) => SetFontSize(_prefs.FontSize - 1);
        fontUp.Click += (_, _) => SetFontSize(_prefs.FontSize + 1);
        search.Click += (_, _) => ToggleSearch();
        histBtn.Click += (_, _) => ShowClipboardHistoryMenu(histBtn);
        _clearBtn.Click += (_, _) => AskToClear(_clearBtn);

        // --- find bar ---
        var searchClose = Tool("✕", "Close Search (Esc)", 18, 8);
        var searchNext  = Tool("▼", "Next Match (Enter)", 18, 8);
        var searchPrev  = Tool("▲", "Previous Match", 18, 8);
        _searchCount = new() { FontSize = 7, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(2, 0), MinWidth = 28, TextAlignment = TextAlignment.Right, Foreground = TextSecondary };
        _searchBox = new()
        {
            FontSize = 8, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(3, 0),
            Foreground = TextPrimary, CaretBrush = TextPrimary,
            MinHeight = 0,   // FluentTheme's 32dp TextBox MinHeight would overrule Height=22
            PlaceholderText = "find",
        };
        // The search box is added last and LastChildFill is on, so it takes the width left over by
        // the right-docked close, next, previous and counter items.
        var find = new DockPanel { LastChildFill = true };
        foreach (var b in new Control[] { searchClose, searchNext, searchPrev, _searchCount }) { DockPanel.SetDock(b, Dock.Right); }
        find.Children.Add(searchClose); find.Children.Add(searchNext); find.Children.Add(searchPrev);
        find.Children.Add(_searchCount); find.Children.Add(_searchBox);
        _searchBar = new Border { Height = 22, Background = NavBar, Child = find, IsVisible = false };
        searchClose.Click += (_, _) => CloseSearch();
        searchNext.Click += (_, _) => StepMatch(+1);
        searchPrev.Click += (_, _) => StepMatch(-1);
        // Every edit of the search text reruns the full search and jumps to the first match.
        _searchBox.TextChanged += (_, _) => RunSearch();
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Shift+Enter steps backwards and plain Enter steps forwards. Both wrap around the
                // match list.
                StepMatch(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : +1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseSearch();
                e.Handled = true;
            }
        };

        // --- the editor itself: fills everything ---
        _editor = new TextBox
        {
            Name = "Editor",
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas,DejaVu Sans Mono,Liberation Mono,Noto Sans Mono,monospace"),
            FontSize = _prefs.FontSize,
            Padding = new Thickness(4, 3, 4, 3),

            // Transparent, borderless, no focus ring: the note is open text on
            // the desk, not a chrome-bordered box.
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = TextPrimary,
            CaretBrush = TextPrimary,
            SelectionBrush = Brush.Parse("#3B82F6"),
            MinHeight = 0,   // FluentTheme's 32dp TextBox MinHeight would pad the note and let its background extend past its shadow edge.
        };
        // Horizontal scrolling is disabled to match TextWrapping.Wrap, so long lines wrap instead
        // of scrolling sideways.
        ScrollViewer.SetVerticalScrollBarVisibility(_editor, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(_editor, ScrollBarVisibility.Disabled);
        // This must follow the editor's creation because the styles select the TextBox by its Name
        // "Editor".
        PinEditorChrome();

        // --- right-click menu: Cut / Copy / Paste / Select All / Clear All Text ---
        var menu = new ContextMenu();
        var cutItem = new MenuItem { Header = "Cut", InputGesture = new KeyGesture(Key.X, KeyModifiers.Control) };
        cutItem.Click += (_, _) => _editor.Cut();
        var copyItem = new MenuItem { Header = "Copy", InputGesture = new KeyGesture(Key.C, KeyModifiers.Control) };
        copyItem.Click += (_, _) => _editor.Copy();
        var pasteItem = new MenuItem { Header = "Paste", InputGesture = new KeyGesture(Key.V, KeyModifiers.Control) };
        pasteItem.Click += (_, _) => _editor.Paste();
        var selectAllItem = new MenuItem { Header = "Select All", InputGesture = new KeyGesture(Key.A, KeyModifiers.Control) };
        selectAllItem.Click += (_, _) => _editor.SelectAll();
        // Enabled states are recomputed on every opening, because the selection and read-only
        // status change between openings.
        menu.Opened += (_, _) =>
        {
            // A non-empty selection in either direction makes the two ends differ.
            var hasSelection = _editor.SelectionStart != _editor.SelectionEnd;
            cutItem.IsEnabled = hasSelection && !_editor.IsReadOnly;
            copyItem.IsEnabled = hasSelection;
            pasteItem.IsEnabled = !_editor.IsReadOnly;
        };
        menu.Items.Add(cutItem);
        menu.Items.Add(copyItem);
        menu.Items.Add(pasteItem);
        menu.Items.Add(selectAllItem);
        menu.Items.Add(new Separator());
        var clearItem = new MenuItem { Header = "Clear All Text" };
        // The menu item anchors its confirm flyout on the editor itself, whereas the toolbar
        // version anchors on the trash button.
        clearItem.Click += (_, _) => AskToClear(_editor);
        menu.Items.Add(clearItem);
        _editor.ContextMenu = menu;
        // This handler is the only place that updates _pendingText and starts the save timer.
        _editor.TextChanged += OnEditorTextChanged;

        // --- status line (failures, save confirmation) ---
        _status = new() { FontSize = 9, Foreground = TextSecondary, Margin = new Thickness(3, 1, 3, 2),
                          TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = false };

        // The tick stops its own timer, so each status message is hidden exactly once.
        _statusClear.Tick += (_, _) => { _statusClear.Stop(); _status.IsVisible = false; };

        // Top-docked children stack in add order: the toolbar first, then the find bar, which
        // takes no space while hidden. The status line sits at the bottom, and the editor, added
        // last, fills the remainder.
        var root = new DockPanel();

        DockPanel.SetDock(chrome, Dock.Top);
        DockPanel.SetDock(_searchBar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(chrome);
        root.Children.Add(_searchBar);
        root.Children.Add(_status);
        root.Children.Add(_editor);
        Content = root;

        // SaveNow stops this timer first, so the timer fires once per pause rather than repeating
        // every 800 ms.
        _saveTimer = new DispatcherTimer { Interval = SaveDelay };
        _saveTimer.Tick += (_, _) => SaveNow();

        // Tunnel routing lets the panel see Esc, Ctrl+F and Ctrl+S before the focused editor or
        // search box handles them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

        // Load once the window exists.
        AttachedToVisualTree += (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            Load();
        };
        // Detaching flushes any unsaved edit at once instead of waiting for the debounce.
        DetachedFromVisualTree += (_, _) => Shutdown();
    }

    // --- toolbar buttons ---

    private static Button Tool(string glyph, string tip, double width, double fontSize,
                               bool bold = false, bool italic = false)
    {
        // Zero padding and zero minimum sizes let the fixed 18 px height and the given width take
        // effect, with the glyph centred.
        var b = new Button
        {
            Content = glyph, Width = width, Height = 18, FontSize = fontSize,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            MinWidth = 0, MinHeight = 0,
            Foreground = NavText,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(b, tip);
        return b;
    }

    // The editor's own background/border/focus-ring have to stay off, or it
    // reads as a chrome box round the note. Class-prefixed pseudo-class styles
    // are used because inline Setters can't target :pointerover.
    private void PinEditorChrome()
    {
        // null produces the base-state style. The other two entries produce pointer-over and focus
        // variants, three styles in all.
        string?[] states = { null, ":pointerover", ":focus" };
        foreach (var state in states)
        {
            var style = new Style(x =>
            {
                // The selector goes from the TextBox named Editor, optionally with a pseudo-class,
                // into its template to the Border named PART_BorderElement.
                Selector sel = x.OfType<TextBox>().Name("Editor");
                if (state is not null) sel = sel.Class(state);
                return sel.Template().OfType<Border>().Name("PART_BorderElement");
            });
            style.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
            Styles.Add(style);
        }
    }

    /// <summary>
    /// If the root folder cannot be ensured, the editor is disabled and no note is opened. A
    /// listing failure falls through to creating a fresh note. The exit hook is registered only
    /// after Open has been attempted.
    /// </summary>
    private void Load()
    {
        try { _store.EnsureRoot(); }
        catch (Exception ex)
        {
            _editor.IsEnabled = false;
            SetStatus($"FAILED to open {Pretty(_store.Root)}: {ex.Message}");
            return;
        }

        string? newest = null;
        // The note with the latest Modified value wins. For example, of notes modified at 09:00
        // and 10:30, the 10:30 one is opened. An empty list gives null.
        try { newest = _store.List().OrderByDescending(n => n.Modified).FirstOrDefault()?.Path; }
        catch (Exception ex) { SetStatus($"FAILED to list notes: {ex.Message}"); }

        if (newest is null)
        {
            try { newest = _store.CreateNew(); }
            catch (Exception ex) { SetStatus($"FAILED to create a note: {ex.Message}"); return; }
        }

        // If Open fails to read the file, _currentPath stays null, and every save path then
        // returns early.
        Open(newest);

        _exitHook = (_, _) => FlushFromExitHook();
        AppDomain.CurrentDomain.ProcessExit += _exitHook;
    }

    private void Shutdown()
    {
        // The exit hook is removed before saving, so the process-exit path does not also write
        // this panel's text later.
        if (_exitHook is not null)
        {
            AppDomain.CurrentDomain.ProcessExit -= _exitHook;
            _exitHook = null;
        }
        SaveNow();
    }

    /// <summary>
    /// This reuses the comparison from SaveNow but does not touch the timer or update _savedText or
    /// _currentPath. Exceptions are swallowed because the process is already ending.
    /// </summary>
    private void FlushFromExitHook()
    {
        var path = _currentPath;
        if (path is null) return;
        var text = _pendingText;
        if (string.Equals(text, _savedText, StringComparison.Ordinal)) return;
        try { _store.Save(path, text); }
        catch (Exception) { /* best effort */ }
    }

    private void Open(string path)
    {
        string text;
        // On a read failure the previous path and texts are left untouched.
        try { text = _store.Read(path); }
        catch (Exception ex) { SetStatus($"FAILED to read {Pretty(path)}: {ex.Message}"); return; }

        _currentPath = path;
        _savedText = text;
        _pendingText = text;

        _loading = true;
        _editor.Text = text;
        _loading = false;
        // The caret goes to the end so typing continues after the existing text.
        _editor.CaretIndex = text.Length;
    }

    private void SaveNow()
    {
        // Stopping first means a manual or detach save also cancels the pending debounced one.
        _saveTimer.Stop();
        if (_currentPath is null) return;

        var path = _currentPath;
        var text = _pendingText;
        // Editor and disk already agree -> nothing to write.
        if (string.Equals(text, _savedText, StringComparison.Ordinal) && File.Exists(path)) return;

        try
        {
            // The store returns the path it wrote to, and that path becomes the current note for
            // later saves. If the write fails, _savedText keeps its old value so the next save
            // tries again.
            _currentPath = _store.Save(path, text);
            _savedText = text;
        }
        catch (Exception ex)
        {
            SetStatus($"FAILED to save: {ex.Message}");
        }
    }

    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _pendingText = _editor.Text ?? "";
        // Stop followed by Start restarts the full 800 ms interval from this keystroke.
        _saveTimer.Stop();
        _saveTimer.Start();

        if (_searchBar.IsVisible)
        {
            // Editing shifts match offsets, so the search is rerun. RunSearch selects the first
            // match, so the user's selection is saved and restored to keep typing in place.
            int selStart = _editor.SelectionStart, selEnd = _editor.SelectionEnd;
            RunSearch();
            _editor.SelectionStart = selStart;
            _editor.SelectionEnd = selEnd;
        }
    }

    // --- font size ---

    private void SetFontSize(double size)
    {
        // The size is clamped to 6–36 pt. For example, at 6 pt, A- asks for 5, which clamps back
        // to 6; the difference is then 0, so nothing changes and no preferences are written.
        size = Math.Clamp(size, 6, 36);
        if (Math.Abs(size - _prefs.FontSize) < 0.5) return;
        _prefs.FontSize = size;
        _editor.FontSize = size;
        _fontLabel.Text = size.ToString("0");
        _prefs.Save();
    }

    // --- Clear All Text: asks first ---
    private void AskToClear(Control anchor)
    {
        // When the editor is empty or holds only whitespace, no flyout is shown.
        if (string.IsNullOrWhiteSpace(_editor.Text)) return;

        // Simple confirm flyout; not a modal dialog with its own window.
        var yes = new Button { Content = "Yes", Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 6, 0) };
        var no  = new Button { Content = "No",  Padding = new Thickness(10, 2) };
        // The flyout is declared early so the Yes and No handlers can capture it before it is
        // constructed.
        Flyout flyout = null!;
        yes.Click += (_, _) =>
        {
            // Setting Text fires TextChanged, so the cleared note is saved through the normal
            // debounce like any edit.
            _editor.Text = "";
            _editor.Focus();
            flyout.Hide();
            NoteAction();
        };
        no.Click += (_, _) => flyout.Hide();
        flyout = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Clear all notepad text?", FontSize = 11 },
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { yes, no } },
                },
            },
            Placement = PlacementMode.Bottom,
        };
        flyout.ShowAt(anchor);
    }

    // Public entry point for clearing from outside the panel: yes/no confirm,
    // then clear, as the right-click menu item does.
    public async void ClearAllTextWithConfirm()
    {
        try
        {
            // A disabled editor, which happens when the note folder could not be opened, or a
            // blank note leaves nothing to clear.
            if (!_editor.IsEnabled || string.IsNullOrWhiteSpace(_editor.Text)) return;
            if (!await ZaldeDor.Net.NetworkDialogs.ConfirmAsync("Clear Notepad", "Clear all notepad text?")) return;
            _editor.Text = "";
            NoteAction();
        }
        catch (Exception ex) { Console.WriteLine($"[notepad] clear failed: {ex.Message}"); }
    }

    // --- find ---

    private void ToggleSearch()
    {
        // Ctrl+F and the toolbar button both toggle: they close an open bar, or open it, search,
        // and select the query for retyping.
        if (_searchBar.IsVisible) { CloseSearch(); return; }
        _searchBar.IsVisible = true;
        RunSearch();
        _searchBox.Focus();
        _searchBox.SelectAll();
    }

    private void CloseSearch()
    {
        _searchBar.IsVisible = false;
        // The last match stays selected in the editor. Only the match list is reset.
        _matches.Clear();
        _matchIdx = -1;
        _editor.Focus();
    }

    private void RunSearch()
    {
        _matches.Clear();
        _matchIdx = -1;
        // An empty query clears the counter. A query with no hits shows "0/0".
        var needle = _searchBox.Text ?? "";
        if (needle.Length == 0) { _searchCount.Text = ""; return; }

        var hay = _editor.Text ?? "";
        // Matching ignores case under the current culture. Each search resumes after the previous
        // match, so matches never overlap. For example, "aa" in "aaaa" yields offsets 0 and 2.
        // Math.Max keeps the loop advancing.
        for (int i = 0; (i = hay.IndexOf(needle, i, StringComparison.CurrentCultureIgnoreCase)) >= 0; i += Math.Max(1, needle.Length))
        {
            _matches.Add(i);
        }
        if (_matches.Count == 0) { _searchCount.Text = "0/0"; return; }
        GoToMatch(0);
    }

    private void StepMatch(int delta)
    {
        // With no cached matches, the search is rerun once. If it still finds nothing, the step is
        // ignored.
        if (_matches.Count == 0) { RunSearch(); if (_matches.Count == 0) return; }
        // C# % can return a negative result, so Count is added before the second modulo. With 3
        // matches at index 0 and delta -1: (-1 % 3 + 3) % 3 = 2, the last match. From -1 with +1
        // the result is 0.
        var next = ((_matchIdx + delta) % _matches.Count + _matches.Count) % _matches.Count;
        GoToMatch(next);
    }

    private void GoToMatch(int idx)
    {
        if (idx < 0 || idx >= _matches.Count) return;
        _matchIdx = idx;
        var start = _matches[idx];
        // The selection length is the query's length, measured when the jump happens.
        var len = (_searchBox.Text ?? "").Length;
        _editor.SelectionStart = start;
        _editor.SelectionEnd = start + len;
        _editor.CaretIndex = start + len;
        // The counter is one-based. For example, the second of five matches shows "2/5".
        _searchCount.Text = $"{idx + 1}/{_matches.Count}";
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Esc closes the open note. While the find bar is open, Esc closes
        // the bar first.
        if (e.Key == Key.Escape)
        {
            // A single Esc closes the find bar if it is open. Only when the bar is already closed
            // does Esc ask the host to close the panel.
            if (_searchBar.IsVisible) CloseSearch();
            else RequestClose();
            e.Handled = true;
            return;
        }
        // Without Ctrl held, every other key passes through to the focused control.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        switch (e.Key)
        {
            case Key.F:
                ToggleSearch();
                e.Handled = true;
                break;
            case Key.S:
                SaveNow();
                // The confirmation appears only when the save left disk and editor in agreement. A
                // failed save has already posted its own error status.
                if (string.Equals(_pendingText, _savedText, StringComparison.Ordinal))
                    SetStatus($"saved {_clock():HH:mm:ss}  {Pretty(_currentPath ?? "")}");
                e.Handled = true;
                break;
        }
    }

    // --- clipboard history popup at the toolbar button ---
    private async void ShowClipboardHistoryMenu(Control target)
    {
        // The menu lists the current system clipboard text first, marked with ▶. Up to 30 history
        // entries follow, numbered from 1, then a clear item. A disabled placeholder appears when
        // nothing was added.
        var menu = new ContextMenu { Placement = PlacementMode.Bottom };
        var hist = ClipboardHistory.Instance;
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            var cur = clip is null ? null : await clip.TryGetTextAsync();
            if (!string.IsNullOrEmpty(cur))
            {
                var curItem = new MenuItem { Header = "▶ " + ForClipMenu(cur), FontWeight = FontWeight.SemiBold };
                curItem.Click += (_, _) => InsertAtCaret(cur);
                menu.Items.Add(curItem);
                // The separator is added only when history entries will follow the
                // current-clipboard item.
                if (hist.Texts().Any()) menu.Items.Add(new Separator());
            }
        }
        catch { }
        var items = hist.Texts().Take(30).ToList();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var mi = new MenuItem { Header = $"{i + 1}. {ForClipMenu(item)}" };
            mi.Click += (_, _) => InsertAtCaret(item);
            menu.Items.Add(mi);
        }
        if (items.Count > 0)
        {
            menu.Items.Add(new Separator());
            var clear = new MenuItem { Header = "Clear Clipboard History" };
            clear.Click += (_, _) => hist.ClearUnpinned();
            menu.Items.Add(clear);
        }
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(No clipboard history yet)", IsEnabled = false });
        }
        menu.Open(target);
    }

    private static string ForClipMenu(string text)
    {
        // All line-break forms become ↵ so each entry fits on one menu line. Text over 70
        // characters is cut to 67 characters plus an ellipsis.
        var t = text.Replace("\r\n", "↵").Replace("\n", "↵").Replace("\r", "↵");
        return t.Length <= 70 ? t : t.Substring(0, 67) + "…";
    }

    // Inserts at the caret, replacing any selection. Used by the
    // clipboard-history popup and by drops; the clipboard itself is left
    // untouched.
    private void InsertAtCaret(string text)
    {
        var t = _editor.Text ?? "";
        // The caret is clamped to the text length, and the selection ends are ordered because a
        // backward selection has start greater than end.
        int pos = Math.Clamp(_editor.CaretIndex, 0, t.Length);
        int selStart = Math.Min(_editor.SelectionStart, _editor.SelectionEnd);
        int selEnd = Math.Max(_editor.SelectionStart, _editor.SelectionEnd);
        // A valid selection is removed and replaced by the inserted text. For example, in "hello
        // world" with 6..11 selected, inserting "there" gives "hello there" with the caret at 11.
        if (selEnd > selStart && selEnd <= t.Length)
        {
            t = t.Remove(selStart, selEnd - selStart);
            pos = selStart;
        }
        t = t.Insert(pos, text);
        // The whole Text is replaced, which raises one TextChanged event and therefore one
        // debounced save.
        _editor.Text = t;
        _editor.CaretIndex = pos + text.Length;
        _editor.Focus();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }

    // Drops: files are inserted at the caret as their path(s), text as text.
    public DragDropEffects DropEffects(DragEventArgs e)
    {
        // Copy is offered only when the editor is enabled and the drag carries files or text.
        if (!_editor.IsEnabled || (!FileDrops.HasFiles(e) && !FileDrops.HasText(e)))
            return DragDropEffects.None;
        return DragDropEffects.Copy;
    }

    public void Dropped(DragEventArgs e)
    {
        if (!_editor.IsEnabled) return;
        var paths = FileDrops.Paths(e);
        // Files take precedence over text. Multiple paths are inserted one per line, separated by
        // the platform newline.
        if (paths.Count > 0)
        {
            InsertAtCaret(string.Join(Environment.NewLine, paths));
            FileDrops.Log("Notepad", paths.Count, "inserted as paths");
            return;
        }
        var text = FileDrops.Text(e);
        if (text is { Length: > 0 })
        {
            InsertAtCaret(text);
            FileDrops.Log("Notepad", 1, "inserted as text");
        }
    }

    // --- status ---

    private void SetStatus(string text)
    {
        _status.Text = text;
        // An empty string hides the line without starting the timer. Any other text shows it for
        // four seconds.
        _status.IsVisible = text.Length > 0;
        _statusClear.Stop();
        if (text.Length > 0) _statusClear.Start();
        // Embedded newlines are flattened so each message stays on one console line.
        Console.WriteLine($"[notepad] {text.Replace("\n", " | ")}");
    }

    private static string Pretty(string path)
    {
        // The home-folder prefix is shown as ~. For example, with home "/home/u",
        // "/home/u/notes/a.txt" becomes "~/notes/a.txt". An unknown home leaves the path
        // unchanged.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !string.IsNullOrEmpty(home) && path.StartsWith(home, StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }
}
