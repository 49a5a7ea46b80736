using System.Diagnostics;
using Xunit;
using ZaldeDor.Capture;

namespace CymeRex.Tests;

// What the Capture menu records, read back with ffmpeg/ffprobe as a player would.
[Collection("X11")]
public class CaptureTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// runs after it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cymerex-capture-").FullName;
    private readonly List<Process> _shown = new();

    public void Dispose()
    {
        // The X clients are killed so that their windows cannot cover the region the next test
        // grabs.
        foreach (var p in _shown) { p.Kill(); p.WaitForExit(); }
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void CapturedRegionIsSavedAsThePngOfWhatIsOnScreen()
    {
        // Red and blue: the xlogo's shape gives the picture detail to compare.
        var (x, y, w, h) = Show("xlogo", "-name pngtest -geometry 200x150+300+200 -bg red -fg blue", "pngtest");
        RawFrame frame;
        int tries = 0;
        // The window can be visible before it has been painted. Retry until the pixel at row h/2,
        // column 2 has its red byte (BGRA offset 2) at 255, which the red background gives. For
        // 200x150 that is byte (75*200+2)*4+2 = 60010. The retry stops after 30 tries about 100 ms
        // apart.
        do frame = ScreenGrab.Grab(x, y, w, h, false);
        while (frame.Bgra[((h / 2) * w + 2) * 4 + 2] != 255 && ++tries < 30 && Pause());
        var path = Path.Combine(_dir, "capture.png");
        File.WriteAllBytes(path, PngWriter.Encode(frame));

        // The saved file, decoded by ffmpeg, against the screen as x11grab reads it.
        var saved = Run("ffmpeg", $"-v error -i {path} -f rawvideo -pix_fmt bgr24 -");
        var screen = Run("ffmpeg", $"-v error -f x11grab -draw_mouse 0 -video_size {w}x{h} -i {Environment.GetEnvironmentVariable("DISPLAY")}+{x},{y} -frames:v 1 -f rawvideo -pix_fmt bgr24 -");
        // bgr24 has 3 bytes per pixel: 200x150 gives 90000 bytes.
        Assert.Equal(w * h * 3, saved.Length);
        Assert.True(saved.AsSpan().SequenceEqual(screen));
        // Rules out an equal pair of blank grabs.
        Assert.Contains((byte)255, saved);
    }

    [Fact]
    public void RegionIsRecordedAsAGif()
    {
        var (x, y, w, h) = Show("xlogo", "-name giftest -geometry 120x90+300+200 -bg red -fg blue", "giftest");
        var rec = new GifRecorder(x, y, w, h, 6, true);
        rec.Start();
        // 1.2 s is long enough for at least two frames, which the frame-count check below needs.
        Thread.Sleep(1200);
        var temp = rec.StopAndFinish();
        Assert.Null(rec.FirstError);
        Assert.NotNull(temp);
        try
        {
            // -count_frames makes ffprobe decode every frame, so nb_read_frames is filled in.
            var info = Probe(temp, "v:0", "codec_name,width,height,nb_read_frames");
            // The frame count follows the trailing comma.
            Assert.StartsWith($"gif,{w},{h},", info);
            Assert.True(int.Parse(info.Split(',')[3]) >= 2, info);
        }
        finally { File.Delete(temp); }
    }

    [Fact]
    public void VideoIsRecordedWithSystemAudio()
    {
        var (x, y, w, h) = Show("xlogo", "-name mp4test -geometry 200x150+300+200 -bg red -fg blue", "mp4test");
        var s = new CaptureSettings();   // capture.json's defaults: 30 fps, Auto scale, Standard, H.264, 48 kHz
        var path = Path.Combine(_dir, "CymeRex_Recording" + VideoRecorder.FileExtensionFor(s.CaptureVideoFormat));
        using var rec = new VideoRecorder(x, y, w, h, path, s.CaptureVideoFps, true, s.CaptureVideoScalePercent,
            s.CaptureVideoQualityTier, s.CaptureVideoFormat, VideoRecorder.AudioSource.SystemAudio,
            s.CaptureVideoAudioSampleRate, s.CaptureVideoAudioBitrateKbps, "");
        rec.Start();
        Thread.Sleep(1500);
        rec.Stop();

        Assert.True(rec.HasOutput, rec.FirstError);
        Assert.Null(rec.AudioError);
        // Auto scale: a 200x150 region plays back 4x as large.
        Assert.Equal((800, 600), (rec.Width, rec.Height));
        Assert.Equal("h264,800,600", Probe(path, "v:0", "codec_name,width,height"));
        Assert.Equal("aac,48000", Probe(path, "a:0", "codec_name,sample_rate"));
    }

    [Fact]
    public async Task OcrReadsALineOfTextOnScreen()
    {
        var (x, y, w, h) = Show("ffplay", "-v error -an -noborder -left 300 -top 200 -window_title ocrtest -f lavfi " +
            "-i \"color=c=white:s=700x120,drawtext=text='Capture this line':fontsize=56:fontcolor=black:x=20:y=30\"", "ocrtest");
        Assert.True(OcrHelper.EngineAvailable);
        string? text;
        int tries = 0;
        // OCR is retried up to 20 times because ffplay may show the window before it has drawn the
        // text.
        do text = await OcrHelper.RecognizeAsync(ScreenGrab.Grab(x, y, w, h, false));
        while (text != "Capture this line" && ++tries < 20 && Pause());
        Assert.Equal("Capture this line", text);
    }

    [Fact]
    public async Task OcrOfAnEmptyPictureFindsNothing()
    {
        // Every byte is 200, alpha included: a flat opaque grey with nothing to read.
        var grey = new RawFrame(200, 100, Enumerable.Repeat((byte)200, 200 * 100 * 4).ToArray());
        // An empty string means the engine ran and found nothing. The null result in the language
        // test means it could not run.
        Assert.Equal("", await OcrHelper.RecognizeAsync(grey));
    }

    // Starts an X client showing a window of the given name; its inside as x, y, w, h.
    private (int x, int y, int w, int h) Show(string exe, string args, string name)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })!;
        _shown.Add(p);
        // --sync waits until a matching window exists. If several match, the first id is used.
        var id = Text(Run("xdotool", $"search --sync --onlyvisible --name {name}")).Split('\n')[0];
        var g = Text(Run("xdotool", $"getwindowgeometry --shell {id}")).Split('\n')
            .Select(l => l.Split('=')).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        return (g["X"], g["Y"], g["WIDTH"], g["HEIGHT"]);
    }

    internal static string Probe(string file, string stream, string entries) =>
        Text(Run("ffprobe", $"-v error -count_frames -select_streams {stream} -show_entries stream={entries} -of csv=p=0 {file}"));

    internal static byte[] Run(string exe, string args)
    {
        // ffmpeg listens on stdin for keys. Closing stdin at once gives it end of input, so it
        // never waits on the terminal.
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        using var ms = new MemoryStream();
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child
        // while the test waits for it.
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        return ms.ToArray();
    }

    /// <summary>
    /// Trim drops the trailing newline the tools print.
    /// </summary>
    private static string Text(byte[] b) => System.Text.Encoding.UTF8.GetString(b).Trim();

    /// <summary>
    /// Returns true so it can sit inside a while condition after &amp;&amp;.
    /// </summary>
    private static bool Pause() { Thread.Sleep(100); return true; }
}

