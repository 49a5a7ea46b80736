using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Bindings;
using ZaldeDor.Behaviour;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Settings;
using ZaldeDor.Info;
using ZaldeDor.Layouts;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

// The CymeRex surface: the window that draws the Floater and hosts the panels.
namespace ZaldeDor.Surface;

public partial class CymeRexSurface : Window, ILayoutSurface
{
    private bool _filesHiddenByAnchor;    // Files hidden while windows are anchored to the floater
    // The lime rectangle traced around what the pointer is over.
    private Rectangle _hoverVisualizer;
    // Snap guides: while dragging a panel, these dashed lines mark the edge it snaps to;
    // clicks pass straight through.
    private Line _snapGuideV;
    private Line _snapGuideH;

    // The optional hue-rotation cycles: the Floater's colours, the Floater's border
    // colours, the panel background colours and the panel-border colours.
    private DateTime _rgbLastTick;
    private double _floaterHue, _floaterBorderHue, _panelHue, _panelBorderHue;

    private bool _appearanceClosed;

    // The Floater's "?" card: built once, on first use.
    private ZaldeDor.Info.TwoTierTooltip.Card _floaterTipCard;

    // Use AppIcon as Floater: the app icon layered over the Floater surface.
    private Image _floaterIcon;
    private Border _ackOverlay;

    private static Bitmap _appIcon;
    private static bool _appIconTried;

    private DispatcherTimer _ackTimer;
    private int _ackStep;
    private DispatcherTimer _flashTimer;
    // The Floater's "?" tooltip text.
    private const string FloaterTip =
        "The Floater is CymeRex's home dot. Hover it to reveal your panels; "
        + "click it to summon or dismiss CymeRex; right-click it for the main menu "
        + "(add panels, settings, lock open, and more). Drag it to move CymeRex anywhere on screen.";
    private static string _imagePath;
    private static DateTime _imageStamp;
    private static Bitmap _image;

    private readonly ClickBindings _bindings;
    private SurfaceBehaviours _behaviours;
    private Canvas _canvas;
    private Border _floater;
    private bool _revealed;
    private bool _dragging;
    private Point _dragOffset;
    private ContextMenu _floaterMenu;
    private bool _menuOpen;        // whole-window hit-testing while a surface context menu is up
    private bool _dormant;         // Hidden at Boot: present but underneath everything
    private bool _filesHideHooked;
    private static int _openContextMenus;    // EVERY CymeRex menu, across all surface windows
    private static bool _menuCountHooked;

    // Floater mouse controller: how far a hold must travel to count as a DRAG and the
    // longest release that still counts as a deliberate CLICK.
    private const double FloaterDragDistance = 4;
    private const int FloaterClickMaxMs = 300;
    private const double FloaterClickMaxPx = 12;
    private bool _floaterDragActive;
    private Point _floaterDownPt, _floaterStart;
    private long _floaterDownMs;     // Environment.TickCount64 at the press, in milliseconds
    private bool _rawWatchSupported;
    private bool _leftCtrlPhysicallyDown;
    private const int DoubleTapWindowMs = 400;

    private int _tick;
    private const int OutsideSamplesToHide = 3;
    private int _outsideSamples;
    private SettingsWindow _settingsWindow;
    private HoverPreview _preview;
    private PanelHost _previewHost;

    // The open-app thumbnail a files-folder preview replaced, restored when the
    // preview goes away.
    private (nint window, PanelHost owner, OpenAppsContent content, Bitmap bitmap)? _savedPreview;

    private const int SamePressMs = 300;    // a tray left-click within this of the last acts as one press
    private bool _freeTierNoticeShown;
    private TrayIcon _tray;
    private bool _floaterRightDown;
    private bool _vnotePending;    // a right-drag on the floater passed the drag distance; its release starts a VNote
    private Point _floaterRightDownPt;

    // ---------------- Floater anchors ----------------

