using ZaldeDor.Capture;
using Xunit;

namespace CymeRex.Tests;

public class WebcamV4l2Tests
{
    [Fact]
    public void NoCameraIsListedAndTheProbeSaysSo()
    {
        // This machine has no /dev/video* at all.
        Assert.Empty(Directory.GetFiles("/dev", "video*"));
        Assert.Empty(WebcamV4l2.ListDevices());
        var (ok, detail) = WebcamEngine.Probe();
        Assert.False(ok);
        Assert.Contains("no V4L2 capture device", detail);
    }
}
