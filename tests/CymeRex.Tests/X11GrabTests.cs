using System.Diagnostics;
using Xunit;
using ZaldeDor.Capture;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

// A red xlogo (logo and background both red) is a window whose every pixel is known.
[Collection("X11")]
public class X11GrabTests : IDisposable
{
    private readonly Process _logo;
    private readonly nint _win;

    public X11GrabTests()
    {
        _logo = Process.Start(new ProcessStartInfo("xlogo", "-name grabtest -geometry 200x150+100+100 -bg red -fg red")
            { UseShellExecute = false })!;
        _win = (nint)long.Parse(Xdotool("search --sync --onlyvisible --classname grabtest").Split('\n')[0]);
    }

    public void Dispose() { _logo.Kill(); _logo.WaitForExit(); }

    [Fact]
    public void ScreenGrabReadsTheWindowsPixels()
    {
        // Where openbox put the window's inside, as X, Y, WIDTH, HEIGHT lines.
        var g = Xdotool($"getwindowgeometry --shell {_win}").Split('\n')
            .Select(l => l.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => int.Parse(p[1]));
        RawFrame frame;
        int tries = 0;
        // The window paints once it is mapped; give it a moment.
        do frame = ScreenGrab.Grab(g["X"], g["Y"], g["WIDTH"], g["HEIGHT"], false);
        while (!IsRed(frame.Bgra, frame.Width, frame.Width / 2, frame.Height / 2) && ++tries < 30 && Pause());
        Assert.Equal((g["WIDTH"], g["HEIGHT"]), (frame.Width, frame.Height));
        Assert.True(IsRed(frame.Bgra, frame.Width, frame.Width / 2, frame.Height / 2));
    }

    [Fact]
    public void ThumbnailIsTheWindowScaledAndStaysAfterMinimising()
    {
        ThumbnailFrame? f;
        int tries = 0;
        do f = X11WindowThumbnail.Grab(_win, 0, 0, 0, 0, 40, 30);
        while (!(f != null && IsRed(f.Bgra, f.Width, 20, 15)) && ++tries < 30 && Pause());
        Assert.NotNull(f);
        Assert.Equal((40, 30, 200, 150, true), (f.Width, f.Height, f.SourceWidth, f.SourceHeight, f.Live));
        Assert.True(IsRed(f.Bgra, f.Width, 20, 15));

        // Minimised, it keeps its last picture, which no longer changes.
        // The window manager unmaps it a moment after xdotool sees it iconified.
        Xdotool($"windowminimize --sync {_win}");
        tries = 0;
        do f = X11WindowThumbnail.Grab(_win, 0, 0, 0, 0, 40, 30);
        while ((f == null || f.Live) && ++tries < 30 && Pause());
        Assert.NotNull(f);
        Assert.False(f.Live);
        Assert.True(IsRed(f.Bgra, f.Width, 20, 15));
    }

    private static bool Pause() { Thread.Sleep(100); return true; }

    private static bool IsRed(byte[] bgra, int width, int x, int y)
    {
        int o = (y * width + x) * 4;
        return bgra[o] == 0 && bgra[o + 1] == 0 && bgra[o + 2] == 255;
    }

    private static string Xdotool(string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }
}