    private void InitFloaterAnchors()
    {
        // The Floater's screen rectangle, and whether it is showing.
        FloaterAnchor.Floater = () =>
        {
            var (ox, oy) = WindowOrigin();
            // Canvas positions are window-local; adding the window origin gives screen pixels, and
            // the fractional part is truncated toward zero.
            return (new PixelRect((int)(ox + Canvas.GetLeft(_floater)), (int)(oy + Canvas.GetTop(_floater)),
                    (int)_floater.Width, (int)_floater.Height),
                _revealed && !Dormant && _floater.IsVisible);
        };
        FloaterAnchor.CountChanged += OnAnchorCountChanged;
    }

    private void ShutdownFloaterAnchors()
    {
        FloaterAnchor.CountChanged -= OnAnchorCountChanged;
        FloaterAnchor.ReleaseAll();
    }

    internal void DetachAnchoredWindows()
    {
        FloaterAnchor.ReleaseAll();
    }

    // The primary Files panel steps aside while anything is anchored to the Floater,
    // and comes back when the last anchor goes.
    private void OnAnchorCountChanged()
    {
        PanelHost files = PrimaryFiles;
        if (files == null) return;
        if (FloaterAnchor.Count > 0)
        {
            // Only a panel that is showing is hidden and flagged here, so a Files panel the user
            // had already closed is never brought back when the anchors go.
            if (!files.IsVisible) return;
            _filesHiddenByAnchor = true;
            files.IsVisible = false;
            ApplyInputShape();
            return;
        }
        if (_filesHiddenByAnchor)
        {
            _filesHiddenByAnchor = false;
            // The flag is cleared before these checks, so one anchor cycle restores the panel at
            // most once; a Files panel that is hidden, dormant or already visible stays as it is.
            if (!_revealed || Dormant || files.Hidden || files.IsVisible) return;
            files.IsVisible = true;
            ApplyInputShape();
        }
    }

    // The anchored windows' frames, window-local.
    private IEnumerable<Rect> AnchoredRects()
    {
        IReadOnlyList<PixelRect> frames = FloaterAnchor.FrameRects;
        if (frames.Count == 0) return Array.Empty<Rect>();
        var (ox, oy) = WindowOrigin();
        // Screen frames shift back into window-local space by subtracting the window origin, the
        // reverse of the Floater rectangle above.
        return frames.Select(r => new Rect(r.X - ox, r.Y - oy, r.Width, r.Height)).ToList();
    }

    private void OnUserFolderLocked(string path)
    {
        // The pending files-hide is stopped first, so a lock that arrives while a hide is queued
        // leaves the panel showing.
        _filesHide.Stop();
        PanelHost files = PrimaryFiles;
        if (files?.Content is not FilesContent content) return;
        // The folder is shown only when it differs from the current one (ordinal, case-sensitive);
        // if ShowFolder returns false, nothing below runs.
        if (!string.Equals(content.CurrentFolder, path, StringComparison.Ordinal) && !content.ShowFolder(path)) return;
        // While anything is anchored to the Floater, the Files panel stays hidden even though its
        // folder changed.
        if (!_revealed || Dormant || files.Hidden || FloaterAnchor.Count > 0) return;
        if (!files.IsVisible)
        {
            files.IsVisible = true;
            ApplyInputShape();
        }
    }

