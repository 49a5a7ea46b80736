using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldeDor.Behaviour;
using ZaldeDor.Bindings;
using ZaldeDor.Clipboard;
using ZaldeDor.Info;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Surface
{
    public partial class CymeRexSurface : Window, ZaldeDor.Layouts.ILayoutSurface
    {
        public double HoverBuffer { get; set; } = 10;

        private readonly DispatcherTimer _rgbTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
        private void BringPanelToFront(PanelHost host)
        {
            // With overlap off, z-order is left alone.
            if (!S.AllowPanelOverlap) return;
            // Removed panels and the panel being raised are dropped first, so the list holds no
            // stale or duplicate entries before the host goes to the top.
            _zOrder.RemoveAll(p => ReferenceEquals(p, host) || !_panels.Contains(p));
            _zOrder.Add(host);
            for (int i = 0; i < _zOrder.Count; i++)
                _zOrder[i].Container.ZIndex = Math.Min(11 + i, 39);
        }

        // -- input visualizer --------------------------------------------
        // It is a panel like any other. show adds it, or unhides it when
        // it was hidden; false removes it.

        private void ToggleInputVisualizer(bool show)
        {
            var host = _panels.FirstOrDefault(p => p.Type == "InputViz");
            if (!show)
            {
                if (host != null) DeletePanel(host.Name);
                return;
            }
            // Adding shows the new panel, so nothing else is needed on that path.
            if (host == null) { AddPanel("InputViz"); return; }
            if (host.Hidden) Unhide(host);
        }
        private readonly List<PanelHost> _zOrder = new();
        private readonly List<PanelHost> _panels = new();
        private readonly DispatcherTimer _autoHide = new() { Interval = TimeSpan.FromMilliseconds(80) };

        // Dwell clock for the floater: it opens once the pointer has rested
        // over it for a short delay, not the instant it arrives.
        private readonly DispatcherTimer _dwell = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private ZaldeDor.Platform.X11RawKeys _rawKeys = new();

        private ZaldeDor.Platform.X11Hotkey _summonHotkey = new();
        private DateTime _lastAction = DateTime.MinValue;
        private DateTime _lastSummon = DateTime.MinValue;

        // -- layout features ---------------------------------------------

        private readonly ZaldeDor.Settings.PanelLayout _layout = ZaldeDor.Settings.PanelLayout.Load();
        private readonly HashSet<PanelHost> _fitReady = new();
        private readonly DispatcherTimer _filesHide = new() { Interval = TimeSpan.FromMilliseconds(180) };

        // -- idle wake-up -------------------------------------------------
        private DateTime _lastAwake = DateTime.MinValue;
        private DateTime _rawWatchStarted = DateTime.MinValue;

        // -- raw-input based summon triggers -----------------------------

        private readonly HashSet<string> _heldModifiers = new(StringComparer.Ordinal);
        private DateTime _lastLeftCtrlTap = DateTime.MinValue;
        private readonly List<ZaldeDor.Panels.PinnedPreviewWindow> _pinnedPreviews = new();
        private DateTime _lastSummonGesture = DateTime.MinValue;
        private readonly Dictionary<string, ZaldeDor.Settings.PanelGeometry> _parkedPanels = new();

        internal bool LockedOpen { get; set; }

        // -- dormancy -----------------------------------------------------
        // "Nothing but the floating dot." While dormant only the dot takes
        // input; clicking the dot wakes everything exactly as it was.
        internal bool Dormant
        {
            get => _dormant;
            set
            {
                _dormant = value;
                if (value)
                {
                    foreach (var p in _panels) p.IsVisible = false;
                    ZaldeDor.Panels.FloaterAnchor.SetVisible(false);
                    _floater.IsVisible = true;
                    // Marked as revealed so the existing click path on the dot runs its wake
                    // handling instead of a first reveal.
                    _revealed = true;     // so a click on the dot reveals
                    // The input shape is reapplied so only the dot keeps taking clicks while the
                    // hidden panels let them through.
                    ApplyInputShape();
                    Console.WriteLine("[surface] dormant - dot only, click it to wake");
                }
                else Reveal();
            }
        }

        public CymeRexSurface()
            : this(ZaldeDor.Settings.AppSettings.Current.Clicks) { }
        public CymeRexSurface(ClickBindings bindings)
        {
            // Must be set before InitializeComponent, which can already read the bindings.
            _bindings = bindings;   // before InitializeComponent
            InitializeComponent();
            _canvas = this.FindControl<Canvas>("MainCanvas")!;
            _floater = this.FindControl<Border>("Floater")!;
            Opened += OnOpened;
            // Teardown releases timers, the static event subscription and the platform hooks, so a
            // closed surface leaves no handlers pointing at it.
            Closed += (_, _) =>
            {
                _autoHide.Stop();
                _dwell.Stop();
                AppSettings.Changed -= OnSummonSettingChanged;
                _behaviours?.Dispose();
                X11RawKeys.RawInput -= OnRawInputForSummon;
                GlobalShortcuts.Stop();
                WindowStats.Stop();
                _rawKeys.Dispose();
                _summonHotkey.Dispose();
                X11InputShape.Shutdown();
                X11Pointer.Shutdown();
                LanPresence.Stop();
                ShutdownPreviews();
                ShutdownFloaterAnchors();
                ZaldeDor.Platform.X11PixelGrab.Shutdown();
                ZaldeDor.Platform.X11WindowArrange.Shutdown();
            };
            _floater.PointerEntered += (_, _) =>
            {
                Console.WriteLine("[surface] pointer ENTERED the floater");
                _dwell.Start();     // reveal once it has been here a while
            };
            _floater.PointerExited += (_, _) =>
            {
                Console.WriteLine("[surface] pointer left the floater");
                _dwell.Stop();      // it did not stay - change nothing
            };
            _dwell.Tick += (_, _) =>
            {
                // One-shot: stopped on the first tick so it fires once per entry.
                _dwell.Stop();
                // When already revealed the dwell does nothing, so hovering an open dot does not
                // reveal again.
                if (!_revealed) RevealInPlace();
            };
            _floater.PointerPressed += OnFloaterPressed;
            _floater.PointerMoved += OnFloaterMoved;
            _floater.PointerReleased += OnFloaterReleased;

            _autoHide.Tick += (_, _) => AutoHideTick();
            InitAppearance();
            CreateLayoutFeatures();
            InitFloaterAnchors();
            SurfaceActions.Register(this, () => _revealed);
            try { InputVisualizerHotkeys.Start(); }
            catch (Exception ex) { Console.WriteLine($"[inputviz] hotkeys not started: {ex.Message}"); }
            _floaterMenu = FloaterMenu.Build(this);
            Info.MenuOrganizer.Attach(_floaterMenu);
            Info.MenuFlow.PrepareRoot(_floaterMenu);
            // Keep the dot from hiding under a menu you have open.
            _floaterMenu.Opened += (_, _) => { _menuOpen = true; _lastAction = DateTime.UtcNow; };
            _floaterMenu.Closed += (_, _) => { _menuOpen = false; _lastAction = DateTime.UtcNow; };
        }

        private void OnOpened(object? sender, EventArgs e)
        {
            X11Pointer.Initialise();
            // Clipboard history as early as possible, or it only starts
            // recording once its panel has been opened.
            if (FeatureGate.IsAvailable(Feature.ClipboardHistory))
            {
                var cb = Clipboard;
                if (cb != null)
                {
                    ClipboardHistory.Instance.Max = AppSettings.Current.ClipboardHistoryMax;
                    ClipboardHistory.Instance.Start(cb);
                }
            }
            // Cover the primary monitor's working area - the part not
            // taken by taskbars and panels - so the CymeRex content
            // shares the same visible boundaries as the rest of the
            // desktop.
            //
            // Window position/size live in Avalonia's DIP space
            // (physical pixels divided by the output scale), so the
            // monitor's physical WorkingArea is converted back using
            // its Scaling.
            var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            if (screen != null)
            {
                var wa = screen.WorkingArea;
                // A zero or negative scaling would divide badly, so 1.0 is used instead. Example:
                // a 3840-wide area at 2.0 gives a window width of 1920.
                double scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
                Position = wa.Position;
                Width = wa.Width / scale;
                Height = wa.Height / scale;
            }

            BuildPanels();
            WindowStats.Start();
            ApplyAllSettings();
            // Device discovery, independent of features.
            try { LanPresence.Start(); }
            catch (Exception ex) { Console.WriteLine($"[net] presence not started: {ex.Message}"); }

            // The floater stays hidden until placed at the pointer; showing it first would flash
            // it at its old position.
            _floater.IsVisible = false;     // start hidden; wait at the pointer
            PlaceFloaterAtPointer();        // appear where the mouse is
            _floater.IsVisible = true;
            _autoHide.Start();
            // The input shape is applied after the panels and floater exist, so the pass-through
            // region matches what is on screen.
            ApplyInputShape();
            WatchSummonKey();
            // The custom shortcuts of Settings > Keybinds run their actions from here on.
            GlobalShortcuts.Start();
            Console.WriteLine(
                $"[surface] {_panels.Count} panels on one canvas, " +
                $"floater {_floater.Width:0}x{_floater.Height:0}, " +
                $"buffer {HoverBuffer:0}px");
            Console.WriteLine(
                $"[surface] click-through: {X11InputShape.Status}");
            if (!X11InputShape.IsAvailable)
                Console.WriteLine(
                    "[surface] WARNING: without the SHAPE extension this " +
                    "fullscreen overlay will swallow every click on the " +
                    "desktop.");

            // The behaviour pool. Its hooks point back at surface actions
            // that already exist, so this changes no state of its own.
            try
            {
                _behaviours = new SurfaceBehaviours(this, _canvas, _floater,
                    () => _revealed, () => LockedOpen, () => Dormant,
                    () =>
                    {
                        PlaceFloaterAtPointer();
                        Reveal();
                    },
                    () => Dismiss(),
                    _ =>
                    {
                        // Tags changed - refresh user lists so their
                        // filters apply without another toggle.
                        foreach (var p in _panels)
                            if (p.Content is UserAppsContent u) u.Refresh();
                    },
                    (l, t) => ClampFloater(l, t, isSummon: true));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[behaviour] not started: {ex.Message}");
            }

            // Self-repair: the summon key watcher does not warn when it goes
            // away, so it is watched and re-installed when it falls quiet.
            SelfRepair.Watch("summon key watcher", SummonWatchHealthy,
                RestartSummonWatch,
                "CymeRex's input watcher had gone quiet — re-installed.");

            // Below the windows the start opens (the licence dialog) and their activation, so
            // the panel's keyboard is not taken back by them.
            if (StartPanel is { } start)
                Dispatcher.UIThread.Post(() => SurfaceStartPanel(start), DispatcherPriority.ApplicationIdle);
        }

        private void BuildPanels()
        {
            // Three primary panels: User Apps, Open Apps and Files.
            Add("User Apps", "User",  AnchorEdge.UserBelowLeft,   200, 200);
            Add("Open Apps", "Oapps", AnchorEdge.OappsRight,       240, 280);
            Add("Files",     "Files", AnchorEdge.FilesBelowRight, 240, 240);
            // The Notepad, unless the user removed it.
            if (!_layout.NotepadRemoved)
                Add("Notepad", "Notepad", AnchorEdge.NotepadAboveLeft, 200, 200);

            // Restore panels the user added before; parked ones are kept
            // aside instead.
            var paid = ParkedAtLoad();
            foreach (var (name, g) in _layout.Panels.ToList())
            {
                // Skipped so a saved entry never adds a second panel with a name already built,
                // the default ones included.
                if (_panels.Any(p => p.Name == name)) continue;
                // Entries without a type cannot be built, so they are skipped rather than
                // rejected.
                if (string.IsNullOrEmpty(g.Type)) continue;
                // Parked panels keep their saved geometry in memory without being created.
                if (paid.Contains(name)) { _parkedPanels[name] = g; Console.WriteLine($"[tier] parked panel '{name}' ({g.Type}) - free tier"); continue; }
                var host = Add(name, g.Type, AnchorEdge.Custom,
                    DefaultSize(g.Type).W, DefaultSize(g.Type).H);
                // A User Apps panel with a saved list loads that list.
                if (g.Type == "User" && PanelLoader.HasSavedList(name))
                    if (host.Content is UserAppsContent ua) ua.UseLoadedList(name);
            }

            // Must be set before geometries are restored, so the restored panels see the saved
            // lock state.
            PanelHost.PositionsLocked = _layout.PositionsLocked;
            int restored = 0;
            foreach (var p in _panels)
                if (RestoreGeometry(p, _layout)) restored++;

            // A hand-placed Open Apps panel switches the custom-position
            // setting on.
            var primary = PrimaryOapps;
            // The setting is only switched on, never off, and saved only when it changes.
            if (primary != null && primary.Anchor == AnchorEdge.Custom
                && !AppSettings.Current.OappsPanelUseCustomPosition)
            {
                AppSettings.Current.OappsPanelUseCustomPosition = true;
                AppSettings.Current.Save();
            }

            if (restored > 0)
                Console.WriteLine($"[surface] restored {restored} saved panel position(s) from {ZaldeDor.Settings.PanelLayout.DefaultPath()}");

        }
        private static (double W, double H) DefaultSize(string type) =>
            type switch
            {
                "Oapps" => (240, 280),
                "Files" => (240, 240),
                "Volume" => (250, 280),
                "Magnifier" => (320, 240),
                "InputViz" => (360, 420),
                "Messenger" => (160, 140),
                "WhoIsOnline" => (140, 120),
                _ => (200, 200),
            };

        // -- hover visualiser ----------------------------------------------
        // A rectangle marks the buffered hover area around the floater and
        // everything open, shown only when the setting asks for it.

        /// <summary>
        /// The rectangle that contains the visible floater, every visible
        /// panel, the preview and the anchored rectangles, in canvas
        /// coordinates.
        /// </summary>
        private Rect EncompassingRect()
        {
            Rect? acc = null;
            if (_floater.IsVisible)
                Acc(new Rect(Canvas.GetLeft(_floater), Canvas.GetTop(_floater),
                    _floater.Width, _floater.Height));
            foreach (var p in _panels.Where(p => p.IsVisible))
                Acc(p.Bounds);
            if (PreviewBounds is { } pv) Acc(pv);
            foreach (var r in AnchoredRects()) Acc(r);
            // With nothing visible the result is an empty rect, which the visualiser treats as
            // nothing to show.
            return acc ?? new Rect();

            void Acc(Rect r) => acc = acc is { } a ? a.Union(r) : r;
        }

        private void UpdateHoverVisualizer()
        {
            if (_hoverVisualizer is null) return;
            if (!S.VisualizeHoverBuffer || !_floater.IsVisible)
            {
                _hoverVisualizer.IsVisible = false;
                return;
            }
            Rect bounds = EncompassingRect();
            // An empty area hides the marker instead of drawing only the buffer around a point.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                _hoverVisualizer.IsVisible = false;
                return;
            }
            bounds = bounds.Inflate(HoverBuffer);
            Canvas.SetLeft(_hoverVisualizer, bounds.X);
            Canvas.SetTop(_hoverVisualizer, bounds.Y);
            // Clamped at zero because a negative width or height would be invalid on the control.
            _hoverVisualizer.Width = Math.Max(0, bounds.Width);
            _hoverVisualizer.Height = Math.Max(0, bounds.Height);
            _hoverVisualizer.IsVisible = true;
        }

        /// <summary>
        /// Move the floater from the position asked for to one where the
        /// floater and its panels fit on the display. A footprint wider or
        /// taller than the display is kept by the floater alone.
        /// </summary>
        private (double L, double T) ClampFloater(double wantL, double wantT, bool isSummon)
        {
            // With clamping switched off the asked position is returned untouched, even off
            // screen.
            if (!S.SummonClampEnabled) return (wantL, wantT);
            double fw = _floater.Width, fh = _floater.Height;
            // Before first layout the floater may have no width, so the configured dot size stands
            // in for the clamp.
            if (double.IsNaN(fw) || fw <= 0) fw = S.DotSize;
            if (double.IsNaN(fh) || fh <= 0) fh = S.DotSize;

            // The footprint relative to the floater, the dot itself included.
            double minRelX = 0, maxRelX = fw, minRelY = 0, maxRelY = fh;
            foreach (var p in _panels)
            {
                // Hidden panels never count; during a summon, panels not yet made visible still
                // count, since they are about to appear around the dot.
                if (p.Hidden) continue;             // hidden panels don't count
                if (!isSummon && !p.IsVisible) continue;
                double w = p.Container.Width, ph = p.Container.Height;
                // Panels with no measured size yet are skipped so NaN never reaches the min/max
                // and poisons the footprint.
                if (double.IsNaN(w) || double.IsNaN(ph) || w <= 0 || ph <= 0) continue;
                var off = p.OffsetFromFloater(fw, fh);
                if (double.IsNaN(off.X) || double.IsNaN(off.Y)) continue;
                minRelX = Math.Min(minRelX, off.X);
                maxRelX = Math.Max(maxRelX, off.X + w);
                minRelY = Math.Min(minRelY, off.Y);
                maxRelY = Math.Max(maxRelY, off.Y + ph);
            }

            var (wox, woy) = WindowOrigin();
            double ws = PixelScale;
            // The screen is chosen by the floater's centre in screen pixels, so a dot straddling
            // two monitors is kept on the one holding most of it.
            var pt = new Avalonia.PixelPoint(wox + (int)((wantL + fw / 2) * ws), woy + (int)((wantT + fh / 2) * ws));
            var scr = Screens.ScreenFromPoint(pt) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
            if (scr is null) return (wantL, wantT);

            var wa = scr.WorkingArea;  // physical pixels
            // The working area is in screen pixels and the floater in window coordinates, so the
            // window origin is subtracted and the result divided by the scaling to compare both
            // in one space.
            double minL = (wa.X - wox) / ws, minT = (wa.Y - woy) / ws;
            double maxR = (wa.Right - wox) / ws, maxB = (wa.Bottom - woy) / ws;

            // If the whole footprint fits horizontally, the floater's left edge is clamped so
            // every panel stays on screen; otherwise only the dot itself is kept inside. Example:
            // working area 0..1920, footprint from -200 to +260 relative to the floater, so left
            // is clamped into 200..1660.
            double l = (maxRelX - minRelX) <= (maxR - minL)
                ? Math.Clamp(wantL, minL - minRelX, Math.Max(minL - minRelX, maxR - maxRelX))
                : Math.Clamp(wantL, minL, Math.Max(minL, maxR - fw));   // too wide: floater only
            double t = (maxRelY - minRelY) <= (maxB - minT)
                ? Math.Clamp(wantT, minT - minRelY, Math.Max(minT - minRelY, maxB - maxRelY))
                : Math.Clamp(wantT, minT, Math.Max(minT, maxB - fh));
            return (l, t);
        }

        private void RgbTick()
        {
            var now = DateTime.UtcNow;
            // Hue advances by elapsed real time, not by tick count, so a delayed tick keeps the
            // speed in degrees per second. Example: speed 90 and dt 0.033 move the hue about 3
            // degrees.
            double dt = (now - _rgbLastTick).TotalSeconds;
            _rgbLastTick = now;

            var s = S;
            // The last-tick time is taken before this early return, so the first tick after a
            // pause does not jump by the whole paused span.
            if (IdleTime.EffectsShouldPause()) return;

            if (IdleColorRotation.Update(s))
                foreach (var p in _panels) ApplyPanelStyle(p);

            if (s.FloaterRgbRotate)
            {
                _floaterHue = (_floaterHue + s.FloaterRgbSpeed * dt) % 360;
                _floater.Background = new SolidColorBrush(HsvToColor(_floaterHue, 1, 1), 1);
            }
            if (s.FloaterBorderRgbRotate)
            {
                _floaterBorderHue = (_floaterBorderHue + s.FloaterBorderRgbSpeed * dt) % 360;
                _floater.BorderBrush = new SolidColorBrush(HsvToColor(_floaterBorderHue, 1, 0.95), 1);
            }
            // Image backgrounds are left alone; rotating would replace the picture with a colour.
            if (s.PanelRgbRotate && s.PanelBgType != "Image")
            {
                _panelHue = (_panelHue + s.PanelRgbSpeed * dt) % 360;
                IBrush b = s.PanelBgType == "Gradient"
                    ? Gradient(HsvToColor(_panelHue, 0.8, 0.6),
                               HsvToColor((_panelHue + 60) % 360, 0.8, 0.6), s.PanelBgGradientDir)
                    : new SolidColorBrush(HsvToColor(_panelHue, 0.8, 0.6), 1);
                // One brush is shared by all panels on this tick.
                foreach (var p in _panels) p.Container.Background = b;
            }
            if (s.PanelBorderRgbRotate)
            {
                _panelBorderHue = (_panelBorderHue + s.PanelBorderRgbSpeed * dt) % 360;
                var b = new SolidColorBrush(HsvToColor(_panelBorderHue, 1, 0.95), 1);
                foreach (var p in _panels) p.Container.BorderBrush = b;
            }
            // The timer stops itself once no rotation is enabled; whatever enables one has to
            // start it again.
            if (!s.FloaterRgbRotate && !s.FloaterBorderRgbRotate &&
                !s.PanelRgbRotate && !s.PanelBorderRgbRotate &&
                !s.IdleColorRotate)
                _rgbTimer.Stop();   // nothing to animate
        }

        private static Color HsvToColor(double h, double s, double v)
        {
            // Normalises any hue, negative included, into 0..360. Example: -30 becomes 330.
            h = (h % 360 + 360) % 360;
            double c = v * s;
            double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
            double m = v - c;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            // Example: h 120, s 1, v 1 gives c 1, x 0 and m 0, so pure green (0, 255, 0).
            return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
        }

        private static IBrush? BuildBrush(string type, string solid, string g1, string g2, string dir, string imagePath, string stretch)
        {
            try
            {
                switch (type)
                {
                    case "Solid":
                        return Color.TryParse(solid, out var c)
                            ? new SolidColorBrush(Opaque(c)) : null;   // alpha dropped
                    case "Gradient":
                        return !Color.TryParse(g1, out var c1) || !Color.TryParse(g2, out var c2)
                            ? null : Gradient(Opaque(c1), Opaque(c2), dir);
                    case "Image":
                        var bmp = LoadImage(imagePath);
                        if (bmp == null) return null;
                        return new ImageBrush(bmp) { Stretch = stretch switch
                        {
                            "Fill" => Stretch.Fill,
                            "Uniform" => Stretch.Uniform,
                            "None" => Stretch.None,
                            _ => Stretch.UniformToFill,
                        } };
                }
            }
            catch { }
            return null;
        }

        /// <summary>Drops the alpha, keeping the RGB the user picked.</summary>
        private static Color Opaque(Color c) => Color.FromArgb(255, c.R, c.G, c.B);

        private static LinearGradientBrush Gradient(Color c1, Color c2, string dir)
        {
            var (s, e) = dir switch
            {
                "Vertical" => (Rel(0.5, 0), Rel(0.5, 1)),
                "DiagonalDown" => (Rel(0, 0), Rel(1, 1)),
                "DiagonalUp" => (Rel(0, 1), Rel(1, 0)),
                _ => (Rel(0, 0.5), Rel(1, 0.5)),
            };
            var g = new LinearGradientBrush { StartPoint = s, EndPoint = e };
            g.GradientStops.Add(new GradientStop(c1, 0));
            g.GradientStops.Add(new GradientStop(c2, 1));
            return g;
        }

        private static RelativePoint Rel(double x, double y) =>
            new(x, y, RelativeUnit.Relative);

        private static Bitmap? LoadImage(string path)
        {
            // Missing or blank paths give null rather than an exception.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var stamp = File.GetLastWriteTimeUtc(path);
            // The cached bitmap is reused only while path and write time both match; editing the
            // file in place reloads it.
            if (_image != null && _imagePath == path && _imageStamp == stamp) return _image;
            _image = new Bitmap(path);
            _imagePath = path;
            _imageStamp = stamp;
            return _image;
        }

        /// <summary>Accepts "#RRGGBB" or "#AARRGGBB"; null when unparseable.</summary>
        private static IBrush? ParseBrush(string hex)
            => Color.TryParse(hex, out var c) ? new SolidColorBrush(c, 1) : null;

        private static ThemePalette MakePalette(params string[] colors)
            => new(Brush.Parse(colors[0]), Brush.Parse(colors[1]), Brush.Parse(colors[2]), Brush.Parse(colors[3]),
                   Brush.Parse(colors[4]), Brush.Parse(colors[5]), Brush.Parse(colors[6]),
                   Brush.Parse(colors[7]), Brush.Parse(colors[8]));

        private static ThemePalette Palette() => S.Theme switch
        {
            "Light" => Light,
            "HighContrastDark" => HcDark,
            "HighContrastLight" => HcLight,
            _ => Dark,
        };
    }
}
