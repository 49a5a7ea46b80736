using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;
using ZaldeDor.Obs;
using ZaldeDor.Panels;

namespace CymeRex.Tests;

/// <summary>The OBS Control panel, in a window on the test desktop, against stubs/obs.</summary>
[Collection("Process-wide state")]
public class ObsPanelTests
{
    public ObsPanelTests()
    {
        // A fresh config root per test, so panel settings saved by one test don't reach the next.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task RecordStartAndStopShowInThePanel()
    {
        using var obs = new ObsStandIn();
        await using var ui = await PanelWindow.OpenAsync(obs);
        var record = await ui.ButtonAsync("⏺ Record");
        // Control properties are read on the UI thread; this idle colour is what the button must
        // return to.
        var idle = await Ui.Run(() => record.Background);

        await ui.ClickAsync(record);
        // Recording shows both as the "⏺ REC " text and as a changed button background.
        await Until(() => ui.Shows("⏺ REC ") && record.Background != idle);

        await ui.ClickAsync(record);
        // Stopping leaves exactly one .y4m file in the record directory.
        await Until(() => Directory.GetFiles(obs.RecordDir, "*.y4m").Length == 1);
        string file = Path.GetFileName(Directory.GetFiles(obs.RecordDir, "*.y4m")[0]);
        // The last-recording strip names the finished file.
        await Until(() => ui.Shows(file) && !ui.Shows("⏺ REC ") && record.Background == idle);
    }

    [Fact]
    public async Task ChapterMarkerIsAppendedBesideTheRecording()
    {
        using var obs = new ObsStandIn();
        await using var ui = await PanelWindow.OpenAsync(obs);
        var record = await ui.ButtonAsync("⏺ Record");
        await ui.ClickAsync(record);
        var marker = await ui.ButtonAsync("🔖 Marker");
        // Marker is enabled only while a recording runs.
        await Until(() => marker.IsEnabled);

        await ui.ClickAsync(marker);
        // Named after the recording, extension included, so renaming the recording carries it.
        string sidecar = Directory.GetFiles(obs.RecordDir, "*.y4m").Single() + ".chapters.txt";
        await Until(() => File.Exists(sidecar) && File.ReadAllText(sidecar).Contains("  Marker 1"));
        // One line: hh:mm:ss, two spaces, the label, then a line end of either kind.
        Assert.Matches(@"^\d\d:\d\d:\d\d  Marker 1\r?\n$", File.ReadAllText(sidecar));
        await ui.ClickAsync(record);
    }

    [Fact]
    public async Task SnapshotIsSavedAndRecalled()
    {
        using var obs = new ObsStandIn();
        using var control = await obs.ClientAsync();
        // A non-default volume and mute state that the snapshot must capture.
        await control.RequestAsync("SetInputVolume", new { inputName = "Desktop Audio", inputVolumeMul = 0.25 });
        await control.RequestAsync("SetInputMute", new { inputName = "Desktop Audio", inputMuted = true });
        // Cleared so the count of 1 below counts only this save.
        ObsPanelSettings.Instance.ObsSnapshots = null;
        await using var ui = await PanelWindow.OpenAsync(obs);

        // Title-bar menu → OBS Snapshots → Save Current State…, then the name dialog.
        await ui.ClickAsync(await Ui.Run(() => (MenuItem)ui.Panel.BuildContextMenuItems().First().Items[0]!));
        // The name dialog opens as a window owned by the panel's window.
        await Until(() => ui.Window.OwnedWindows.Count == 1);
        await Ui.Run(() =>
        {
            var dialog = ui.Window.OwnedWindows[0];
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Live";
            Click(dialog.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Save")));
        });
        await Until(() => ObsPanelSettings.Instance.ObsSnapshots?.Count == 1);
        Assert.Contains("\"Live\"", File.ReadAllText(ObsPanelSettings.StorePath));

        // Scene, volume and mute all changed, so the recall has each one to restore.
        await control.RequestAsync("SetCurrentProgramScene", new { sceneName = "Intermission" });
        await control.RequestAsync("SetInputVolume", new { inputName = "Desktop Audio", inputVolumeMul = 1.0 });
        await control.RequestAsync("SetInputMute", new { inputName = "Desktop Audio", inputMuted = false });

        // … → Live → Recall.
        await ui.ClickAsync(await Ui.Run(() =>
        {
            var live = (MenuItem)ui.Panel.BuildContextMenuItems().First().Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Live"));
            return (MenuItem)live.Items[0]!;
        }));
        var deadline = DateTime.UtcNow.AddSeconds(8);
        // The recall runs asynchronously, so mute is polled first; scene and volume are checked
        // once it has come back.
        while (!(await ObsTests.Data(control, "GetInputMute", new { inputName = "Desktop Audio" })).GetProperty("inputMuted").GetBoolean())
        {
            Assert.True(DateTime.UtcNow < deadline, "the snapshot was not recalled within 8 s");
            await Task.Delay(50);
        }
        Assert.Equal("Main", (await ObsTests.Data(control, "GetCurrentProgramScene")).GetProperty("currentProgramSceneName").GetString());
        Assert.Equal(0.25, (await ObsTests.Data(control, "GetInputVolume", new { inputName = "Desktop Audio" })).GetProperty("inputVolumeMul").GetDouble());
    }

    [Fact]
    public async Task ScreenshotIsWrittenAsAPng()
    {
        using var obs = new ObsStandIn();
        string? home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a temp folder so the screenshot lands in a throwaway Pictures folder; it
        // is restored in finally because environment variables are process-wide.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("cymerex-home-").FullName);
        try
        {
            await using var ui = await PanelWindow.OpenAsync(obs);
            var shot = await ui.ButtonAsync("📸 Screenshot");
            await Until(() => shot.IsEnabled);
            // The panel asks OBS for its program scene, known once the scene list is in.
            await Until(() => ui.Shows("SOURCES · Main"));

            await ui.ClickAsync(shot);
            string pictures = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Pictures");
            await Until(() => Directory.Exists(pictures) && Directory.GetFiles(pictures, "CymeRex_OBS_Screenshot_*.png").Length == 1);
            // The pattern check above leaves this as the only file.
            byte[] png = File.ReadAllBytes(Directory.GetFiles(pictures)[0]);
            // The first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Equal(new PixelSize(640, 360), await Ui.Run(() => new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png)).PixelSize));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public async Task EncoderPresetSetsTheStreamBitrate()
    {
        using var obs = new ObsStandIn();
        using var control = await obs.ClientAsync();
        await using var ui = await PanelWindow.OpenAsync(obs);
        var high = await ui.ButtonAsync("🎬 High");
        await Until(() => high.IsEnabled);

        await ui.ClickAsync(high);
        // OBS reads the bitrate as a number, so it is sent as one and the other settings keep their types.
        async Task<JsonElement> Settings() => (await ObsTests.Data(control, "GetOutputSettings", new { outputName = "simple_stream_output" })).GetProperty("outputSettings");
        // Comparing the text lets a string "6000" end the wait too; the next assert then requires
        // a JSON number.
        for (var end = DateTime.UtcNow.AddSeconds(8); (await Settings()).GetProperty("bitrate").ToString() != "6000"; await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "the bitrate was not set within 8 s");
        Assert.Equal(6000, (await Settings()).GetProperty("bitrate").GetInt32());
        // use_cbr must stay a JSON boolean after the bitrate change.
        Assert.Equal(JsonValueKind.True, (await Settings()).GetProperty("use_cbr").ValueKind);
    }

    /// <summary>
    /// Raises Click directly, without pointer input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Polls a condition on the UI thread until it holds; fails after 8 s.</summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        // The condition reads controls, so it runs on the UI thread.
        while (!await Ui.Run(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 8 s");
            await Task.Delay(50);
        }
    }

    /// <summary>An OBS panel in a window of its own, connected to the stand-in the settings name.</summary>
    private sealed class PanelWindow : IAsyncDisposable
    {
        public Window Window { get; private init; } = null!;
        public ObsControlContent Panel { get; private init; } = null!;

        public static async Task<PanelWindow> OpenAsync(ObsStandIn obs)
        {
            // Settings point at the stub before the panel exists, so the panel auto-connects there
            // when created.
            obs.UseInSettings();
            var ui = await Ui.Run(() =>
            {
                var panel = new ObsControlContent();
                // Shown so its controls become effectively visible, which Shows requires.
                var window = new Window { Content = panel, Width = 480, Height = 640 };
                window.Show();
                return new PanelWindow { Window = window, Panel = panel };
            });
            // Buttons are enabled once the panel has connected.
            var record = await ui.ButtonAsync("⏺ Record");
            await Until(() => record.IsEnabled);
            return ui;
        }

        public Task<Button> ButtonAsync(string content) =>
            Ui.Run(() => Panel.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, content)));

        public Task ClickAsync(Control item) =>
            Ui.Run(() => item.RaiseEvent(new RoutedEventArgs(item is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent)));

        /// <summary>True while a visible text in the panel starts with the given text.</summary>
        public bool Shows(string text) => Panel.GetLogicalDescendants().OfType<TextBlock>()
            .Any(t => t.IsEffectivelyVisible && (t.Text ?? "").StartsWith(text));

        public async ValueTask DisposeAsync() => await Ui.Run(() => Window.Close());
    }
}
