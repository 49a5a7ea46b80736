using System;
using System.Collections.Concurrent;
using System.IO;
using Avalonia.Media.Imaging;

namespace ZaldeDor.Panels;

/// <summary>
/// Decodes and caches grid-item icons.
///
/// Each icon is decoded once per path and size bucket, and every cell shares the
/// one Bitmap.
/// </summary>
public static class IconCache
{
    private static readonly ConcurrentDictionary<string, Bitmap> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Ascending order is required: Bucket returns the first bucket that fits.
    /// </summary>
    private static readonly int[] Buckets = [16, 24, 32, 48, 64, 96, 128, 256];

    /// <summary>Sizes are bucketed up to the next of these, so nearby sizes share a
    /// decode rather than each asking for their own.</summary>
    public static int Bucket(int size)
    {
        foreach (var b in Buckets)
            if (size <= b) return b;
        // Sizes above 256 are capped at 256, so a request for 300 returns a 256-pixel bitmap.
        return Buckets[^1];
    }

    /// <summary>Entries held.</summary>
    public static int Count => _cache.Count;

    /// <summary>The icon at <paramref name="path"/> decoded to the bucket size at or above
    /// <paramref name="size"/>, or null when it has no file or cannot be decoded.</summary>
    public static Bitmap? Get(string? path, int size)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var px = Bucket(size);
        // The NUL separator keeps the size prefix from running into the path. Size 48 and "/a.png"
        // give "48\0/a.png".
        var key = px + "\0" + path;
        // Null results are cached too, so a missing or bad file is tried once per bucket and not
        // retried. Under a race the factory may run twice, but only one result is kept.
        return _cache.GetOrAdd(key, _ => Decode(path, px));
    }

    private static Bitmap? Decode(string path, int px)
    {
        // Any ".xpm" path gives null without opening the file.
        if (Path.GetExtension(path).Equals(".xpm", StringComparison.OrdinalIgnoreCase))
            return null;   // XPM icons are not decoded
        try
        {
            using var s = File.OpenRead(path);
            // Decoded to the bucket width; the height follows from the image.
            return Bitmap.DecodeToWidth(s, px, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception) { return null; }      // a corrupt icon is simply no icon
    }
}
