using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Xunit;
using ZaldeDor.Behaviour;
using ZaldeDor.Bindings;
using ZaldeDor.Settings;
using ZaldeDor.Surface;

namespace CymeRex.Tests;

// The surface as App makes it, on the session's X server, with its config in a temp folder; the
// free tier, as every run here is. LAN discovery is kept on loopback.
[Collection("Process-wide state")]
public class SurfaceTests : IAsyncLifetime
{
    /// <summary>
    /// Set by Open, and replaced when a test reopens the surface.
    /// </summary>
    private CymeRexSurface _s = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
        Environment.SetEnvironmentVariable("CYMEREX_DISCOVERY_ADDRESS", "127.0.0.1");
        // With the first-run setup marked done, its window doesn't open and take the gestures and
        // keys.
        AppSettings.Current.SummonSetupCompleted = true;
        OpenedWindows.Track();
        await Open();
    }

    private async Task Open()
    {
        _s = await Ui.Run(() =>
        {
            var s = new CymeRexSurface();
            s.Show();
            return s;
        });
        // The surface is ready once its layout panels exist.
        Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => _s.LayoutPanels.Count > 0)));
    }

    /// <summary>
    /// xUnit makes a new instance for every test, so each test's surface is closed after it.
    /// </summary>
    public Task DisposeAsync() => Ui.Run(() => _s.Close());

    [Fact]
    public async Task OpensWithTheFloaterAndItsPrimaryPanels()
    {
        Assert.True(await Ui.Run(() => _s.Floater.IsVisible));
        var panels = await Ui.Run(() =>
        {
            // IsVisible is only checked after Reveal.
            _s.Reveal();
            return _s.LayoutPanels.Select(p => (p.Name, p.Type, p.IsVisible, p.IsBuiltInPrimary)).ToList();
        });
        Assert.Equal(new[]
        {
            ("User Apps", "User", true, true), ("Open Apps", "Oapps", true, true),
            ("Files", "Files", true, true), ("Notepad", "Notepad", true, false),
        }, panels);
        // The primaries' title bars open their own menus.
        Assert.Equal(new[] { "User Apps (Primary)", "Open Apps (Primary)", "Files (Primary)" }, await Ui.Run(() =>
            _s.LayoutPanels.Where(p => p.IsBuiltInPrimary).Select(p => ((MenuItem)p.MenuBuilder(p).Items[0]!).Header as string).ToArray()));
    }

    [Fact]
    public async Task TheTrayIconJoinsTheSessionsTrayAndItsClickSummons()
    {
        // The item's bus name starts with this process's id, followed by a further part, hence a
        // prefix match.
        string item = $"org.kde.StatusNotifierItem-{Environment.ProcessId}-";
        // The setting is announced by name, so the surface reacts to it.
        await Ui.Run(() => { AppSettings.Current.UseTrayIcon = true; AppSettings.NotifyChanged(nameof(AppSettings.UseTrayIcon)); });
        try
        {
            string registered = "";
            // Polls the watcher's RegisteredStatusNotifierItems property until this process's item
            // appears.
            Assert.True(await ToolWindowsTests.Until(() => (registered = DBus("--dest=org.kde.StatusNotifierWatcher /StatusNotifierWatcher " +
                "org.freedesktop.DBus.Properties.Get string:org.kde.StatusNotifierWatcher string:RegisteredStatusNotifierItems")).Contains(item)));
            // The tray host's click on the icon.
            DBus($"--dest={registered.Split('"').First(s => s.StartsWith(item))} /StatusNotifierItem org.kde.StatusNotifierItem.Activate int32:0 int32:0");
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => _s.LayoutPanels.Any(p => p.IsVisible))));
        }
        finally { await Ui.Run(() => { AppSettings.Current.UseTrayIcon = false; AppSettings.NotifyChanged(nameof(AppSettings.UseTrayIcon)); }); }

        static string DBus(string args)
        {
            // --print-reply returns the reply, and with it the property value, on standard output.
            var psi = new ProcessStartInfo("dbus-send", "--session --print-reply " + args) { RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            return p.StandardOutput.ReadToEnd();
        }
    }

    [Fact]
    public async Task AddsPanelsFromTheFloaterMenuUpToTheFreeCap()
    {
        var add = await Ui.Run(() => Item(FloaterMenu.Build(_s), "➕ Add Panel", "Add User Apps"));
        await Ui.Run(() => Click(add));
        await Ui.Run(() => Click(add));
        // The primary plus two added panels, numbered from 2.
        Assert.Equal(new[] { "User Apps", "User Apps 2", "User Apps 3" }, await UserPanels());

        // The primary counts: a fourth User Apps panel is past the free version's three.
        await Ui.Run(() => Click(add));
        // The refusal is a window of its own. It is closed so it doesn't linger into the next
        // step.
        var refusal = await OpenedWindows.WaitFor("CymeRex - Free Version");
        await Ui.Run(refusal.Close);
        Assert.Equal(3, (await UserPanels()).Length);

        Task<string[]> UserPanels() => Ui.Run(() => _s.LayoutPanels.Where(p => p.Type == "User").Select(p => p.Name).ToArray());
    }

    [Fact]
    public async Task APanelMovedResizedLockedRenamedAndRemovedComesBackWithUndo()
    {
        var note = await Ui.Run(() =>
        {
            _s.AddPanel("Notepad");
            // LockedOpen keeps the surface revealed while xdotool drives the real pointer. The
            // finally clears it.
            _s.LockedOpen = true;
            _s.Reveal();
            // [^1] is the panel just added.
            return _s.LayoutPanels[^1];
        });
        try
        {
            // Dragged by its title bar, then by its bottom-right corner, with the real pointer.
            var start = await Ui.Run(() => note.Bounds);
            // 30, 7 from the panel's top-left lands on its title bar.
            Drag(start.X + 30, start.Y + 7, 120, 80);
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => note.Bounds.Position != start.Position)));
            var moved = await Ui.Run(() => note.Bounds);
            // 3 px inside the bottom-right corner grabs the resize edge.
            Drag(moved.Right - 3, moved.Bottom - 3, 50, 40);
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => note.Container.Width > moved.Width)));
            // Recorded so the panel brought back by undo can be compared with it.
            var placed = await Ui.Run(() => (note.CustomOffset, note.Container.Width, note.Container.Height));

            await Ui.Run(() => Click(Item(note.MenuBuilder(note), "🔗 Lock to Panel", "User Apps")));
            Assert.Equal("User Apps", await Ui.Run(() => note.LockedToPanelId));

            await Ui.Run(() => Click(Item(note.MenuBuilder(note), "Rename Panel...")));
            var rename = await OpenedWindows.WaitFor("Rename Panel");
            await Ui.Run(() =>
            {
                rename.GetVisualDescendants().OfType<TextBox>().Single().Text = "Shopping";
                Click(rename.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "OK"));
            });
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => note.Title == "Shopping")));

            await Ui.Run(() => Click(Item(note.MenuBuilder(note), "Remove This Panel")));
            Assert.DoesNotContain(note, await Ui.Run(() => _s.LayoutPanels.ToList()));

            // One undo reverses the removal, and the panel returns with its offset, size, lock,
            // title and visibility.
            await Ui.Run(() => ActionDispatcher.Run(CymeRexActions.UndoLastOperation));
            var back = await Ui.Run(() => _s.LayoutPanels.Single(p => p.Name == note.Name));
            Assert.Equal((placed.CustomOffset, placed.Width, placed.Height, "User Apps", "Shopping", true),
                await Ui.Run(() => (back.CustomOffset, back.Container.Width, back.Container.Height, back.LockedToPanelId, back.Title, back.IsVisible)));
            // The rename's undo reaches the panel that came back.
            await Ui.Run(() => ActionDispatcher.Run(CymeRexActions.UndoLastOperation));
            Assert.Equal(note.Name, await Ui.Run(() => back.Title));
        }
        finally { await Ui.Run(() => _s.LockedOpen = false); }
    }

    [Fact]
    public async Task EveryCatalogueActionButTheWindowsOnlyOnesHasARunner()
    {
        // Reads the private static _runners table by reflection, so renaming that field breaks
        // this test.
        var runners = (System.Collections.IDictionary)typeof(ActionDispatcher)
            .GetField("_runners", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        await Ui.Run(() => ActionDispatcher.IsAvailable(CymeRexActions.OpenSettings));   // the dispatcher's own runners
        var missing = CymeRexActions.Catalog.Select(a => a.Id)
            .Where(id => id != CymeRexActions.RepeatLastOperation && !runners.Contains(id)).ToArray();
        // Exactly these three catalogue actions have no runner.
        Assert.Equal(new[] { CymeRexActions.VoiceToText, CymeRexActions.FittsOverlay, CymeRexActions.FittsInsights }, missing);

        await Ui.Run(() => ActionDispatcher.Run(CymeRexActions.ToggleLockOpen));
        Assert.True(await Ui.Run(() => _s.LockedOpen));
        // Toggled back, so the surface isn't left locked open.
        await Ui.Run(() => ActionDispatcher.Run(CymeRexActions.ToggleLockOpen));
    }

    [Fact]
    public async Task AFreeCopyParksTheSavedPanelsPastTheCapAndKeepsThem()
    {
        // Closed first, so the layout saved next is read by a freshly opened surface.
        await Ui.Run(() => _s.Close());
        var layout = new PanelLayout();
        // With the built-in primary, these make four User Apps panels. The free cap of three keeps
        // "User Apps 2" and "User Apps 3".
        foreach (var n in new[] { "User Apps 2", "User Apps 3", "User Apps 4" })
            layout.Set(n, new PanelGeometry { Type = "User", Width = 200, Height = 200 });
        layout.Save();
        await Open();

        Assert.Equal(new[] { "User Apps", "User Apps 2", "User Apps 3" },
            await Ui.Run(() => _s.LayoutPanels.Where(p => p.Type == "User").Select(p => p.Name).ToArray()));
        await Ui.Run(_s.Reveal);
        var notice = await OpenedWindows.WaitFor("CymeRex - Free Version");
        await Ui.Run(notice.Close);
        // Set aside, not deleted: saving the layout keeps its entry.
        await Ui.Run(() => _s.CommitGeometry());
        Assert.NotNull(PanelLayout.Load().For("User Apps 4"));
    }

    [Fact]
    public async Task ASummonGestureTogglesOnceForOnePress()
    {
        // The gesture is on only for this test and is turned off in the finally.
        AppSettings.Current.CtrlAltBacktickEnabled = true;
        try
        {
            // Dismissed, so the first press reveals.
            await Ui.Run(_s.Dismiss);
            // An open first-run summon setup window takes the gestures for itself.
            Assert.False(SummonSetupWindow.IsRecording, "a summon setup window is open");
            ToolWindowsTests.Xdotool("key ctrl+alt+grave");
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => _s.LayoutPanels[0].IsVisible)));
            // The same press seen twice within SamePressMs counts once.
            ToolWindowsTests.Xdotool("key ctrl+alt+grave");
            await Task.Delay(100);
            Assert.True(await Ui.Run(() => _s.LayoutPanels[0].IsVisible));
            // The 100 + 400 ms gap must exceed SamePressMs for the third press to count.
            await Task.Delay(400);
            ToolWindowsTests.Xdotool("key ctrl+alt+grave");
            // The third press toggles the surface back off, and the floater hides.
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => !_s.Floater.IsVisible)));
        }
        finally { AppSettings.Current.CtrlAltBacktickEnabled = false; }
    }

    [Fact]
    public async Task PanelsCycleColoursWhileTheUserIsIdleOnly()
    {
        var s = AppSettings.Current;
        s.PanelRgbRotate = false;
        // 0.01 minutes is 0.6 s of idleness, well inside the 3 s waits.
        s.IdleColorRotateMinutes = 0.01;
        s.IdleColorRotate = true;
        try
        {
            // Resets the X server's idle timer, so idleness is counted from here.
            Process.Start("xset", "s reset").WaitForExit();
            AppSettings.NotifyChanged(nameof(AppSettings.IdleColorRotate));
            Assert.True(await ToolWindowsTests.Until(() => s.PanelRgbRotate, 3000));
            // A pointer move ends the idleness, so the rotation must stop.
            ToolWindowsTests.Xdotool("mousemove_relative 3 3");
            Assert.True(await ToolWindowsTests.Until(() => !s.PanelRgbRotate, 3000));
        }
        finally { s.IdleColorRotate = false; }
    }

    [Fact]
    public async Task AnOpenAppsIconShowsItsLivePreviewWhichPinsIntoItsOwnWindow()
    {
        var title = "preview-" + Guid.NewGuid().ToString("N")[..8];
        using var xlogo = Process.Start("xlogo", $"-geometry 200x150+1500+700 -title {title}")!;
        try
        {
            var (at, _) = await OpenAppsIcon(title);
            // From below the icon onto it, so the pointer enters it even if it already rested there;
            // again, raised, if a window another test left behind took the first entry.
            bool shown = false;
            for (int i = 0; i < 3 && !shown; i++)
            {
                await Ui.Run(_s.Activate);
                // The pointer first goes 80 px below the icon, then onto it.
                ToolWindowsTests.Xdotool($"mousemove {(int)at.X} {(int)at.Y + 80}");
                ToolWindowsTests.Xdotool($"mousemove {(int)at.X} {(int)at.Y}");
                shown = await ToolWindowsTests.Until(() => Ui.Run(() =>
                    _s.GetVisualDescendants().OfType<ZaldeDor.Panels.HoverPreview>().Any(p => p.IsShowing)), 3000);
            }
            Assert.True(shown);

            await Ui.Run(() => ActionDispatcher.Run(CymeRexActions.PinPreview));
            var pinned = await OpenedWindows.WaitFor("CymeRex Pinned Preview");
            await Ui.Run(pinned.Close);
        }
        finally
        {
            xlogo.Kill();
            await Ui.Run(() => _s.LockedOpen = false);
        }
    }

    [Fact]
    public async Task HoldLeftClickRightOnAnOpenAppsIconPullsItsWindowToTheMouseAndBack()
    {
        var title = "pull-" + Guid.NewGuid().ToString("N")[..8];
        using var xlogo = Process.Start("xlogo", $"-geometry 200x150+1500+700 -title {title}")!;
        try
        {
            var (at, id) = await OpenAppsIcon(title);
            // The frame before the pull. The second chord must return the window to it.
            var home = ZaldeDor.Platform.X11WindowArrange.FrameRect(id);
            Chord(at);
            Assert.True(await ToolWindowsTests.Until(() => ZaldeDor.Platform.X11Windows.GetWindow(id)?.Maximised == true));
            Chord(at);
            Assert.True(await ToolWindowsTests.Until(() => ZaldeDor.Platform.X11Windows.GetWindow(id)?.Maximised == false
                && ZaldeDor.Platform.X11WindowArrange.FrameRect(id) == home));
        }
        finally
        {
            xlogo.Kill();
            await Ui.Run(() => _s.LockedOpen = false);
        }

        static void Chord(Point at) =>
            ToolWindowsTests.Xdotool($"mousemove {(int)at.X} {(int)at.Y} sleep 0.3 mousedown 1 mousedown 3 mouseup 3 mouseup 1");
    }

    [Fact]
    public async Task AnchoringOpenAppsToTheFloaterAgainBringsAMovedPanelBack()
    {
        var oapps = await Ui.Run(() => _s.LayoutPanels.Single(p => p.Name == "Open Apps"));
        // Where a drag by hand leaves it, then Settings' Anchor Open Apps to Floater is ticked.
        await Ui.Run(() => oapps.Restore(AnchorEdge.Custom, new Point(700, -200), 240, 280));
        AppSettings.Current.OappsPanelUseCustomPosition = false;
        // False means anchored. The change is announced by name so the surface applies it.
        AppSettings.NotifyChanged(nameof(AppSettings.OappsPanelUseCustomPosition));
        Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => oapps.Anchor == AnchorEdge.OappsRight)));
    }

    [Fact]
    public async Task TheSetupWindowOpensFromSettingsAfterAKeyPress()
    {
        // A key press reaches the surface's raw-input handler on the raw-input thread first.
        ToolWindowsTests.Xdotool("key shift");
        // Gives the raw-input thread time to see the key before Settings opens.
        await Task.Delay(300);
        await Ui.Run(_s.OpenSettings);
        var settings = await OpenedWindows.WaitFor("CymeRex Settings");
        await Ui.Run(() => Click(settings.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Set how to open CymeRex...")));
        var setup = await OpenedWindows.WaitFor("CymeRex - how to open CymeRex");
        await Task.Delay(500);   // drawn, its brushes with it
        await Ui.Run(() => { setup.Close(); settings.Close(); });
    }

    /// <summary>The surface revealed and held open, and the centre of the Open Apps icon of the
    /// window with this title, with that window's id.</summary>
    private async Task<(Point At, nint Id)> OpenAppsIcon(string title)
    {
        // LockedOpen stays set; the callers clear it in their finally.
        await Ui.Run(() => { _s.LockedOpen = true; _s.Reveal(); });
        var oapps = await Ui.Run(() => (Control)_s.LayoutPanels.Single(p => p.Name == "Open Apps").Content);
        Border? icon = null;
        Assert.True(await ToolWindowsTests.Until(async () => (icon = await Ui.Run(() =>
        {
            ((ZaldeDor.Panels.OpenAppsContent)oapps).RefreshNow();
            return oapps.GetVisualDescendants().OfType<Border>()
                .FirstOrDefault(b => b.Tag is ZaldeDor.Panels.GridItem { Tag: ZaldeDor.Platform.X11Window w } && w.Title == title);
        })) != null));
        // The surface covers the screen from 0,0, so these surface coordinates serve as screen
        // points for xdotool.
        return await Ui.Run(() => (icon!.TranslatePoint(new Point(icon.Bounds.Width / 2, icon.Bounds.Height / 2), _s)!.Value,
            ((ZaldeDor.Platform.X11Window)((ZaldeDor.Panels.GridItem)icon.Tag!).Tag!).Id));
    }

    [Fact]
    public async Task TheFloaterMenuHoldsEveryAreasItems()
    {
        var headers = await Ui.Run(() => FloaterMenu.Build(_s).Items.OfType<MenuItem>().Select(m => m.Header as string).ToList());
        // These headers must be present; others may be too.
        Assert.Subset(headers.ToHashSet(), new HashSet<string?>
        {
            "➕ Add Panel", "✂ Capture Region", "🎥 Record Region (GIF)", "🎬 Record Video", "🔤 Capture Text (OCR)",
            "🗂 Workspaces", "📐 Panel Layouts", "💾 Snapshots", "🖥 Deskspaces", "🏠 Saved Home Positions",
            "🛠 Tools", "🪟 Window Layout", "Settings", "Exit",
        });
        // The magnifier and input visualizer reach the Tools menu as panels of this surface.
        var tools = await Ui.Run(() => Item(FloaterMenu.Build(_s), "🛠 Tools").Items.OfType<MenuItem>().Select(m => m.Header as string).ToList());
        Assert.Contains("🔍 Add Magnifier Panel", tools);
    }

    [Fact]
    public async Task ARegionCaptureIsSavedCopiedAndRenamedByItsCaption()
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-shots-").FullName;
        var app = AppSettings.Current;
        app.CapturePromptForCaption = true;
        app.DisableWinNotificationsDuringCapture = false;
        app.CaptureEnhanceContrast = false;
        var capture = _s.CaptureTools;
        // Output goes to a temp folder with no delay. No folder, file or editor opens afterwards,
        // and notifications are left alone.
        capture.Settings.CaptureImageOutputDirectory = dir;
        capture.Settings.CaptureStartDelaySeconds = 0;
        capture.Settings.CaptureImageOpenFolder = capture.Settings.CaptureImageOpenFile = capture.Settings.CaptureOpenInEditor = false;
        try
        {
            // Not awaited: the capture waits on the drag and the caption prompt, which the test
            // drives.
            _ = Ui.Run(() => capture.CaptureRegionToFileAsync());
            await Task.Delay(1500);   // the region selector covers the screen
            Drag(200, 200, 160, 120);

            var prompt = await OpenedWindows.WaitFor("Caption");
            // Exactly one file exists before the caption is given.
            var saved = Directory.GetFiles(dir).Single();
            // Ui.Run returns the clipboard's own task, hence the double await.
            Assert.Equal(saved, await await Ui.Run(() => _s.Clipboard!.TryGetTextAsync()));
            await Ui.Run(() =>
            {
                var box = prompt.GetVisualDescendants().OfType<TextBox>().Single();
                box.Text = "receipt";
                box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Return });
            });
            // The caption is appended to the name: "x.png" becomes "x - receipt.png".
            var renamed = Path.Combine(dir, Path.GetFileNameWithoutExtension(saved) + " - receipt.png");
            Assert.True(await ToolWindowsTests.Until(() => File.Exists(renamed) && !File.Exists(saved)), string.Join(", ", Directory.GetFiles(dir)));
            Assert.True(await ToolWindowsTests.Until(async () => await await Ui.Run(() => _s.Clipboard!.TryGetTextAsync()) == renamed));
        }
        finally { app.CapturePromptForCaption = false; }
    }

    [Fact]
    public async Task AClickOnAClipboardHistoryRowCopiesItBackAndCtrlClicksSelect()
    {
        string older = "older " + Guid.NewGuid(), newer = "newer " + Guid.NewGuid();
        var clip = await Ui.Run(() =>
        {
            _s.LockedOpen = true;
            _s.Reveal();
            _s.AddPanel("Clipboard");
            return (Control)_s.LayoutPanels[^1].Content;
        });
        try
        {
            foreach (var text in new[] { older, newer })
            {
                await await Ui.Run(() => _s.Clipboard!.SetTextAsync(text));
                Assert.True(await ToolWindowsTests.Until(() => ZaldeDor.Clipboard.ClipboardHistory.Instance.Entries.FirstOrDefault()?.Text == text));
            }
            // With the real pointer, once the rows (rebuilt on every copy) stand newest first: the
            // panel host takes presses that no control claims for a move.
            await Settled(newer, older);
            ToolWindowsTests.Xdotool($"mousemove {await Ui.Run(() => At(older))} sleep 0.2 click 1");
            Assert.True(await ToolWindowsTests.Until(async () => await await Ui.Run(() => _s.Clipboard!.TryGetTextAsync()) == older));

            await Settled(older, newer);
            // Ctrl held makes the click select the row rather than copy it.
            ToolWindowsTests.Xdotool($"mousemove {await Ui.Run(() => At(newer))} sleep 0.2 keydown ctrl click 1 keyup ctrl");
            await Task.Delay(300);
            await Ui.Run(() => Click(clip.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "📋 Copy")));
            // Copy joins the selected rows in display order with newlines. older is in it too,
            // from the plain click before.
            Assert.True(await ToolWindowsTests.Until(async () => await await Ui.Run(() => _s.Clipboard!.TryGetTextAsync()) == older + "\n" + newer));
        }
        finally { await Ui.Run(() => _s.LockedOpen = false); }

        IEnumerable<TextBlock> Rows() => clip.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Text == older || t.Text == newer);
        async Task Settled(params string[] order) =>
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => Rows().Select(t => t.Text).SequenceEqual(order))));
        // The screen point of the row showing that text, as xdotool takes it.
        string At(string text) =>
            Rows().Single(t => t.Text == text).TranslatePoint(new Point(20, 5), _s) is { } p ? $"{(int)p.X} {(int)p.Y}" : "";
    }

    [Fact]
    public async Task TheBuiltInUserAppsMenuSortsByNameAndHidesLabels()
    {
        var s = AppSettings.Current;
        var (sort, labels, tips) = (s.PrimaryUserSortMode, s.ShowItemLabels, s.ShowTooltips);
        try
        {
            // Two folders pinned out of name order, once the first load has seeded the pin list.
            var user = await Ui.Run(() =>
            {
                _s.LockedOpen = true;
                _s.Reveal();
                return _s.LayoutPanels.Single(p => p.Name == "User Apps");
            });
            // Waits for the first load, which the pins below come after.
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => Cells(user).Count > 0)));
            var root = Directory.CreateTempSubdirectory("cymerex-pins-").FullName;
            foreach (var name in new[] { "alpha", "zeta" })
                ZaldeDor.Panels.UserAppsSource.PinFirst(Directory.CreateDirectory(Path.Combine(root, name)).FullName);
            await Ui.Run(() => ((ZaldeDor.Panels.UserAppsContent)user.Content).Refresh());
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() => Cells(user).Count(c => ((ZaldeDor.Panels.GridItem)c.Tag!).Name is "alpha" or "zeta") == 2)));
            await Ui.Run(() =>
            {
                // Each click uses a menu built afresh, so it reflects the state left by the click
                // before.
                Click(Item(user.MenuBuilder(user), "Sort Icons By", "Name"));
                Click(Item(user.MenuBuilder(user), "Show Labels"));
                // Labels and tooltips are expected off afterwards, so these clicks toggle them
                // from their state at the start.
                Click(Item(user.MenuBuilder(user), "Show Tooltips"));
            });

            var names = await Ui.Run(() => Cells(user).Select(c => ((ZaldeDor.Panels.GridItem)c.Tag!).Name).ToList());
            // Name order here means the current culture, ignoring case.
            Assert.Equal(names.Order(StringComparer.CurrentCultureIgnoreCase), names);
            Assert.False(await Ui.Run(() => Cells(user).Any(c => c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == ((ZaldeDor.Panels.GridItem)c.Tag!).Name))));
            Assert.False(await Ui.Run(() => Cells(user).Any(c => ToolTip.GetTip(c) != null)));
        }
        finally
        {
            (s.PrimaryUserSortMode, s.ShowItemLabels, s.ShowTooltips) = (sort, labels, tips);
            await Ui.Run(() => _s.LockedOpen = false);
        }

        static List<Border> Cells(PanelHost p) =>
            p.Content.GetVisualDescendants().OfType<Border>().Where(b => b.Tag is ZaldeDor.Panels.GridItem).ToList();
    }

    [Fact]
    public async Task ANewMagnifierKeepsTheCentreItWasGiven()
    {
        var config = ZaldeDor.Panels.MagnifierSettings.Instance;
        var centre = await Ui.Run(() =>
        {
            _s.LockedOpen = true;
            _s.Reveal();
            _s.AddPanel("Magnifier");
            return (config.MagnifierCenterX, config.MagnifierCenterY);
        });
        try
        {
            // Several refresh ticks after the panel took its place beside the floater.
            await Task.Delay(600);
            Assert.True(await Ui.Run(() => _s.LayoutPanels[^1].IsVisible));
            Assert.Equal(centre, await Ui.Run(() => (config.MagnifierCenterX, config.MagnifierCenterY)));
        }
        finally { await Ui.Run(() => _s.LockedOpen = false); }
    }

    [Fact]
    public async Task APanelJoinsAColourGroupThroughItsTitleMenusNestedSubmenus()
    {
        var s = AppSettings.Current;
        var mode = s.PanelColorMode;
        // A stored group named Work with the color the panel should take on.
        ZaldeDor.Layouts.LayoutStore.SavePanelColors(new ZaldeDor.Layouts.PanelColorFile { Groups = { new ZaldeDor.Layouts.PanelColorGroup { Name = "Work", Color = "#FF336699" } } });
        var note = await Ui.Run(() =>
        {
            _s.LockedOpen = true;
            _s.Reveal();
            _s.AddPanel("Notepad");
            return _s.LayoutPanels[^1];
        });
        var menu = await Ui.Run(() => note.MenuBuilder(note));
        try
        {
            // Opening a nested submenu leaves the Panel Color menu as it is.
            var modes = await OpenSubmenu("Differentiate Panels By");
            // The pause lets the menu's handlers run before its state is checked.
            await Task.Delay(200);
            Assert.True(await Ui.Run(() => modes.IsSubMenuOpen && Item(menu, "🎨 Panel Color").Items.Contains(modes)));
            await Ui.Run(() => Click(Item(modes, "Custom Groups")));

            var groups = await OpenSubmenu("Put in Group");
            await Ui.Run(() => Click(Item(groups, "Work")));
            Assert.True(await ToolWindowsTests.Until(() => Ui.Run(() =>
                note.Container.Background is Avalonia.Media.ISolidColorBrush { Color: var c } && c == Avalonia.Media.Color.Parse("#FF336699"))));
        }
        finally
        {
            // The mode is process-wide and is put back.
            s.PanelColorMode = mode;
            await Ui.Run(() => { menu.Close(); _s.LockedOpen = false; });
        }

        Task<MenuItem> OpenSubmenu(string header) => Ui.Run(async () =>
        {
            // The menu opens at the title bar on first use only.
            if (!menu.IsOpen) menu.Open(note.TitleBar);
            var root = Item(menu, "🎨 Panel Color");
            root.IsSubMenuOpen = false;
            // Set false then true, so the submenu opens even if it was already marked open.
            root.IsSubMenuOpen = true;
            await Task.Delay(200);
            var item = Item(root, header);
            item.IsSubMenuOpen = true;
            return item;
        }).Unwrap();
    }

    /// <summary>The menu item under the given headers.</summary>
    internal static MenuItem Item(ItemsControl menu, params string[] path)
    {
        // Each header steps one level deeper. A missing one throws, naming the header.
        foreach (var header in path)
            menu = menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header as string == header)
                ?? throw new InvalidOperationException($"no menu item '{header}'");
        return (MenuItem)menu;
    }

    /// <summary>
    /// Raises ClickEvent with the item as its source, as a real click would.
    /// </summary>
    internal static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));

    // A left-button drag on the X server; the surface window covers the screen from 0,0.
    private static void Drag(double x, double y, int dx, int dy)
    {
        ToolWindowsTests.Xdotool($"mousemove {(int)x} {(int)y}");
        Thread.Sleep(150);
        ToolWindowsTests.Xdotool("mousedown 1");
        // Four moves of a quarter each: a dx of 120 goes through 30, 60, 90 and 120. The sleeps
        // let the X server and the surface handle each step.
        for (int i = 1; i <= 4; i++)
        {
            Thread.Sleep(60);
            ToolWindowsTests.Xdotool($"mousemove {(int)x + dx * i / 4} {(int)y + dy * i / 4}");
        }
        Thread.Sleep(150);
        ToolWindowsTests.Xdotool("mouseup 1");
        Thread.Sleep(150);
    }
}

