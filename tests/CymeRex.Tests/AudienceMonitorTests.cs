using System.Diagnostics;
using Xunit;
using ZaldeDor.Behaviour;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

// The desktop session's PulseAudio has the null sinks "main" (the default) and "second". The
// monitor's follow timer is a DispatcherTimer, so it is driven on the UI thread.
[Collection("Process-wide state")]
public class AudienceMonitorTests
{
    [Fact]
    public async Task LoopbackRunsFromTheDefaultSinkToTheChosenOneWhileOn()
    {
        var s = new AppSettings { AudienceMonitorEnabled = true, AudienceMonitorDeviceId = "second" };
        try
        {
            await Ui.Run(() => AudienceMonitor.Apply(s));
            Assert.Equal("on (all apps)", AudienceMonitor.Status);
            var loopback = Assert.Single(Modules(), m => m.Contains("module-loopback"));
            Assert.Contains("source=main.monitor sink=second", loopback);

            s.AudienceMonitorEnabled = false;
            await Ui.Run(() => AudienceMonitor.Apply(s));
            Assert.DoesNotContain(Modules(), m => m.Contains("module-loopback"));
        }
        finally { await Ui.Run(AudienceMonitor.Stop); }
    }

    private static string[] Modules()
    {
        var psi = new ProcessStartInfo("pactl", "list short modules") { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text.Split('\n');
    }
}
