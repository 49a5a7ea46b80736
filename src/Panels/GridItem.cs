using Avalonia.Media.Imaging;

namespace ZaldeDor.Panels;

/// <summary>
/// One cell in a grid panel.
/// </summary>
public sealed class GridItem
{
    public required string Name { get; init; }
    public string? Detail { get; set; }

    /// <summary>Absolute path of the icon file.</summary>
    public string? IconPath { get; init; }

    /// <summary>Decoded icon.</summary>
    public Bitmap? Icon { get; init; }

    /// <summary>
    /// Opaque per-item data; GridItem never reads it.
    /// </summary>
    public object? Tag { get; set; }
}
