using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Panels;

/// <summary>
/// Drags in and out of the panels: reads what a drop carries, wires a panel that takes drops,
/// and knows while a drag started in CymeRex is still going on.
/// </summary>
public static class FileDrops
{
    [DllImport("libX11.so.6")]
    private static extern bool XQueryPointer(
        nint d, nint w, out nint root, out nint child,
        out int rx, out int ry, out int wx, out int wy, out uint mask);

    private static bool _dragOut;

    /// <summary>The panel's container takes drops, and the panel decides what they do.</summary>
    public static void Attach(Control container, IFileDropTarget target)
    {
        DragDrop.SetAllowDrop(container, true);
        container.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = target.DropEffects(e);
            e.Handled = true;
        }, RoutingStrategies.Bubble);
        container.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            target.Dropped(e);
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    public static bool HasFiles(DragEventArgs e) => e.DataTransfer.Contains(DataFormat.File);

    public static bool HasText(DragEventArgs e) => e.DataTransfer.Contains(DataFormat.Text);

    /// <summary>The local paths of the dropped files; items with no local path are left out.</summary>
    public static List<string> Paths(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? new List<string>();

    public static string? Text(DragEventArgs e) => e.DataTransfer.TryGetText();

    public static void Log(string who, int count, string what) =>
        Console.WriteLine($"[drop] {who}: {count} item(s) {what}");

    /// <summary>
    /// Marks a drag out of CymeRex as started from this press; the drop target picks move or
    /// copy from the effects the caller offers.
    /// </summary>
    public static void OfferMoveAndCopy(PointerPressedEventArgs press)
    {
        _dragOut = true;
        Console.WriteLine("[drop] drag out started from " + press.Source?.GetType().Name);
    }

    /// <summary>True while a drag out of CymeRex goes on, that is while the pointer button
    /// that started it is still held.</summary>
    public static bool DragOutActive
    {
        get
        {
            if (!_dragOut) return false;
            // Button1..Button5 masks are bits 8 to 12 of the X pointer state.
            _dragOut = X11Behaviour.With(d => XQueryPointer(d, X11Behaviour.Root(), out _, out _,
                out _, out _, out _, out _, out var mask) && (mask & 0x1F00) != 0, false);
            return _dragOut;
        }
    }
}
