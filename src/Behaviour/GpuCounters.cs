using System.Diagnostics;
using System.Globalization;

namespace ZaldeDor.Behaviour;

/// <summary>
/// GPU load and VRAM, from the first source found:
///   amd    — gpu_busy_percent and mem_info_vram_* in the amdgpu driver's sysfs:
///            plain file reads, percent as the hardware itself counts it.
///   nvidia — a persistent `nvidia-smi --query-gpu ... -lms 1000`: its init cost lands
///            once at first use, not once per second.
///   intel  — gt busy has no plain-file counter, but GPU *idle* residency does
///            (rc6_residency_ms or gtidle/idle_residency_ms, milliseconds, via i915 or
///            xe depending on the part), so busy is estimated from how much of
///            each interval the GT spent idle; VRAM is none (iGPU, shared RAM).
/// </summary>
public static class GpuCounters
{
    public static double Percent { get; private set; } = -1;
    public static double MemUsedBytes { get; private set; } = -1;
    public static ulong MemTotalBytes { get; private set; }

    public static bool IsAvailable { get { Start(); return _source != Source.None; } }

    public static bool VramAvailable
    {
        get { Start(); return _source is Source.Nvidia or Source.Amd; }
    }

    public static string SourceName => _source switch
    {
        Source.Nvidia => "NVIDIA (nvidia-smi)",
        Source.Amd => "AMD (amdgpu sysfs)",
        Source.Intel => "Intel (RC6 residency estimate)",
        _ => "none"
    };

    private enum Source { None, Nvidia, Amd, Intel }

    private static Source _source = Source.None;
    private static bool _started;
    private static readonly object _gate = new();
    private static Timer? _timer;
    private static Process? _smi;
    private static readonly Dictionary<int, (double util, double used, double total)> _nv = [];
    // per-gt rc6 residency counter files: (value ms, sample tick)
    private static readonly Dictionary<string, (long ms, long tick)> _rc6 = [];

