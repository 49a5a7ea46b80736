using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using Xunit;
using ZaldeDor.Audio;
using ZaldeDor.Behaviour;
using ZaldeDor.Bindings;
using ZaldeDor.Clipboard;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

/// <summary>
/// Reads only a desktop file written to its own temp folder.
/// </summary>
public class DesktopEntryTests
{
    [Fact]
    public void DesktopFileIsParsedAndItsExecTokenised()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("cymerex-desktop-").FullName, "viewer.desktop");
        // Unescaping follows the desktop entry format. "\s" in a value is a space. In Exec, "\\"
        // first becomes "\", and then quoting turns \" into " and \$ into $. So the quoted
        // argument comes out as: echo "a b" $HOME. %U is dropped when no files are given, and %c
        // becomes the Name.
        File.WriteAllText(file, """
            [Desktop Entry]
            Type=Application
            Name=Picture Viewer
            Name[de]=Bildbetrachter
            Comment=Shows\spictures
            Icon=viewer
            Terminal=true
            Exec=sh -c "echo \\"a b\\" \\$HOME" %U --title %c

            [Desktop Action New]
            Name=Other
            """);

        var e = DesktopEntry.TryParse(file)!;

        // Name is the plain key's value, neither Name[de] nor the Name of the later Desktop Action
        // group.
        Assert.Equal(("Picture Viewer", "Shows pictures", "viewer", file, true), (e.Name, e.Comment, e.IconName, e.SourcePath, e.Terminal));
        // Seven tokens come down to five: the quoted argument stays one token, %U vanishes, and %c
        // becomes "Picture Viewer".
        Assert.Equal(new[] { "sh", "-c", "echo \"a b\" $HOME", "--title", "Picture Viewer" }, DesktopEntry.Tokenise(e.ExecCommand()));
    }
}

