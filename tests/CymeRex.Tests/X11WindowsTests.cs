using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

[Collection("X11")]
public class X11WindowsTests
{
    [Fact]
    public void WindowIsListedActivatedMinimisedAndRestored()
    {
        using var app = new XLogo();
        using var other = new XLogo();   // takes the focus from the first
        var id = app.Id;
        Assert.True(X11Windows.Activate(id).Ok);
        Assert.True(Until(() => Run("xdotool", "getactivewindow") == id.ToString()));
        Assert.True(X11Windows.Minimise(id).Ok);
        Assert.True(Until(() => X11Windows.GetWindow(id)?.Hidden == true));
        Assert.True(X11Windows.Restore(id).Ok);
        Assert.True(Until(() => X11Windows.GetWindow(id)?.Hidden == false));
    }

    [Fact]
    public void PointerPositionFollowsAMove()
    {
        Run("xdotool", "mousemove 321 234");
        Assert.Equal((321, 234), X11Pointer.GetPosition());
    }

    [Fact]
    public void InputShapeRegionIsSet()
    {
        using var app = new XLogo();
        Assert.True(X11InputShape.IsAvailable, X11InputShape.Status);
        Assert.True(X11InputShape.SetRegions(app.Id, new[] { (10, 20, 30, 40) }));

        var d = XOpenDisplay(0);
        try
        {
            var rects = XShapeGetRectangles(d, app.Id, 2 /* ShapeInput */, out var n, out _);
            Assert.Equal(1, n);
            Assert.Equal(new short[] { 10, 20, 30, 40 }, new[] { 0, 2, 4, 6 }.Select(o => Marshal.ReadInt16(rects, o)));
            XFree(rects);
        }
        finally { XCloseDisplay(d); }
    }

    private static bool Until(Func<bool> ok)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(50))
            if (ok()) return true;
        return false;
    }

    private static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint d);
    [DllImport("libX11.so.6")] private static extern int XFree(nint p);
    [DllImport("libXext.so.6")] private static extern nint XShapeGetRectangles(nint d, nint w, int kind, out int count, out int ordering);
}
