using System.Diagnostics;
using System.Text;

namespace ZaldeDor.Capture;

/// <summary>
/// Record Region (GIF): ffmpeg's x11grab reads the region at a low frame rate into a lossless
/// temporary clip; once recording stops, a second ffmpeg pass builds one 256-colour palette from
/// the whole clip and writes the GIF with it.
/// </summary>
public sealed class GifRecorder
{
    private readonly int _x, _y, _w, _h, _rate;
    private readonly bool _pointer;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), $"CymeRex_Recording_{Guid.NewGuid():N}");
    private readonly StringBuilder _stderr = new();
    private Process? _proc;

    /// <summary>Why nothing was recorded: ffmpeg missing, or ffmpeg's own complaint; null while all is well.</summary>
    public Exception? FirstError { get; private set; }

    public GifRecorder(int x, int y, int w, int h, int rate = 6, bool recordPointer = true)
    {
        _x = x; _y = y; _w = w; _h = h; _rate = rate;
        _pointer = recordPointer;
    }

    /// <summary>Starts ffmpeg; a failure is kept in FirstError and surfaces at StopAndFinish.</summary>
    public void Start()
    {
        try
        {
            if (!Tools.OnPath("ffmpeg")) throw new CaptureToolMissingException("ffmpeg", "ffmpeg", "Record Region (GIF)");
            // A small probe lets ffmpeg start at once; by default it first reads frames for seconds
            // (about 3.5 s at 6 fps), and a short recording would come out empty.
            _proc = Ffmpeg("-probesize", "32", "-f", "x11grab", "-draw_mouse", _pointer ? "1" : "0", "-framerate", _rate.ToString(),
                           "-video_size", $"{_w}x{_h}", "-i", $"{Environment.GetEnvironmentVariable("DISPLAY")}+{_x},{_y}",
                           "-c:v", "ffv1", "-y", _temp + ".nut");
        }
        catch (Exception e) { FirstError ??= e; }
    }

    /// <summary>Stops the recording and writes the GIF; its temp path, or null when nothing was recorded.</summary>
    public string? StopAndFinish()
    {
        var p = _proc;
        _proc = null;
        if (p == null) return null;
        string gif = _temp + ".gif";
        try
        {
            // 'q' lets ffmpeg close the clip properly.
            try { p.StandardInput.Write('q'); p.StandardInput.Close(); } catch { }
            if (!p.WaitForExit(10_000)) { try { p.Kill(); } catch { } }
            if (Finished(p) && Finished(Ffmpeg("-nostdin", "-i", _temp + ".nut",
                    // One palette for the whole clip keeps the colours steady from frame to frame.
                    "-filter_complex", "[0:v]split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse",
                    "-loop", "0", "-y", gif)) && new FileInfo(gif).Length > 0)
                return gif;
            try { File.Delete(gif); } catch { }
            return null;
        }
        finally { try { File.Delete(_temp + ".nut"); } catch { } }
    }

    private Process Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-nostats", "-loglevel", "error" }.Concat(args)) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_stderr) _stderr.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>Waits for ffmpeg; on a failure FirstError gets its last complaint.</summary>
    private bool Finished(Process p)
    {
        using (p)
        {
            p.WaitForExit();
            if (p.ExitCode == 0) return true;
            string err;
            lock (_stderr) err = _stderr.ToString().Trim();
            FirstError ??= new IOException(err.Length > 0 ? "ffmpeg: " + err.Split('\n')[^1] : $"ffmpeg exited with code {p.ExitCode}");
            return false;
        }
    }
}
