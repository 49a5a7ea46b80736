using System.Diagnostics;
using System.Text;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Switches the desktop's own notifications off while CymeRex records, so their toasts
/// do not end up in the recording. The desktop's Do Not Disturb switch is set for the
/// duration of the capture and the value it had before is put back afterwards.
/// </summary>
public static class DoNotDisturb
{
    /// <summary>Whether a Do Not Disturb switch was found for this desktop.</summary>
    public static bool IsSupported => Detect() != Backend.None;
    public static string BackendName => Detect().ToString();

    /// <summary>Last state we switched away from; null between switches.</summary>
    private static string? _saved;
    private static int _depth;

    /// <summary>Capture began. Each call increments the depth; only the first switches. A desktop that refuses the switch only costs a log line.</summary>
    public static void BeginCapture()
    {
        // With the setting off, the depth never moves and EndCapture returns at depth 0, so Begin
        // and End stay balanced.
        if (!Settings.AppSettings.Current.DisableWinNotificationsDuringCapture) return;
        lock (_gate)
        {
            // Post-increment: only the call that moves the depth from 0 to 1 switches
            // notifications off; nested captures just count.
            if (_depth++ > 0) return;
            try { Disable(); }
            catch (Exception e) { Console.WriteLine("[dnd] could not switch notifications off: " + e.Message); }
        }
    }
    /// <summary>Capture ended. Only the last one restores - same refcount as BeginCapture. A no-op when nothing was switched in the first place.</summary>
    public static void EndCapture()
    {
        lock (_gate)
        {
            // An End without a matching Begin, or after the setting was off, must not push the
            // depth below zero.
            if (_depth == 0) return;
            if (--_depth > 0) return;
            try { Restore(); }
            catch (Exception e) { Console.WriteLine("[dnd] could not restore notifications: " + e.Message); }
        }
    }

    /// <summary>Detected once and kept for the session: probing on every call would cost a process each time.</summary>
    private static Backend Detect()
    {
        if (_backend is { } b) return b;
        var desktop = (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").ToUpperInvariant();
        var chosen = Backend.None;
        var haveGsettings = Capture.Tools.OnPath("gsettings");
        // Every probe confirms the schema answers, not just that the desktop is named: GNOME without the notification keys must fall through to something that works.
        if (desktop.Contains("CINNAMON") && haveGsettings
            && Run("gsettings", ["get", "org.cinnamon.desktop.notifications", "display-notifications"]).ok) chosen = Backend.Cinnamon;
        else if (desktop.Contains("MATE") && haveGsettings
            && Run("gsettings", ["get", "org.mate.NotificationDaemon", "do-not-disturb"]).ok) chosen = Backend.Mate;
        else if (desktop.Contains("XFCE") && Capture.Tools.OnPath("xfconf-query")) chosen = Backend.Xfce;
        else if (!desktop.Contains("KDE") && (desktop.Contains("GNOME") || desktop.Contains("UNITY") || desktop.Contains("BUDGIE") || desktop.Contains("POP") || desktop.Length == 0)
            && haveGsettings && Run("gsettings", ["get", "org.gnome.desktop.notifications", "show-banners"]).ok) chosen = Backend.Gnome;
        else if (Capture.Tools.OnPath("dunstctl") && Run("dunstctl", ["is-paused"]).ok) chosen = Backend.Dunst;
        _backend = chosen;
        Console.WriteLine($"[dnd] Do Not Disturb switch: {chosen}");
        return chosen;
    }

    /// <summary>Turn the backend's switch to its quiet position and remember the value it had; try/catch is the caller's (BeginCapture).</summary>
    private static void Disable()
    {
        switch (Detect())
        {
            case Backend.Gnome:
                // gsettings prints the value in its own syntax, for example "true", and Restore
                // passes that text straight back to set.
                _saved = Run("gsettings", ["get", "org.gnome.desktop.notifications", "show-banners"]).stdout.Trim();
                Run("gsettings", ["set", "org.gnome.desktop.notifications", "show-banners", "false"]);
                break;
            case Backend.Cinnamon:
                _saved = Run("gsettings", ["get", "org.cinnamon.desktop.notifications", "display-notifications"]).stdout.Trim();
                Run("gsettings", ["set", "org.cinnamon.desktop.notifications", "display-notifications", "false"]);
                break;
            case Backend.Mate:
                _saved = Run("gsettings", ["get", "org.mate.NotificationDaemon", "do-not-disturb"]).stdout.Trim();
                Run("gsettings", ["set", "org.mate.NotificationDaemon", "do-not-disturb", "true"]);
                break;
            case Backend.Xfce:
                var got = Run("xfconf-query", ["-c", "xfce4-notifyd", "-p", "/do-not-disturb"]);
                // When the property is missing, the quiet value is written with -n (create), so
                // "false" is saved to put things back.
                _saved = got.ok ? got.stdout.Trim() : "false";
                Run("xfconf-query", ["-c", "xfce4-notifyd", "-p", "/do-not-disturb", "-n", "-t", "bool", "-s", "true"]);
                break;
            case Backend.Dunst:
                _saved = Run("dunstctl", ["is-paused"]).stdout.Trim();
                Run("dunstctl", ["set-paused", "true"]);
                break;
        }
    }

    /// <summary>Put back the value Disable remembered; nothing happens when none was saved. try/catch is the caller's (EndCapture).</summary>
    private static void Restore()
    {
        var value = _saved;
        // Cleared before the switch, so a second Restore, or an exception below, can never reapply
        // an old value.
        _saved = null;
        // An empty saved value, such as a failed read in Disable, leaves the switch as it is
        // rather than writing a blank value.
        if (string.IsNullOrEmpty(value)) return;
        switch (Detect())
        {
            case Backend.Gnome:
                Run("gsettings", ["set", "org.gnome.desktop.notifications", "show-banners", value]);
                break;
            case Backend.Cinnamon:
                Run("gsettings", ["set", "org.cinnamon.desktop.notifications", "display-notifications", value]);
                break;
            case Backend.Mate:
                Run("gsettings", ["set", "org.mate.NotificationDaemon", "do-not-disturb", value]);
                break;
            case Backend.Xfce:
                Run("xfconf-query", ["-c", "xfce4-notifyd", "-p", "/do-not-disturb", "-n", "-t", "bool", "-s", value]);
                break;
            case Backend.Dunst:
                Run("dunstctl", ["set-paused", value]);
                break;
        }
    }

    /// <summary>Runs a tool and returns whether it exited with 0 plus its output; a missing tool, any failure or a 3 s timeout reads as (false, "").</summary>
    private static (bool ok, string stdout) Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return (false, "");
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();   // some tools complain here even on success; unread buffers can deadlock
            if (!p.WaitForExit(3000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "");
            }
            return (p.ExitCode == 0, output.GetAwaiter().GetResult());
        }
        catch { return (false, ""); }
    }

    private enum Backend
    {
        None, Gnome, Cinnamon, Mate, Xfce, Dunst
    }

    /// <summary>Guards the refcount and the switch, so interleaved begin/end calls switch and restore exactly once.</summary>
    private static readonly object _gate = new();
    /// <summary>null only until the first probe; after that the same backend for the session.</summary>
    private static Backend? _backend;
}
