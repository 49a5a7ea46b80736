/*
 * Arranges the windows that X11 lists for the current desktop: it tiles them into an even grid,
 * hands them to a grid planner, cascades them, toggles between minimised and restored, clears
 * attention flags and force-kills their owners. Tile, grid and cascade each take a target work
 * area from Avalonia's screens, place every window, then raise them so the first window in the
 * list ends on top. The two tiling paths also wait and re-place any window whose frame drifted.
 * Minimise state carries between calls in two static collections, so what the desktop toggle does
 * depends on earlier clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using ZaldeDor.Behaviour;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using System.Diagnostics;

namespace ZaldeDor.WindowLayout;

public static class WindowArranger
{
    /// <summary>
    /// Keeps windows on the current desktop. When the current desktop is unknown (negative), every
    /// window is kept, and windows that report a negative desktop are kept whatever the current one
    /// is.
    /// </summary>
    private static List<X11Window> TaskWindows()
    {
        var all = X11Windows.ListWindows().Windows;
        int desk = X11WindowArrange.CurrentDesktop();
        return all.Where(w => desk < 0 || w.Desktop < 0 || w.Desktop == desk).ToList();
    }

    private static (int x, int y) Pointer()
    {
        var p = X11Pointer.GetPosition();
        // With no pointer position available, the work area is looked up at the origin (0,0).
        return p ?? (0, 0);
    }

    private static X11WindowArrange.Rect WorkAreaUnderPointer(Window owner)
    {
        var (px, py) = Pointer();
        var screens = owner.Screens;
        // When the pointer lies outside every screen, falls back to the primary screen, then to
        // the first listed screen.
        var hit = screens.ScreenFromPoint(new PixelPoint(px, py)) ?? screens.Primary ?? screens.All.FirstOrDefault();
        if (hit is null)
        {
            // With no screens at all, a fixed 1920x1080 area at the origin is used.
            return new X11WindowArrange.Rect(0, 0, 1920, 1080);
        }
        var wa = hit.WorkingArea;
        return new X11WindowArrange.Rect(wa.X, wa.Y, wa.Width, wa.Height);
    }

    /// <summary>
    /// Builds one rectangle per connected screen from its working area, for the planner when grid
    /// spanning is on.
    /// </summary>
    private static List<X11WindowArrange.Rect> AllWorkAreas(Window owner) =>
        owner.Screens.All
            .Select(s => new X11WindowArrange.Rect(s.WorkingArea.X, s.WorkingArea.Y,
                                                   s.WorkingArea.Width, s.WorkingArea.Height))
            .ToList();

    private static void Log(string msg) => Console.WriteLine($"[layout] {msg}");

    public static async Task TileWindowsManually(Window owner, bool vertical)
    {
        // Only windows the manager reports as resizable are tiled; cascade uses all task windows.
        var windows = TaskWindows().Where(w => X11WindowArrange.IsResizable(w.Id)).ToList();
        if (windows.Count == 0) { Log("tile: no windows to arrange"); return; }

        var area = WorkAreaUnderPointer(owner);
        int n = windows.Count;

        int cols, rows;
        // Side by side favours columns and stacked favours rows. For n = 5 side by side, cols =
        // ceil(sqrt 5) = 3 and rows = ceil(5 / 3) = 2, which leaves one empty cell at the end of
        // the second row.
        if (vertical)
        {
            cols = (int)Math.Ceiling(Math.Sqrt(n));
            rows = (int)Math.Ceiling(n / (double)cols);
        }
        else
        {
            rows = (int)Math.Ceiling(Math.Sqrt(n));
            cols = (int)Math.Ceiling(n / (double)rows);
        }

        var placed = new List<(X11Window win, X11WindowArrange.Rect rect)>();
        for (int i = 0; i < n; i++)
        {
            int col = i % cols, row = i / cols;
            // Cell size uses integer division, and the last column and last row take the
            // remainder. With a width of 1921 and 3 columns, w = 640 and the third column gets
            // 1921 - 1280 = 641 pixels, so the grid reaches the area's right and bottom edges.
            int w = area.Width / cols, h = area.Height / rows;
            int x = area.X + col * w;
            int y = area.Y + row * h;
            int ww = (col == cols - 1) ? area.Width - col * w : w;
            int hh = (row == rows - 1) ? area.Height - row * h : h;
            var rect = new X11WindowArrange.Rect(x, y, ww, hh);
            X11WindowArrange.Place(windows[i].Id, rect, windows[i].Hidden);
            placed.Add((windows[i], rect));
        }

        // Drift corrections come first, then the windows are raised in list order so window 0 ends
        // on top.
        await Settle(placed);
        Restack(placed.Select(p => p.win.Id).ToList());
        Log($"tiled {n} window(s) {(vertical ? "side by side" : "stacked")} as {cols}x{rows}");
    }

    /// <summary>Lay windows out on the planner's grid. cols/rows zero = Auto.</summary>
    public static async Task TileGrid(Window owner, int cols, int rows)
    {
        var windows = TaskWindows().Where(w => X11WindowArrange.IsResizable(w.Id)).ToList();
        if (windows.Count == 0) { Log("grid: no windows to arrange"); return; }

        // Uses either the one work area under the pointer, or every screen's work area when
        // spanning is enabled in settings.
        var monitors = WindowLayoutSettings.Instance.GridSpanAllMonitors
            ? AllWorkAreas(owner)
            : [WorkAreaUnderPointer(owner)];

        var currentFrames = new Dictionary<nint, X11WindowArrange.Rect>();
        foreach (var w in windows)
        {
            // Hidden windows, and visible ones whose frame cannot be read, are given a 1x1 frame
            // far off screen as their current position for the planner.
            currentFrames[w.Id] = !w.Hidden ? X11WindowArrange.FrameRect(w.Id) ?? new X11WindowArrange.Rect(-100000, -100000, 1, 1)
                                            : new X11WindowArrange.Rect(-100000, -100000, 1, 1);
        }

        var plans = TileLayoutPlanner.Plan(
            windows.Select(w => w.Id).ToList(),
            currentFrames,
            monitors,
            cols, rows);

        // The planner may return fewer plans than there are windows, and the log reports this as
        // placed of total. An empty plan leaves every window untouched and logs nothing.
        if (plans.Count == 0) return;
        var byId = windows.ToDictionary(w => w.Id);

        var placed = new List<(X11Window win, X11WindowArrange.Rect rect)>();
        // Plans are applied in the planner's order, which is also the order used for raising
        // below.
        foreach (var p in plans)
        {
            var w = byId[p.Id];
            X11WindowArrange.Place(w.Id, p.Target, w.Hidden);
            placed.Add((w, p.Target));
        }

        await Settle(placed);
        Restack(placed.Select(p => p.win.Id).ToList());
        Log($"grid {(cols == 0 ? "auto" : $"{cols}x{rows}")}: placed {plans.Count} of {windows.Count} window(s) on {monitors.Count} monitor(s)");
    }

    public static void Cascade(Window owner)
    {
        var windows = TaskWindows();
        if (windows.Count == 0) { Log("cascade: no windows to arrange"); return; }

        var area = WorkAreaUnderPointer(owner);
        const int step = 30;
        // Cascaded windows overlap by design, so give each title bar room at the top left.
        int w = (int)(area.Width * 0.70), h = (int)(area.Height * 0.70);

        for (int i = 0; i < windows.Count; i++)
        {
            // Each window shifts 30 px right and down. Once a shifted window would overrun the
            // right or bottom edge, it is pinned flush to that edge, so later windows pile up in
            // the bottom-right corner.
            int x = area.X + i * step, y = area.Y + i * step;
            if (x + w > area.Right) x = area.Right - w;    // keep inside the screen
            if (y + h > area.Bottom) y = area.Bottom - h;
            X11WindowArrange.Place(windows[i].Id, new X11WindowArrange.Rect(x, y, w, h), windows[i].Hidden);
            X11Windows.Activate(windows[i].Id);
        }
        // Raise in reverse so the first window ends up on top.
        Restack(windows.Select(x => x.Id).ToList());
        Log($"cascaded {windows.Count} window(s)");
    }

    /// <summary>Apply geometry, let the window manager settle, then correct any window
    /// that drifted.</summary>
    private static async Task Settle(List<(X11Window win, X11WindowArrange.Rect rect)> placed)
    {
        // A fixed 250 ms pause gives the window manager time to apply the geometry before frames
        // are read back.
        await Task.Delay(250);
        foreach (var (w, want) in placed)
        {
            // Drift of more than 2 px in position or size triggers one more Place; windows whose
            // frame cannot be read are skipped.
            if (X11WindowArrange.FrameRect(w.Id) is { } got && (Math.Abs(got.X - want.X) > 2 || Math.Abs(got.Y - want.Y) > 2
                                  || Math.Abs(got.Width - want.Width) > 2 || Math.Abs(got.Height - want.Height) > 2))
                X11WindowArrange.Place(w.Id, want, false);   // one corrective pass, then accept
        }
    }

    /// <summary>Raise in reverse so the first window ends up on top.</summary>
    private static void Restack(List<nint> order)
    {
        for (int i = order.Count - 1; i >= 0; i--)
            X11WindowArrange.Raise(order[i]);
    }

    /// <summary>
    /// Holds the windows minimised by the last show-desktop click. A later restore click restores
    /// only these when any are recorded.
    /// </summary>
    private static readonly List<nint> _minimisedByUs = [];

    /// <summary>Window IDs the window manager would not minimise.</summary>
    private static readonly HashSet<nint> _refused = [];

    public static void ToggleDesktop()
    {
        // What is on screen decides what a second click does. Minimise-all shrinks the
        // list it would act on, so deciding from the count afterwards always reads "zero"
        // and can never restore.
        var windows = TaskWindows().Where(w => X11Behaviour.Pid(w.Id) != Environment.ProcessId).ToList();
        _refused.RemoveWhere(id => windows.All(w => w.Id != id));   // forget ones that closed

        // Example: three windows are visible and the manager refuses to minimise one of them. The
        // first click sees 3 visible, minimises two, and after the timer records the third as
        // refused. The second click counts 0 visible, because refused windows are left out, so it
        // restores the two.
        int visible = windows.Count(w => !w.Hidden && !_refused.Contains(w.Id));
        bool wantMinimised = visible > 0;
        Log($"desktop: intent={(wantMinimised ? "show desktop" : "restore windows")} visibleApps={visible} unminimisable={_refused.Count}");

        if (wantMinimised)
        {
            _minimisedByUs.Clear();
            var asked = new List<nint>();
            foreach (var w in windows.Where(w => !w.Hidden && !_refused.Contains(w.Id)))
                if (X11Windows.Minimise(w.Id).Ok) { _minimisedByUs.Add(w.Id); asked.Add(w.Id); }

            // Check back shortly: anything the manager would not minimise is remembered
            // as refused and is no longer counted as minimised by us.
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    // Runs 450 ms later on the UI dispatcher. A window from the asked list that is
                    // still listed and not hidden is treated as refused, and any exception during
                    // the check is swallowed.
                    var now = X11Windows.ListWindows().Windows;
                    foreach (var id in asked)
                        if (now.Any(w => w.Id == id && !w.Hidden)) { _refused.Add(id); _minimisedByUs.Remove(id); }
                }
                catch { }
            }, TimeSpan.FromMilliseconds(450));
        }
        else
        {
            // When nothing was recorded, every task window not owned by this process is restored,
            // for example after windows were minimised by other means.
            var ids = _minimisedByUs.Count > 0 ? [.. _minimisedByUs] : windows.Select(w => w.Id).ToList();
            foreach (var id in ids)
                X11Windows.Restore(id);
            _minimisedByUs.Clear();
        }
    }

    public static void DismissAllFlashing()
    {
        int cleared = 0;
        // Scans every listed window, not only those on the current desktop, and counts the ones
        // whose attention flag was set.
        foreach (var w in X11Windows.ListWindows().Windows)
        {
            if (X11WindowArrange.DemandsAttention(w.Id))
            {
                X11WindowArrange.StopDemandingAttention(w.Id);
                cleared++;
            }
        }
        Log($"dismissed attention on {cleared} window(s)");
    }

    /// <summary>Force Close All Windows (task bar right-click)</summary>
    public static async Task CloseAll(Window owner)
    {
        // Nothing is killed unless the user confirms the dialog.
        if (!await PanelLoaderUi.ConfirmAsync(owner, "Force Close All Windows",
                "Force close all windows? Unsaved data in every open app will be permanently lost!"))
        {
            return;
        }

        var windows = X11Windows.ListWindows().Windows;
        string localHost = Environment.MachineName;
        int self = Environment.ProcessId;
        var killed = new HashSet<int>();
        var refused = new HashSet<int>();

        foreach (var w in windows)
        {
            var host = X11WindowArrange.ClientMachine(w.Id);
            // A host counts as local when it is empty, equal to the machine name, or a dotted name
            // under it, ignoring case. With machine name "box", both "BOX" and "box.lan" are
            // local, but "boxer" is not.
            bool ourMachine = host.Length == 0
                              || string.Equals(host, localHost, StringComparison.OrdinalIgnoreCase)
                              || host.StartsWith(localHost + ".", StringComparison.OrdinalIgnoreCase);

            // A process on another machine is unreachable from here; kill by window
            // instead of matching pids read on a different namespace.
            if (w.Pid <= 0 || !ourMachine)
            {
                X11WindowArrange.KillClient(w.Id);
                continue;
            }
            // This process is never killed, and each pid is handled only once even when it owns
            // several windows.
            if (w.Pid == self || killed.Contains(w.Pid) || refused.Contains(w.Pid)) continue;

            try
            {
                using var p = Process.GetProcessById(w.Pid);
                p.Kill();
                killed.Add(w.Pid);
            }
            // Already gone counts as posted, not as a refusal.
            catch (ArgumentException) { }
            catch (Exception)
            {
                refused.Add(w.Pid);   // another user's process - not reachable from here
            }
        }
        Log($"force close: killed {killed.Count} process(es), {refused.Count} refused");

        // Only refused pids lead to the follow-up message; windows closed through KillClient are
        // not counted in either set.
        if (refused.Count > 0)
            await PanelLoaderUi.ShowMessageAsync(owner, "Elevated Apps Remaining",
                $"{refused.Count} app(s) could not be closed — they belong to another user (for example root), " +
                "which CymeRex is not allowed to end.");
    }
}
