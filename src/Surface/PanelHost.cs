/*
 * Hosts one panel's content in a floating bordered box on a Canvas, with a title bar, a help
 * button and eight invisible resize grips laid over it. A left press on the title bar, a grip or
 * empty panel space goes to BeginInteraction, which records the press point and starting bounds
 * and captures the pointer. Pointer moves past a small threshold become a drag routed to ApplyMove
 * or ApplyResize, which clamp and snap the rectangle and re-express its position as a custom
 * offset from the floater. Release or capture loss goes to EndInteraction, which may push the
 * panel off overlaps, shows the content again and raises the change events. When no drag is
 * running, UpdatePosition places the box relative to the floater using the Anchor. Every
 * interaction step needs Container's parent to be a Canvas and otherwise does nothing.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ZaldeDor.Surface;

public sealed class PanelHost
{
    /// <summary>
    /// Smallest size a resize can produce, and the threshold Restore uses to accept a recorded
    /// width or height.
    /// </summary>
    public const double MinWidth = 60;
    public const double MinHeight = 44;
    /// <summary>
    /// Side of the corner grip squares; it is also the help button's right margin, which keeps the
    /// ? off the top-right grip.
    /// </summary>
    private const double CornerGrip = 12;
    /// <summary>
    /// Thickness of the grip grid's outer rows and columns, and the inset that keeps the edge grips
    /// short of the corners.
    /// </summary>
    private const double EdgeGrip = 6;
    /// <summary>
    /// Distance in pixels, per axis, the pointer must travel before a press turns into a drag.
    /// </summary>
    private const double DragThreshold = 5;
    private const double TitleBarHeight = 15;

    public string Name { get; }
    public Control Content { get; }
    public Border Container { get; }
    public AnchorEdge Anchor { get; set; }
    public AnchorEdge DefaultAnchor { get; }
    public double DefaultWidth { get; }
    public double DefaultHeight { get; }
    public Point CustomOffset { get; set; }
    public bool Hidden { get; set; }
    public string Type { get; init; } = "";
    public bool ShowTooltips { get; set; } = true;    // View > Tooltip per panel
    public bool ShowItemLabels { get; set; } = true;  // View > Item Names: title under each icon
    public bool LongTooltips { get; set; } = true;    // View > Long Tooltips: file chips expand the cursor
    /// <summary>
    /// Checks DefaultAnchor rather than Anchor, so a built-in panel the user dragged to a Custom
    /// anchor still counts.
    /// </summary>
    public bool IsBuiltInPrimary
    {
        get
        {
            return DefaultAnchor is AnchorEdge.OappsRight or AnchorEdge.UserBelowLeft or AnchorEdge.FilesBelowRight;
        }
    }

    // Custom title
    private string _displayName;
    public string DisplayName
    {
        get { return _displayName; }
        set
        {
            // A blank title, or one equal to Name, is stored as null so Title falls back to Name;
            // the title text refreshes immediately.
            _displayName = string.IsNullOrWhiteSpace(value) || value == Name ? null : value;
            _titleText.Text = Title;
        }
    }
    public string Title { get { return _displayName ?? Name; } }

    // Per-instance rendering
    public bool AutoFitToIcons { get; set; }
    public int UserGridSortMode { get; set; }   // UserControl desktop sort mode
    public int OappsIconColumns { get; set; }   // 0 = fluid (use the width)
    public string LockedToPanelId { get; set; }
    public double LockOffsetX { get; set; }
    public double LockOffsetY { get; set; }

    // Custom context menu builder for the panel's own title bar
    public Func<PanelHost, ContextMenu> MenuBuilder { get; set; }

    // Resolves where the character floater sits (top-left canvas position)
    public Func<Point> FloaterPosition { get; set; }

    /// <summary>
    /// Raised only from EndInteraction, once per finished drag, not while the pointer moves.
    /// </summary>
    public event EventHandler GeometryChanged;
    public event EventHandler Moving;    // fires while move drag / snap resolution runs
    /// <summary>
    /// The argument is true for a move and false for a resize.
    /// </summary>
    public event Action<bool> UserMovedOrResized;   // the user changed the layout by hand

    /// <summary>
    /// True from the moment a press crosses the drag threshold until EndInteraction runs.
    /// </summary>
    public bool IsInteracting { get; private set; }

    // Title bar
    internal Border TitleBar { get { return _titleBar; } }
    internal TextBlock TitleText { get { return _titleText; } }

    // Help (PanelInfo.md) is wired onto every host: every panel gets the
    // same title bar and floats its own corners, so the ? is added here
    // once instead of into each panel's own chrome.
    internal Button HelpButton { get { return _help; } }
    /// <summary>
    /// The button goes into the same Grid cell as the title and help button, so alignment alone
    /// places it; the 31 px right margin moves it left, away from the right edge where the help
    /// button sits.
    /// </summary>
    internal void AddTitleButton(Control button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = new Thickness(0, 0, 31, 0);
        _bar.Children.Add(button);
    }

    // Opacity-0 grip marks, for programmatic hover (DocsTab sidebar).
    internal IReadOnlyList<Avalonia.Controls.Shapes.Path> GripMarks { get { return _gripMarks; } }

    // Snap targets + guide-line sink wired by PanelManager
    public Func<IEnumerable<Rect>> SnapTargets { get; set; }
    /// <summary>
    /// Receives the x and y of the active snap guides; EndInteraction passes (null, null) to clear
    /// them.
    /// </summary>
    public Action<double?, double?> SnapGuides { get; set; }

    public event EventHandler Activated;   // user clicked into the panel: bring to front

    /// <summary>
    /// Static, so one flag freezes every host: BeginInteraction returns before any press is
    /// recorded.
    /// </summary>
    public static bool PositionsLocked { get; set; }

    private readonly Border _titleBar;
    private readonly TextBlock _titleText;
    private readonly Button _help;
    private readonly Grid _bar;
    private readonly List<Avalonia.Controls.Shapes.Path> _gripMarks = new();
    private readonly ContentPresenter _contentHost;
    /// <summary>
    /// Set on a qualifying left press; move and release handlers ignore the pointer while it is
    /// false.
    /// </summary>
    private bool _pressed;
    /// <summary>
    /// Becomes true only after the pointer passes DragThreshold, which separates a click from a
    /// drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Which handle started the press; Grip.None means the whole panel moves.
    /// </summary>
    private Grip _grip;
    /// <summary>
    /// Press point in canvas coordinates; each move measures its delta from here, not from the
    /// previous move.
    /// </summary>
    private Point _pressAt;
    /// <summary>
    /// Panel rectangle at press time; move and resize rebuild geometry from it plus the total
    /// delta.
    /// </summary>
    private Rect _startRect;

    /// <summary>
    /// The box starts hidden and is shown through IsVisible. Inside it, a DockPanel puts the title
    /// bar on top with the content filling the rest, and the grip grid is added after it in the
    /// same Panel so it draws above.
    /// </summary>
    public PanelHost(string name, Control content, AnchorEdge anchor, double width, double height)
    {
        Name = name;
        Content = content;
        Anchor = anchor;
        DefaultAnchor = anchor;
        DefaultWidth = width;
        DefaultHeight = height;

        var titleText = new TextBlock
        {
            Text = name,
            FontSize = 9,
            Foreground = Brush.Parse("#DBEAFE"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _titleText = titleText;
        var help = new Button
        {
            Content = "?",
            FontSize = 8,
            Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(2, 0, PanelHost.CornerGrip, 0),
            MinWidth = 0,
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),  // suppress the theme's accent border
            Foreground = Brush.Parse("#7DA2CE"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _help = help;
        // Type is read when the button is clicked, so a value set through the init accessor after
        // construction is the one used.
        help.Click += (_, _) => ZaldeDor.Info.HelpViewerWindow.ShowForPanelType(Type);
        var bar = new Grid { Children = { titleText, help } };
        _bar = bar;
        var titleBorder = new Border
        {
            Height = TitleBarHeight,
            Background = Brush.Parse("#33FFFFFF"), // clear title bar, slightly more visible
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            Child = bar,
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        _titleBar = titleBorder;
        // The presenter is held separately so drags can hide the content without detaching it.
        _contentHost = new ContentPresenter { Content = content };

        var column = new DockPanel();
        DockPanel.SetDock(titleBorder, Dock.Top);
        column.Children.Add(titleBorder);
        column.Children.Add(_contentHost);

        var grips = BuildGrips();
        var overlay = new Panel();
        overlay.Children.Add(column);
        overlay.Children.Add(grips);

        Container = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            Background = Brush.Parse("#E6161B22"),  // clear enough that work behind shows through
            BorderBrush = Brush.Parse("#3B82F6"),
            Child = overlay,
            IsVisible = false,
            ZIndex = 10
        };

        // Must run after Container is assigned, because every pointer handler is attached to it.
        AttachDrag();
    }

    /// <summary>
    /// A 3x3 grid whose outer rows and columns are EdgeGrip thick: corners take the four corner
    /// cells at z 60, and the edges take the middle cells at z 50, so a corner wins wherever the
    /// two overlap.
    /// </summary>
    private Grid BuildGrips()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions($"{EdgeGrip},*,{EdgeGrip}"),
            ColumnDefinitions = new ColumnDefinitions($"{EdgeGrip},*,{EdgeGrip}")
        };

        Add(grid, Surface.Grip.NW, 0, 0, CornerGrip, CornerGrip, HorizontalAlignment.Left,
            VerticalAlignment.Top, StandardCursorType.TopLeftCorner, new Thickness(), 60);
        Add(grid, Surface.Grip.NE, 0, 2, CornerGrip, CornerGrip, HorizontalAlignment.Right,
            VerticalAlignment.Top, StandardCursorType.TopRightCorner, new Thickness(), 60);
        Add(grid, Surface.Grip.SW, 2, 0, CornerGrip, CornerGrip, HorizontalAlignment.Left,
            VerticalAlignment.Bottom, StandardCursorType.BottomLeftCorner, new Thickness(), 60);
        Add(grid, Surface.Grip.SE, 2, 2, CornerGrip, CornerGrip, HorizontalAlignment.Right,
            VerticalAlignment.Bottom, StandardCursorType.BottomRightCorner, new Thickness(), 60);

        var hMargin = new Thickness(EdgeGrip, 0, EdgeGrip, 0);
        var vMargin = new Thickness(0, EdgeGrip, 0, EdgeGrip);
        Add(grid, Surface.Grip.N, 0, 1, double.NaN, EdgeGrip, HorizontalAlignment.Stretch,
            VerticalAlignment.Top, StandardCursorType.TopSide, hMargin, 50);
        Add(grid, Surface.Grip.S, 2, 1, double.NaN, EdgeGrip, HorizontalAlignment.Stretch,
            VerticalAlignment.Bottom, StandardCursorType.BottomSide, hMargin, 50);
        Add(grid, Surface.Grip.W, 1, 0, EdgeGrip, double.NaN, HorizontalAlignment.Left,
            VerticalAlignment.Stretch, StandardCursorType.LeftSide, vMargin, 50);
        Add(grid, Surface.Grip.E, 1, 2, EdgeGrip, double.NaN, HorizontalAlignment.Right,
            VerticalAlignment.Stretch, StandardCursorType.RightSide, vMargin, 50);

        return grid;
    }

    private void Add(Grid g, Grip which, int row, int col, double w, double h,
        HorizontalAlignment ha, VerticalAlignment va, StandardCursorType cursor, Thickness margin, int z)
    {
        var grip = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = ha,
            VerticalAlignment = va,
            Cursor = new Cursor(cursor),
            Tag = which,
            Margin = margin,
            ZIndex = z
        };
        // NaN means no fixed size on that axis, so the grip stretches along the edge.
        if (!double.IsNaN(w)) grip.Width = w;
        if (!double.IsNaN(h)) grip.Height = h;
        // Style L mark at the corner: square bracket reading as
        // "this panel resizes here".
        string? mark = which switch
        {
            Surface.Grip.NW => "M 0 12 L 0 0 L 12 0 Z",
            Surface.Grip.NE => "M 0 0 L 12 0 L 12 12 Z",
            Surface.Grip.SW => "M 0 0 L 0 12 L 12 12 Z",
            Surface.Grip.SE => "M 12 0 L 12 12 L 0 12 Z",
            _ => null
        };
        // Opacity-0 by default: corners still mean resize on direct contact
        // and show the resize cursor. Programmatic hover is wired in
        // SidebarPanel.DocsTab.
        if (mark != null)
        {
            var shape = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(mark),
                IsHitTestVisible = false,
                Opacity = 0
            };
            // Kept so GripMarks can expose the corner marks for hover highlighting from outside.
            _gripMarks.Add(shape);
            grip.Child = shape;
        }
        Grid.SetRow(grip, row);
        Grid.SetColumn(grip, col);
        // Pressing a grip starts a resize tagged with that grip; a press on a grip does not start
        // a move.
        grip.PointerPressed += (_, e) => BeginInteraction(e, which);
        g.Children.Add(grip);
    }

    // Press on empty panel background, drag from gaps between icons, release:
    // the whole panel moves/resizes as if native, like CymeRex for Windows.
    private void AttachDrag()
    {

        // Per-panel layout features: hover selects only THIS panel's nubs.
        ZaldeDor.Layouts.LayoutFeatures.HookTitleBar(_titleBar);
        // A press on the title bar always means a move.
        _titleBar.PointerPressed += (_, e) => BeginInteraction(e, Grip.None);
        // Right-click on a panel's title bar opens the same panel/size menu
        // as the floater's panels section (folder panels add folder items).
        _titleBar.PointerReleased += (_, e) =>
        {
            // Only a release that ended a right-button press opens the menu; other releases are
            // left to the Container's release handler.
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            ContextMenu menu;
            // A supplied MenuBuilder replaces the default menu entirely; otherwise content items
            // come first, then the colour item.
            if (MenuBuilder != null)
            {
                menu = MenuBuilder(this);
            }
            else
            {
                menu = new ContextMenu();
                if (Content is ZaldeDor.Panels.IPanelContextMenu pme)
                    foreach (var mi in pme.BuildContextMenuItems()) menu.Items.Add(mi);
                // The separator is added only when the content contributed items, so a menu never
                // opens with a bare separator.
                if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                menu.Items.Add(ZaldeDor.Layouts.PanelColors.MenuItem());
            }
            menu.Open(_titleBar);
            e.Handled = true;
        };

        // Left-drag from anywhere on an empty panel area / its gaps.
        Container.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Ignores the press if an interaction is already active, so a second press cannot
            // reset the recorded start point.
            if (_pressed) return;
            // Presses that land on or inside controls with their own click behaviour are left to
            // those controls.
            if (IsInteractive(e.Source as Visual)) return;
            BeginInteraction(e, Grip.None); // None = move
        }, RoutingStrategies.Bubble);
        // Tunnel: any click inside the panel (including on a control that
        // marked the event handled) brings the panel to front.
        Container.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
            Activated?.Invoke(this, EventArgs.Empty), RoutingStrategies.Tunnel, handledEventsToo: true);
        // Tunnel handlers run at Container before any child; because BeginInteraction captures the
        // pointer to Container, moves and releases outside the box still arrive here.
        Container.AddHandler(InputElement.PointerMovedEvent, (_, e) => OnMoved(e),
            RoutingStrategies.Tunnel, false);
        Container.AddHandler(InputElement.PointerReleasedEvent, (_, e) => EndInteraction(),
            RoutingStrategies.Tunnel, false);
        Container.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => EndInteraction(),
            RoutingStrategies.Tunnel, false);
    }

    /// <summary>
    /// Walks from the press source up the visual tree and stops at the first interactive control or
    /// tagged grid item; if none is found, the press counts as empty space.
    /// </summary>
    private static bool IsInteractive(Visual v)
    {
        while (v != null)
        {
            if (v is TextBox or Button or ScrollBar or ListBoxItem or
                     Avalonia.Controls.Primitives.Thumb or Slider or
                     Image or ComboBox)                     // icons double-click to open
                return true;
            // Individual grid items still drag on click;
            // only the deadspace fires a panel drag.
            if (v is Border item && item.Tag is Panels.GridItem) return true;
            v = v.GetVisualParent() as Visual;
        }
        return false;
    }

    private void BeginInteraction(PointerPressedEventArgs e, Grip grip)
    {
        if (PositionsLocked) return;   // view lock: panels stay put
        var point = e.GetCurrentPoint(Container);
        // Only a left press starts an interaction; others return without marking the event
        // handled.
        if (!point.Properties.IsLeftButtonPressed) return;

        // Positions are Canvas attached properties, so without a Canvas parent there is nothing to
        // move.
        if (Container.Parent is not Canvas canvas) return;

        _pressed = true;
        _dragging = false;
        _grip = grip;
        _pressAt = e.GetPosition(canvas);
        _startRect = Bounds;
        // Capture keeps move and release events coming to Container after the pointer leaves the
        // box.
        e.Pointer.Capture(Container);
        // Handled stops the Container's bubble handler from calling BeginInteraction a second time
        // for the same press.
        e.Handled = true;
    }

    private void OnMoved(PointerEventArgs e)
    {
        if (!_pressed) return;
        if (Container.Parent is not Canvas canvas) return;

        var now = e.GetPosition(canvas);
        double dx = now.X - _pressAt.X;
        double dy = now.Y - _pressAt.Y;

        // Pointer moves under 5 px on both axes are still a click, so the title bar's right-click
        // menu and plain clicks don't start a drag.
        if (!_dragging && Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold) return;   // click threshold
        if (!_dragging)
        {
            _dragging = true;
            IsInteracting = true;                                  // silences the resting character
            // Content is always hidden during a move; during a resize it is hidden only when the
            // setting asks for it.
            if (_grip == Grip.None || Settings.AppSettings.Current.HideIconsDuringResize)
                _contentHost.IsVisible = false;       // hide the full layout while moving/resizing
        }

        if (_grip == Grip.None)
            ApplyMove(dx, dy);
        else
            ApplyResize(dx, dy);
        Moving?.Invoke(this, EventArgs.Empty);      // window/sweep reacts in real time
        e.Handled = true;
    }

    /// <summary>
    /// New position is start plus total delta. The screen clamp runs first and snapping second, so
    /// the snapped position is the one placed and the guides shown.
    /// </summary>
    private void ApplyMove(double dx, double dy)
    {
        var s = Settings.AppSettings.Current;
        double newX = _startRect.X + dx;
        double newY = _startRect.Y + dy;
        double w = _startRect.Width, h = _startRect.Height;
        if (s.RestrictPanelsToScreen && Container.Parent is Canvas cvs)
        {
            (newX, newY) = PanelSnap.ClampToCanvas(newX, newY, w, h, cvs.Bounds.Size);
        }
        double? gx = null, gy = null;
        if (s.SnapPanelsEnabled)
            (newX, newY, gx, gy) = PanelSnap.Snap(newX, newY, w, h, SnapTargets?.Invoke(), s.SnapThreshold);
        Canvas.SetLeft(Container, newX);
        Canvas.SetTop(Container, newY);
        SnapGuides?.Invoke(gx, gy);
        MakeCustom();
    }

    /// <summary>
    /// Example: NW grip, start (100,100,200,150), dx 250 gives width -50, raised to 60, and left
    /// 300 - 60 = 240, so the right edge stays at 300.
    /// </summary>
    private void ApplyResize(double dx, double dy)
    {
        double left = _startRect.X, top = _startRect.Y;
        double width = _startRect.Width, height = _startRect.Height;

        bool moveTop = _grip is Grip.N or Grip.NW or Grip.NE;
        bool moveBottom = _grip is Grip.S or Grip.SW or Grip.SE;
        bool moveLeft = _grip is Grip.W or Grip.NW or Grip.SW;
        bool moveRight = _grip is Grip.E or Grip.NE or Grip.SE;

        if (moveRight) width = _startRect.Width + dx;
        if (moveBottom) height = _startRect.Height + dy;
        if (moveLeft)
        {
            width = _startRect.Width - dx;
            if (width < MinWidth) width = MinWidth;
            left = _startRect.Right - width;
        }
        if (moveTop)
        {
            height = _startRect.Height - dy;
            if (height < MinHeight) height = MinHeight;
            top = _startRect.Bottom - height;
        }
        var s = Settings.AppSettings.Current;
        if (s.SnapPanelsEnabled)
        {
            // The edges opposite the dragged ones, which must stay put when a snapped left or top
            // edge changes the size.
            double fixedR = _startRect.Right, fixedB = _startRect.Bottom;
            var (sl, st, sr, sb, vx, vy)
                = PanelSnap.ResizeSnap(SnapTargets?.Invoke(), s.SnapThreshold,
                                           moveLeft, moveTop, moveRight, moveBottom,
                                           left, top, left + width, top + height);
            // A snapped left edge recomputes width from the fixed right edge; a snapped right edge
            // grows from the unchanged start X instead.
            if (moveLeft && sl.HasValue)
            {
                width = Math.Max(MinWidth, fixedR - sl.Value);
                left = fixedR - width;
            }
            else if (moveRight && sr.HasValue)
            {
                width = Math.Max(MinWidth, sr.Value - _startRect.X);
            }
            // Same rule vertically: a snapped top is measured from the fixed bottom, and a snapped
            // bottom from the start Y.
            if (moveTop && st.HasValue)
            {
                height = Math.Max(MinHeight, fixedB - st.Value);
                top = fixedB - height;
            }
            else if (moveBottom && sb.HasValue)
            {
                height = Math.Max(MinHeight, sb.Value - _startRect.Y);
            }
            SnapGuides?.Invoke(vx, vy);
        }
        // Final floor for every grip, including right and bottom drags that went below the
        // minimum.
        Container.Width = Math.Max(MinWidth, width);
        Container.Height = Math.Max(MinHeight, height);
        Canvas.SetLeft(Container, left);
        Canvas.SetTop(Container, top);
        MakeCustom();
    }

    /// <summary>
    /// Converts the current canvas position into an offset from the floater's top-left and switches
    /// to the Custom anchor, so later UpdatePosition calls keep that spacing. Example: floater at
    /// (500,300), panel at (520,250) gives offset (20,-50).
    /// </summary>
    private void MakeCustom()
    {
        Point origin = FloaterPosition?.Invoke() ?? new Point(0, 0);
        Anchor = AnchorEdge.Custom;
        CustomOffset = new Point(Canvas.GetLeft(Container) - origin.X, Canvas.GetTop(Container) - origin.Y);
    }

    /// <summary>
    /// Runs on both release and capture loss; the _pressed guard makes whichever comes second a
    /// no-op.
    /// </summary>
    private void EndInteraction()
    {
        if (!_pressed) return;
        bool wasDragging = _dragging;
        bool wasMove = _grip == Grip.None;
        var s = Settings.AppSettings.Current;
        // Nothing else movable under this one: snap it off. A custom-moved
        // panel keeps no-overlap standing for every move after.
        if (wasDragging && wasMove && !s.AllowPanelOverlap)
        {
            double w = Container.Width, h = Container.Height;
            var (rx, ry) = PanelSnap.ResolveOverlap(Canvas.GetLeft(Container),
                Canvas.GetTop(Container), w, h, SnapTargets?.Invoke());
            if (s.RestrictPanelsToScreen && Container.Parent is Canvas cvs2)
                (rx, ry) = PanelSnap.ClampToCanvas(rx, ry, w, h, cvs2.Bounds.Size);
            Canvas.SetLeft(Container, rx);
            Canvas.SetTop(Container, ry);
            MakeCustom();
        }
        // Guides are only ever shown during a drag, so only a drag clears them.
        if (wasDragging) SnapGuides?.Invoke(null, null);
        _pressed = false;
        _dragging = false;
        _grip = Grip.None;
        IsInteracting = false;
        // Content is shown again unconditionally, covering both the move and the resize hiding
        // rules.
        _contentHost.IsVisible = true;

        // A plain click that never crossed the threshold raises no events and logs nothing.
        if (wasDragging)
        {
            System.Console.WriteLine(
                $"[{Name}] now {Container.Width:0}x{Container.Height:0} " +
                $"at offset {CustomOffset.X:0},{CustomOffset.Y:0} from the dot");
            UserMovedOrResized?.Invoke(wasMove);   // marks the layout Custom
            GeometryChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Places the panel at the floater's position plus OffsetFromFloater. Only an active drag
    /// blocks it; a press that has not yet crossed the threshold still follows.
    /// </summary>
    public void UpdatePosition(double floaterLeft, double floaterTop, double floaterW, double floaterH)
    {
        if (_dragging) return; // live-follow fights the drag; resume on release
        Point offset = OffsetFromFloater(floaterW, floaterH);
        double nx = floaterLeft + offset.X, ny = floaterTop + offset.Y;
        // Clamping needs a set Width and Height, so it is skipped while either is NaN.
        if (Settings.AppSettings.Current.RestrictPanelsToScreen
            && Container.Parent is Canvas cv && !double.IsNaN(Container.Width)
            && !double.IsNaN(Container.Height))
            (nx, ny) = PanelSnap.ClampToCanvas(nx, ny, Container.Width,
                Container.Height, cv.Bounds.Size);
        Canvas.SetLeft(Container, nx);
        Canvas.SetTop(Container, ny);
    }

    /// <summary>
    /// Custom returns the stored offset. Otherwise the offset comes from panel and floater sizes
    /// with a 2 px gap. Example: OappsRight, floater 40x40, panel height 200 gives (42,-160): just
    /// right of the floater, bottoms aligned.
    /// </summary>
    public Point OffsetFromFloater(double floaterW, double floaterH)
    {
        if (Anchor == AnchorEdge.Custom) return CustomOffset;

        double w = Container.Width, h = Container.Height;
        return Anchor switch
        {
            AnchorEdge.OappsRight => new Point(floaterW + 2, floaterH - h),
            AnchorEdge.UserBelowLeft => new Point(floaterW - w, floaterH + 2),
            AnchorEdge.FilesBelowRight => new Point(floaterW + 2, floaterH + 2),
            _ => new Point(floaterW - w, -h - 2)
        };
    }

    /// <summary>
    /// Resets anchor and size only; the panel moves to its home spot on the next UpdatePosition.
    /// </summary>
    public void GoHome()
    {
        Anchor = DefaultAnchor;
        CustomOffset = new Point(0, 0);
        Container.Width = DefaultWidth;
        Container.Height = DefaultHeight;
    }

    // View-sync: apply a peer's recorded placement to this same-named panel.
    public void Restore(AnchorEdge anchor, Point offset, double width, double height)
    {
        // Anchor and offset are taken as given; a width or height below the minimums is ignored,
        // leaving the current size.
        Anchor = anchor;
        CustomOffset = offset;
        if (width >= MinWidth) Container.Width = width;
        if (height >= MinHeight) Container.Height = height;
    }

    /// <summary>
    /// Built from the Canvas attached properties and the explicit Width and Height, so any that
    /// were never set read as NaN.
    /// </summary>
    public Rect Bounds
    {
        get
        {
            return new Rect(Canvas.GetLeft(Container), Canvas.GetTop(Container), Container.Width, Container.Height);
        }
    }

    public bool IsVisible
    {
        get { return Container.IsVisible; }
        set { Container.IsVisible = value; }
    }
}
