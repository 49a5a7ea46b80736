using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using ZaldeDor.Capture;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.Settings;
using ZaldeDor.Tools;

namespace ZaldeDor.Surface;

/// <summary>
/// The floater's right-click menu. Items whose backend isn't ported are listed in
/// <see cref="NotYetBuilt"/>, never faked.
/// </summary>
internal static class FloaterMenu
{
    /// <summary>Backends the menu still references that aren't ported yet — listed so the gap is honest.</summary>
    public static readonly string[] NotYetBuilt =
    [
        "Window Layout > Split Active Explorer Tabs (no Linux file manager exposes its tabs)",
        "Switch Administrator Mode",
        "Terminal > admin variants",
        "Tools > Voice to Text (no local speech engine), Fitts's Law Overlay / Insights (Windows taskbar, Start and Alt+Tab only)",
    ];

    public static ContextMenu Build(CymeRexSurface s)
    {
        // The menu opens to the right of the floater dot rather than at the pointer.
        var menu = new ContextMenu { Placement = PlacementMode.Right };

        var add = Item("➕ Add Panel");
        add.Items.Add(Item("Add User Apps", "Create a new panel for launching apps, folders, and websites.", () => s.AddPanel("User")));
        add.Items.Add(Item("Add Files panel", "Create a new folder-browser panel to navigate and open files.", () => s.AddPanel("Files")));
        add.Items.Add(Item("Add Notepad Panel", "Create a floating sticky notepad for quick notes.", () => s.AddPanel("Notepad")));
        var clipHistory = Item("Add Clipboard History",
            "A searchable panel of your recent clipboard text and images (stored locally). Click an entry to copy it back; 📌 pins favorites so they're kept forever and shown first; ✕ removes an entry.",
            () => s.AddPanel("Clipboard"));
        // Gating happens before the item is added, so the feature check applies from the first
        // time the menu opens.
        FeatureGate.Gate(clipHistory, Feature.ClipboardHistory);
        add.Items.Add(clipHistory);
        add.Items.Add(Item("Add OBS Control", "Create a panel for controlling OBS Studio — scenes, sources, recording, streaming, audio levels, hotkeys, and encoder presets.", () => s.AddPanel("Obs")));
        add.Items.Add(Item("Add Volume Mixer", "A per-app volume mixer: a slider and mute for every app currently making sound, plus the device master volume — no more digging through your desktop's sound settings mid-recording.", () => s.AddPanel("Volume")));
        add.Items.Add(Item("Add Chat Channel", "Create a panel to send and receive text, files, and folders with other CymeRex instances.", () => s.AddPanel("Messenger")));
        add.Items.Add(Item("Add Who's Online Panel", "Create a panel to see who is online and manage your status.", () => s.AddPanel("WhoIsOnline")));
        add.Items.Add(Item("📊 Add Widgets Panel", "A panel holding the clock, bandwidth, CPU, memory, disk, GPU and VRAM widgets (choose which in Settings › Widgets & Extras). The widgets live here instead of inside Open Apps panels.", () => s.AddPanel("Widgets")));
        var openApps = Item("Add Open Apps", "Create a new panel that shows currently open application windows.", () => s.AddPanel("Oapps"));
        // Open Apps is gated the same way as clipboard history, because it depends on a platform
        // feature.
        FeatureGate.Gate(openApps, Feature.OpenAppsPanel);
        add.Items.Add(openApps);

        add.Items.Add(new Separator());
        add.Items.Add(Item("Quick Panels Save", "Persistent quick save of CymeRex's own panel layout - sizes and positions of every panel. Recall it anytime with Quick Panels Load.", s.QuickSave));
        add.Items.Add(Item("Quick Panels Load", "Load the panel layout - sizes and positions - saved by Quick Panels Save.", s.QuickLoad));
        // The apps quick save and load items come from Layouts, so their labels and handlers live
        // beside the rest of the layout logic.
        add.Items.Add(s.Layouts.QuickAppsSaveItem());
        add.Items.Add(s.Layouts.QuickAppsLoadItem());
        add.Items.Add(new Separator());

        // The loader sits inside Add Panel because every one of its entries ends by creating a new
        // panel.
        add.Items.Add(BuildPanelLoader(s));

        // A real separator rather than a Header="-" item — Avalonia shows that as literal text, which
        // drew a stray "-" above these two entries.
        Separator detachSeparator;
        MenuItem detach;
        // Both start hidden. The Opened handler is the only place that shows them, and it shows
        // them only while FloaterAnchor.Count is above zero.
        add.Items.Add(detachSeparator = new Separator { IsVisible = false });
        add.Items.Add(detach = Item("Detach File Manager", "Release the window anchored to the floater so it moves independently again.", s.DetachAnchoredWindows));
        detach.IsVisible = false;                                             // shown only while attached (see Opened)

        menu.Items.Add(add);
        menu.Items.Add(s.Layouts.WorkspacesMenu());
        menu.Items.Add(s.Layouts.PanelLayoutsMenu());
        menu.Items.Add(s.Layouts.SnapshotsMenu());
        menu.Items.Add(s.Layouts.DeskspacesMenu());
        var unhide = Item("Unhide Hidden Panels", "Bring back any panels that were previously closed or hidden.");
        menu.Items.Add(unhide);

        // ↶ CymeRex's own operation undo/redo.
        var undoItem = Item("↶ Undo Last CymeRex Operation", onClick: Layouts.UndoService.UndoLastOperation);
        var redoItem = Item("↷ Redo Last CymeRex Operation", onClick: Layouts.UndoService.RedoLastOperation);
        // Keeping the menu open after an undo or redo click lets the header, enabled state and
        // tooltip refresh in place, so the user sees at once whether another step is available.
        undoItem.StaysOpenOnClick = redoItem.StaysOpenOnClick = true;   // a click re-evaluates immediately - see RefreshUndoRedo()
        RefreshUndoRedo();
        // The undo and redo stacks change outside the menu, so each opening re-reads them rather
        // than trusting the state from the last build.
        menu.Opened += (_, _) => RefreshUndoRedo();
        // This handler is attached after the one Item() added, so the undo runs first and the
        // refresh then reads the stacks it changed.
        undoItem.Click += (_, _) => RefreshUndoRedo();
        redoItem.Click += (_, _) => RefreshUndoRedo();
        menu.Items.Add(undoItem);
        menu.Items.Add(redoItem);

        void RefreshUndoRedo()
        {
            // The headers are rebuilt on every refresh, so a shortcut bound in Settings appears
            // without rebuilding the menu.
            undoItem.Header = "↶ Undo Last CymeRex Operation" + ShortcutSuffix("UndoLastOperation");
            redoItem.Header = "↷ Redo Last CymeRex Operation" + ShortcutSuffix("RedoLastOperation");
            var undo = Layouts.UndoService.PeekDescription();
            var redo = Layouts.UndoService.PeekRedoDescription();
            // Each item is enabled only when its stack has an entry to peek. A null description
            // means that stack is empty.
            undoItem.IsEnabled = undo != null;
            redoItem.IsEnabled = redo != null;
            ToolTip.SetTip(undoItem, undo != null ? "Undo: " + undo : "Nothing to undo yet.");
            ToolTip.SetTip(redoItem, redo != null ? "Redo: " + redo : "Nothing to redo. Redo is available right after an Undo.");
        }

        menu.Items.Add(new Separator());

        // The persistent screen-capture controls (Tools > Capture).
        var captureItems = CaptureMenu.Build(s.CaptureTools);
        foreach (var item in captureItems) menu.Items.Add(item);
        // The trailing separator is added only when capture items exist, so two separators never
        // sit next to each other.
        if (captureItems.Count > 0) menu.Items.Add(new Separator());

        var lockOpen = Check("🔒 Lock Open", "Keep CymeRex visible indefinitely (locks it open) even when the mouse leaves.",
            () => s.LockedOpen, v => s.LockedOpen = v);
        var dormant = Check("💤 Dormant Floater", "Keep the floater dot visible but hide all panels. Click the floater dot to wake CymeRex up.",
            () => s.Dormant, v => s.Dormant = v);
        var anchor = Check("⚓ Anchor Panels", "Lock/unlock whether panels can be dragged to a new position on the desktop.",
            () => PanelHost.PositionsLocked, s.SetPositionsLocked);

        menu.Items.Add(lockOpen);
        menu.Items.Add(dormant);
        menu.Items.Add(anchor);

        // Save the panels' current size/position set, and recall any saved set.
        menu.Items.Add(s.Layouts.SavedHomePositionsMenu());
        menu.Items.Add(Item("🏠 Home Positions", "Put every panel (except the floater itself) back to the size and position it had when CymeRex started.", s.HomePositions));
        menu.Items.Add(new Separator());

        // Window Layout lives in its own module. Null (submenu hidden) when WindowLayoutMenu has nothing to offer.
        var windowLayout = WindowLayout.WindowLayoutMenu.Build(s);
        // When the build returns null, both the submenu and its separator are skipped, which keeps
        // the separators from doubling up.
        if (windowLayout != null)
        {
            menu.Items.Add(windowLayout);
            menu.Items.Add(new Separator());
        }

        var term = Item("💻 Terminal");
        term.Items.Add(Item("Open Terminal", "Open a terminal window in your home folder.", s.OpenTerminal));
        menu.Items.Add(term);

        var power = Item("⏻ Power");
        // The argument strings are passed unchanged to s.Power. Each action runs immediately with
        // no confirmation step in this menu.
        power.Items.Add(Item("🔄 Restart PC", "Reboot your computer immediately.", () => s.Power("reboot")));
        power.Items.Add(Item("⏻ Shut Down PC", "Shut down your computer immediately.", () => s.Power("poweroff")));
        power.Items.Add(Item("💤 Sleep", "Put your computer into sleep/standby mode.", () => s.Power("suspend")));
        power.Items.Add(Item("❄ Hibernate", "Put your computer into hibernation.", () => s.Power("hibernate")));
        menu.Items.Add(power);
        menu.Items.Add(new Separator());

        // One call for the whole submenu — the same one each panel's header calls, so any tool added to
        // Tools.ToolsCatalog appears in both places with no per-menu wiring. See ZaldeDor/Tools.
        menu.Items.Add(ToolsMenu.Build(s,
            // Hidden where the platform can't provide the magnifier.
            addMagnifierPanel: FeatureGate.IsAvailable(Feature.Magnifier) ? () => s.AddPanel("Magnifier") : null,
            // Hidden where there is no global mouse hook to visualize input from.
            addInputVisualizerPanel: Platform.Capabilities.Has(Platform.Capability.GlobalMouseHook) ? s.AddInputVisualizer : null));

        menu.Items.Add(Item("Settings", "Open CymeRex preferences — appearance, behavior, panels, and more.", s.OpenSettings));
        menu.Items.Add(Item("Exit", "Close CymeRex completely. Your settings are saved automatically.", s.ExitApp));

        menu.Opened += (_, _) =>
        {
            // The checkmarks are re-read on opening because these values can change without a menu
            // click, for example when the floater dot is clicked to wake from dormant.
            lockOpen.IsChecked = s.LockedOpen;
            dormant.IsChecked = s.Dormant;
            anchor.IsChecked = PanelHost.PositionsLocked;
            // Only while the File Manager is actually anchored to the floater — owns both this item and its
            // separator above it so neither is left stranded when detached.
            detach.IsVisible = detachSeparator.IsVisible = ZaldeDor.Panels.FloaterAnchor.Count > 0;
            // The list is rebuilt on every opening; without this clear, each opening would append
            // another copy of every hidden panel.
            unhide.Items.Clear();
            // Copying to a list fixes the set once, so the empty check and the loop below work on
            // the same panels.
            var hidden = System.Linq.Enumerable.ToList(s.HiddenPanels);
            // A disabled placeholder keeps the submenu from opening empty when no panel is hidden.
            if (hidden.Count == 0) unhide.Items.Add(new MenuItem { Header = "(nothing is hidden)", IsEnabled = false });
            else foreach (var h in hidden) unhide.Items.Add(Item(h.Title, "Show the " + h.Title + " panel again.", () => s.Unhide(h)));
        };

        return menu;
    }

