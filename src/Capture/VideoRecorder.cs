using System.Diagnostics;
using System.Text;

namespace ZaldeDor.Capture;

/// <summary>
/// Record Video: one ffmpeg process grabs the region with x11grab and, when asked, PulseAudio
/// (the default sink's monitor for system audio, the chosen source for the microphone, both
/// mixed), and encodes an H.264 or HEVC MP4. Stop sends 'q' so ffmpeg writes the MP4 index.
/// </summary>
public sealed class VideoRecorder : IDisposable
{
    /// <summary>The ints are capture.json's CaptureVideoAudioSource and the region selector's choices.</summary>
    public enum AudioSource { None = 0, SystemAudio = 1, Microphone = 2, SystemAndMicrophone = 3 }

    private readonly int _x, _y, _w, _h, _fps, _qualityTier, _format, _sampleRate, _bitrateKbps;
    private readonly bool _pointer;
    private readonly AudioSource _audio;
    private readonly string _micDeviceId;
    private readonly StringBuilder _stderr = new();
    private Process? _proc;

    public string OutputPath { get; }

    /// <summary>The encoded picture size, after scaling.</summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>Set by Stop: ffmpeg finished and left a file.</summary>
    public bool HasOutput { get; private set; }

    /// <summary>ffmpeg's complaint when a recording left no file.</summary>
    public string? FirstError { get; private set; }

    /// <summary>Why a recording that asked for audio is silent, or null.</summary>
    public string? AudioError { get; private set; }

    public VideoRecorder(int x, int y, int w, int h, string path, int fps, bool pointer, int scalePct, int qualityTier,
                         int format, AudioSource audio, int sampleRate, int bitrateKbps, string micDeviceId)
    {
        _x = x; _y = y; _w = w; _h = h;
        OutputPath = path;
        _fps = fps; _pointer = pointer; _qualityTier = qualityTier; _format = format;
        _audio = audio; _sampleRate = sampleRate; _bitrateKbps = bitrateKbps; _micDeviceId = micDeviceId;
        // Auto (0) blows a small region up by a whole factor, at most 4x, toward 1280x720; a big one stays 1:1.
        double f = scalePct > 0 ? scalePct / 100.0 : Math.Clamp(Math.Min(1280 / w, 720 / h), 1, 4);
        // H.264 and HEVC in yuv420p need even sides.
        Width = Math.Max(2, (int)(w * f) / 2 * 2);
        Height = Math.Max(2, (int)(h * f) / 2 * 2);
    }

    /// <summary>Both formats are MP4: H.264 (0) or HEVC (1).</summary>
    public static string FileExtensionFor(int format) => ".mp4";

    /// <summary>
    /// Starts ffmpeg and returns once it is encoding. Audio that will not open does not cost the
    /// recording: it goes on silent and AudioError says why. Throws when no recording can start.
    /// </summary>
    public void Start()
    {
        if (!Tools.OnPath("ffmpeg")) throw new CaptureToolMissingException("ffmpeg", "ffmpeg", "Record Video");
        var sources = new List<string>();
        if (_audio is AudioSource.SystemAudio or AudioSource.SystemAndMicrophone) sources.Add("@DEFAULT_MONITOR@");
        // A chosen microphone that has gone away falls back to the system default.
        if (_audio is AudioSource.Microphone or AudioSource.SystemAndMicrophone)
            sources.Add(_micDeviceId.Length > 0 && PulseSources().Contains(_micDeviceId) ? _micDeviceId : "@DEFAULT_SOURCE@");
        string? err = Launch(sources);
        if (err != null && sources.Count > 0)
        {
            AudioError = err;
            err = Launch([]);
        }
        if (err != null) throw new IOException("ffmpeg could not start recording: " + err);
    }

    /// <summary>Finishes the MP4 and sets HasOutput.</summary>
    public void Stop()
    {
        var p = _proc;
        _proc = null;
        if (p == null) return;
        try { p.StandardInput.Write('q'); p.StandardInput.Close(); } catch { }
        // A killed ffmpeg leaves an MP4 without its index, which no player opens.
        if (!p.WaitForExit(20_000)) { try { p.Kill(); } catch { } }
        p.WaitForExit();
        HasOutput = p.ExitCode == 0 && File.Exists(OutputPath) && new FileInfo(OutputPath).Length > 0;
        if (!HasOutput) FirstError ??= LastError(p);
        p.Dispose();
    }

