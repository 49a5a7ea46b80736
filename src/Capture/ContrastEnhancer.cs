using System;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ZaldeDor.Capture;

/// <summary>
/// "Enhance for readability": an adaptive local-contrast boost of a finished capture,
/// so dark or faint screenshot text reads against the rest of the image. Implemented
/// in pure C# as a per-tile clipped histogram equalisation; only the decode uses Avalonia.
/// </summary>
public static class ContrastEnhancer
{
    private const int TileCols = 8;
    private const int TileRows = 8;
    /// <summary>
    /// Per-tile clip factor relative to the mean bin height (CLAHE-style clip).
    /// </summary>
    private const double ClipLimitFactor = 3.0;

    /// <summary>
    /// Rewrites the finished capture at <paramref name="path"/> in place with the
    /// contrast enhancement applied (temp-then-move so a kill mid-write never leaves
    /// a torn file).
    /// </summary>
    public static void EnhanceFileForReadability(string path)
    {
        var sourceFrame = DecodeToFrame(path);
        var enhanced = EnhanceForReadability(sourceFrame);
        var png = PngWriter.Encode(enhanced);
        // The image is written to a sibling temp file and then moved over the original, so an
        // interrupted write never truncates the capture. The output is always PNG bytes whatever
        // the original extension.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, png);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Adaptive local-contrast boost: luminance (alpha preserved), an 8x8 tile
    /// grid with a CLAHE-style clipped histogram equalisation per tile, sampled back over
    /// the image with bilinear interpolation between the four nearest tile centres. The
    /// remap is applied as a luma ratio so hues do not shift.
    /// </summary>
    public static RawFrame EnhanceForReadability(RawFrame src)
    {
        int w = src.Width, h = src.Height;
        // Below 16 pixels on a side an 8x8 grid gives tiles of one pixel, so the frame comes back
        // unchanged and is the same instance.
        if (w < 16 || h < 16) return src;

        var bgra = src.Bgra;
        var luma = new byte[w * h];
        for (int i = 0; i < luma.Length; i++)
        {
            int o = i * 4;
            int b = bgra[o + 0], g = bgra[o + 1], r = bgra[o + 2];
            luma[i] = (byte)Math.Clamp((int)Math.Round(0.114 * b + 0.587 * g + 0.299 * r), 0, 255);
        }

        // Integer division can leave a remainder. For w=1000, tileW=125 and gridCols=8. For w=1003
        // the last column holds only the leftover 3 pixels, and the Ceiling below adds that ninth
        // column.
        int tileW = Math.Max(1, w / TileCols);
        int tileH = Math.Max(1, h / TileRows);
        int gridRows = (int)Math.Ceiling(h / (double)tileH);
        int gridCols = (int)Math.Ceiling(w / (double)tileW);

        byte[,][] luts = new byte[gridRows, gridCols][];
        for (int ty = 0; ty < gridRows; ty++)
        {
            for (int tx = 0; tx < gridCols; tx++)
            {
                int x0 = tx * tileW, y0 = ty * tileH;
                int x1 = Math.Min(w, x0 + tileW), y1 = Math.Min(h, y0 + tileH);
                luts[ty, tx] = BuildTileLut(luma, w, x0, y0, x1, y1);
            }
        }

        var outBgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            // Tile centres sit at tileH/2 + k*tileH, so gy is this row's position in tile units
            // from the first centre. With tileH=100, y=50 gives gy=0 (exactly on centre 0) and
            // y=100 gives gy=0.5.
            double gy = (y - tileH / 2.0) / tileH;
            int ty0 = (int)Math.Floor(gy);
            double fy = gy - ty0;
            // Rows above the first centre or below the last give an out-of-range index; clamping
            // both neighbours to the same edge tile makes that band use one LUT with no
            // interpolation.
            int ty0c = Math.Clamp(ty0, 0, gridRows - 1);
            int ty1c = Math.Clamp(ty0 + 1, 0, gridRows - 1);

            for (int x = 0; x < w; x++)
            {
                int idx = y * w + x;
                byte yOld = luma[idx];

                // Same centre-relative mapping as the rows. Each tile's LUT only shows between its
                // neighbours' centres, so tile boundaries leave no visible seams.
                double gx = (x - tileW / 2.0) / tileW;
                int tx0 = (int)Math.Floor(gx);
                double fx = gx - tx0;
                int tx0c = Math.Clamp(tx0, 0, gridCols - 1);
                int tx1c = Math.Clamp(tx0 + 1, 0, gridCols - 1);

                double v00 = luts[ty0c, tx0c][yOld];
                double v01 = luts[ty0c, tx1c][yOld];
                double v10 = luts[ty1c, tx0c][yOld];
                double v11 = luts[ty1c, tx1c][yOld];
                double top = v00 + (v01 - v00) * fx;
                double bot = v10 + (v11 - v10) * fx;
                byte yNew = (byte)Math.Clamp((int)Math.Round(top + (bot - top) * fy), 0, 255);

                int o = idx * 4;
                // Scaling B, G and R by the same yNew/yOld ratio keeps their proportions, so only
                // brightness changes and hue stays. Pure black (yOld=0) has no ratio and keeps its
                // value.
                double scale = yOld > 0 ? (double)yNew / yOld : 1.0;
                outBgra[o + 0] = (byte)Math.Clamp((int)Math.Round(bgra[o + 0] * scale), 0, 255);
                outBgra[o + 1] = (byte)Math.Clamp((int)Math.Round(bgra[o + 1] * scale), 0, 255);
                outBgra[o + 2] = (byte)Math.Clamp((int)Math.Round(bgra[o + 2] * scale), 0, 255);
                outBgra[o + 3] = bgra[o + 3];
            }
        }

        return new RawFrame(w, h, outBgra);
    }

