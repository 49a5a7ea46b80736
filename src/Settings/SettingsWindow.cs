/*
 * Builds the whole settings window in code and keeps each control tied to a property of one of
 * several settings objects. The constructor arms a debounce timer, builds the search bar, the tabs
 * and the bottom buttons, takes snapshots, and only then clears _loading. The control factories
 * read and write properties by name through reflection. Each user change goes through Commit,
 * which raises notifications, runs side effects, marks the target dirty and restarts the timer;
 * FlushSaves then saves every dirty object by type on the timer tick or when the window is
 * closing. Tab, Row, Btn and Track stamp entries with _buildTab, so search results and bindings
 * know which tab they belong to.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Bindings;
using ZaldeDor.Platform;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The settings object passed to the constructor; it also stores LastSettingsTab and is added
    /// to _dirty when the selected tab changes.
    /// </summary>
    private readonly AppSettings S;
    private readonly SettingsHost _host;
    /// <summary>
    /// These fields hold the Instance singletons of their settings classes; FlushSaves recognises
    /// each by its type once it is in _dirty.
    /// </summary>
    private readonly Panels.WidgetsSettings W = Panels.WidgetsSettings.Instance;
    private readonly Net.NetworkSettings N = Net.NetworkSettings.Instance;
    private readonly Capture.CaptureSettings C = Capture.CaptureSettings.Instance;
    private readonly Panels.InputVizSettings V = Panels.InputVizSettings.Instance;

    private readonly TabControl _tabs = new() { Padding = new Thickness(0) };
    /// <summary>
    /// Tab appends to _tabItems and _tabNames together, so _tabNames[i] is the header of
    /// _tabItems[i]; OpenToTab relies on this to turn a name into an index.
    /// </summary>
    private readonly List<TabItem> _tabItems = [];
    private readonly List<string> _tabNames = [];
    /// <summary>
    /// The index of the tab being built, or -1 before the first Tab call; Register, Btn and Track
    /// copy it into their entries.
    /// </summary>
    private int _buildTab = -1;
    /// <summary>
    /// Stays true while the constructor builds and snapshots, so the initial loads into controls
    /// neither commit nor mark anything dirty.
    /// </summary>
    private bool _loading = true;

    private readonly List<Bound> _bound = [];

    private readonly List<SearchEntry> _search = [];
    private TextBox _searchBox = null!;
    private Border _searchPanel = null!;
    private ListBox _searchList = null!;

    /// <summary>
    /// Keyed by reference identity, so two settings objects that compare equal still keep separate
    /// snapshots.
    /// </summary>
    private readonly Dictionary<object, string> _snapshots =
        new(ReferenceEqualityComparer.Instance);
    private List<Bindings.Binding> _clicksSnapshot = [];

    /// <summary>
    /// Also reference-based, so an object changed many times before a save is saved once.
    /// </summary>
    private readonly HashSet<object> _dirty = new(ReferenceEqualityComparer.Instance);
    private readonly DispatcherTimer _saveTimer;
    private readonly TextBlock _status = new()
    {
        Classes = { "note" },
        VerticalAlignment = VerticalAlignment.Center,
        MaxLines = 2
    };

    /// <summary>
    /// The most recently constructed window, which OpenToTab uses to reach it.
    /// </summary>
    private static SettingsWindow? _current;
    private int _keybindTab = -1;
    private List<Info.MenuNode> _menuSnapshot = [];
    private TreeView _menuTree = null!;
    private ComboBox _menuOrderCombo = null!;
    private ComboBox _menuPresetCombo = null!;
    private TextBox _menuPresetName = null!;
    private Action? _refreshPanelList;

    private const string IdleStyleTip = "Bounce: floater defies gravity, bouncing off every screen edge including the ceiling. Insane: absurdly high speed with constant random redirects, bolting all over the screen and bouncing off everything. Geometric: traces smooth spirals, vortexes, circles, twisty Lissajous curves, and curve-stitched \"string art\" mandalas instead of bouncing. Fractals: traces a self-similar curve or branching shape (Hilbert, Dragon, Sierpinski, Koch, Gosper, Levy, Tree, or Plant) scaled to sprawl across almost the whole screen. Draw a Photo: sketches a randomly-picked photo from your list (set below) as a stippled halftone drawing — add as many as you like. Comet: Insane's top speed but in long sweeping corner-to-corner dashes instead of constant micro-redirects. Orbit: floater circles a slowly drifting, breathing-radius center point for a wandering loop. Screen Melt: grabs a screenshot and melts it using one of several random styles — a straight drip, a gooier wave-warped drip, or a brightness-sorted \"pixel sort\" glitch sweep — in a random direction. Letter Fall: grabs a screenshot, chops it into tiles, and lets them rain down and pile up at the bottom. Matrix: full-screen green code-rain that fades in, holds a few seconds, then fades out. Pendulum: floater whipped around in a fast, chaotic 3D-projected swing. Minority Report: real open windows get slid, resized, and reorganized through a few random \"sorting board\" scenarios over a HUD-style grid/dial overlay, then restored — needs at least 2 real windows open. Broken Monitor: grabs a screenshot and overlays tracking-tear glitches, scanlines, a slow vertical roll, and flicker bursts, like a busted CRT — stays on for a fixed 15 seconds. Mixed: cycles randomly between all the styles every few seconds.";

    /// <summary>
    /// Features whose controls are hidden because their backend is not available yet,
    /// recorded rather than silently dropped.
    /// </summary>
    public static IReadOnlyCollection<string> PendingFeatures => _pendingFeatures;

    /// <summary>
    /// Opens the settings window and selects the tab whose header matches
    /// <paramref name="header"/> (case-insensitive).
    /// </summary>
    public static void OpenToTab(string header)
    {
        // The selection is posted to the UI thread rather than done inline, so it runs after the
        // current UI work; if no window has set _current by then, nothing happens.
        ActionDispatcher.Run("OpenSettings");
        Dispatcher.UIThread.Post(() =>
        {
            var w = _current;
            if (w == null)
            {
                return;
            }
            // Header match ignores case, so "general" finds "General"; with no match the index is
            // -1 and the selection stays as it was.
            int idx = w._tabNames.FindIndex(n => string.Equals(n, header, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                ((SelectingItemsControl)w._tabs).SelectedIndex = idx;
            }
        });
    }

    /// <summary>
    /// Uses the shared AppSettings.Current and a default host.
    /// </summary>
    public SettingsWindow() : this(AppSettings.Current, null)
    {
    }

    public SettingsWindow(AppSettings settings, SettingsHost? host)
    {
        S = settings;
        _host = host ?? new SettingsHost();
        InitializeComponent();

        // Debounce: every Commit stops and restarts this timer, so dragging a slider for two
        // seconds leads to one save 400 ms after the last move; the Tick handler stops the timer
        // first so it fires once per burst.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); FlushSaves(); };

        // Order matters: controls load their values while _loading is true, snapshots are taken
        // from those values, and only then can changes commit.
        Content = BuildLayout();
        TakeSnapshots();
        _loading = false;

        // Only the first warning is shown, because the status line holds one message at a time.
        if (S.Warnings.Count > 0)
        {
            SetStatus(S.Warnings[0]);
        }
        // Flushing on Closing saves changes whose 400 ms delay has not yet run out.
        Closing += (_, _) => FlushSaves();
        _current = this;
        Closed += (_, _) =>
        {
            // The check keeps an older window that closes late from clearing a newer window's
            // reference.
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        };
    }

    private Control BuildLayout()
    {
        // Three rows: the search bar, the body shared by the tabs and the search overlay in row 1,
        // and the bottom buttons.
        var grid = new Grid { Margin = new Thickness(6), RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var topBar = BuildSearch();

        Grid.SetRow(topBar, 0);
        grid.Children.Add(topBar);

        // Each builder appends its TabItem to _tabItems; insertion order is display order.
        BuildGeneralTab();
        BuildInputsTab();
        BuildOpenAppsTab();
        BuildPanelsTab();
        BuildAppearanceTab();
        BuildWidgetsTab();
        BuildCaptureTab();
        BuildNetworkTab();
        BuildMenusTab();
        BuildPrivacyTab();
        BuildHelpTab();

        // Search results overlay (fills the body).
        Grid.SetRow(_searchPanel, 1);
        grid.Children.Add(_searchPanel);

        // Next the stored tab is clamped into range: with 11 tabs a stored 20 becomes 10 and -3
        // becomes 0; Math.Max keeps the upper bound at 0 when there are no tabs.
        _tabs.ItemsSource = _tabItems;
        // Reopen on the last tab the user was on.
        _tabs.SelectedIndex = Math.Clamp(S.LastSettingsTab, 0, Math.Max(0, _tabItems.Count - 1));
        // Remember the selected tab and save it with the next debounced save.
        _tabs.SelectionChanged += (_, _) =>
        {
            // Skips changes made while loading, a cleared selection (-1), and reselecting the
            // stored tab.
            if (_loading || _tabs.SelectedIndex < 0 || S.LastSettingsTab == _tabs.SelectedIndex)
            {
                return;
            }
            S.LastSettingsTab = _tabs.SelectedIndex;
            // Follows the same dirty-and-restart path as Commit, but without property
            // notifications or side effects.
            _dirty.Add(S);
            _saveTimer.Stop();
            _saveTimer.Start();
        };
        Grid.SetRow(_tabs, 1);
        grid.Children.Add(_tabs);

        var bottom = BuildBottomButtons();
        Grid.SetRow(bottom, 2);
        grid.Children.Add(bottom);

        return grid;
    }

    // ---------------------------------------------------------------- helpers

    private static IBrush Brush(string hex) =>
        new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Colour lifted toward white so dim accents stay readable on the dark window.
    /// </summary>
    private static IBrush Lifted(string hex)
    {
        // Moves each channel 35% of the way toward 255, truncating: 0 becomes 89 (255 × 0.35 =
        // 89.25) and 200 becomes 219 (200 + 55 × 0.35 = 219.25).
        static byte Mix(byte v) => (byte)(v + (255 - v) * 0.35);
        var c = Color.Parse(hex);
        return new SolidColorBrush(Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B)));
    }

    /// <summary>
    /// Sets a ToolTip: a TT becomes a bold title over a wrapped body, a plain
    /// string becomes wrapped text, anything else is used as is; null leaves
    /// the control without a tooltip.
    /// </summary>
    private static void Tip(Control c, object? tip)
    {
        if (tip == null)
        {
            return;
        }
        object content = tip switch
        {
            TT t => TipPanel(t),
            string s => new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 },
            _ => tip
        };
        ToolTip.SetTip(c, content);
        // A short 100 ms delay so help appears almost at once on hover.
        ToolTip.SetShowDelay(c, 100);
    }

    private static Control TipPanel(TT t)
    {
        var panel = new StackPanel { MaxWidth = 300 };
        panel.Children.Add(new TextBlock
        {
            Text = t.Title,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock { Text = t.Body, TextWrapping = TextWrapping.Wrap });
        // The third line is only added when Extra is set, spaced 6 px below the body.
        if (t.Extra != null)
        {
            panel.Children.Add(new TextBlock { Text = t.Extra, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        }
        return panel;
    }

    /// <summary>
    /// Adds a group tab whose header has an accent rule under it, and returns
    /// its scrollable body to fill with sections.
    /// </summary>
    private StackPanel Tab(string header, string colour)
    {
        // Set before anything is added to the new body, so every row, button and binding built
        // after this call belongs to this tab.
        _buildTab = _tabNames.Count;
        _tabNames.Add(header);
        var body = new StackPanel { Margin = new Thickness(4) };

        var header_panel = new StackPanel();
        header_panel.Children.Add(new TextBlock { Text = header, FontSize = 12 });
        header_panel.Children.Add(new Rectangle
        {
            Height = 2,
            Fill = Brush(colour),
            Margin = new Thickness(0, 5, 0, 0)
        });

        var item = new TabItem
        {
            Header = header_panel,
            MinHeight = 0,
            Padding = new Thickness(8, 4)
        };
        // Horizontal scrolling is disabled so wrapping text is held to the tab width, while tall
        // tabs scroll vertically.
        item.Content = new ScrollViewer
        {
            Content = body,
            Padding = new Thickness(4),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        _tabItems.Add(item);
        return body;
    }

    /// <summary>Section with a heading marked by an accent bar on its left.</summary>
    private static StackPanel Sec(Panel parent, string title, string colour = "#00796B", double top = 10)
    {
        // The heading border is the box's first child, and callers add their rows below it; the
        // title uses the lifted colour so dark accents stay readable.
        var box = new StackPanel();
        box.Children.Add(new Border
        {
            BorderBrush = Brush(colour),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(6, 2),
            Margin = new Thickness(0, top, 0, 6),
            Child = new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.SemiBold,
                FontSize = 11,
                Foreground = Lifted(colour),
                TextWrapping = TextWrapping.Wrap
            }
        });
        parent.Children.Add(box);
        return box;
    }

    private static TextBlock Note(Panel parent, string text, double size = 11,
        Thickness? margin = null, string? colour = null)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            Margin = margin ?? new Thickness(0, 0, 0, 6),
            Classes = { "note" }
        };
        if (colour != null)
        {
            t.Foreground = Brush(colour);
        }
        parent.Children.Add(t);
        return t;
    }

    /// <summary>
    /// One setting: a label on the left, the control on the right. Rows are
    /// also search targets, registered with label + tip + control tooltip text.
    /// </summary>
    private Grid Row(Panel parent, string label, object? labelTip, Control field, double labelWidth = 160)
    {
        // The width is written with InvariantCulture, so 160.5 becomes "160.5,*" rather than a
        // comma decimal that would break the column definition.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(
                labelWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",*"),
            Margin = new Thickness(0, 3)
        };
        var lab = new TextBlock { Text = label, Classes = { "label" } };
        Tip(lab, labelTip);
        Grid.SetColumn(field, 1);
        row.Children.Add(lab);
        row.Children.Add(field);
        parent.Children.Add(row);
        // The search label is normalised: "  ↳ Opacity:" becomes "Opacity".
        Register(row, label.Trim().TrimStart('↳').Trim().TrimEnd(':'),
            $"{labelTip} {TipText(field)}");
        return row;
    }

    /// <summary>
    /// Reads the tooltip Tip already set: a wrapped string tip is a TextBlock and yields its text,
    /// while a TT tip is a StackPanel and yields "".
    /// </summary>
    private static string TipText(Control c) => ToolTip.GetTip(c) switch
    {
        TextBlock t => t.Text ?? "",
        string s => s,
        _ => ""
    };

    /// <summary>
    /// Text is lowercased with the label prefixed, so a search can match either the label or the
    /// tip text, and the entry remembers its tab and row.
    /// </summary>
    private void Register(Control row, string label, string text)
    {
        _search.Add(new SearchEntry
        {
            Label = label,
            Text = (label + " " + text).ToLowerInvariant(),
            Tab = _buildTab,
            Row = row
        });
    }

    /// <summary>A button with a help tip and optional click action.</summary>
    private Button Btn(string text, string? tip = null, Action? onClick = null, double width = double.NaN)
    {
        // Width NaN means automatic sizing. With no click action the button is hidden, but it is
        // still added to the search entries below.
        var b = new Button { Content = text, Width = width, Margin = new Thickness(0, 0, 8, 6) };
        Tip(b, tip);
        if (onClick == null)
        {
            b.IsVisible = false;
        }
        else
        {
            b.Click += (_, _) => onClick();
        }
        // A null tip interpolates as empty, so the text becomes the lowercased label followed by a
        // space.
        _search.Add(new SearchEntry { Label = text, Text = (text + " " + tip).ToLowerInvariant(), Tab = _buildTab, Row = b });
        return b;
    }

    private static WrapPanel Buttons(Panel parent, params Control[] buttons)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var b in buttons)
        {
            wrap.Children.Add(b);
        }
        parent.Children.Add(wrap);
        return wrap;
    }

    /// <summary>Adds the shared FeatureGate treatment for every Platform flag.</summary>
    private static T Gate<T>(T c, Feature f) where T : Control
    {
        FeatureGate.Gate(c, f);
        return c;
    }

    /// <summary>
    /// Hides a control whose backend does not exist yet and records it
    /// for <see cref="PendingFeatures"/>.
    /// </summary>
    private static T Pending<T>(T c, string feature) where T : Control
    {
        // The static collection is locked while being added to.
        c.IsVisible = false;
        lock (_pendingFeatures)
        {
            _pendingFeatures.Add(feature);
        }
        return c;
    }

    /// <summary>
    /// Hides a control that has no equivalent on this platform.
    /// </summary>
    private static T WindowsOnly<T>(T c) where T : Control
    {
        c.IsVisible = false;
        return c;
    }

    // ------------------------------------------------------------- bindings

    /// <summary>
    /// Registers a control for snapshot/Reset by tab and property names,
    /// with the action that refreshes the control from them.
    /// </summary>
    private void Track(object target, string[] props, Action refresh) =>
        _bound.Add(new Bound { Target = target, Props = props, Tab = _buildTab, Refresh = refresh });

    /// <summary>
    /// A wrong property name throws with the type and name as soon as the control is built, instead
    /// of failing silently later.
    /// </summary>
    private static PropertyInfo Prop(object t, string name) =>
        t.GetType().GetProperty(name)
            ?? throw new ArgumentException($"{t.GetType().Name} has no property {name}");

    private static object? GetV(object t, string name) => Prop(t, name).GetValue(t);

    private static void SetV(object t, string name, object? value)
    {
        var p = Prop(t, name);
        p.SetValue(t, ConvertTo(value, p.PropertyType));
    }

    private static object? ConvertTo(object? v, Type type)
    {
        // Null passes through unchanged, and a nullable target such as int? is unwrapped to int
        // before the checks.
        if (v == null)
        {
            return null;
        }
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsInstanceOfType(v))
        {
            return v;
        }
        // Slider doubles into int properties; everything else goes through
        // the InvariantCulture conversion.
        if (target == typeof(int) && v is double d)
        {
            // Math.Round rounds halves to even by default: 2.6 becomes 3 and 2.5 becomes 2.
            return (int)Math.Round(d);
        }
        // For example, a double 0.5 converts to a float property and the string "1.5" parses as a
        // double with a dot, whatever the user's culture.
        return Convert.ChangeType(v, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null gives "" rather than null.
    /// </summary>
    private static string Inv(object? v) =>
        Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Control-changed handler shared by every binding below: raise the
    /// property-changed notifications, run the side effects per property,
    /// and arm the debounced save.
    /// </summary>
    private void Commit(object target, params string[] props)
    {
        // Blocks the change events that fire while controls are first filled.
        if (_loading)
        {
            return;
        }
        foreach (var p in props)
        {
            // Each property named by the control is notified and gets its side effect, in the
            // order given.
            AppSettings.NotifyChanged(p);
            SideEffect(target, p);
        }
        _dirty.Add(target);
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void FlushSaves()
    {
        // Iterates over a copy so the set is not enumerated while Save runs; objects of other
        // types are dropped without being saved.
        foreach (var t in _dirty.ToList())
        {
            switch (t)
            {
                case AppSettings a:
                    // Only the AppSettings save reports a result, and its failure message is shown
                    // in the status line.
                    var res = a.Save();
                    if (!res.Ok)
                    {
                        SetStatus(res.Message);
                    }
                    break;
                case Panels.WidgetsSettings ws:
                    ws.Save();
                    break;
                case Net.NetworkSettings ns:
                    ns.Save();
                    break;
                case Capture.CaptureSettings cs:
                    cs.Save();
                    break;
                case Panels.InputVizSettings vs:
                    vs.Save();
                    break;
                case Tools.ToolsSettings ts:
                    ts.Save();
                    break;
            }
        }
        // Cleared even after a failed save, so that object is not saved again until another change
        // marks it dirty.
        _dirty.Clear();
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
    }

    // ---------------------------------------------------- control factories

    /// <summary>
    /// A check box bound to the bool property <paramref name="prop"/>.
    /// Inverted flags pass invert:true.
    /// </summary>
    private CheckBox Chk(object t, string prop, object? tip = null, bool invert = false)
        => ChkF(() => ((bool)GetV(t, prop)!) ^ invert, v => SetV(t, prop, v ^ invert), t, [prop], tip);

    /// <summary>
    /// Load is also the refresh action handed to Track; it runs once before the handler is
    /// attached, so the first fill never commits.
    /// </summary>
    private CheckBox ChkF(Func<bool> get, Action<bool> set, object t, string[] props, object? tip = null)
    {
        var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Tip(cb, tip);
        void Load() => cb.IsChecked = get();
        Load();
        cb.IsCheckedChanged += (_, _) =>
        {
            // The comparison ignores the indeterminate state and the echo from Load; when
            // inverted, a false property shows a checked box, and unchecking it stores true.
            if (cb.IsChecked is bool v && v != get())
            {
                set(v);
                Commit(t, props);
            }
        };
        // The tab and property names let Reset find this box and call Load again.
        Track(t, props, Load);
        return cb;
    }

    /// <summary>
    /// A slider bound to <paramref name="prop"/>, with a value readout when
    /// <paramref name="fmt"/> is given. The stored value is multiplied by
    /// <paramref name="scale"/> for display.
    /// </summary>
    private Control Sld(object t, string prop, double min, double max, double tick,
        bool snap, Func<double, string>? fmt = null, object? tip = null,
        double width = double.NaN, double scale = 1)
        => SldF(() => Convert.ToDouble(GetV(t, prop), System.Globalization.CultureInfo.InvariantCulture) * scale,
            v => SetV(t, prop, v / scale), t, [prop], min, max, tick, snap, fmt, tip, width);

    /// <summary>
    /// Shows get() already scaled: a stored 0.25 with scale 100 shows 25, and moving the slider to
    /// 40 stores 0.4.
    /// </summary>
    private Control SldF(Func<double> get, Action<double> set, object t, string[] props,
        double min, double max, double tick, bool snap, Func<double, string>? fmt,
        object? tip, double width)
    {
        // A NaN width lets the slider size itself unless a readout is added below.
        var s = new Slider
        {
            Minimum = min,
            Maximum = max,
            TickFrequency = tick,
            IsSnapToTickEnabled = snap,
            VerticalAlignment = VerticalAlignment.Center,
            Width = width,
            MinHeight = 0
        };
        Tip(s, tip);
        TextBlock? label = fmt == null
            ? null
            : new TextBlock
            {
                MinWidth = 34,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 11,
                FontWeight = FontWeight.Bold
            };
        void Load()
        {
            s.Value = get();
            if (label != null)
            {
                // The readout formats the slider's value, so it shows the value after snapping.
                label.Text = fmt!(s.Value);
            }
        }
        Load();
        s.ValueChanged += (_, _) =>
        {
            // Skips the echo when Load sets a value equal to the stored one, so a refresh does not
            // mark anything dirty.
            if (s.Value != get())
            {
                set(s.Value);
                Commit(t, props);
            }
        };
        Track(t, props, Load);
        // Without a format the bare slider is returned; with one, an automatic width becomes 160
        // so the readout sits at a fixed place.
        if (label == null)
        {
            return s;
        }
        if (double.IsNaN(width))
        {
            s.Width = 160;
        }
        var box = new StackPanel { Orientation = Orientation.Horizontal };
        box.Children.Add(s);
        box.Children.Add(label);
        return box;
    }

    /// <summary>
    /// Pairs display names with stored values and reads and writes them by reflection; SetV
    /// converts the chosen value to the property type.
    /// </summary>
    private ComboBox Cmb(object t, string prop, (string Name, object? Value)[] items,
        object? tip = null, double width = double.NaN)
        => CmbF(() => GetV(t, prop), v => SetV(t, prop, v), t, [prop], items, tip, width);
}
