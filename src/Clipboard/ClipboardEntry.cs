using System;
using System.Text.Json.Serialization;

namespace ZaldeDor.Clipboard;

/// <summary>One clipboard-history entry.
/// <para><c>Kind</c> is a plain <c>"text"</c>/<c>"image"</c> string (not an
/// enum), <c>Text</c> is the plain-text preview/copyback, and
/// <c>ImagePath</c> is the path to the stored image — no image data in the
/// JSON itself.</para>
/// <para><c>Pinned</c> marks an entry for the Pin tab; it is a separate
/// flag from any favorite.</para></summary>
public sealed class ClipboardEntry
{
    /// <summary>
    /// A "N"-format GUID is 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "text"; // "text" | "image"
    public string Text { get; set; } = "";
    public string ImagePath { get; set; } = "";
    /// <summary>
    /// Left "" for text entries; SameAs compares Text for those.
    /// </summary>
    public string Hash { get; set; } = ""; // image-only dedupe
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;

    // Source-pixel size, for images only. Always 0 for text entries.
    public int Width { get; set; }
    public int Height { get; set; }

    // The Pin-tab flag. Defaults false, so entries saved without it load as
    // plain, unpinned ones.
    public bool Pinned { get; set; }

    /// <summary>Image entries can't be searched via Text (always ""), so only
    /// Text participates in the search match.</summary>
    [JsonIgnore] public bool IsImage => Kind == "image";

    /// <summary>First line, trimmed, at most 80 chars plus an ellipsis.</summary>
    [JsonIgnore]
    public string FirstLine => IsImage
        ? $"Image {Width}×{Height}"
        : (Text.Split('\n')[0].Trim() is { Length: > 80 } l ? l[..80] + "…"
                                                            : Text.Split('\n')[0].Trim());

    /// <summary>Dedupe check against an existing entry: images compare by
    /// hash, text by content.</summary>
    public bool SameAs(ClipboardEntry o) =>
        IsImage ? (o.IsImage && o.Hash == Hash) : (!o.IsImage && o.Text == Text);
}
