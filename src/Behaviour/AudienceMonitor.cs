using System.Diagnostics;
using System.Text;
using Avalonia.Threading;
using ZaldeDor.Settings;
using ZaldeDor.Tools;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Fans everything the user hears out to a chosen second output so an audience can hear
/// it too. On Linux this is one sound-server module:
///   pactl load-module module-loopback source=&lt;sink being listened to&gt;.monitor sink=&lt;chosen&gt;
/// Every module we load carries the Marker, so before loading a new one we unload any
/// marked loopback the sound server still knows about, then load exactly one.
/// While it runs, the default sink is checked every 5 s and the loopback is rebuilt
/// when the sink being listened to has moved.
/// </summary>
public static class AudienceMonitor
{
    private const string Marker = "CymeRex-Audience-Monitor";

    private static DispatcherTimer? _follow;   // watches the default sink while a loopback is running

    /// <summary>"off" | "on (all apps)" | "failed: …". Tray wording; never persisted, never consulted by logic.</summary>
    public static string Status { get; private set; } = "off";

    public static bool IsSupported => Capture.Tools.OnPath("pactl") && PactlDevices.IsAvailable;

    private static int _module = -1;
    private static string _deviceId = "";
    private static string _sourceSink = "";

    static AudienceMonitor()
    {
        AppSettings.Changed += name =>
        {
            if (name is nameof(AppSettings.AudienceMonitorEnabled)
                     or nameof(AppSettings.AudienceMonitorDeviceId) or "*")
                Apply(AppSettings.Current);
        };
        // Without this an orderly exit leaves the loopback running into the audience device.
        // A killed process leaves its module behind for ClearStale to find by the Marker on the next run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    /// <summary>
    /// Re-read settings: tear the loopback down when off, leave it alone when it already
    /// runs to the chosen device from the current default sink, otherwise rebuild it.
    /// </summary>
    public static void Apply(AppSettings s)
    {
        var wanted = s.AudienceMonitorEnabled && !string.IsNullOrEmpty(s.AudienceMonitorDeviceId);
        if (!wanted)
        {
            Stop();
            return;
        }

        // Rebuilding only when the module, the device or the listened-to sink differs keeps
        // repeated settings events from cutting the audio with an unload and reload each time.
        if (_module >= 0 && _deviceId == s.AudienceMonitorDeviceId && _sourceSink == DefaultSink())
            return;

        Stop();             // stale module, other device, or a default sink that moved
        try { Start(s.AudienceMonitorDeviceId); }
        catch (Exception e)
        {
            Status = "failed: " + e.Message;
            Console.WriteLine("[audience] " + Status);
        }
    }

    private static void Start(string deviceId)
    {
        if (!IsSupported)
            throw new InvalidOperationException("no PulseAudio or PipeWire sound server (pactl is in pulseaudio-utils)");
        ClearStale();                   // a module left behind by an earlier run carries the Marker
        // _deviceId is recorded before the load is tried, so after a failed load Apply still
        // rebuilds, because _module stays -1.
        _deviceId = deviceId;

        var source = DefaultSink();

        if (source.Length == 0)
            throw new InvalidOperationException("could not find the output you are listening to");
        if (deviceId == source)
            throw new InvalidOperationException("the chosen device is the one you are already listening to - pick the room speakers");

        // Both ends of the loopback are pinned with the *_dont_move flags, and each stream is
        // tagged media.name=Marker; ClearStale matches that tag on a later run to find the module.
        var r = Pactl("load-module", "module-loopback",
            "source=" + source + ".monitor", "sink=" + deviceId,
            "latency_msec=100", "source_dont_move=true", "sink_dont_move=true",
            "sink_input_properties=media.name=" + Marker,
            "source_output_properties=media.name=" + Marker);
        // pactl prints the new module index on success; output that is not an integer counts as a
        // failure, so _module is reset to -1 and the loopback is treated as not loaded.
        if (!r.ok || !int.TryParse(r.stdout.Trim(), out _module))
        {
            _module = -1;
            throw new InvalidOperationException("the sound server refused the loopback (is the chosen output device still connected?)");
        }
        _sourceSink = source;
        Status = "on (all apps)";
        Console.WriteLine($"[audience] started: {source}.monitor -> {deviceId} (module {_module})");
        // The timer is created once and reused; removing Follow before adding it keeps repeated
        // Starts from attaching the handler twice.
        _follow ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _follow.Tick -= Follow;
        _follow.Tick += Follow;
        _follow.Start();
    }

    /// <summary>Rebuilds the loopback when the sink being listened to is no longer the default one.</summary>
    private static void Follow(object? sender, EventArgs e)
    {
        if (_module < 0)
        {
            _follow?.Stop();
            return;
        }
        // A sink change rebuilds through Apply, so the current settings decide again whether the
        // loopback should run at all.
        if (DefaultSink() != _sourceSink)
            Apply(AppSettings.Current);
    }

    public static void Stop()
    {
        _follow?.Stop();
        if (_module >= 0)
        {
            // The unload result is ignored, and the state below is reset whether or not pactl
            // succeeded.
            Pactl("unload-module", _module.ToString());
            Console.WriteLine($"[audience] stopped (module {_module})");
        }
        _module = -1;
        _sourceSink = "";
        Status = "off";
    }

    /// <summary>Unloads every loopback module carrying the Marker.</summary>
    private static void ClearStale()
    {
        var list = Pactl("list", "short", "modules");
        if (!list.ok) return;
        foreach (var line in list.stdout.Split('\n'))
        {
            if (line.Contains("module-loopback", StringComparison.Ordinal) && line.Contains(Marker, StringComparison.Ordinal))
            {
                // Lines from "list short modules" start with the module index, and only a numeric
                // first field is unloaded.
                var id = line.Split('\t', ' ').FirstOrDefault();
                if (id != null && int.TryParse(id, out _))
                    Pactl("unload-module", id);
            }
        }
    }

    /// <summary>The sink currently being listened to; "" when the sound server does not say.</summary>
    private static string DefaultSink()
    {
        var r = Pactl("get-default-sink");
        if (r.ok && r.stdout.Trim().Length > 0)
            return r.stdout.Trim();
        // Fallback when get-default-sink fails or prints nothing: parse the "Default Sink:" line
        // of pactl info, which the C locale keeps in English.
        r = Pactl("info");
        foreach (var raw in r.stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("Default Sink:", StringComparison.Ordinal))
                return line.Substring("Default Sink:".Length).Trim();
        }
        return "";
    }

    /// <summary>Runs pactl with the C locale; any failure or a 3 s timeout reads as (false, "").</summary>
    private static (bool ok, string stdout) Pactl(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("pactl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Forcing the C locale keeps pactl output in English, so the text matches in
            // ClearStale and DefaultSink hold under any user language.
            psi.Environment["LC_ALL"] = "C";
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return (false, "");
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();   // unread buffers can deadlock
            if (!p.WaitForExit(3000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "");
            }
            return (p.ExitCode == 0, output.GetAwaiter().GetResult());
        }
        catch { return (false, ""); }
    }
}
