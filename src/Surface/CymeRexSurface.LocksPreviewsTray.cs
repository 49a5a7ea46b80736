using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZaldeDor.Behaviour;
using ZaldeDor.Capture;
using ZaldeDor.Layouts;
using ZaldeDor.Licensing;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Surface;

// The surface's panel events, panel locks, previews, tray, tier check and the panel-menu helpers.
public partial class CymeRexSurface : Window, ILayoutSurface
{
    // Assigned by InitializeComponent, as a XAML loader would.
    internal Canvas MainCanvas = null!;
    internal Border Floater = null!;

    // The window a middle-click hid the preview of: not shown again until another one is hovered.
    private nint _previewSuppressed;
    // The last menu each panel's title bar opened, so a move or resize can close it.
    private readonly Dictionary<PanelHost, ContextMenu> _panelMenus = new();

    /// <summary>A second launch: the running copy wakes and comes to the pointer.</summary>
    public void ShowFromOutside()
    {
        Console.WriteLine("[surface] second launch: showing the running copy");
        if (Dormant) Dormant = false;
        else Reveal();
    }

    /// <summary>The panel type a start switch (--notepad and the like) asked for, or null.</summary>
    internal string? StartPanel { get; init; }

    /// <summary>
    /// A start switch's panel: CymeRex is revealed as a summon reveals it, that panel comes
    /// forward, and its text box, where it has one (the Notepad), takes the keyboard.
    /// </summary>
    private void SurfaceStartPanel(string type)
    {
        Reveal();
        var host = _panels.FirstOrDefault(p => p.Type == type);
        if (host == null) return;
        if (host.Hidden) Unhide(host);
        BringPanelToFront(host);
        EnforceLockedPanelZOrder();
        if (host.Content.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(t => t.IsEffectivelyVisible) is not { } box) return;
        // The window-opened hook leaves the surface out, so it asks for the keyboard itself.
        if (TryGetPlatformHandle() is { } h) X11Windows.Activate(h.Handle);
        // A panel shown just now is laid out first: its text box joins the window only then.
        UpdateLayout();
        box.Focus();
        Console.WriteLine($"[surface] start panel '{host.Name}' takes the keyboard");
    }

