/*
 * Describes one display as the OS reports it: its index, full and work-area pixel rectangles, a
 * primary flag, an id and a readable label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Text.Json;

namespace ZaldeDor.Layouts;

/// <summary>
/// One display, as the OS reports it.
/// </summary>
public sealed class DeskspaceMonitor
{
    public int Index;
    public PixelRect Bounds;
    public PixelRect Work;
    public bool IsPrimary;

    /// <summary>
    /// For example, primary monitor 1 with bounds 1920×1080 at 0,0 gives "Monitor 1  (1920×1080 at
    /// 0,0)  [primary]".
    /// </summary>
    public string Label =>
        $"Monitor {Index}  ({Bounds.Width}×{Bounds.Height} at {Bounds.X},{Bounds.Y})" +
        (IsPrimary ? "  [primary]" : "");

    public string Id = "";
}
