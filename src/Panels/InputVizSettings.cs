/*
 * Loads the Input Viz display options from a JSON file in the config directory on first access to
 * Instance, then caches them for the process. Save writes them back through a temporary file. Read
 * or write errors are logged to the console, and defaults are used or the save is skipped.
 */
using System;
using System.IO;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>
/// Persisted settings for the Input Viz panel. The file lives next to the
/// other app settings in the configuration directory.
/// </summary>
public sealed class InputVizSettings
{
    private static InputVizSettings? _instance;

    /// <summary>
    /// System.Text.Json needs this parameterless constructor to build instances during Deserialize.
    /// </summary>
    public InputVizSettings()
    {
    }

    public static string StorePath =>
        Path.Combine(AppSettings.ConfigDirectory(), "inputviz.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The ??= runs Load only on the first access, so later changes to the file are not picked up.
    /// </summary>
    public static InputVizSettings Instance => _instance ??= Load();

    private static InputVizSettings Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                // A file holding the JSON literal null deserializes to null, so ?? falls back to
                // defaults. Properties missing from the file keep their initializer values.
                return JsonSerializer.Deserialize<InputVizSettings>(
                    File.ReadAllText(StorePath), Json) ?? new InputVizSettings();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[inputviz] ignoring unreadable inputviz.json: {ex.Message}");
        }

        return new InputVizSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous settings file as it was.
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[inputviz] could not save: {ex.Message}");
        }
    }

    public bool InputVizShowMouse { get; set; } = true;
    public bool InputVizShowKeyboard { get; set; } = true;
    public double InputVizScale { get; set; } = 1.0;
    public double InputVizOpacity { get; set; } = 1.0;
    public double InputVizBgOpacity { get; set; } = 0.5;
}
