using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;
using ZaldeDor.Bindings;
using ZaldeDor.Info;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

// The Settings window as the surface opens it, on the session's X server, with its settings in a
// temporary config folder.
[Collection("Process-wide state")]
public class SettingsWindowTests
{
    /// <summary>
    /// A fresh default settings object per test, not AppSettings.Current.
    /// </summary>
    private readonly AppSettings _s = AppSettings.Default();
    private readonly string _saved;

    public SettingsWindowTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
        // Read after XDG_CONFIG_HOME is set, so the path lies in the temp folder.
        _saved = AppSettings.DefaultPath();
    }

    [Fact]
    public async Task EveryTabBuilds()
    {
        // The binders look every property up by name and throw on a wrong one.
        var tabs = await Ui.Run(() => Tabs(new SettingsWindow(_s, new SettingsHost())).Select(t => Header(t)).ToList());
        Assert.Equal(["General", "Inputs", "Open Apps & Windows", "Panels", "Appearance", "Widgets & Extras", "Capture", "Network", "Menus", "Privacy/Data", "Help"], tabs);
    }

    [Fact]
    public async Task EditIsSavedAfterTheDebounce()
    {
        var w = await Ui.Run(() =>
        {
            var w = new SettingsWindow(_s, null);
            Field<CheckBox>(w, "Snap Panels Together:").IsChecked = true;
            return w;
        });
        // The object changes at once, but the file isn't written yet: saving waits for the
        // debounce.
        Assert.True(_s.SnapPanelsEnabled);
        Assert.False(File.Exists(_saved));
        // 900 ms has to outlast the debounce for the file to exist by now.
        await Task.Delay(900);
        Assert.True(AppSettings.Load(_saved).SnapPanelsEnabled);
        await Ui.Run(w.Close);
    }

    [Fact]
    public async Task SearchForgivesATypoAndEnterJumpsToTheRow()
    {
        var (w, box) = await Ui.Run(() =>
        {
            var w = new SettingsWindow(_s, null);
            w.Show();
            var box = ((Grid)w.Content!).Children.OfType<TextBox>().Single();
            box.Focus();
            // "treshold" is misspelt on purpose. The first result must still be "Snap Threshold
            // (px)".
            box.Text = "snap treshold";
            return (w, box);
        });
        // TextChanged is raised after the change, so the results are read in a later turn.
        var (first, tab) = await Ui.Run(() =>
        {
            var grid = (Grid)w.Content!;
            var list = (ListBox)grid.Children.OfType<Border>().Single(b => b.Child is ListBox).Child!;
            var row = list.Items.OfType<Grid>().First();
            // A favourite, which the emptied box lists while it has the focus.
            Click(row.Children.OfType<Button>().Single());
            // Enter goes to the box, which still holds the focus, and jumps to the first row's
            // tab.
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            return (row.Children.OfType<TextBlock>().Single().Text, Header(Tabs(w)[grid.Children.OfType<TabControl>().Single().SelectedIndex]));
        });
        Assert.StartsWith("Snap Threshold (px)", first);
        Assert.Equal("Panels", tab);
        // The tab stays in view: the results, favourites included, are gone from over it.
        Assert.False(await Ui.Run(() => ((Grid)w.Content!).Children.OfType<Border>().Single(b => b.Child is ListBox).IsVisible));
        await Ui.Run(w.Close);
    }

    [Fact]
    public async Task ABrokenFileLoadedStaysWhereItIsAndTheSettingsAreKept()
    {
        var file = Path.Combine(Path.GetDirectoryName(_saved)!, "broken.json");
        File.WriteAllText(file, "not settings");
        _s.FavoriteSettingsPath = file;
        // 42 marks the settings before the load. It is still there afterwards, so nothing of the
        // broken file was applied.
        _s.DotSize = 42;
        var status = await Ui.Run(() =>
        {
            var w = new SettingsWindow(_s, null);
            Click(Button(w, "⭐ Load Favorite"));
            return Controls(w).OfType<TextBlock>().First(t => t.Text?.Contains("could not be read") == true).Text;
        });
        Assert.Contains("the current settings are kept", status);
        Assert.Equal("not settings", File.ReadAllText(file));
        // No ".bad-1" copy is made: the file is neither renamed nor copied aside.
        Assert.False(File.Exists(file + ".bad-1"));
        Assert.Equal(42, _s.DotSize);
    }

    [Fact]
    public void TheManualsTheHelpLinksOpenAreBesideTheProgram()
    {
        // Every PDF file begins with the bytes "%PDF".
        foreach (var path in new[] { ManualHelper.GetUserManualPdfPath(), ManualHelper.GetManualPdfPath(),
                                     ManualHelper.GetMenusManualPdfPath(), ManualHelper.GetSettingsManualPdfPath() })
            Assert.Equal("%PDF", File.ReadAllText(path)[..4]);
    }

    [Fact]
    public async Task RevertTabPutsBackTheOpeningValue()
    {
        await Ui.Run(() =>
        {
            var w = new SettingsWindow(_s, null);
            var tabs = ((Grid)w.Content!).Children.OfType<TabControl>().Single();
            // Panels is selected before the edit, so Revert Tab acts on the tab that holds the
            // field.
            tabs.SelectedIndex = Tabs(w).FindIndex(t => Header(t) == "Panels");
            Field<CheckBox>(w, "Panels Can Overlap:").IsChecked = true;
            Assert.True(_s.AllowPanelOverlap);
            Click(Bottom(w, "Revert Tab"));
            // The opening value is the default's false, and both the setting and the checkbox
            // return to it.
            Assert.False(_s.AllowPanelOverlap);
            Assert.False(Field<CheckBox>(w, "Panels Can Overlap:").IsChecked);
        });
    }

    [Fact]
    public async Task ExportThenImportRoundTrips()
    {
        var file = Path.Combine(Path.GetDirectoryName(_saved)!, "exported.json");
        _s.DotSize = 42;
        var w = await Ui.Run(() =>
        {
            var w = new SettingsWindow(_s, null);
            w.Show();
            Click(Bottom(w, "Export..."));
            return w;
        });
        // The desktop's own file chooser: type the path into its name field.
        Pick("Export Settings", file, "ctrl+a");
        Assert.True(await Until(() => File.Exists(file)));
        // 7 overwrites the exported value, so only the import can bring 42 back.
        _s.DotSize = 7;
        await Ui.Run(() => Click(Bottom(w, "Import...")));
        // In the open chooser, ctrl+l brings up the location field to type into.
        Pick("Import Settings", file, "ctrl+l");
        Assert.True(await Until(() => _s.DotSize == 42));
        // The import also reaches the settings file.
        Assert.Equal(42, AppSettings.Load(_saved).DotSize);
        await Ui.Run(w.Close);
    }

    [Fact]
    public async Task ClickBindingChangeIsSaved()
    {
        await Ui.Run(() =>
        {
            var w = new SettingsWindow(_s, null);
            w.Show();
            Click(Button(w, "Panel Click Bindings..."));
            var bindings = w.OwnedWindows.OfType<BindingsWindow>().Single();
            var tab = ((IEnumerable<BindingsTab>)bindings.FindControl<TabControl>("PanelTabs")!.ItemsSource!).First(t => t.Kind == PanelKind.OpenApps);
            var left = tab.Rows.First(r => r.Button == PanelButton.Left && r.Modifiers == Mods.None);
            left.Option = left.Options.First(o => o.Action == PanelAction.CloseWindow);
            bindings.Close();
            w.Close();
        });
        // The file is read right after the close, with no debounce wait.
        Assert.Equal(PanelAction.CloseWindow, AppSettings.Load(_saved).Clicks.Resolve(PanelKind.OpenApps, PanelButton.Left, Mods.None));
    }

    private static List<TabItem> Tabs(SettingsWindow w) =>
        ((IEnumerable<TabItem>)((Grid)w.Content!).Children.OfType<TabControl>().Single().ItemsSource!).ToList();

    /// <summary>
    /// A tab's header is a StackPanel whose first child holds the title text.
    /// </summary>
    private static string Header(TabItem t) => ((TextBlock)((StackPanel)t.Header!).Children[0]).Text!;

    /// <summary>
    /// Each tab's own tree is searched as well as the window's, so fields of tabs that aren't
    /// selected are found too.
    /// </summary>
    private static IEnumerable<Control> Controls(SettingsWindow w) =>
        Tabs(w).SelectMany(t => t.GetLogicalDescendants()).Concat(w.GetLogicalDescendants()).OfType<Control>();

    /// <summary>The control a Row put beside its label.</summary>
    private static T Field<T>(SettingsWindow w, string label) where T : Control =>
        (T)((Grid)Controls(w).OfType<TextBlock>().First(t => t.Text == label).Parent!).Children[1];

    private static Button Button(SettingsWindow w, string text) => Controls(w).OfType<Button>().First(b => b.Content as string == text);

    /// <summary>A button of the bar under the tabs.</summary>
    private static Button Bottom(SettingsWindow w, string text) =>
        ((Grid)w.Content!).Children.Last().GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    /// <summary>
    /// Raises Click directly, so no pointer or focus is needed.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    private static void Pick(string title, string path, string focusName)
    {
        // --sync waits until a visible window with exactly that title exists, then activates it.
        Xdotool("search", "--sync", "--onlyvisible", "--name", $"^{title}$", "windowactivate", "--sync");
        Xdotool("key", focusName);
        Xdotool("type", "--delay", "5", path);
        // Return is taken only once the chooser has looked the typed path up.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(5) && Xdotool("search", "--onlyvisible", "--name", $"^{title}$") == 0; Thread.Sleep(300))
            Xdotool("key", "Return");
        // The window manager hands the focus back to Settings after the chooser closes; a chooser
        // opened before that loses it.
        Thread.Sleep(1000);
    }

    private static int Xdotool(params string[] args)
    {
        // timeout bounds every xdotool call at 10 s, so a hung search fails with a nonzero code
        // instead of stalling.
        var psi = new ProcessStartInfo("timeout") { UseShellExecute = false, RedirectStandardOutput = true };
        // ArgumentList passes each argument unsplit, so a title with a space stays one argument.
        foreach (var a in (string[])["10", "xdotool", .. args]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is drained before waiting, so the pipe can't fill.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    private static async Task<bool> Until(Func<bool> done)
    {
        // Returns false rather than failing, so the caller's Assert.True reports the failure.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(8); await Task.Delay(100))
            if (done()) return true;
        return false;
    }
}