    public void Dispose()
    {
        var p = _proc;
        _proc = null;
        if (p == null) return;
        try { p.Kill(); } catch { }
        p.Dispose();
    }

    /// <summary>Runs ffmpeg until it encodes its first frame (null), or quits or stalls first (its error).</summary>
    private string? Launch(List<string> sources)
    {
        var psi = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in Args(sources)) psi.ArgumentList.Add(a);
        lock (_stderr) _stderr.Clear();
        var p = Process.Start(psi)!;
        bool encoding = false;
        // -progress reports "frame=N" on stdout twice a second.
        p.OutputDataReceived += (_, e) => { if (e.Data is { } l && l.StartsWith("frame=") && l != "frame=0") Volatile.Write(ref encoding, true); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_stderr) _stderr.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        for (var until = DateTime.UtcNow.AddSeconds(10); !Volatile.Read(ref encoding); Thread.Sleep(50))
        {
            bool quit = p.HasExited;
            if (!quit && DateTime.UtcNow < until) continue;
            try { p.Kill(); } catch { }
            p.WaitForExit();
            string err = quit ? LastError(p) : "ffmpeg encoded no picture within 10 seconds";
            p.Dispose();
            try { File.Delete(OutputPath); } catch { }
            return err;
        }
        _proc = p;
        return null;
    }

    private List<string> Args(List<string> sources)
    {
        var a = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-progress", "pipe:1",
            "-probesize", "32", "-f", "x11grab", "-thread_queue_size", "512", "-draw_mouse", _pointer ? "1" : "0", "-framerate", _fps.ToString(),
            "-video_size", $"{_w}x{_h}", "-i", $"{Environment.GetEnvironmentVariable("DISPLAY")}+{_x},{_y}" };
        foreach (var s in sources) a.AddRange(["-f", "pulse", "-thread_queue_size", "512", "-i", s]);
        // Nearest-neighbour keeps text and UI edges crisp when the picture is scaled.
        string graph = $"[0:v]scale={Width}:{Height}:flags=neighbor[v]";
        if (sources.Count == 2) graph += ";[1:a][2:a]amix=inputs=2:duration=longest[a]";
        a.AddRange(["-filter_complex", graph, "-map", "[v]"]);
        if (sources.Count > 0) a.AddRange(["-map", sources.Count == 2 ? "[a]" : "1:a"]);

        bool hevc = _format == 1;
        a.AddRange(["-c:v", hevc ? "libx265" : "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-r", _fps.ToString()]);
        if (hevc) a.AddRange(["-tag:v", "hvc1"]);   // the tag Apple players need to open HEVC in MP4
        if (_qualityTier >= 2)
        {
            // Quality VBR asks the encoder for a quality level; HEVC reaches the same look at a higher CRF.
            int crf = (_qualityTier == 3 ? 17 : 23) + (hevc ? 5 : 0);
            a.AddRange(["-crf", crf.ToString()]);
        }
        else
        {
            // Constant bitrate of about 0.1 bit per pixel per frame; High doubles it.
            int kbps = Math.Max(500, Width * Height * _fps / 10_000) * (_qualityTier == 1 ? 2 : 1);
            a.AddRange(["-b:v", $"{kbps}k", "-minrate", $"{kbps}k", "-maxrate", $"{kbps}k", "-bufsize", $"{2 * kbps}k"]);
        }
        if (sources.Count > 0) a.AddRange(["-c:a", "aac", "-b:a", $"{_bitrateKbps}k", "-ar", _sampleRate.ToString()]);
        a.AddRange(["-movflags", "+faststart", "-y", OutputPath]);
        return a;
    }

    private string LastError(Process p)
    {
        string err;
        lock (_stderr) err = _stderr.ToString().Trim();
        return err.Length > 0 ? err.Split('\n')[^1].Trim() : $"ffmpeg exited with code {p.ExitCode}";
    }

    /// <summary>The PulseAudio source names pactl lists; none when pactl is missing or fails.</summary>
    private static HashSet<string> PulseSources()
    {
        var names = new HashSet<string>();
        try
        {
            var psi = new ProcessStartInfo("pactl") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.ArgumentList.Add("list"); psi.ArgumentList.Add("short"); psi.ArgumentList.Add("sources");
            using var p = Process.Start(psi)!;
            foreach (var line in p.StandardOutput.ReadToEnd().Split('\n'))
                if (line.Split('\t') is { Length: > 1 } cols) names.Add(cols[1]);
            p.WaitForExit();
        }
        catch { }
        return names;
    }
}