    public static void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            // The order is AMD sysfs, then nvidia-smi, then Intel residency, and the first source
            // found is kept for the process. _started stops a second probe even when none was
            // found.
            if (AmdCards().Any()) _source = Source.Amd;
            else if (Capture.Tools.OnPath("nvidia-smi") && StartSmi()) _source = Source.Nvidia;
            else if (IntelResidencyFiles().Any()) _source = Source.Intel;
            Console.WriteLine("[gpu] counters: " + SourceName);
            if (_source is Source.Amd or Source.Intel)
                _timer = new Timer(_ => Sample(), null, 500, 1000);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
        }
    }

    public static void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            try { if (_smi is { HasExited: false }) _smi.Kill(entireProcessTree: true); } catch { }
            _smi = null;
        }
    }

    private static bool StartSmi()
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in new[] { "--query-gpu=index,utilization.gpu,memory.used,memory.total", "--format=csv,noheader,nounits", "-lms", "1000" })
                psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            if (p == null) return false;
            p.OutputDataReceived += (_, e) => { if (e.Data is { } line) OnSmiLine(line); };
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // exits straight away when no GPU / unsupported; a running process is what we want
            if (p.WaitForExit(700) && p.ExitCode != 0) return false;
            _smi = p;
            return true;
        }
        catch { return false; }
    }

    // "index, util %, used MiB, total MiB" per line, one line per GPU per cycle — totals summed
    private static void OnSmiLine(string line)
    {
        var f = line.Split(',').Select(s => s.Trim()).ToArray();
        if (f.Length < 4) return;
        if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx)) return;
        // A field that fails to parse becomes 0 rather than dropping the line.
        double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var util);
        double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var used);
        double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var total);
        lock (_nv)
        {
            _nv[idx] = (util, used, total);
            // Utilisation is summed over GPUs and capped, for example 70 + 60 gives 100. Used
            // memory is summed, but the total is the largest card's, so used can exceed total on
            // several GPUs.
            Percent = Math.Clamp(_nv.Values.Sum(v => v.util), 0, 100);
            // nvidia-smi reports MiB; 1048576 turns that into bytes, so 2048 MiB is 2147483648
            // bytes.
            MemUsedBytes = _nv.Values.Sum(v => v.used) * 1048576.0;
            MemTotalBytes = (ulong)(_nv.Values.Max(v => v.total) * 1048576.0);
        }
    }

    private static IEnumerable<string> AmdCards()
    {
        IEnumerable<string> cards;
        try { cards = Directory.EnumerateDirectories("/sys/class/drm", "card*").ToList(); }
        catch { yield break; }
        foreach (var card in cards)
        {
            var dev = Path.Combine(card, "device");
            if (File.Exists(Path.Combine(dev, "gpu_busy_percent")))
                yield return dev;
        }
    }

    // sysfs paths move between kernel eras (flat i915 attrs vs gt/gt0 per card, card0
    // vs card0-<connector> entries): walk paths until one holds a readable counter
    private static IEnumerable<string> IntelResidencyFiles()
    {
        IEnumerable<string> cards;
        // Connector entries such as "card0-HDMI-A-1" are skipped; only the bare cardN directories
        // are probed.
        try { cards = Directory.EnumerateDirectories("/sys/class/drm", "card*").Where(d => !Path.GetFileName(d).Contains('-')).ToList(); }
        catch { yield break; }
        foreach (var card in cards)
        {
            string[] candidates = [
                Path.Combine(card, "gt", "gt0", "rc6_residency_ms"),
                Path.Combine(card, "gt", "rc6_residency_ms"),
                Path.Combine(card, "power", "rc6_residency_ms"),
                Path.Combine(card, "device", "tile0", "gt0", "gtidle", "idle_residency_ms")
            ];
            foreach (var path in candidates)
            {
                bool readable;
                try { readable = File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), out _); }
                catch { readable = false; }
                if (readable)
                {
                    yield return path;
                    // Only the first readable counter per card is used, so one GT is never counted
                    // twice.
                    break;
                }
            }
        }
    }

    private static void Sample()
    {
        try
        {
            if (_source == Source.Amd) SampleAmd();
            else if (_source == Source.Intel) SampleIntel();
        }
        catch { }
    }

    private static void SampleAmd()
    {
        double busy = 0, used = 0;
        ulong total = 0;
        var got = false;
        foreach (var dev in AmdCards())
        {
            if (TryRead(Path.Combine(dev, "gpu_busy_percent"), out var b)) { busy += b; got = true; }
            if (TryRead(Path.Combine(dev, "mem_info_vram_used"), out var u)) used += u;
            if (TryRead(Path.Combine(dev, "mem_info_vram_total"), out var t)) total = Math.Max(total, (ulong)t);
        }
        // If no card gave a busy reading, the last values are kept and not zeroed.
        if (!got) return;
        Percent = Math.Clamp(busy, 0, 100);
        MemUsedBytes = used;
        MemTotalBytes = total;
    }

    // busy = how much of the last ~1 s interval the GT spent out of RC6, clamped to 0..100
    private static void SampleIntel()
    {
        double busy = 0;
        var got = false;
        var now = Environment.TickCount64;
        foreach (var file in IntelResidencyFiles())
        {
            if (!TryRead(file, out var ms)) continue;
            // The first sample of a file only records a baseline; busy needs two readings. If the
            // tick has not advanced, nothing is divided by zero.
            if (_rc6.TryGetValue(file, out var prev) && now > prev.tick)
            {
                // The idle ms gained per elapsed ms gives the fraction idle: 800 ms idle over 1000
                // ms is 0.8, so 20 % busy. Counter resets clamp to 0.
                var idle = Math.Clamp((double)(ms - prev.ms) / (now - prev.tick), 0, 1);
                busy += (1 - idle) * 100;
                got = true;
            }
            _rc6[file] = (ms, now);
        }
        if (got) Percent = Math.Clamp(busy, 0, 100);
    }

    private static bool TryRead(string path, out long value)
    {
        value = 0;
        try { return long.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value); }
        catch { return false; }
    }
}
