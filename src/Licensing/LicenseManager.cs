using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZaldeDor.Settings;

namespace ZaldeDor.Licensing;

/// <summary>
/// The one place that answers "licensed?" and "in the demo?". An activation is stored only when
/// the licence server answers "ok", and the demo record only when the server grants one. Both are
/// plain files in the config folder that anyone can write, so a stored one counts only while a
/// licence server is configured, and the start's verify drops both unless that server answers "ok".
/// </summary>
public static class LicenseManager
{
    private const string LicenceFile = "licence.json";
    private const string DemoFile = "demo.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new();

    // Loaded once and then served from memory: FeatureTier asks on every panel add.
    private static bool _loaded;
    private static Activation? _activation;
    private static DemoRecord? _demo;

    // Demo hours count running time only: from the first use of this class to each PersistProgress.
    private static long _mark = Stopwatch.GetTimestamp();
    private static bool _finished;

    private sealed class Activation
    {
        public string Key { get; set; } = "";
        public string? LicensedTo { get; set; }
        public string? EditionLabel { get; set; }
    }

    private sealed class DemoRecord
    {
        public double GrantedHours { get; set; }
        public double HoursUsed { get; set; }
        // The one-time post-expiry preview of a new update, as granted by the server.
        public DateTime? PreviewEndsUtc { get; set; }
    }

    // The server's answer; only the server can put a demo grant in it.
    private sealed class Answer : LicenseResponse
    {
        public DemoRecord? Demo { get; set; }
    }

    public static bool IsLicensed() { Load(); return _activation != null; }

    public static bool IsTrialActive() { Load(); return _demo is { } d && d.HoursUsed < d.GrantedHours; }

    public static double TrialHoursRemaining() { Load(); return _demo is { } d ? Math.Max(0, d.GrantedHours - d.HoursUsed) : 0; }

    public static bool IsInPostExpiryPreviewWindow() => !IsTrialActive() && PreviewWindowHoursRemaining() > 0;

    public static double PreviewWindowHoursRemaining()
    {
        Load();
        return _demo?.PreviewEndsUtc is { } end ? Math.Max(0, (end - DateTime.UtcNow).TotalHours) : 0;
    }

    /// <summary>"12 days 5 hours", "3 hours": whole hours, rounded down.</summary>
    public static string FormatDaysHours(double hours)
    {
        int h = (int)Math.Max(0, Math.Floor(hours)), d = h / 24;
        h %= 24;
        string hs = $"{h} hour{(h == 1 ? "" : "s")}";
        return d > 0 ? $"{d} day{(d == 1 ? "" : "s")} {hs}" : hs;
    }

    /// <summary>Adds the hours run since the last call to the demo record, when there is one.
    /// After the final call of a run nothing more is counted.</summary>
    public static void PersistProgress(bool final)
    {
        lock (Gate)
        {
            if (_finished) return;
            long now = Stopwatch.GetTimestamp();
            double ran = Stopwatch.GetElapsedTime(_mark, now).TotalHours;
            _mark = now;
            _finished = final;
            Load();
            // Re-read from disk so a grant written since the first load is the one that counts.
            var demo = Read<DemoRecord>(DemoFile);
            _demo = demo;
            if (demo == null) return;
            demo.HoursUsed += ran;
            Write(DemoFile, demo);
        }
    }

    /// <summary>Re-checks a stored activation or demo record; unless the server answers "ok", both are
    /// dropped and <paramref name="onRefused"/> gets the server's message, or says it could not be reached.</summary>
    public static async Task BackgroundVerifyAsync(Action<string> onRefused)
    {
        if (Server() is not { } server) return;
        var act = Read<Activation>(LicenceFile);
        if (act == null && Read<DemoRecord>(DemoFile) == null) return;
        var answer = await PostAsync(server, "verify", act?.Key ?? "");
        if (answer?.Success == true) return;
        Drop(demoToo: true);
        onRefused((answer ?? Unreachable()).Message);
    }

    public static async Task<LicenseResponse> ActivateAsync(string key)
    {
        if (Server() is not { } server) return NoServer();
        var answer = await PostAsync(server, "activate", key);
        if (answer == null) return Unreachable();
        if (answer.Success)
        {
            lock (Gate)
            {
                _activation = new Activation { Key = key, LicensedTo = answer.LicensedTo, EditionLabel = answer.EditionLabel };
                _loaded = true;
                Write(LicenceFile, _activation);
            }
            SetHolder(answer.LicensedTo, answer.EditionLabel);
        }
        return answer;
    }

    public static async Task<LicenseResponse> DeactivateAsync()
    {
        if (Server() is not { } server) return NoServer();
        Load();
        var answer = await PostAsync(server, "deactivate", _activation?.Key ?? "");
        if (answer == null) return Unreachable();
        if (answer.Success) Drop();
        return answer;
    }

    private static string? Server()
    {
        var s = Environment.GetEnvironmentVariable("CYMEREX_LICENCE_SERVER")?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static LicenseResponse NoServer() => new() { Status = "unconfigured", Message = "no licence server is configured" };

    private static LicenseResponse Unreachable() => new() { Status = "unreachable", Message = "The licence server did not answer. Check the connection and try again." };

    /// <summary>The server's answer, or null when none came (no connection, or not JSON).</summary>
    private static async Task<Answer?> PostAsync(string server, string verb, string key)
    {
        Answer? answer;
        try
        {
            using var resp = await Http.PostAsJsonAsync($"{server}/{verb}", new { key, machineId = MachineId() }, Json);
            answer = await resp.Content.ReadFromJsonAsync<Answer>(Json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[licence] {verb}: {ex.Message}");
            return null;
        }
        if (answer?.Demo is { } demo)
            lock (Gate) { _demo = demo; Write(DemoFile, demo); }
        return answer;
    }

    // Identifies this machine to the seat count; /etc/machine-id is stable across reboots.
    private static string MachineId()
    {
        try { return File.ReadAllText("/etc/machine-id").Trim(); }
        catch { return Environment.MachineName; }
    }

    private static void Drop(bool demoToo = false)
    {
        lock (Gate)
        {
            _activation = null;
            try { File.Delete(Path.Combine(AppSettings.ConfigDirectory(), LicenceFile)); } catch { }
            if (demoToo)
            {
                _demo = null;
                try { File.Delete(Path.Combine(AppSettings.ConfigDirectory(), DemoFile)); } catch { }
            }
        }
        SetHolder(null, null);
    }

    private static void SetHolder(string? email, string? edition)
    {
        try
        {
            var s = AppSettings.Current;
            s.LicenseHolderEmail = email ?? "";
            s.LicenseEditionLabel = edition ?? "";
            s.Save();
        }
        catch (Exception ex) { Console.WriteLine("[licence] settings: " + ex.Message); }
    }

    private static void Load()
    {
        if (_loaded) return;
        lock (Gate)
        {
            if (_loaded) return;
            _activation = Read<Activation>(LicenceFile);
            _demo = Read<DemoRecord>(DemoFile);
            _loaded = true;
        }
    }

    // A missing or unreadable file reads as absent: the reads must never throw. With no licence
    // server configured every record reads as absent, since none could vouch for it.
    private static T? Read<T>(string name) where T : class
    {
        if (Server() == null) return null;
        try
        {
            var path = Path.Combine(AppSettings.ConfigDirectory(), name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }
        catch { return null; }
    }

    // Write-then-rename, so a crash never leaves half a record.
    private static void Write<T>(string name, T value)
    {
        try
        {
            var dir = AppSettings.ConfigDirectory();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) { Console.WriteLine($"[licence] {name}: {ex.Message}"); }
    }
}
