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
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(TestHost.RepoRoot(), "stubs", "licence-server"));
        psi.ArgumentList.Add(TestHost.FreePort().ToString());
        using var stub = Process.Start(psi)!;
        try
        {
            // The stub prints its one line once it is bound.
            var ready = await stub.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.NotNull(ready);
            Environment.SetEnvironmentVariable("CYMEREX_LICENCE_SERVER", "http://127.0.0.1:" + psi.ArgumentList[1]);

            var resp = await LicenseManager.ActivateAsync("NOT-A-LICENCE-KEY");

            Assert.False(resp.Success);
            Assert.Equal("refused", resp.Status);
            Assert.False(LicenseManager.IsLicensed());
            Assert.False(File.Exists(Path.Combine(AppSettings.ConfigDirectory(), "licence.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CYMEREX_LICENCE_SERVER", null);
            stub.Kill();
        }
    }

    [Fact]
    public void DemoRecordCountsRunningHoursAndThePreviewWindow()
    {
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
}
