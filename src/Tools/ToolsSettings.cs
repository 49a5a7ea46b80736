/*
 * Holds the tools' saved settings as one JSON document: snap zone layout, ruler appearance, text
 * snippets and mixer profiles. Current loads the file on first access and keeps that instance for
 * the rest of the process. Callers change its properties and then call Save, which writes the
 * whole object back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeDor.Tools;

/// <summary>The tools' own settings, kept in tools.json next to the app settings.</summary>
public sealed class ToolsSettings
{
    private static ToolsSettings? _current;

    /// <summary>
    /// No property is ever ignored, so every setting, defaults included, is written on each save.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// An index into SnapZoneLayouts.Names, set from the Tools menu; it is 0 when absent from the
    /// file.
    /// </summary>
    public int SnapZoneLayout { get; set; }
    public int RulerXorMode { get; set; }
    public double RulerPpiOverride { get; set; }

    /// <summary>
    /// Lists start empty rather than null. Deserializing keeps initializer values for keys missing
    /// from the file, so an older file still yields empty lists.
    /// </summary>
    public List<TextSnippet> TextSnippets { get; set; } = new();
    public List<MixerProfile> MixerProfiles { get; set; } = new();

    public string RulerCrosshairColor { get; set; } = "#FF3B3B";
    public string RulerTickColor { get; set; } = "#FFD02E";
    public string RulerLabelColor { get; set; } = "#FFFFFF";
    public double RulerFontSize { get; set; } = 13;
    /// <summary>Empty means the default UI font.</summary>
    public string RulerFontFamily { get; set; } = "";
    public double RulerOpacity { get; set; } = 1;
    public bool RulerShowGraduations { get; set; } = true;
    public bool RulerShowTickLabels { get; set; } = true;
    public int RulerTickSpacing { get; set; } = 50;
    public double RulerUiScale { get; set; } = 1;
    public string RulerUnitSystem { get; set; } = "Pixels";

    public static string FilePath()
        => Path.Combine(ZaldeDor.Settings.AppSettings.ConfigDirectory(), "tools.json");

    /// <summary>
    /// Loaded lazily and cached. Even a failed or missing load caches a fresh default instance, so
    /// the file is not read again.
    /// </summary>
    public static ToolsSettings Current => _current ??= Load();

    private static ToolsSettings Load()
    {
        try
        {
            var path = FilePath();
            // A missing file, a JSON null, or any read or parse error all give defaults; an error
            // is only logged.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<ToolsSettings>(File.ReadAllText(path), Json) ?? new ToolsSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[tools] tools.json unreadable, starting fresh: " + ex.Message);
        }
        return new ToolsSettings();
    }

    /// <summary>Writes atomically; a failed save leaves the previous file intact.</summary>
    public void Save()
    {
        try
        {
            var path = FilePath();
            // Creates the config directory first, because it may not exist yet at the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // Writes a sibling .tmp file, then moves it over the real file with overwrite. A crash
            // mid-write therefore leaves the old tools.json rather than a truncated one.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers get no signal that the save did not
            // happen.
            Console.WriteLine("[tools] saving tools.json failed: " + ex.Message);
        }
    }
}
