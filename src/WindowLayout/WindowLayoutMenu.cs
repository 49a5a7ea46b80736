/*
 * Builds the task bar's window layout submenu, or returns nothing when window listing isn't
 * available, and wires each entry to a WindowArranger action. All entries share one click wrapper
 * that logs the header, checks the feature gate, awaits the action and logs any exception it
 * throws. The span-monitors toggle writes its setting at once, and its check mark is re-read
 * whenever the section opens.
 */
using Avalonia.Controls;
using ZaldeDor.Platform;

namespace ZaldeDor.WindowLayout;

/// <summary>
/// The task bar right-click section for arranging open windows. The grid dimensions
/// are offered as a submenu of preset sizes rather than numeric prompts. "Auto" lets
/// the planner choose the best fit.
/// </summary>
public static class WindowLayoutMenu
{
    /// <summary>
    /// Returns null when the window-list capability is missing, so the caller must handle a menu
    /// without this section.
    /// </summary>
    public static MenuItem? Build(Window owner)
    {
        if (!Capabilities.Has(Capability.WindowList)) return null;

        var section = new MenuItem { Header = "🪟 Window Layout" };

        // vertical: false gives the rows-first tiling in TileWindowsManually, and vertical: true
        // gives the columns-first one.
        section.Items.Add(Item("Tile Windows Stacked",
            "Stack all open windows vertically so each fills the full width of the screen.",
            () => WindowArranger.TileWindowsManually(owner, vertical: false)));

        section.Items.Add(Item("Tile Windows Side by Side",
            "Divide the screen into horizontal columns — one per open window.",
            () => WindowArranger.TileWindowsManually(owner, vertical: true)));

        // Grid layout: a submenu of preset Cols x Rows, plus the span-monitors toggle.
        var grid = new MenuItem { Header = "Grid Layout" };

        // StaysOpenOnClick keeps the grid submenu open, so a preset can be picked right after
        // toggling.
        var span = new MenuItem
        {
            Header = "Span All Monitors",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = WindowLayoutSettings.Instance.GridSpanAllMonitors,
            StaysOpenOnClick = true,
        };
        ToolTip.SetTip(span,
            "When tiling or arranging windows, treat all connected monitors as a single large screen.");
        // Flips the stored setting instead of relying on the check box state, then shows and saves
        // the result, so the next TileGrid call reads the new value.
        span.Click += (_, _) =>
        {
            var s = WindowLayoutSettings.Instance;
            s.GridSpanAllMonitors = !s.GridSpanAllMonitors;
            span.IsChecked = s.GridSpanAllMonitors;
            s.Save();
            Console.WriteLine($"[menu] Span All Monitors -> {(s.GridSpanAllMonitors ? "on" : "off")}");
        };
        grid.Items.Add(span);
        grid.Items.Add(new Separator());

        // Auto first, then the presets. Cols come from the first number and rows from
        // the second, so "2 x 3" is 2 columns and 3 rows.
        grid.Items.Add(GridItem(owner, "Auto Best Fit", 0, 0));
        grid.Items.Add(new Separator());
        grid.Items.Add(GridItem(owner, "2 × 1  (2 cols · 1 row)", 2, 1));
        grid.Items.Add(GridItem(owner, "3 × 1  (3 cols · 1 row)", 3, 1));
        grid.Items.Add(GridItem(owner, "4 × 1  (4 cols · 1 row)", 4, 1));
        grid.Items.Add(new Separator());
        grid.Items.Add(GridItem(owner, "1 × 2  (1 col  · 2 rows)", 1, 2));
        grid.Items.Add(GridItem(owner, "1 × 3  (1 col  · 3 rows)", 1, 3));
        grid.Items.Add(GridItem(owner, "1 × 4  (1 col  · 4 rows)", 1, 4));
        grid.Items.Add(new Separator());
        grid.Items.Add(GridItem(owner, "2 × 2  (2 cols · 2 rows)", 2, 2));
        grid.Items.Add(GridItem(owner, "3 × 2  (3 cols · 2 rows)", 3, 2));
        grid.Items.Add(GridItem(owner, "4 × 2  (4 cols · 2 rows)", 4, 2));
        grid.Items.Add(new Separator());
        grid.Items.Add(GridItem(owner, "2 × 3  (2 cols · 3 rows)", 2, 3));
        grid.Items.Add(GridItem(owner, "3 × 3  (3 cols · 3 rows)", 3, 3));
        grid.Items.Add(GridItem(owner, "4 × 3  (4 cols · 3 rows)", 4, 3));
        grid.Items.Add(new Separator());
        grid.Items.Add(GridItem(owner, "2 × 4  (2 cols · 4 rows)", 2, 4));
        grid.Items.Add(GridItem(owner, "3 × 4  (3 cols · 4 rows)", 3, 4));
        grid.Items.Add(GridItem(owner, "4 × 4  (4 cols · 4 rows)", 4, 4));

        section.Items.Add(grid);

        // Cascade and the other synchronous actions are wrapped to return a completed task so they
        // fit the shared Func<Task> wrapper.
        section.Items.Add(Item("Cascade Windows",
            "Arrange all open windows in a diagonal cascade so each title bar is visible.",
            () => { WindowArranger.Cascade(owner); return Task.CompletedTask; }));

        section.Items.Add(new Separator());

        // Both entries call the same toggle, so it does not matter which one was clicked:
        // ToggleDesktop decides from how many windows are visible at that moment.
        var minimise = Item("Minimize All Windows",
            "Collapse all open application windows to the taskbar.",
            () => { WindowArranger.ToggleDesktop(); return Task.CompletedTask; });
        var restore = Item("Restore All Windows",
            "Bring all minimized windows back to their previous size and position.",
            () => { WindowArranger.ToggleDesktop(); return Task.CompletedTask; });

        section.Items.Add(minimise);
        section.Items.Add(restore);
        section.Items.Add(new Separator());

        // Shown only where window state can be changed.
        var dismiss = Item("🔔 Dismiss All Flashing",
            "Stop every taskbar window currently flashing for attention and clear their highlight.",
            () => { WindowArranger.DismissAllFlashing(); return Task.CompletedTask; });
        // The capability is queried once, when the menu is built, and visibility is not refreshed
        // afterwards.
        dismiss.IsVisible = X11Windows.Capabilities(false).CanChangeState;
        section.Items.Add(dismiss);
        section.Items.Add(new Separator());

        var kill = Item("Force Close All Windows (Possible Data Loss)",
            "Immediately terminate every open window. Unsaved work WILL be lost. Use only when windows are frozen.",
            () => WindowArranger.CloseAll(owner));
        // Bold marks the destructive entry; CloseAll still asks for confirmation before killing
        // anything.
        kill.FontWeight = Avalonia.Media.FontWeight.Bold;
        section.Items.Add(kill);

        // Re-syncs the check mark each time the section opens, so a setting changed elsewhere
        // shows correctly.
        section.SubmenuOpened += (_, _) => span.IsChecked = WindowLayoutSettings.Instance.GridSpanAllMonitors;

        return section;
    }

    /// <summary>
    /// cols = 0 and rows = 0 mark the Auto entry and are passed to TileGrid unchanged.
    /// </summary>
    private static MenuItem GridItem(Window owner, string header, int cols, int rows) =>
        Item(header, null, () => WindowArranger.TileGrid(owner, cols, rows));

    private static MenuItem Item(string header, string? tip, Func<Task> onClick)
    {
        var mi = new MenuItem { Header = header };
        if (tip is not null) ToolTip.SetTip(mi, tip);
        // The async lambda becomes an async void handler, so the catch below turns an action's
        // exception into a log line instead of letting it escape the event.
        mi.Click += async (_, _) =>
        {
            Console.WriteLine($"[menu] {header}");
            // When the feature gate refuses, the action is skipped and this handler shows no
            // message of its own.
            if (!Licensing.FeatureTier.Require("Layout.WindowLayout")) return;
            try { await onClick(); }
            catch (Exception ex) { Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); }
        };
        return mi;
    }
}