    /// <summary>
    /// Builds one tile's 256-entry luma LUT: histogram, CLAHE-style clip + redistribute,
    /// then the cumulative distribution normalised to a full 0..255 output range.
    /// </summary>
    private static byte[] BuildTileLut(byte[] luma, int w, int x0, int y0, int x1, int y1)
    {
        var hist = new int[256];
        int count = 0;
        for (int y = y0; y < y1; y++)
        {
            int row = y * w;
            for (int x = x0; x < x1; x++)
            {
                hist[luma[row + x]]++;
                count++;
            }
        }

        // A tile can only be empty if the grid overruns the image. Returning the identity mapping
        // keeps the division by count below from ever seeing zero.
        if (count == 0)
        {
            var identity = new byte[256];
            for (int i = 0; i < 256; i++) identity[i] = (byte)i;
            return identity;
        }

        // CLAHE clip: cap any bin at ClipLimitFactor x the mean bin height, redistribute
        // the clipped mass evenly across all 256 bins to keep the CDF monotone.
        int clipLimit = Math.Max(1, (int)(count / 256.0 * ClipLimitFactor));
        int excess = 0;
        for (int i = 0; i < 256; i++)
        {
            if (hist[i] > clipLimit)
            {
                excess += hist[i] - clipLimit;
                hist[i] = clipLimit;
            }
        }
        // The remainder of excess/256 is dropped, so the final cdf can fall a little below count.
        // The top of the LUT can then stop just short of 255.
        int bonus = excess / 256;
        for (int i = 0; i < 256; i++) hist[i] += bonus;

        var lut = new byte[256];
        int cdf = 0;
        double scale = 255.0 / count;
        for (int i = 0; i < 256; i++)
        {
            cdf += hist[i];
            lut[i] = (byte)Math.Clamp((int)Math.Round(cdf * scale), 0, 255);
        }

        return lut;
    }

    /// <summary>
    /// Decodes an image file into a BGRA RawFrame via the Avalonia Bitmap decode path.
    /// </summary>
    internal static RawFrame DecodeToFrame(string path)
    {
        using var bmp = new Bitmap(path);
        var px = bmp.PixelSize;
        int width = px.Width, height = px.Height;
        int stride = width * 4;
        var bgra = new byte[stride * height];
        // The array is pinned so the GC cannot move it while CopyPixels writes through the raw
        // address.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            bmp.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), bgra.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        // If the decoded bitmap came out as RGBA (PixelFormat.Rgba8888), swap R<->B in
        // place so the buffer matches RawFrame's BGRA layout.
        if (bmp.Format == PixelFormat.Rgba8888)
        {
            for (int i = 0; i < bgra.Length; i += 4)
            {
                (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
            }
        }
        return new RawFrame(width, height, bgra);
    }
}
