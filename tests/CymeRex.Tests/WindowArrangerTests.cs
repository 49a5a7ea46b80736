using System.Diagnostics;
using Avalonia.Controls;
using Xunit;
using ZaldeDor.Platform;
using ZaldeDor.WindowLayout;

namespace CymeRex.Tests;

// Uses Avalonia's screens (the UI thread), and changes the X screen's monitors for its duration.
[Collection("Process-wide state")]
public class WindowArrangerTests
{
    [Fact]
    public async Task SideBySideThenAGridPresetOnAMonitorBelowAnother()
    {
        var owner = await Ui.Run(() => new Window());
        // The 1920x1080 screen as two monitors: a 300 px strip on top and 1920x780 at Y=300 below it.
        Run("xrandr", "--setmonitor Top 1920/508x300/79+0+0 none");
        Run("xrandr", "--setmonitor Below 1920/508x780/206+0+300 screen");
        ScreenChanged();
        try
        {
            using var a = new XLogo("+1200+350", "300x200");
            using var b = new XLogo("+100+800", "300x200");
            Run("xdotool", "mousemove 500 600");   // the pointer picks the monitor below
            var below = new X11WindowArrange.Rect(0, 300, 1920, 780);
            Assert.True(await Until(async () => await Ui.Run(() => owner.Screens.All.Count) == 2));

            await await Ui.Run(() => WindowArranger.TileWindowsManually(owner, vertical: true));
            Assert.True(await Until(() => X11WindowArrange.FrameRect(a.Id) == below with { Width = 960 }));
            Assert.True(await Until(() => X11WindowArrange.FrameRect(b.Id) == below with { X = 960, Width = 960 }));

            // a high on the right, b low on the left: in one row of a 2x1 grid, b takes the left
            // cell. Banded by absolute Y, b would count as a row further down and swap sides.
            X11WindowArrange.Place(a.Id, new X11WindowArrange.Rect(1200, 350, 400, 300), false);
            X11WindowArrange.Place(b.Id, new X11WindowArrange.Rect(100, 800, 400, 250), false);
            Assert.True(await Until(() => X11WindowArrange.FrameRect(b.Id) is { Y: 800 }));
            await await Ui.Run(() => WindowArranger.TileGrid(owner, 2, 1));
            Assert.True(await Until(() => X11WindowArrange.FrameRect(b.Id) == below with { Width = 960 }));
            Assert.True(await Until(() => X11WindowArrange.FrameRect(a.Id) == below with { X = 960, Width = 960 }));
        }
        finally
        {
            Run("xrandr", "--delmonitor Below");
            Run("xrandr", "--delmonitor Top");
            ScreenChanged();
            // The tests after this one see the one monitor again.
            Assert.True(await Until(async () => await Ui.Run(() => owner.Screens.All.Count) == 1));
        }
    }

    /// <summary>Avalonia reads the monitors again on a screen-change event, which a monitor change
    /// does not send: changing the screen's size in millimetres, and back, does.</summary>
    private static void ScreenChanged()
    {
        Run("xrandr", "--fbmm 509x286");
        Run("xrandr", "--fbmm 508x286");
    }

    private static Task<bool> Until(Func<bool> ok) => Until(() => Task.FromResult(ok()));

    private static async Task<bool> Until(Func<Task<bool>> ok)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; await Task.Delay(50))
            if (await ok()) return true;
        return false;
    }

    private static void Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }
}
