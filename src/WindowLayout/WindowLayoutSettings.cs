/*
 * Holds one window-layout option, read lazily from indented JSON in the config directory the first
 * time Instance is used. Load falls back to defaults when the file is missing, holds JSON null, or
 * fails to read or parse. Save writes through a temporary file and logs failures instead of
 * throwing.
 */
using System.Text.Json;

namespace ZaldeDor.WindowLayout;

/// <summary>
/// User-chosen window-layout behaviour.
/// Persisted to window-layout.json in the config directory.
/// </summary>
public sealed class WindowLayoutSettings
{
    private static WindowLayoutSettings? _instance;

    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    public bool GridSpanAllMonitors { get; set; }

    public static string StorePath =>
        Path.Combine(ZaldeDor.Settings.AppSettings.ConfigDirectory(),
                     "window-layout.json");

    /// <summary>
    /// Later reads return the same object, so changes made through its setter are what Save writes.
    /// </summary>
    public static WindowLayoutSettings Instance => _instance ??= Load();

    private static WindowLayoutSettings Load()
    {
        try
        {
            // A file containing JSON null deserializes to null, hence the fallback to a new
            // instance.
            if (File.Exists(StorePath))
                return JsonSerializer.Deserialize<WindowLayoutSettings>(
                           File.ReadAllText(StorePath), Json) ?? new();
        }
        catch (Exception ex)
        {
            // A corrupt file must never kill the app — fall back to defaults.
            Console.WriteLine($"[layout] ignoring unreadable window-layout.json: {ex.Message}");
        }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // Writing a sibling .tmp file and moving it over the store keeps a half-written file
            // from replacing the existing settings.
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[layout] could not save: {ex.Message}");
        }
    }
}
