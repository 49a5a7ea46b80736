using Avalonia.Controls;
using Xunit;
using ZaldeDor.Info;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

[Collection("Process-wide state")]
public class MenuOrganizerTests
{

    public MenuOrganizerTests()
    {
        // A fresh config root per test, so the preset file loaded below holds only what this test
        // saved.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task HiddenAndMovedEntriesFollowASavedPreset()
    {
        await Ui.Run(() =>
        {
            var add = new MenuItem { Header = "➕ Add Panel", Items = { new MenuItem { Header = "Add User Apps" }, new MenuItem { Header = "Add Files panel" } } };
            var menu = new ContextMenu { Items = { add, new Separator(), new MenuItem { Header = "Settings" }, new MenuItem { Header = "Exit" } } };
            MenuOrganizer.Attach(menu);
            Assert.Equal(["➕ Add Panel", "-", "Settings", "Exit"], Headers(menu));

            var s = AppSettings.Default();
            s.MenuHidden.Add("Exit");
            // A move key is the parent header and the entry header joined by "|"; an empty target
            // puts the entry at the top level, at its end.
            s.MenuMoves["➕ Add Panel|Add Files panel"] = "";
            MenuPresetManager.Save([MenuPresetManager.FromSettings("Tidy", s)]);

            var other = AppSettings.Default();
            MenuPresetManager.ApplyToSettings(MenuPresetManager.Load().Single(p => p.Name == "Tidy"), other);
            // Applied to a fresh settings object, so the preset must survive Save and Load rather
            // than being read from s.
            MenuOrganizer.Apply(menu, other);
            Assert.Equal(["➕ Add Panel", "-", "Settings", "Add Files panel"], Headers(menu));
            Assert.Equal(["Add User Apps"], Headers(add));
            // The organizer's tree still lists the hidden entry, so it can be shown again.
            Assert.NotNull(MenuOrganizer.FindNode(MenuOrganizer.Snapshot(menu), "Exit"));

            // Default settings must undo both the hide and the move, restoring both menu levels.
            MenuOrganizer.Apply(menu, AppSettings.Default());
            Assert.Equal(["➕ Add Panel", "-", "Settings", "Exit"], Headers(menu));
            Assert.Equal(["Add User Apps", "Add Files panel"], Headers(add));
        });
    }

    [Fact]
    public async Task CustomOrderKeepsSeparatorsInPlace()
    {
        await Ui.Run(() =>
        {
            var menu = new ContextMenu { Items = { new MenuItem { Header = "A" }, new MenuItem { Header = "B" }, new Separator(), new MenuItem { Header = "C" } } };
            var s = AppSettings.Default();
            s.MenuOrderMode = 1;
            // Key "" is the top level: listed entries come first in the given order, unlisted ones
            // follow, and the separator keeps its index.
            s.MenuCustomOrder[""] = ["C", "A"];
            MenuOrganizer.Apply(menu, s);
            Assert.Equal(["C", "A", "-", "B"], Headers(menu));
        });
    }

    private static List<string> Headers(ItemsControl level) =>
        level.Items.Select(i => i is MenuItem m ? (string)m.Header! : "-").ToList();
}
