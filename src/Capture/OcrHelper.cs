using System.Diagnostics;

namespace ZaldeDor.Capture;

/// <summary>Capture Text: the tesseract OCR engine, run locally on a grabbed frame.</summary>
public static class OcrHelper
{
    public static bool EngineAvailable => Tools.OnPath("tesseract");

    /// <summary>The text in the frame: null when tesseract has no language installed, "" when it finds none.</summary>
    public static async Task<string?> RecognizeAsync(RawFrame frame)
    {
        // The first line of --list-langs is a heading; "osd" only detects script and orientation.
        var langs = (await RunAsync(null, "--list-langs")).Split('\n').Skip(1)
            .Select(l => l.Trim()).Where(l => l.Length > 0 && l != "osd").ToList();
        if (langs.Count == 0) return null;
        // The picture goes in on stdin as a PNG, so no temp file is left behind.
        var text = await RunAsync(PngWriter.Encode(frame), "stdin", "stdout", "-l", string.Join("+", langs));
        // tesseract ends a page with a form feed.
        return text.Replace("\f", "").Trim();
    }

    private static async Task<string> RunAsync(byte[]? input, params string[] args)
    {
        var psi = new ProcessStartInfo("tesseract")
        {
            UseShellExecute = false, RedirectStandardInput = input != null, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        if (input != null)
        {
            await p.StandardInput.BaseStream.WriteAsync(input);
            p.StandardInput.Close();
        }
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new IOException("tesseract: " + (await errors).Trim());
        return await output;
    }
}
