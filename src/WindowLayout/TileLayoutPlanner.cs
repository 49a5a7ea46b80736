using System;
using ZaldeDor.Platform;

namespace ZaldeDor.WindowLayout;

/// Pure planning half of the tile arranger: given the windows in a bucket
/// and where they sit now, decide which monitor each goes to and the grid
/// it lands on. No X, no hwnds resolved, no side effects.
public static class TileLayoutPlanner
{
    public readonly record struct WindowPlan(nint Id, X11WindowArrange.Rect Target);

    /// cols/rows == 0 sizes the grid per monitor (best fit); a fixed
    /// preset (1×2, 2×2, …) tiles every monitor the same way.
    public static System.Collections.Generic.List<WindowPlan> Plan(
        System.Collections.Generic.List<nint> windows,
        System.Collections.Generic.Dictionary<nint, X11WindowArrange.Rect> current,
        System.Collections.Generic.List<X11WindowArrange.Rect> monitors,
        int cols, int rows)
    {
        var plans = new System.Collections.Generic.List<WindowPlan>();
        // An empty window list or no monitors yields an empty plan rather than a division by zero
        // further down.
        if (windows.Count == 0 || monitors.Count == 0) return plans;

        var buckets = Distribute(windows, monitors, current, cols, rows);

        for (int m = 0; m < monitors.Count; m++)
        {
            var mine = buckets[m];
            if (mine.Count == 0) continue;
            var mon = monitors[m];
            int areaW = mon.Width, areaH = mon.Height;
            // A monitor reporting zero or negative size is skipped, and any windows bucketed to it
            // get no plan.
            if (areaW <= 0 || areaH <= 0) continue;

            int C, R;
            if (cols > 0 && rows > 0) { C = cols; R = rows; }
            else (C, R) = BestFitGrid(mine.Count, areaW, areaH);

            // Mosaic order so each window keeps roughly the site it held:
            // grid rows top-to-bottom, then left-to-right within a row.
            mine.Sort((a, b) =>
            {
                var ra = current[a]; var rb = current[b];
                // The band height is clamped to at least 1 so tiny monitors or large R never
                // divide by zero. Example: areaH 1080, R 2 gives 540-pixel bands, so Y 600 falls
                // in row 1.
                int rowA = (ra.Y - mon.Y) / Math.Max(1, areaH / Math.Max(1, R));
                int rowB = (rb.Y - mon.Y) / Math.Max(1, areaH / Math.Max(1, R));
                return rowA != rowB ? rowA.CompareTo(rowB) : ra.X.CompareTo(rb.X);
            });
            // A pinned grid can have fewer cells than windows; the windows past C×R in sort order
            // get no plan and stay where they are.
            int cellCount = Math.Min(mine.Count, C * R);
            for (int k = 0; k < cellCount; k++)
            {
                int c = k % C, r = k / C;
                int cellW = areaW / C, cellH = areaH / R;
                int x = mon.X + c * cellW;
                int y = mon.Y + r * cellH;
                // Example: 1920 wide with C 7 gives cells of 274, and the last column takes 1920 −
                // 6×274 = 276, so the grid meets the monitor edge exactly.
                int w = c == C - 1 ? areaW - c * cellW : cellW;   // last col absorbs the remainder
                int h = r == R - 1 ? areaH - r * cellH : cellH;   // last row absorbs the remainder
                plans.Add(new WindowPlan(mine[k], new X11WindowArrange.Rect(x, y, w, h)));
            }
        }
        return plans;
    }