    /// <summary>
    /// Any summon gesture (double-tap key, mouse button, hotkey, raw-key combos, the tray icon):
    /// shows CymeRex at the pointer, or hides it when it is already up. A press that arrives twice
    /// (two watchers, or the status area's double report) within SamePressMs counts once. May be
    /// called off the UI thread.
    /// </summary>
    private void SummonGesture(string what)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SummonGesture(what));
            return;
        }
        var now = DateTime.UtcNow;
        if ((now - _lastSummonGesture).TotalMilliseconds < SamePressMs) return;
        _lastSummonGesture = now;
        if (_appearanceClosed) return;
        if (Dormant) { Dormant = false; return; }
        if (_revealed && _floater.IsVisible)
        {
            Console.WriteLine($"[surface] {what}: dismiss");
            Dismiss();
            return;
        }
        Console.WriteLine($"[surface] {what}: summon");
        Reveal();
    }

    // ---------------- Panel events ----------------

    // A panel asked to close (Esc in it): it goes until the next reveal, without being hidden for good.
    private void ClosePanel(PanelHost host)
    {
        host.IsVisible = false;
        ApplyInputShape();
        NoteAction();
        Console.WriteLine($"[surface] closed panel '{host.Name}' until the next reveal");
    }

    // A closed Files panel has nothing left for a pending auto-hide to do.
    private void OnFilesPanelClosed(PanelHost host)
    {
        if (IsPrimaryFiles(host)) _filesHide.Stop();
    }

    private void OnPanelAction(PanelHost host) => NoteAction();

    // While a panel's own menu is open CymeRex stays up; closing it starts the grace period.
    private void OnPanelMenuOpenChanged(PanelHost host, bool open)
    {
        _menuOpen = open;
        if (open) _lastAction = DateTime.UtcNow;
        else NoteAction();
    }

    private void ClosePanelMenu(PanelHost host)
    {
        if (_panelMenus.Remove(host, out var menu) && menu.IsOpen) menu.Close();
    }

    // ---------------- Saved panel state ----------------

    // The PanelGeometry fields that Snapshot leaves to the panel menus.
    private void RestorePanelMenuState(PanelHost host, PanelGeometry g)
    {
        host.AutoFitToIcons = g.AutoFitToIcons;
        host.LongTooltips = g.LongTooltips;
        if (g.ShowItemLabels is bool labels) host.ShowItemLabels = labels;
        host.UserGridSortMode = g.UserGridSortMode;
        host.OappsIconColumns = g.OappsIconColumns;
        host.LockedToPanelId = g.LockedToPanelId;
        host.LockOffsetX = g.LockOffsetX;
        host.LockOffsetY = g.LockOffsetY;
        host.DisplayName = g.Name;
        if (host.Content is not FilesContent files) return;
        files.HideLabels = g.HideFileLabels;
        if (Enum.TryParse<FilesViewMode>(g.ViewMode, out var mode)) files.ViewMode = mode;
        if (!string.IsNullOrEmpty(g.FilesFolder) && Directory.Exists(g.FilesFolder)
            && !string.Equals(files.CurrentFolder, g.FilesFolder, StringComparison.Ordinal))
            files.ShowFolder(g.FilesFolder);
    }

    private void SnapshotPanelMenuState(PanelHost host, PanelGeometry g)
    {
        g.AutoFitToIcons = host.AutoFitToIcons;
        g.LongTooltips = host.LongTooltips;
        g.ShowItemLabels = host.ShowItemLabels;
        g.UserGridSortMode = host.UserGridSortMode;
        g.OappsIconColumns = host.OappsIconColumns;
        g.LockedToPanelId = host.LockedToPanelId;
        g.LockOffsetX = host.LockOffsetX;
        g.LockOffsetY = host.LockOffsetY;
        g.Name = host.DisplayName;
        if (host.Content is not FilesContent files) return;
        g.HideFileLabels = files.HideLabels;
        g.ViewMode = files.ViewMode.ToString();
        g.FilesFolder = files.CurrentFolder;
    }

    // ---------------- Auto-fit ----------------

    // The primaries follow their global setting; every other panel its own menu tick.
    private bool AutoFitOn(PanelHost host) => !host.IsBuiltInPrimary ? host.AutoFitToIcons : host.Type switch
    {
        "User" => S.PrimaryUserAutoFit,
        "Files" => S.PrimaryFilesAutoFit,
        _ => S.PrimaryOappsAutoFit,
    };

    private static bool SupportsAutoFit(PanelHost host) =>
        host.Content is UserAppsContent or FilesContent or OpenAppsContent;

    /// <summary>An Open Apps panel with a fixed column count is sized to that many icons per row.</summary>
    private void ApplyColumnLayout(PanelHost host)
    {
        if (host.Content is not OpenAppsContent o || host.OappsIconColumns <= 0 || host.IsInteracting) return;
        var slots = o.Grid.SlotSizes();
        if (slots.Count == 0) return;
        var c = host.Container;
        double chromeWidth = c.BorderThickness.Left + c.BorderThickness.Right + 2;
        double gridHeight = o.Grid.Bounds.Height;
        double chromeHeight = gridHeight > 0 && c.Height > gridHeight
            ? c.Height - gridHeight
            : c.BorderThickness.Top + c.BorderThickness.Bottom + 15 + 16;
        var (_, width, height) = PackRows(slots, host.OappsIconColumns * slots.Max(z => z.Width) + 0.5);
        c.Width = Math.Max(PanelHost.MinWidth, Math.Ceiling(width + chromeWidth));
        c.Height = Math.Max(PanelHost.MinHeight, Math.Ceiling(height + chromeHeight + 2));
        RepositionPanels();
    }

    /// <summary>Flows the slots left to right, wrapping before a row would pass maxWidth: the row
    /// count, the widest row and the summed row heights.</summary>
    private static (int Rows, double Width, double Height) PackRows(List<Size> slots, double maxWidth)
    {
        int rows = 0;
        double width = 0, height = 0, rowWidth = 0, rowHeight = 0;
        foreach (var slot in slots)
        {
            // A slot wider than maxWidth still gets a row of its own.
            if (rows == 0 || (rowWidth > 0 && rowWidth + slot.Width > maxWidth))
            {
                height += rowHeight;
                rows++;
                rowWidth = rowHeight = 0;
            }
            rowWidth += slot.Width;
            rowHeight = Math.Max(rowHeight, slot.Height);
            width = Math.Max(width, rowWidth);
        }
        return (rows, width, height + rowHeight);
    }

    // ---------------- Panel locks ----------------
    // A panel locked to another keeps its offset from it: it travels with that panel, is drawn
    // above it and does not snap to it. Dragging the locked panel itself sets a new offset.

    private PanelHost? PanelNamed(string? name) => name == null ? null : _panels.FirstOrDefault(p => p.Name == name);

    // Whether p's lock chain reaches target.
    private bool LockedUnder(PanelHost p, PanelHost target)
    {
        for (int hops = 0; hops < _panels.Count && PanelNamed(p.LockedToPanelId) is { } next; hops++)
        {
            if (next == target) return true;
            p = next;
        }
        return false;
    }

    private bool LockRelated(PanelHost a, PanelHost b) => LockedUnder(a, b) || LockedUnder(b, a);

    private void ResolvePanelLockOffsets()
    {
        double fw = _floater.Width, fh = _floater.Height;
        // A chain (A on B on C) settles in as many passes as it has locks.
        int passes = _panels.Count(p => p.LockedToPanelId != null);
        for (int pass = 0; pass < passes; pass++)
            foreach (var p in _panels)
            {
                if (PanelNamed(p.LockedToPanelId) is not { } target) continue;
                var t = target.OffsetFromFloater(fw, fh);
                if (p.IsInteracting)
                {
                    p.LockOffsetX = p.CustomOffset.X - t.X;
                    p.LockOffsetY = p.CustomOffset.Y - t.Y;
                    continue;
                }
                p.Anchor = AnchorEdge.Custom;
                p.CustomOffset = new Point(t.X + p.LockOffsetX, t.Y + p.LockOffsetY);
            }
    }

    private void EnforceLockedPanelZOrder()
    {
        int passes = _panels.Count(p => p.LockedToPanelId != null);
        for (int pass = 0; pass < passes; pass++)
            foreach (var p in _panels)
                if (PanelNamed(p.LockedToPanelId) is { } target && p.Container.ZIndex <= target.Container.ZIndex)
                    p.Container.ZIndex = Math.Min(39, target.Container.ZIndex + 1);
    }

    private MenuItem LockItem(PanelHost host)
    {
        var item = new MenuItem { Header = "🔗 Lock to Panel" };
        ToolTip.SetTip(item, "Keep this panel where it is beside another panel: it then moves with that panel.");
        if (PanelNamed(host.LockedToPanelId) is { } current)
            item.Items.Add(Mi("Unlock from " + current.Title, () => LockTo(host, null)));
        // Panels already locked under this one are left out, so no lock loop can be made.
        foreach (var other in _panels.Where(p => p != host && !LockedUnder(p, host)))
            item.Items.Add(Check(other.Title, host.LockedToPanelId == other.Name, () => LockTo(host, other)));
        return item;
    }

    internal void LockTo(PanelHost host, PanelHost? target)
    {
        host.LockedToPanelId = target?.Name;
        if (target != null)
        {
            host.LockOffsetX = host.Bounds.X - target.Bounds.X;
            host.LockOffsetY = host.Bounds.Y - target.Bounds.Y;
            EnforceLockedPanelZOrder();
        }
        RepositionPanels();
        SaveLayout();
        NoteAction();
        Console.WriteLine(target == null ? $"[surface] '{host.Name}' unlocked" : $"[surface] '{host.Name}' locked to '{target.Name}'");
    }

    // ---------------- Previews ----------------
    // Hovering an Open Apps icon shows the window's live thumbnail below that panel; a pinned
    // preview is a window of its own that stays where it was pinned.

    private Rect? PreviewBounds =>
        _preview is { IsVisible: true } p && double.IsFinite(Canvas.GetLeft(p)) && double.IsFinite(Canvas.GetTop(p))
            ? new Rect(Canvas.GetLeft(p), Canvas.GetTop(p), p.Width, p.Height)
            : null;

    private HoverPreview Preview()
    {
        if (_preview != null) return _preview;
        var p = new HoverPreview();
        p.GeometryChanged += ApplyInputShape;
        p.MenuOpenChanged += open => OnPanelMenuOpenChanged(_previewHost!, open);
        p.PinRequested += (target, label) => PinPreview(target, label, p.TargetIcon);
        p.MiddleHidden += () => _previewSuppressed = p.Target;
        _canvas.Children.Add(p);
        return _preview = p;
    }

    private void HookPreview(PanelHost host, OpenAppsContent oapps)
    {
        if (!FeatureGate.IsAvailable(Feature.LivePreviewPanel)) return;
        oapps.TaskHover += (w, icon, entered) =>
        {
            if (!entered)
            {
                if (_preview?.Owner == oapps) _preview.ScheduleHide();
                return;
            }
            if (w.Id == _previewSuppressed || !_revealed) return;
            _previewSuppressed = 0;
            ShowPreview(host, oapps, w, icon);
        };
        oapps.PinPreviewRequested += w => PinPreview(w.Id, w.Label, _preview?.Target == w.Id ? _preview.TargetIcon : null);
    }

    private void ShowPreview(PanelHost host, OpenAppsContent oapps, X11Window w, Bitmap? icon)
    {
        _previewHost = host;
        Preview().ShowFor(oapps, w, icon, () => host.IsVisible ? host.Bounds : null,
            () => oapps.Grid.IsPointerOver, oapps.Grid.IconSize, 4);
    }

    private void RepositionPreview()
    {
        if (_preview?.IsShowing == true) _preview.ApplyZoomConstraints(raise: false);
    }

    // A dismiss takes the preview with it, and remembers it for the next reveal.
    private void HidePreviewOnDismiss()
    {
        if (_preview is not { IsShowing: true } p) return;
        if (p.Owner is OpenAppsContent oapps && _previewHost != null)
            _savedPreview = (p.Target, _previewHost, oapps, p.TargetIcon!);
        p.Hide(force: true);
    }

    private void RestorePreviewOnReveal()
    {
        if (_savedPreview is not { } saved) return;
        _savedPreview = null;
        if (!_panels.Contains(saved.owner) || !saved.owner.IsVisible) return;
        if (X11Windows.GetWindow(saved.window) is { } w) ShowPreview(saved.owner, saved.content, w, saved.bitmap);
    }

    private void ShutdownPreviews()
    {
        _preview?.Hide(force: true);
        foreach (var w in _pinnedPreviews.ToList()) w.Close();
    }

    private void PinPreview(nint target, string label, Bitmap? icon)
    {
        if (_pinnedPreviews.FirstOrDefault(w => w.TargetWindow == target) is { } open)
        {
            open.RestoreTopmost();
            return;
        }
        var (ox, oy) = WindowOrigin();
        PixelPoint at;
        double width = 356, height = 200;
        if (PreviewBounds is { } b && _preview!.Target == target)
        {
            at = new PixelPoint(ox + (int)b.X, oy + (int)b.Y);
            (width, height) = (b.Width, b.Height);
        }
        else at = X11Pointer.GetPosition() is { } m ? new PixelPoint(m.x, m.y) : new PixelPoint(ox + 100, oy + 100);
        var pinned = new PinnedPreviewWindow(target, label, at, width, height, icon);
        pinned.Closed += (_, _) => _pinnedPreviews.Remove(pinned);
        _pinnedPreviews.Add(pinned);
        pinned.Show();
        if (_preview?.Target == target) _preview.Hide(force: true);
        Console.WriteLine($"[preview] pinned '{label}'");
    }

    /// <summary>The Pin Preview action: pins the preview on show, or says how to get one.</summary>
    internal void PinShowingPreview()
    {
        if (_preview is not { IsShowing: true } p)
        {
            LayoutToast.Show("CymeRex", "No preview is showing - hover an icon in an Open Apps panel first.", 3000);
            return;
        }
        string label = p.TargetLabel;
        PinPreview(p.Target, label, p.TargetIcon);
        LayoutToast.Show("CymeRex", "📌 Pinned the preview of " + label, 3000);
    }

    /// <summary>The floater on screen, for Open Apps' windows attached to it: null until it is placed.</summary>
    private (PixelRect rect, double opacity, bool shown)? FloaterScreenPlacement()
    {
        double left = Canvas.GetLeft(_floater), top = Canvas.GetTop(_floater);
        if (!double.IsFinite(left) || !double.IsFinite(top)) return null;
        var (ox, oy) = WindowOrigin();
        return (new PixelRect(ox + (int)left, oy + (int)top, (int)_floater.Width, (int)_floater.Height),
            _floater.Opacity, _revealed && !Dormant && _floater.IsVisible);
    }

    // ---------------- Free tier ----------------

    /// <summary>The saved panels a free-tier copy leaves out at start: the same per-type quota a new
    /// free user gets, the primaries counted.</summary>
    private HashSet<string> ParkedAtLoad() =>
        FeatureTier.ComputeParked(_layout.Panels
                .Where(kv => !string.IsNullOrEmpty(kv.Value.Type) && !_panels.Any(p => p.Name == kv.Key))
                .Select(kv => (kv.Key, kv.Value.Type!)))
            .Select(p => p.Name).ToHashSet();

    // Once per run, on the first reveal: which saved panels the free tier set aside.
    private void CheckTier()
    {
        if (_freeTierNoticeShown || _parkedPanels.Count == 0) return;
        _freeTierNoticeShown = true;
        _ = NetworkDialogs.MessageAsync("CymeRex - Free Version",
            "This copy runs the free version, so these saved panels are set aside for now:\n\n" +
            FeatureTier.DescribeParked(_parkedPanels.Select(kv => (kv.Key, kv.Value.Type ?? ""))) +
            "\n\nNothing is deleted: they come back with the full version.");
    }

    // ---------------- Tray ----------------

    private void ApplyTrayIcon()
    {
        if (!S.UseTrayIcon || !FeatureGate.IsAvailable(Feature.TrayIcon))
        {
            RemoveTray();
            return;
        }
        if (_tray != null) return;
        var stop = new NativeMenuItem("⏹ Stop Active Recording");
        stop.Click += (_, _) => _ = CaptureService.Current?.StopActiveRecordingAsync();
        var import = new NativeMenuItem("📥 Import Settings...");
        import.Click += (_, _) => _ = ImportSettingsAsync();
        var menu = new NativeMenu { Items = { stop, import } };
        menu.Opening += (_, _) => stop.IsEnabled = CaptureService.Current?.IsRecording == true;
        _tray = new TrayIcon { ToolTipText = "CymeRex", Menu = menu };
        if (AppIcon() is { } icon) _tray.Icon = new WindowIcon(icon);
        _tray.Clicked += (_, _) => SummonGesture("tray icon");
        _tray.IsVisible = true;
        // Avalonia gives a tray icon its platform side only once it is among the application's icons.
        if (Application.Current is { } app) TrayIcon.SetIcons(app, new TrayIcons { _tray });
        Console.WriteLine("[tray] icon shown");
    }

    private void RemoveTray()
    {
        if (_tray == null) return;
        _tray.IsVisible = false;
        _tray.Dispose();
        _tray = null;
        Console.WriteLine("[tray] icon removed");
    }

    // ---------------- Panel menu helpers ----------------

    private static MenuItem Mi(string header, Action onClick)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += (_, e) =>
        {
            // Clicks bubble up from submenu items; only this item's own click counts.
            if (!ReferenceEquals(e.Source, mi)) return;
            Console.WriteLine("[panelmenu] " + header);
            try { onClick(); }
            catch (Exception ex) { Console.WriteLine($"[panelmenu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); }
        };
        return mi;
    }

    private static MenuItem Check(string header, bool isChecked, Action onClick)
    {
        var mi = Mi(header, onClick);
        mi.ToggleType = MenuItemToggleType.CheckBox;
        mi.IsChecked = isChecked;
        return mi;
    }

    // A tick bound to a setting: saved and announced, so everything reading it repaints.
    private static MenuItem GlobalCheck(string header, Func<bool> get, Action<bool> set, string settingName) =>
        Check(header, get(), () =>
        {
            set(!get());
            S.Save();
            AppSettings.NotifyChanged(settingName);
        });

    private static MenuItem UserSortMenu(Func<int> get, Action<int> set)
    {
        var menu = new MenuItem { Header = "Sort Icons By" };
        int current = get();
        foreach (var (label, mode) in new[] { ("List Order", 0), ("Name", 1), ("Folders, Apps, Files", 2) })
            menu.Items.Add(Check(label, current == mode, () => set(mode)));
        return menu;
    }

    // The Open Apps order is one setting for every Open Apps panel.
    private static MenuItem OappsSortMenu()
    {
        var menu = new MenuItem { Header = "Sort Open Apps By" };
        foreach (var (label, mode) in new[] { ("Native (Z-Order)", SortMode.Native), ("Alphabetical", SortMode.Alphabetical),
                     ("Most Recent", SortMode.MostRecent), ("Most Frequent", SortMode.MostFrequent), ("Stable (No Movement)", SortMode.Stable),
                     ("Folders & Processes (Grouped)", SortMode.GroupedByFolderPath), ("Folders & Processes (Locked)", SortMode.GroupedFolderPathLocked) })
            menu.Items.Add(Check(label, S.SortMode == (int)mode, () =>
            {
                S.SortMode = (int)mode;
                S.Save();
                AppSettings.NotifyChanged(nameof(AppSettings.SortMode));
            }));
        return menu;
    }

    private MenuItem ShowIconsItem() =>
        GlobalCheck("Show Icons", () => !S.HideUserPanelIcons, v =>
        {
            S.HideUserPanelIcons = !v;
            foreach (var p in _panels)
                if (p.Content is UserAppsContent u) u.Grid.RebuildCells();
        }, nameof(AppSettings.HideUserPanelIcons));

    // "This PC" is the file system root, pinned first in User Apps.
    private static MenuItem AddThisPcItem(UserAppsContent ua) =>
        Check("Show This PC", UserAppsSource.IsPinned("/"), () =>
        {
            if (UserAppsSource.IsPinned("/")) UserAppsSource.Unpin("/", out _);
            else UserAppsSource.PinFirst("/");
            ua.Refresh();
        });

    private static void AddTerminalItems(ContextMenu menu, FilesContent files) =>
        menu.Items.Add(Mi("💻 Open Terminal Here", () =>
            Console.WriteLine("[surface] terminal: " + AppLauncher.OpenTerminal(files.CurrentFolder).Message)));

    private ContextMenu PrimaryFilesMenu(PanelHost host)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = host.Title + " (Primary)", IsEnabled = false });
        menu.Items.Add(new Separator());
        menu.Items.Add(Mi("Rename Panel...", () => RenamePanelAsync(host, "Rename Files Panel", byUser: false)));
        menu.Items.Add(Check("Auto-Fit to Icons", S.PrimaryFilesAutoFit, () =>
        {
            S.PrimaryFilesAutoFit = !S.PrimaryFilesAutoFit;
            S.Save(); AppSettings.NotifyChanged(nameof(AppSettings.PrimaryFilesAutoFit));
            FitToIcons(host);
            NoteAction();
        }));
        if (host.Content is FilesContent files)
        {
            menu.Items.Add(Check("Show Labels", !files.HideLabels, () => { files.HideLabels = !files.HideLabels; SaveLayout(); }));
            AddTerminalItems(menu, files);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Mi("Hide Panel", () => HidePanel(host)));
        return menu;
    }

    /// <summary>A new title for the panel; an empty one goes back to its name. A rename the user
    /// made on an added panel can be undone.</summary>
    private async Task RenamePanelAsync(PanelHost host, string title, bool byUser)
    {
        string? before = host.DisplayName;
        string? typed = await NetworkDialogs.TextEntryAsync(title, "Panel title (empty for \"" + host.Name + "\"):", host.Title);
        if (typed == null) return;
        host.DisplayName = typed.Trim();
        string? after = host.DisplayName;
        SaveLayout();
        NoteAction();
        Console.WriteLine($"[surface] '{host.Name}' is titled '{host.Title}'");
        // Undo and redo find the panel by its name when they run: undoing a delete brings the
        // panel back as a new object.
        string name = host.Name;
        if (byUser && before != after)
            UndoService.Push("Rename panel \"" + host.Title + "\"",
                redo: () => { if (_panels.FirstOrDefault(p => p.Name == name) is { } h) h.DisplayName = after!; SaveLayout(); },
                undo: () => { if (_panels.FirstOrDefault(p => p.Name == name) is { } h) h.DisplayName = before!; SaveLayout(); });
    }

    private async Task RemovePanelAsync(PanelHost host)
    {
        if (S.ConfirmPanelDelete && !await NetworkDialogs.ConfirmAsync("Remove Panel",
                "Remove the panel \"" + host.Title + "\"? Undo Last CymeRex Operation brings it back."))
            return;
        DeletePanel(host.Name);
        NoteAction();
    }

    // ---------------- Surface actions ----------------

    /// <summary>Load Settings Backup: CymeRex_Settings_Backup.json from the Desktop, if it is there.</summary>
    internal void LoadSettingsBackup()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CymeRex_Settings_Backup.json");
        if (File.Exists(path)) ImportSettingsFrom(path);
        else LayoutToast.Show("CymeRex", "No settings backup on the Desktop (" + path + ").", 3000);
    }

    /// <summary>Copy Item Under Cursor: what the CymeRex icon under the pointer points at (a
    /// shortcut's path or .desktop file, an open window's program), else its tooltip's text.</summary>
    internal async Task CopyHoveredItem()
    {
        if (!_revealed || X11Pointer.GetPosition() is not { } at) return;
        var (x, y) = ToCanvas(at.x, at.y);
        for (var v = _canvas.InputHitTest(new Point(x, y)) as Control; v != null; v = v.GetVisualParent() as Control)
        {
            string? text = v.Tag is GridItem item ? item.Tag switch
            {
                LaunchItem li => li.Path ?? li.Entry?.SourcePath,
                X11Window w when w.Pid > 0 => X11Behaviour.ExePath(w.Pid),
                _ => null,
            } : null;
            text ??= ToolTip.GetTip(v) switch { string tip => tip, Info.TwoTierTooltip.Card card => card.Long, _ => null };
            if (string.IsNullOrEmpty(text)) continue;
            if (Clipboard != null) await Clipboard.SetTextAsync(text);
            Console.WriteLine("[surface] copied the item under the pointer: " + text);
            return;
        }
    }

    // ---------------- Notification flash ----------------

    private sealed partial class FloaterFlash
    {
        // Lit shows the floater at its opacity, unlit clears it; the opacity transition fades between.
        public void Blink()
        {
            Lit = !Lit;
            Owner._floater.Opacity = Lit ? Target : 0;
        }

        // Blinks until Seconds have passed or CymeRex is summoned; then the floater goes back to
        // its place and, when CymeRex is still hidden, out of sight.
        public void OnTick(object? sender, EventArgs e)
        {
            var o = Owner;
            if (!o._appearanceClosed && !o._revealed && (DateTime.UtcNow - Started).TotalSeconds < Seconds)
            {
                Blink();
                return;
            }
            o._flashTimer?.Stop();
            o._flashTimer = null;
            o._floater.Transitions = null;
            o._floater.Opacity = S.Opacity;
            if (o._appearanceClosed || o._revealed) return;
            o._floater.IsVisible = false;
            o.SetFloater(SavedLeft, SavedTop);
            o.ApplyInputShape();
        }
    }
}
