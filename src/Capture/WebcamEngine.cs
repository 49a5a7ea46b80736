using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldeDor.Capture;

/// <summary>
/// Webcam capture and recording for CymeRex: camera list, Zoom/Exposure/
/// WhiteBalance/Focus and other V4L2 controls, powerline frequency,
/// video+audio recording.
///
/// ### Capture backend: ffmpeg v4l2 + rawvideo
///
/// One ffmpeg process does the camera work and writes frames to a pipe
/// (pipe:1):
///
///  - preview: ffmpeg reads /dev/videoN (v4l2) at the best mode V4L2 offers,
///    prints the decoded size on stderr ("Video: rawvideo (BGRA /
///    0x41524742), bgra(pc), 1280x720, ..."), and converts to bgra;
///  - record: the same decode plus the default PulseAudio source, mapped to an
///    H.264/AAC MP4, while still writing BGRA to the pipe for the live preview.
///    Finalising with 'q'+EOF gives ffmpeg time to write the moov atom.
/// </summary>
public sealed class WebcamEngine : IDisposable
{
    private readonly object _procLock = new();
    private readonly StringBuilder _stderr = new();
    private int _ctlFd = -1;

    /// <summary>V4L2 device node the preview is reading (empty when no camera).</summary>
    private string _node = "";

    private Process? _proc;
    private Thread? _reader;

    /// <summary>
    /// Published BGRA frame for the window's frame clock.
    /// </summary>
    public readonly object FrameLock = new();

    public byte[]? Frame;
    public int Width;
    public int Height;
    public long Version;

    public string DeviceId { get; private set; } = "";
    public string DeviceName { get; private set; } = "";

    /// <summary>Device node the preview is reading, or empty.</summary>
    public string DeviceNode => _node;

    /// <summary>True when the last start/restart asked ffmpeg to carry the microphone.</summary>
    public bool HasAudio { get; private set; }

    /// <summary>No virtual camera on this platform — preview only.</summary>
    public bool SharedOnly => false;

    public bool IsRecording { get; private set; }

    /// <summary>Path of the file being written, or of the last finished recording.</summary>
    public string? RecordingPath { get; private set; }

    public string? Error { get; private set; }

    /// <summary>Why a recording asked for audio isn't getting any, or null.</summary>
    public string? AudioNote { get; private set; }

    /// <summary>ffmpeg's decoded output size for the running preview/recording.</summary>
    private volatile int _outW, _outH;

    /// <summary>
    /// Back buffer of the frame pair. Recycled after the first two frames,
    /// so steady-state preview allocates nothing.
    /// </summary>
    private byte[]? _back;

    /// <summary>The discrete V4L2 mode ffmpeg was handed (null: let v4l2 pick).</summary>
    private WebcamV4l2.Mode? _mode;

    /// <summary>
    /// Control lines the Settings column shows (name, label) in this order.
    /// </summary>
    public static readonly (string Name, string Label)[] ControlNames =
    [
        ("Focus", "Focus"), ("Exposure", "Exposure"), ("WhiteBalance", "White Balance"),
        ("Brightness", "Brightness"), ("Contrast", "Contrast"), ("Hue", "Hue"),
        ("BacklightCompensation", "Backlight Comp."), ("Zoom", "Zoom"),
        ("Pan", "Pan"), ("Tilt", "Tilt"), ("Roll", "Roll"),
    ];

    /// <summary>Control name → (V4L2 value id, auto id or 0 when the control has no auto switch).</summary>
    private static readonly Dictionary<string, (uint Value, uint Auto)> ControlIds = new()
    {
        ["Focus"] = (0x009A090Au, 0x009A090Cu),
        ["Exposure"] = (0x009A0902u, 0x009A0901u),
        ["WhiteBalance"] = (0x0098091Au, 0x0098090Cu),
        ["Brightness"] = (0x00980900u, 0u), ["Contrast"] = (0x00980901u, 0u),
        ["Hue"] = (0x00980903u, 0x00980919u), ["BacklightCompensation"] = (0x0098091Cu, 0u),
        ["Zoom"] = (0x009A090Du, 0u), ["Pan"] = (0x009A0908u, 0u), ["Tilt"] = (0x009A0909u, 0u),
    };

    // ---- cameras ------------------------------------------------------------