    /// How many windows each monitor receives, and which window.
    ///
    /// Each monitor's share is proportional to its AREA; the windows left
    /// over after rounding down go to the monitors with the largest
    /// fractional share. A pinned grid size overrides this — every monitor
    /// then takes the same cell count.
    private static System.Collections.Generic.List<System.Collections.Generic.List<nint>> Distribute(
        System.Collections.Generic.List<nint> windows,
        System.Collections.Generic.List<X11WindowArrange.Rect> monitors,
        System.Collections.Generic.Dictionary<nint, X11WindowArrange.Rect> current,
        int cols, int rows)
    {
        int M = monitors.Count;
        var quota = new int[M];
        if (cols > 0 && rows > 0)
        {
            // With a pinned grid every monitor gets the full cell count, so the quotas can add up
            // to more than the windows and some monitors end up partly empty.
            for (int m = 0; m < M; m++) quota[m] = cols * rows;
        }
        else
        {
            double total = 0;
            double[] w = new double[M];
            for (int m = 0; m < M; m++) { w[m] = Math.Max(0d, monitors[m].Width) * Math.Max(0d, monitors[m].Height); total += w[m]; }
            // If every monitor reports a zero area, the shares become equal so the windows are
            // still spread evenly.
            if (total <= 0) { for (int m = 0; m < M; m++) w[m] = 1; total = M; }

            int assigned = 0;
            var frac = new double[M];
            for (int m = 0; m < M; m++)
            {
                // Example: 5 windows on monitors of 1920×1080 and 1280×1024 give exact shares of
                // about 3.07 and 1.93, so floors of 3 and 1 with fractions 0.07 and 0.93; the one
                // leftover goes to the second monitor.
                double exact = windows.Count * w[m] / total;
                quota[m] = (int)Math.Floor(exact);
                frac[m] = exact - quota[m];
                assigned += quota[m];
            }
            // Hand out the leftover windows by largest fractional share; ties
            // go to the monitor that already holds more of the windows.
            var bound = new int[M];
            foreach (var h in windows)
            {
                // Counts how many windows already sit mostly on each monitor, used only to break
                // ties between equal fractions.
                int pref = PreferredMonitor(current[h], monitors);
                if (pref >= 0) bound[pref]++;
            }
            for (int k = assigned; k < windows.Count; k++)
            {
                int best = -1;
                for (int m = 0; m < M; m++)
                    if (best < 0 || frac[m] > frac[best] || (frac[m] == frac[best] && bound[m] > bound[best])) best = m;
                if (best < 0) break;
                quota[best]++;
                // Marked −1 so a monitor receives at most one leftover window; the number of
                // leftovers never exceeds M, since each fraction is below 1.
                frac[best] = -1;
            }
        }

        // Bind each window to where it already lives (most of its area)
        // while that monitor has room. Overflow goes to the nearest
        // monitor with spare capacity.
        var buckets = new System.Collections.Generic.List<System.Collections.Generic.List<nint>>();
        for (int m = 0; m < M; m++) buckets.Add(new System.Collections.Generic.List<nint>());
        var unbound = new System.Collections.Generic.List<nint>();
        foreach (var h in windows)
        {
            int pref = PreferredMonitor(current[h], monitors);
            // First pass in window order: a window keeps its current monitor until that monitor's
            // quota fills; the rest, including windows on no monitor (pref −1), wait for the
            // second pass.
            if (pref >= 0 && buckets[pref].Count < quota[pref]) buckets[pref].Add(h);
            else unbound.Add(h);
        }
        foreach (var h in unbound)
        {
            int best = NearestWithRoom(current[h], monitors, buckets, quota);
            // Quotas cover every window in the proportional case, so a monitor with room is always
            // found there; with a pinned grid a window can be left out when all monitors are full.
            if (best >= 0) buckets[best].Add(h);
        }
        return buckets;
    }

    /// <summary>
    /// Returns the monitor holding the largest part of the window, or −1 when it overlaps none; on
    /// equal overlap the lower index wins.
    /// </summary>
    private static int PreferredMonitor(X11WindowArrange.Rect win, System.Collections.Generic.List<X11WindowArrange.Rect> monitors)
    {
        int best = -1; long bestArea = 0;
        for (int m = 0; m < monitors.Count; m++)
        {
            long ix = Math.Max(0, Math.Min(win.Right, monitors[m].Right) - Math.Max(win.X, monitors[m].X));
            long iy = Math.Max(0, Math.Min(win.Bottom, monitors[m].Bottom) - Math.Max(win.Y, monitors[m].Y));
            // Widths are held in long so the product of two large overlaps cannot overflow int.
            long a = ix * iy;
            if (a > bestArea) { bestArea = a; best = m; }
        }
        return best;
    }

    private static int NearestWithRoom(X11WindowArrange.Rect win, System.Collections.Generic.List<X11WindowArrange.Rect> monitors,
                                        System.Collections.Generic.List<System.Collections.Generic.List<nint>> buckets, int[] capacity)
    {
        int best = -1; double bestD = double.MaxValue;
        double cx = win.X + win.Width / 2.0, cy = win.Y + win.Height / 2.0;
        for (int m = 0; m < monitors.Count; m++)
        {
            // Full monitors are skipped; among the rest, the one whose centre is nearest the
            // window's centre wins, compared by squared distance.
            if (buckets[m].Count >= capacity[m]) continue;
            double dx = monitors[m].X + monitors[m].Width / 2.0, dy = monitors[m].Y + monitors[m].Height / 2.0;
            double d = (cx - dx) * (cx - dx) + (cy - dy) * (cy - dy);
            if (d < bestD) { bestD = d; best = m; }
        }
        return best;
    }

    /// Pick C columns × R rows for n windows on a monitor of width W,
    /// height H. Both axes usable; score = shape distortion + waste
    /// (empty cells aren't free).
    private static (int C, int R) BestFitGrid(int n, int areaW, int areaH)
    {
        double targetRatio = areaW / (double)Math.Max(1, areaH);
        double best = double.MaxValue;
        int bestC = 1, bestR = n;           // safe fallback: one column
        for (int c = 1; c <= n; c++)
        {
            int r = (int)Math.Ceiling(n / (double)c);
            // Shape distortion is measured at the resulting CELL, not the grid.
            double dist = Math.Abs(Math.Log((double)(areaW / c) / Math.Max(1, areaH / r) / targetRatio));
            // Each empty cell adds 0.3, so a grid with blank cells only wins when the cell shape
            // matches the monitor much better.
            double waste = (c * r - n) * 0.3;
            double score = dist + waste;
            if (score < best) { best = score; bestC = c; bestR = r; }
        }
        return (bestC, bestR);
    }
}
