/*
 * Runs the menu organizer, menu presets and the General settings tab inside the settings window.
 * The menu tree is rebuilt from a snapshot of the live menu, taken after the current settings have
 * been applied to it. Hiding, reordering and moving a node write to S.MenuHidden,
 * S.MenuCustomOrder and S.MenuMoves, save, rebuild the tree, and then reselect the node by key.
 * _menuSnapshot is shared state: sibling and node lookups read it, so each edit rebuilds the tree
 * afterwards to keep it current. Presets are a saved list where a new entry replaces any entry
 * with the same name. The General tab builds its rows with helper methods and writes the autostart
 * entry and PATH command files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Info;
using ZaldeDor.Net;
using ZaldeDor.Platform;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    // ---- menu organizer ----

    private void RebuildMenuTree()
    {
        // Clearing comes before the null check, so when there is no live menu the tree is left
        // empty rather than stale.
        _menuTree.Items.Clear();
        var live = MenuOrganizer.Live;
        if (live == null) return;
        // Settings are applied to the live menu before the snapshot is taken, so the tree shows
        // the menu as the current hide, move and order settings leave it.
        MenuOrganizer.Apply(live, S);
        // MoveSelected, MenuMoveIn, MenuMoveOut and MoveNodeTo all look up siblings and nodes in
        // this snapshot, not in the live menu.
        _menuSnapshot = MenuOrganizer.Snapshot(live);
        foreach (var node in _menuSnapshot)
            _menuTree.Items.Add(BuildTreeItem(node));
    }

    /// <summary>
    /// Builds the item depth-first, recursing into every child. Both the item and its checkbox
    /// carry the MenuNode in Tag, which SelectedMenuNode and SelectByKey read back.
    /// </summary>
    private TreeViewItem BuildTreeItem(MenuNode node)
    {
        // A box is checked when the node's key is absent from MenuHidden, so hiding is stored as a
        // list of exceptions.
        var check = new CheckBox
        {
            IsChecked = !S.MenuHidden.Contains(node.Key),
            Margin = new Thickness(0, 0, 6, 0),
            Tag = node,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A null IsChecked counts as unchecked, which hides the node. Every click is saved at once
        // through SetShown.
        check.IsCheckedChanged += (_, _) => SetShown(node, check.IsChecked ?? false);

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(check);
        header.Children.Add(new TextBlock
        {
            Text = node.Display,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Items start collapsed. SelectByKey expands the ancestors of whatever it selects.
        var item = new TreeViewItem
        {
            Header = header,
            Tag = node,
            IsExpanded = false,
        };
        foreach (var child in node.Children)
            item.Items.Add(BuildTreeItem(child));
        return item;
    }

    /// <summary>
    /// A successful save stays silent. Only a failed save puts its message on the status line.
    /// </summary>
    private void SaveMenuConfig()
    {
        var result = S.Save();
        if (!result.Ok) SetStatus(result.Message);
    }

    /// <summary>
    /// MenuHidden is kept free of duplicates: showing removes the key, and hiding adds it only when
    /// it is absent, so repeated unchecks leave one entry.
    /// </summary>
    private void SetShown(MenuNode node, bool show)
    {
        if (show)
            S.MenuHidden.Remove(node.Key);
        else if (!S.MenuHidden.Contains(node.Key))
            S.MenuHidden.Add(node.Key);
        // The save happens before the live menu is reapplied. The tree itself is not rebuilt here.
        SaveMenuConfig();
        var live = MenuOrganizer.Live;
        if (live != null) MenuOrganizer.Apply(live, S);
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selection has no MenuNode in its Tag.
    /// Callers treat null as "do nothing".
    /// </summary>
    private MenuNode SelectedMenuNode() =>
        (_menuTree.SelectedItem as TreeViewItem)?.Tag as MenuNode;

    /// <summary>
    /// Sets both the stored mode and the combo index to 1. _loading is raised only for the combo
    /// assignment, and its previous value is restored even if the assignment throws, so a caller
    /// that already set it keeps its state.
    /// </summary>
    private void SetCustomMode()
    {
        S.MenuOrderMode = 1;
        bool wasLoading = _loading;
        _loading = true;
        try { _menuOrderCombo.SelectedIndex = 1; }
        finally { _loading = wasLoading; }
        AppSettings.NotifyChanged("MenuOrderMode");
    }

    /// <summary>
    /// Swaps the selected node with the neighbour delta places away in its container's order.
    /// </summary>
    private void MoveSelected(int delta)
    {
        var node = SelectedMenuNode();
        if (node == null) return;

        var siblings = MenuOrganizer.SiblingKeys(_menuSnapshot, node.Path);
        // Merges the saved order with the current siblings. Saved keys that still exist keep their
        // saved order, and new siblings are appended in snapshot order. Example: siblings
        // [A,B,C,D] and saved [C,X,A] give [C,A] followed by [B,D], so [C,A,B,D].
        var order = S.MenuCustomOrder.TryGetValue(node.Path, out var saved)
            ? saved.Where(siblings.Contains).Concat(siblings.Where(k => !saved.Contains(k))).ToList()
            : new List<string>(siblings);

        int from = order.IndexOf(node.Key);
        int to = from + delta;
        // A key that is not found, or a move past either end, returns before anything is saved.
        // Example: with [A,C,B,D], moving A by -1 gives from 0 and to -1, which is a no-op; moving
        // it by +1 gives [C,A,B,D].
        if (from < 0 || to < 0 || to >= order.Count) return;
        (order[from], order[to]) = (order[to], order[from]);

        // Stored under the same path that was used to find the siblings, so the order belongs to
        // the node's container.
        S.MenuCustomOrder[node.Path] = order;
        SetCustomMode();
        SaveMenuConfig();
        // The rebuild creates new TreeViewItem objects, so the selection is found again by key
        // instead of being kept as an item reference.
        RebuildMenuTree();
        SelectByKey(node.Key);
    }

    /// <summary>
    /// Searches the whole tree in pre-order. The first item whose node has this key is selected,
    /// and a missing key changes nothing.
    /// </summary>
    private void SelectByKey(string key)
    {
        foreach (var item in EnumerateTreeItems(_menuTree.Items))
        {
            if (item.Tag is MenuNode node && node.Key == key)
            {
                // Walks up the parent chain and expands every ancestor, so the item is reachable
                // in the tree before it is selected and scrolled to.
                for (var parent = item.Parent as TreeViewItem; parent != null; parent = parent.Parent as TreeViewItem)
                    parent.IsExpanded = true;
                _menuTree.SelectedItem = item;
                item.BringIntoView();
                return;
            }
        }
    }

    /// <summary>
    /// Yields items lazily in pre-order, each parent before its children. Entries that are not
    /// TreeViewItems are skipped along with anything under them.
    /// </summary>
    private static IEnumerable<TreeViewItem> EnumerateTreeItems(ItemCollection items)
    {
        foreach (var obj in items)
        {
            if (obj is TreeViewItem tvi)
            {
                yield return tvi;
                foreach (var nested in EnumerateTreeItems(tvi.Items))
                    yield return nested;
            }
        }
    }

    private void MenuMoveOut()
    {
        var node = SelectedMenuNode();
        // An empty Path marks a top-level node, which has no container to move out of.
        if (node == null || node.Path.Length == 0) return;
        // A container's path equals its node's Key, as MenuMoveIn shows when it passes
        // candidate.Key as a destination path. So node.Path names the parent node, and looking it
        // up gives that parent.
        var parent = MenuOrganizer.FindNode(_menuSnapshot, node.Path);
        // The node goes to the parent's own container, or to the top level ("") if the parent is
        // not found. Passing node.Path as the insert-after key places it right after its former
        // parent.
        MoveNodeTo(node, parent?.Path ?? "", node.Path);
    }

    private void MenuMoveIn()
    {
        var node = SelectedMenuNode();
        if (node == null) return;
        var siblings = MenuOrganizer.SiblingKeys(_menuSnapshot, node.Path);
        // Scans upward from the sibling just above the node. A node that is first (IndexOf 0) or
        // not found (IndexOf -1) starts the loop below zero, so nothing moves.
        for (int i = siblings.IndexOf(node.Key) - 1; i >= 0; i--)
        {
            var candidate = MenuOrganizer.FindNode(_menuSnapshot, siblings[i]);
            // The nearest preceding sibling that already has children becomes the new container.
            // The null insert-after key appends the node at the end of that container.
            if (candidate != null && candidate.HasChildren)
            {
                MoveNodeTo(node, candidate.Key, null);
                return;
            }
        }
    }

    private void MoveNodeTo(MenuNode node, string destPath, string insertAfterKey)
    {
        // A move into the node's own container would change nothing, so it is ignored.
        if (destPath == node.Path) return;

        // Moving a node back to its natural parent deletes the override instead of recording a
        // redundant one, so MenuMoves only holds real relocations.
        if (destPath == MenuOrganizer.NaturalParent(node.Key))
            S.MenuMoves.Remove(node.Key);
        else
            S.MenuMoves[node.Key] = destPath;

        // Takes the key out of the old container's saved order, editing that list in place, so the
        // key does not linger among its former siblings.
        if (S.MenuCustomOrder.TryGetValue(node.Path, out var oldOrder))
            oldOrder.Remove(node.Key);

        // The snapshot still shows the node in its old place, so the destination siblings do not
        // include it yet. The merge is the same as in MoveSelected.
        var siblings = MenuOrganizer.SiblingKeys(_menuSnapshot, destPath);
        var order = S.MenuCustomOrder.TryGetValue(destPath, out var saved)
            ? saved.Where(siblings.Contains).Concat(siblings.Where(k => !saved.Contains(k))).ToList()
            : new List<string>(siblings);

        // Removes any copy already in a saved destination order, so the insert below leaves
        // exactly one entry.
        order.Remove(node.Key);
        // Example: order [P,Q,R] with insertAfterKey Q gives after 1 and inserts at 2, so
        // [P,Q,N,R]. A null or missing key gives -1 and appends at the end.
        int after = insertAfterKey == null ? -1 : order.IndexOf(insertAfterKey);
        order.Insert(after >= 0 ? after + 1 : order.Count, node.Key);

        S.MenuCustomOrder[destPath] = order;
        SetCustomMode();
        SaveMenuConfig();
        RebuildMenuTree();
        SelectByKey(node.Key);
    }

    /// <summary>
    /// Flips the node's current hidden state, then rebuilds the tree and reselects the node.
    /// </summary>
    private void MenuToggleHide()
    {
        var node = SelectedMenuNode();
        if (node == null) return;
        bool visible = !S.MenuHidden.Contains(node.Key);
        SetShown(node, !visible);
        // SetShown only reapplies the live menu, so the tree is rebuilt here to refresh the
        // checkbox states.
        RebuildMenuTree();
        SelectByKey(node.Key);
    }

    /// <summary>
    /// Clears every hide, order and move override and sets the order mode to 0. The combo is set
    /// under _loading, as in SetCustomMode.
    /// </summary>
    private void MenuReset()
    {
        S.MenuHidden.Clear();
        S.MenuCustomOrder.Clear();
        S.MenuMoves.Clear();
        S.MenuOrderMode = 0;
        bool wasLoading = _loading;
        _loading = true;
        try { _menuOrderCombo.SelectedIndex = 0; }
        finally { _loading = wasLoading; }
        AppSettings.NotifyChanged("MenuOrderMode");
        // The save comes after all the settings are cleared, so the file never holds a half-reset
        // state.
        SaveMenuConfig();
        RebuildMenuTree();
    }

    // ---- menu presets ----

    private void RefreshMenuPresetCombo()
    {
        // The selection is remembered by name and restored only if a preset with that name still
        // exists after the reload.
        var keep = _menuPresetCombo.SelectedItem as string;
        _menuPresetCombo.Items.Clear();
        foreach (var preset in MenuPresetManager.Load())
            _menuPresetCombo.Items.Add(preset.Name);
        if (keep != null && _menuPresetCombo.Items.Contains(keep))
            _menuPresetCombo.SelectedItem = keep;
    }

    private async Task MenuPresetSaveAsync()
    {
        // Surrounding whitespace is trimmed, and a name that is null or blank is refused with a
        // dialog before anything is loaded.
        string name = (_menuPresetName.Text ?? "").Trim();
        if (name.Length == 0)
        {
            await NetworkDialogs.MessageAsync("Menu Presets", "Give the preset a name first.");
            return;
        }
        var presets = MenuPresetManager.Load();
        // Names are matched ignoring case, so saving "Work" replaces an existing "work" instead of
        // adding a second entry.
        presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        presets.Add(MenuPresetManager.FromSettings(name, S));
        MenuPresetManager.Save(presets);
        RefreshMenuPresetCombo();
        // Selection is set after the refresh because the refresh clears and refills the combo
        // items.
        _menuPresetCombo.SelectedItem = name;
    }

    private void MenuPresetLoad()
    {
        // The combo holds plain name strings, so anything else, including no selection, ends here.
        if (_menuPresetCombo.SelectedItem is not string name) return;
        // Looks the name up with an exact match. If the preset is gone from storage, nothing
        // changes.
        var preset = MenuPresetManager.Load().Find(p => p.Name == name);
        if (preset == null) return;

        MenuPresetManager.ApplyToSettings(preset, S);
        bool wasLoading = _loading;
        _loading = true;
        // Clamps the stored mode to 0–5 before using it as an index, so a mode of 7 selects 5 and
        // -1 selects 0.
        try { _menuOrderCombo.SelectedIndex = Math.Clamp(S.MenuOrderMode, 0, 5); }
        finally { _loading = wasLoading; }
        AppSettings.NotifyChanged("MenuOrderMode");
        SaveMenuConfig();
        RebuildMenuTree();
    }

    private void MenuPresetDelete()
    {
        if (_menuPresetCombo.SelectedItem is not string name) return;
        var presets = MenuPresetManager.Load();
        // Removes every preset whose name matches exactly, then saves and reloads the combo.
        presets.RemoveAll(p => p.Name == name);
        MenuPresetManager.Save(presets);
        RefreshMenuPresetCombo();
    }

    private async Task MenuPresetExportAsync()
    {
        string path = await PickSaveFileAsync("Export Menu Preset", "CymeRex_Menu.json");
        // A null path means the file picker was cancelled.
        if (path == null) return;
        string name = (_menuPresetName.Text ?? "").Trim();
        // A blank name field falls back to a fixed name, so an exported preset always carries one.
        if (name.Length == 0) name = "Exported menu";
        try
        {
            // Any exception from building or writing the export is reported in a dialog instead of
            // being thrown to the caller.
            MenuPresetManager.Export(MenuPresetManager.FromSettings(name, S), path);
            SetStatus("Menu preset exported to " + path);
        }
        catch (Exception ex)
        {
            await NetworkDialogs.MessageAsync("Menu Presets", "Export failed: " + ex.Message);
        }
    }

    private async Task MenuPresetImportAsync()
    {
        string path = await PickFileAsync("CymeRex Menu Preset", new[] { "*.json" });
        if (path == null) return;
        // Import returns null for a file it cannot use, and that is reported instead of saved.
        var preset = MenuPresetManager.Import(path);
        if (preset == null)
        {
            await NetworkDialogs.MessageAsync("Menu Presets", "That file isn't a valid menu preset.");
            return;
        }
        // A blank name is taken from the file name. Example: ".../Work.json" becomes "Work".
        if (string.IsNullOrWhiteSpace(preset.Name))
            preset.Name = Path.GetFileNameWithoutExtension(path);
        var presets = MenuPresetManager.Load();
        // Same case-insensitive replacement as when saving, so an import can overwrite an existing
        // preset.
        presets.RemoveAll(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        presets.Add(preset);
        MenuPresetManager.Save(presets);
        RefreshMenuPresetCombo();
        _menuPresetCombo.SelectedItem = preset.Name;
    }

    /// <summary>
    /// The cast truncates toward zero: 12.9 becomes "12px".
    /// </summary>
    private static string Px(double v) => $"{(int)v}px";
    /// <summary>
    /// The "0" format rounds and uses the current culture: 4.6 becomes "5s".
    /// </summary>
    private static string Sec0(double v) => $"{v:0}s";
    /// <summary>
    /// Invariant percent with no decimals: 0.25 shows as 25 with a percent sign.
    /// </summary>
    private static string Pct(double v) => v.ToString("P0", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Two fixed decimals in invariant culture: 1.5 becomes "1.50".
    /// </summary>
    private static string Two(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the General tab section by section. Sec makes a section, Row adds a labelled control,
    /// and Gate and WindowsOnly wrap rows tied to a feature or platform.
    /// </summary>
    private void BuildGeneralTab()
    {
        var tab = Tab("General", "#00796B");

        var di = Sec(tab, "Desktop Integration", "#C2185B", 4);
        Row(di,
            "Start at login:",
            new TT("Run at Login", "Automatically launches CymeRex when you log in to your desktop (an XDG autostart entry in ~/.config/autostart)."),
            FileToggle(AutostartPath, WriteAutostart,
                "Launch CymeRex automatically when you log in (standard user).", null));

        WindowsOnly(Row(di,
            "  ↳ As Administrator:",
            new TT("Run Startup as Administrator", "Launches CymeRex with elevated Administrator privileges at login via Windows Task Scheduler."),
            new CheckBox()));

        Gate(Row(di,
            "System Tray Icon:",
            new TT("Show in System Tray", "Enables or disables the CymeRex icon in the desktop's system tray (status area). You can still access settings via right-click on the floater dot even if tray is hidden."),
            Chk(S, "UseTrayIcon",
                "Show the CymeRex icon in the system tray.", false)),
            Feature.TrayIcon);

        // the status line under the PATH row, refreshed by Add/Remove.
        var pathStatus = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            FontSize = 10,
            Margin = new Thickness(0, 2),
            TextWrapping = TextWrapping.Wrap,
        };

        // The callback refreshes the status line under the PATH row after an add or remove.
        Row(di,
            "Add to System PATH:",
            new TT("Add CymeRex to System PATH", "Adds a 'cymerex' command to ~/.local/bin so you can launch it by typing 'cymerex' from any terminal. Only affects your own user account, not other users on this computer."),
            FileToggle(CommandPath, WriteCommand,
                "Add or remove the 'cymerex' command in ~/.local/bin.",
                () => UpdatePathState(pathStatus)));

        // The status line goes in after the PATH row and is filled once here, so it shows the
        // current state when the tab first opens.
        di.Children.Add(pathStatus);
        UpdatePathState(pathStatus);

        var wait = Sec(tab, "Waiting on the Desktop", "#C2185B", 10);
        Note(wait,
            "When the desktop bogs down, a click in CymeRex can look like it did nothing — " +
            "and it is easy to blame CymeRex for a stall that belongs to the system. CymeRex " +
            "times every action it starts for you and, if the system has not finished it in " +
            "time, says so on screen: \"Waiting on the desktop. Please stand by.\"");
        Row(wait,
            "Tell me when the desktop stalls:",
            new TT("Waiting on the desktop notice", "Shows an on-screen notice when an app, file or window switch you asked for is taking too long, so a slow system never gets mistaken for a frozen CymeRex. The notice names what is being waited on and says plainly that CymeRex itself is still running. Off by default — turn it on here if you want the explanation when the desktop stalls."),
            Chk(S, "WaitWatchdogEnabled",
                "Show the \"Waiting on the desktop\" notice when an action takes too long.", false));
        Row(wait,
            "  ↳ Watch CymeRex itself too:",
            new TT("Watch CymeRex's own responsiveness", "Also notices when CymeRex's own window stops responding because it is stuck inside a system call it made for you — the case that looks most like CymeRex crashing. The notice is drawn by a separate part of CymeRex, so it still appears while the main window is stuck."),
            Chk(S, "WaitWatchdogWatchCymeRexItself",
                "Also watch CymeRex's own window for stalls caused by the system.", false));
        // The three timing sliders format their values with Sec0, so they always show whole
        // seconds.
        Row(wait,
            "Wait before saying so:",
            "How long an action may take before the notice appears. Default 5 seconds.",
            Sld(S, "WaitWatchdogFirstDelaySeconds", 1, 60, 1, true, Sec0, null, 120, 1));
        Row(wait,
            "Repeat the notice every:",
            "How often the notice re-announces itself while the wait continues. Default 10 seconds.",
            Sld(S, "WaitWatchdogRepeatSeconds", 2, 120, 1, true, Sec0, null, 120, 1));
        Row(wait,
            "Offer Cancel after:",
            "How long before the notice grows a Cancel button so you can stop waiting. Default 60 seconds.",
            Sld(S, "WaitWatchdogCancelAfterSeconds", 5, 300, 5, true, Sec0, null, 120, 1));
        Note(wait,
            "\"The desktop is busy\" invites the obvious question: busy with what? When the " +
            "notice is up, CymeRex can show a live graph of whichever part of your machine is " +
            "actually the bottleneck, and name the program driving it. Only the parts that are " +
            "genuinely struggling get a graph — if your drives are fine, there is no drive " +
            "graph. When the graph drops back under its line and stays there, the notice takes " +
            "itself down.",
            10, new Thickness(0, 10, 0, 4));
        Row(wait,
            "Show what is bogged down:",
            new TT("Bottleneck graphs", "Adds a live graph to the notice for each part of your machine that is over its limit, newest reading on the right, with a dashed line marking the level it has to fall back under. Where CymeRex can tell, it also names the program using the most — a model download or a virus scan pinning the disk is the usual answer. Nothing is sent anywhere; this is read from the system on your own machine."),
            Chk(S, "WaitWatchdogShowBottleneck",
                "Show live bottleneck graphs inside the \"Waiting on the desktop\" notice.", false));
        Row(wait,
            "  ↳ Processor (CPU) graph:",
            new TT("CPU graph", "Graph the processor when it is pinned. Read from a single cheap system call, so it costs effectively nothing."),
            Chk(S, "WaitWatchdogGraphCpu",
                "Include a CPU graph when the processor is the bottleneck.", false));
        Row(wait,
            "  ↳ Drive activity graph:",
            new TT("Drive graph", "Graph your drives when they are thrashing. This is the most common reason a machine feels frozen while every program on it is technically fine — a big download, a backup, an antivirus sweep or an app updating itself."),
            Chk(S, "WaitWatchdogGraphDisk",
                "Include a drive-activity graph when the drives are the bottleneck.", false));
        Row(wait,
            "  ↳ Memory graph:",
            new TT("Memory graph", "Graph memory when the machine is nearly full and the system has started swapping to disk to cope, which makes everything slow at once."),
            Chk(S, "WaitWatchdogGraphMemory",
                "Include a memory graph when memory is the bottleneck.", false));
        Gate(Row(wait,
            "  ↳ Graphics (GPU) graph:",
            new TT("GPU graph", "Graph the graphics card when it is saturated. Off by default: reading it is far more expensive than the others and it is rarely what holds up opening an app, so it is not worth the cost on a machine that is already struggling. If it ever does prove slow to read, CymeRex switches it off by itself for the rest of the session."),
            Chk(S, "WaitWatchdogGraphGpu",
                "Include a GPU graph when the graphics card is the bottleneck. Costs more to measure than the others.", false)),
            Feature.GpuCounters);
        Row(wait,
            "  ↳ Close it once recovered:",
            new TT("Close on recovery", "When the bottleneck falls back under its line and stays there for a few seconds, take the notice down and carry on, instead of leaving it up until the thing you clicked finally reports in. Your machine recovering is the signal you were waiting for."),
            Chk(S, "WaitWatchdogAutoDismissOnRecovery",
                "Dismiss the notice automatically once the machine recovers.", false));

        var notify = Sec(tab, "Self-Repair Notifications", "#C2185B", 10);
        Note(notify,
            "CymeRex quietly repairs its own input plumbing in the background — " +
            "re-installing an input hook the system silently removed, restoring a " +
            "missing Open/Close binding, or un-wedging a stuck gesture. The repairs " +
            "always run either way; this switch only controls whether CymeRex " +
            "announces them with a small toast.");
        Row(notify,
            "Announce self-repairs:",
            new TT("Self-repair notifications", "Show a small toast whenever CymeRex repairs its own input state: an input hook that had gone quiet and was re-installed, an Open/Close binding that was missing and restored, a wedged Open gesture that was reset, or a binding that no longer matches the button you are pressing. Off by default — the repairs happen silently and are recorded in the diagnostic log either way; turn this on if you want to be told on screen when one happens."),
            Chk(S, "NotifySelfRepair",
                "Show a toast when CymeRex repairs its own hooks, bindings, or input state.", false));

        var lang = Sec(tab, "Language", "#00796B", 2);
        Row(lang,
            "Language:",
            null,
            Cmb(S, "LanguageCode", LanguageItems()));

        var app = Sec(tab, "Application Control", "#C2185B");
        Buttons(app,
            WindowsOnly(Btn("Restart as Administrator",
                "Restart CymeRex with elevated Administrator privileges to enable control of all running applications.",
                () => { }, 165)),
            Btn("Restart (Standard User)",
                "Restart the CymeRex application without elevated Administrator privileges.",
                _host.RestartApp, 165));
        // The whole Application Control section is hidden when the host gives no restart action.
        if (_host.RestartApp == null) app.IsVisible = false;

        var fav = Sec(tab, "Favorite Settings File", "#C2185B");
        Note(fav, "Mark a settings JSON file as a favorite so you can quickly load it without browsing. Useful for switching between different setups.");
        // Picking a path saves the settings at once rather than waiting for a general save.
        var favPick = PathPick(
            () => S.FavoriteSettingsPath,
            path => { S.FavoriteSettingsPath = path; S.Save(); },
            S, new[] { "FavoriteSettingsPath" },
            "Select a CymeRex settings JSON file to mark as your favorite.",
            exportMode: false, jsonOnly: true,
            placeholder: "Path to your favorite settings file. Click Browse to select one.");
        fav.Children.Add(new Border { Margin = new Thickness(0, 3), Child = favPick });
        Register(favPick, "Favorite Settings File",
            "favorite settings file json browse");
        Buttons(fav,
            Btn("⭐ Load Favorite", "Immediately load and apply the favorite settings file. Current settings are backed up first.",
                () => _ = LoadFavoriteAsync(), 130),
            Btn("Clear", "Remove the saved favorite settings path.",
                ClearFavorite, 60));

        var power = Sec(tab, "Power Actions", "#C2185B");
        // PowerAction builds each button's handler from a verb string: reboot, poweroff, suspend
        // or hibernate.
        var restart = Btn("Restart PC", "Reboot your computer immediately (saves settings first).", PowerAction("reboot"), 110);
        var shut = Btn("Shut Down PC", "Shut down your computer immediately (saves settings first).", PowerAction("poweroff"), 110);
        // Restart and Shut Down get the section's accent colour so they stand out from Sleep and
        // Hibernate.
        foreach (var b in new[] { restart, shut })
        {
            b.Background = Brush("#C2185B");
            b.Foreground = Brushes.White;
            b.BorderBrush = Brush("#C2185B");
        }
        Buttons(power,
            restart, shut,
            Btn("Sleep", "Put your computer into sleep/standby mode.", PowerAction("suspend"), 90),
            Btn("Hibernate", "Put your computer into hibernation.", PowerAction("hibernate"), 90),
            Btn("Restart CymeRex", "Restart the CymeRex application.", _host.RestartApp, 110));
        // Power actions and the CymeRex restart both depend on the host. The section is hidden only
        // when neither is available.
        if (_host.Power == null && _host.RestartApp == null) power.IsVisible = false;
    }

    // ---- autostart / PATH (XDG) ----

    internal static string AutostartPath =>
        Path.Combine(Path.GetDirectoryName(AppSettings.ConfigDirectory()), "autostart", "cymerex.desktop");

    /// <summary>
    /// The command file goes in ~/.local/bin under the user's profile folder.
    /// </summary>
    private static string CommandPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "cymerex");

    /// <summary>
    /// When the process is the dotnet host, the command runs the host with this assembly's path.
    /// Otherwise it runs the process path alone. Each path is quoted so spaces survive, and a
    /// missing ProcessPath gives an empty quoted string.
    /// </summary>
    private static string LaunchCommand()
    {
        string process = Environment.ProcessPath ?? "";
        bool isDotnet = Path.GetFileNameWithoutExtension(process)
            .Equals("dotnet", StringComparison.OrdinalIgnoreCase);
        return isDotnet
            ? $"\"{process}\" \"{typeof(SettingsWindow).Assembly.Location}\""
            : "\"" + process + "\"";
    }

    /// <summary>
    /// Writes a desktop entry whose Exec line is the launch command. Any existing file is
    /// overwritten.
    /// </summary>
    internal static void WriteAutostart(string path)
    {
        File.WriteAllText(path,
            "[Desktop Entry]\nType=Application\nName=CymeRex\nComment=Panels at your pointer\n" +
            "Exec=" + LaunchCommand() + "\nX-GNOME-Autostart-enabled=true\n");
    }

    private static void WriteCommand(string path)
    {
        // exec replaces the shell with CymeRex, and "$@" passes the terminal arguments through
        // unchanged.
        File.WriteAllText(path, "#!/bin/sh\nexec " + LaunchCommand() + " \"$@\"\n");
        // On non-Windows systems the file gets mode 755 (owner read/write/execute, everyone else
        // read/execute) so the shell can run it.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }
}
