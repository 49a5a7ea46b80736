/*
 * Supplies two display strings at run time: the assembly's version, and the host's distribution
 * name from the os-release files.
 */
using System;
using System.IO;
using System.Linq;

namespace ZaldeDor.Info;

public static class HelpInfo
{
    public static string Version
    {
        get
        {
            var a = typeof(HelpInfo).Assembly;
            var informational = a.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
            // Uses the informational version, then the assembly version, and an empty string when
            // neither exists.
            string v = informational ?? a.GetName().Version?.ToString() ?? "";
            // Build metadata after a plus is cut off, so "1.2.3+abc" becomes "1.2.3".
            int plus = v.IndexOf('+');
            return plus > 0 ? v[..plus] : v;
        }
    }

    public static string Distribution()
    {
        try
        {
            // The first PRETTY_NAME line found wins; read errors fall through to "unknown".
            foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
                if (File.Exists(path))
                    foreach (string line in File.ReadLines(path))
                        if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                            return line[12..].Trim().Trim('"');
        }
        catch { }
        return "unknown";
    }
}
