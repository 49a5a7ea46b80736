using System;
using System.IO;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Capture;

/// <summary>
/// Capture settings persisted to capture.json in the application's config directory.
///
/// Save format: System.Text.Json with WriteIndented=true. If the file is missing or
/// unparseable no exception propagates and defaults are used instead.
/// </summary>
public sealed class CaptureSettings
{
    private static CaptureSettings? _instance;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // ---- Capture-time options ----

    /// <summary>Absolute folder for image captures. Empty -> default Pictures folder.</summary>
    public string CaptureImageOutputDirectory { get; set; } = "";

    /// <summary>Absolute folder for video captures. Empty -> default Videos folder.</summary>
    public string CaptureVideoOutputDirectory { get; set; } = "";

    public bool HasPromptedCaptureVideoOutputFolder { get; set; } = false;

    // Per-output-type post-capture action.
    public bool CaptureImageOpenFolder { get; set; } = false;
    public bool CaptureImageOpenFile { get; set; } = false;
    public bool CaptureVideoOpenFolder { get; set; } = false;
    public bool CaptureVideoOpenFile { get; set; } = false;
    public bool CaptureOpenInEditor { get; set; }
    public string CaptureEditorPath { get; set; } = "";

    /// <summary>Mouse-pointer compositing toggle.</summary>
    public bool CaptureRecordMousePointer { get; set; } = true;

    /// <summary>Pre-capture wait in seconds.</summary>
    public int CaptureStartDelaySeconds { get; set; } = 0;

    /// <summary>Video frame-rate target.</summary>
    public int CaptureVideoFps { get; set; } = 30;

    /// <summary>Video scale percentage.</summary>
    public int CaptureVideoScalePercent { get; set; }

    /// <summary>Video quality tier (0..3).</summary>
    public int CaptureVideoQualityTier { get; set; } = 0;

    /// <summary>Video output format (0..1).</summary>
    public int CaptureVideoFormat { get; set; } = 0;

    /// <summary>Auto-open video editor after save.</summary>
    public bool CaptureVideoOpenInEditor { get; set; } = false;

    /// <summary>Absolute path of an external video editor.</summary>
    public string CaptureVideoEditorPath { get; set; } = "";

    /// <summary>
    /// Video audio-capture source (0..3). Default 1.
    /// </summary>
    public int CaptureVideoAudioSource { get; set; } = 1;

    /// <summary>
    /// Video audio-capture sample rate. Default 48000.
    /// </summary>
    public int CaptureVideoAudioSampleRate { get; set; } = 48000;

    /// <summary>
    /// Video audio-capture bitrate in kbit/s. Default 128.
    /// </summary>
    public int CaptureVideoAudioBitrateKbps { get; set; } = 128;

    // ---- Recording consent ----

    public bool RecordingMicConsentGranted { get; set; }
    public DateTime? RecordingMicConsentGrantedUtc { get; set; }
    public bool RecordingSystemAudioConsentGranted { get; set; }
    public DateTime? RecordingSystemAudioConsentGrantedUtc { get; set; }

    public static string DefaultPath() => Path.Combine(AppSettings.ConfigDirectory(), "capture.json");

    /// <summary>
    /// Load runs on first access only. Later changes to capture.json on disk are not re-read
    /// through Instance.
    /// </summary>
    public static CaptureSettings Instance => _instance ??= Load();

    public static CaptureSettings Load()
    {
        try
        {
            var path = DefaultPath();
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // Fields missing from the JSON keep their property initialisers, so older files
                // pick up new defaults.
                var loaded = JsonSerializer.Deserialize<CaptureSettings>(json, JsonOptions);
                // A literal "null" document deserialises to null and falls through to defaults.
                // Clamping applies only to loaded values, because the defaults are already in
                // range.
                if (loaded is not null) return loaded.Clamped();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[capture] capture.json unreadable, using defaults: {ex.Message}");
        }
        return new CaptureSettings();
    }

    public void Save()
    {
        try
        {
            var path = DefaultPath();
            // The config directory may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The JSON goes to a temp file and is then moved over capture.json, so a crash
            // mid-write leaves the previous file whole. A failure is only logged and the in-memory
            // settings stay as they are.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[capture] could not save capture.json: {ex.Message}");
        }
    }

    /// <summary>
    /// The clamp bounds are 0..60 s of delay, 5..60 fps, quality tier 0..3, format 0..1 and audio
    /// source 0..3. Scale, sample rate, bitrate and the paths are not range-checked.
    /// </summary>
    private CaptureSettings Clamped()
    {
        CaptureStartDelaySeconds = Math.Clamp(CaptureStartDelaySeconds, 0, 60);
        CaptureVideoFps = Math.Clamp(CaptureVideoFps, 5, 60);
        CaptureVideoQualityTier = Math.Clamp(CaptureVideoQualityTier, 0, 3);
        CaptureVideoFormat = Math.Clamp(CaptureVideoFormat, 0, 1);
        CaptureVideoAudioSource = Math.Clamp(CaptureVideoAudioSource, 0, 3);
        return this;
    }

    // ---- Default-folder probe ----

    /// <summary>
    /// The user's Pictures folder, or ~/Pictures if it cannot be resolved.
    /// </summary>
    public static string DefaultCaptureImageFolder()
        => Special(Environment.SpecialFolder.MyPictures, "Pictures");

    /// <summary>
    /// The user's Videos folder, or ~/Videos if it cannot be resolved.
    /// </summary>
    public static string DefaultCaptureVideoFolder()
        => Special(Environment.SpecialFolder.MyVideos, "Videos");

    private static string Special(Environment.SpecialFolder f, string fallbackName)
    {
        try
        {
            var s = Environment.GetFolderPath(f);
            // GetFolderPath can return an empty string when the folder has no mapping on this
            // platform. In that case the path falls back to the named folder under the profile.
            if (!string.IsNullOrWhiteSpace(s)) return s;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallbackName);
    }

    /// <summary>
    /// A whitespace-only setting counts as unset.
    /// </summary>
    public string ImageFolder()
        => !string.IsNullOrWhiteSpace(CaptureImageOutputDirectory) ? CaptureImageOutputDirectory : DefaultCaptureImageFolder();

    public string VideoFolder()
        => !string.IsNullOrWhiteSpace(CaptureVideoOutputDirectory) ? CaptureVideoOutputDirectory : DefaultCaptureVideoFolder();
}
