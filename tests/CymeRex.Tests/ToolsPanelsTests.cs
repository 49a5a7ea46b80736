using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Xunit;
using ZaldeDor.Tools;

namespace CymeRex.Tests;

// Tools that call the panels' shared pieces (PanelLoaderUi, FileDrops, the pactl mixer). They share
// the UI thread, the session's PulseAudio and XDG_CONFIG_HOME: process-wide.
[Collection("Process-wide state")]
public class ToolsPanelsTests
{
    public ToolsPanelsTests()
    {
        // Every constructor may call this; Track registers its class handler only on the first
        // call.
        OpenedWindows.Track();
        // xUnit builds a new instance for every test, so each test gets an empty config folder.
        // ToolsSettings then never reads or writes the user's own tools.json, nor one left by an
        // earlier test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task GrepFindsTheLineInFilesItWasGiven()
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-grep-").FullName;
        var file = Path.Combine(dir, "notes.txt");
        File.WriteAllLines(file, new[] { "alpha", "the needle is here", "omega" });
        File.WriteAllText(Path.Combine(dir, "other.txt"), "nothing to see");

        var grep = await Ui.Run(() =>
        {
            var w = new GrepToolWindow();
            Private<TextBox>(w, "_folderBox").Text = dir;
            Private<TextBox>(w, "_searchTextBox").Text = "needle";
            w.Show();
            Private<Button>(w, "_searchBtn").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return w;
        });
        try
        {
            // The search runs after the click returns, so the match row is polled for instead of
            // read at once.
            object? Match() => Private<IEnumerable>(grep, "_results").Cast<object>()
                .FirstOrDefault(r => Prop(r, "Kind")?.ToString() == "Match");
            Assert.True(await ToolWindowsTests.Until(async () => await Ui.Run(Match) != null));
            var row = await Ui.Run(Match);
            // The needle is the second line written to notes.txt: line numbers count from 1.
            // other.txt gives no Match row.
            Assert.Equal((file, 2), ((string?)Prop(row!, "FilePath"), (int)Prop(row!, "LineNumber")!));
        }
        finally { await Ui.Run(grep.Close); }
    }

    [Fact]
    public void PortPeekListsAPortThisProcessListensOn()
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint once Start has bound
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Contains((port, Environment.ProcessId), ProcNet.Listeners());
            // /proc/self/comm ends in a newline, hence the Trim.
            Assert.Equal(File.ReadAllText("/proc/self/comm").Trim(), ProcNet.ProcName(Environment.ProcessId));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void AudioSwitcherMovesTheDefaultSink()
    {
        try
        {
            // Relies on the session having sinks named "main" and "second". The finally makes
            // "main" the default again for the tests that follow.
            Assert.True(PactlDevices.SetDefault(render: true, "second"));
            Assert.Equal("second", PactlDevices.Get(render: true).Single(d => d.IsDefault).Id);
        }
        finally { PactlDevices.SetDefault(render: true, "main"); }
    }

    [Fact]
    public void MixSaviourProfileIsSavedAndApplied()
    {
        PactlDevices.SetDeviceVolume(render: true, "second", 0.4f, false);
        var profile = MixSaviourEngine.Capture("quiet second");
        ToolsSettings.Current.MixerProfiles.Add(profile);
        ToolsSettings.Current.Save();

        // What was written to tools.json is what gets applied.
        var saved = JsonSerializer.Deserialize<ToolsSettings>(File.ReadAllText(ToolsSettings.FilePath()))!
            .MixerProfiles.Single(p => p.Name == "quiet second");
        Assert.Equal(0.4f, saved.Devices.Single(d => d.DeviceId == "second").MasterVolume, 2);

        // Volume and mute are moved off the saved values, so only Apply can bring back 0.4 and
        // unmuted.
        PactlDevices.SetDeviceVolume(render: true, "second", 0.9f, true);
        var (devices, _) = MixSaviourEngine.Apply(saved);
        // Apply reports how many devices it set; the profile holds at least the two sinks.
        Assert.True(devices >= 2);
        var second = PactlDevices.Get(render: true).Single(d => d.Id == "second");
        // Rounded to two places, the same tolerance as the check on the saved value.
        Assert.Equal((0.4f, false), ((float)Math.Round(second.Volume, 2), second.Muted));
    }

    [Fact]
    public async Task FileShelfHoldsADroppedFileOnce()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("cymerex-shelf-").FullName, "report.pdf");
        File.WriteAllText(file, "x");
        // The floater hands a drop to the shelf through ShowAndAdd.
        var shelf = await Ui.Run(() =>
        {
            FileShelfWindow.ShowAndAdd(new[] { file });
            return FileShelfWindow.ShowShelf();
        });
        try
        {
            // The same path again, plus a blank entry: neither one adds a row.
            await Ui.Run(() => FileShelfWindow.ShowAndAdd(new[] { file, " " }));
            Assert.Equal(1, await Ui.Run(() => shelf.Count));
        }
        finally { await Ui.Run(shelf.Close); }
    }

    /// <summary>
    /// Throws if the field is renamed, because GetField then returns null.
    /// </summary>
    private static T Private<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Reads a public property by name, so rows can be checked without knowing their type.
    /// </summary>
    private static object? Prop(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);
}
