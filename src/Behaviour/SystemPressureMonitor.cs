using System.Globalization;

namespace ZaldeDor.Behaviour;

// Direct /proc readings of where the machine itself is bogged (the Task Manager graphs). Reading
// /proc takes microseconds, so the periodic tick costs next to nothing.
//
//   CPU    : cumulative /proc/stat counters (a delta between two reads).
//   Disk   : /proc/diskstats busy time of the busiest whole device.
//   Memory : /proc/meminfo, used = MemTotal - MemAvailable (reclaimable cache excluded).
//   GPU    : busy% from GpuCounters, off by default.
internal static class SystemPressureMonitor
{
    internal const int HistoryLength = 60;   // samples = 60s of graph at the 1s cadence
    private const int SampleIntervalMs = 1000;

    // Per-meter thresholds, hysteretic: the enter line bogs it, the exit line un-bogs it, so
    // a meter hovering at 95% doesn't flap the banner. Named per meter because they stopped
    // being the same number - disk bogs well below 100%: spinning rust at 90% is the machine
    // choking, not busy. CPU/GPU keep 90/70, memory exits at 80.
    private const double CpuEnter = 90, CpuExit = 70;
    private const double DiskEnter = 85, DiskExit = 55;
    private const double MemEnter = 90, MemExit = 80;
    private const double GpuEnter = 90, GpuExit = 70;
    private const int SamplesToLatch = 2; // ~2s sustained before the banner shows

    private static readonly object _lock = new();
    private static readonly Dictionary<PressureKind, Track> _tracks = new()
    {
        [PressureKind.Cpu] = new(),
        [PressureKind.Disk] = new(),
        [PressureKind.Memory] = new(),
        [PressureKind.Gpu] = new(),
    };
    private static long _lastSampleTick;

    // Configured meters. Volatile: set by the Settings toggles on the UI thread, read by the
    // poll on a background thread.
    private static volatile bool _enCpu = true, _enDisk = true, _enMem = true, _enGpu;

    internal static bool AnyEnabled => _enCpu || _enDisk || _enMem || _enGpu;

    internal static void Configure(bool cpu, bool disk, bool memory, bool gpu)
    {
        _enCpu = cpu;
        _enDisk = disk;
        _enMem = memory;
        _enGpu = gpu;
        lock (_lock)
        {
            if (!cpu) Clear(PressureKind.Cpu);
            if (!disk) Clear(PressureKind.Disk);
            if (!memory) Clear(PressureKind.Memory);
            if (!gpu) Clear(PressureKind.Gpu);
        }
        if (gpu) GpuCounters.Start(); // enabled later (Settings, or restored config) -> attach then
    }

    static void Clear(PressureKind k)
    {
        Track t = _tracks[k];
        t.Bogged = false; t.OverStreak = 0; t.TopProcess = null;
        t.Count = 0; t.Head = 0; t.Current = 0;
    }

    internal static void Poll()
    {
        long now = Environment.TickCount64;
        // The gate keeps a one-second cadence however often Poll is called, so the hysteresis
        // streak and the 60-slot ring both count in seconds, not in calls.
        if (now - _lastSampleTick < SampleIntervalMs) return;
        _lastSampleTick = now;
        // Sample failures are swallowed here, so a meter that throws just keeps its last state
        // until the next tick.
        try { Sample(); } catch { /* never let the watcher crash the app */ }
    }

    // Snapshot for the banner. Copies out under the lock: the Track rings mutate on the poll tick.
    internal static List<PressureReading> BoggedReadings()
    {
        var list = new List<PressureReading>();
        lock (_lock)
        {
            foreach (var (kind, track) in _tracks)
                if (track.Available && track.Bogged)
                    list.Add(new PressureReading
                    {
                        Kind = kind,
                        Percent = track.Current,
                        History = track.Snapshot(),
                        TopProcess = track.TopProcess,
                    });
        }
        list.Sort((a, b) => b.Percent.CompareTo(a.Percent)); // worst first
        return list;
    }