// The panels run on Avalonia's UI thread and read XDG_CONFIG_HOME / XDG_DATA_HOME, both process-wide.
[Collection("Process-wide state")]
public class PanelsTests
{
    private readonly string _config, _data;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets fresh config and data folders.
    /// The variables themselves are process-wide, hence the shared collection.
    /// </summary>
    public PanelsTests()
    {
        _config = Directory.CreateTempSubdirectory("cymerex-config-").FullName;
        _data = Directory.CreateTempSubdirectory("cymerex-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
    }

    [Fact]
    public Task IconGridClickResolvesToTheBoundAction() => Ui.Run(async () =>
    {
        // The expected actions below are what the OpenApps kind resolves Shift+Right and Middle
        // to.
        var grid = new IconGrid { Kind = PanelKind.OpenApps };
        var got = new List<(string, PanelAction)>();
        grid.ItemActivated += (_, e) => got.Add((e.item.Name, e.action));
        grid.SetItems(new[] { new GridItem { Name = "one" }, new GridItem { Name = "two" } });
        using var win = new Shown(grid);
        // Cells have zero size until the first layout pass, and Click aims at the centre taken
        // from Bounds.
        await Until(() => Cell(grid, "two").Bounds.Width > 0);

        Click(Cell(grid, "one"), MouseButton.Right, KeyModifiers.Shift);
        Click(Cell(grid, "two"), MouseButton.Middle);
        // A press that slides off its cell before the release is no click.
        Click(Cell(grid, "one"), MouseButton.Left, releaseAt: new Point(-5, -5));

        // Only two events arrive: the press released off its cell raised none.
        Assert.Equal(new[] { ("one", PanelAction.ToggleMinimise), ("two", PanelAction.CloseWindow) }, got);
    }).Unwrap();

    [Fact]
    public Task UserAppsPinsUnpinsAndLaunches() => Ui.Run(async () =>
    {
        // The entry's Exec touches this file, so its existence proves the launch ran the entry's
        // command.
        var marker = Path.Combine(_data, "launched");
        // The entry goes in the applications folder of the XDG_DATA_HOME the constructor set.
        var apps = Directory.CreateDirectory(Path.Combine(_data, "applications")).FullName;
        var desktop = Path.Combine(apps, "cymerex-test.desktop");
        File.WriteAllText(desktop, $"[Desktop Entry]\nType=Application\nName=CymeRex Test App\nExec=touch {marker}\n");
        var bindings = ClickBindings.Defaults();
        // Alt+Left and Alt+Middle are rebound for this kind only. A plain Left keeps its default,
        // which the last click relies on to launch.
        bindings.Set(PanelKind.UserApps, PanelButton.Left, Mods.Alt, PanelAction.PinItem);
        bindings.Set(PanelKind.UserApps, PanelButton.Middle, Mods.Alt, PanelAction.UnpinItem);
        var user = new UserAppsContent(bindings);
        using var win = new Shown(user);
        // Blank lines and '#' lines are skipped, so only entries take part in the comparison.
        string PinLines() => string.Join("\n", File.ReadAllLines(UserAppsSource.PinListPath()).Where(l => l.Length > 0 && l[0] != '#'));
        await Until(() => TryCell(user, "CymeRex Test App") != null);

        Click(Cell(user, "CymeRex Test App"), MouseButton.Left, KeyModifiers.Alt);
        // The new pin must head the list and be followed by at least one more entry.
        Assert.StartsWith(desktop + "\n", PinLines());
        // Pins come first.
        await Until(() => Names(user)[0] == "CymeRex Test App");

        Click(Cell(user, "CymeRex Test App"), MouseButton.Middle, KeyModifiers.Alt);
        // This is a substring check, so no line may mention the entry's path.
        Assert.DoesNotContain(desktop, PinLines());
        await Until(() => Names(user)[0] != "CymeRex Test App");

        Click(Cell(user, "CymeRex Test App"), MouseButton.Left);
        await Until(() => File.Exists(marker));
    }).Unwrap();

    [Fact]
    public Task FilesListsAFolderCopiesAPathAndTrashesAFile() => Ui.Run(async () =>
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-files-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        var file = Path.Combine(dir, "a.txt");
        File.WriteAllText(file, "x");
        var bindings = ClickBindings.Defaults();
        bindings.Set(PanelKind.Files, PanelButton.Left, Mods.Alt, PanelAction.DeleteFile);
        var files = new FilesContent(bindings);
        using var win = new Shown(files);

        Assert.True(files.ShowFolder(dir));
        await Until(() => Names(files).Count == 3);
        Assert.Equal(new[] { "..", "sub", "a.txt" }, Names(files));

        Click(Cell(files, "a.txt"), MouseButton.Left, KeyModifiers.Control);
        // Reading the clipboard is asynchronous, hence the async overload of Until.
        await Until(async () => await TopLevel.GetTopLevel(files)!.Clipboard!.TryGetTextAsync() == file);

        Click(Cell(files, "a.txt"), MouseButton.Left, KeyModifiers.Alt);
        // Delete asks first in a window titled "Delete". AnswerDialog blocks in sleeps, so it runs
        // on a pool thread while the UI thread stays free to show the dialog.
        _ = Task.Run(() => AnswerDialog("Delete"));
        await Until(() => !File.Exists(file) && Names(files).Count == 2);
        // This is the freedesktop trash under XDG_DATA_HOME. The file moves to Trash/files, and
        // Trash/info gets a .trashinfo that records its former Path.
        Assert.Equal("x", File.ReadAllText(Path.Combine(_data, "Trash", "files", "a.txt")));
        Assert.Contains("Path=" + file, File.ReadAllText(Path.Combine(_data, "Trash", "info", "a.txt.trashinfo")));
    }).Unwrap();