// The program itself, started as README says, under the test's desktop session.
[Collection("Process-wide state")]
public class StartTests
{
    [Fact]
    public void CapsPrintsTheFeaturesWithNoDisplay()
    {
        // A null value leaves DISPLAY out of the child's environment, so --caps runs without an X
        // server.
        var (code, output) = Run(new() { ["DISPLAY"] = null }, "--caps");
        Assert.Equal(0, code);
        Assert.Contains("headless", output);
        Assert.Contains("features:", output);
    }

    [Fact]
    public async Task ASecondLaunchBringsTheRunningCopyForwardAndExits()
    {
        var env = Env();
        using var first = Start(env);
        try
        {
            var log = new List<string>();
            first.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            first.BeginOutputReadLine();
            bool Logged(string s) { lock (log) return log.Any(l => l.Contains(s)); }
            // 30 s allows for a cold start of the program.
            Assert.True(await ToolWindowsTests.Until(() => Logged("[surface] click-through"), 30000), string.Join("\n", log));
            Assert.True(Logged("[licence] free tier"));
            // The free tier opens an "Activate License" window, which shows the start got that
            // far.
            Assert.True(await ToolWindowsTests.Until(() => ToolWindowsTests.Xdotool("search --name \"Activate License\"").Length > 0, 10000));

            // The same environment means the same runtime folder and lock, so the second copy
            // finds the first.
            var (code, _) = Run(env);
            Assert.Equal(0, code);
            Assert.True(await ToolWindowsTests.Until(() => Logged("second launch"), 10000));
        }
        finally { first.Kill(); first.WaitForExit(); }
    }

