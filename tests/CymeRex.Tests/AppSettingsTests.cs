using System.Reflection;
using Xunit;
using ZaldeDor.Bindings;
using ZaldeDor.Relay;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

// XDG_CONFIG_HOME and SecretStore's cache are process-wide.
[Collection("Process-wide state")]
public class AppSettingsTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore it for whatever runs after these tests.
    /// </summary>
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _configHome = Directory.CreateTempSubdirectory("cymerex-config-").FullName;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty config directory.
    /// </summary>
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Directory.Delete(_configHome, true);
    }

    [Fact]
    public void ChangedValuesAndClicksComeBackWhileThePasswordStaysOutOfTheFile()
    {
        var path = AppSettings.DefaultPath();
        Assert.StartsWith(_configHome, path); // never the user's own config
        var s = AppSettings.Default();
        s.OappsMaxIconsPerRow = 3;
        s.Theme = "Light";
        s.GameModeApps = new List<string> { "AMS2AVX" };
        s.Clicks.Set(PanelKind.Files, PanelButton.Middle, Mods.None, PanelAction.None);
        s.Clicks.Set(PanelKind.Files, PanelButton.X1, Mods.Ctrl | Mods.Shift, PanelAction.DeleteFile);
        // Reset in the finally so the password does not stay in SecretStore's process-wide cache
        // for other tests.
        s.FtpPassword = "pw-7f3a9c";
        try
        {
            var saved = s.Save(path);

            Assert.True(saved.Ok, saved.Message);
            // The password must end up in the secret file only, never in the settings file.
            Assert.DoesNotContain("pw-7f3a9c", File.ReadAllText(path));
            Assert.Contains("pw-7f3a9c", File.ReadAllText(SecretStore.FilePath));
            var back = AppSettings.Load(path);
            Assert.False(back.LoadFailed);
            Assert.Empty(back.Warnings);
            Assert.Equal(3, back.OappsMaxIconsPerRow);
            Assert.Equal("Light", back.Theme);
            Assert.Equal(new[] { "AMS2AVX" }, back.GameModeApps);
            // The cleared default stays cleared instead of coming back from Defaults().
            Assert.Equal(s.Clicks.All.Count, back.Clicks.All.Count);
            Assert.Equal(PanelAction.None, back.Clicks.Resolve(PanelKind.Files, PanelButton.Middle, Mods.None));
            Assert.Equal(PanelAction.DeleteFile, back.Clicks.Resolve(PanelKind.Files, PanelButton.X1, Mods.Ctrl | Mods.Shift));
            Assert.Equal("pw-7f3a9c", back.FtpPassword);
        }
        finally
        {
            s.FtpPassword = "";
        }
    }

    [Fact]
    public void AnUnparsableFileIsKeptAsideAndDefaultsAreLoaded()
    {
        var path = AppSettings.DefaultPath();
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(path, "{ \"Theme\": ");

        var s = AppSettings.Load(path);

        // The bad file is moved aside, not copied, under the first free ".bad-N" name.
        Assert.False(File.Exists(path));
        Assert.Equal("{ \"Theme\": ", File.ReadAllText(path + ".bad-1"));
        Assert.True(s.LoadFailed);
        Assert.Contains(s.Warnings, w => w.Contains(path + ".bad-1"));
        // 7 is the default this test expects when the file is thrown away.
        Assert.Equal(7, s.OappsMaxIconsPerRow);
        Assert.Equal(ClickBindings.Defaults().All, s.Clicks.All);
    }

    [Fact]
    public void AnUnreadablePasswordFileIsKeptAsideAndNotSavedOver()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SecretStore.FilePath)!);
        File.WriteAllText(SecretStore.FilePath, "{ \"EmailSmtpPassword\": ");
        // As at a start: the passwords are read afresh from the file.
        typeof(SecretStore).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        var s = AppSettings.Default();
        try
        {
            // Setting the password alone writes the secret file. No Save call is made before the
            // asserts.
            s.FtpPassword = "pw-51c2e0";

            Assert.Equal("{ \"EmailSmtpPassword\": ", File.ReadAllText(SecretStore.FilePath + ".bad-1"));
            Assert.Contains("pw-51c2e0", File.ReadAllText(SecretStore.FilePath));
        }
        finally { s.FtpPassword = ""; }
    }
}
