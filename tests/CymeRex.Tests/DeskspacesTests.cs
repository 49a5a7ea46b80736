using System.Diagnostics;
using Xunit;
using ZaldeDor.Layouts;
using ZaldeDor.Licensing;

namespace CymeRex.Tests;

// HOME, the XDG folders and the GSettings backend are pointed at a temporary folder: deskspaces move
// the desktop's files, and only ever those of a desktop made here.
[Collection("Process-wide state")]
public sealed class DeskspacesTests : IDisposable
{
    private static readonly string[] Vars = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "GSETTINGS_BACKEND"];
    /// <summary>
    /// Field initializers run before the constructor, so these are the values from before the
    /// redirection. Dispose puts them back.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("cymerex-desk-").FullName;
    private readonly string _desktop;

    public DeskspacesTests()
    {
        // With HOME redirected, the desktop resolves to home/Desktop under the temporary root, as
        // the first assertion checks.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_root, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        // The keyfile backend keeps gsettings values in XDG_CONFIG_HOME, not in the user's dconf.
        Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", "keyfile");
        _desktop = Path.Combine(_root, "home", "Desktop");
        Directory.CreateDirectory(_desktop);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
    }

    [Fact]
    public async Task SeededSpaceIsSwitchedToAndBackMovingTheFiles()
    {
        Assert.Equal(_desktop, Deskspaces.DesktopPath);
        Assert.StartsWith(_root, Deskspaces.StoreRoot);
        File.WriteAllText(Path.Combine(_desktop, "notes.txt"), "mine");
        Directory.CreateDirectory(Path.Combine(_desktop, "project"));
        var report = Path.Combine(_root, "docs", "report.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        File.WriteAllText(report, "opened lately");
        Directory.CreateDirectory(Path.Combine(_root, "data"));
        // The recent-files list in XDG_DATA_HOME names exactly one existing file, so seeding finds
        // one item.
        File.WriteAllText(Path.Combine(_root, "data", "recently-used.xbel"), $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <xbel version="1.0"><bookmark href="{new Uri(report).AbsoluteUri}" added="2024-05-01T10:00:00Z" modified="2024-05-01T10:00:00Z" visited="2024-05-01T10:00:00Z"/></xbel>
            """);
        string wallpaper = new Uri(Path.Combine(_root, "work.png")).AbsoluteUri;

        var f = LayoutStore.LoadDeskspaces();
        Assert.True(Deskspaces.Create(f, "Work", out var err), err);
        Assert.True(DeskspaceSeeds.RecentAvailable);
        var problems = new List<string>();
        Assert.Equal(1, DeskspaceSeeds.SeedRecentItems("Work", problems, 20));
        f.Spaces.Single(s => s.Name == "Work").WallpaperUri = wallpaper;
        LayoutStore.SaveDeskspaces(f);
        // The wallpaper is read before switching and must come back unchanged once Default is
        // active again.
        string before = Gsettings("get org.gnome.desktop.background picture-uri");

        await Deskspaces.SwitchAsync("Work", false);

        // Work's desktop holds only the seeded recent item.
        Assert.Equal(["report.txt"], Names(_desktop));
        // The seeded item is a symbolic link to the report, not a copy. The report stays where it
        // was.
        Assert.Equal(report, new FileInfo(Path.Combine(_desktop, "report.txt")).LinkTarget);
        // While Work is active, Default's files wait in its store folder.
        Assert.Equal(["notes.txt", "project"], Names(Deskspaces.FolderFor("Default")));
        Assert.Equal("Work", LayoutStore.LoadDeskspaces().Active);
        Assert.Equal($"'{wallpaper}'", Gsettings("get org.gnome.desktop.background picture-uri"));

        await Deskspaces.SwitchAsync("Default", false);

        Assert.Equal(["notes.txt", "project"], Names(_desktop));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_desktop, "notes.txt")));
        Assert.Equal(["report.txt"], Names(Deskspaces.FolderFor("Work")));
        // After switching back, Default's store folder is empty again because its files have
        // returned to the desktop.
        Assert.Empty(Names(Deskspaces.FolderFor("Default")));
        Assert.True(File.Exists(report));
        Assert.Equal(before, Gsettings("get org.gnome.desktop.background picture-uri"));
    }

    [Fact]
    public void FreeVersionIsRefusedPastTheDeskspaceCount()
    {
        // The test process runs as the free tier.
        Assert.True(FeatureTier.IsFree);
        var f = new DeskspaceFile();
        Assert.True(Deskspaces.Create(f, "Work", out _));
        Assert.True(Deskspaces.Create(f, "Games", out _));   // with Default, three

        Assert.False(Deskspaces.Create(f, "Social", out var err));
        Assert.Contains("Free CymeRex includes 3 deskspaces", err);
        Assert.Equal(["Default", "Work", "Games"], f.Spaces.Select(s => s.Name));
        // A refused space leaves no folder behind.
        Assert.False(Directory.Exists(Deskspaces.FolderFor("Social")));
    }

    [Fact]
    public void RemovingASpaceMovesItsFilesOutAndStopsAtAClash()
    {
        var f = new DeskspaceFile();
        Assert.True(Deskspaces.Create(f, "Work", out _));
        Assert.True(Deskspaces.Create(f, "Games", out _));
        File.WriteAllText(Path.Combine(Deskspaces.FolderFor("Work"), "plan.txt"), "work");
        File.WriteAllText(Path.Combine(Deskspaces.FolderFor("Games"), "plan.txt"), "games");
        var errors = new List<string>();

        // The same name is in the destination: nothing is overwritten, and the space stays.
        Assert.False(Deskspaces.Remove(f, "Work", "Games", errors, out _));
        Assert.Equal("work", File.ReadAllText(Path.Combine(Deskspaces.FolderFor("Work"), "plan.txt")));
        Assert.Equal("games", File.ReadAllText(Path.Combine(Deskspaces.FolderFor("Games"), "plan.txt")));
        Assert.Contains(f.Spaces, s => s.Name == "Work");

        // Into the active space, whose files are on the desktop.
        errors.Clear();
        // On failure, the collected errors become the assertion message.
        Assert.True(Deskspaces.Remove(f, "Work", "Default", errors, out int moved), string.Join("; ", errors));
        Assert.Equal(1, moved);
        Assert.Equal("work", File.ReadAllText(Path.Combine(_desktop, "plan.txt")));
        // Removing a space deletes its store folder once its files are out.
        Assert.False(Directory.Exists(Deskspaces.FolderFor("Work")));
        Assert.DoesNotContain(f.Spaces, s => s.Name == "Work");
    }

    private static List<string> Names(string dir) =>
        Directory.EnumerateFileSystemEntries(dir).Select(p => Path.GetFileName(p)).Order(StringComparer.Ordinal).ToList();

    private static string Gsettings(string args)
    {
        // The child inherits GSETTINGS_BACKEND=keyfile, so it reads the same values the app wrote.
        using var p = Process.Start(new ProcessStartInfo("gsettings", args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }
}
