using System.Collections.Generic;
using Avalonia;
using ZaldeDor.Settings;
using ZaldeDor.Surface;

namespace ZaldeDor.Layouts;

/// <summary>
/// What the layout features need of the surface that hosts the panels: its panel set, applying
/// and capturing a panel layout, and the floater and canvas a panel glide (PanelAnimator) runs in.
/// CymeRexSurface implements it.
/// </summary>
public interface ILayoutSurface
{
    IReadOnlyList<PanelHost> LayoutPanels { get; }

    /// <summary>Adds a panel of a persisted type under a given name; null when it cannot be made.</summary>
    PanelHost? AddLayoutPanel(string name, string type);

    void RemoveLayoutPanel(string name);

    /// <summary>Places every panel the layout names and saves; returns how many it placed.</summary>
    int ApplyPanelLayout(PanelLayout layout);

    PanelLayout CapturePanelLayout();

    /// <summary>The floater's top-left on the canvas, which panel offsets are taken from.</summary>
    Point FloaterCanvasPosition { get; }

    Size SurfaceSize { get; }

    /// <summary>After panels moved: the click-through region follows them.</summary>
    void RefreshInputShape();

    /// <summary>After panels settled: input region and layout file brought up to date.</summary>
    void CommitGeometry();

    /// <summary>Keeps the panels up for the action grace time while a layout change plays out.</summary>
    void NoteAction();
}
