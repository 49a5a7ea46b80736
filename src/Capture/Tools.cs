using System.Diagnostics;

namespace ZaldeDor.Capture;

/// <summary>
/// Outside programs the capture code hands work to: PATH lookups, the desktop's default app
/// (xdg-open), a named editor, and the file manager.
/// </summary>
public static class Tools
{
    /// <summary>True when exe is found in a PATH directory; an absolute path is checked as given.</summary>
    public static bool OnPath(string exe) => Layouts.LayoutToast.OnPath(exe);

    /// <summary>Hands a file, folder or URL to the desktop's default app; false when xdg-open cannot start.</summary>
    public static bool Open(string pathOrUrl) => Start("xdg-open", pathOrUrl);

    /// <summary>Starts exe with one argument, not waiting for it; false when it cannot start.</summary>
    public static bool Start(string exe, string arg)
    {
        try
        {
            // ArgumentList passes the argument whole, so spaces and quotes in a path need no escaping.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            return p != null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[capture] could not start {exe}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Opens the file's folder with the file selected, through the freedesktop FileManager1 D-Bus
    /// call that Nautilus, Nemo, Caja, Dolphin and Thunar answer. With no such file manager the
    /// folder is opened plainly.
    /// </summary>
    public static void OpenFolderAndSelectFile(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? path;
        // dbus-send waits for the reply, so it runs off the UI thread.
        Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo("dbus-send") { UseShellExecute = false, RedirectStandardError = true };
                foreach (var a in new[] { "--session", "--print-reply", "--dest=org.freedesktop.FileManager1",
                                          "/org/freedesktop/FileManager1", "org.freedesktop.FileManager1.ShowItems",
                                          "array:string:" + new Uri(Path.GetFullPath(path)).AbsoluteUri, "string:" })
                    psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                if (p != null && p.WaitForExit(5000) && p.ExitCode == 0) return;
            }
            catch { }
            Open(folder);
        });
    }
}
