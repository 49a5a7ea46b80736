using System.Diagnostics;
using System.Text.Json;
using Xunit;
using ZaldeDor.Licensing;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

// Environment variables, the licence cache and the UI dispatcher are process-wide: these tests run
// alone, after the parallel ones.
[CollectionDefinition("Process-wide state", DisableParallelization = true)]
public class ProcessWideState { }

[Collection("Process-wide state")]
public class LicensingTests
{
    public LicensingTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task ActivationRefusedByTheStandInIsNotStored()
    {
        using var stub = await LicenceServer();
        var resp = await LicenseManager.ActivateAsync("NOT-A-LICENCE-KEY");

        Assert.False(resp.Success);
        Assert.Equal("refused", resp.Status);
        Assert.False(LicenseManager.IsLicensed());
        Assert.False(File.Exists(Path.Combine(AppSettings.ConfigDirectory(), "licence.json")));
    }

    [Fact]
    public async Task HandWrittenRecordsCountNeitherWithoutAServerNorPastItsVerify()
    {
        var dir = AppSettings.ConfigDirectory();
        Directory.CreateDirectory(dir);
        string licence = Path.Combine(dir, "licence.json"), demo = Path.Combine(dir, "demo.json");
        File.WriteAllText(licence, """{"key":"anything"}""");
        File.WriteAllText(demo, """{"grantedHours":1000,"hoursUsed":0}""");
        LicenseManager.PersistProgress(final: false);   // re-reads the demo record
        Assert.False(FeatureTier.IsUnlimited);

        using var stub = await LicenceServer();
        string? refusal = null;
        await LicenseManager.BackgroundVerifyAsync(m => refusal = m);
        Assert.NotNull(refusal);
        Assert.False(File.Exists(licence) || File.Exists(demo));

        // A server address where nothing answers vouches for nothing either.
        File.WriteAllText(licence, """{"key":"anything"}""");
        File.WriteAllText(demo, """{"grantedHours":1000,"hoursUsed":0}""");
        Environment.SetEnvironmentVariable("CYMEREX_LICENCE_SERVER", "http://127.0.0.1:" + TestHost.FreePort());
        refusal = null;
        await LicenseManager.BackgroundVerifyAsync(m => refusal = m);
        Assert.Contains("did not answer", refusal);
        Assert.False(File.Exists(licence) || File.Exists(demo));
    }

    [Fact]
    public async Task DemoRecordCountsRunningHoursAndThePreviewWindow()
    {
        // A record counts only while a licence server is configured; this test never asks it.
        using var stub = await LicenceServer();
        var dir = AppSettings.ConfigDirectory();
        Assert.StartsWith(Path.GetTempPath(), dir); // never the user's own config
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "demo.json");
        try
        {
            File.WriteAllText(file, """{"grantedHours":1440,"hoursUsed":100}""");
            LicenseManager.PersistProgress(final: false);
            double used = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("hoursUsed").GetDouble();
            Assert.InRange(used, 100, 101);
            Assert.True(used > 100);
            Assert.True(LicenseManager.IsTrialActive());
            Assert.Equal(1440 - used, LicenseManager.TrialHoursRemaining(), 6);
            Assert.Equal("55 days 19 hours", LicenseManager.FormatDaysHours(LicenseManager.TrialHoursRemaining()));

            File.WriteAllText(file, $$"""{"grantedHours":1440,"hoursUsed":1440,"previewEndsUtc":"{{DateTime.UtcNow.AddHours(48):O}}"}""");
            LicenseManager.PersistProgress(final: false);
            Assert.False(LicenseManager.IsTrialActive());
            Assert.True(LicenseManager.IsInPostExpiryPreviewWindow());
            Assert.InRange(LicenseManager.PreviewWindowHoursRemaining(), 47.9, 48);
        }
        finally
        {
            // PersistProgress re-reads the file, so the cached record goes with it.
            File.Delete(file);
            LicenseManager.PersistProgress(final: false);
        }
        Assert.False(LicenseManager.IsTrialActive());
    }

    [Fact]
    public void FreeTierCapsEachPanelTypeAndParksWhatIsPastTheCap()
    {
        // No activation and no demo record: the free tier.
        Assert.False(FeatureTier.IsUnlimited);
        Assert.Null(FeatureTier.BlockReasonForAdding("Files", 2));
        Assert.Contains("includes 3", FeatureTier.BlockReasonForAdding("Files", 3));
        // Saved panels past the cap are parked, the primary counting against it; a type the
        // free version lacks is parked whole.
        var parked = FeatureTier.ComputeParked(new[]
            { ("N1", "Notepad"), ("N2", "Notepad"), ("N3", "Notepad"), ("W1", "Widgets"), ("X1", "Nonesuch") });
        Assert.Equal(new[] { ("N3", "Notepad"), ("X1", "Nonesuch") }, parked);
    }

    // The stand-in licence server on a free loopback port, with CYMEREX_LICENCE_SERVER pointing at
    // it until it is disposed.
    private static async Task<IDisposable> LicenceServer()
    {
        int port = TestHost.FreePort();
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(TestHost.RepoRoot(), "stubs", "licence-server"));
        psi.ArgumentList.Add(port.ToString());
        var stub = Process.Start(psi)!;
        // The stub prints its one line once it is bound.
        Assert.NotNull(await stub.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Environment.SetEnvironmentVariable("CYMEREX_LICENCE_SERVER", "http://127.0.0.1:" + port);
        return new Stopper(stub);
    }

    private sealed class Stopper(Process stub) : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CYMEREX_LICENCE_SERVER", null);
            stub.Kill();
            stub.Dispose();
        }
    }
}
