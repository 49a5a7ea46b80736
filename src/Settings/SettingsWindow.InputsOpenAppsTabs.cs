/*
 * Builds the Inputs and the Open Apps & Windows tabs of the settings window, plus the small
 * helpers those tabs and nearby code call. Most rows bind a control to a property on S or V, and
 * some rows or whole sections are wrapped in Gate with a Feature value. FileToggle ties a checkbox
 * to whether a file exists on disk. LoadFavoriteAsync swaps in a saved settings file only after
 * backing up the current one. OpenClickBindings and ResetKnownAsync open a separate window or
 * dialogs and report back through SetStatus or message boxes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using ZaldeDor.Behaviour;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Like <see cref="Chk"/> but binds a file's own existence on disk instead of an
    /// <see cref="AppSettings"/> property.
    /// Applies immediately: ticking writes the file (creating its directory if needed), unticking
    /// deletes it and reports a failure (e.g. permission denied on the shared directory) instead
    /// of silently doing nothing.
    /// </summary>
    private CheckBox FileToggle(string path, Action<string> write, string tip, Action? after = null)
    {
        // The initial tick comes from File.Exists, read once when the checkbox is built; later
        // changes on disk are not picked up by this control.
        var cb = new CheckBox { IsChecked = File.Exists(path), VerticalAlignment = VerticalAlignment.Center };
        Tip(cb, tip);
        cb.IsCheckedChanged += (_, _) =>
        {
            try
            {
                // IsChecked is a nullable bool, so an indeterminate (null) state is treated like
                // unticked and takes the delete branch.
                if (cb.IsChecked == true)
                {
                    // The parent directory is created before calling write, so the callback can
                    // assume it exists. CreateDirectory does nothing when the directory is already
                    // there.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    write(path);
                }
                else if (File.Exists(path))
                    File.Delete(path);
                // The status text is chosen from the checkbox state after the operation succeeded,
                // not from what was actually on disk beforehand.
                SetStatus(cb.IsChecked == true ? $"Wrote {path}" : $"Removed {path}");
            }
            catch (Exception ex)
            {
                // Any exception from creating the directory, writing or deleting becomes a status
                // message. The checkbox keeps the state the user chose either way.
                SetStatus($"Could not update {path}: {ex.Message}");
            }
            // The after callback runs on both the success and the failure path, once the status
            // has been set.
            after?.Invoke();
        };
        return cb;
    }

    /// <summary>
    /// Applies a favorite-settings file (a previously-saved settings.json, chosen via the path
    /// field's Browse button) as the live settings, without restarting CymeRex. Snapshot-only upkeep,
    /// not a second persistent location: the loaded file becomes what settings.json itself is, and
    /// remains the configured FavoriteSettingsPath for future one-click loads. Import passes its
    /// own <paramref name="file"/> the same way.
    /// </summary>
    private async Task LoadFavoriteAsync(string? file = null)
    {
        // favorite is captured before anything changes because CopyFrom later overwrites it. path
        // prefers the explicit file argument. For example, Import passes its own file, so path is
        // that file while favorite stays the configured path.
        string favorite = S.FavoriteSettingsPath, path = file ?? favorite;
        // An empty, whitespace-only or missing path only shows a dialog and returns, leaving the
        // live settings untouched.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            await NetworkDialogs.MessageAsync("Load Favorite", "No favorite settings file is set, or it no longer exists. Click Browse to choose one.");
            return;
        }

        // The file is loaded with moveAside set to false. If LoadFailed is set, its Warnings are
        // joined with spaces into the status line and nothing is applied.
        var loaded = AppSettings.Load(path, moveAside: false);
        if (loaded.LoadFailed)
        {
            SetStatus(string.Join(" ", loaded.Warnings));
            return;
        }

        // Keep the current settings somewhere recoverable before replacing them.
        string backup = Path.Combine(AppSettings.ConfigDirectory(), "settings.before-favorite.json");
        var kept = S.Save(backup);
        // If the backup cannot be saved, the method stops before CopyFrom, so the current settings
        // are never replaced without a copy.
        if (!kept.Ok)
        {
            SetStatus(kept.Message);
            return;
        }

        // The order matters: copy the loaded values, put the favorite path back, save, refresh the
        // controls, then notify listeners.
        S.CopyFrom(loaded);
        // This restores the favourite path, so the next one-click load targets the same file.
        S.FavoriteSettingsPath = favorite;
        // A failed save only changes the status text. RefreshAll and the notification still run,
        // so the in-memory settings already reflect the loaded file.
        var saved = S.Save();
        RefreshAll();
        // A single "*" notification is sent instead of one per property, because any setting may
        // have changed.
        AppSettings.NotifyChanged("*");
        SetStatus(saved.Ok ? $"Loaded {path} (previous settings kept as {backup})." : saved.Message);
    }

    // ===================================================================================
    // Inputs & per-feature settings
    // ===================================================================================
    private void BuildInputsTab()
    {
        var p = Tab("Inputs", "#C2185B");
        // _keybindTab is assigned from _buildTab right after the Inputs tab is created.
        _keybindTab = _buildTab;

        var io = Sec(p, "Input and Controls", "#00796B", 4);
        // The first two entries map XButton1 to 8 and XButton2 to 9. The loop adds i from 3 to 13
        // with value i+7 and label Mouse i+3. For example, i=3 gives "XButton3 (Mouse 6)" with
        // value 10, and i=13 gives "XButton13 (Mouse 16)" with value 20, so the values run without
        // gaps from 8 to 20.
        var mouseChoices = new List<(string Name, object Value)>
        {
            ("XButton1 (Mouse 4)", 8),
            ("XButton2 (Mouse 5)", 9)
        };
        for (int i = 3; i <= 13; i++)
            mouseChoices.Add(($"XButton{i} (Mouse {i + 3})", i + 7));
        // Each row passes the same help text twice: once for the label and once for the control's
        // own tooltip.
        Gate(Row(io, "Toggle Hotkey:", "Mouse button that opens CymeRex at the cursor position. XButton3-13 (Mouse 6-16) need your mouse to report them as plain HID buttons — not guaranteed on every model, especially ones with vendor macro software that intercepts them first.", Cmb(S, nameof(S.SummonMouseButton), mouseChoices.ToArray(), "Mouse button that opens CymeRex at the cursor position. XButton3-13 (Mouse 6-16) need your mouse to report them as plain HID buttons — not guaranteed on every model, especially ones with vendor macro software that intercepts them first.")), Feature.ExtraMouseButtons);
        Gate(Row(io, "Swap Floater Buttons:", "Off: middle=Super key, right=menu. On: right=Super key, middle=menu.", Chk(S, nameof(S.SwapFloaterButtons), "Off: middle=Super key, right=menu. On: right=Super key, middle=menu.")), Feature.FloaterDot);
        // The close-distance slider runs from 0 to 20 in steps of 1 and is formatted as pixels.
        // The hover buffer below uses the same range.
        Gate(Row(io, "Close Distance (px):", "How far the cursor must move from CymeRex before it collapses.", Sld(S, nameof(S.CloseDistance), 0, 20, 1, true, Px, "How far the cursor must move from CymeRex before it collapses (0–20 px).")), Feature.FloaterDot);
        Row(io, "Hover Buffer (px):", "Invisible pixel margin around panels that prevents accidental collapse.", Sld(S, nameof(S.BoundaryBuffer), 0, 20, 1, true, Px, "Invisible pixel margin around panels that prevents accidental collapse (0–20 px)."));

        var gw = Sec(p, "Laptop & Touchpad: Open CymeRex");
        Gate(Row(gw, "Enable Hot Corners:", "Open CymeRex by holding the cursor in any screen corner for 250ms.", Chk(S, nameof(S.HotCornersEnabled), "Open CymeRex by holding the cursor in any screen corner for 250ms.")), Feature.HotCorners);
        Gate(Row(gw, "Double-Press Left Ctrl:", "Open CymeRex by pressing Left Ctrl twice quickly. Resets if other keys are pressed in between.", Chk(S, nameof(S.DoublePressCtrlEnabled), "Open CymeRex by pressing Left Ctrl twice quickly. Resets if other keys are pressed in between.")), Feature.GlobalHotkeys);
        Gate(Row(gw, "Ctrl + Alt + Backtick:", "Open CymeRex using the Ctrl + Alt + ` (Backtick) shortcut. Designed to avoid common app hotkey conflicts.", Chk(S, nameof(S.CtrlAltBacktickEnabled), "Open CymeRex using the Ctrl + Alt + ` (Backtick) shortcut. Designed to avoid common app hotkey conflicts.")), Feature.GlobalHotkeys);
        // This row passes a TT object with a title as its label help instead of a plain string, so
        // its wording differs from the checkbox tooltip.
        Gate(Row(gw, "Laptop Hotkey (ScrollLock):", new TT("Laptop Hotkey (Scroll Lock)", "Enables opening CymeRex via a single press of the Scroll Lock key. Ideal for laptop and touchpad users who lack a middle mouse button.", null), Chk(S, nameof(S.LaptopHotkeyEnabled), "Open CymeRex by pressing the Scroll Lock key. Useful on laptops without a middle mouse button.")), Feature.GlobalHotkeys);

        // Gate wraps the whole Game Mode section here rather than each row, so both rows sit under
        // one Feature.GameMode container.
        var gm = Gate(Sec(p, "Game Mode", "#00796B", 8), Feature.GameMode);
        Row(gm, "Auto-Detect Fullscreen Games:", "While a fullscreen game is running, CymeRex hides and ignores mouse gestures and custom keybinds so they can't interfere with gameplay. Double-tap ` (backtick) or Ctrl+Alt+Space still opens CymeRex, which pauses Game Mode until it's hidden again.", Chk(S, nameof(S.GameModeEnabled), "While a fullscreen game is running, CymeRex hides and ignores mouse gestures and custom keybinds so they can't interfere with gameplay. Double-tap ` (backtick) or Ctrl+Alt+Space still opens CymeRex, which pauses Game Mode until it's hidden again."));
        // ListTxt binds GameModeApps as comma-separated text. Its tooltip says the .exe extension
        // is optional.
        Row(gm, "Always Treat as Games:", "Games that run borderless-windowed can't be auto-detected by the desktop's fullscreen signal. List their program names here, comma-separated (e.g. iRacingSim64DX11, AMS2AVX) — Game Mode engages whenever one is the active window.", ListTxt(S, nameof(S.GameModeApps), "Comma-separated program names treated as games even when fullscreen detection can't see them (borderless-windowed titles). The .exe extension is optional."));

        var kb = Sec(p, "Keybind Editor", "#00796B", 8);
        Note(kb, "Attach extra keyboard combos or mouse clicks to CymeRex actions (viz CymeRex, hide everything, lock open, capture/record region, and more).");
        Buttons(kb,
            Btn("Open Keybind Editor...", onClick: () => KeybindEditorWindow.ShowSingle(this)),

            Btn("Panel Click Bindings...",
                "Choose what each mouse button does on the Open Apps, User Apps, Files and Notepad panels.",
                () => OpenClickBindings()),

            Btn("Set how to open CymeRex...",
                "Reopen the welcome prompt to record the click or key you use to open CymeRex (captures whatever gesture your mouse/keyboard actually sends).",
                _host.OpenSummonSetup));
        // When the host supplies no OpenSummonSetup delegate, the button is still created with a
        // null handler, and "SummonSetup" is added to _pendingFeatures while holding a lock on
        // that collection.
        if (_host.OpenSummonSetup == null) lock (_pendingFeatures) _pendingFeatures.Add("SummonSetup");

        var iv = Gate(Sec(p, "Input Visualizer Panel"), Feature.GlobalHotkeys);
        Row(iv, "Mouse & Keyboard Visualizer:", "Show a panel that mirrors mouse clicks, scroll/tilt, and keypresses in real time — handy for recording tutorial videos.", Chk(S, nameof(S.EnableInputVisualizer), "Show a panel that mirrors mouse clicks, scroll/tilt, and keypresses in real time — handy for recording tutorial videos."));
        // This slider binds to V rather than S, runs from 0 to 1 in steps of 0.1 shown as a
        // percentage, and passes a null tooltip and NaN.
        Row(iv, "  ↳ Background Opacity:", "Adjust the opacity of the visualizer panel's background.", Sld(V, nameof(V.InputVizBgOpacity), 0, 1, 0.1, true, Pct, null, double.NaN));
    }

    private void OpenClickBindings()
    {
        // The bindings window receives S.Clicks directly.
        var w = new BindingsWindow(S.Clicks);
        w.BindingsChanged += (_, _) =>
        {
            // Every change saves all settings at once. A failed save is reported, but the Clicks
            // notification is sent either way.
            var r = S.Save();
            if (!r.Ok) SetStatus(r.Message);
            AppSettings.NotifyChanged(nameof(S.Clicks));
        };
        // Show with an owner opens the window without blocking, so this method returns immediately
        // and later edits arrive only through BindingsChanged.
        w.Show(this);
    }

    // ===================================================================================
    // Open Apps & Windows
    // ===================================================================================
    private void BuildOpenAppsTab()
    {
        var p = Tab("Open Apps & Windows", "#1976D2");

        var pull = Gate(Sec(p, "Oapps \"Pull to Mouse\" Gesture", "#7E57C2"), Feature.PullToMouse);
        Note(pull, "Hold the Left mouse button, then click Right, on an Open Apps icon: pulls that window to the mouse (centered, Normal state). The same gesture again sends it back to exactly where/however it was — or, if the mouse has since moved away from the window, re-pulls it to the mouse's new spot instead.");
        // Both checkboxes in this section pass null as their tooltip, so only the row's label text
        // explains them.
        Row(pull, "Slide Instead of Jumping:", "Off = the window appears/returns instantly. On = it slides smoothly at the speed below.", Chk(S, nameof(S.OappsPullAnimateMovement), null));
        // The slide speed ranges from 0.05 to 1.0 in steps of 0.05 and is shown with two decimals.
        Row(pull, "Slide Speed:", "How fast the slide animation plays — same total speed regardless of distance, so it feels consistent whether the window is moving a short way or all the way to another monitor.", Sld(S, nameof(S.OappsPullAnimationSpeed), 0.05, 1.0, 0.05, true, Two, "0.05 = slow, 1.0 = snappy fast."));
        Row(pull, "Grow Small Windows:", "If the window is already small (e.g. sitting in a Grid Layout like 3x3), the same gesture grows it to fill its monitor instead of centering it at the same tiny size. The gesture again shrinks it back to exactly the small size/position it grew from.", Chk(S, nameof(S.OappsPullGrowSmallWindows), null));
        // The threshold is stored as a fraction from 0.1 to 0.9 and shown as a percentage. At
        // 0.25, a window narrower or shorter than a quarter of its monitor counts as small.
        Row(pull, "Small Window Threshold:", "A window counts as \"small\" when its width or height is under this percentage of its monitor — that's what triggers Grow Small Windows above.", Sld(S, nameof(S.OappsPullSmallWindowThreshold), 0.1, 0.9, 0.05, true, Pct, "Under this % of the monitor's width or height counts as small."));
        // The resize fraction goes from 0.2 to 1.0. At 1.0 the pulled window is sized to the full
        // monitor dimensions.
        Row(pull, "Resize to % of Screen:", "When Hold Left + Click Right on an app: resize window to this percentage of the monitor's size, centered on the mouse.", Sld(S, nameof(S.OappsPullResizePercentage), 0.2, 1.0, 0.05, true, Pct, "Resize percentage of screen size."));

        var lp = Gate(Sec(p, "Oapps Live Preview Icons", "#7E57C2"), Feature.LivePreviewPanel);
        Note(lp, "For the apps listed below, an Oapps task icon shows a live snapshot of that window's actual on-screen content (the photo/video frame) instead of the app's generic icon — toggleable per-window on each eligible icon's own right-click menu.");
        Row(lp, "Enable Live Preview Icons:", "Master switch — off disables live-preview icons entirely, regardless of the per-icon toggle or the list below.", Chk(S, nameof(S.ShowLivePreviewInOappsIcons), null));
        // The eligible-apps list is a comma-separated text field with no control tooltip, only the
        // TT label help.
        Row(lp, "Eligible Apps (process):", new TT("Eligible Apps", "Comma-separated process names, e.g. vlc, eog — use the program's REAL process name as a system monitor shows it, not the install folder or package name. Some apps (especially Flatpak and Snap apps) run under a different name than you'd expect."), ListTxt(S, nameof(S.LivePreviewExeNames)));

        var oa = Gate(Sec(p, "Open Apps Panel", "#7E57C2"), Feature.OpenAppsPanel);
        // Each sort option stores its SortMode enum member cast to int, so the combo box writes an
        // int value into SortMode.
        Row(oa, "Sort Mode:", "How Open Apps icons are ordered in the Open Apps panel.", Cmb(S, nameof(S.SortMode), new (string, object)[] { ("Native (Z-Order)", (int)SortMode.Native), ("Alphabetical", (int)SortMode.Alphabetical), ("Most Recent", (int)SortMode.MostRecent), ("Most Frequent", (int)SortMode.MostFrequent), ("Stable (No Movement)", (int)SortMode.Stable), ("Folders & Processes (Grouped)", (int)SortMode.GroupedByFolderPath), ("Folders & Processes (Locked)", (int)SortMode.GroupedFolderPathLocked) }, "How Open Apps icons are ordered in the Open Apps panel."));
        Row(oa, "Anchor Open Apps to Floater:", "On (default): the Open Apps panel always stays docked at its default spot next to the Floater, even after dragging it elsewhere. Off: it keeps wherever you last dragged it instead.", Chk(S, nameof(S.OappsPanelUseCustomPosition), "On (default): the Open Apps panel always stays docked at its default spot next to the Floater, even after dragging it elsewhere. Off: it keeps wherever you last dragged it instead.", true));
        // The formatter shows any value above 0 as an integer in invariant culture and 0 as
        // "Auto". For example, 7 shows "7", and the far-left 0 shows "Auto".
        Row(oa, "Max Icons Per Row:", "How many icons fit on one row of the Open Apps panel before it wraps and grows taller instead of stretching wider. Factory default is 7. Auto (far left) removes the limit and lets rows grow to the edge of the screen. Widgets count by their width — a wide widget can take the room of two icons.", Sld(S, nameof(S.OappsMaxIconsPerRow), 0, 30, 1, true, v => v is > 0 ? ((int)v).ToString(CultureInfo.InvariantCulture) : "Auto", "Factory default 7. Auto (far left) = no limit; otherwise the panel wraps to a new row after this many icons."));
        Row(oa, "Keep Within Files Panel Width:", "Never let the Open Apps panel auto-grow wider than the Files panel — it wraps taller instead. If the Files panel is closed or detached, its factory-default width is used as the limit. Combines with Max Icons Per Row: whichever limit is narrower wins.", Chk(S, nameof(S.OappsCapWidthToFilesPanel), "Never let the Open Apps panel auto-grow wider than the Files panel — it wraps taller instead. If the Files panel is closed or detached, its factory-default width is used as the limit. Combines with Max Icons Per Row: whichever limit is narrower wins."));

        var pv = Gate(Sec(p, "Live Preview & Thumbnails", "#7E57C2"), Feature.LivePreviewPanel);
        // The zoom speed slider ranges from 0.01 to 0.65 in steps of 0.01 and is shown with two
        // decimals.
        Row(pv, "Preview Zoom Speed:", "How fast the preview panel resizes on mouse-wheel scroll.", Sld(S, nameof(S.PreviewZoomSpeed), 0.01, 0.65, 0.01, true, Two, "How fast the preview panel resizes on mouse-wheel scroll (0.01 = very slow, 0.65 = fast). A fast wheel also wants a longer Wheel Settle Time (Panels tab)."));
        Row(pv, "Auto-Minimize Preview Panel:", "Minimize/Hide the preview panel if you move your mouse from it directly to a file panel.", Chk(S, nameof(S.HidePreviewOnFileHover)));
        Row(pv, "Hide Preview While Dragging:", "Hide the preview panel while you are dragging a task panel.", Chk(S, nameof(S.HidePreviewDuringPanelDrag)));

        var nid = Gate(Sec(p, "New Item Detection"), Feature.NewItemPrompts);
        Row(nid, "Prompt for New Apps:", "Show a notification bar when a new application appears in the open apps for the first time.", Chk(S, nameof(S.PromptForNewApps), "Show a notification bar when a new application appears in the open apps for the first time."));
        Row(nid, "Prompt for New Files:", "Show a notification bar when a file is opened from a Files panel for the first time.", Chk(S, nameof(S.PromptForNewContent), "Show a notification bar when a file is opened from a Files panel for the first time."));
        // Both buttons call the same static helper and differ only in the flag passed: true for
        // the apps list, false for the files list.
        Buttons(nid,
            Btn("Reset Known Apps List", "Clears the list of apps CymeRex has already prompted about, so you will be prompted again for all apps.", () => ResetKnownAsync(true), 140),
            Btn("Reset Known Files List", "Clears the list of files CymeRex has already prompted about, so you will be prompted again for all files.", () => ResetKnownAsync(false), 140));
    }

    /// <summary>
    /// Each branch asks for confirmation first and returns without clearing if the user declines.
    /// Only after clearing does it show the completion message. The method is static and uses no
    /// window state.
    /// </summary>
    private static async Task ResetKnownAsync(bool apps)
    {
        if (apps)
        {
            if (!await NetworkDialogs.ConfirmAsync("Reset Known Apps", "Clear the known apps list? CymeRex will prompt you again for every app the next time it appears.")) return;
            NewItemPrompts.ResetSeenApps();
            await NetworkDialogs.MessageAsync("Done", "Known apps list cleared.");
        }
        else
        {
            if (!await NetworkDialogs.ConfirmAsync("Reset Known Files", "Clear the known files list? CymeRex will prompt you again for every file the next time it is opened.")) return;
            NewItemPrompts.ResetSeenContent();
            await NetworkDialogs.MessageAsync("Done", "Known files list cleared.");
        }
    }
}
