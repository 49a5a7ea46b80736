using System.Diagnostics;
using Xunit;
using ZaldeDor.Layouts;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

/// <summary>
/// Tests in one collection never run in parallel, so X11GrabTests' windows cannot overlap these.
/// </summary>
[Collection("X11")]
public class WindowSnapshotsTests
{
    [Fact]
    public async Task SnapshotPutsWindowsBackAndClosesTheOthers()
    {
        using var a = new XLogo("+100+100");
        using var b = new XLogo("+700+300");
        // Null means snapshots work on this session; the rest of the test depends on that.
        Assert.Null(WindowSnapshots.Unavailable());
        var snap = WindowSnapshots.Capture("test");
        var savedA = snap.Windows.Single(w => w.Id == a.Id);
        var savedB = snap.Windows.Single(w => w.Id == b.Id);
        Assert.Equal("XLogo", savedA.WmClass);

        X11WindowArrange.Place(a.Id, new X11WindowArrange.Rect(1200, 600, 300, 250), false);
        X11WindowArrange.Place(b.Id, new X11WindowArrange.Rect(50, 700, 250, 200), false);
        Assert.True(Until(() => X11WindowArrange.FrameRect(a.Id) is { X: 1200 }));
        // Opened after the capture, so it is not in the snapshot and is the one window restore
        // closes.
        using var extra = new XLogo("+400+400");

        var (placed, launched, closed) = await WindowSnapshots.RestoreAsync(snap, true, false, true);

        Assert.Equal(snap.Windows.Count, placed);
        // Both saved windows still exist, so none has to be started.
        Assert.Equal(0, launched);
        Assert.Equal(1, closed);
        Assert.True(Until(() => X11Windows.GetWindow(extra.Id) == null));
        Assert.True(Until(() => X11WindowArrange.FrameRect(a.Id) == new X11WindowArrange.Rect(savedA.X, savedA.Y, savedA.Width, savedA.Height)));
        Assert.True(Until(() => X11WindowArrange.FrameRect(b.Id) == new X11WindowArrange.Rect(savedB.X, savedB.Y, savedB.Width, savedB.Height)));
    }

    [Fact]
    public async Task AClosedWindowIsStartedAgainAndPlaced()
    {
        // Id 0 matches no open window, so restore has to run Command to get one.
        var snap = new WindowSnapshot { Name = "one" };
        // A unique title finds exactly the launched window.
        string title = "snaptest-" + Guid.NewGuid().ToString("N");
        snap.Windows.Add(new SnapshotWindow
        {
            Id = 0, WmClass = "XLogo", WmInstance = "xlogo", Title = title,
            Command = ["xlogo", "-title", title], X = 300, Y = 200, Width = 260, Height = 180,
        });

        var (placed, launched, _) = await WindowSnapshots.RestoreAsync(snap, true, true, false);

        var w = X11Windows.ListWindows().Windows.FirstOrDefault(x => x.Title == title);
        Assert.NotNull(w);
        try
        {
            Assert.Equal((1, 1), (placed, launched));
            Assert.True(Until(() => X11WindowArrange.FrameRect(w.Id) == new X11WindowArrange.Rect(300, 200, 260, 180)));
        }
        // Through the X server: xlogo sets no _NET_WM_PID, and a pid of -1 would signal everything.
        finally { X11WindowArrange.KillClient(w.Id); }
    }

    private static bool Until(Func<bool> ok)
    {
        // Blocks the test thread. This is fine here because no check needs the UI thread.
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(50))
            if (ok()) return true;
        return false;
    }
}
