using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Obs
{
    /// <summary>
    /// The OBS Control panel's settings: where obs-websocket listens, what follows a recording,
    /// the YouTube stream key and the saved snapshots. Persisted at <see cref="StorePath"/>.
    /// </summary>
    public sealed class ObsPanelSettings
    {
        private static ObsPanelSettings? _instance;

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        /// <summary>obs-websocket's own defaults (OBS 28+: Tools → WebSocket Server Settings).</summary>
        public string ObsHost { get; set; } = "localhost";
        public int ObsPort { get; set; } = 4455;
        /// <summary>Empty when OBS's server has authentication off.</summary>
        public string ObsPassword { get; set; } = "";
        public bool ObsAutoConnect { get; set; } = true;
        /// <summary>The live program preview at the top of the panel.</summary>
        public bool ObsShowPreview { get; set; } = true;
        /// <summary>Open the finished recording's folder in the file manager.</summary>
        public bool ObsAfterRecordOpenExplorer { get; set; }
        /// <summary>Show the finished recording's folder in an open Files panel.</summary>
        public bool ObsAfterRecordOpenFilesPanel { get; set; } = true;
        public string? ObsYouTubeStreamKey { get; set; }
        public List<ObsStateSnapshot>? ObsSnapshots { get; set; }

        public static string StorePath => Path.Combine(AppSettings.ConfigDirectory(), "obs.json");

        /// <summary>
        /// Loaded lazily on first access and shared by every OBS panel and the webcam release.
        /// </summary>
        public static ObsPanelSettings Instance => _instance ??= Load();

        private static ObsPanelSettings Load()
        {
            try
            {
                if (File.Exists(StorePath))
                    return JsonSerializer.Deserialize<ObsPanelSettings>(File.ReadAllText(StorePath), Json)
                        ?? new ObsPanelSettings();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[obs] ignoring unreadable obs.json: {ex.Message}");
            }
            return new ObsPanelSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                string tmp = StorePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
                // The password and the stream key live here: only the owner may read the file.
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(tmp, StorePath, overwrite: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[obs] could not save: {ex.Message}");
            }
        }
    }
}