    private static void Sample()
    {
        // Cheap reads first (µs each).
        double cpu = _enCpu ? SampleCpu() : -1;
        double mem = _enMem ? SampleMemory() : -1;
        double disk = _enDisk ? SampleDisk() : -1;
        double gpu = _enGpu ? SampleGpu() : -1;
        bool anyBogged;
        lock (_lock)
        {
            Apply(PressureKind.Cpu, cpu, CpuEnter, CpuExit);
            Apply(PressureKind.Disk, disk, DiskEnter, DiskExit);
            Apply(PressureKind.Memory, mem, MemEnter, MemExit);
            Apply(PressureKind.Gpu, gpu, GpuEnter, GpuExit);
            anyBogged = _tracks.Values.Any(t => t.Available && t.Bogged);
        }
        // Attribution runs OUTSIDE the lock: walking /proc can touch hundreds of files, and
        // holding the banner's read lock across that would stall the UI thread. Only when
        // something is bogged - no /proc walk on a healthy machine.
        if (anyBogged) UpdateTopProcesses();
    }

    private static void Apply(PressureKind kind, double value, double enter, double exit)
    {
        Track t = _tracks[kind];
        // A negative value means disabled or unreadable. The meter leaves the banner at once, and
        // its stale streak can't latch it on return.
        if (value < 0) { t.Available = false; t.Bogged = false; t.OverStreak = 0; return; }
        t.Available = true;
        t.Push(value);

        if (t.Bogged)
        {
            // Exit is a lower line than enter. CPU bogs at 90 and only clears at 70, so a reading
            // bouncing between 80 and 95 stays bogged rather than flapping.
            if (value <= exit) { t.Bogged = false; t.OverStreak = 0; t.TopProcess = null; }
        }
        else if (value >= enter)
        {
            // Two consecutive samples at or above the enter line are needed. A single spike resets
            // on the next sub-enter sample via the else branch.
            if (++t.OverStreak >= SamplesToLatch) t.Bogged = true;
        }
        else
        {
            t.OverStreak = 0;
        }
    }

    // /proc/stat "cpu  user nice system idle iowait irq softirq steal". Utilisation derives
    // from the delta between reads: (total - idleDelta) / total. The first read only primes
    // the baseline and reports 0.
    private static double SampleCpu()
    {
        try
        {
            string line = File.ReadLines("/proc/stat").First();
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            long idle = 0, total = 0;
            // Fields 1..8 are user through steal. Guest columns are skipped because user already
            // includes them, so counting them would double-count.
            for (int i = 1; i < f.Length && i <= 8; i++)
            {
                long v = long.Parse(f[i], CultureInfo.InvariantCulture);
                total += v;
                // Index 4 is idle and index 5 is iowait. Both count as not-busy, so a disk-bound
                // machine doesn't read as CPU-bound.
                if (i == 4 || i == 5) idle += v; // idle + iowait
            }
            if (!_cpuPrimed)
            {
                _cpuPrimed = true;
                _prevIdle = idle;
                _prevTotal = total;
                return 0;
            }
            long dIdle = idle - _prevIdle, dTotal = total - _prevTotal;
            _prevIdle = idle;
            _prevTotal = total;
            // For example, dTotal 400 with dIdle 100 gives 75%. A zero or negative delta (no ticks
            // elapsed, or a counter reset) reports 0 rather than dividing.
            return dTotal <= 0 ? 0 : (dTotal - dIdle) * 100.0 / dTotal;
        }
        catch { return -1; }
    }
    private static long _prevIdle, _prevTotal;
    private static bool _cpuPrimed;

