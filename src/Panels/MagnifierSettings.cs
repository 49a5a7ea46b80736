/*
 * Holds the magnifier's zoom, scaling and center values as one lazily loaded shared instance, read
 * from a JSON file in the configuration directory and written back by Save. Load returns defaults
 * when the file is absent, unreadable or holds null, and Save writes a temporary file that it then
 * moves over the store path.
 */
using System;
using System.IO;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels
{
    /// <summary>
    /// Magnifier settings persisted as <c>magnifier.json</c> in the application's
    /// configuration directory.
    /// </summary>
    public sealed class MagnifierSettings
    {
        public double MagnifierZoomLevel { get; set; } = 2.0;
        public bool MagnifierSmoothScaling { get; set; } = true;

        public double MagnifierCenterX { get; set; }
        public double MagnifierCenterY { get; set; }
        public bool MagnifierCenterInitialized { get; set; }

        public MagnifierSettings() { }

        public static string StorePath => Path.Combine(AppSettings.ConfigDirectory(), "magnifier.json");

        private static MagnifierSettings _instance;
        /// <summary>
        /// The first access reads the file, and later accesses return that same object.
        /// </summary>
        public static MagnifierSettings Instance => _instance ??= Load();

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        private static MagnifierSettings Load()
        {
            try
            {
                if (File.Exists(StorePath))
                {
                    // Properties missing from the JSON keep their initializer values, for example
                    // a zoom of 2.0.
                    var loaded = JsonSerializer.Deserialize<MagnifierSettings>(File.ReadAllText(StorePath), Json);
                    return loaded ?? new MagnifierSettings();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[magnifier] ignoring unreadable magnifier.json: {e.Message}");
            }
            return new MagnifierSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                var tmp = StorePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
                // Because the JSON goes to the .tmp file first, a failed write leaves the existing
                // magnifier.json as it was.
                File.Move(tmp, StorePath, overwrite: true);
            }
            catch (Exception e)
            {
                // Failures are only logged, so callers get no sign that saving failed.
                Console.WriteLine($"[magnifier] could not save: {e.Message}");
            }
        }
    }
}