    /// <summary>
    /// The V4L2 capture devices as one combo list: id, name = the driver's
    /// card name, node = /dev/videoN.
    /// </summary>
    public static List<CameraInfo> ListCameras() =>
        WebcamV4l2.ListDevices().Select(d => new CameraInfo(d.Id, d.Name, d.Node)).ToList();

    public sealed record CameraInfo(string Id, string Name, string Node);

    public static Task<List<CameraInfo>> ListCamerasAsync() => Task.Run(ListCameras);

    /// <summary>Startup check: whether any V4L2 capture device is present, and which.</summary>
    public static (bool Ok, string Detail) Probe()
    {
        try
        {
            var cams = ListCameras();
            if (cams.Count <= 0)
                return (false, "no V4L2 capture device (/dev/video*) was found at startup; plug in a webcam and restart CymeRex");
            return (true, $"{cams.Count} V4L2 capture device{(cams.Count == 1 ? "" : "s")} ({string.Join(", ", cams.Select(c => Path.GetFileName(c.Node)))})");
        }
        catch (Exception e)
        {
            return (false, "V4L2 probe failed: " + e.Message);
        }
    }

    /// <summary>50/60 Hz, -1 = auto, 0 = off; null when the camera has no usable control.</summary>
    public int? GetPowerline()
    {
        try
        {
            if (_ctlFd < 0 || WebcamV4l2.Query(_ctlFd, 0x00980918u) is not { Disabled: not true })
                return null;
            return WebcamV4l2.Get(_ctlFd, 0x00980918u, out int pl) ? pl switch { 1 => 50, 2 => 60, 3 => -1, _ => 0 } : null;
        }
        catch { return null; }
    }

    public bool SetPowerline(int hz)
    {
        try
        {
            int pl = hz switch { 50 => 1, 60 => 2, -1 => 3, _ => 0 };
            return _ctlFd >= 0 && WebcamV4l2.Set(_ctlFd, 0x00980918u, pl);
        }
        catch { return false; }
    }

    /// <summary>
    /// Back to the driver's defaults: automatics on, sliders at their default.
    /// </summary>
    public void ResetControls()
    {
        foreach (var ctrl in GetControls())
        {
            if (ctrl.AutoSupported) SetAuto(ctrl.Name, true);
            else SetValue(ctrl.Name, ctrl.Default);
        }
    }

    // ---- preview (+ optional recording) -------------------------------------

    /// <summary>
    /// Starts the live camera preview (webcam-only view). Returns false with
    /// Error set if the camera or ffmpeg won't give us frames.
    /// </summary>
    public async Task<bool> StartAsync(string deviceId, bool withAudio)
    {
        await StopAsync();
        lock (FrameLock) { Frame = null; Width = Height = 0; Version = 0L; }
        Error = null;
        AudioNote = null;

        if (!Tools.OnPath("ffmpeg"))
        {
            Error = new CaptureToolMissingException("ffmpeg", "ffmpeg", "Webcam").Message;
            return false;
        }
        var cams = await ListCamerasAsync();
        if (cams.Count == 0) { Error = "No webcam found. Plug one in and pick it from the list."; return false; }
        var cam = cams.FirstOrDefault(c => c.Id == deviceId) ?? cams[0];
        DeviceId = cam.Id; DeviceName = cam.Name;
        HasAudio = withAudio; _node = cam.Node;

        // best discrete mode from the driver: widest up to 1920 at 24+ fps,
        // then most frames per second, then MJPEG over raw
        var modes = await Task.Run(() => WebcamV4l2.ListModes(cam.Node));
        _mode = modes.Where(m => m.Width <= 1920 && m.Fps >= 24)
            .OrderByDescending(m => m.Width).ThenByDescending(m => m.Fps)
            .ThenBy(m => m.FfmpegFormat == "mjpeg" ? 0 : 1).FirstOrDefault();

        if (!await LaunchAsync(null, false)) { await StopAsync(); return false; }
        // The control descriptor is opened only after ffmpeg has produced a frame, so every
        // control call before a successful start sees -1 and returns null, false or an empty list.
        _ctlFd = WebcamV4l2.Open(cam.Node);
        return true;
    }

