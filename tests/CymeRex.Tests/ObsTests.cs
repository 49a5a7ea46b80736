using System.Diagnostics;
using System.Text.Json;
using Xunit;
using ZaldeDor.Capture;
using ZaldeDor.Obs;

namespace CymeRex.Tests;

/// <summary>The obs-websocket client and the webcam release against stubs/obs.</summary>
[Collection("Process-wide state")]
public class ObsTests
{
    public ObsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task ClientConnectsWithThePasswordAndIsRefusedAWrongOne()
    {
        using var obs = new ObsStandIn();
        using (var client = new ObsWebSocketClient())
        {
            Assert.True(await client.ConnectAsync("127.0.0.1", obs.Port, obs.Password, 5000));
            Assert.True(client.IsConnected);
            var version = await client.RequestAsync("GetVersion");
            Assert.True(version!.Value.GetProperty("requestStatus").GetProperty("result").GetBoolean());
            Assert.Equal(1, version.Value.GetProperty("responseData").GetProperty("rpcVersion").GetInt32());
        }

        using var wrong = new ObsWebSocketClient();
        string? reason = null;
        wrong.Disconnected += r => reason = r;
        // A wrong password makes ConnectAsync return false and Disconnected report the reason.
        Assert.False(await wrong.ConnectAsync("127.0.0.1", obs.Port, "not-the-password", 5000));
        Assert.False(wrong.IsConnected);
        Assert.Contains("refused the password", reason);
        // A client that is not connected answers requests with null rather than throwing.
        Assert.Null(await wrong.RequestAsync("GetVersion"));
    }

    [Fact]
    public async Task WebcamReleaseTurnsTheV4l2InputOffAndBackOn()
    {
        using var obs = new ObsStandIn();
        obs.UseInSettings();
        using var control = await obs.ClientAsync();
        async Task<string> Device(string input) => (await Data(control, "GetInputSettings", new { inputName = input }))
            .GetProperty("inputSettings").GetProperty("device_id").GetString()!;

        Assert.True(WebcamObsRelease.ObsRunning);
        // Releasing /dev/video0 blanks only the input using it; Second Camera keeps /dev/video1.
        Assert.True(await WebcamObsRelease.TryReleaseAsync("/dev/video0"));
        Assert.True(WebcamObsRelease.HasReleased);
        Assert.Equal("", await Device("Webcam"));
        Assert.Equal("/dev/video1", await Device("Second Camera"));

        // Restore puts back the device id the release cleared.
        await WebcamObsRelease.RestoreAsync();
        Assert.False(WebcamObsRelease.HasReleased);
        Assert.Equal("/dev/video0", await Device("Webcam"));
    }

    internal static async Task<JsonElement> Data(ObsWebSocketClient client, string request, object? data = null) =>
        (await client.RequestAsync(request, data))!.Value.GetProperty("responseData");
}

/// <summary>stubs/obs on a free loopback port with a password and a record directory of its own.</summary>
internal sealed class ObsStandIn : IDisposable
{
    public readonly int Port = TestHost.FreePort();
    /// <summary>
    /// Each instance has its own password, so a client can only pass with the one given to this
    /// stub.
    /// </summary>
    public readonly string Password = "stand-in-" + Guid.NewGuid().ToString("N")[..8];
    public readonly string RecordDir = Directory.CreateTempSubdirectory("cymerex-obs-").FullName;
    private readonly Process _process;

    public ObsStandIn()
    {
        var psi = new ProcessStartInfo(Path.Combine(TestHost.RepoRoot(), "stubs", "obs"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        foreach (var a in new[] { "--port", Port.ToString(), "--password", Password, "--record-dir", RecordDir })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // The stand-in prints one line once it listens.
        Assert.NotNull(_process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result);
    }

    /// <summary>Points the settings the panels and the webcam release share at this stand-in;
    /// no folder opens after a recording.</summary>
    public void UseInSettings()
    {
        var s = ObsPanelSettings.Instance;
        s.ObsHost = "127.0.0.1";
        s.ObsPort = Port;
        s.ObsPassword = Password;
        s.ObsAutoConnect = true;
        s.ObsShowPreview = false;
        s.ObsAfterRecordOpenExplorer = false;
        s.ObsAfterRecordOpenFilesPanel = false;
    }

    public async Task<ObsWebSocketClient> ClientAsync()
    {
        var client = new ObsWebSocketClient();
        Assert.True(await client.ConnectAsync("127.0.0.1", Port, Password, 5000));
        return client;
    }

    public void Dispose()
    {
        // Waits for exit so the stub is gone before the next test starts another.
        _process.Kill();
        _process.WaitForExit();
    }
}