    [Fact]
    public async Task TheNotepadSwitchOpensOnTheNotepadWhichTakesTheTyping()
    {
        var env = Env();
        env["XDG_DATA_HOME"] = Path.Combine(env["HOME"]!, "data");
        // Past the first run, whose setup window would take the keys for itself.
        Directory.CreateDirectory(Path.Combine(env["XDG_CONFIG_HOME"]!, "cymerex"));
        File.WriteAllText(Path.Combine(env["XDG_CONFIG_HOME"]!, "cymerex", "settings.json"), "{\"SummonSetupCompleted\": true}");
        using var app = Start(env, "--notepad");
        try
        {
            var logged = Log(app);
            Assert.True(await ToolWindowsTests.Until(() => logged("start panel 'Notepad' takes the keyboard"), 30000));
            ToolWindowsTests.Xdotool("type --delay 30 \"typed at the start\"");
            var notes = Path.Combine(env["XDG_DATA_HOME"]!, "cymerex", "notes");
            Assert.True(await ToolWindowsTests.Until(() => Directory.Exists(notes)
                && Directory.GetFiles(notes, "*.txt").Any(f => File.ReadAllText(f).Contains("typed at the start")), 10000));
        }
        finally { app.Kill(); app.WaitForExit(); }
    }

    [Fact]
    public async Task ClosingTheSurfaceEndsTheProgramThoughAnotherWindowIsOpen()
    {
        using var app = Start(Env());
        try
        {
            var logged = Log(app);
            Assert.True(await ToolWindowsTests.Until(() => logged("[surface] click-through"), 30000));
            // --all --pid limits the search to this process's windows.
            Assert.True(await ToolWindowsTests.Until(() => ToolWindowsTests.Xdotool($"search --all --pid {app.Id} --name \"Activate License\"").Length > 0, 10000));
            var surface = ToolWindowsTests.Xdotool($"search --all --pid {app.Id} --name \"^CymeRex$\"");
            // Closes the surface by its X window id while the licence window stays open.
            ZaldeDor.Platform.X11Windows.Close(nint.Parse(surface.Split('\n')[0]));
            Assert.True(app.WaitForExit(10000));
        }
        finally { if (!app.HasExited) { app.Kill(); app.WaitForExit(); } }
    }