    [Fact]
    public Task FilesOrdersAFolderAsSettingsSortFilesBySays() => Ui.Run(async () =>
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-sort-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        // Each file differs in every key. Recent is by last access, newest first: b 2022, c 2020,
        // a 2019. Date is by last write, newest first: c 2022, a 2021, b 2020. Size is largest
        // first: b 3, a 2, c 1. Type is by extension: log, md, txt.
        foreach (var (name, size, written, read) in new[] { ("a.txt", 2, 2021, 2019), ("b.log", 3, 2020, 2022), ("c.md", 1, 2022, 2020) })
        {
            var f = Path.Combine(dir, name);
            File.WriteAllBytes(f, new byte[size]);
            File.SetLastWriteTime(f, new DateTime(written, 1, 1));
            File.SetLastAccessTime(f, new DateTime(read, 1, 1));
        }
        var files = new FilesContent(ClickBindings.Defaults());
        using var win = new Shown(files);
        // AppSettings.Current is process-wide, so the finally restores it.
        var mode = AppSettings.Current.FilesFolderSortMode;
        try
        {
            // Folders first in every mode; each opening reads the setting.
            foreach (var (sort, order) in new[] { ("Name", "a.txt b.log c.md"), ("Recent", "b.log c.md a.txt"),
                ("Date", "c.md a.txt b.log"), ("Size", "b.log a.txt c.md"), ("Type", "b.log c.md a.txt") })
            {
                AppSettings.Current.FilesFolderSortMode = sort;
                Assert.True(files.ShowFolder(dir));
                // Five entries: "..", "sub" and the three files.
                await Until(() => Names(files).Count == 5);
                Assert.Equal(".. sub " + order, string.Join(" ", Names(files)));
            }
        }
        finally { AppSettings.Current.FilesFolderSortMode = mode; }
    }).Unwrap();

    [Fact]
    public Task PanelLoaderListOfACategoryShowsInAUserPanel() => Ui.Run(async () =>
    {
        var root = Directory.CreateTempSubdirectory("cymerex-scan-").FullName;
        // The case of the extensions and the file in a subfolder test that matching ignores case
        // and, with recursive, descends. c.txt must be left out.
        foreach (var f in new[] { "a.png", "b.JPG", "c.txt", "sub/d.gif" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f))!);
            File.WriteAllText(Path.Combine(root, f), "");
        }

        var paths = PanelLoader.ScanFilesByExtensions(new[] { root }, PanelLoader.Images.Extensions, recursive: true);
        Assert.True(PanelLoader.SaveList("Images", paths));
        var user = new UserAppsContent(ClickBindings.Defaults());
        user.UseLoadedList("Images");
        using var win = new Shown(user);

        await Until(() => Names(user).Contains("a.png"));
        // Order() makes the check about membership only, not about the panel's sort.
        Assert.Equal(new[] { "a.png", "b.JPG", "d.gif" }, Names(user).Order());
    }).Unwrap();

    [Fact]
    public Task OpenAppsListsAWindow() => Ui.Run(async () =>
    {
        var title = "panels-test-" + Guid.NewGuid().ToString("N");
        // xlogo serves here only as a window with a title no other window on the session can have.
        using var xlogo = Process.Start("xlogo", $"-title {title}");
        try
        {
            var oapps = new OpenAppsContent(ClickBindings.Defaults());
            using var win = new Shown(oapps);
            await Until(() => Cells(oapps).Any(c => c.Tag is GridItem { Tag: X11Window { Title: var t } } && t == title));
        }
        finally { xlogo.Kill(); }
    }).Unwrap();

    [Fact]
    public Task VolumeMixerReadsAndSetsAStreamsVolume() => Ui.Run(async () =>
    {
        var name = "cymerex-test-" + Guid.NewGuid().ToString("N")[..8];
        // pacat fed from /dev/zero keeps a playback stream alive until it is killed. The random
        // client name picks out its sink input.
        using var stream = Process.Start("sh", $"-c \"exec pacat --playback --raw --client-name={name} < /dev/zero\"");
        try
        {
            string? block = null;
            await Until(() => (block = SinkInput(name)) != null);
            // The first line of the block is the sink input's index. The volume is set outside the
            // panel, so the slider has to read it back.
            Run("pactl", $"set-sink-input-volume {block!.Split('\n')[0].Trim()} 65%");

            var mixer = new VolumeMixerContent(new PulseAudioMixer());
            using var win = new Shown(mixer);
            Slider? slider = null;
            await Until(() => (slider = RowSlider(mixer, name)) != null);
            Assert.Equal(65, slider!.Value);

            // Dragged by the user: the press marks the change as the user's.
            var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            slider.RaiseEvent(new PointerPressedEventArgs(slider, pointer, slider, default, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 1));
            slider.Value = 40;
            // pactl prints each channel's volume as "/  40%", so this waits until the mixer has
            // written the new level.
            await Until(() => SinkInput(name)?.Contains("/  40%") == true);
        }
        finally { stream.Kill(); }
    }).Unwrap();

    [Fact]
    public Task ClipboardHistoryKeepsACopiedTextOnce() => Ui.Run(async () =>
    {
        var panel = new ClipboardHistoryContent();
        using var win = new Shown(panel);
        var clipboard = TopLevel.GetTopLevel(panel)!.Clipboard!;
        var history = ClipboardHistory.Instance;
        // The Guids keep these texts apart from anything already in the process-wide history.
        string alpha = "alpha " + Guid.NewGuid(), beta = "beta " + Guid.NewGuid();

        // Copying alpha again must move its entry to the front rather than add a second one.
        foreach (var text in new[] { alpha, beta, alpha })
        {
            await clipboard.SetTextAsync(text);
            // Each copy is waited for before the next, so the history's order is fixed.
            await Until(() => history.Entries.FirstOrDefault()?.Text == text);
        }

        Assert.Equal(new[] { alpha, beta }, history.Entries.Take(2).Select(e => e.Text));
        Assert.Single(history.Entries, e => e.Text == alpha);
    }).Unwrap();

    [Fact]
    public Task NotepadSavesANote() => Ui.Run(async () =>
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-notes-").FullName;
        // The note's file name comes from its first line: "Groceries" becomes groceries.txt.
        var notepad = new NotepadContent(ClickBindings.Defaults(), new NoteStore(dir, () => DateTime.Now), () => DateTime.Now);
        using var win = new Shown(notepad);
        TextBox? editor = null;
        await Until(() => (editor = notepad.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.AcceptsReturn && t.IsEnabled)) != null);

        editor!.Text = "Groceries\nmilk";

        await Until(() => File.Exists(Path.Combine(dir, "groceries.txt")) && File.ReadAllText(Path.Combine(dir, "groceries.txt")) == "Groceries\nmilk");

        // With the find bar open, typing goes in where the user clicked, not at the match found.
        notepad.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F, KeyModifiers = KeyModifiers.Control });
        notepad.GetVisualDescendants().OfType<TextBox>().Single(t => !t.AcceptsReturn).Text = "Groceries";
        var at = editor.PointToScreen(new Point(editor.Bounds.Width / 2, editor.Bounds.Height / 2));
        // xdotool runs on a pool thread and is awaited, so the UI thread stays free to take the
        // real click and keys.
        await Task.Run(() => Run("xdotool", $"mousemove {at.X} {at.Y} click 1 sleep 0.3 type --delay 80 My"));
        // "Groceries\nmilk" is 14 characters, so this waits for 16, that is, both typed letters.
        await Until(() => editor.Text!.Length > "Groceries\nmilk".Length + 1);
        Assert.Equal("Groceries\nmilkMy", editor.Text);
    }).Unwrap();

    [Fact]
    public Task NewFileIsOfferedUntilNeverAndPinnedOnAdd() => Ui.Run(() =>
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("cymerex-new-").FullName, "report.pdf");
        File.WriteAllText(file, "");
        AppSettings.Current.PromptForNewContent = true;
        // Prompts are only offered with PromptForNewContent on, so it is set before Start.
        NewItemPrompts.Start(null);
        try
        {
            NewItemPrompts.FileOpened(file);
            Assert.Equal((file, "report.pdf", true, false), NewItemPrompts.Current);
            // Never stops offering this file. ResetSeenContent below makes it offerable again.
            NewItemPrompts.Never();
            NewItemPrompts.FileOpened(file);
            Assert.Null(NewItemPrompts.Current);

            NewItemPrompts.ResetSeenContent();
            NewItemPrompts.FileOpened(file);
            NewItemPrompts.AddCurrent();
            Assert.True(UserAppsSource.IsPinned(file));
            // Once pinned, opening the file offers nothing.
            NewItemPrompts.FileOpened(file);
            Assert.Null(NewItemPrompts.Current);
        }
        finally
        {
            // Stop and the setting are both undone in the finally, so no later test sees prompts.
            NewItemPrompts.Stop();
            AppSettings.Current.PromptForNewContent = false;
        }
    });

    // ---- helpers ----

    /// <summary>The control in a shown window, closed on dispose.</summary>
    private sealed class Shown : IDisposable
    {
        private readonly Window _win;
        public Shown(Control content)
        {
            // A fixed 400×400 window gives the content a real layout and non-zero bounds.
            _win = new Window { Width = 400, Height = 400, Content = content };
            _win.Show();
        }
        public void Dispose() => _win.Close();
    }

    /// <summary>
    /// Only visible borders tagged with a GridItem count as cells.
    /// </summary>
    private static IEnumerable<Border> Cells(Visual root) =>
        root.GetVisualDescendants().OfType<Border>().Where(b => b.Tag is GridItem && b.IsVisible);

    private static Border? TryCell(Visual root, string name) =>
        Cells(root).FirstOrDefault(b => ((GridItem)b.Tag!).Name == name);

    /// <summary>
    /// Throws an xUnit failure that names the missing cell.
    /// </summary>
    private static Border Cell(Visual root, string name) => TryCell(root, name) ?? throw new Xunit.Sdk.XunitException("no cell " + name);

    private static List<string> Names(Visual root) => Cells(root).Select(b => ((GridItem)b.Tag!).Name).ToList();

    /// <summary>pactl's description of the stream of that client, starting with its index.</summary>
    private static string? SinkInput(string client) =>
        Run("pactl", "list sink-inputs").Split("Sink Input #").Skip(1).FirstOrDefault(b => b.Contains(client));

    /// <summary>
    /// The row is the Grid around the first text holding the name, matched ignoring case. The first
    /// Slider in that Grid is the row's.
    /// </summary>
    private static Slider? RowSlider(Visual root, string name) =>
        root.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text?.Contains(name, StringComparison.OrdinalIgnoreCase) == true)?
            .FindAncestorOfType<Grid>()?.GetVisualDescendants().OfType<Slider>().FirstOrDefault();

    /// <summary>A press and release of the button on the control's centre (or released elsewhere).</summary>
    private static void Click(Control c, MouseButton button, KeyModifiers keys = KeyModifiers.None, Point? releaseAt = null)
    {
        // Pointer positions are given relative to the top level, as real pointer events carry
        // them.
        var root = (Visual)TopLevel.GetTopLevel(c)!;
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), root)!.Value;
        // The press carries the held-button flag. The release carries no held button but names the
        // button released.
        var (held, down, up) = button switch
        {
            MouseButton.Right => (RawInputModifiers.RightMouseButton, PointerUpdateKind.RightButtonPressed, PointerUpdateKind.RightButtonReleased),
            MouseButton.Middle => (RawInputModifiers.MiddleMouseButton, PointerUpdateKind.MiddleButtonPressed, PointerUpdateKind.MiddleButtonReleased),
            _ => (RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed, PointerUpdateKind.LeftButtonReleased),
        };
        // A new pointer for every click, so no state from an earlier click is shared.
        var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        c.RaiseEvent(new PointerPressedEventArgs(c, pointer, root, at, 0, new PointerPointProperties(held, down), keys, 1));
        // releaseAt is in the control's own coordinates, like the press point.
        var release = releaseAt is { } r ? c.TranslatePoint(r, root)!.Value : at;
        c.RaiseEvent(new PointerReleasedEventArgs(c, pointer, root, release, 0, new PointerPointProperties(RawInputModifiers.None, up), keys, button));
    }

    /// <summary>Presses Enter (the default button) in the dialog window of that title.</summary>
    private static void AnswerDialog(string title)
    {
        // Polls every 100 ms for up to 10 s. If no window shows, it returns without a key, and the
        // test's own Until then times out.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(100))
            if (Run("xdotool", $"search --name ^{title}$").Split('\n')[0] is { Length: > 0 } id)
            {
                // --sync waits for the window to be active, so the Return goes to it.
                Run("xdotool", $"windowactivate --sync {id} key Return");
                return;
            }
    }

    private static Task Until(Func<bool> ok) => Until(() => Task.FromResult(ok()));

    private static async Task Until(Func<Task<bool>> ok)
    {
        // Polls every 50 ms for up to 10 s, then fails.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(50))
            if (await ok()) return;
        Assert.Fail("timed out");
    }

    private static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        // Output is read to the end before WaitForExit, so a full pipe can't stall the child.
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }
}
