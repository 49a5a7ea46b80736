using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Capture;

/// <summary>
/// Persisted state for the webcam capture source, kept in its own
/// webcam.json in the config directory.
///
/// The consent flag gates every camera open. It defaults to false but, once
/// granted and saved, survives relaunch.
/// </summary>
public sealed class WebcamSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static WebcamSettings? _instance;

    /// <summary>The operator has consented to this install opening the camera.</summary>
    public bool WebcamConsentGranted { get; set; }

    public DateTime? WebcamConsentGrantedUtc { get; set; }

    /// <summary>Selected device node, e.g. /dev/video0. Empty = first available.</summary>
    public string WebcamDeviceId { get; set; } = "";

    /// <summary>Display-only mirror.</summary>
    public bool WebcamMirror { get; set; }

    public bool WebcamRecordAudio { get; set; }

    /// <summary>Whether the preview's settings template is expanded.</summary>
    public bool WebcamShowSettings { get; set; }

    /// <summary>Last-used v4l2 control values as {name -> value}.</summary>
    public Dictionary<string, string> WebcamControls { get; set; } = new();

    public static string DefaultPath() => Path.Combine(AppSettings.ConfigDirectory(), "webcam.json");

    /// <summary>The shared instance, loaded from disk on first use. A missing or
    /// unreadable file yields an all-defaults instance, never a failure.</summary>
    public static WebcamSettings Instance => _instance ??= Load();

    private static WebcamSettings Load()
    {
        try
        {
            var path = DefaultPath();
            if (File.Exists(path))
            {
                // Deserialize returns null for a file holding the JSON literal null; that falls
                // through to defaults.
                var loaded = JsonSerializer.Deserialize<WebcamSettings>(File.ReadAllText(path), JsonOptions);
                if (loaded != null)
                {
                    // A file with "WebcamControls": null would otherwise leave the dictionary null
                    // for callers that index it.
                    loaded.WebcamControls ??= new Dictionary<string, string>();
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and swallowed; the next Save then overwrites the
            // bad file with current values.
            Console.WriteLine("[webcam] webcam.json unreadable, using defaults: " + ex.Message);
        }
        return new WebcamSettings();
    }

    public void Save()
    {
        try
        {
            var path = DefaultPath();
            // The config directory may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write-then-rename: a crash mid-write never leaves a truncated file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            // Overwrite is required because the target normally exists after the first save.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, so in-memory changes such as consent last only for
            // this run.
            Console.WriteLine("[webcam] could not save webcam.json: " + ex.Message);
        }
    }
}