    /// <summary>Whether the program has printed a line holding a text, from here on.</summary>
    private static Func<string, bool> Log(Process app)
    {
        var log = new List<string>();
        app.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
        app.BeginOutputReadLine();
        // Lines arrive on another thread, so the list is locked on both sides.
        return s => { lock (log) return log.Any(l => l.Contains(s)); };
    }

    // Its own runtime folder (the single-instance lock) and config, discovery on loopback; without
    // the WAYLAND_DISPLAY that Avalonia's GTK dialogs set in the test process.
    private static Dictionary<string, string?> Env()
    {
        var home = Directory.CreateTempSubdirectory("cymerex-home-").FullName;
        return new()
        {
            ["HOME"] = home, ["XDG_CONFIG_HOME"] = Path.Combine(home, ".config"),
            ["XDG_RUNTIME_DIR"] = Directory.CreateTempSubdirectory("cymerex-run-").FullName,
            ["CYMEREX_DISCOVERY_ADDRESS"] = "127.0.0.1", ["WAYLAND_DISPLAY"] = null,
        };
    }

    private static Process Start(Dictionary<string, string?> env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        // The program's assembly, run through dotnet.
        psi.ArgumentList.Add(typeof(CymeRexSurface).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        return Process.Start(psi)!;
    }

    private static (int Code, string Output) Run(Dictionary<string, string?> env, params string[] args)
    {
        // Missing keys are filled from a fresh Env(). Keys the caller gave are kept, since TryAdd
        // doesn't overwrite.
        foreach (var (k, v) in Env()) env.TryAdd(k, v);
        using var p = Start(env, args);
        // Reading starts before WaitForExit, so a full pipe can't stall the child.
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(30000));
        return (p.ExitCode, output.Result);
    }
}