    internal void OpenFolderAsFilesPanel(string path)
    {
        try
        {
            // The trailing slash is trimmed so "/home/x/" names the panel "x"; a bare "/" trims to
            // empty, so the full path is used as the name.
            string baseName = System.IO.Path.GetFileName(path.TrimEnd('/'));
            if (string.IsNullOrEmpty(baseName)) baseName = path;
            string name = baseName;
            // Duplicate names get a counter starting at 2: "Docs", then "Docs 2", "Docs 3", and so
            // on.
            for (int n = 2; _panels.Any(p => p.Name == name); n++) name = $"{baseName} {n}";

            // The new panel opens at the middle of the primary screen.
            double cx = Width / 2, cy = Height / 2;
            var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            if (screen != null)
            {
                // Bounds are in physical pixels; dividing by the scaling gives canvas units. For
                // example, 2560 px wide at 2.0 scale puts the centre at 640. A zero or negative
                // scaling counts as 1.
                double scale = screen.Scaling > 0 ? screen.Scaling : 1;
                cx = screen.Bounds.Width / scale / 2;
                cy = screen.Bounds.Height / scale / 2;
            }
            var (w, h) = DefaultSize("Files");
            PanelHost host = Add(name, "Files", AnchorEdge.Custom, w, h);
            host.CustomOffset = new Point(cx - w / 2 - Canvas.GetLeft(_floater), cy - h / 2 - Canvas.GetTop(_floater));
            host.AutoFitToIcons = false;
            if (host.Content is FilesContent files) files.ShowFolder(path);
            PanelHost primary = PrimaryFiles;
            // The primary Files panel is hidden so the new panel stands in for it.
            if (primary != null && primary.IsVisible) primary.IsVisible = false;
            RepositionPanels();
            // A panel opened while CymeRex is hidden or dormant is added but stays invisible until
            // the next reveal.
            if (_revealed && !Dormant) host.IsVisible = true;
            ApplyInputShape();
            SaveLayout();
            _lastAction = DateTime.UtcNow;
            Console.WriteLine("[surface] opened a folder as Files panel '" + name + "'");
        }
        catch (Exception ex) { Console.WriteLine("[surface] open as Files panel failed: " + ex.Message); }
    }

    private static AppSettings S => AppSettings.Current;