    /// <summary>
    /// Launches ffmpeg writing BGRA to the pipe, and (while recording)
    /// a second output mapping the camera and default microphone to an
    /// H.264/AAC MP4. Returns once the first frame has arrived.
    /// </summary>
    private async Task<bool> LaunchAsync(string? recordPath, bool recordAudio)
    {
        long before;
        // Snapshot the counter before launching, so the wait loop below counts only frames from
        // this ffmpeg child and not a stale frame from the previous one.
        lock (FrameLock) before = Version;
        Error = null;

        var psi = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in BuildArgs(recordPath, recordAudio)) psi.ArgumentList.Add(a);
        Process proc;
        try
        {
            proc = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
        }
        catch (Exception ex)
        {
            Error = "The webcam wouldn't start streaming: " + ex.Message.Trim();
            return false;
        }

        // frame size (and any diagnostics) from ffmpeg's stream banner on stderr
        lock (_stderr) _stderr.Clear();
        // Reset before the reader starts, because ReadFrames polls these two fields to learn the
        // frame size and would otherwise reuse the size from the last process.
        _outW = _outH = 0;
        // Captured by the handler so the state survives across stderr lines; only the video stream
        // listed under "Output #0" gives the pipe's size, since the input banner or the MP4 output
        // could report a different size.
        bool inOutput0 = false;
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_stderr)
            {
                // Cap the kept log near 64,000 characters by dropping the oldest 32,000, so a long
                // recording's stderr can't grow without bound while the recent lines used by
                // Explain and LastStderrLine stay.
                if (_stderr.Length > 64_000) _stderr.Remove(0, 32_000);
                _stderr.AppendLine(e.Data);
            }
            // first video stream of the first output = the BGRA pipe
            string line = e.Data.TrimStart();
            if (line.StartsWith("Output #0", StringComparison.Ordinal))
                inOutput0 = true;
            else if (line.StartsWith("Output #", StringComparison.Ordinal) || line.StartsWith("Stream mapping", StringComparison.Ordinal))
                inOutput0 = false;
            else if (inOutput0 && _outW == 0 && line.Contains("Video:", StringComparison.Ordinal) && SizeRx.Match(line) is { Success: true } sz)
            {
                // Height is written before width because the reader waits until both are nonzero;
                // its snapshot can still miss one of them, and then the size check below it makes
                // it stop.
                _outH = int.Parse(sz.Groups[2].Value);
                _outW = int.Parse(sz.Groups[1].Value);
            }
        };
        proc.BeginErrorReadLine();

        lock (_procLock) _proc = proc;
        _reader = new Thread(() => ReadFrames(proc)) { IsBackground = true, Name = "webcam-frames" };
        _reader.Start();

        // wait for the first frame; give a dead driver ~6 s before saying so
        for (int i = 0; i < 60; i++)
        {
            lock (FrameLock) if (Version > before) return true;
            if (proc.HasExited) break;
            await Task.Delay(100);
        }
        Error = Explain(proc.HasExited);
        // Not finalized: nothing worth keeping has been written yet, so the child gets the short 3
        // s grace period.
        await StopProcessAsync(false);
        return false;
    }

    private List<string> BuildArgs(string? recordPath, bool recordAudio)
    {
        var a = new List<string> { "-hide_banner", "-nostats", "-loglevel", "info" };
        // camera input
        a.AddRange(["-f", "v4l2", "-thread_queue_size", "512"]);
        if (_mode is { } m)
        {
            a.AddRange(["-input_format", m.FfmpegFormat, "-video_size", $"{m.Width}x{m.Height}"]);
            // Rounded to a whole number, with invariant culture so a locale decimal comma can't
            // end up in the argument; a mode with no rate leaves the rate to the driver.
            if (m.Fps > 0) a.AddRange(["-framerate", Math.Round(m.Fps).ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        }
        a.AddRange(["-i", _node]);

        // audio sample rate / bitrate: validated preset values only, fixed fallback otherwise
        var cs = CaptureSettings.Instance;
        // Any value outside the listed presets falls back to 48000 Hz or 128 kb/s rather than
        // being passed through to ffmpeg.
        int audRate = cs.CaptureVideoAudioSampleRate is 44100 or 48000 ? cs.CaptureVideoAudioSampleRate : 48000;
        int audKbps = cs.CaptureVideoAudioBitrateKbps is 96 or 128 or 160 or 192 ? cs.CaptureVideoAudioBitrateKbps : 128;
        // optional microphone via the PulseAudio default source — only while
        // recording, i.e. mapped into the output file
        if (recordPath != null && recordAudio)
            a.AddRange(["-f", "pulse", "-thread_queue_size", "512", "-ac", "2", "-ar", audRate.ToString(), "-i", "@DEFAULT_SOURCE@"]);

        // live preview output: BGRA to the pipe
        a.AddRange(["-map", "0:v", "-an", "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);

        // recording output: H.264 via the software encoder + AAC, muxed to an
        // MP4 finalised with 'q'
        if (recordPath != null)
        {
            a.AddRange(["-map", "0:v"]);
            if (recordAudio) a.AddRange(["-map", "1:a"]);
            a.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p"]);
            if (recordAudio) a.AddRange(["-c:a", "aac", "-b:a", $"{audKbps}k", "-ar", audRate.ToString()]);
            else a.Add("-an");
            // "+faststart" moves the moov atom to the front after encoding, which happens only
            // when ffmpeg is allowed to finish normally.
            a.AddRange(["-movflags", "+faststart", "-y", recordPath]);
        }
        return a;
    }

    /// <summary>
    /// Reader thread for ffmpeg's BGRA pipe: fixed-size frames in,
    /// double-buffered, recycled.
    /// </summary>
    private void ReadFrames(Process proc)
    {
        try
        {
            var stream = proc.StandardOutput.BaseStream;
            // wait for the stderr parser to report the output size
            for (int wait = 0; wait < 200 && (_outW == 0 || _outH == 0); wait++)
            {
                if (proc.HasExited) return;
                Thread.Sleep(30);
            }
            int w = _outW, h = _outH;
            if (w <= 0 || h <= 0) return;
            // Tightly packed BGRA has 4 bytes per pixel, so 1280x720 means 3,686,400 bytes per
            // frame.
            int need = w * h * 4;
            while (true)
            {
                // After the swap, _back holds the previously published frame, or null for the
                // first two frames; a buffer is reused only when its length still fits this size.
                if (_back == null || _back.Length != need) _back = new byte[need];
                int got = 0;
                while (got < need)
                {
                    int n = stream.Read(_back, got, need - got);
                    // A short or zero read at EOF drops the partial frame, so a torn frame is
                    // never published.
                    if (n <= 0) return;          // EOF: ffmpeg stopped
                    got += n;
                }
                lock (FrameLock)
                {
                    (Frame, _back) = (_back, Frame);   // publish, keep the old one for reuse
                    Width = w; Height = h;
                    Version++;
                }
            }
        }
        catch { /* process stopped */ }
    }

    /// <summary>
    /// stderr-driven message for a camera that won't stream — the driver's own
    /// words where ffmpeg gives them.
    /// </summary>
    private string Explain(bool exited)
    {
        string err;
        lock (_stderr) err = _stderr.ToString();
        // Checks run from the most specific cause to the most general; a permission error is
        // reported even when other errors appear later in the log.
        if (err.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            return "Linux is blocking camera access: your user is not allowed to open " + _node +
                   ". Add yourself to the 'video' group (sudo usermod -aG video $USER), log out and back in, then try again.";
        if (err.Contains("Device or resource busy", StringComparison.OrdinalIgnoreCase))
            return "Couldn't open the webcam — it may be in use by another app. (Device or resource busy)";
        if (err.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase) ||
            err.Contains("No such device", StringComparison.OrdinalIgnoreCase))
            return "The webcam isn't there any more — it may have been unplugged.";
        // If the process is still alive, the cause was a timeout with no frame, not a crash, so
        // there is no final error line to quote.
        if (!exited) return "The webcam opened but sent no picture — another app may be using it.";
        // pick the last meaningful ffmpeg error line
        var lastLine = err.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        return "The webcam wouldn't start streaming" + (lastLine != null ? ": " + lastLine : ".");
    }

    /// <summary>
    /// Stops the current ffmpeg child. finalize=true lets it flush its output
    /// (moov atom) with 'q' + stdin EOF; otherwise it's cut now and the pipe
    /// reader thread dies with its stream.
    /// </summary>
    private async Task StopProcessAsync(bool finalize)
    {
        Process? p;
        lock (_procLock) { p = _proc; _proc = null; }
        // The reader is not stopped directly; it ends when the child closes its stdout, which the
        // Join below waits for.
        var reader = _reader; _reader = null;   // ended by the child exiting / its pipe closing
        if (p == null) return;
        await Task.Run(() =>
        {
            try
            {
                if (!p.HasExited)
                {
                    // 'q' asks ffmpeg to quit cleanly, and closing stdin covers the case where it
                    // stops reading commands; errors are ignored because the pipe may already be
                    // gone.
                    try { p.StandardInput.Write('q'); p.StandardInput.Flush(); p.StandardInput.Close(); } catch { }
                    // Finalizing gets 20 s to write the MP4 index before a kill, which would leave
                    // the file unplayable; a preview-only stop gets 3 s.
                    if (!p.WaitForExit(finalize ? 20_000 : 3_000)) { try { p.Kill(); } catch { }; p.WaitForExit(2_000); }
                }
            }
            catch { }
            try { reader?.Join(2_000); } catch { }
            try { p.Dispose(); } catch { }
        });
    }

    /// <summary>Copy of the latest BGRA8888 frame, tightly packed, or null.</summary>
    public (byte[] buf, int w, int h)? Snapshot()
    {
        lock (FrameLock) return Frame == null ? null : ((byte[])Frame.Clone(), Width, Height);
    }

    // ---- recording ----------------------------------------------------------

    /// <summary>
    /// Begins recording to <paramref name="path"/> (re-launches ffmpeg with the
    /// file outputs; the preview keeps running underneath).
    /// </summary>
    public async Task<bool> StartRecordingAsync(string path)
    {
        // Refuses without an open camera or while a recording is already running, so two
        // recordings never share one ffmpeg child.
        if (_node.Length == 0 || IsRecording) return false;
        AudioNote = null;
        try
        {
            string dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // never clobber an existing recording: used names ("… (2)", "… (3)"…)
            string final = path;
            // Appends " (2)", " (3)" and so on to the name until it is free, for example
            // "clip.mp4" becomes "clip (2).mp4".
            for (int n = 2; File.Exists(final); n++)
                final = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + $" ({n})" + Path.GetExtension(path));
            // The preview child is replaced because file outputs can only be added at launch; the
            // preview pauses until LaunchAsync returns.
            await StopProcessAsync(false);
            // a missing/unopenable microphone: retry video-only and say so
            bool ok = await LaunchAsync(final, HasAudio);
            if (!ok && HasAudio)
            {
                // The second try drops only the microphone; HasAudio stays true, so later previews
                // and recordings still ask for it.
                ok = await LaunchAsync(final, false);
                if (ok) AudioNote = "recording without the microphone — it could not be opened";
            }
            if (!ok)
            {
                string? why = Error;
                // Remove any partial file from the failed launch so a later recording's name
                // search doesn't step over it.
                try { if (File.Exists(final)) File.Delete(final); } catch { }
                // The preview is restarted before Error is set, because LaunchAsync clears Error.
                await LaunchAsync(null, false);          // back to the preview
                Error = "Couldn't start recording: " + (why ?? "ffmpeg stopped at once");
                return false;
            }
            IsRecording = true;
            RecordingPath = final;
            return true;
        }
        catch (Exception ex)
        {
            Error = "Couldn't start recording: " + ex.Message.Trim();
            return false;
        }
    }

    public Task<string?> StopRecordingAsync() => StopRecordingAsync(true);

    /// <summary>
    /// Finishes the file (MP4 moov + faststart), hands its path back, and
    /// re-launches the preview when asked to.
    /// </summary>
    private async Task<string?> StopRecordingAsync(bool resumePreview)
    {
        if (!IsRecording) return null;
        await StopProcessAsync(true);
        IsRecording = false;
        string? path = RecordingPath;
        bool saved = false;
        // A file of 1024 bytes or less counts as failed, since it can't hold a playable MP4.
        try { saved = path != null && File.Exists(path) && new FileInfo(path).Length > 1024; } catch { }
        if (!saved)
        {
            Error = "Recording didn't finish cleanly: " + LastStderrLine();
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
        }
        // LaunchAsync clears Error, so the recording error is kept unless relaunching the preview
        // gives a newer error.
        if (resumePreview && _node.Length > 0) { var e = Error; if (!await LaunchAsync(null, false)) e = Error; Error = e; }
        return saved ? path : null;
    }

    private string LastStderrLine()
    {
        string err;
        lock (_stderr) err = _stderr.ToString().Trim();
        if (err.Length == 0) return "no error text";
        return err.Split('\n')[^1].Trim();
    }

    // ---- controls -----------------------------------------------------------

    /// <summary>Controls the open camera exposes, in Settings-column order.</summary>
    public List<ControlInfo> GetControls()
    {
        var result = new List<ControlInfo>();
        int fd = _ctlFd;
        if (fd < 0) return result;
        foreach (var (name, label) in ControlNames)
        {
            try
            {
                if (!ControlIds.TryGetValue(name, out var ids)) continue;
                var range = WebcamV4l2.Query(fd, ids.Value);
                if (range == null || range.Disabled) continue;
                // Controls with min ≥ max are left out, because a slider needs at least two
                // values.
                if (range.Max <= range.Min) continue;           // no real range → not adjustable
                WebcamV4l2.Get(fd, ids.Value, out int v);
                var autoRange = ids.Auto != 0 ? WebcamV4l2.Query(fd, ids.Auto) : null;
                bool autoOk = autoRange != null && !autoRange.Disabled;
                bool auto = false;
                if (autoOk && WebcamV4l2.Get(fd, ids.Auto, out int a))
                    auto = ids.Auto == 0x009A0901u ? a != ExposureManual : a != 0;   // AUTO(0)/APERTURE(3) : MANUAL(1)
                result.Add(new ControlInfo { Name = name, Label = label, Min = range.Min, Max = range.Max,
                    Step = range.Step > 0 ? range.Step : 1, Default = range.Default, Value = v, AutoSupported = autoOk, Auto = auto });
            }
            catch { }
        }
        return result;
    }

    /// <summary>Sets a slider value; an automatic switch on the same control turns off first.</summary>
    public bool SetValue(string name, double value)
    {
        try
        {
            if (_ctlFd < 0 || !ControlIds.TryGetValue(name, out var ids)) return false;
            // Many drivers reject or ignore a manual value while the auto switch is on, so the
            // switch is turned off first whenever it exists and is enabled.
            if (ids.Auto != 0 && WebcamV4l2.Query(_ctlFd, ids.Auto) is { Disabled: not true })
                SetAuto(name, false);
            return WebcamV4l2.Set(_ctlFd, ids.Value, (int)Math.Round(value));
        }
        catch { return false; }
    }

    /// <summary>Switches a control between automatic and the driver's manual mode.</summary>
    public bool SetAuto(string name, bool auto)
    {
        try
        {
            if (_ctlFd < 0 || !ControlIds.TryGetValue(name, out var ids) || ids.Auto == 0) return false;
            return ids.Auto == 0x009A0901u
                ? (auto
                    ? WebcamV4l2.Set(_ctlFd, ids.Auto, 3) || WebcamV4l2.Set(_ctlFd, ids.Auto, 0)   // aperture priority, else full auto
                    : WebcamV4l2.Set(_ctlFd, ids.Auto, ExposureManual))
                : WebcamV4l2.Set(_ctlFd, ids.Auto, auto ? 1 : 0);
        }
        catch { return false; }
    }

    public sealed class ControlInfo
    {
        public string Name { get; init; } = "";
        public string Label { get; init; } = "";
        public double Min { get; init; }
        public double Max { get; init; }
        public double Step { get; init; }
        public double Default { get; init; }
        public double Value { get; set; }
        public bool AutoSupported { get; init; }
        public bool Auto { get; set; }
    }

    private const int ExposureManual = 1;
    private static readonly Regex SizeRx = new(@"(?<![\dxX])(\d{2,5})x(\d{2,5})(?!\d)", RegexOptions.Compiled);

    // ---- teardown -----------------------------------------------------------

    public async Task StopAsync()
    {
        // A running recording is finalized first without restarting the preview, so its MP4 is
        // completed before the descriptor closes.
        if (IsRecording) await StopRecordingAsync(false);
        await StopProcessAsync(false);
        WebcamV4l2.Close(_ctlFd); _ctlFd = -1;
    }

    public void Dispose()
    {
        // Runs on the thread pool and waits at most 3 s, so Dispose never blocks indefinitely, but
        // a 20 s finalize may still be running after it returns.
        try { Task.Run(StopAsync).Wait(3_000); } catch { }
    }
}
