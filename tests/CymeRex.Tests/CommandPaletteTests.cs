using Avalonia.Controls;
using Avalonia.VisualTree;
using Xunit;
using ZaldeDor.Tools;

namespace CymeRex.Tests;

// The palette and the Tools menu run on the UI thread and read XDG_* paths: process-wide.
[Collection("Process-wide state")]
public class CommandPaletteTests
{
    public CommandPaletteTests()
    {
        OpenedWindows.Track();
        // Each test gets an empty config folder, so no earlier settings change what the palette
        // shows.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task PaletteFindsAnAppAnActionAndACalculatorResult()
    {
        var data = Directory.CreateTempSubdirectory("cymerex-data-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "applications"));
        // A minimal desktop entry under XDG_DATA_HOME/applications is enough to make Frobnicator
        // an app the palette finds.
        File.WriteAllText(Path.Combine(data, "applications", "frobnicator.desktop"),
            "[Desktop Entry]\nType=Application\nName=Frobnicator\nExec=true\n");
        var oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            await Ui.Run(CommandPalette.Show);
            var palette = await OpenedWindows.WaitFor("Command Palette");
            try
            {
                Assert.Equal("Frobnicator", await Top(palette, "frobni"));
                Assert.Equal("Unit Converter", await Top(palette, "unit conv"));
                // The calculator row for 6*7 starts with "= 42 ".
                Assert.StartsWith("= 42 ", await Top(palette, "6*7"));
            }
            finally { await Ui.Run(palette.Close); }
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData); }
    }

    [Fact]
    public async Task FreeTierRefusesAFullOnlyTool()
    {
        Assert.True(await Ui.Run(() => ToolsMenu.Open(ToolsMenu.Ids.WhoIs)));
        var message = await OpenedWindows.WaitFor("CymeRex - Free Version");
        // The refusal shows only the message; the tool's own window never opens.
        Assert.False(await OpenedWindows.AnyOpen("WhoIs Lookup"));
        await Ui.Run(message.Close);
    }

    /// <summary>Types the query into the palette and returns the title of its first row, once the
    /// list has been rebuilt for it.</summary>
    private async Task<string> Top(Window palette, string query)
    {
        var list = await Ui.Run(() => palette.GetVisualDescendants().OfType<ListBox>().Single());
        var before = await Ui.Run(() =>
        {
            // The old list is captured in the same UI call that sets the text, so a rebuild cannot
            // slip in between. The reference comparison then detects the new list.
            var rows = list.ItemsSource;
            palette.GetVisualDescendants().OfType<TextBox>().Single().Text = query;
            return rows;
        });
        Assert.True(await ToolWindowsTests.Until(async () => await Ui.Run(() => list.ItemsSource != before)));
        // Each row is a ListBoxItem whose Tag holds its PaletteItem.
        return await Ui.Run(() => ((PaletteItem)((ListBoxItem)list.ItemsSource!.Cast<object>().First()).Tag!).Title);
    }
}
