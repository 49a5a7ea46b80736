using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using ZaldeDor.Licensing;
using ZaldeDor.Surface;

namespace ZaldeDor.Panels;

/// <summary>
/// The Panel Loader's menu actions: scan (all apps, a file category over the whole home or a
/// chosen folder, or a wildcard / regex search), save the list under the panel's name, then let
/// the surface show it as a User panel. The dialogs are the card kit in PanelLoaderUi.Cards.cs.
/// </summary>
public static partial class PanelLoaderUi
{
    /// <summary>Shows a saved list as a User panel of that name (the surface's CreateLoadedPanel).</summary>
    public delegate void CreatePanel(string name, IReadOnlyList<string> paths);

    private const string FeatureId = "Layout.PanelLoader";

    /// <summary>Every installed application, in one "All Apps" panel.</summary>
    public static async Task AllAppsAsync(CymeRexSurface s, CreatePanel create)
    {
        if (!FeatureTier.Require(FeatureId)) return;
        var paths = await Task.Run(PanelLoader.ScanAllApps);
        await FinishAsync(s, PanelLoader.AllAppsPanelName, paths, create, "No application entries were found.");
    }

    /// <summary>The category's files anywhere under the home folder, after a confirm.</summary>
    public static async Task ScanWholeHomeAsync(CymeRexSurface s, PanelLoader.Category category, CreatePanel create)
    {
        if (!FeatureTier.Require(FeatureId)) return;
        string home = PanelLoader.HomeFolder();
        if (!await ConfirmAsync(s, "Scan the Whole Home Folder",
                $"Scan {home} and every folder under it for {category.Lower}? On a large home folder this can take a while."))
            return;
        await ScanAsync(s, category.Name, home, category, recursive: true, create);
    }

    /// <summary>The category's files in a folder the user picks, with or without its subfolders.</summary>
    public static async Task ScanChosenFolderAsync(CymeRexSurface s, PanelLoader.Category category, bool recursive, CreatePanel create)
    {
        if (!FeatureTier.Require(FeatureId)) return;
        var folder = await PickFolderAsync(s, $"Choose a folder to scan for {category.Lower}", PanelLoader.HomeFolder());
        if (folder == null) return;
        // Named after the folder too, so each folder gets its own panel and a rescan refreshes it.
        string leaf = Path.GetFileName(folder.TrimEnd('/'));
        await ScanAsync(s, $"{category.Name} - {(leaf.Length > 0 ? leaf : folder)}", folder, category, recursive, create);
    }

    /// <summary>Files matching the Wildcards / Regex dialog's pattern, in the panel it names.</summary>
    public static async Task WildcardsAsync(CymeRexSurface s, CreatePanel create)
    {
        if (!FeatureTier.Require(FeatureId)) return;
        var win = new PanelLoaderWildcardWindow();
        await ShowAsync(s, win, null);
        // The Result properties are set only when the dialog was accepted.
        if (win.ResultPanelName.Length == 0) return;
        var paths = await Task.Run(() => PanelLoader.ScanFilesByPattern(win.ResultRootFolder, win.ResultPattern,
            win.ResultUseRegex, win.ResultIncludeSubfolders));
        await FinishAsync(s, win.ResultPanelName, paths, create, $"Nothing in {win.ResultRootFolder} matched \"{win.ResultPattern}\".");
    }

    private static async Task ScanAsync(Window owner, string name, string root, PanelLoader.Category category, bool recursive, CreatePanel create)
    {
        var paths = await Task.Run(() => PanelLoader.ScanFilesByExtensions(new[] { root }, category.Extensions, recursive));
        await FinishAsync(owner, name, paths, create, $"No {category.Lower} were found in {root}.");
    }

    private static async Task FinishAsync(Window owner, string name, List<string> paths, CreatePanel create, string nothingFound)
    {
        if (paths.Count == 0)
        {
            await ShowMessageAsync(owner, "Panel Loader", nothingFound);
            return;
        }
        if (!PanelLoader.SaveList(name, paths))
        {
            await ShowMessageAsync(owner, "Panel Loader", $"The list for \"{name}\" could not be saved.");
            return;
        }
        Console.WriteLine($"[panelloader] '{name}': {paths.Count} item(s)");
        create(name, paths);
    }
}
