using System.Diagnostics;
using Xunit;
using ZaldeDor.Platform;

namespace CymeRex.Tests;

/// <summary>An xlogo with a unique title, found through ListWindows, killed on dispose.</summary>
internal sealed class XLogo : IDisposable
{
    private readonly Process _p;
    public readonly nint Id;

    public XLogo(string at = "+100+100", string size = "200x150")
    {
        var title = "xlogotest-" + Guid.NewGuid().ToString("N");
        _p = Process.Start("xlogo", $"-geometry {size}{at} -title {title}");
        X11Window? w = null;
        for (var end = DateTime.UtcNow.AddSeconds(5); w == null && DateTime.UtcNow < end; Thread.Sleep(50))
            w = X11Windows.ListWindows().Windows.FirstOrDefault(x => x.Title == title);
        Assert.NotNull(w);
        Id = w.Id;
    }

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill();
        _p.WaitForExit();
    }
}
