using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ZaldeDor.Capture;

/// <summary>What the Share dialog's watermark carries.</summary>
public sealed class WatermarkOptions
{
    public bool IncludeTimestamp { get; set; }
    public bool IncludeCaption { get; set; }
    public string Timestamp { get; set; } = "";
    public string Caption { get; set; } = "";
}

/// <summary>
/// The Share dialog's watermark: the timestamp and/or the caption, stacked in the bottom-right
/// corner. Still images are drawn on here and rewritten in place; moving pictures (videos,
/// animated GIFs) are re-encoded by ffmpeg's drawtext.
/// </summary>
public static class WatermarkHelper
{
    /// <summary>The still images drawn on in process: the PNGs that captures and webcam photos are saved as.</summary>
    public static bool IsDrawable(string path) => Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);

    public static string FormatTimestamp(DateTime time) => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public static void AddWatermarkToScreenshotFile(string path, WatermarkOptions options)
    {
        var lines = Lines(options);
        if (lines.Count == 0) return;
        PixelSize size;
        RenderTargetBitmap target;
        using (var image = new Bitmap(path))
        {
            size = image.PixelSize;
            target = new RenderTargetBitmap(size);   // 96 dpi: one unit is one pixel
            // The text grows with the picture: a twentieth of its shorter side, 12 px at least.
            double em = Math.Max(12, Math.Min(size.Width, size.Height) / 20.0);
            var text = new FormattedText(string.Join("\n", lines), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                         Typeface.Default, em, Brushes.Black) { TextAlignment = TextAlignment.Right };
            var at = new Point(size.Width - em / 2 - text.Width, size.Height - em / 2 - text.Height);
            using (var dc = target.CreateDrawingContext())
            {
                dc.DrawImage(image, new Rect(0, 0, size.Width, size.Height));
                // A dark copy one step down-right keeps the white text readable on light pictures.
                dc.DrawText(text, at + new Point(Math.Max(1, em / 12), Math.Max(1, em / 12)));
                text.SetForegroundBrush(Brushes.White);
                dc.DrawText(text, at);
            }
        }
        // Written beside the file and moved over it, so an interrupted save never leaves half a picture.
        using (target)
        {
            var tmp = path + ".tmp";
            target.Save(tmp);
            File.Move(tmp, path, overwrite: true);
        }
    }

    public static async Task AddWatermarkToMovingFileAsync(string path, WatermarkOptions options)
    {
        var lines = Lines(options);
        if (lines.Count == 0) return;
        if (!Tools.OnPath("ffmpeg")) throw new CaptureToolMissingException("ffmpeg", "ffmpeg", "Watermarking a recording");
        // drawtext reads each line from a file, so nothing in a caption needs filter escaping;
        // one drawtext per line right-aligns them, the last line lowest.
        var files = new List<string>();
        var graph = "[0:v]";
        for (int i = 0; i < lines.Count; i++)
        {
            var file = Path.GetTempFileName();
            files.Add(file);
            await File.WriteAllTextAsync(file, lines[i]);
            int up = lines.Count - 1 - i;
            graph += $"drawtext=textfile='{file}':expansion=none:fontsize=h/20:fontcolor=white:shadowcolor=black:shadowx=2:shadowy=2" +
                     $":x=w-tw-h/40:y=h-h/40-h/20-{up}*h/16,";
        }
        // A GIF keeps its animation with a palette built for the new picture.
        bool gif = Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase);
        graph = graph.TrimEnd(',') + (gif ? ",split[a][b];[a]palettegen[p];[b][p]paletteuse[v]" : "[v]");
        // The same extension tells ffmpeg which container and codec to write.
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
                               "." + Path.GetFileNameWithoutExtension(path) + ".watermark" + Path.GetExtension(path));
        try
        {
            var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
            foreach (var a in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-i", path, "-filter_complex", graph,
                                      "-map", "[v]", "-map", "0:a?", "-c:a", "copy", "-y", tmp })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) throw new IOException("ffmpeg: " + err.Trim().Split('\n')[^1]);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            foreach (var f in files) File.Delete(f);
            File.Delete(tmp);
        }
    }

    private static List<string> Lines(WatermarkOptions o)
    {
        var lines = new List<string>();
        if (o.IncludeTimestamp && o.Timestamp.Length > 0) lines.Add(o.Timestamp);
        if (o.IncludeCaption && !string.IsNullOrWhiteSpace(o.Caption)) lines.Add(o.Caption.Trim());
        return lines;
    }
}