// Environment variables and Avalonia's UI thread are process-wide.
[Collection("Process-wide state")]
public class CaptureProcessWideTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cymerex-capture-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task WatermarkIsDrawnIntoASavedCapture()
    {
        var path = Path.Combine(_dir, "CymeRex_Capture.png");
        // Every fourth byte (alpha) is 255 and the colour bytes are 90: an opaque 400x200 grey.
        var grey = Enumerable.Range(0, 400 * 200 * 4).Select(i => (byte)(i % 4 == 3 ? 255 : 90)).ToArray();
        File.WriteAllBytes(path, PngWriter.Encode(new RawFrame(400, 200, grey)));
        Assert.True(WatermarkHelper.IsDrawable(path));

        // The Share dialog draws it on Avalonia's UI thread.
        await Ui.Run(() => WatermarkHelper.AddWatermarkToScreenshotFile(path, new WatermarkOptions
        {
            IncludeTimestamp = true, Timestamp = WatermarkHelper.FormatTimestamp(new DateTime(2024, 5, 6, 7, 8, 9)),
            IncludeCaption = true, Caption = "login bug",
        }));

        var px = CaptureTests.Run("ffmpeg", $"-v error -i {path} -f rawvideo -pix_fmt gray -");
        Assert.Equal(400 * 200, px.Length);
        // Untouched away from the corner, white text in the bottom-right corner.
        Assert.All(px.Take(400 * 100), p => Assert.Equal(90, p));
        // Rows 150 and below, columns 250 and right, must hold a near-white pixel from the text.
        Assert.Contains(px.Skip(400 * 150).Where((_, i) => i % 400 >= 250), p => p > 240);
    }

    [Fact]
    public async Task WatermarkOnAGifKeepsItAnimatedAndTakesACaptionLiterally()
    {
        var path = Path.Combine(_dir, "CymeRex_Recording.gif");
        CaptureTests.Run("ffmpeg", $"-v error -f lavfi -i color=c=gray:s=320x240:r=6 -frames:v 6 -y {path}");
        // A GIF is not drawn in place; it takes the moving-file path instead.
        Assert.False(WatermarkHelper.IsDrawable(path));

        // Characters that mean something to ffmpeg's filters and drawtext's expansion.
        await WatermarkHelper.AddWatermarkToMovingFileAsync(path, new WatermarkOptions
            { IncludeCaption = true, Caption = "50% off: it's %{pts} \\ done" });

        // Six frames at 320x240 after watermarking, so the animation is kept.
        Assert.Equal("gif,320,240,6", CaptureTests.Probe(path, "v:0", "codec_name,width,height,nb_read_frames"));
        var first = CaptureTests.Run("ffmpeg", $"-v error -i {path} -frames:v 1 -f rawvideo -pix_fmt gray -");
        // The right half of the bottom 40 rows of the first frame must show the caption.
        Assert.Contains(first.Skip(320 * 200).Where((_, i) => i % 320 >= 160), p => p > 240);
        // No dot-named temporary files may be left beside the result.
        Assert.Empty(Directory.GetFiles(_dir, ".*"));
    }

    [Fact]
    public void VideoWhoseAudioWillNotOpenIsRecordedSilentAndSaysWhy()
    {
        var pulse = Environment.GetEnvironmentVariable("PULSE_SERVER");
        // A socket that does not exist makes audio fail to open. The variable is process-wide, so
        // it is restored in finally.
        Environment.SetEnvironmentVariable("PULSE_SERVER", "unix:" + Path.Combine(_dir, "no-such-socket"));
        try
        {
            var path = Path.Combine(_dir, "silent.mp4");
            using var rec = new VideoRecorder(0, 0, 160, 120, path, 15, false, 100, 2, 0,
                VideoRecorder.AudioSource.SystemAndMicrophone, 48000, 128, "");
            rec.Start();
            // The audio failure is already reported when Start returns, before any frame is taken.
            Assert.NotNull(rec.AudioError);
            Thread.Sleep(800);
            rec.Stop();
            Assert.True(rec.HasOutput, rec.FirstError);
            Assert.Equal("h264", CaptureTests.Probe(path, "v:0", "codec_name"));
            // An empty answer means the file has no audio stream at all.
            Assert.Equal("", CaptureTests.Probe(path, "a", "codec_name"));
        }
        finally { Environment.SetEnvironmentVariable("PULSE_SERVER", pulse); }
    }

    [Fact]
    public async Task OcrWithNoLanguageInstalledSaysSo()
    {
        var tessdata = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
        // An empty folder holds no Tesseract language data.
        Environment.SetEnvironmentVariable("TESSDATA_PREFIX", _dir);
        try
        {
            // The frame's content does not matter: the engine cannot start, and null reports that.
            Assert.Null(await OcrHelper.RecognizeAsync(new RawFrame(8, 8, new byte[8 * 8 * 4])));
        }
        finally { Environment.SetEnvironmentVariable("TESSDATA_PREFIX", tessdata); }
    }
}
