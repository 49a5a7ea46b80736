/*
 * Keeps each panel's saved geometry and options in an indented JSON file in the config directory,
 * keyed by panel name, along with a flag that locks all positions. Load reads a file into a
 * PanelLayout and falls back to an empty layout when the file is missing, unreadable or malformed.
 * Callers read and replace entries with For and Set, then write everything back with Save, which
 * reports success as a bool instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeDor.Settings;

/// <summary>
/// A panel's saved geometry. Mirrors Flydee's PanelGeometry, so the JSON file
/// is a port of panel-layout.json and old layouts keep working.
/// </summary>
public sealed class PanelGeometry
{
    public string Anchor { get; set; } = "Custom";
    public double Dx { get; set; }
    public double Dy { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Type { get; set; }
    public bool Hidden { get; set; }
    public string? Name { get; set; }
    public bool AutoFitToIcons { get; set; }
    /// <summary>
    /// The initializer also applies when a saved panel has no such key, so tooltips stay on by
    /// default.
    /// </summary>
    public bool ShowTooltips { get; set; } = true;
    public bool LongTooltips { get; set; } = true;
    /// <summary>
    /// Nullable so "never set" differs from false, and an unset value is left out of the file when
    /// saving.
    /// </summary>
    public bool? ShowItemLabels { get; set; }
    public bool HideFileLabels { get; set; }
    public int UserGridSortMode { get; set; }
    public int OappsIconColumns { get; set; }
    public string? ViewMode { get; set; }
    public int FilesSortMode { get; set; }
    public bool FilesSortAscending { get; set; } = true;
    public string? FilesFolder { get; set; }
    public string? LockedToPanelId { get; set; }
    public double LockOffsetX { get; set; }
    public double LockOffsetY { get; set; }
}

/// <summary>
/// The whole layout file: every panel's geometry plus the lock-all flag.
/// </summary>
public sealed class PanelLayout
{
    public Dictionary<string, PanelGeometry> Panels { get; set; } = new();
    public bool PositionsLocked { get; set; }

    /// <summary>Legacy key — the 📋 clipboard panel was cut.</summary>
    public bool NotepadRemoved { get; set; }

    /// <summary>
    /// Load and Save share these options; WhenWritingNull only affects writing, dropping null
    /// values such as Type or Name.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // The Quick Layout slot, stored apart from panel-layout.json.
    public static string QuickPath() => Path.Combine(AppSettings.ConfigDirectory(), "panel-layout.quick.json");

    public static string DefaultPath() => Path.Combine(AppSettings.ConfigDirectory(), "panel-layout.json");

    public static PanelLayout Load() => Load(DefaultPath());

    public static PanelLayout Load(string path)
    {
        try
        {
            // A missing file is the normal first-run case, not an error.
            if (!File.Exists(path))
                return new PanelLayout();
            // Deserialize yields null for a file holding the JSON literal null, hence the
            // fallback.
            return JsonSerializer.Deserialize<PanelLayout>(File.ReadAllText(path), Options) ?? new PanelLayout();
        }
        catch (Exception e)
        {
            // A bad file is logged and ignored but left on disk until a Save to that path
            // overwrites it.
            Console.WriteLine($"[layout] ignoring {path}: {e.Message}");
            return new PanelLayout();
        }
    }

    public bool Save() => Save(DefaultPath());

    public bool Save(string path)
    {
        try
        {
            // Creates the config folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[layout] could not save: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// An unknown name gives null, and the lookup is case-sensitive.
    /// </summary>
    public PanelGeometry? For(string name) => Panels.TryGetValue(name, out var g) ? g : null;

    /// <summary>
    /// Replaces any existing entry for that name in memory only; nothing reaches disk until Save.
    /// </summary>
    public void Set(string name, PanelGeometry g) => Panels[name] = g;
}
