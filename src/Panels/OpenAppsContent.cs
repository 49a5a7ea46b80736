using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Bindings;
using ZaldeDor.Info;
using ZaldeDor.Layouts;
using ZaldeDor.Behaviour;
using ZaldeDor.Platform;
using ZaldeDor.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZaldeDor.Panels
{
    /// <summary>
    /// The Open Apps panel - every running application on the desktop.
    ///
    /// Everything this panel does goes through <see cref="X11Windows"/>, which speaks
    /// the EWMH protocol (_NET_CLIENT_LIST, _NET_ACTIVE_WINDOW, _NET_CLOSE_WINDOW and
    /// _NET_WM_STATE). Whatever window manager is running and honours the EWMH hints is
    /// the one that gets asked. An application can refuse to close or to minimise; the
    /// status line says so rather than pretending the gesture worked.
    ///
    /// When there is no X connection at all the panel shows why it cannot list windows.
    /// </summary>
    public class OpenAppsContent : UserControl
    {
        private readonly ClickBindings _bindings;
        readonly IconGrid _grid;
        readonly TextBlock _status;
        readonly TextBlock _clockTime, _clockDate;
        readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };
        readonly Dictionary<long, Bitmap> _iconCache = new();
        List<X11Window> _all = new();
        HashSet<nint> _duplicates = new();
        EwmhCapabilities _caps = X11Windows.Capabilities(false);
        readonly DispatcherTimer _live = new() { Interval = TimeSpan.FromMilliseconds(1500) };
        string _liveSignature = "";
        string? _lastSignature;
        bool _closing;
        WidgetsContent? _widgets;
        bool _widgetsDirty = true;
        List<nint> _lastOrder = new();
        Control? _builtInClock;
        int _lastMode = -1;
        nint _rightPressRestored;
        DateTime _rightPressAt;
        GridItem? _hoverTask;
        Control? _menuAnchor;
        bool _taskMenuOpen;

        /// <summary>
        /// Set by the caller for the main Open Apps content; only then may the automatic
        /// widget placement put the widgets above the icons.
        /// </summary>
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Order stays put while windows open, close or change icon. Only a change of the
        /// sort mode or of the settings re-sorts it from scratch.
        /// </summary>
        bool _sortDirty = true;
        /// <summary>
        /// Native order: windows in the order they were first seen. New windows join the
        /// end; the list is pruned to windows that still exist on each refresh.
        /// </summary>
        static readonly List<IntPtr> _nativeOrder = new();
        /// <summary>
        /// The locked order: the grouped order as first seen. Every later window is
        /// inserted after the last member of its own group, so nothing already placed moves.
        /// </summary>
        static readonly List<IntPtr> _lockedOrder = new();
        /// <summary>
        /// Per-process executable-path memo. A window's owning program never changes, so
        /// /proc/&lt;pid&gt;/exe is read once per pid rather than on every refresh.
        /// </summary>
        static readonly Dictionary<int, string?> _exeByPid = new();
        /// <summary>Programs whose windows are grouped first, as file managers.</summary>
        static readonly HashSet<string> FileManagers = new(StringComparer.OrdinalIgnoreCase)
        {
            "nautilus", "nemo", "thunar", "dolphin", "caja", "pcmanfm", "pcmanfm-qt", "spacefm", "konqueror",
        };
        /// <summary>Windows the user switched the live preview off for, this session.</summary>
        static readonly HashSet<nint> _livePreviewExcluded = new();

        public event EventHandler? CloseRequested;
        public event EventHandler? ActionPerformed;
        public event Action<double>? GrowRequested;
        public Control NewItemBar { get; private set; }
        public event EventHandler? ListLoaded;

        internal IconGrid Grid => _grid;

        void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
        void NoteAction() => ActionPerformed?.Invoke(this, EventArgs.Empty);

        public OpenAppsContent() : this(ClickBindings.Defaults()) { }
        public OpenAppsContent(ClickBindings bindings)
        {
            _bindings = bindings;
            // IconGrid does every icon, cell, hover state and gesture for this panel.
            _grid = new IconGrid
            {
                Kind = PanelKind.OpenApps,
                Bindings = bindings,
                IconSize = 32,
                CellPadding = 2,
            };
            _grid.ItemActivated += OnActivated;
            // Hold Left, then click Right, on an icon: Pull to Mouse takes that window out or back.
            if (FeatureGate.IsAvailable(Feature.PullToMouse))
                _grid.ItemChord += item => { if (item.Tag is X11Window w) Behaviour.PullToMouse.HandleIconGesture(w.Id); };
            _grid.TooltipFor = (item, longTips) =>
            {
                if (item.Tag is not X11Window w) return item.Name;
                // When the user has NOT asked for the long tooltip, show the program name,
                // not the live window title - titles change per tab/document.
                if (!longTips && (!string.IsNullOrWhiteSpace(w.WmInstance) || !string.IsNullOrWhiteSpace(w.WmClass)))
                    return !string.IsNullOrWhiteSpace(w.WmInstance) ? w.WmInstance! : w.WmClass;
                return w.Label;
            };
            _grid.IconSizeChanged += (_, size) => SetStatus($"icon size {size}px");
            _grid.CellsRebuilt += (_, __) => ListLoaded?.Invoke(this, EventArgs.Empty);
            HookPreviewHover();
            // Windows that share an executable are told apart by their own label; every
            // other window is labelled with its program's name.
            _grid.LabelFor = item =>
            {
                if (item.Tag is not X11Window window) return item.Name;
                if (!_duplicates.Contains(window.Id))
                    if (!string.IsNullOrEmpty(ExeOf(window)))
                        return Path.GetFileNameWithoutExtension(ExeOf(window));
                return window.Label;
            };
            _clockTime = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#E5EDF7"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            _clockDate = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#8FA6BC"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Trailing cell hosts the live clock (fills the aspect-ratio remainder)
            _grid.TrailingCell = new Border
            {
                Margin = new Thickness(2),
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(3),
                Background = Brush.Parse("#14202C"),
                BorderBrush = Brush.Parse("#254056"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel { Children = { _clockTime, _clockDate } },
            };

            _status = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#7DA2CE"),
                Margin = new Thickness(3, 1, 3, 2),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            // The bar is docked as a whole, so the status strip can never be pushed off
            // the floater by a long row of icons.
            var dock = new DockPanel();
            DockPanel.SetDock(_status, Dock.Bottom);
            dock.Children.Add(_status);
            // The shared new-user/app prompt bar, placed just under the status line when
            // summoned - docked Bottom so it sits between the status strip and the grid.
            var newItemBar = Behaviour.NewItemPrompts.CreateBar();
            NewItemBar = newItemBar;
            DockPanel.SetDock(newItemBar, Dock.Bottom);
            // The status line is child 0 and this bar child 1, both docked Bottom. DockPanel docks
            // in child order, so the status stays lowest with the bar directly above it.
            dock.Children.Insert(1, newItemBar);
            newItemBar.GrowRequested += d => GrowRequested?.Invoke(d);
            // Added last, so the grid takes whatever space the two bottom strips leave.
            dock.Children.Add(_grid);
            Content = dock;

            AttachedToVisualTree += (_, _) =>
            {
                // A re-attached panel starts live again after an earlier detach.
                _closing = false;
                Tick();
                Load();
                _clock.Start();
                _live.Start();
                AppSettings.Changed += OnSettingChanged;
            };
            DetachedFromVisualTree += (_, _) =>
            {
                // Set first, so timer ticks and delayed refreshes already queued see the panel as
                // closed.
                _closing = true;
                _clock.Stop();
                _live.Stop();
                AppSettings.Changed -= OnSettingChanged;
            };
            _clock.Tick += (_, _) => Tick();
            _live.Tick += (_, _) => LiveCheck();
            KeyDown += OnKeyDown;
        }

        /// <summary>Toast for windows given a CymeRex-setting override (Always on Top / Opacity).</summary>
        static string? _lastOverrideRiskMsg;
        static long _lastOverrideRiskTick;

        void LiveCheck()
        {
            if (_closing || !IsEffectivelyVisible) return;
            // Don't move the rows under a task menu the user is reading/clicking; the
            // refresh resumes when it closes.
            if (_taskMenuOpen) return;
            try
            {
                // Only the ids and their order are compared here, so a title change alone does not
                // cause a reload from this timer.
                string signature = string.Join(",", X11Behaviour.ClientWindows().Select(w => w.Win.ToInt64()));
                // Live preview icons change without the window list changing, so while any
                // is shown the list is reloaded on every second tick.
                bool liveTick = _anyLive && ++_liveTicks % 2 == 0;
                if (signature == _liveSignature && !liveTick) return;
                _liveSignature = signature;
                Load();
            }
            catch { /* ignore */ }
        }
        int _liveTicks;
        bool _anyLive;

        /// <summary>Reloads the list now, unless the panel has been closed.</summary>
        public void RefreshNow() { if (!_closing) Load(); }

        void OnSettingChanged(string prop)
        {
            // "*" means every setting changed. Any WidgetsSettings property also counts, because
            // it is found by name through reflection.
            if (prop == "*" || prop == nameof(AppSettings.SortMode) || prop == nameof(AppSettings.ShowWidgetsInOapps) || prop == nameof(AppSettings.OappsWidgetPlacement)
                || typeof(WidgetsSettings).GetProperty(prop) != null)
                Dispatcher.UIThread.Post(() => { _sortDirty = true; _widgetsDirty = true; _lastSignature = null; Load(); });
        }

        void Tick()
        {
            var n = DateTime.Now;
            _clockTime.Text = n.ToString("h:mm tt");
            _clockDate.Text = n.ToString("ddd M/d");
        }

        void OnKeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape: RequestClose(); break;
                case Key.F5:
                    _lastSignature = null; // force a re-read even when nothing obviously changed
                    if (Load()) SetStatus($"refreshed - {_all.Count} windows");
                    break;
            }
        }

        bool Load()
        {
            if (_closing) return false;
            // Load is called from timers and other paths that swallow exceptions, so this
            // method is the one place that lets the user see what went wrong.
            try { LoadCore(); return true; }
            catch (Exception ex) { SetStatus("FAILED to read the window list: " + ex.GetType().Name + ": " + ex.Message); return false; }
        }

        void LoadCore()
        {
            // Capabilities are read again on every load, so a window manager that starts or stops
            // is picked up.
            _caps = X11Windows.Capabilities(refresh: true);
            var gather = X11Windows.ListWindows();
            // Whether any window this panel can see is shown live, recomputed from scratch
            // on every refresh.
            _anyLive = false;
            _all = Sort(gather.Windows.ToList());
            WindowStats.Remember(_all.Select(w => (w, ProgramOf(w))));
            // Must follow the assignment of _all, which the prune reads to decide which icons are
            // still live.
            PruneIconCache();

            // Windows that share an executable (or a title) identify nothing on their own.
            // Work that out once per refresh rather than once per tile.
            _duplicates = _all.GroupBy(w => (ExeOf(w) ?? w.Label).ToLowerInvariant())
                .Where(g => g.Count() > 1).SelectMany(g => g).Select(w => w.Id).ToHashSet();

            // Labels are part of the signature, so a renamed window gets a full rebuild and its
            // label is recomputed.
            var signature = string.Join("\n", _all.Select(w => $"{w.Id.ToInt64()}|{w.Label}"));
            // A window shown live must have its icon grabbed again on every refresh: its
            // content changes without it appearing, disappearing or being renamed.
            bool forceIcons = _all.Any(LivePreviewFor);
            // The grid is updated in place only when the ids and labels match the last full build,
            // no live icon needs regrabbing, and the grid still holds every window. Icons are left
            // as they are in that case.
            if (signature == _lastSignature && !forceIcons && _grid.TotalCount == _all.Count)
            {
                _grid.UpdateItemsInPlace(_all.Select(w => new GridItem { Name = w.Label, Detail = Describe(w), Tag = w }).ToList());
            }
            else
            {
                _grid.SetItems(_all.Select(w => new GridItem
                {
                    Name = w.Label,
                    Detail = Describe(w),
                    Icon = IconFor(w),
                    Tag = w,
                }));
                _lastSignature = signature;
            }
            ApplyWidgets();
            if (_all.Count == 0)
                SetStatus(_caps.CanList ? "nothing open" : "cannot list windows here - " + _caps.Summary);
            else if (!gather.FromClientList)
                SetStatus($"{_all.Count} windows, ordered by the X server - _NET_CLIENT_LIST is missing");
            else
                SetStatus(_all.Count == 1 ? "1 window" : $"{_all.Count} windows");
            ListLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows or hides the widgets, and decides whether they go above or below the icons.
        /// </summary>
        void ApplyWidgets()
        {
            AppSettings s = AppSettings.Current;
            bool show = s.ShowWidgetsInOapps && WidgetsContent.AnyEnabled;
            if (!show)
                _widgets = null;                     // hiding on purpose: no point keeping a timer running
            else if (_widgets == null || _widgetsDirty)
                _widgets = WidgetsContent.ForOpenApps(_grid.IconSize);
            _widgetsDirty = false;

            // The built-in clock gives way when the widgets show their own clock.
            _builtInClock ??= _grid.TrailingCell;
            _grid.TrailingCell = show && WidgetsSettings.Instance.ShowClock ? null : _builtInClock;

            if (_widgets == null)
            {
                _grid.SetExtras(Array.Empty<Control>(), Array.Empty<Control>());
                return;
            }
            // Placement 1 is always above. Placement 0 goes above only for the primary panel when
            // more than two icon rows are expected. Any other value goes below.
            bool above = s.OappsWidgetPlacement == 1
                      || (s.OappsWidgetPlacement == 0 && IsPrimary && EstimatedIconRows() > 2);
            var body = new Control[] { _widgets };
            if (above) _grid.SetExtras(body, Array.Empty<Control>());
            else _grid.SetExtras(Array.Empty<Control>(), body);
        }

        /// <summary>Rows the icon grid will need, from the window count and the cell width.</summary>
        int EstimatedIconRows()
        {
            // Before the grid has a width, 240 px is assumed. Example: 32 px icons with padding 2
            // make 36 px cells, giving 6 columns, so 13 windows need 3 rows.
            double cell = _grid.IconSize + 2 * _grid.CellPadding, width = _grid.Bounds.Width > 0 ? _grid.Bounds.Width : 240;
            int cols = Math.Max(1, (int)(width / cell));
            return (_all.Count + cols - 1) / cols;
        }

        /// <summary>
        /// Memoised executable path for a live window, or null when the process is gone,
        /// system-level, or /proc cannot be read without elevation.
        /// <para>
        /// This is a readlink of /proc/&lt;pid&gt;/exe, needed several times per window on
        /// every rebuild. The answer cannot change while the window is open, so it is safe
        /// to keep.
        /// </para>
        /// </summary>
        static string? ExeOf(X11Window w)
        {
            if (w.Pid <= 0) return null;
            // Clearing the whole memo once it passes 512 entries bounds it, and also drops answers
            // for pids that may since have been reused.
            if (_exeByPid.Count > 512) _exeByPid.Clear();   // bounded: a pid can be reused
            if (_exeByPid.TryGetValue(w.Pid, out string? exe)) return exe;
            try { exe = X11Behaviour.ExePath(w.Pid); } catch { exe = null; }
            // A null answer is memoised as well, so an unreadable pid is not retried until the
            // memo is cleared.
            _exeByPid[w.Pid] = exe;
            return exe;
        }

        static string ProgramOf(X11Window w)
        {
            var exe = ExeOf(w);
            if (!string.IsNullOrEmpty(exe)) return Path.GetFileName(exe);
            return string.IsNullOrWhiteSpace(w.WmInstance) ? w.WmClass : w.WmInstance;
        }

        /// <summary>
        /// Which group a window sorts under: file managers first (by window label), then
        /// every other window by the name of its program.
        /// </summary>
        static (int Tier, string Key) TierOf(X11Window w)
        {
            string program = ProgramOf(w);
            // A file manager is recognised by its executable name, WM_CLASS instance or class, and
            // is then keyed by its window title.
            if (FileManagers.Contains(program) || FileManagers.Contains(w.WmInstance) || FileManagers.Contains(w.WmClass))
                return (0, w.Label.ToLowerInvariant());
            // Windows whose program cannot be named fall back to their label, so they still sort
            // into a group of their own.
            return (1, string.IsNullOrEmpty(program) ? w.Label.ToLowerInvariant() : program.ToLowerInvariant());
        }

        /// <summary>
        /// Order the windows for the active sort mode.
        /// <para>
        /// 0 = Native: first-seen order - new windows join at the end.<br/>
        /// 1 = Title: alphabetical, case-insensitive.<br/>
        /// 2 = Recent: most recently accessed first.<br/>
        /// 3 = Used: most activations first.<br/>
        /// 5 = By Process Group: file managers first, every window of one program adjacent.<br/>
        /// 6 = Locked: grouped order as first seen; new windows join the end of their group.<br/>
        /// other = first-seen order by owning program.
        /// </para>
        /// </summary>
        List<X11Window> Sort(List<X11Window> windows)
        {
            int mode = AppSettings.Current.SortMode;
            // Reuse the last sorted snapshot unless the set of ids changed (a window was added
            // or closed) or the mode changed. A refresh where every id is the same (focus,
            // move, resize, minimise) returns the identical order, so the grid never
            // reorders behind the user.
            var idsNow = windows.Select(w => w.Id).ToHashSet();
            // The cached order is reused only when nothing forces a re-sort, the mode is unchanged
            // and exactly the same ids are present. The lookup below cannot miss, because
            // SetEquals has just shown every id in _lastOrder is in the dictionary.
            if (!_sortDirty && mode == _lastMode && idsNow.SetEquals(_lastOrder))
            {
                var same = windows.ToDictionary(w => w.Id);
                return _lastOrder.Select(id => same[id]).ToList();
            }

            List<X11Window> ordered;
            switch (mode)
            {
                case 0:
                    _nativeOrder.RemoveAll(id => !idsNow.Contains(id));
                    foreach (var w in windows)
                        if (!_nativeOrder.Contains(w.Id)) _nativeOrder.Add(w.Id);
                    // Every current id was appended just above, so IndexOf never returns -1 here.
                    ordered = windows.OrderBy(w => _nativeOrder.IndexOf(w.Id)).ToList();
                    break;
                case 1: ordered = windows.OrderBy(w => w.Label, StringComparer.CurrentCultureIgnoreCase).ToList(); break;
                case 2:
                    ordered = windows.OrderByDescending(w =>
                        WindowStats.Get(w, ProgramOf(w))?.LastAccessed ?? DateTime.MinValue).ToList();
                    break;
                case 3:
                    ordered = windows.OrderByDescending(w =>
                        WindowStats.Get(w, ProgramOf(w))?.Count ?? 0).ToList();
                    break;
                case 5:
                    ordered = GroupedOrder(windows);  // by-process grouped
                    break;
                case 6:
                    // A new window is appended to the END OF ITS OWN GROUP rather than the end
                    // of the list, and a window already placed never moves.
                    var previous = GroupedOrder(windows);
                    // The locked order is pruned to live ids before byId is built and read, so
                    // every byId[id] lookup below finds its window.
                    _lockedOrder.RemoveAll(id => !idsNow.Contains(id));
                    var byId = windows.ToDictionary(w => w.Id);
                    // New windows are visited in grouped order, so two new members of one group
                    // keep their alphabetical order relative to each other.
                    foreach (var w in previous) if (!_lockedOrder.Contains(w.Id))
                    {
                        var key = TierOf(w);
                        // AFTER the last existing member of the group, so the relative order
                        // inside every group is unchanged and nothing already placed moves.
                        int at = _lockedOrder.FindLastIndex(id =>
                        {
                            var t = TierOf(byId[id]); return t.Tier == key.Tier && t.Key == key.Key;
                        });
                        // With no member of its group yet present, the window goes to the end of
                        // the whole list instead.
                        if (at >= 0) _lockedOrder.Insert(at + 1, w.Id);
                        else _lockedOrder.Add(w.Id);
                    }
                    ordered = _lockedOrder.Select(id => byId[id]).ToList();
                    break;
                default:
                    // Programs in the order they were first seen; windows of one program stay together.
                    foreach (var w in windows) { string k = StableKey(w); if (!_stableKeys.Contains(k)) _stableKeys.Add(k); }
                    ordered = windows.OrderBy(w => _stableKeys.IndexOf(StableKey(w))).ToList();
                    break;
            }
            _lastMode = mode;
            _sortDirty = false;
            _lastOrder = ordered.Select(w => w.Id).ToList();
            return ordered;
        }

        /// <summary>
        /// Stable per-window sort key for the first-seen program order: the owning program
        /// when it is known, else the window name.
        /// </summary>
        static string StableKey(X11Window w)
        {
            var exe = ExeOf(w);
            if (!string.IsNullOrEmpty(exe)) return exe.ToLowerInvariant();
            // Unlike the exe path, the label is not lowercased here.
            return w.Label;
        }
        static readonly List<string> _stableKeys = new();  // first-seen order of stable keys

        /// <summary>
        /// Puts every window in its group - file managers first, then the other programs -
        /// alphabetical by program name within each one, then by window label.
        /// </summary>
        static List<X11Window> GroupedOrder(List<X11Window> windows) => windows
            .OrderBy(w => TierOf(w).Tier)                               // file managers, then everything else
            .ThenBy(w => TierOf(w).Key, StringComparer.OrdinalIgnoreCase)  // alphabetical within a group
            .ThenBy(w => w.Label, StringComparer.OrdinalIgnoreCase)        // then a stable window order
            .ToList();

        static string Describe(X11Window w)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(w.WmClass)) parts.Add(w.WmClass);
            if (w.Hidden) parts.Add("minimised"); else if (w.Maximised) parts.Add("maximised");
            return string.Join("  -  ", parts);
        }

        /// <summary>Drops cached icons for windows that have closed, so the cache never grows without bound.</summary>
        void PruneIconCache()
        {
            // Nothing can be stale while the cache is no larger than the window count, so the scan
            // is skipped.
            if (_iconCache.Count <= _all.Count) return;
            var live = new HashSet<long>(_all.Select(w => w.Id.ToInt64()));
            foreach (var k in _iconCache.Keys.Where(k => !live.Contains(k)).ToList())
                _iconCache.Remove(k);
        }

        /// <summary>Whether this window's task icon should show a live capture of its actual
        /// content - gated on the user's own settings, on the live preview feature being
        /// available, and on the per-window opt-out.</summary>
        static bool LivePreviewFor(X11Window w)
        {
            AppSettings s = AppSettings.Current;
            // An empty eligible list turns live previews off without reading the window.
            if (!s.ShowLivePreviewInOappsIcons || s.LivePreviewExeNames.Count == 0) return false;
            if (!FeatureGate.IsAvailable(Feature.LivePreviewPanel)) return false;
            if (_livePreviewExcluded.Contains(w.Id)) return false;                 // per-window opt-out, via the task menu
            return LivePreviewEligible(w);
        }

        /// <summary>Whether this window's program is on the user's preview-eligible list.</summary>
        static bool LivePreviewEligible(X11Window w)
        {
            AppSettings s = AppSettings.Current;
            if (s.LivePreviewExeNames.Count == 0) return false;
            string?[] names = { ProgramOf(w), w.WmInstance, w.WmClass };
            // Entries are trimmed and both sides drop a trailing ".exe" before a case-insensitive
            // comparison, so "Foo.exe " matches a program named foo.
            return s.LivePreviewExeNames.Any(e => names.Any(n => !string.IsNullOrWhiteSpace(n) && string.Equals(Canonical(e.Trim()), Canonical(n!), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>A fresh grab of what a window actually looks like right now.</summary>
        Bitmap? LiveSnapshot(X11Window w)
        {
            if (w.Hidden) return null; // a minimised window shows no current picture - fall back to the normal icon
            // Grabs at twice the icon size but never below 64 px. Example: 32 px icons grab at 64,
            // 48 px at 96.
            var grab = X11PixelGrab.GrabWindow(w.Id, Math.Max(64, _grid.IconSize * 2));
            if (grab == null) return null;
            var (pixels, width, height) = grab.Value;
            try
            {
                // Opaque alpha, because a captured window's content is drawn as a solid picture.
                var wb = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Opaque);
                using (var fb = wb.Lock())
                    for (int i = 0; i < height; i++)
                        Marshal.Copy(pixels, i * width * 4, fb.Address + i * fb.RowBytes, width * 4);
                return wb;
            }
            catch { return null; }
        }

        /// <summary>
        /// Best available icon for a window, as an Avalonia bitmap: the window's own _NET_WM_ICON
        /// when it set one, otherwise the matching .desktop entry's icon.
        /// </summary>
        Bitmap? IconFor(X11Window w)
        {
            // Live preview is deliberately NOT cached: the content it shows changes constantly.
            if (LivePreviewFor(w))
            {
                // Set even when the grab fails, so the live timer keeps retrying the window.
                _anyLive = true;
                if (LiveSnapshot(w) is { } live) return live;
            }
            long key = w.Id.ToInt64();
            // A window that resolved to no icon stores null. TryGetValue still finds that entry,
            // so it is not looked up again until the entry is pruned.
            if (!_iconCache.TryGetValue(key, out var cached))
                _iconCache[key] = cached = ResolveIcon(w);
            return cached;
        }

        Bitmap? ResolveIcon(X11Window w)
        {
            // An application's own icon wins over a .desktop match.
            if (w.IconArgb != null && w.IconWidth > 0 && w.IconHeight > 0)
            {
                var own = FromArgb(w.IconArgb, w.IconWidth, w.IconHeight);
                if (own != null) return own;
            }
            var entry = MatchDesktopEntry(w);
            if (entry == null) return null;
            return IconCache.Get(IconResolver.Resolve(entry.IconName), _grid.IconSize);
        }

        /// <summary>
        /// Finds the .desktop entry a window belongs to. A window's WM_CLASS class/instance is
        /// matched against each entry's file basename, Name, and first Exec= token - so an
        /// instance such as "org.gnome.Nautilus" resolves to org.gnome.Nautilus.desktop.
        /// </summary>
        DesktopEntry? MatchDesktopEntry(X11Window w)
        {
            if (string.IsNullOrWhiteSpace(w.WmClass) && string.IsNullOrWhiteSpace(w.WmInstance)) return null;
            // Built once per panel instance on first use. Entries installed later are not seen by
            // this instance.
            _appIndex ??= BuildAppIndex();
            foreach (var c in new[] { w.WmInstance, w.WmClass })
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                var needle = c.Trim().ToLowerInvariant();
                if (_appIndex.TryGetValue(needle, out var e)) return e;
                int dot = needle.LastIndexOf('.');
                // Falls back to the part after the last dot. Example: "org.gnome.nautilus" also
                // tries "nautilus". A name ending in a dot has no tail and is skipped.
                if (dot >= 0 && dot < needle.Length - 1 && _appIndex.TryGetValue(needle[(dot + 1)..], out e)) return e;
            }
            return null;
        }

        Dictionary<string, DesktopEntry>? _appIndex;

        private static Dictionary<string, DesktopEntry> BuildAppIndex()
        {
            var index = new Dictionary<string, DesktopEntry>(StringComparer.Ordinal);
            foreach (var e in DesktopEntry.LoadAll())
            {
                void Add(string? key)
                {
                    if (string.IsNullOrWhiteSpace(key)) return;
                    var k = key.Trim().ToLowerInvariant();
                    // The first entry to claim a key keeps it, so later entries never overwrite
                    // it.
                    if (!index.ContainsKey(k)) index[k] = e;
                    int dot = k.LastIndexOf('.');
                    if (dot >= 0 && dot < k.Length - 1)
                    {
                        var tail = k[(dot + 1)..];
                        if (!index.ContainsKey(tail)) index[tail] = e;
                    }
                }

                Add(Path.GetFileNameWithoutExtension(e.SourcePath));
                Add(e.Name);
                var exec = DesktopEntry.Tokenise(e.ExecCommand());
                // Only the basename of the first Exec token is indexed, so an entry matches by
                // program name wherever it is installed.
                if (exec.Count > 0) Add(Path.GetFileName(exec[0]));
            }
            return index;
        }

        /// <summary>Copies ARGB pixels (A,R,G,B per uint) into a BGRA WriteableBitmap Avalonia can draw.</summary>
        private static Bitmap? FromArgb(uint[] argb, int width, int height)
        {
            // Rejects sizes the pixel array cannot fill, so the loop never reads past its end.
            if (width <= 0 || height <= 0 || argb.Length < width * height) return null;
            try
            {
                var row = new byte[width * 4];
                var wb = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Unpremul);
                using (var fb = wb.Lock())
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            uint v = argb[y * width + x];
                            // Each uint holds A in the top byte, then R, G and B. They are written
                            // out below in B, G, R, A order.
                            byte a = (byte)(v >> 24), r = (byte)(v >> 16), g = (byte)(v >> 8), b = (byte)v;
                            int i = x * 4;
                            row[i] = b; row[i + 1] = g; row[i + 2] = r; row[i + 3] = a; // BGRA for Avalonia
                        }
                        Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, row.Length);
                    }
                }
                return wb;
            }
            catch (Exception) { return null; }
        }

        public void Filter(string text) => _grid.SetFilter(text);

        /// <summary>
        /// Drops a trailing ".exe" so a program name compares equal however it was written.
        /// </summary>
        internal static string Canonical(string n) =>
            n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^".exe".Length] : n;

        void OnActivated(object? sender, (GridItem item, PanelAction action) e)
        {
            if (e.item.Tag is not X11Window window) return;
            // The cell is remembered so a context menu opens at the icon that was clicked.
            _menuAnchor = _grid.CellFor(e.item);
            Dispatch(e.action, window);
        }

        void Dispatch(PanelAction action, X11Window w)
        {
            if (action == PanelAction.None) { SetStatus("that gesture is not bound in this panel"); return; }
            // Gestures that need window control are checked against the window manager's
            // capabilities first. A refusal is reported with its reason and nothing is sent.
            var (can, why) = CanPerform(action);
            if (!can) { SetStatus($"{Describe(action)}: {why}"); return; }

            switch (action)
            {
                case PanelAction.ActivateWindow:
                {
                    var r = X11Windows.Activate(w.Id);
                    SetStatus(r.Ok ? $"activated {w.Label}" : $"FAILED: {r.Message}");
                    // Watch for the window to actually come up.
                    if (r.Ok) Behaviour.WaitWatchdog.WatchActivate(w.Id, w.Label);
                    NoteAction();
                    break;
                }

                case PanelAction.ToggleMinimise:
                {
                    // A press shortly after the maximise gesture restored this same hidden
                    // window undoes that maximise instead of toggling minimise.
                    if (_rightPressRestored == w.Id &&
                        (DateTime.UtcNow - _rightPressAt).TotalSeconds < 5)
                    {
                        _rightPressRestored = IntPtr.Zero; // consume it: the next press toggles normally
                        var restored = X11Windows.SetMaximised(w.Id, false);
                        X11Windows.Activate(w.Id);
                        SetStatus(restored.Ok ? $"{w.Label}: restored" : $"FAILED: {restored.Message}");
                        RefreshShortly();
                        break;
                    }
                    var r = X11Windows.ToggleMinimise(w.Id);
                    SetStatus(r.Ok ? $"{w.Label}: {r.Message}" : $"FAILED: {r.Message}");
                    RefreshShortly();
                    break;
                }
                case PanelAction.MinimiseWindow:
                {
                    var r = X11Windows.Minimise(w.Id);
                    SetStatus(r.Ok ? $"minimised {w.Label}" : $"FAILED: {r.Message}");
                    RefreshShortly();
                    break;
                }
                case PanelAction.MaximiseWindow:
                {
                    // Only a window that is already on top toggles its maximised state; a covered
                    // window is maximised and brought up. Remember whether it was hidden, so a
                    // quick minimise-toggle press can undo this.
                    _rightPressRestored = w.Hidden ? w.Id : IntPtr.Zero;
                    _rightPressAt = DateTime.UtcNow;
                    // True when this window is itself the topmost foreign window.
                    bool isTopmost = X11Behaviour.TopmostForeignWindow(w.Id) == w.Id;
                    var r = isTopmost
                        ? X11Windows.ToggleMaximise(w.Id)
                        : X11Windows.SetMaximised(w.Id, true);
                    // A window that was not on top is also activated after being maximised, so it
                    // comes up.
                    if (!isTopmost && r.Ok) X11Windows.Activate(w.Id);
                    SetStatus(r.Ok ? $"{w.Label}: {r.Message}" : $"FAILED: {r.Message}");
                    RefreshShortly();
                    break;
                }
                case PanelAction.CloseWindow:
                {
                    var r = X11Windows.Close(w.Id);
                    SetStatus(r.Ok ? $"{w.Label}: {r.Message}" : $"FAILED: {r.Message}");
                    RefreshShortly();
                    break;
                }
                case PanelAction.ShowContextMenu:
                    ShowTaskMenu(w, _menuAnchor ?? this);
                    NoteAction();
                    break;
                default:
                    SetStatus($"action {action} is not valid in the Open Apps panel");
                    break;
            }
        }

        /// <summary>
        /// States, up front, whether this panel can do what a gesture asks - so the status
        /// line does not have to discover it from a failure afterwards.
        /// </summary>
        (bool Can, string Reason) CanPerform(PanelAction action)
        {
            // Gestures that do not control another window, such as the menu, need no window
            // manager.
            if (!ClickBindings.RequiresWindowControl(action)) return (true, "");
            if (!_caps.ServerAvailable) return (false, "no X11 connection - " + X11Windows.Status);
            if (!_caps.WindowManagerPresent)
                return (false, "no EWMH window manager is running, so no application can be told to activate, minimise or close another one");
            return action switch
            {
                PanelAction.ActivateWindow => _caps.CanActivate ? (true, "") : (false, "_NET_ACTIVE_WINDOW is not in _NET_SUPPORTED"),
                PanelAction.CloseWindow => _caps.CanClose ? (true, "") : (false, "_NET_CLOSE_WINDOW is not in _NET_SUPPORTED"),
                PanelAction.MaximiseWindow => _caps.CanMaximise ? (true, "") : (false, "_NET_WM_STATE with the maximise atoms is not in _NET_SUPPORTED"),
                PanelAction.MinimiseWindow or PanelAction.ToggleMinimise => _caps.CanMinimise ? (true, "") : (false, "minimising needs a window manager and there is none"),
                _ => (true, ""),
            };
        }

        void RefreshShortly()
        {
            // Runs a beat after the wm has processed the request, so the reported state
            // is the settled one. While a pointer button is held, wait it out.
            DispatcherTimer.RunOnce(() =>
            {
                // The panel may have been detached during the 220 ms wait.
                if (_closing) return;                 // window was closed while we waited: nothing to refresh
                // While a button is held the check reschedules itself every 220 ms, so the grid is
                // not rebuilt under a drag or press.
                if (_grid.PointerButtonsHeld) { RefreshShortly(); return; }
                Load();
            }, TimeSpan.FromMilliseconds(220));
        }

        private static string Describe(PanelAction a) => a switch
        {
            PanelAction.ActivateWindow => "activate",
            PanelAction.MinimiseWindow => "minimise",
            PanelAction.MaximiseWindow => "maximise",
            PanelAction.CloseWindow => "close",
            PanelAction.ToggleMinimise => "minimise/restore",
            PanelAction.ShowContextMenu => "menu",
            _ => a.ToString(),
        };

        void SetStatus(string text)
        {
            _status.Text = text;
            // The log carries the reason a window could not be acted on - otherwise the
            // status line is the only place that says so, and it is gone on the next refresh.
            Console.WriteLine("[openapps] " + text.Replace("\n", " | "));
        }

        /// <summary>What this panel can do with the current window manager, for tooltips and debugging.</summary>
        public string CapabilitySummary => _caps.Summary;

        /// <summary>Fired as the pointer enters/leaves a task's icon.</summary>
        public event Action<X11Window, Bitmap?, bool>? TaskHover;

        /// <summary>Routes "pin in place" from this panel's own task-button menu to whoever owns the live-preview tile.</summary>
        public event Action<X11Window>? PinPreviewRequested;

        /// <summary>Decides what the scroll wheel does while the pointer rests on a task; returns true when it handled the wheel. Null means unhandled.</summary>
        public Func<bool, bool>? TaskIconWheel { get; set; }
        void HookPreviewHover()
        {
            _grid.ItemHover += (item, entered) =>
            {
                if (item.Tag is not X11Window w) return;
                // Clears the hover only if the item leaving is the one recorded, in case the next
                // item's enter arrived first.
                if (entered) _hoverTask = item; else if (ReferenceEquals(_hoverTask, item)) _hoverTask = null;
                TaskHover?.Invoke(w, item.Icon, entered);
            };
            // Wheel over a task goes to TaskIconWheel. Ctrl still falls through to zoom.
            _grid.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
            {
                if (e.Handled || e.KeyModifiers.HasFlag(KeyModifiers.Control) || _hoverTask == null) return;
                if (TaskIconWheel != null && TaskIconWheel(e.Delta.Y > 0)) e.Handled = true;
            }, RoutingStrategies.Tunnel);
        }
        public event Action<bool>? MenuOpenChanged;

        void ShowTaskMenu(X11Window w, Control anchor)
        {
            IntPtr id = w.Id;
            string? exe = ExeOf(w);

            var menu = new ContextMenu();

            // ---- CymeRex-setting-only overrides ----
            bool top = X11WindowArrange.IsAbove(id);
            var topmostItem = new MenuItem { Header = Localizer.T("always_on_top"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = top, StaysOpenOnClick = true };
            ToolTip.SetTip(topmostItem, "Keeps this window above every other window. " + OverrideEscapeHint);
            // Keep the menu open while flipping Always on Top.
            topmostItem.Click += (_, e) => 
            { 
                // Click also reaches this item from its children, so only a click on the item
                // itself toggles.
                if (!ReferenceEquals(e.Source, topmostItem)) return; 
                top = !top; 
                SetTopmostOverride(w, top); 
                topmostItem.IsChecked = top; 
                SetStatus($"{w.Label}: always on top {(top ? "on" : "off")}"); 
            };

            var opacityMenu = new MenuItem { Header = Localizer.T("window_opacity") };
            double curOpacity = X11WindowArrange.GetOpacity(id) ?? 1.0;
            // Example: an opacity of 0.85 reads as 85. A window with no opacity set counts as 1.0,
            // which is 100.
            int curPct = (int)Math.Round(curOpacity * 100.0);

            var opLabel = new TextBlock { Text = curPct.ToString() + "%", Width = 35, VerticalAlignment = VerticalAlignment.Center };
            var opSlider = new Slider { Minimum = 10, Maximum = 100, Value = curPct, Width = 100, TickFrequency = 10, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
            opSlider.PropertyChanged += (_, e) => 
            { 
                // Other property changes on the slider are ignored.
                if (e.Property != RangeBase.ValueProperty) return; 
                // The slider snaps to steps of 10 between 10 and 100, so the opacity written is
                // 0.1 to 1.0.
                int v = (int)opSlider.Value; 
                opLabel.Text = v.ToString() + "%"; 
                SetOpacityOverride(w, v / 100.0); 
            };
            var opRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(5, 2, 5, 2), Children = { opSlider, opLabel } };
            opacityMenu.Items.Add(new MenuItem { Header = opRow, StaysOpenOnClick = true });

            // ---- the panel's own list/window operations --------
            
            bool attached = _attached.Any(a => a.id == id);
            var attachItem = new MenuItem { Header = attached ? "Unattach from Floater" : "Attach to Floater (bottom-right)" };
            attachItem.Click += (_, e) =>
            {
                if (!ReferenceEquals(e.Source, attachItem)) return;
                if (attached)
                {
                    // Scanned from the end so RemoveAt does not shift an index still to be
                    // visited.
                    for (int i = _attached.Count - 1; i >= 0; i--)
                        if (_attached[i].id == id)
                        {
                            X11WindowArrange.SetOpacity(id, _attached[i].origOpacity);
                            _attachedOpacity.Remove(id);
                            _attached.RemoveAt(i);
                            break;
                        }
                    SetStatus($"{w.Label}: unattached from the floater");
                }
                else
                {
                    // The window's own opacity is stored so that unattaching can put it back.
                    _attached.Add((id, X11WindowArrange.GetOpacity(id)));
                    SetStatus($"{w.Label}: attached to the floater");
                }
                SyncAttached();
            };

            // Per-item flash stop, only shown on a window that is actually flashing.
            MenuItem? stopFlashItem = null;
            if (X11WindowArrange.DemandsAttention(id))
            {
                stopFlashItem = new MenuItem { Header = Localizer.T("stop_flashing") };
                stopFlashItem.Click += (_, e) => { if (ReferenceEquals(e.Source, stopFlashItem)) { X11WindowArrange.StopDemandingAttention(id); SetStatus($"{w.Label}: stopped flashing"); } };
            }

            bool isFileManager = FileManagers.Contains(ProgramOf(w)) || FileManagers.Contains(w.WmInstance) || FileManagers.Contains(w.WmClass);
            // File managers are never reported as already pinned, because their entry depends on a
            // folder rather than the executable.
            bool already = exe != null && !isFileManager && UserAppsSource.IsPinned(exe);
            var addItem = new MenuItem { Header = already ? "✓ Already in User Apps" : Localizer.T("add_to_user_panel"), IsEnabled = !already };
            addItem.Click += (_, e) => { if (!ReferenceEquals(e.Source, addItem)) return; if (exe == null) { SetStatus($"{w.Label}: could not tell which program owns this window - nothing added"); return; } if (isFileManager) { SetStatus($"{w.Label}: could not determine the folder this window shows - nothing added"); return; } bool ok = UserAppsSource.Pin(exe); if (ok) Behaviour.NewItemPrompts.NotifyPinned(exe); SetStatus(ok ? "added " + Path.GetFileName(exe) + " to User Apps" : Path.GetFileName(exe) + " is already in User Apps"); };
            var excludeItem = new MenuItem { Header = "Exclude from User Apps" };
            excludeItem.Click += (_, e) => { if (!ReferenceEquals(e.Source, excludeItem)) return; if (exe == null) return; Behaviour.NewItemPrompts.ExcludeApp(exe); SetStatus($"{Path.GetFileName(exe)} will not be offered for User Apps again"); };
            var terminalItem = new MenuItem { Header = "Open Terminal Here" };
            terminalItem.Click += (_, e) =>
            {
                if (!ReferenceEquals(e.Source, terminalItem)) return;
                var r = AppLauncher.OpenTerminal(WorkingDirectoryOf(w, exe));
                SetStatus(r.Ok ? r.Message : "FAILED: " + r.Message);
                if (r.Ok && r.Pid > 0) BringToFrontShortly(r.Pid);
            };

            // While the menu is open the live refresh pauses; once it closes, the attached
            // windows are put back in place.
            menu.Opened += (_, _) => { _taskMenuOpen = true; MenuOpenChanged?.Invoke(true); };
            menu.Closed += (_, _) =>
            {
                _taskMenuOpen = false;
                MenuOpenChanged?.Invoke(false);
                // Posted at Background priority, so the attached windows are moved only after the
                // menu has finished closing.
                Dispatcher.UIThread.Post(SyncAttached, DispatcherPriority.Background);
            };

            if (FeatureGate.IsAvailable(Feature.LivePreviewPanel))
            {
                var pinPreviewItem = new MenuItem { Header = "📌 " + Localizer.T("pin_preview") };
                ToolTip.SetTip(pinPreviewItem, "Pins this window's live preview into its own floating window that stays on screen. Drag it to move it; its ✕ closes it. Same as the preview's own right-click → Pin in Place, without having to reach the preview panel.");
                pinPreviewItem.Click += (_, e) =>
                {
                    if (!ReferenceEquals(e.Source, pinPreviewItem)) return;
                    PinPreviewRequested?.Invoke(w);
                };
                menu.Items.Add(pinPreviewItem);
                menu.Items.Add(new Separator());
            }

            menu.Items.Add(topmostItem);
            menu.Items.Add(opacityMenu);
            // The undo has to live on the menu itself.
            if (HasActiveWindowOverrides)
            {
                var undoItem = new MenuItem { Header = "↩ Undo Topmost / Opacity on ALL windows", StaysOpenOnClick = true };
                undoItem.Click += (_, e) => { if (!ReferenceEquals(e.Source, undoItem)) return; RestoreAllWindowOverrides(); top = false; topmostItem.IsChecked = false; };
                menu.Items.Add(undoItem);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(attachItem);
            if (stopFlashItem != null) { menu.Items.Add(new Separator()); menu.Items.Add(stopFlashItem); }
            menu.Items.Add(new Separator());
            menu.Items.Add(addItem);
            menu.Items.Add(excludeItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(terminalItem);
            if (FeatureGate.IsAvailable(Feature.LivePreviewPanel) && LivePreviewEligible(w))
            {
                menu.Items.Add(new Separator());
                bool livePreviewInPanel = !_livePreviewExcluded.Contains(id);
                var liveItemRow = new MenuItem { Header = "Live Preview", ToggleType = MenuItemToggleType.CheckBox, IsChecked = livePreviewInPanel };
                ToolTip.SetTip(liveItemRow, "Show this window's actual current content (the photo/video on screen) as its task icon instead of the app's generic icon.");
                liveItemRow.Click += (_, e) =>
                {
                    if (!ReferenceEquals(e.Source, liveItemRow)) return;
                    livePreviewInPanel = !livePreviewInPanel;
                    liveItemRow.IsChecked = livePreviewInPanel;
                    if (livePreviewInPanel) _livePreviewExcluded.Remove(id); else _livePreviewExcluded.Add(id);
                    // Clearing the signature forces a full rebuild, so the icon switches between
                    // live and normal at once.
                    _lastSignature = null; Load();
                };
                menu.Items.Add(liveItemRow);
            }
            // Opening is posted to the UI thread, and a failure to open is shown on the status
            // line.
            Dispatcher.UIThread.Post(() => { try { menu.Open(anchor); } catch (Exception ex) { SetStatus("menu: " + ex.Message); } });
        }

        /// <summary>
        /// The working directory a new terminal from this window's own menu should start in:
        /// the program's own cwd when it can be read, else where its binary lives.
        /// </summary>
        static string? WorkingDirectoryOf(X11Window w, string? exe)
        {
            if (w.Pid > 0)
            {
                try
                {
                    // /proc/<pid>/cwd is a symlink to the process's current directory. It is
                    // unreadable for other users' processes, which ends up in the catch.
                    var target = Directory.ResolveLinkTarget($"/proc/{w.Pid}/cwd", returnFinalTarget: false);
                    if (target != null && Directory.Exists(target.FullName)) return target.FullName;
                }
                catch { /* no permission or not resolvable, fall through to the binary's own folder */ }
            }
            if (!string.IsNullOrEmpty(exe))
                return Directory.Exists(exe) ? exe : Path.GetDirectoryName(exe);
            return null;
        }

        /// <summary>
        /// Brings a just-launched terminal to the front once its window exists.
        /// </summary>
        static void BringToFrontShortly(int pid)
        {
            DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    // The first client window owned by the new pid is activated. If none exists
                    // yet after 600 ms, nothing is raised.
                    var (id, _, _, _) = X11Behaviour.ClientWindows().FirstOrDefault(c => c.Pid == pid);
                    if (id != IntPtr.Zero) X11Windows.Activate(id);
                }
                catch { /* nothing to raise: the launch itself already succeeded */ }
            }, TimeSpan.FromMilliseconds(600));
        }

        // ---------------------------------------------------------------- Attach to Floater

        /// <summary>
        /// Supplied by the main window: returns the floater's screen rect, its opacity and
        /// whether it is shown, or null when it is not available.
        /// </summary>
        public static Func<(PixelRect rect, double opacity, bool shown)?>? FloaterOnScreen { get; set; }

        sealed class WindowOverride
        {
            public IntPtr Id;
            public string Title = "";
            public bool? Topmost;       // true = forced on top, null = not overridden
            public double? Opacity;      // 0.10..1.0 = overridden, null = not overridden
            public bool OrigTopmost;     // real state at override time, for Restore
            public double? OrigOpacity;
            public bool HasOverride => Topmost != null || Opacity != null;
        }
        /// <summary>
        /// Windows attached to the floater: kept at its bottom-right corner and faded with
        /// its own opacity; minimised while the floater is hidden.
        /// </summary>
        static readonly List<(IntPtr id, double? origOpacity)> _attached = new();
        static readonly Dictionary<IntPtr, double> _attachedOpacity = new();   // last opacity applied per window

        static bool _attachedHidden;
        static DispatcherTimer? _overrideTimer;
        static bool _exitHooked;

        /// <summary>Moves each attached window to the floater's bottom-right corner, kept on its monitor, matching the floater's opacity.</summary>
        public static void SyncAttached()
        {
            if (_attached.Count == 0) return;
            try
            {
                var fl = FloaterOnScreen?.Invoke();
                if (fl == null) return;
                var present = X11Behaviour.ClientWindows().Select(c => c.Win).ToHashSet();
                for (int i = _attached.Count - 1; i >= 0; i--)
                {
                    var (id, origOpacity) = _attached[i];
                    // An attached window that no longer exists is dropped from both lists.
                    if (!present.Contains(id)) { _attached.RemoveAt(i); _attachedOpacity.Remove(id); continue; }
                    if (!fl.Value.shown) { // the floater was just hidden: minimise the window once
                        // _attachedHidden is updated only after the loop. Each attached window is
                        // therefore minimised once per hide of the floater, not on every sync
                        // while it stays hidden.
                        if (!_attachedHidden) X11Windows.Minimise(id);
                    }
                    else
                    {
                        // The window's top-left goes at the floater's bottom-right corner, then is
                        // pulled back inside the monitor the floater's top-left is on. Example:
                        // floater right at 1900, frame 300 wide, monitor right 1920, so x becomes
                        // 1620.
                        int x = fl.Value.rect.Right, y = fl.Value.rect.Bottom;
                        var f = X11WindowArrange.FrameRect(id);
                        if (f is { } fr)
                        {
                            var mon = X11Behaviour.MonitorAt(fl.Value.rect.X, fl.Value.rect.Y).Bounds;
                            if (x + fr.Width > mon.Right) x = mon.Right - fr.Width;
                            if (x < mon.X) x = mon.X;
                            if (y + fr.Height > mon.Bottom) y = mon.Bottom - fr.Height;
                            if (y < mon.Y) y = mon.Y;
                        }
                        X11WindowArrange.MoveTo(id, x, y, true);
                        double op = Math.Clamp(fl.Value.opacity, 0.0, 1.0);
                        // Opacity is written only when it moved by more than 0.001 since the last
                        // write, so repeated syncs do not resend an unchanged value.
                        if (!_attachedOpacity.TryGetValue(id, out var previous) || Math.Abs(previous - op) > 0.001)
                        {
                            X11WindowArrange.SetOpacity(id, op);
                            _attachedOpacity[id] = op;
                        }
                    }
                }
                // Records the floater's visibility for the next sync, so a minimise happens only
                // on the shown-to-hidden change.
                _attachedHidden = !fl.Value.shown;
            }
            catch (Exception ex) { Console.WriteLine("[openapps] attach sync failed: " + ex.Message); }
        }

        static readonly Dictionary<IntPtr, WindowOverride> _overrides = new(); // overrides currently in effect, keyed by X window id -- always reversible, never persisted

        public static bool HasActiveWindowOverrides => _overrides.Count > 0;

        static WindowOverride GetOrCreateOverride(X11Window w)
        {
            if (_overrides.TryGetValue(w.Id, out var o)) return o;
            // The original state is captured only when the record is first created. Later toggles
            // reuse it, so Restore returns to the state before the first override, not the one
            // before the last.
            o = new WindowOverride { Id = w.Id, Title = w.Label, OrigTopmost = X11WindowArrange.IsAbove(w.Id), OrigOpacity = X11WindowArrange.GetOpacity(w.Id) };
            _overrides[w.Id] = o;
            if (!_exitHooked)
            {
                _exitHooked = true;
                // Hooked once per process, so overrides are undone on exit. Exceptions are
                // swallowed because the process is shutting down anyway.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { RestoreAllWindowOverrides(toast: false); } catch { } };
            }
            return o;
        }
        /// <summary>
        /// Removes the record once neither override is set, then starts or stops the watchdog to
        /// match.
        /// </summary>
        static void PruneOverrideIfEmpty(WindowOverride o) { if (!o.HasOverride) _overrides.Remove(o.Id); EnsureOverrideTimerState(); }

        static void EnsureOverrideTimerState()
        {
            if (_overrides.Count > 0)
            {
                if (_overrideTimer == null)
                {
                    // Background priority keeps the reassert tick behind input and layout work.
                    _overrideTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
                    _overrideTimer.Tick += (_, _) => ReassertWindowOverrides();
                }
                if (!_overrideTimer.IsEnabled) _overrideTimer.Start();
            }
            else _overrideTimer?.Stop();
        }

        static void SetTopmostOverride(X11Window w, bool topmost)
        {
            var o = GetOrCreateOverride(w);
            o.Topmost = topmost ? true : (bool?)null;
            // Unticking a window that was already above before any override was made leaves it
            // above. OrigTopmost is the state captured when the override record was first created.
            X11WindowArrange.SetAbove(w.Id, topmost || o.OrigTopmost);
            // The 150 ms delay lets the window manager restack the window before CymeRex checks
            // whether it is covered.
            if (topmost) DispatcherTimer.RunOnce(KeepCymeRexAbove, TimeSpan.FromMilliseconds(150)); // let the window manager settle first
            Console.WriteLine($"[openapps] override topmost={topmost} 0x{w.Id.ToInt64():x} ({w.Label})");
            NotifyOverrideRisk(o); PruneOverrideIfEmpty(o);
        }

        static void SetOpacityOverride(X11Window w, double opacity)
        {
            var o = GetOrCreateOverride(w);
            bool restoreToNormal = opacity >= 0.999;
            // A slider at 100% counts as an override only when the window had its own opacity
            // below 1. Example: original null, slider 100 gives Opacity null and clears the
            // property. Original 0.8, slider 100 keeps Opacity 1.0, so Undo still puts 0.8 back.
            o.Opacity = restoreToNormal ? (o.OrigOpacity >= 0.999 || o.OrigOpacity == null ? (double?)null : opacity) : opacity;
            // Clearing the property, rather than writing 1.0, happens only when the window had no
            // opacity of its own. In every other case the slider value is written as it stands.
            X11WindowArrange.SetOpacity(w.Id, restoreToNormal && o.OrigOpacity == null ? (double?)null : opacity);
            NotifyOverrideRisk(o); PruneOverrideIfEmpty(o);
        }

        static void NotifyOverrideRisk(WindowOverride o)
        {
            // Clearing the last message means turning on top off and on again shows the toast
            // afresh.
            if (o.Topmost != true) { _lastOverrideRiskMsg = null; return; }
            string t = string.IsNullOrEmpty(o.Title) ? "This window" : o.Title;
            // Long titles are cut to 40 characters: 37 of the title plus "...".
            if (t.Length > 40) t = t[..37] + "...";
            var bits = new List<string> { "stays above every other window" };
            if (o.Opacity is { } op && op < 0.999) bits.Add($"is {(int)Math.Round(op * 100)}% opaque");
            string msg = "\"" + t + "\" " + string.Join(", ", bits) + ".\n" + "It will cover everything, including full-screen apps.\n\n" + "Ways out, any time:\n" + "• Ctrl+Right-Click its Open Apps tile → untick it, or ↩ Undo on ALL windows";
            long now = Environment.TickCount64;
            // The same message within 3000 ms is not shown again, so repeated toggles do not stack
            // toasts.
            if (msg == _lastOverrideRiskMsg && now - _lastOverrideRiskTick < 3000) return;
            _lastOverrideRiskMsg = msg; _lastOverrideRiskTick = now;
            LayoutToast.Show("Always on Top On", msg, 3000);
        }

        const string OverrideEscapeHint = "Ctrl+Right-Click its Open Apps icon → ↩ Undo puts every window back at once.";

        public static Func<IntPtr>? SurfaceXid { get; set; }

        /// <summary>Re-raise CymeRex over any override window that has drifted above it. Only acts when an override window is genuinely stacked above our surface.</summary>
        static void KeepCymeRexAbove()
        {
            try
            {
                // Without a known surface id there is nothing to raise.
                var ourXid = SurfaceXid?.Invoke() ?? IntPtr.Zero;
                if (ourXid == IntPtr.Zero) return;
                foreach (var o in _overrides.Values)
                    if (o.Topmost == true && X11Behaviour.IsStackedAbove(o.Id, ourXid))
                    { X11WindowArrange.Raise(ourXid); break; }
            }
            catch { /* swallowed */ }
        }

        /// <summary>Periodic watchdog: the window manager can reset a window's above state or opacity; both are re-asserted only while an override is actually active.</summary>
        static void ReassertWindowOverrides()
        {
            // Stops the timer when there is nothing left to reassert.
            if (_overrides.Count == 0) { EnsureOverrideTimerState(); return; }
            KeepCymeRexAbove();
            HashSet<IntPtr> present;
            try { present = X11Behaviour.ClientWindows().Select(c => c.Win).ToHashSet(); }
            catch { return; }
            foreach (var o in _overrides.Values.ToList())
            {
                // Overrides for windows that have closed are dropped here. Once none remain, the
                // timer stops itself.
                if (!present.Contains(o.Id)) { _overrides.Remove(o.Id); continue; }
                try
                {
                    // The window manager may have cleared the above state, so it is set again
                    // while the override stands.
                    if (o.Topmost == true && !X11WindowArrange.IsAbove(o.Id)) X11WindowArrange.SetAbove(o.Id, true);
                    if (o.Opacity is { } intended)
                    {
                        var cur = X11WindowArrange.GetOpacity(o.Id);
                        // A tolerance of 0.005 stops tiny differences in the read-back value from
                        // causing a write on every 400 ms tick.
                        if (cur == null || Math.Abs(cur.Value - intended) > 0.005)
                            X11WindowArrange.SetOpacity(o.Id, intended);
                    }
                }
                catch { /* swallowed */ }
            }
            EnsureOverrideTimerState();
        }

        /// <summary>Put every overridden window back exactly as it was (both overrides).</summary>
        public static int RestoreAllWindowOverrides(bool toast = true)
        {
            int restored = 0;
            foreach (var o in _overrides.Values.ToList())
            {
                // The entry is removed before restoring, so a restore that throws still leaves no
                // override behind.
                _overrides.Remove(o.Id);
                try { if (o.Topmost != null) X11WindowArrange.SetAbove(o.Id, o.OrigTopmost); if (o.Opacity != null) X11WindowArrange.SetOpacity(o.Id, o.OrigOpacity); restored++; }
                catch { /* swallowed */ }
            }
            EnsureOverrideTimerState(); Console.WriteLine($"[openapps] override restore-all: {restored} window(s) put back"); if (toast) LayoutToast.Show("Undo Topmost / Click-Through", restored == 0 ? "No windows had CymeRex overrides active." : $"Restored {restored} window(s): Always on Top and Opacity are back to normal.", 3000);
            return restored;
        }
    }
}
