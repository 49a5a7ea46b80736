using System;
using System.IO;
using System.Threading.Tasks;
using ZaldeDor.Capture;
using ZaldeDor.Net;

namespace ZaldeDor.Info;

/// <summary>
/// Opens CymeRex's manuals in the default PDF program.
///
/// The PDFs are looked for in a "Manuals" folder beside the program, beside the program itself,
/// and in the system documentation folders. <c>xdg-open</c> then hands the PDF to
/// whatever opens PDFs here.
/// </summary>
public static class ManualHelper
{
    public const string UserManualFileName = "CymeRex User Manual.pdf";
    public const string ManualFileName = "CymeRex Keyboard and Mouse Manual.pdf";
    public const string MenusManualFileName = "CymeRex Menus Manual.pdf";
    public const string SettingsManualFileName = "CymeRex Settings Manual.pdf";

    /// <summary>The user manual.</summary>
    public static string GetUserManualPdfPath() => Find(UserManualFileName);

    /// <summary>The keyboard and mouse manual.</summary>
    public static string GetManualPdfPath() => Find(ManualFileName);

    /// <summary>The menus manual.</summary>
    public static string GetMenusManualPdfPath() => Find(MenusManualFileName);

    /// <summary>The settings manual.</summary>
    public static string GetSettingsManualPdfPath() => Find(SettingsManualFileName);

    static string Find(string name)
    {
        var dirs = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Manuals"),
            AppContext.BaseDirectory,
            "/usr/share/doc/cymerex",
            "/usr/local/share/doc/cymerex",
        };
        foreach (var dir in dirs)
        {
            var path = Path.Combine(dir, name);
            if (File.Exists(path))
                return path;
        }

        // Not found anywhere - the expected path, so the message can name it.
        return Path.Combine(AppContext.BaseDirectory, "Manuals", name);
    }

    /// <summary>
    /// Shows the reason when a manual cannot be opened, rather than failing without a word, and
    /// says what to do by hand when xdg-open is missing.
    /// </summary>
    public static async Task TryOpenAsync(string pdfPath)
    {
        if (!File.Exists(pdfPath))
        {
            await NetworkDialogs.MessageAsync("CymeRex", "The manual could not be found:\n\n" + pdfPath);
            return;
        }

        if (!Capture.Tools.OnPath("xdg-open"))
        {
            await NetworkDialogs.MessageAsync("CymeRex",
                "Opening the manual needs xdg-open, which is not installed. "
                + "Install the \"xdg-utils\" package, or open this file yourself:\n\n" + pdfPath);
            return;
        }

        if (!Capture.Tools.Open(pdfPath))
        {
            await NetworkDialogs.MessageAsync("CymeRex", "The manual could not be opened:\n\n" + pdfPath);
            return;
        }

        Console.WriteLine("[help] opened manual " + Path.GetFileName(pdfPath));
    }

    /// <summary>
    /// Opens a manual without waiting for it.
    /// </summary>
    public static void Open(string pdfPath)
    {
        // Fire and forget - the dialog itself is awaited.
        _ = TryOpenAsync(pdfPath);
    }
}