    /// <summary>
    /// The "📥 Panel Loader" submenu: "All Apps" (every app entry CymeRex can find, straight into a panel),
    /// then each <see cref="PanelLoader.Category"/> with its scan scopes (recursive/flat,
    /// whole-home/chosen-folder), then "Wildcards / Regex..." for a custom search.
    /// </summary>
    private static MenuItem BuildPanelLoader(CymeRexSurface s)
    {
        // One delegate is shared by every loader entry, so all scans create their panels through
        // the same surface method.
        PanelLoaderUi.CreatePanel create = s.CreateLoadedPanel;

        var loader = Item("📥 Panel Loader", "Scan for files and load them all into a new panel, sized and stacked to match your User Apps.");

        loader.Items.Add(Item("All Apps", "Scan the installed applications for every app entry and load them all into a new panel.",
            () => PanelLoaderUi.AllAppsAsync(s, create)));
        loader.Items.Add(new Separator());

        var tips = new Dictionary<string, string>
        {
            ["Images"]    = "Scan for image files (jpg, jpeg, png, gif, bmp, webp, tiff, tif, ico, svg) and load them all into a new panel.",
            ["Videos"]    = "Scan for video files (mp4, mkv, avi, mov, wmv, flv, webm, m4v) and load them all into a new panel.",
            ["Documents"] = "Scan for document files (pdf, doc, docx, xls, xlsx, ppt, pptx, txt, rtf, odt, csv) and load them all into a new panel.",
            ["Audio"]     = "Scan for audio files (mp3, wav, flac, aac, ogg, wma, m4a) and load them all into a new panel.",
            ["Archives"]  = "Scan for archive files (zip, rar, 7z, tar, gz) and load them all into a new panel.",
        };

        foreach (var cat in PanelLoader.All)
        {
            // A category whose name has no entry in tips gets a null tip, and Item() then sets no
            // tooltip.
            var sub = Item(cat.Name, tips.TryGetValue(cat.Name, out var tip) ? tip : null);

            // The heavy one first - a whole-home scan is genuinely the answer for some users.
            sub.Items.Add(Item("Entire Home Folder (Recursive)...", "Scans your whole home folder, every subfolder included. Can take a while on a large or full folder — you'll be asked to confirm first.",
                () => PanelLoaderUi.ScanWholeHomeAsync(s, cat, create)));
            sub.Items.Add(Item("Choose a Folder (Recursive)...", "Pick a folder and scan it plus every subfolder underneath it.",
                () => PanelLoaderUi.ScanChosenFolderAsync(s, cat, recursive: true, create)));
            sub.Items.Add(Item("Choose a Folder (This Folder Only)...", "Pick a folder and scan only its top level — subfolders are not included.",
                () => PanelLoaderUi.ScanChosenFolderAsync(s, cat, recursive: false, create)));

            loader.Items.Add(sub);
        }

        loader.Items.Add(new Separator());
        loader.Items.Add(Item("Wildcards / Regex...", "Pick a folder and a custom wildcard (e.g. *.jpg;*.png) or regular expression to search for, then load every match into a new panel.",
            () => PanelLoaderUi.WildcardsAsync(s, create)));

        return loader;
    }

