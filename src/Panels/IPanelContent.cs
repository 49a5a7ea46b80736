using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;

namespace ZaldeDor.Panels;

/// <summary>
/// What a panel's content tells its host: the user asked to hide the panel, or did something
/// in it (which keeps CymeRex open for the grace period).
/// </summary>
public interface IPanelContent
{
    event EventHandler? CloseRequested;
    event EventHandler? ActionPerformed;
}

/// <summary>A panel whose own items go into its title bar's right-click menu.</summary>
public interface IPanelContextMenu
{
    IEnumerable<MenuItem> BuildContextMenuItems();
}

/// <summary>A panel that takes files or text dropped on it; the host wires it through
/// <see cref="FileDrops.Attach"/>.</summary>
public interface IFileDropTarget
{
    DragDropEffects DropEffects(DragEventArgs e);
    void Dropped(DragEventArgs e);
}
