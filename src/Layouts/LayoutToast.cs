using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ZaldeDor.Layouts;

/// <summary>
/// One-line feedback after a layout action: logged to the console and, when
/// notify-send is on the PATH, shown as a desktop notification. Best-effort;
/// never throws.
/// </summary>
public static class LayoutToast
{
    /// <summary>
    /// Null until the first Show; the PATH lookup then runs once and its result is reused for the
    /// life of the process.
    /// </summary>
    static bool? _haveNotifySend;

    public static void Show(string title, string text, int timeoutMs = 3000)
    {
        Console.WriteLine($"[layouts] {title}: {text}");
        try
        {
            // Everything after the console line is best-effort; any failure to find or launch
            // notify-send is swallowed.
            _haveNotifySend ??= OnPath("notify-send");
            if (_haveNotifySend != true) return;
            var psi = new ProcessStartInfo("notify-send")
            {
                UseShellExecute = false
            };
            // Arguments go through ArgumentList, so title and text reach notify-send as single
            // arguments without shell quoting.
            psi.ArgumentList.Add("-a");
            psi.ArgumentList.Add("CymeRex");
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add(timeoutMs.ToString());
            psi.ArgumentList.Add(title);
            psi.ArgumentList.Add(text);
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }

    internal static bool OnPath(string exe)
    {
        // Without a PATH variable, only the two standard binary directories are searched.
        string path = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
        return path.Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(d => { try { return File.Exists(Path.Combine(d, exe)); } catch { return false; } });
    }
}
