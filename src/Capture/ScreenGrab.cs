using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using ZaldeDor.Platform;

namespace ZaldeDor.Capture;

/// <summary>
/// Physical screen pixels: XGetImage on the root window over X11PixelGrab's connection, with
/// ImageMagick's <c>import</c> as the fallback when the server gives no 32-bit picture.
/// </summary>
public static class ScreenGrab
{
    /// <summary>Whether screen pixels can be had, and how.</summary>
    public static (bool ok, string how) Probe()
    {
        var (w, h) = X11PixelGrab.ScreenSize();
        if (w <= 0) return (false, "no X display");
        if (X11PixelGrab.Screen(0, 0, 1, 1, false) != null) return (true, $"XGetImage on the {w}x{h} root window");
        return Tools.OnPath("import")
            ? (true, "XGetImage gives no 32-bit picture; import (ImageMagick) instead")
            : (false, "XGetImage gives no 32-bit picture and import (imagemagick) is not installed");
    }

    /// <summary>The root window, which spans every monitor; w 0 without a display.</summary>
    public static (int x, int y, int w, int h) GetVirtualScreenRect()
    {
        var (w, h) = X11PixelGrab.ScreenSize();
        return (0, 0, w, h);
    }

    /// <summary>
    /// The rectangle's pixels, cut to the screen (XGetImage refuses a rectangle that crosses the
    /// root window's edge). includePointer draws the mouse pointer in; the import fallback never
    /// has it.
    /// </summary>
    public static RawFrame Grab(int x, int y, int w, int h, bool includePointer = true)
    {
        var (sw, sh) = X11PixelGrab.ScreenSize();
        if (sw > 0)
        {
            int x1 = Math.Min(sw, x + w), y1 = Math.Min(sh, y + h);
            x = Math.Max(0, x); y = Math.Max(0, y);
            w = x1 - x; h = y1 - y;
        }
        if (w <= 0 || h <= 0) throw new ArgumentException("The region lies outside the screen.");
        var px = X11PixelGrab.Screen(x, y, w, h, includePointer) ?? Import(x, y, w, h);
        return new RawFrame(w, h, px);
    }

    private static byte[] Import(int x, int y, int w, int h)
    {
        if (!Tools.OnPath("import")) throw new CaptureToolMissingException("import", "imagemagick", "screen capture");
        var psi = new ProcessStartInfo("import") { UseShellExecute = false, RedirectStandardOutput = true };
        // Raw BGRA on stdout needs no decoding and matches RawFrame's layout.
        foreach (var a in new[] { "-silent", "-window", "root", "-crop", $"{w}x{h}+{x}+{y}", "+repage", "-depth", "8", "bgra:-" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        using var ms = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        var px = ms.ToArray();
        if (px.Length != w * h * 4) throw new IOException($"import gave no picture (exit code {p.ExitCode}).");
        for (int i = 3; i < px.Length; i += 4) px[i] = 255;
        return px;
    }
}

/// <summary>A picture as tightly packed BGRA rows.</summary>
public sealed record RawFrame(int Width, int Height, byte[] Bgra);

/// <summary>A plain PNG encoder: 8-bit RGBA, unfiltered rows, one zlib IDAT.</summary>
public static class PngWriter
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static byte[] Encode(RawFrame frame)
    {
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, frame.Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), frame.Height);
        ihdr[8] = 8; ihdr[9] = 6;   // 8 bits per sample, RGBA
        Chunk(png, "IHDR", ihdr);

        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + frame.Width * 4];   // leading 0: filter type None
            for (int y = 0; y < frame.Height; y++)
            {
                for (int x = 0, s = y * frame.Width * 4; x < frame.Width; x++, s += 4)
                {
                    row[1 + x * 4] = frame.Bgra[s + 2];
                    row[2 + x * 4] = frame.Bgra[s + 1];
                    row[3 + x * 4] = frame.Bgra[s];
                    row[4 + x * 4] = frame.Bgra[s + 3];
                }
                z.Write(row);
            }
        }
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        s.Write(head);
        s.Write(data);
        // The CRC covers the type and the data, not the length.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in head.AsSpan(4)) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc ^ 0xFFFFFFFF);
        s.Write(tail);
    }
}
