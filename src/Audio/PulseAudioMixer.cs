/*
 * Reads and changes per-application and master playback volume by running the pactl client as a
 * short-lived child process and parsing its output. Every public call first passes through Probe,
 * which runs "pactl info" once and caches whether a sound server answered. Listings try pactl's
 * JSON output first through TryJson and fall back to parsing the plain text blocks with
 * TextBlocks; both paths produce the same averaged 0–1 volume, mute flag and property map. Setters
 * go through Fire, which only logs failures, so callers get no error back. The cached _available
 * and _jsonSupported flags are the only state shared between calls.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldeDor.Audio;

/// <summary>
/// Per-application playback volume through the sound server's command-line
/// client, <c>pactl</c> (PulseAudio and PipeWire both answer it).
///
/// The session list is read fresh on every call and the sink input <i>index</i>
/// is only an address — it is never stored between calls.
/// </summary>
public sealed class PulseAudioMixer : IAudioMixer
{
    // PA_VOLUME_NORM is 0x10000 — the scale "value" reports in JSON.
    private const int PaVolumeNorm = 0x10000;
    /// <summary>
    /// Upper bound for each pactl run; Run kills the process after this and returns exit code -1.
    /// </summary>
    private const int TimeoutMs = 3000;

    /// <summary>
    /// Tri-state cache: null means not yet probed, so the next IsAvailable or UnavailableReason
    /// call runs "pactl info" again.
    /// </summary>
    private bool? _available;
    /// <summary>
    /// Holds the last Probe's message; it is only rewritten when Probe actually runs.
    /// </summary>
    private string _reason = "";
    /// <summary>
    /// Null until the first JSON attempt; once false it stays false for this instance, and Reprobe
    /// does not clear it.
    /// </summary>
    private bool? _jsonSupported;

    /// <summary>
    /// Reading this property may start a pactl process on first use or after the cache was cleared.
    /// </summary>
    public bool IsAvailable
    {
        get { Probe(); return _available == true; }
    }

    /// <summary>Why the mixer is unavailable, multi-line.</summary>
    public string UnavailableReason
    {
        get { Probe(); return _reason; }
    }

    /// <summary>
    /// Only clears the availability cache; the old reason stays visible until the next read
    /// triggers Probe.
    /// </summary>
    public void Reprobe()
    {
        _available = null;
    }

    /// <summary>
    /// Missing and a non-zero exit are told apart so the user sees either an install hint or the
    /// server's own stderr text.
    /// </summary>
    private void Probe()
    {
        if (_available.HasValue) return;
        // A timeout also lands in the non-zero branch, because Run reports it as exit code -1 with
        // a message in StdErr.
        var r = Run("info");
        if (r.Missing)
        {
            _available = false;
            _reason = "The pactl command is not installed. Install "
                    + "pulseaudio-utils (PulseAudio or PipeWire) to use the "
                    + "Volume Mixer.";
            return;
        }
        if (r.ExitCode != 0)
        {
            _available = false;
            string detail = r.StdErr.Trim();
            _reason = "No sound server is running (PulseAudio or PipeWire)."
                    + (detail.Length > 0 ? "\n" + detail : "");
            return;
        }
        _available = true;
        _reason = "";
    }

    // ------------------------------ sessions ------------------------------

    // Numbers in a pactl listing are parsed with the invariant culture.
    private static readonly Regex PercentRx =
        new(@"(\d+)%", RegexOptions.Compiled);
    /// <summary>
    /// Matches a property line such as key = "value"; the greedy (.*) keeps inner quotes and takes
    /// the value up to the last quote on the line.
    /// </summary>
    private static readonly Regex PropRx =
        new(@"^\s*([\w.\-]+)\s*=\s*""(.*)""\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Returns an empty list, never null, when the server is unavailable or any step throws.
    /// </summary>
    public List<AudioSession> GetSessions()
    {
        var list = new List<AudioSession>();
        if (!IsAvailable) return list;

        try
        {
            // On success doc is non-null and must be disposed, which the using block does.
            if (TryJson("list sink-inputs", out JsonDocument? doc))
            {
                using (doc)
                {
                    foreach (JsonElement el in doc.RootElement.EnumerateArray())
                    {
                        var s = new AudioSession
                        {
                            Index = el.TryGetProperty("index", out var ix)
                                ? ix.GetInt32() : -1,
                            Muted = el.TryGetProperty("mute", out var m)
                                && m.ValueKind == JsonValueKind.True,
                            Volume = el.TryGetProperty("volume", out var v)
                                ? JsonVolume(v) : 1f,
                        };
                        // Entries without an index cannot be addressed by set-sink-input-volume,
                        // so they are dropped.
                        if (s.Index < 0) continue;
                        var props = el.TryGetProperty("properties", out var p)
                            ? JsonProps(p)
                            : new Dictionary<string, string>();
                        FillFromProps(s, props);
                        list.Add(s);
                    }
                }
                return list;
            }

            // Reached only when JSON is unsupported, failed or did not yield an array.
            Result r = Run("list sink-inputs");
            // Clearing the cache makes the next IsAvailable call probe the server again instead of
            // trusting a stale true.
            if (r.ExitCode != 0) { _available = null; return list; }
            foreach (PactlBlock b in TextBlocks(r.StdOut, "Sink Input #"))
            {
                var s = new AudioSession
                {
                    Index = b.Index,
                    Muted = b.Mute,
                    Volume = b.Volume,
                };
                FillFromProps(s, b.Props);
                list.Add(s);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[volume] listing sink inputs failed: "
                              + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// Sets IsSystemSounds, ProcessId and DisplayName on the session from the stream's properties.
    /// </summary>
    private static void FillFromProps(AudioSession s,
                                      Dictionary<string, string> props)
    {
        // A stream whose media.role is "event", in any letter case, is shown as system sounds
        // rather than as an application.
        s.IsSystemSounds = props.TryGetValue("media.role", out string? role)
            && string.Equals(role, "event", StringComparison.OrdinalIgnoreCase);
        if (props.TryGetValue("application.process.id", out string? pid)
            && int.TryParse(pid, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int p))
        {
            s.ProcessId = p;
        }
        // The process id is read first, so a system-sounds stream still carries its PID.
        if (s.IsSystemSounds)
        {
            s.DisplayName = "System Sounds";
            return;
        }
        string name = "";
        // Name sources are tried in order: application.name, then process binary, then media.name,
        // skipping empty values.
        if (props.TryGetValue("application.name", out string? an) && an.Length > 0)
            name = an;
        else if (props.TryGetValue("application.process.binary", out string? bin)
                 && bin.Length > 0)
            name = bin;
        else if (props.TryGetValue("media.name", out string? mn) && mn.Length > 0)
            name = mn;
        // Last resort keeps the name non-empty, e.g. "PID 4321" or "Stream #57", which the
        // capitalisation below relies on.
        if (name.Length == 0)
            name = s.ProcessId > 0 ? $"PID {s.ProcessId}"
                                   : $"Stream #{s.Index}";
        // Only the first character is upper-cased, e.g. "firefox" becomes "Firefox"; the rest is
        // left unchanged.
        s.DisplayName = char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// The index comes from an earlier GetSessions call; if that stream has ended, pactl fails and
    /// Fire only logs it.
    /// </summary>
    public void SetVolume(AudioSession session, float level)
    {
        // Percent clamps to 0–100, so this setter can never ask for amplification above 100%.
        Fire($"set-sink-input-volume {session.Index} {Percent(level)}%");
    }

    public void SetMute(AudioSession session, bool mute)
    {
        Fire($"set-sink-input-mute {session.Index} "
             + (mute ? "1" : "0"));
    }

    // -------------------------------- master --------------------------------

    public bool GetMaster(out float level, out bool muted)
    {
        level = 1f;
        muted = false;
        if (!IsAvailable) return false;
        try
        {
            // Resolved before listing so the matching sink can be picked out of the list.
            string sink = DefaultSinkName();
            if (TryJson("list sinks", out JsonDocument? doc))
            {
                using (doc)
                {
                    // Falls back to the first listed sink when the default name is empty or
                    // matches none.
                    JsonElement? chosen = null;
                    foreach (JsonElement el in doc.RootElement.EnumerateArray())
                    {
                        // Remembers the first element so there is always a candidate even if no
                        // name matches.
                        chosen ??= el;
                        // An empty default name skips matching entirely, leaving the first sink
                        // chosen.
                        if (sink.Length > 0
                            && el.TryGetProperty("name", out var nm)
                            && nm.GetString() == sink)
                        {
                            chosen = el;
                            break;
                        }
                    }
                    if (chosen == null) return false;
                    muted = chosen.Value.TryGetProperty("mute", out var m)
                        && m.ValueKind == JsonValueKind.True;
                    level = chosen.Value.TryGetProperty("volume", out var v)
                        ? JsonVolume(v) : 1f;
                    return true;
                }
            }

            // Same selection rule as the JSON branch, applied to parsed text blocks.
            Result r = Run("list sinks");
            // A failure clears the availability cache so the next call re-probes.
            if (r.ExitCode != 0) { _available = null; return false; }
            PactlBlock? chosenBlock = null;
            foreach (PactlBlock b in TextBlocks(r.StdOut, "Sink #"))
            {
                chosenBlock ??= b;
                if (sink.Length > 0 && b.Name == sink)
                {
                    chosenBlock = b;
                    break;
                }
            }
            if (chosenBlock == null) return false;
            muted = chosenBlock.Mute;
            level = chosenBlock.Volume;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[volume] reading the default sink failed: "
                              + ex.Message);
            return false;
        }
    }

    public void SetMaster(float level, bool? mute = null)
    {
        // Writes go to @DEFAULT_SINK@ and let the server resolve it, while GetMaster resolves the
        // name itself and may fall back to the first sink.
        Fire($"set-sink-volume @DEFAULT_SINK@ {Percent(level)}%");
        if (mute.HasValue)
            Fire($"set-sink-mute @DEFAULT_SINK@ {(mute.Value ? "1" : "0")}");
    }

    /// <summary>
    /// Returns the default sink's name, or "" when neither source reports one.
    /// </summary>
    private string DefaultSinkName()
    {
        // The dedicated query is tried first; the info listing is parsed only if it fails or
        // prints nothing.
        Result r = Run("get-default-sink");
        if (r.ExitCode == 0 && r.StdOut.Trim().Length > 0)
            return r.StdOut.Trim();
        // With LC_ALL=C set in Run, the "Default Sink:" label is the untranslated English one.
        r = Run("info");
        foreach (string line in r.StdOut.Split('\n'))
        {
            string t = line.Trim();
            if (t.StartsWith("Default Sink:", StringComparison.Ordinal))
                return t["Default Sink:".Length..].Trim();
        }
        return "";
    }

    // ------------------------------ machinery -----------------------------

    // True when JSON output can be used and has been verified against what
    // the server actually sends.
    private bool TryJson(string args, out JsonDocument? doc)
    {
        // Returns true only with a parsed document whose root is an array; the caller owns and
        // disposes it.
        doc = null;
        // Once JSON is known to fail, every later listing skips straight to the text path without
        // spawning a process.
        if (_jsonSupported == false) return false;
        Result r = Run("-f json " + args);
        // A missing executable is not blamed on JSON; it clears the availability cache instead.
        if (r.Missing) { _available = null; return false; }
        // Any non-zero exit, whatever its cause, switches this instance to plain listings for
        // good.
        if (r.ExitCode != 0) { _jsonSupported = false; return false; }
        try
        {
            doc = JsonDocument.Parse(r.StdOut);
            // A non-array root returns false without touching _jsonSupported, so the next call
            // tries JSON again.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                doc.Dispose();
                return false;
            }
            _jsonSupported = true;
            return true;
        }
        catch
        {
            // Output that is not valid JSON: fall back to the plain listing
            // for good.
            _jsonSupported = false;
            return false;
        }
    }

    /// <summary>
    /// Averages all channels to one 0–1 level, e.g. channels 45875 and 65536 give (0.70 + 1.0) / 2
    /// = 0.85.
    /// </summary>
    private static float JsonVolume(JsonElement volume)
    {
        // { "front-left": { "value": 45875, "value_percent": "70%", ... }, ... }
        double sum = 0;
        int n = 0;
        if (volume.ValueKind != JsonValueKind.Object) return 1f;
        foreach (JsonProperty ch in volume.EnumerateObject())
        {
            // Entries that are not channel objects are skipped so they do not count toward the
            // average.
            if (ch.Value.ValueKind != JsonValueKind.Object) continue;
            // The raw "value" is preferred; "value_percent" is used only when a channel has no
            // numeric value.
            if (ch.Value.TryGetProperty("value", out var val)
                && val.TryGetDouble(out double raw))
            {
                // Divides by the norm so 65536 maps to 1.0 and 32768 to 0.5.
                sum += raw / PaVolumeNorm;
                n++;
            }
            else if (ch.Value.TryGetProperty("value_percent", out var pct)
                     && TryPercent(pct.GetString(), out double f))
            {
                sum += f;
                n++;
            }
        }
        // Levels above 100% are reported as 1, and a volume with no readable channel reports full
        // volume.
        return n > 0 ? (float)Math.Clamp(sum / n, 0, 1) : 1f;
    }

    /// <summary>
    /// Flattens a JSON properties object into strings with ordinal key comparison.
    /// </summary>
    private static Dictionary<string, string> JsonProps(JsonElement props)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (props.ValueKind != JsonValueKind.Object) return d;
        foreach (JsonProperty pr in props.EnumerateObject())
        {
            // Non-string values keep their raw JSON text, so numbers and booleans still reach
            // FillFromProps.
            d[pr.Name] = pr.Value.ValueKind == JsonValueKind.String
                ? pr.Value.GetString() ?? ""
                : pr.Value.ToString();
        }
        return d;
    }

    /// <summary>
    /// Mutable holder for one parsed text block, with the same defaults as the JSON path.
    /// </summary>
    private sealed class PactlBlock
    {
        /// <summary>
        /// Stays 0 when the header's number does not parse, because TryParse writes 0 on failure.
        /// </summary>
        public int Index;
        public string Name = "";
        public bool Mute;
        /// <summary>
        /// Defaults to full volume when the block has no Volume line with a percentage.
        /// </summary>
        public float Volume = 1f;
        public Dictionary<string, string> Props =
            new(StringComparer.Ordinal);
    }

    // One listing is blocks keyed by "Sink Input #n" / "Sink #n", each
    // carrying "Key: value" lines and a "Properties:" section of quoted ones.
    private static IEnumerable<PactlBlock> TextBlocks(string text,
                                                     string header)
    {
        // Blocks are yielded lazily; a block is finished only when the next header or the end of
        // text arrives.
        PactlBlock? cur = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            // Header matching is case-sensitive and uses the untrimmed line, so indented text
            // never opens a block.
            if (line.StartsWith(header, StringComparison.Ordinal))
            {
                if (cur != null) yield return cur;
                cur = new PactlBlock();
                // Leading text such as "Sink Input #57" leaves "57" after the header is cut off.
                int.TryParse(line[header.Length..].Trim(),
                             NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out cur.Index);
                continue;
            }
            // Lines before the first header are ignored.
            if (cur == null) continue;
            string t = line.Trim();
            if (t.StartsWith("Name:", StringComparison.Ordinal))
            {
                cur.Name = t["Name:".Length..].Trim();
            }
            else if (t.StartsWith("Mute:", StringComparison.Ordinal))
            {
                // Only "yes", in any case, counts as muted; any other value means unmuted.
                cur.Mute = t["Mute:".Length..].Trim()
                    .Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            else if (t.StartsWith("Volume:", StringComparison.Ordinal))
            {
                // "Volume: front-left: 45875 / 70% / ... db" — average the
                // channels like the JSON path.
                double sum = 0;
                int n = 0;
                // Each "NN%" on the line is one channel, e.g. "70%" and "70%" average to 0.70.
                foreach (Match m in PercentRx.Matches(t))
                {
                    if (double.TryParse(m.Groups[1].Value,
                                        NumberStyles.Integer,
                                        CultureInfo.InvariantCulture,
                                        out double p))
                    {
                        sum += p / 100.0;
                        n++;
                    }
                }
                // Without any percentage the block keeps its default of 1.
                if (n > 0) cur.Volume = (float)Math.Clamp(sum / n, 0, 1);
            }
            else
            {
                // The untrimmed line is matched, because the pattern allows leading whitespace
                // itself.
                Match m = PropRx.Match(line);
                if (m.Success) cur.Props[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }
        // Emits the last block, which no following header closes.
        if (cur != null) yield return cur;
    }

    /// <summary>
    /// Turns the first "NN%" in a string into a fraction, e.g. "70%" gives 0.70; null or empty
    /// returns false.
    /// </summary>
    private static bool TryPercent(string? s, out double fraction)
    {
        fraction = 0;
        if (string.IsNullOrEmpty(s)) return false;
        Match m = PercentRx.Match(s);
        if (!m.Success
            || !double.TryParse(m.Groups[1].Value, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out double p))
            return false;
        fraction = p / 100.0;
        return true;
    }

    /// <summary>
    /// Clamps to 0–1, then rounds to an integer percent with midpoint-to-even rounding, so 0.704
    /// gives 70 and 0.125 gives 12.
    /// </summary>
    private static int Percent(float level) =>
        (int)Math.Round(Math.Clamp(level, 0, 1) * 100f);

    /// <summary>
    /// Outcome of one pactl run; ExitCode is -1 whenever the process could not run or did not
    /// finish.
    /// </summary>
    private readonly struct Result
    {
        public readonly bool Missing;     // the pactl executable is absent
        public readonly int ExitCode;
        public readonly string StdOut;
        public readonly string StdErr;

        public Result(bool missing, int code, string o, string e)
        {
            Missing = missing;
            ExitCode = code;
            StdOut = o;
            StdErr = e;
        }
    }

    /// <summary>
    /// Never throws: every failure is folded into a Result.
    /// </summary>
    private static Result Run(string args)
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
                StandardErrorEncoding = Encoding.UTF8,
            };
            // The plain listing is parsed by its English labels, so pactl is kept from translating
            // them.
            psi.Environment["LC_ALL"] = "C";
            // A null process is treated like a missing executable.
            using var p = Process.Start(psi);
            if (p == null)
                return new Result(true, -1, "", "");
            // Both streams are read concurrently before waiting, so a full output pipe cannot
            // block pactl until the timeout.
            Task<string> o = p.StandardOutput.ReadToEndAsync();
            Task<string> e = p.StandardError.ReadToEndAsync();
            // On timeout the result has empty output and Missing false, so callers treat it as a
            // server failure.
            if (!p.WaitForExit(TimeoutMs))
            {
                // Kill errors are swallowed, since the process may have exited between the wait
                // and the kill.
                try { p.Kill(entireProcessTree: true); } catch { }
                return new Result(false, -1, "", "pactl did not answer within " +
                                  TimeoutMs / 1000 + " seconds");
            }
            return new Result(false, p.ExitCode, o.GetAwaiter().GetResult(),
                              e.GetAwaiter().GetResult());
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Failure to start the executable is reported as missing, which Probe turns into the
            // install hint.
            return new Result(true, -1, "", "pactl not found");
        }
        catch (Exception ex)
        {
            return new Result(false, -1, "", ex.Message);
        }
    }

    /// <summary>
    /// Runs a setter command and only logs failures to the console; callers get no result.
    /// </summary>
    private static void Fire(string args)
    {
        Result r = Run(args);
        if (r.Missing || r.ExitCode != 0)
            Console.WriteLine("[volume] pactl " + args + ": "
                              + r.StdErr.Trim());
    }
}
