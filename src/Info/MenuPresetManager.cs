using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

/// <summary>
/// One named arrangement of the Floater menu. The property names are the AppSettings ones, so a
/// preset written by any CymeRex edition that keeps these four settings reads here.
/// </summary>
public sealed class MenuPreset
{
    public string Name { get; set; } = "";
    public int MenuOrderMode { get; set; }
    public List<string> MenuHidden { get; set; } = new();
    public Dictionary<string, List<string>> MenuCustomOrder { get; set; } = new();
    public Dictionary<string, string> MenuMoves { get; set; } = new();
}

/// <summary>The saved menu presets, kept in menu-presets.json in <see cref="AppSettings.ConfigDirectory"/>.</summary>
public static class MenuPresetManager
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static string FilePath => Path.Combine(AppSettings.ConfigDirectory(), "menu-presets.json");

    /// <summary>Empty when no preset was saved yet or the file cannot be read.</summary>
    public static List<MenuPreset> Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<MenuPreset>>(File.ReadAllText(FilePath), Json) ?? new() : new();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[menus] menu-presets.json not read: " + ex.Message);
            return new();
        }
    }

    public static void Save(List<MenuPreset> presets) => File.WriteAllText(FilePath, JsonSerializer.Serialize(presets, Json));

    public static MenuPreset FromSettings(string name, AppSettings s) => Copy(new MenuPreset
    {
        Name = name,
        MenuOrderMode = s.MenuOrderMode,
        MenuHidden = s.MenuHidden,
        MenuCustomOrder = s.MenuCustomOrder,
        MenuMoves = s.MenuMoves,
    });

    public static void ApplyToSettings(MenuPreset preset, AppSettings s)
    {
        var p = Copy(preset);
        s.MenuOrderMode = p.MenuOrderMode;
        s.MenuHidden = p.MenuHidden;
        s.MenuCustomOrder = p.MenuCustomOrder;
        s.MenuMoves = p.MenuMoves;
    }

    /// <summary>Throws when the file cannot be written.</summary>
    public static void Export(MenuPreset preset, string path) => File.WriteAllText(path, JsonSerializer.Serialize(preset, Json));

    /// <summary>Null when the file cannot be read or holds no preset.</summary>
    public static MenuPreset? Import(string path)
    {
        try { return JsonSerializer.Deserialize<MenuPreset>(File.ReadAllText(path), Json); }
        catch (Exception ex)
        {
            Console.WriteLine($"[menus] {path} is no menu preset: {ex.Message}");
            return null;
        }
    }

    /// <summary>Through JSON, so a preset and the settings never share a list.</summary>
    private static MenuPreset Copy(MenuPreset p) => JsonSerializer.Deserialize<MenuPreset>(JsonSerializer.Serialize(p, Json), Json)!;
}
