/*
 * Builds, restores, saves and sizes the panels of the click surface. Add turns a persisted type
 * string into a content widget, wraps it in a PanelHost and wires that content's events, then puts
 * the host in _panels and on the canvas. Layout restore and Snapshot move geometry between the
 * hosts and a PanelLayout, and most size or position changes end in RepositionPanels then
 * SaveLayout. The auto-fit methods derive a panel's size from its item slot sizes and only act on
 * hosts in _fitReady. Hovering a folder in a User panel can show it in the primary Files panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using ZaldeDor.Layouts;
using ZaldeDor.Licensing;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Settings;

namespace ZaldeDor.Surface;

/// <summary>
/// The always-on-top click surface. Arranges the loaded panels around the floater, restores and
/// saves their geometry, and keeps auto-fitting panels sized to their content.
/// </summary>
public partial class CymeRexSurface : Window, ILayoutSurface
{
    /// <summary>Builds the right content widget for a panel's persisted type.</summary>
    private Control CreateContent(string type)
    {
        // Each accepted string is a persisted panel Type; any other string throws
        // ArgumentException, which reaches the caller of Add, so nothing is registered for it.
        return type switch
        {
            "User" => new UserAppsContent(_bindings),
            "Files" => new FilesContent(_bindings),
            "Oapps" => new OpenAppsContent(_bindings),
            "Notepad" => new NotepadContent(),
            "Clipboard" => new ClipboardHistoryContent(),
            "Obs" => new ObsControlContent(),
            "Volume" => new VolumeMixerContent(),
            "Widgets" => new WidgetsContent(),
            "Magnifier" => new MagnifierContent(),
            "InputViz" => new InputVisualizerContent(),
            "Messenger" => new MessengerContent(),
            "WhoIsOnline" => new WhoIsOnlineContent(),
            _ => throw new ArgumentException($"unknown panel type '{type}'"),
        };
    }

    /// <summary>
    /// Steps run in a fixed order: build the content, wrap it, wire the content-specific events,
    /// then register the host in _panels and on the canvas and call WireHost. The panel is only
    /// listed once all its event handlers are attached.
    /// </summary>
    private PanelHost Add(string name, string type, AnchorEdge anchor, double w, double h)
    {
        var content = CreateContent(type);
        var host = new PanelHost(name, content, anchor, w, h)
        {
            Type = type,
            FloaterPosition = () => FloaterCanvasPosition,
        };
        // Panels are repositioned on every Moving step, so panels placed relative to this one
        // follow it during the drag.
        host.Moving += (_, __) => RepositionPanels();
        // A drag or resize may end past its last Moving step (overlap push): the input shape and
        // the panels locked to it follow the final place.
        host.GeometryChanged += (_, __) => { RepositionPanels(); SaveLayout(); };
        // Each build stores the new menu in _panelMenus under its host, replacing the one built
        // before.
        host.MenuBuilder = h => _panelMenus[h] = BuildPanelMenu(h);
        // Only panels that are not the built-in primary close their open menu when the user moves
        // or resizes them.
        if (!host.IsBuiltInPrimary)
            host.UserMovedOrResized += _ => ClosePanelMenu(host);

        switch (content)
        {
            case UserAppsContent user:
                user.CloseRequested += (_, __) => ClosePanel(host);
                user.ActionPerformed += (_, __) => OnPanelAction(host);
                // The delegate is evaluated on each use, so a later change to the setting or the
                // menu tick takes effect without rewiring.
                user.PanelTooltips = () => host.IsBuiltInPrimary ? S.ShowTooltips : host.ShowTooltips;
                user.FolderHover += OnUserFolderHover;
                user.MenuOpenChanged += open => OnPanelMenuOpenChanged(host, open);
                user.FolderLocked += OnUserFolderLocked;
                user.OpenAsFilesPanelRequested += OpenFolderAsFilesPanel;
                // The built-in panel follows its global settings, as its menu sets them; added
                // panels their own menu ticks.
                user.Grid.PanelLongTooltips = () => host.IsBuiltInPrimary ? S.LongTooltips : host.LongTooltips;
                user.Grid.ShowLabels = () => host.IsBuiltInPrimary ? S.ShowItemLabels : host.ShowItemLabels;
                user.Grid.ShowIcons = () => !S.HideUserPanelIcons;
                user.SortMode = () => host.IsBuiltInPrimary ? S.PrimaryUserSortMode : host.UserGridSortMode;
                // A freshly loaded list resizes the panel, subject to the guards in FitToIcons.
                user.ListLoaded += (_, __) => FitToIcons(host);
                // Only the primary User panel (default anchor UserBelowLeft) turns auto-fit off,
                // and only for a resize, where moved is false; a plain move keeps it on.
                if (host.DefaultAnchor == AnchorEdge.UserBelowLeft)
                    host.UserMovedOrResized += moved => { if (!moved) AutoFitOffByHand(true); };
                break;

            case FilesContent files:
                files.CloseRequested += (_, __) => ClosePanel(host);
                // Handlers run in the order they were added, so ClosePanel runs before
                // OnFilesPanelClosed.
                files.CloseRequested += (_, __) => OnFilesPanelClosed(host);
                files.ActionPerformed += (_, __) => OnPanelAction(host);
                files.PanelTooltips = () => host.ShowTooltips;
                files.MenuOpenChanged += open => OnPanelMenuOpenChanged(host, open);
                // A small title-bar button that toggles split view; FitToIcons leaves a Files
                // panel alone while it is in split view.
                var split = new Button
                {
                    Content = "◫",
                    FontSize = 10,
                    Width = 16,
                    Height = 14,
                    Padding = new Thickness(0),
                    MinWidth = 0,
                    MinHeight = 0,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = Brush.Parse("#7DA2CE"),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                ToolTip.SetTip(split, "Toggle Split View");
                split.Click += (_, __) => files.ToggleSplitView();
                host.AddTitleButton(split);
                files.Rebuilt += (_, __) => FitToIcons(host);
                if (host.DefaultAnchor == AnchorEdge.FilesBelowRight)
                    host.UserMovedOrResized += moved => { if (!moved) AutoFitOffByHand(false); };
                // Entering the panel cancels a pending auto-hide and counts as user activity.
                host.Container.PointerEntered += (_, __) => _filesHide.Stop();
                host.Container.PointerEntered += (_, __) => _lastAction = DateTime.UtcNow;
                host.Container.PointerExited += (_, __) =>
                {
                    // Leaving schedules the auto-hide only for the primary Files panel with the
                    // setting on; other Files panels stay visible.
                    if (IsPrimaryFiles(host) && S.HideFilesWhenNotHoveringFolder)
                        ScheduleFilesHide();
                };
                break;

            case OpenAppsContent oapps:
                oapps.CloseRequested += (_, __) => ClosePanel(host);
                oapps.ActionPerformed += (_, __) => OnPanelAction(host);
                // Whether a panel is primary comes only from its default anchor, so it holds even
                // after the panel is moved.
                oapps.IsPrimary = host.DefaultAnchor == AnchorEdge.OappsRight;
                oapps.Grid.ShowLabels = () => S.ShowOappsItemLabels;
                oapps.MenuOpenChanged += open => OnPanelMenuOpenChanged(host, open);
                // These static delegates are set only when still null, so the first Open Apps
                // panel created sets them and later panels reuse them; the handle falls back to 0
                // when no platform handle exists.
                OpenAppsContent.SurfaceXid ??= () => TryGetPlatformHandle()?.Handle ?? 0;
                OpenAppsContent.FloaterOnScreen ??= () => FloaterScreenPlacement();
                if (oapps.IsPrimary)
                {
                    // The primary panel uses its own row-packing fit and reports hand moves and
                    // resizes; other Open Apps panels use the square-grid fit.
                    oapps.ListLoaded += (_, __) => FitPrimaryOapps(host, oapps);
                    host.UserMovedOrResized += moved => OnPrimaryOappsMovedOrResized(moved);
                }
                else
                {
                    oapps.ListLoaded += (_, __) => FitToIcons(host);
                }
                // A change in the new-item bar's height grows or shrinks the panel by the same
                // delta.
                oapps.GrowRequested += delta => GrowPanelForNewItemBar(host, delta);
                HookPreview(host, oapps);
                break;

            case NotepadContent notepad:
                notepad.CloseRequested += (_, __) => ClosePanel(host);
                notepad.ActionPerformed += (_, __) => OnPanelAction(host);
                break;

            // Any other IPanelContent only gets close and action handling; content that matches
            // none of these cases gets no handlers here.
            case IPanelContent panel:
                panel.CloseRequested += (_, __) => ClosePanel(host);
                panel.ActionPerformed += (_, __) => OnPanelAction(host);
                break;
        }

        // Content that accepts dropped files gets drop handling on the panel's container.
        if (content is IFileDropTarget dropTarget)
            FileDrops.Attach(host.Container, dropTarget);
        _panels.Add(host);
        _canvas.Children.Add(host.Container);
        WireHost(host);
        return host;
    }

    /// <summary>Layout restore: a persisted panel gets its hidden/tooltip/menu state back and snaps to
    /// its saved anchor and offset. A custom offset that lies off the screen is dropped and the panel
    /// goes back beside the floater, keeping its size.</summary>
    private bool RestoreGeometry(PanelHost host, PanelLayout layout)
    {
        // No saved entry for this name returns false and leaves the host unchanged.
        var g = layout.For(host.Name);
        if (g is null)
            return false;

        host.Hidden = g.Hidden;
        host.ShowTooltips = g.ShowTooltips;
        RestorePanelMenuState(host, g);

        // An anchor name that does not parse keeps the host's current anchor.
        if (!Enum.TryParse<AnchorEdge>(g.Anchor, out var anchor))
            anchor = host.Anchor;
        // A saved size below the minimum is replaced by the container's current size, so a bad
        // entry cannot shrink the panel.
        var restoreWidth = g.Width >= PanelHost.MinWidth ? g.Width : host.Container.Width;
        var restoreHeight = g.Height >= PanelHost.MinHeight ? g.Height : host.Container.Height;
        // Only Custom offsets are checked for reach; offsets under other anchors are restored as
        // saved.
        if (anchor == AnchorEdge.Custom && !OffsetIsReachable(g.Dx, g.Dy, restoreWidth, restoreHeight))
        {
            Console.WriteLine($"[surface] {host.Name} was saved at offset {g.Dx:0},{g.Dy:0}, " +
                              $"which is off a {Width:0}x{Height:0} screen - keeping its size " +
                              "and putting it back beside the dot");
            // The fallback keeps the host's current anchor with a zero offset, but uses the saved
            // size.
            host.Restore(host.Anchor, new Point(0, 0), restoreWidth, restoreHeight);
            return true;
        }
        host.Restore(anchor, new Point(g.Dx, g.Dy), restoreWidth, restoreHeight);
        return true;
    }

    private bool OffsetIsReachable(double dx, double dy, double w, double h)
    {
        // A NaN offset is never reachable.
        if (double.IsNaN(dx) || double.IsNaN(dy)) return false;
        // An offset may exceed the surface by the panel's own size, less a margin. With a
        // 1920x1080 surface and a 300x200 panel, |dx| may reach 1920-60+300 = 2160 and |dy|
        // 1080-15+200 = 1265.
        return Math.Abs(dx) <= Width - 60 + w && Math.Abs(dy) <= Height - 15 + h;
    }

    private void Snapshot(PanelLayout into)
    {
        // Clearing first drops entries for panels closed since the last save, apart from parked
        // ones re-added below.
        into.Panels.Clear();
        foreach (var h in _panels)
        {
            var save = new PanelGeometry
            {
                Anchor = h.Anchor.ToString(), Dx = h.CustomOffset.X, Dy = h.CustomOffset.Y,
                Width = h.Container.Width, Height = h.Container.Height, Type = h.Type,
                Hidden = h.Hidden, ShowTooltips = h.ShowTooltips,
            };
            SnapshotPanelMenuState(h, save);
            into.Set(h.Name, save);
        }
        // Parked panels are only written under names no live panel has taken, so a live panel wins
        // a name clash.
        foreach (var kvp in _parkedPanels)
        {
            if (!into.Panels.ContainsKey(kvp.Key))
                into.Set(kvp.Key, kvp.Value);
        }
        into.PositionsLocked = PanelHost.PositionsLocked;
    }

    /// <summary>Snapshots every panel's current state and writes the layout file.</summary>
    private void SaveLayout()
    {
        // Snapshotting before the save makes the file match the panels as they are now.
        Snapshot(_layout);
        _layout.Save();
    }

    /// <summary>Adds a panel of the given persisted type just below the floater, unless the
    /// feature tier blocks another panel of that type.</summary>
    internal void AddPanel(string type)
    {
        // The tier check gets how many panels of this type already exist; a non-null reason blocks
        // the add.
        var blockReason = FeatureTier.BlockReasonForAdding(type, _panels.Count(p => p.Type == type));
        if (blockReason is not null)
        {
            // Once the message is shown the method returns, so nothing is created or saved.
            NetworkDialogs.MessageAsync("CymeRex - Free Version", blockReason);
            return;
        }

        var label = type switch
        {
            "User" => "User Apps",
            "Oapps" => "Open Apps",
            "Obs" => "OBS Control",
            "Volume" => "Volume Mixer",
            "Messenger" => "Chat Channel",
            "WhoIsOnline" => "Who's Online",
            "Magnifier" => "Magnifier",
            "InputViz" => "Input Visualizer",
            _ => type,
        };
        // Numbering starts at the type's count plus one and steps up until the name is free. With
        // "Files 2" and "Files 3" left, the count is 2, so "Files 3" is tried, is taken, and
        // "Files 4" is used.
        var number = _panels.Count(p => p.Type == type) + 1;
        var name = $"{label} {number}";
        while (_panels.Any(p => p.Name == name))
            name = $"{label} {++number}";
        // An Input Visualizer takes the bare label when no panel has that exact name yet.
        if (type == "InputViz" && !_panels.Any(p => p.Name == label))
            name = label;

        var (w, h) = DefaultSize(type);
        var host = Add(name, type, AnchorEdge.Custom, w, h);
        // A Custom offset of the floater's height plus 2 places the new panel just under the
        // floater.
        host.CustomOffset = new Point(0, _floater.Height + 2);
        RepositionPanels();
        // A panel added while the surface is hidden or dormant stays invisible until it is
        // revealed.
        if (_revealed && !Dormant)
            host.IsVisible = true;
        // The input shape is rebuilt after visibility is set so that it covers the new panel.
        ApplyInputShape();
        SaveLayout();
        _lastAction = DateTime.UtcNow;
        Console.WriteLine("[surface] added panel '" + name + "'");
    }

    /// <summary>Shows a loaded app list as a User panel: refreshes the panel of that name if it
    /// exists, otherwise adds one sized like the User Apps panel and stacked beside it.</summary>
    internal void CreateLoadedPanel(string name, IReadOnlyList<string> paths)
    {
        // An existing panel only matches when both its type is User and its name is equal.
        var existing = _panels.FirstOrDefault(p => p.Type == "User" && p.Name == name);
        if (existing is not null)
        {
            if (existing.Content is UserAppsContent existingList)
                existingList.UseLoadedList(name);
            existing.Hidden = false;
            // A refreshed panel is un-hidden but only shown when the surface is revealed and not
            // dormant.
            existing.IsVisible = _revealed && !Dormant;
            ApplyInputShape();
            SaveLayout();
            Console.WriteLine($"[surface] refreshed loaded panel '{name}' ({paths.Count} items)");
            return;
        }

        // The size is copied from the "User Apps" panel when one exists, otherwise it is 200x200.
        var userApps = _panels.FirstOrDefault(p => p.Name == "User Apps");
        var w = userApps?.Container.Width ?? 200;
        var h = userApps?.Container.Height ?? 200;
        // An unset Avalonia Width or Height is NaN, so NaN and non-positive sizes fall back to
        // 200.
        if (double.IsNaN(w) || w <= 0) w = 200;
        if (double.IsNaN(h) || h <= 0) h = 200;

        var host = Add(name, "User", AnchorEdge.Custom, w, h);
        if (host.Content is UserAppsContent list)
            list.UseLoadedList(name);
        // Add has already listed the new host, so the first loaded panel gets index 0; Math.Max
        // keeps the index from going negative.
        var index = _panels.Count(p => p.Type == "User" && p.Name != "User Apps") - 1;
        var (dx, dy) = PanelLoader.StackOffset(Math.Max(0, index), w, h, 10);
        // Stacking starts from the User Apps panel's offset when it is Custom-anchored, otherwise
        // from just under the floater.
        var origin = userApps is not null && userApps.Anchor == AnchorEdge.Custom
            ? userApps.CustomOffset
            : new Point(0, _floater.Height + 2);
        host.CustomOffset = new Point(origin.X + dx, origin.Y + dy);
        RepositionPanels();
        if (_revealed && !Dormant)
            host.IsVisible = true;
        ApplyInputShape();
        SaveLayout();
        _lastAction = DateTime.UtcNow;
        Console.WriteLine($"[surface] added loaded panel '{name}' ({paths.Count} items)");
    }

    /// <summary>A primary User or Files panel resized by hand stops auto-fitting.</summary>
    private void AutoFitOffByHand(bool user)
    {
        var settings = AppSettings.Current;
        // Returns early when auto-fit is already off, so repeated resizes do not save or notify
        // again.
        if (user ? !settings.PrimaryUserAutoFit : !settings.PrimaryFilesAutoFit)
            return;
        if (user)
            settings.PrimaryUserAutoFit = false;
        else
            settings.PrimaryFilesAutoFit = false;
        settings.Save();
        AppSettings.NotifyChanged(user ? "PrimaryUserAutoFit" : "PrimaryFilesAutoFit");
    }

    /// <summary>Sizes a panel to a roughly square grid of its icons (one column in details view),
    /// clamped to the screen's working area.</summary>
    private void FitToIcons(PanelHost host)
    {
        // Guards: the host must be in _fitReady with auto-fit on and must not be mid-interaction;
        // otherwise its size is left alone.
        if (!_fitReady.Contains(host)) return;
        if (!AutoFitOn(host)) return;
        if (host.IsInteracting) return;

        List<Size> slots;
        double gridHeight;
        var details = false;
        switch (host.Content)
        {
            case UserAppsContent user:
                slots = user.Grid.SlotSizes();
                gridHeight = user.Grid.Bounds.Height;
                break;
            case FilesContent files:
                // Split view has no single tile grid to fit, so the size is left as is.
                if (files.SplitView) return;
                slots = files.TileSizes();
                gridHeight = files.ListHeight;
                details = files.IsDetailsView;
                break;
            case OpenAppsContent oapps:
                slots = oapps.Grid.SlotSizes();
                gridHeight = oapps.Grid.Bounds.Height;
                break;
            default:
                return;
        }

        var container = host.Container;
        var chromeWidth = container.BorderThickness.Left + container.BorderThickness.Right + 2;
        // When the container is taller than the grid, chrome height is measured as the difference;
        // otherwise it is estimated as the borders plus 31.
        var chromeHeight = gridHeight > 0 && container.Height > gridHeight
            ? container.Height - gridHeight
            : container.BorderThickness.Top + container.BorderThickness.Bottom + 15 + 16;
        var count = slots.Count;
        double width, height;
        if (count == 0)
        {
            width = 60;
            height = 60;
        }
        else
        {
            var slotWidth = slots.Max(z => z.Width);
            var slotHeight = slots.Max(z => z.Height);
            // Columns are the ceiling of the square root of the count. For 10 slots of 64x72 with
            // a chrome width of 4, there are 4 columns and (10+3)/4 = 3 rows, so the width is 260
            // and the height is 216 plus chrome height plus 2. Details view uses one column at
            // width 240.
            var columns = details ? 1 : (int)Math.Ceiling(Math.Sqrt(count));
            var rows = (count + columns - 1) / columns;
            width = details ? 240 : Math.Ceiling(columns * slotWidth + chromeWidth);
            height = Math.Ceiling(rows * slotHeight + chromeHeight + 2);
        }

        // The size is capped by the primary screen's working area (or the first screen), then
        // raised to at least 60x60.
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is not null)
        {
            width = Math.Min(width, screen.WorkingArea.Width);
            height = Math.Min(height, screen.WorkingArea.Height);
        }
        width = Math.Max(60, width);
        height = Math.Max(60, height);

        // An unset height is NaN, so the laid-out height is used for the comparison and the offset
        // shift.
        var oldHeight = double.IsNaN(container.Height) ? container.Bounds.Height : container.Height;
        // Changes under half a unit are ignored, so a refit that lands on the same size does not
        // reposition or save.
        if (Math.Abs(width - container.Width) < 0.5 && Math.Abs(height - oldHeight) < 0.5)
            return;
        container.Width = width;
        container.Height = height;
        // For a Custom panel with a negative Y offset, the offset moves by the height change so
        // that offset plus height stays the same. A panel at -300 that shrinks from 300 to 250
        // goes to -250, keeping its bottom edge in place.
        if (host.Anchor == AnchorEdge.Custom && host.CustomOffset.Y < 0)
            host.CustomOffset = new Point(host.CustomOffset.X, host.CustomOffset.Y + (oldHeight - height));
        RepositionPanels();
        SaveLayout();
    }

    /// <summary>
    /// The first Open Apps panel whose default anchor is OappsRight.
    /// </summary>
    private PanelHost? PrimaryOapps =>
        _panels.FirstOrDefault(p => p.Type == "Oapps" && p.DefaultAnchor == AnchorEdge.OappsRight);

    /// <summary>Moving the primary Open Apps panel by hand gives it a custom position; resizing it
    /// by hand stops its auto-fit.</summary>
    private void OnPrimaryOappsMovedOrResized(bool moved)
    {
        var settings = AppSettings.Current;
        // The first hand move turns on the custom position and returns. A move made after that
        // matches neither branch and changes nothing.
        if (moved && !settings.OappsPanelUseCustomPosition)
        {
            settings.OappsPanelUseCustomPosition = true;
            settings.Save();
            AppSettings.NotifyChanged("OappsPanelUseCustomPosition");
            return;
        }
        if (!moved && settings.PrimaryOappsAutoFit)
        {
            settings.PrimaryOappsAutoFit = false;
            settings.Save();
            AppSettings.NotifyChanged("PrimaryOappsAutoFit");
        }
    }

    /// <summary>
    /// Snaps the primary Open Apps panel back to OappsRight with a zero offset, unless custom
    /// positioning is on, it is already there, or it is being dragged.
    /// </summary>
    private void EnforceOappsAnchor()
    {
        var oapps = PrimaryOapps;
        if (oapps is null || AppSettings.Current.OappsPanelUseCustomPosition)
            return;
        // A panel already beside the floater or being dragged is left where it is.
        if (oapps.Anchor == AnchorEdge.OappsRight || oapps.IsInteracting)
            return;
        oapps.Anchor = AnchorEdge.OappsRight;
        oapps.CustomOffset = new Point(0, 0);
        RepositionPanels();
        SaveLayout();
        Console.WriteLine("[surface] Open Apps panel anchored beside the floater again");
    }

    /// <summary>Sizes the primary Open Apps panel to the narrowest row width that keeps the same
    /// row count, within the room left on the floater's screen and the configured caps.</summary>
    private void FitPrimaryOapps(PanelHost host, OpenAppsContent o)
    {
        // Same readiness and interaction guards as FitToIcons, but driven by PrimaryOappsAutoFit.
        if (!_fitReady.Contains(host)) return;
        var settings = AppSettings.Current;
        if (!settings.PrimaryOappsAutoFit || host.IsInteracting) return;

        var slots = o.Grid.SlotSizes();
        if (slots.Count == 0) return;

        var container = host.Container;
        var chromeWidth = container.BorderThickness.Left + container.BorderThickness.Right + 2;
        var gridHeight = o.Grid.Bounds.Height;
        var chromeHeight = gridHeight > 0 && container.Height > gridHeight
            ? container.Height - gridHeight
            : container.BorderThickness.Top + container.BorderThickness.Bottom + 15 + 16;
        // One cell is the icon plus its padding on both sides, used as the unit for the width
        // caps.
        double cell = o.Grid.IconSize + 2 * o.Grid.CellPadding;

        // The floater's centre in canvas units is scaled by PixelScale and offset by the window
        // origin to find the screen it is on; the primary or first screen is the fallback.
        var origin = WindowOrigin();
        double scale = PixelScale;
        var floaterX = Canvas.GetLeft(_floater) + _floater.Width / 2;
        var floaterY = Canvas.GetTop(_floater) + _floater.Height / 2;
        var screen = (double.IsFinite(floaterX) && double.IsFinite(floaterY)
                         ? Screens.ScreenFromPoint(new PixelPoint(origin.Item1 + (int)(floaterX * scale), origin.Item2 + (int)(floaterY * scale)))
                         : null)
                     ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;

        var left = double.IsFinite(Canvas.GetLeft(container)) ? Canvas.GetLeft(container) : 0;
        // Room is the distance from the panel's left edge to the screen's working-area right edge,
        // less 4 and the chrome. For a right edge of 1920, origin 0, scale 1, left 1500 and chrome
        // 4, that gives 412.
        var room = (screen.WorkingArea.Right - origin.Item1) / scale - left - 4 - chromeWidth;
        // If not even one cell fits and there are several items, the panel keeps its size.
        if (room < cell && slots.Count > 1) return;

        var maxWidth = Math.Max(cell, room);
        // A row cap of 6 gives a width of 6 cells plus 0.5, so six whole cells fit.
        if (settings.OappsMaxIconsPerRow > 0)
            maxWidth = Math.Min(maxWidth, settings.OappsMaxIconsPerRow * cell + 0.5);
        if (settings.OappsCapWidthToFilesPanel)
        {
            // When capped to the Files panel, its width is used only while it is shown, not hidden
            // and has a positive width; otherwise 240 is used.
            var files = PrimaryFiles;
            var filesWidth = files is not null && files.IsVisible && !files.Hidden && files.Container.Width > 0
                ? files.Container.Width
                : 240;
            maxWidth = Math.Min(maxWidth, filesWidth - chromeWidth);
        }
        maxWidth = Math.Max(maxWidth, cell);

        // Candidate widths are running sums of slot widths up to maxWidth. With 40-wide slots and
        // maxWidth 170, they are 40, 80, 120 and 160. A candidate is kept when its first item
        // equals that of the packing at maxWidth and its second is smaller; the second and third
        // items then set the width and height.
        var widest = PackRows(slots, maxWidth);
        var best = widest;
        double run = 0;
        foreach (var slot in slots)
        {
            run += slot.Width;
            if (run > maxWidth) break;
            var packed = PackRows(slots, run);
            if (packed.Item1 == widest.Item1 && packed.Item2 < best.Item2)
                best = packed;
        }

        var width = Math.Max(PanelHost.MinWidth, Math.Ceiling(best.Item2 + chromeWidth));
        // A visible new-item bar can widen the panel to its desired width, but only up to the
        // larger of maxWidth plus chrome and 200.
        var bar = o.NewItemBar;
        if (bar is not null && bar.IsVisible)
        {
            bar.Measure(Size.Infinity);
            width = Math.Max(width, Math.Min(Math.Ceiling(bar.DesiredSize.Width + chromeWidth), Math.Max(maxWidth + chromeWidth, 200)));
        }
        var height = Math.Max(PanelHost.MinHeight, Math.Ceiling(best.Item3 + chromeHeight + 2));
        var oldHeight = double.IsNaN(container.Height) ? container.Bounds.Height : container.Height;
        if (Math.Abs(width - container.Width) < 0.5 && Math.Abs(height - oldHeight) < 0.5)
            return;
        container.Width = width;
        container.Height = height;
        if (host.Anchor == AnchorEdge.Custom && host.CustomOffset.Y < 0)
            host.CustomOffset = new Point(host.CustomOffset.X, host.CustomOffset.Y + (oldHeight - height));
        RepositionPanels();
        SaveLayout();
    }

    /// <summary>
    /// A zero delta or a host no longer in _panels is ignored.
    /// </summary>
    private void GrowPanelForNewItemBar(PanelHost host, double delta)
    {
        if (delta == 0 || !_panels.Contains(host))
            return;
        var height = host.Container.Height;
        // An unset or non-positive height falls back to the laid-out height; if that is still
        // non-positive, nothing changes.
        if (double.IsNaN(height) || height <= 0)
            height = host.Container.Bounds.Height;
        if (height <= 0)
            return;
        host.Container.Height = Math.Max(PanelHost.MinHeight, height + delta);
        // As in the fits, a negative Custom offset moves against the delta to keep the bottom edge
        // in place. A height of 200 with delta 30 becomes 230, and an offset of -200 becomes -230.
        if (host.Anchor == AnchorEdge.Custom && host.CustomOffset.Y < 0)
            host.CustomOffset = new Point(host.CustomOffset.X, host.CustomOffset.Y - delta);
        RepositionPanels();
        SaveLayout();
    }

    /// <summary>
    /// Primary means a Files panel whose default anchor is FilesBelowRight.
    /// </summary>
    private static bool IsPrimaryFiles(PanelHost h) =>
        h.Type == "Files" && h.DefaultAnchor == AnchorEdge.FilesBelowRight;

    private PanelHost? PrimaryFiles => _panels.FirstOrDefault(IsPrimaryFiles);

    /// <summary>Hovering a folder in a User panel shows it in the primary Files panel; leaving it
    /// schedules the Files panel's auto-hide when that setting is on.</summary>
    private void OnUserFolderHover(string path, bool entered)
    {
        var settings = AppSettings.Current;
        // Leaving a folder only schedules the hide, and only when that setting is on.
        if (!entered)
        {
            if (settings.HideFilesWhenNotHoveringFolder)
                ScheduleFilesHide();
            return;
        }

        // Entering any folder cancels a pending hide before the checks below can return.
        _filesHide.Stop();
        // While a folder is locked, hovering any other folder does nothing.
        var locked = UserAppsContent.LockedFolder;
        if (locked is not null && locked != path)
            return;
        // Nothing is shown while FloaterAnchor has entries.
        if (FloaterAnchor.Count > 0)
            return;

        var host = PrimaryFiles;
        if (host?.Content is not FilesContent files)
            return;
        var showing = string.Equals(files.CurrentFolder, path, StringComparison.Ordinal);
        // With hover-to-open off, only the folder already on display is kept showing; other
        // folders are not loaded.
        if (!settings.HoverFolderOpensFiles && !showing)
            return;
        // If ShowFolder returns false, the panel is left as it was.
        if (!showing && !files.ShowFolder(path))
            return;
        // The folder may load, but the panel is not shown while the surface is hidden or dormant
        // or the panel is hidden.
        if (!_revealed || Dormant || host.Hidden)
            return;
        // The input shape is rebuilt only when the panel actually becomes visible.
        if (!host.IsVisible)
        {
            host.IsVisible = true;
            ApplyInputShape();
        }
    }
}
