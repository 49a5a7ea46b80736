/*
 * Computes where a moved or resized panel should land among other panels' rectangles on a canvas.
 * Move snapping and resize snapping share one helper that keeps the nearest edge match under a
 * threshold and reports it as a guide coordinate. X and Y are tracked apart, so a panel can snap
 * on one axis only. Other methods push a panel out of overlaps and keep it inside the canvas.
 */
using Avalonia;
using System;
using System.Collections.Generic;

namespace ZaldeDor.Surface;

/// <summary>
/// Pure snap math for the pattern surface. No Avalonia layout, no state —
/// easy to test in isolation and reused by move/resize/resolve paths.
/// </summary>
public static class PanelSnap
{
    /// <summary>
    /// Accepts a candidate only when it is strictly closer than the best so far, which starts at
    /// the threshold, so ties keep the earlier match; off turns a right or bottom match back into a
    /// left or top.
    /// </summary>
    private static void SnapAxis(double src, double tgt, double off, ref double snapPos, ref double best, ref double? guide)
    {
        double diff = Math.Abs(src - tgt);
        if (diff < best)
        {
            best = diff;
            snapPos = tgt - off;
            guide = tgt;
        }
    }

    public static (double L, double T, double? GX, double? GY) Snap(
        double proposedL, double proposedT, double pW, double pH,
        IEnumerable<Rect> targets, double thr)
    {
        double snapL = proposedL, snapT = proposedT;
        double? gx = null, gy = null;
        // One best distance per axis spans all edges and targets, so the nearest wins. Example:
        // thr 5, left 98, width 50, target left 150: the right edge at 148 is 2 away, so L becomes
        // 100 and GX 150.
        double bestX = thr, bestY = thr;
        double right = proposedL + pW, bottom = proposedT + pH;

        if (targets == null) return (snapL, snapT, gx, gy);

        foreach (var r in targets)
        {
            SnapAxis(proposedL, r.Left, 0, ref snapL, ref bestX, ref gx);
            SnapAxis(proposedL, r.Right, 0, ref snapL, ref bestX, ref gx);
            SnapAxis(right, r.Left, pW, ref snapL, ref bestX, ref gx);
            SnapAxis(right, r.Right, pW, ref snapL, ref bestX, ref gx);

            SnapAxis(proposedT, r.Top, 0, ref snapT, ref bestY, ref gy);
            SnapAxis(proposedT, r.Bottom, 0, ref snapT, ref bestY, ref gy);
            SnapAxis(bottom, r.Top, pH, ref snapT, ref bestY, ref gy);
            SnapAxis(bottom, r.Bottom, pH, ref snapT, ref bestY, ref gy);
        }

        return (snapL, snapT, gx, gy);
    }

    /// <summary>
    /// Edge-only snapping for a single-edge RESIZE (no position offset).
    /// Unlike Snap(), both src AND tgt are edge values, not offsets.
    /// </summary>
    public static (double? L, double? T, double? R, double? B, double? GX, double? GY) ResizeSnap(
        IEnumerable<Rect> targets, double thr,
        bool movingLeft, bool movingTop, bool movingRight, bool movingBottom,
        double proposedLeft, double proposedTop,
        double proposedRight, double proposedBottom)
    {
        double bestX = thr, bestY = thr;
        double snapL = proposedLeft, snapT = proposedTop, snapR = proposedRight, snapB = proposedBottom;
        double? gx = null, gy = null;

        // Unlike Snap, null targets give all nulls rather than the proposed values.
        if (targets == null) return (null, null, null, null, null, null);

        foreach (var r in targets)
        {
            if (movingLeft)
            {
                SnapAxis(proposedLeft, r.Left, 0, ref snapL, ref bestX, ref gx);
                SnapAxis(proposedLeft, r.Right, 0, ref snapL, ref bestX, ref gx);
            }
            if (movingRight)
            {
                SnapAxis(proposedRight, r.Left, 0, ref snapR, ref bestX, ref gx);
                SnapAxis(proposedRight, r.Right, 0, ref snapR, ref bestX, ref gx);
            }
            if (movingTop)
            {
                SnapAxis(proposedTop, r.Top, 0, ref snapT, ref bestY, ref gy);
                SnapAxis(proposedTop, r.Bottom, 0, ref snapT, ref bestY, ref gy);
            }
            if (movingBottom)
            {
                SnapAxis(proposedBottom, r.Top, 0, ref snapB, ref bestY, ref gy);
                SnapAxis(proposedBottom, r.Bottom, 0, ref snapB, ref bestY, ref gy);
            }
        }

        // Null means the edge isn't moving or nothing on its axis was within thr; left and right
        // share bestX, so when both move, the losing edge comes back as its unchanged proposed
        // value.
        return (
            movingLeft && bestX < thr ? snapL : null,
            movingTop && bestY < thr ? snapT : null,
            movingRight && bestX < thr ? snapR : null,
            movingBottom && bestY < thr ? snapB : null,
            gx, gy);
    }

    /// <summary>
    /// Resolve overlap with every target by pushing minimally along the
    /// shallowest overlap axis, up to 6 passes.
    /// </summary>
    public static (double L, double T) ResolveOverlap(
        double proposedL, double proposedT, double pW, double pH,
        IEnumerable<Rect> targets)
    {
        double l = proposedL, t = proposedT;
        if (targets == null) return (l, t);

        // Copied once so each pass walks the same rectangles.
        var list = new List<Rect>(targets);

        for (int pass = 0; pass < 6; pass++)
        {
            double r = l + pW, b = t + pH;
            // Only positive-area overlaps qualify, since touching edges are skipped; the largest
            // overlap is pushed out first.
            double best = 0;
            Rect target = default;
            bool found = false;
            foreach (var other in list)
            {
                double oL = Math.Max(l, other.Left), oR = Math.Min(r, other.Right);
                double oT = Math.Max(t, other.Top), oB = Math.Min(b, other.Bottom);
                if (oR <= oL || oB <= oT) continue;
                double area = (oR - oL) * (oB - oT);
                if (area > best) { best = area; target = other; found = true; }
            }
            if (!found) break;

            // Each distance just clears the target on one side. Example: a 100x100 panel at 0,0
            // over a 100x100 target at 90,0 gives pL 10, pR 190, and pT and pBot 100, so L becomes
            // -10.
            double pL = r - target.Left;
            double pR = target.Right - l;
            double pT = b - target.Top;
            double pBot = target.Bottom - t;
            double minP = Math.Min(Math.Min(pL, pR), Math.Min(pT, pBot));

            // Ties go left, right, up, then down; a push can cause a new overlap for the next
            // pass, and one may remain after six passes.
            if (minP == pL) l -= pL;
            else if (minP == pR) l += pR;
            else if (minP == pT) t -= pT;
            else t += pBot;
        }

        return (l, t);
    }

    /// <summary>
    /// Clamp a panel's top-left into [0, canvasW-pW] x [0, canvasH-pH].
    /// </summary>
    public static (double L, double T) ClampToCanvas(double l, double t, double pW, double pH, Size canvas)
    {
        // A non-positive canvas size leaves the position as it is.
        if (canvas.Width <= 0 || canvas.Height <= 0) return (l, t);
        // A panel wider than the canvas gets a negative upper bound, so Max pins it to 0.
        l = Math.Max(0, Math.Min(l, canvas.Width - pW));
        t = Math.Max(0, Math.Min(t, canvas.Height - pH));
        return (l, t);
    }
}