    /// <param name="header">
    /// Shown in the console as well as the menu — without this, an item whose handler throws just no-ops
    /// and the console shows nothing at all, which makes the gap impossible to tell apart from an item
    /// that was never wired up.
    /// </param>
    private static MenuItem Item(string header, string? tip = null, Action? onClick = null)
    {
        var mi = new MenuItem { Header = header };
        if (tip != null) ToolTip.SetTip(mi, tip);
        if (onClick != null) mi.Click += (_, _) =>
        {
            // The header is logged before the call, so a click is visible in the console even when
            // its handler does nothing.
            System.Console.WriteLine("[menu] " + header);
            // A throwing handler is logged and swallowed, so one failing item never takes down the
            // menu or the click dispatch.
            try { onClick(); }
            catch (System.Exception ex) { System.Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); }
        };
        return mi;
    }

    /// <summary>
    /// A Display-options toggle as a real menu item, with a checkmark column. Reads its own truth from
    /// <paramref name="get"/>.
    /// </summary>
    private static MenuItem Check(string header, string tip, System.Func<bool> get, System.Action<bool> set)
    {
        // The checkmark is taken from get() at build time and refreshed again whenever the menu
        // opens.
        var mi = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox, IsChecked = get() };
        ToolTip.SetTip(mi, tip);
        mi.Click += (_, _) =>
        {
            // The new value is the negation of the live source, not of mi.IsChecked, so a toggle
            // always flips the real state even if the checkmark has gone stale.
            try { set(!get()); }
            catch (System.Exception ex) { System.Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); }
            // The checkmark is re-synced from the source after the call, even when set threw. A
            // failed toggle then shows the unchanged state instead of a flipped one.
            mi.IsChecked = get();
            System.Console.WriteLine("[menu] " + header + " -> " + (mi.IsChecked ? "on" : "off"));
        };
        return mi;
    }

    /// <summary>Shortcut suffix for a menu item — six spaces then the bound shortcut — or "" when the action has none bound.</summary>
    internal static string ShortcutSuffix(string actionId)
    {
        // A null settings list gives null here through the conditional access, so an unset list is
        // treated the same as an action with no binding.
        var binding = AppSettings.Current.CustomSummonShortcuts?.FirstOrDefault(b => b.Action == actionId);
        // For example, a bound action becomes "↶ Undo Last CymeRex Operation" followed by six
        // spaces and the binding's text. An unbound action adds nothing.
        return binding is null ? "" : "      " + binding;
    }
}