    // /proc/meminfo: what 'free' calls used - MemTotal minus MemAvailable (which already
    // excludes reclaimable cache, so a machine with fat page cache doesn't read as bogged).
    private static double SampleMemory()
    {
        try
        {
            long total = 0, avail = -1;
            foreach (string line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = Kb(line);
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) avail = Kb(line);
                // Both fields appear near the top of meminfo, so the loop stops early instead of
                // reading the whole file.
                if (total > 0 && avail >= 0) break;
            }
            // Without MemAvailable the meter reports unavailable instead of guessing from MemFree.
            return total <= 0 || avail < 0 ? -1 : (total - avail) * 100.0 / total;
        }
        catch { return -1; }
    }

    static long Kb(string line)
    {
        string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // meminfo values are in kB. Only the ratio is used, so the unit cancels. An unparseable
        // line yields 0, which leaves total unset.
        return f.Length >= 2 && long.TryParse(f[1], out long v) ? v : 0;
    }

    // /proc/diskstats: index 12 of each whole device's line is cumulative milliseconds spent
    // doing I/O - the busiest device's busy-time fraction over the interval is the
    // disk-bogged signal. Counters are cumulative, so rate = delta over the measured poll gap.
    static long _prevDiskTick;
    static bool _diskDead; // counter path failed once -> stop forever, no per-second throws

    private static double SampleDisk()
    {
        if (_diskDead) return -1;
        try
        {
            long now = Environment.TickCount64;
            long dt = now - _prevDiskTick;
            double worst = 0;
            // A zero last-tick marks the first call. That pass only records baselines and reports
            // 0.
            bool primed = _prevDiskTick != 0;
            foreach (string line in File.ReadLines("/proc/diskstats"))
            {
                string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 13) continue; // short line without the busy-time field
                string dev = f[2];
                if (!IsWholeDisk(dev)) continue;
                long ioTicks = long.Parse(f[12], CultureInfo.InvariantCulture);
                if (primed && _prevIoTicks.TryGetValue(dev, out long prev) && dt > 0)
                    worst = Math.Max(worst, (ioTicks - prev) * 100.0 / dt);
                // Baselines are updated even when unprimed, so a device that appears mid-session
                // starts reporting on its next sample.
                _prevIoTicks[dev] = ioTicks;
            }
            _prevDiskTick = now;
            return Math.Clamp(worst, 0, 100);
        }
        catch
        {
            // Any exception, including one parse failure on a single line, disables the disk meter
            // for the rest of the process.
            _diskDead = true;
            Console.WriteLine("[wait] disk counters unavailable - disk graph disabled for this session");
            return -1;
        }
    }

    // Whole devices only: sda / nvme0n1 / vda, not their partitions. Loops, zram, ram,
    // device-mapper, optical drives and md RAID are out.
    static bool IsWholeDisk(string dev)
    {
        if (dev.StartsWith("loop", StringComparison.Ordinal) || dev.StartsWith("ram", StringComparison.Ordinal) ||
            dev.StartsWith("zram", StringComparison.Ordinal) || dev.StartsWith("dm-", StringComparison.Ordinal) ||
            dev.StartsWith("sr", StringComparison.Ordinal) || dev.StartsWith("md", StringComparison.Ordinal)) return false;
        // Partitions such as sda1 have no /sys/block entry, so this filters them without
        // pattern-matching each naming scheme.
        return Directory.Exists("/sys/block/" + dev);
    }

    private static readonly Dictionary<string, long> _prevIoTicks = new();

    // GPU busy%: returns the current value held by GpuCounters.
    private static double SampleGpu()
    {
        GpuCounters.Start(); // lazy: covers config-restored _enGpu, which skips Configure
        return GpuCounters.Percent;
    }

    // ---------- attribution: WHICH process is eating what ----------
    // The graph says "CPU 90%"; this says which process is doing most of it. A machine-level %
    // without a culprit is almost as opaque as no %.

    private const double ClockTicksPerSecond = 100;

    sealed class ProcSnap { internal long CpuTicks, IoBytes; }

    static readonly Dictionary<int, ProcSnap> _prevProcs = new();
    static readonly HashSet<int> _ioDenied = new();   // /proc/<pid>/io unreadable (other users') - don't retry
    static long _prevProcTick;

    static void UpdateTopProcesses()
    {
        try
        {
            long now = Environment.TickCount64;
            // The first walk has no interval. It only fills _prevProcs, and no leader is picked
            // until the next bogged tick.
            long dtMs = _prevProcTick == 0 ? 0 : now - _prevProcTick;
            _prevProcTick = now;

            var current = new Dictionary<int, ProcSnap>();
            string topCpuName = null, topIoName = null;
            double bestCpu = 0;
            long bestIo = 0;
            int self = Environment.ProcessId;

            foreach (string procDir in Directory.EnumerateDirectories("/proc"))
            {
                // Pids 1 and 2 (init and kthreadd) are skipped, along with non-numeric entries
                // like self and sys.
                if (!int.TryParse(Path.GetFileName(procDir), out int pid) || pid <= 2) continue;
                try
                {
                    // comm is parenthesised and can itself contain spaces/parens
                    string stat = File.ReadAllText(Path.Combine(procDir, "stat"));
                    // The last ')' is used because comm may contain ')'. The fields after it start
                    // at state, so utime and stime sit at offsets 11 and 12.
                    int r = stat.LastIndexOf(')'); if (r < 0) continue;
                    string name = stat[(stat.IndexOf('(') + 1)..r];
                    string[] f = stat[(r + 2)..].Split(' ');
                    long ticks = long.Parse(f[11], CultureInfo.InvariantCulture)   // utime
                               + long.Parse(f[12], CultureInfo.InvariantCulture);  // stime

                    long io = 0;
                    if (!_ioDenied.Contains(pid))
                    {
                        try
                        {
                            foreach (string line in File.ReadLines(Path.Combine(procDir, "io")))
                            {
                                if (line.StartsWith("read_bytes:", StringComparison.Ordinal) ||
                                    line.StartsWith("write_bytes:", StringComparison.Ordinal))
                                {
                                    int colon = line.IndexOf(':');
                                    io += long.Parse(line[(colon + 1)..].Trim(), CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        catch (UnauthorizedAccessException) { _ioDenied.Add(pid); }
                        catch { /* process raced away */ }
                    }

                    current[pid] = new ProcSnap { CpuTicks = ticks, IoBytes = io };

                    // A pid missing from the previous walk has no baseline. Its whole lifetime
                    // total would otherwise read as one interval's usage.
                    if (dtMs <= 0 || pid == self || !_prevProcs.TryGetValue(pid, out var prev)) continue;

                    if (ticks > prev.CpuTicks)
                    {
                        // ticks are 100 Hz (CLK_TCK); %CPUs = dTicks/100s / interval → /dtMs
                        double pct = (ticks - prev.CpuTicks) / ClockTicksPerSecond * 1000.0 / dtMs * 100.0;
                        if (pct > bestCpu) { bestCpu = pct; topCpuName = name; }
                    }
                    // The io figure is the raw byte delta per walk, not per second. Walks only run
                    // while something is bogged, and the gap varies.
                    if (io > prev.IoBytes && io - prev.IoBytes > bestIo)
                    { bestIo = io - prev.IoBytes; topIoName = name; }
                }
                catch { /* process exited mid-read */ }
            }

            // Denied pids are forgotten once they exit, so a reused pid owned by this user gets
            // its io file tried again.
            _ioDenied.RemoveWhere(p => !current.ContainsKey(p)); // pid reuse hygiene
            _prevProcs.Clear();
            foreach (var kv in current) _prevProcs[kv.Key] = kv.Value;

            // CPU leader only means something while CPU is bogged-band busy; an idle desktop's
            // leader is just whatever happened to tick last, so require a meaningful share.
            lock (_lock)
            {
                _tracks[PressureKind.Cpu].TopProcess = bestCpu >= 15 ? topCpuName : null;
                // 2L << 20 is 2 MiB per interval. This matches the MB/s note only when walks run
                // about one second apart.
                _tracks[PressureKind.Disk].TopProcess = bestIo >= 2L << 20 ? topIoName : null; // >= 2 MB/s
            }
        }
        catch { /* /proc unavailable - the banner just shows no culprit */ }
    }

    // One meter's state plus a ring of the last HistoryLength samples.
    private sealed class Track
    {
        internal readonly double[] Ring = new double[HistoryLength];
        internal int Count, Head, OverStreak;
        internal double Current;
        internal bool Available = true, Bogged;
        internal string TopProcess;

        internal void Push(double v)
        {
            // NaN and infinity become 0 before clamping, because Math.Clamp passes NaN through
            // into the ring and the graph.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            v = Math.Clamp(v, 0, 100);
            Current = v;
            Ring[Head] = v;
            Head = (Head + 1) % HistoryLength;
            if (Count < HistoryLength) Count++;
        }

        // Oldest sample first.
        internal double[] Snapshot()
        {
            var result = new double[Count];
            // When full, Head points at the oldest slot. When partial, slots 0..Count-1 hold the
            // samples and start resolves to 0.
            int start = (Head - Count + HistoryLength) % HistoryLength;
            for (int i = 0; i < Count; i++)
                result[i] = Ring[(start + i) % HistoryLength];
            return result;
        }
    }
}
