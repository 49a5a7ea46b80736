/*
 * Lists and changes Linux audio devices and per-application streams by running the pactl command
 * and parsing its text output. Get and Streams run a list command, cut the output into blocks with
 * Blocks, and map each block to an AudioEndpoint or AudioStream. The setters build pactl command
 * lines and ignore the results, except SetDefault, which stops if switching the default fails. A
 * true render flag selects sinks and sink inputs, and false selects sources and source outputs.
 * Each call starts a new pactl process through Run.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ZaldeDor.Audio;

namespace ZaldeDor.Tools;

internal sealed class AudioEndpoint
{
    /// <summary>
    /// This is pactl's numeric index from the block header. Streams point to their device through
    /// AudioStream.DeviceIndex, which holds this number.
    /// </summary>
    public int Index;
    /// <summary>
    /// The pactl device name, which the set commands use to address the device. Name holds the
    /// description shown to people, or this name when there is no description.
    /// </summary>
    public string Id = "";
    public string Name = "";
    public bool IsDefault;
    /// <summary>
    /// A level as a fraction where 1 means 100%. Parsed values are clamped to the range 0 to 1.5.
    /// </summary>
    public float Volume = 1f;
    public bool Muted;
}

internal sealed class AudioStream
{
    public int Index;
    /// <summary>
    /// The index of the sink or source the stream uses, read from its Sink: or Source: line. It is
    /// -1 when that line is missing.
    /// </summary>
    public int DeviceIndex;
    public string ProcessName = "";
    public float Volume = 1f;
    public bool Muted;
}

/// <summary>Output-device and per-application stream control over <c>pactl</c>.</summary>
internal static class PactlDevices
{
    private static readonly ZaldeDor.Audio.PulseAudioMixer Probe = new();

    public static bool IsAvailable
    {
        get
        {
            // pactl comes and goes (audio stack restarts); re-probe each time.
            Probe.Reprobe();
            return Probe.IsAvailable;
        }
    }

    public static string UnavailableReason => Probe.UnavailableReason;
    private static readonly Regex PercentRx = new(@"(\d+)%", RegexOptions.Compiled);
    /// <summary>
    /// Matches indented key = "value" property lines and captures the key and the value without its
    /// quotes.
    /// </summary>
    private static readonly Regex PropRx = new(@"^\s*([\w.\-]+)\s*=\s*""(.*)""\s*$", RegexOptions.Compiled);

    public static List<AudioEndpoint> Get(bool render)
    {
        var list = new List<AudioEndpoint>();
        var (code, text) = Run(render ? "list sinks" : "list sources");
        if (code != 0) return list;
        var defaultName = DefaultName(render);
        foreach (var b in Blocks(text, render ? "Sink #" : "Source #"))
        {
            if (!render && (b.Props.GetValueOrDefault("device.class") == "monitor" || b.Name.EndsWith(".monitor", StringComparison.Ordinal)))
                continue; // "Monitor of …" devices aren't microphones.
            list.Add(new AudioEndpoint
            {
                Index = b.Index,
                Id = b.Name,
                Name = b.Description.Length > 0 ? b.Description : b.Name,
                IsDefault = b.Name == defaultName,
                Volume = b.Volume,
                Muted = b.Mute,
            });
        }
        return list;
    }

    public static bool SetDefault(bool render, string id)
    {
        var (code, _) = Run((render ? "set-default-sink " : "set-default-source ") + Quote(id));
        if (code != 0) return false;
        // Move the streams already playing/recording to the new default.
        foreach (var s in Streams(render))
            Run((render ? "move-sink-input " : "move-source-output ") + s.Index + " " + Quote(id));
        return true;
    }

    public static void SetDeviceVolume(bool render, string id, float level, bool mute)
    {
        // Percent turns 0.654 into 65, so the command becomes, for example, set-sink-volume "id"
        // 65%. Mute is sent as 1 or 0.
        Run((render ? "set-sink-volume " : "set-source-volume ") + Quote(id) + " " + Percent(level) + "%");
        Run((render ? "set-sink-mute " : "set-source-mute ") + Quote(id) + " " + (mute ? 1 : 0));
    }

    public static List<AudioStream> Streams(bool render)
    {
        var list = new List<AudioStream>();
        var (code, text) = Run(render ? "list sink-inputs" : "list source-outputs");
        if (code != 0) return list;
        foreach (var b in Blocks(text, render ? "Sink Input #" : "Source Output #"))
        {
            // The process binary name is preferred over the application name. A stream with the
            // event media role is renamed System Sounds whatever its names, and a stream left with
            // no name is dropped.
            var name = b.Props.GetValueOrDefault("application.process.binary")
                       ?? b.Props.GetValueOrDefault("application.name") ?? "";
            if (b.Props.GetValueOrDefault("media.role") == "event") name = "System Sounds";
            if (name.Length == 0) continue;
            list.Add(new AudioStream
            {
                Index = b.Index,
                DeviceIndex = b.Owner,
                ProcessName = name,
                Volume = b.Volume,
                Muted = b.Mute,
            });
        }
        return list;
    }

    public static void SetStream(bool render, int index, float level, bool mute)
    {
        Run((render ? "set-sink-input-volume " : "set-source-output-volume ") + index + " " + Percent(level) + "%");
        Run((render ? "set-sink-input-mute " : "set-source-output-mute ") + index + " " + (mute ? 1 : 0));
    }

    private static string DefaultName(bool render)
    {
        var (code, text) = Run(render ? "get-default-sink" : "get-default-source");
        // get-default-sink prints only the name. If it fails or prints nothing, the Default Sink:
        // or Default Source: line of pactl info is used instead, and an empty string is returned
        // when neither provides one.
        if (code == 0 && text.Trim().Length > 0) return text.Trim();
        (code, text) = Run("info");
        var prefix = render ? "Default Sink:" : "Default Source:";
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith(prefix, StringComparison.Ordinal)) return t[prefix.Length..].Trim();
        }
        return "";
    }

    /// <summary>Root-level object blocks: lines that start with the header, with their indented properties.</summary>
    private static IEnumerable<Block> Blocks(string text, string header)
    {
        Block? current = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A header line such as "Sink #3" yields the previous block and then starts a new
            // block with Index 3. If the number doesn't parse, TryParse leaves Index at 0.
            if (line.StartsWith(header, StringComparison.Ordinal))
            {
                if (current is not null) yield return current;
                current = new Block();
                int.TryParse(line[header.Length..].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out current.Index);
                continue;
            }
            // Lines before the first header belong to no block and are ignored.
            if (current is null) continue;
            var t = line.Trim();
            if (t.StartsWith("Name:", StringComparison.Ordinal)) current.Name = t[5..].Trim();
            else if (t.StartsWith("Description:", StringComparison.Ordinal)) current.Description = t[12..].Trim();
            else if (t.StartsWith("Mute:", StringComparison.Ordinal)) current.Mute = t[5..].Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);
            else if (t.StartsWith("Sink:", StringComparison.Ordinal) || t.StartsWith("Source:", StringComparison.Ordinal))
                int.TryParse(t[(t.IndexOf(':') + 1)..].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out current.Owner);
            else if (t.StartsWith("Volume:", StringComparison.Ordinal))
            {
                // Stereo endpoints report "front-left: 65536 / 100% / 0.00 dB, front-right: …" — average the per-channel levels.
                double sum = 0;
                int n = 0;
                // Each N% is one channel's level. For example, 100% and 50% give (1.0 + 0.5) / 2 =
                // 0.75. With no percentages the default of 1 is kept.
                foreach (Match m in PercentRx.Matches(t))
                    if (double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p)) { sum += p / 100.0; n++; }
                if (n > 0) current.Volume = (float)Math.Clamp(sum / n, 0, 1.5);
            }
            else
            {
                // Any other line is tried as a key = "value" property against the untrimmed line.
                // A later duplicate of a key overwrites the earlier value.
                var m = PropRx.Match(line);
                if (m.Success) current.Props[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }
        // The last block has no header after it, so it is yielded once the loop ends.
        if (current is not null) yield return current;
    }

    private sealed class Block
    {
        public int Index;
        public string Name = "";
        public string Description = "";
        public int Owner = -1;
        public float Volume = 1f;
        public bool Mute;
        public Dictionary<string, string> Props = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Levels are clamped before conversion. For example, 1.8 becomes 150, -0.2 becomes 0 and 0.654
    /// rounds to 65.
    /// </summary>
    private static int Percent(float level) => (int)Math.Round(Math.Clamp(level, 0f, 1.5f) * 100f);

    /// <summary>
    /// Wraps the value in double quotes for the argument string and removes any double quotes
    /// inside it.
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";

    private static (int Code, string Output) Run(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("pactl", args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Force the "C" locale so percentages parse identically on every machine.
            psi.Environment["LC_ALL"] = "C";
            using var p = Process.Start(psi);
            // A failed start, a timeout and any exception all produce exit code -1 with empty
            // output. Callers treat every nonzero code as no data.
            if (p is null) return (-1, "");
            // Standard error is read alongside standard output so that neither pipe can fill and
            // block pactl while the code waits for it to exit.
            var outTask = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // After 3 seconds the whole process tree is killed and the call returns failure.
            if (!p.WaitForExit(3000)) { try { p.Kill(true); } catch { } return (-1, ""); }
            return (p.ExitCode, outTask.GetAwaiter().GetResult());
        }
        catch
        {
            return (-1, "");
        }
    }
}
