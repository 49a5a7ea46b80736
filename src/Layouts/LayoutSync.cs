using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeDor.Panels;
using ZaldeDor.Settings;
using ZaldeDor.Surface;

namespace ZaldeDor.Layouts;

public static class LayoutSync
{
    /// <summary>The built-in panels, which applying a layout never removes.</summary>
    static readonly HashSet<string> BuiltIn = new(StringComparer.Ordinal)
        { "User Apps", "Open Apps", "Files", "Notepad" };

    public static bool IsBuiltIn(string panelName) => BuiltIn.Contains(panelName);

    /// <summary>
    /// Converge a surface's panel set upon a layout, then place every panel:
    /// missing panels are added, non-built-in panels the layout does not
    /// contain are removed (the built-ins always stay).
    /// <paramref name="files"/>, when given, carries each file panel's
    /// folder/view mode.
    /// </summary>
    public static int Apply(ILayoutSurface s, PanelLayout layout,
        Dictionary<string, FilesPanelState>? files = null)
    {
        int added = 0, removed = 0;
        try
        {
            foreach (var (name, g) in layout.Panels)
            {
                // A panel is added only when the layout names its type and no panel of that name
                // exists; a failed add returns null and is not counted.
                if (!string.IsNullOrEmpty(g.Type)
                    && !System.Linq.Enumerable.Any(s.LayoutPanels, p => p.Name == name)
                    && s.AddLayoutPanel(name, g.Type) != null)
                    added++;
            }
            // An empty layout removes nothing, so applying a blank layout cannot strip the surface
            // of its added panels.
            if (layout.Panels.Count > 0)
            {
                // Iterates over a copy because removing panels changes the surface's live list.
                foreach (var p in s.LayoutPanels.ToList())
                {
                    if (!IsBuiltIn(p.Name) && !layout.Panels.ContainsKey(p.Name))
                    {
                        s.RemoveLayoutPanel(p.Name);
                        // Counted only if the panel is actually gone, since removal may be
                        // declined.
                        if (!System.Linq.Enumerable.Any(s.LayoutPanels, x => x.Name == p.Name)) removed++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Placement still runs after a failure here, so a partly matched panel set is still
            // positioned.
            Console.WriteLine($"[layouts] panel set not fully matched: {ex.Message}");
        }
        int placed = s.ApplyPanelLayout(layout);
        // Folders are restored after placement, once every panel the layout needs exists.
        if (files != null) ApplyFiles(s, files);
        if (added > 0 || removed > 0)
            Console.WriteLine($"[layouts] layout restore: {added} panel(s) added, {removed} removed, {placed} placed");
        return placed;
    }

    /// <summary>Each FilesContent panel's current folder + view mode, keyed by
    /// panel name — captured so a layout can carry them across surfaces.</summary>
    public static Dictionary<string, FilesPanelState> CaptureFiles(ILayoutSurface s)
    {
        var files = new Dictionary<string, FilesPanelState>(StringComparer.Ordinal);
        foreach (var p in s.LayoutPanels)
            if (p.Content is FilesContent fc)
                files[p.Name] = new FilesPanelState
                {
                    Folder = fc.CurrentFolder,
                    ViewMode = fc.ViewMode.ToString()
                };
        return files;
    }

    /// <summary>Restore each FilesContent panel's folder + view mode from a
    /// layout — navigates the panel in place, no popup window.</summary>
    public static void ApplyFiles(ILayoutSurface s, Dictionary<string, FilesPanelState> files)
    {
        foreach (var p in s.LayoutPanels)
        {
            // Panels that are not file browsers, or that the layout has no entry for, are left
            // untouched.
            if (p.Content is not FilesContent fc || !files.TryGetValue(p.Name, out var fs)) continue;
            try
            {
                // An unknown or missing view-mode string keeps the panel's current mode.
                if (System.Enum.TryParse<FilesViewMode>(fs.ViewMode, out var mode))
                    fc.ViewMode = mode;
                // Navigates only to a folder that still exists and differs from the current one,
                // avoiding a redundant reload.
                if (!string.IsNullOrEmpty(fs.Folder) && System.IO.Directory.Exists(fs.Folder)
                    && !string.Equals(fc.CurrentFolder, fs.Folder, StringComparison.Ordinal))
                    fc.ShowFolder(fs.Folder);
            }
            catch (Exception ex) { Console.WriteLine($"[layouts] {p.Name} folder not restored: {ex.Message}"); }
        }
    }
}