    private static Bitmap AppIcon()
    {
        // The load is tried only once; after a failure every later call returns null without
        // retrying.
        if (_appIconTried) return _appIcon;
        _appIconTried = true;
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://ZaldeDor/Assets/CymeRex.ico"));
            _appIcon = new Bitmap(stream);
        }
        catch (Exception ex) { Console.WriteLine("[surface] app icon unreadable: " + ex.Message); }
        return _appIcon;
    }

    // A short double blink over the Floater acknowledging a press: dark on a light
    // Floater, white on a dark one.
    private void AckFloaterClick()
    {
        if (!S.AckBlinkEnabled) return;
        _ackTimer?.Stop();
        // The blink colour contrasts with the Floater: near-black on a light Floater, white on a
        // dark one.
        _ackOverlay.Background = FloaterIsLight()
            ? new SolidColorBrush(Color.FromRgb(20, 20, 20))
            : Brushes.White;
        _ackOverlay.IsVisible = true;
        _ackOverlay.Opacity = 0.9;
        _ackStep = 0;
        // One timer is built once and reused. A new press restarts the sequence from step 0, which
        // cuts off any blink still running.
        if (_ackTimer == null)
        {
            _ackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _ackTimer.Tick += (_, _) =>
            {
                _ackStep++;
                // At 80 ms per tick the sequence runs 0.9 on, off, 0.8 on, then off and hidden:
                // about 240 ms in all.
                if (_ackStep == 1) { _ackOverlay.Opacity = 0; return; }
                if (_ackStep == 2) { _ackOverlay.Opacity = 0.8; return; }
                _ackOverlay.Opacity = 0;
                _ackOverlay.IsVisible = false;
                _ackTimer.Stop();
            };
        }
        _ackTimer.Start();
    }

    private bool FloaterIsLight()
    {
        IBrush bg = _floater.Background;
        // A fully transparent solid, or any brush that is not a solid or gradient (an image, for
        // example), counts as light.
        if (bg is ISolidColorBrush solid && solid.Color.A > 0)
            return Luma(solid.Color) > 0.6;
        if (bg is IGradientBrush gradient && gradient.GradientStops.Count > 0)
            return gradient.GradientStops.Average(st => Luma(st.Color)) > 0.6;
        return true;
    }

    // A notification while CymeRex is hidden: the Floater fades in at the middle of its
    // screen and blinks there.
    private void FlashFloaterIfHidden()
    {
        // There is no flash after close or while revealed, and no second flash while one is
        // running; _flashTimer being non-null marks a flash in progress.
        if (_appearanceClosed || _revealed || _flashTimer != null) return;
        var s = S;
        var flash = new FloaterFlash { Owner = this };
        // Zero or negative settings fall back to 10 seconds, a 400 ms blink and full opacity.
        flash.Seconds = s.FloaterNotificationFlashSeconds > 0 ? s.FloaterNotificationFlashSeconds : 10;
        double rateMs = s.FloaterNotificationBlinkRateMs > 0 ? s.FloaterNotificationBlinkRateMs : 400;
        flash.Target = s.Opacity > 0 ? s.Opacity : 1;
        // The current position is saved before the Floater moves to the screen centre, so it can
        // be put back when the flash ends.
        flash.SavedLeft = Canvas.GetLeft(_floater);
        flash.SavedTop = Canvas.GetTop(_floater);
        var (ox, oy) = WindowOrigin();
        var centre = new PixelPoint(ox + (int)(flash.SavedLeft + _floater.Width / 2),
                                    oy + (int)(flash.SavedTop + _floater.Height / 2));
        // The screen is the one under the Floater's centre, falling back to the primary screen,
        // then to any screen. With no screen at all, the Floater blinks where it is.
        var screen = Screens.ScreenFromPoint(centre) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen != null)
        {
            PixelRect area = screen.WorkingArea;
            var (x, y) = ToCanvas(area.X + area.Width / 2, area.Y + area.Height / 2);
            SetFloater(x - _floater.Width / 2, y - _floater.Height / 2);
        }
        // The fade is 60% of the blink period, capped at 250 ms. At 400 ms it is 240 ms; at 1000
        // ms the cap gives 250 ms.
        var fade = TimeSpan.FromMilliseconds(Math.Min(rateMs * 0.6, 250));
        _floater.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = fade },
        };
        // Opacity starts at 0 before IsVisible is set, so the Floater fades in rather than popping
        // up at full strength.
        _floater.Opacity = 0;
        _floater.IsVisible = true;
        ApplyInputShape();
        flash.Started = DateTime.UtcNow;
        flash.Lit = false;
        flash.Blink();
        _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(rateMs) };
        _flashTimer.Tick += flash.OnTick;
        _flashTimer.Start();
        Console.WriteLine("[surface] notification: blinking the floater");
    }

    // One notification flash: how long it runs, the opacity it lights to and the
    // Floater position it restores.
    private sealed partial class FloaterFlash
    {
        public CymeRexSurface Owner;
        public double Seconds, Target, SavedLeft, SavedTop;
        public DateTime Started;
        public bool Lit;
    }

    private void InitAppearance()
    {
        // The hover visualizer: a lime rectangle traced around whatever the pointer
        // sits over, drawn inside the canvas above every panel, never hit-test visible.
        _hoverVisualizer = new Rectangle
        {
            Stroke = Brushes.Lime,
            StrokeThickness = 4,
            Fill = new SolidColorBrush(Color.FromArgb(0x44, 0x00, 0xFF, 0x00)),
            IsVisible = false, IsHitTestVisible = false, ZIndex = 9999,
        };
        // Added first in InitAppearance, though ZIndex 9999 still puts the visualizer above the
        // snap guides (9998) and the panels.
        _canvas.Children.Add(_hoverVisualizer);
        _snapGuideV = NewSnapGuide();
        _snapGuideH = NewSnapGuide();
        _canvas.Children.Add(_snapGuideV);
        _canvas.Children.Add(_snapGuideH);

        // Use AppIcon as Floater overlays (toggled by ApplyAllSettings).
        _floaterIcon = new Image { Stretch = Stretch.Uniform, Opacity = 0.85,
            IsVisible = false, IsHitTestVisible = false };
        _ackOverlay = new Border { Opacity = 0, IsVisible = false, IsHitTestVisible = false };
        var dotHost = new Panel { IsHitTestVisible = false };
        dotHost.Children.Add(_floaterIcon);
        dotHost.Children.Add(_ackOverlay);
        _floater.Child = dotHost;
        // ClipToBounds is what keeps the square icon and the ack overlay inside a round
        // CornerRadius.
        _floater.ClipToBounds = true;                // a circle Floater clips AppIcon to the circle
        // Tunnel routing with handledEventsToo set to true means the blink fires even when a child
        // or drag handler has already marked the press handled.
        _floater.AddHandler(PointerPressedEvent, (_, _) => AckFloaterClick(),
            RoutingStrategies.Tunnel, true);
        LanPresence.FloaterFlashRequested += () =>
            Dispatcher.UIThread.Post(FlashFloaterIfHidden);
        _rgbTimer.Tick += (_, _) => RgbTick();
        // Settings apply LIVE: each change fires AppSettings.Changed.
        AppSettings.Changed += OnSettingsChanged;
        // The flag is set before unsubscribing, so callbacks already posted see it and bail out.
        Closed += (_, _) => { _appearanceClosed = true; AppSettings.Changed -= OnSettingsChanged; _rgbTimer.Stop(); RemoveTray(); };
    }

    private static Line NewSnapGuide()
    {
        return new Line { Stroke = Brushes.DeepPink, StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 4, 3 },
            IsHitTestVisible = false, IsVisible = false, ZIndex = 9998 };
    }

    // ---------------- Settings: apply-live ----------------

    private void OnSettingsChanged(string prop)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // This check covers callbacks that were posted before the window closed.
            if (_appearanceClosed) return;   // posted before the Closed unsubscribe
            try
            {
                // "*" marks a change to every setting, so the bindings resync too.
                if (prop == "*" || prop == "Clicks") SyncBindings();
                if (prop == "EnableInputVisualizer") ToggleInputVisualizer(S.EnableInputVisualizer);
                ApplyAllSettings();
            }
            catch (Exception ex) { Console.WriteLine($"[surface] applying setting {prop} failed: {ex.Message}"); }
        });
    }

    // The settings Clicks tab rebinds live: replace the boot-time map's contents in
    // place so the new mappings take effect.
    private void SyncBindings()
    {
        var fresh = S.Clicks;
        // After the first merge, S.Clicks is _bindings itself, so nothing is left to copy.
        if (ReferenceEquals(fresh, _bindings)) return;     // already merged
        // Every existing entry is cleared to None before the fresh set is copied in, so mappings
        // missing from the new set do not survive. The map object itself is kept.
        foreach (var b in _bindings.All.ToList()) _bindings.Set(b.Panel, b.Button, b.Modifiers, PanelAction.None);
        foreach (var b in fresh.All) _bindings.Set(b.Panel, b.Button, b.Modifiers, b.Action);
        // Settings then point at the live map, so later edits land in it directly.
        S.Clicks = _bindings;
        Console.WriteLine($"[surface] click bindings refreshed ({_bindings.All.Count})");
    }

    // Settings that repaint as a group.
    private void ApplyAllSettings()
    {
        var s = S;
        HoverBuffer = s.BoundaryBuffer;
        double d = s.DotSize;
        _floater.Width = d;
        _floater.Height = d;
        // Any positive CornerRadius makes the Floater a full circle (half its size, so 24 gives
        // 12); otherwise it gets 7.5 for round corners or 0 for square.
        _floater.CornerRadius = new CornerRadius(s.CornerRadius > 0 ? d / 2
            : (s.UseRoundCorners ? 7.5 : 0));
        _floater.BorderThickness = new Thickness(s.BorderThickness);
        // A running notification flash owns the Floater's opacity (it ends at the saved
        // level) - assigning ours would cut the blink short.
        if (_flashTimer == null) _floater.Opacity = s.Opacity;
        // The Floater's skin: the user's background style, the palette's panel
        // background when none exists.
        _floater.Background = BuildBrush(s.FloaterBgType, s.FloaterBgSolidColor,
                                         s.FloaterBgGradientColor1, s.FloaterBgGradientColor2,
                                         s.FloaterBgGradientDir,
                                         s.FloaterBgImagePath, s.FloaterBgImageStretch)
                              ?? Palette().PanelBg;
        // Use AppIcon as Floater: when on, the app icon shows instead and the frame
        // clears so ONLY the icon draws.
        Bitmap dotIcon = s.UseAppIconAsFloater ? AppIcon() : null;
        _floaterIcon.IsVisible = dotIcon != null;
        _floaterIcon.Source = dotIcon;
        if (dotIcon != null)
        {
            // These assignments come after the skin and border steps above, so they override them
            // while the icon is on.
            _floater.Background = Brushes.Transparent;
            _floater.BorderThickness = new Thickness(0);
        }
        // Border colour (from the picker), falling back to white only if none is set.
        _floater.BorderBrush = ParseBrush(s.BorderColor) ?? Brushes.White;
        // The Floater's "?" tooltip (ShowFloaterTooltip).
        ToolTip.SetTip(_floater, s.ShowFloaterTooltip
            ? _floaterTipCard ?? (_floaterTipCard = ZaldeDor.Info.TwoTierTooltip.Create("Floater", FloaterTip, true))
            : null);
        foreach (var p in _panels) ApplyPanelStyle(p);
        ApplyTrayIcon();
        EnforceOappsAnchor();
        // The primary Open Apps panel refits against the Floater.
        PanelHost oapps = PrimaryOapps;
        if (oapps?.Content is OpenAppsContent oc) FitPrimaryOapps(oapps, oc);
        // Every Top/Bottom-anchored panel refits its size to its icon count.
        foreach (PanelHost p in _panels.Where(p =>
            p.DefaultAnchor is AnchorEdge.Top or AnchorEdge.Bottom))
            FitToIcons(p);
        // The RGB cycles share one timer that runs only while one of them is on.
        bool anyRgb = s.FloaterRgbRotate || s.FloaterBorderRgbRotate
            || s.PanelRgbRotate || s.PanelBorderRgbRotate || s.IdleColorRotate;
        // _rgbLastTick is reset only when the timer starts, so the first tick does not jump by the
        // time spent stopped.
        if (anyRgb && !_rgbTimer.IsEnabled) { _rgbLastTick = DateTime.UtcNow; _rgbTimer.Start(); }
        else if (!anyRgb) _rgbTimer.Stop();
        // Before the Floater has been placed, its Canvas position is NaN; layout work waits until
        // both coordinates are finite.
        if (double.IsFinite(Canvas.GetLeft(_floater)) && double.IsFinite(Canvas.GetTop(_floater)))
        {
            // Panels are not repositioned mid-drag, so a drag is never fought.
            if (!_dragging) RepositionPanels();
            UpdateHoverVisualizer();
            ApplyInputShape();
        }
    }

    // One panel's paint from the current settings.
    private void ApplyPanelStyle(PanelHost p)
    {
        var s = S;
        var pal = Palette();
        // This relies on the AnchorEdge order, where values up to Bottom are the horizontal edges.
        bool horizontal = p.DefaultAnchor <= AnchorEdge.Bottom;
        if (p.Type == "InputViz")
        {
            // own opacity: container BACKGROUND per InputVizBgOpacity; border stays
            // fully clear.
            byte a = (byte)Math.Max(1, InputVizSettings.Instance.InputVizBgOpacity * 255);
            p.Container.Background = new SolidColorBrush(Color.FromArgb(a, 0, 0, 0));
            p.Container.BorderBrush = Brushes.Transparent;
        }
        else
        {
            p.Container.Background = BuildBrush(s.PanelBgType, s.PanelBgSolidColor,
                                                 s.PanelBgGradientColor1, s.PanelBgGradientColor2,
                                                 s.PanelBgGradientDir,
                                                 s.PanelBgImagePath, s.PanelBgImageStretch)
                ?? (p.Type == "User" ? pal.UserBg
                  : p.Type == "Oapps" ? pal.OappsBg : pal.PanelBg);
            // A horizontal Oapps wears the Oapps border, anything else the regular
            // panel border.
            p.Container.BorderBrush = horizontal && p.Type == "Oapps" ? pal.OappsBorder : pal.PanelBorder;
        }
        // The edge trio finishes on Border Thickness; every other panel on a 1 px frame.
        p.Container.BorderThickness = new Thickness(horizontal ? s.PanelBorderWidth : 1);
        p.Container.Opacity = s.Opacity;
        bool rounded = s.UseRoundCorners && p.Type != "Notepad";   // Notepad is flat-editor shaped
        p.Container.CornerRadius = new CornerRadius(rounded ? 5 : 0);

        p.TitleBar.CornerRadius = rounded ? new CornerRadius(5, 5, 0, 0)
                                          : new CornerRadius(0);
        p.TitleBar.Background = pal.NavBar;
        p.TitleText.Foreground = pal.Text;
        p.HelpButton.IsVisible = s.ShowHelpIcons;

        // Grips repaint on every change, with the grabber opacity applied.
        IBrush grip = p.Type == "User" ? pal.GripUser : pal.GripFiles;
        foreach (var mark in p.GripMarks)
        {
            mark.Fill = grip;
            mark.Opacity = s.GrabberOpacity;
        }
        // Runs last, so per-panel colours override the shared paint set above.
        ZaldeDor.Layouts.PanelColors.ApplyTo(p);
    }

    private void WireHost(PanelHost host)
    {
        // SnapTargets feeds the panel's magnetism; SnapGuides draws the guides.
        host.SnapTargets = () => SnapTargetsFor(host);
        host.SnapGuides = UpdateSnapGuides;
        // The locked-panel z-order is enforced again after each bring-to-front, so a raised panel
        // cannot cover a locked one.
        host.Activated += (_, _) => { BringPanelToFront(host); EnforceLockedPanelZOrder(); };
        host.GeometryChanged += (_, _) => NoteAction();
        ApplyPanelStyle(host);
    }

    /// <summary>What a dragged panel snaps to: the Floater while it is visible, and every
    /// other visible panel with a real, finite frame that is not lock-related to it.</summary>
    private IEnumerable<Rect> SnapTargetsFor(PanelHost self)
    {
        if (_floater.IsVisible)
            yield return new Rect(Canvas.GetLeft(_floater), Canvas.GetTop(_floater),
                _floater.Width, _floater.Height);
        foreach (PanelHost other in _panels)
        {
            // Lock-related panels and the panel itself are skipped, so a panel never snaps to
            // itself or to panels locked together with it.
            if (other == self || !other.IsVisible || LockRelated(self, other)) continue;
            Rect b = other.Bounds;
            if (double.IsFinite(b.X) && double.IsFinite(b.Y) && b.Width > 0 && b.Height > 0)
                yield return b;
        }
    }

    private void UpdateSnapGuides(double? gx, double? gy)
    {
        // Before the first layout, Bounds are zero, so the requested size is used instead.
        double w = Bounds.Width > 0 ? Bounds.Width : Width;
        double h = Bounds.Height > 0 ? Bounds.Height : Height;
        if (gx is double x)
        {
            _snapGuideV.StartPoint = new Point(x, 0);
            _snapGuideV.EndPoint = new Point(x, h);
        }
        // Each guide's visibility follows its own argument: null hides the line and keeps its last
        // points.
        _snapGuideV.IsVisible = gx != null;
        if (gy is double y)
        {
            _snapGuideH.StartPoint = new Point(0, y);
            _snapGuideH.EndPoint = new Point(w, y);
        }
        _snapGuideH.IsVisible = gy != null;
    }
}
