using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZaldeDor.Panels;

/// <summary>
/// One XDG .desktop file's [Desktop Entry] group: the fields the panels show and the Exec line
/// they launch.
/// </summary>
public sealed class DesktopEntry
{
    public string Name { get; private init; } = "";
    public string Comment { get; private init; } = "";
    public string IconName { get; private init; } = "";
    public string SourcePath { get; private init; } = "";
    public bool Terminal { get; private init; }

    private string _exec = "";
    private bool _noDisplay, _hidden;

    /// <summary>
    /// Every application entry in $XDG_DATA_HOME/applications and each $XDG_DATA_DIRS
    /// applications folder. The same desktop file id in an earlier folder hides the later ones,
    /// so a user's own copy wins; NoDisplay and Hidden entries are left out.
    /// </summary>
    public static IEnumerable<DesktopEntry> LoadAll()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in ApplicationDirs())
        {
            if (!Directory.Exists(dir)) continue;
            IEnumerable<string> files;
            try { files = Directory.GetFiles(dir, "*.desktop", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal); }
            catch { continue; }
            foreach (var file in files)
            {
                // The desktop file id is the path below applications/ with '/' turned into '-'.
                if (!seen.Add(Path.GetRelativePath(dir, file).Replace('/', '-'))) continue;
                var e = TryParse(file);
                if (e is not null && !e._noDisplay && !e._hidden) yield return e;
            }
        }
    }

    private static IEnumerable<string> ApplicationDirs()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        yield return Path.Combine(string.IsNullOrEmpty(dataHome) ? Path.Combine(home, ".local", "share") : dataHome, "applications");
        string? dataDirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        foreach (var d in (string.IsNullOrEmpty(dataDirs) ? "/usr/local/share:/usr/share" : dataDirs)
                     .Split(':', StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(d, "applications");
    }

    /// <summary>The entry, or null when the file is unreadable, has no [Desktop Entry] group,
    /// is not of Type Application or has no Name.</summary>
    public static DesktopEntry? TryParse(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch { return null; }

        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        bool inGroup = false, sawGroup = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                // Only the main group counts; actions and other groups follow it.
                inGroup = line == "[Desktop Entry]";
                sawGroup |= inGroup;
                continue;
            }
            int eq = line.IndexOf('=');
            if (!inGroup || eq <= 0) continue;
            // Localised keys (Name[de]=...) are skipped; the plain key is used.
            keys.TryAdd(line[..eq].TrimEnd(), Unescape(line[(eq + 1)..].TrimStart()));
        }
        if (!sawGroup || keys.GetValueOrDefault("Type", "Application") != "Application") return null;
        if (!keys.TryGetValue("Name", out var name) || string.IsNullOrWhiteSpace(name)) return null;

        return new DesktopEntry
        {
            Name = name,
            Comment = keys.GetValueOrDefault("Comment", ""),
            IconName = keys.GetValueOrDefault("Icon", ""),
            SourcePath = path,
            Terminal = keys.GetValueOrDefault("Terminal") == "true",
            _exec = keys.GetValueOrDefault("Exec", ""),
            _noDisplay = keys.GetValueOrDefault("NoDisplay") == "true",
            _hidden = keys.GetValueOrDefault("Hidden") == "true",
        };
    }

    /// <summary>The string-value escapes of the spec: \s \n \t \r and \\.</summary>
    private static string Unescape(string v)
    {
        var sb = new StringBuilder(v.Length);
        for (int i = 0; i < v.Length; i++)
        {
            // Any other backslash is kept, so Exec's own quoting (\" \$ \`) reaches Tokenise.
            if (v[i] == '\\' && i + 1 < v.Length && v[i + 1] is 's' or 'n' or 't' or 'r' or '\\')
                sb.Append(v[++i] switch { 's' => ' ', 'n' => '\n', 't' => '\t', 'r' => '\r', _ => '\\' });
            else
                sb.Append(v[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The Exec line run with no files: the file and URL field codes are dropped, %i, %c and %k
    /// become the icon, the name and this file, and %% a single percent sign.
    /// </summary>
    public string ExecCommand()
    {
        var sb = new StringBuilder(_exec.Length);
        for (int i = 0; i < _exec.Length; i++)
        {
            if (_exec[i] != '%' || i + 1 == _exec.Length) { sb.Append(_exec[i]); continue; }
            switch (_exec[++i])
            {
                case '%': sb.Append('%'); break;
                case 'i': if (IconName.Length > 0) sb.Append("--icon ").Append(Quote(IconName)); break;
                case 'c': sb.Append(Quote(Name)); break;
                case 'k': sb.Append(Quote(SourcePath)); break;
                // %f %F %u %U and the deprecated codes expand to nothing without files.
            }
        }
        return sb.ToString().Trim();
    }

    private static string Quote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\"";

    /// <summary>
    /// Splits an Exec line into program and arguments as the spec quotes them: whitespace
    /// separates, double quotes group, and inside quotes a backslash escapes " ` $ and \.
    /// </summary>
    public static List<string> Tokenise(string exec)
    {
        var argv = new List<string>();
        var cur = new StringBuilder();
        bool inQuotes = false, any = false;
        for (int i = 0; i < exec.Length; i++)
        {
            char c = exec[i];
            if (inQuotes)
            {
                if (c == '"') inQuotes = false;
                else if (c == '\\' && i + 1 < exec.Length && exec[i + 1] is '"' or '`' or '$' or '\\') cur.Append(exec[++i]);
                else cur.Append(c);
            }
            else if (c == '"') { inQuotes = true; any = true; }
            else if (char.IsWhiteSpace(c))
            {
                if (any || cur.Length > 0) argv.Add(cur.ToString());
                cur.Clear();
                any = false;
            }
            else cur.Append(c);
        }
        if (any || cur.Length > 0) argv.Add(cur.ToString());
        return argv;
    }
}
