/*
 * Samples Linux system load into static properties and fixed-size history rings for display.
 * Callers run Start once to set the CPU baseline, then call SampleTick and SampleNetwork on a
 * timer. Each call reads a /proc file and turns cumulative counters into rates by diffing against
 * the previous sample kept in static fields, then pushes the result into a Ring. GPU figures are
 * copied from ZaldeDor.Behaviour.GpuCounters, and disk capacity comes from DriveInfo at most every
 * 15 seconds. Network rates follow either an adapter chosen with SetAdapter or one picked
 * automatically, and read failures are swallowed so the last good value stays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;


namespace ZaldeDor.Platform
{
    /// <summary>
    /// Linux metrics via /proc + vendor counters.
    /// </summary>
    public static class LinuxMetrics
    {
        /// <summary>
        /// Capacity of every Ring, so each history holds the latest 120 samples; older ones are
        /// overwritten.
        /// </summary>
        public const int HistoryLength = 120;

        /// <summary>
        /// Circular buffer of doubles; Push and Snapshot both lock the backing array, so one thread
        /// can sample while another reads.
        /// </summary>
        public sealed class Ring
        {
            private readonly double[] _buf   = new double[HistoryLength];
            /// <summary>
            /// _head is the next slot to write and _count grows to HistoryLength and then stays
            /// there.
            /// </summary>
            private          int      _count, _head;
            public void Push(double v)
            { lock (_buf) { _buf[_head] = v; _head = (_head+1)%HistoryLength;
                if (_count < HistoryLength) _count++; } }
            /// <summary>
            /// Returns the stored values oldest first by starting _count slots behind _head; adding
            /// HistoryLength keeps the modulo non-negative. With _count 120 and _head 2, reading
            /// starts at slot 2 and wraps, so the slot just written (1) comes last.
            /// </summary>
            public double[] Snapshot()
            { lock (_buf) { var r = new double[_count]; int s=(_head - _count + HistoryLength)%HistoryLength;
                for(int i=0;i<_count;i++) r[i]=_buf[(s+i)%HistoryLength]; return r; } }
        }

        /// <summary>
        /// Letter holds the mount path, not a drive letter; History receives used space as a
        /// percentage on each disk refresh.
        /// </summary>
        public sealed class DiskMetric { public string Letter=""; public double UsedFrac; public long FreeBytes,TotalBytes; public Ring History=new(); }

        /// <summary>
        /// Adapter chosen through SetAdapter; null means the adapter is detected automatically on
        /// each sample.
        /// </summary>
        private static string? _adapterName;
        private static long _lastReceived;
        private static long _lastSent;
        private static bool _netInitialized;
        /// <summary>
        /// Number of consecutive samples below 1 B/s, used to clear a peak once traffic has stopped
        /// for a while.
        /// </summary>
        private static int _dlZeroCount;
        private static int _ulZeroCount;
        /// <summary>
        /// A peak is cleared on the 11th consecutive idle sample, because the check is a strict
        /// greater-than after incrementing.
        /// </summary>
        private const int ZeroResetThreshold = 10;
        /// <summary>
        /// Cumulative jiffy counts from the previous /proc/stat read; CPU percent is computed from
        /// the change since then.
        /// </summary>
        private static long _lastCpuIdle;
        private static long _lastCpuTotal;

        public static bool Running { get; private set; }
        public static double CpuPercent { get; private set; }
        public static double MemPercent { get; private set; }
        public static ulong MemUsedBytes { get; private set; }
        public static ulong MemTotalBytes { get; private set; }

        public static bool GpuAvailable { get; private set; }
        /// <summary>
        /// -1 means no GPU reading; GpuAvailable is derived from this being non-negative.
        /// </summary>
        public static double GpuPercent { get; private set; } = -1;
        public static double GpuMemUsedBytes { get; private set; } = -1;
        public static ulong GpuMemTotalBytes { get; private set; }

        public static double DownloadBytesPerSec { get; private set; }
        public static double UploadBytesPerSec { get; private set; }
        public static double PeakDownload { get; private set; }
        public static double PeakUpload { get; private set; }
        public static string ActiveAdapterName { get; private set; } = "";
        public static string ActiveAdapterDesc { get; private set; } = "";
        public static bool AutoDetected { get; private set; }

        public static List<DiskMetric> Disks { get; private set; } = new();

        public static readonly Ring CpuHistory   = new();
        public static readonly Ring MemHistory   = new();
        public static readonly Ring GpuHistory   = new();
        public static readonly Ring GpuMemHistory= new();
        public static readonly Ring NetDownHistory = new();
        public static readonly Ring NetUpHistory   = new();

        // ---------- lifecycle ----------

        public static void Start()
        {
            if (Running) return;
            Running = true;
            // Clears GPU values to the "no reading" state until the first SampleTick copies fresh
            // counters.
            GpuPercent = -1; GpuMemUsedBytes = -1; GpuAvailable = false; GpuMemTotalBytes = 0;
            // Prime cpu delta baseline
            if (TryReadCpuTimes(out var idle0, out var total0)) { _lastCpuIdle = idle0; _lastCpuTotal = total0; }
        }

        /// <summary>
        /// Only flips the flag; histories and last values are kept, so a later Start carries on
        /// from them.
        /// </summary>
        public static void Stop() { if (!Running) return; Running = false; GpuAvailable = false; }

        // ---------- sample ----------

        public static void SampleTick()
        {
            // Does nothing before Start, which is what primes the CPU baseline used below.
            if (!Running) return;

            try
            {
                // CPU
                if (TryReadCpuTimes(out long idle, out long total))
                {
                    long dI = idle - _lastCpuIdle;
                    long dT = total - _lastCpuTotal;
                    // Busy share is total minus idle over the interval. For example, dT 400 and dI
                    // 300 give 100*100/400 = 25 %. A zero or negative dT keeps the previous value.
                    if (dT > 0) CpuPercent = Math.Clamp(100.0 * (dT - dI) / dT, 0, 100);
                    _lastCpuIdle = idle; _lastCpuTotal = total;
                }
            }
            catch { }
            // The history is pushed even when reading failed, repeating the last value so all
            // rings advance in step.
            CpuHistory.Push(CpuPercent);

            try
            {
                if (TryReadMemInfo(out ulong memTotalKb, out ulong memAvailKb) && memTotalKb > 0)
                {
                    MemTotalBytes = memTotalKb * 1024UL;
                    // Available is capped at total so the unsigned subtraction cannot wrap below
                    // zero.
                    MemUsedBytes  = (memTotalKb - Math.Min(memAvailKb, memTotalKb)) * 1024UL;
                    MemPercent    = Math.Clamp(100.0 * MemUsedBytes / MemTotalBytes, 0, 100);
                }
            }
            catch { }
            MemHistory.Push(MemPercent);

            // GPU via vendor counters
            ZaldeDor.Behaviour.GpuCounters.Start();
            GpuPercent       = ZaldeDor.Behaviour.GpuCounters.Percent;
            GpuMemUsedBytes  = ZaldeDor.Behaviour.GpuCounters.MemUsedBytes;
            GpuMemTotalBytes = ZaldeDor.Behaviour.GpuCounters.MemTotalBytes;
            GpuAvailable     = GpuPercent >= 0;
            // The -1 "no reading" marker is stored as 0 so charts never get negative points.
            GpuHistory.Push(Math.Max(0, GpuPercent));
            GpuMemHistory.Push(Math.Max(0, GpuMemUsedBytes));

            // Disks — refresh capacity and history only every 15s.
            if ((DateTime.UtcNow - _lastDiskRefresh).TotalSeconds >= 15) { _lastDiskRefresh = DateTime.UtcNow; RefreshDisks(); }
        }

        /// <summary>
        /// Unlike SampleTick this does not check Running. The first call after start or after
        /// SetAdapter only records the counters, and rates come from the second call on.
        /// </summary>
        public static void SampleNetwork()
        {
            var counters = ReadNetDev();
            var adapter  = FindAdapter(counters);
            if (adapter == null)
            { DownloadBytesPerSec = UploadBytesPerSec = 0; PushBandwidth(0, 0); return; }
            ActiveAdapterName = adapter.Value.name;
            ActiveAdapterDesc = Describe(adapter.Value.name);
            AutoDetected      = _adapterName == null;

            var now = DateTime.UtcNow;
            // The previous counters may belong to another adapter after SetAdapter, so
            // _netInitialized must be set again before a delta is taken.
            if (_netInitialized && _lastNetSample != DateTime.MinValue)
            {
                double dt = (now - _lastNetSample).TotalSeconds;
                // Intervals of 50 ms or less are skipped, keeping the old rate instead of dividing
                // by a tiny time.
                if (dt > 0.05)
                {
                    // Max(0, …) hides counters that went backwards, for example after an interface
                    // reset or a switch of automatically detected adapter.
                    double down = Math.Max(0, (adapter.Value.rx - _lastReceived) / dt);
                    double up   = Math.Max(0, (adapter.Value.tx - _lastSent)     / dt);
                    DownloadBytesPerSec = down;
                    UploadBytesPerSec   = up;
                    // A sample under 1 B/s counts as idle; after ZeroResetThreshold idle samples
                    // in a row the peak goes back to 0, and any real traffic restarts the count.
                    if (down < 1) { if (++_dlZeroCount > ZeroResetThreshold) { PeakDownload = 0; _dlZeroCount = 0; } }
                    else          { _dlZeroCount = 0; if (down > PeakDownload) PeakDownload = down; }
                    if (up   < 1) { if (++_ulZeroCount > ZeroResetThreshold) { PeakUpload = 0; _ulZeroCount = 0; } }
                    else          { _ulZeroCount = 0; if (up > PeakUpload) PeakUpload = up; }
                }
            }
            _lastReceived = adapter.Value.rx;
            _lastSent     = adapter.Value.tx;
            _lastNetSample = now;
            _netInitialized = true;
            PushBandwidth(DownloadBytesPerSec, UploadBytesPerSec);
        }

        public static void PushBandwidth(double downBytesPerSec, double upBytesPerSec)
        { NetDownHistory.Push(downBytesPerSec); NetUpHistory.Push(upBytesPerSec); }

        /// <summary>
        /// Blank or whitespace names switch back to automatic detection; the next SampleNetwork
        /// only re-baselines and peaks start from zero.
        /// </summary>
        public static void SetAdapter(string? adapterName)
        { _adapterName = string.IsNullOrWhiteSpace(adapterName) ? null : adapterName; _netInitialized = false; ResetPeaks(); }

        public static void ResetPeaks()
        { PeakUpload = PeakDownload = 0; _dlZeroCount = _ulZeroCount = 0; }

        /// <summary>
        /// Lists interfaces that pass IsUsable, each paired with the label from Describe.
        /// </summary>
        public static List<(string name, string desc)> GetAvailableAdapters()
            => ReadNetDev().Where(c => IsUsable(c.name)).Select(c => (c.name, Describe(c.name))).ToList();

        // ---------- /proc readers ----------

        private static bool TryReadCpuTimes(out long idle, out long total)
        {
            idle = total = 0;
            try
            {
                using var sr = new StreamReader("/proc/stat");
                string? line = sr.ReadLine();
                // Only the aggregate "cpu " line is used, not the per-core "cpu0" lines.
                if (line == null || !line.StartsWith("cpu ")) return false;
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 5) return false;
                // p[0]="cpu", p[1]=user, p[2]=nice, p[3]=system, p[4]=idle, p[5]=iowait ...
                for (int i = 1; i < p.Length; i++) if (!long.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)) break;
                else { total += v; if (i == 4 || i == 5) idle += v; } // idle + iowait
                return total > 0;
            }
            catch { return false; }
        }

        private static bool TryReadMemInfo(out ulong totalKb, out ulong availKb)
        {
            totalKb = availKb = 0;
            ulong mf = 0, mb = 0, mc = 0; bool haveAvail = false;
            try
            {
                // Each line looks like "Key:   value kB"; the text before the colon is the key and
                // the first number after it is the value.
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    int col = line.IndexOf(':');
                    if (col < 0) continue;
                    string k = line[..col];
                    ulong v = ParseKb(line[(col + 1)..]);
                    switch (k)
                    {
                        case "MemTotal":     totalKb = v; break;
                        case "MemAvailable": availKb = v; haveAvail = true; break;
                        case "MemFree":      mf = v; break;
                        case "Buffers":      mb = v; break;
                        case "Cached":       mc = v; break;
                    }
                }
                // When the kernel does not report MemAvailable, free plus buffers plus page cache
                // is used instead.
                if (!haveAvail) availKb = mf + mb + mc;
                return totalKb > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 when the text has no leading unsigned number, so a malformed line reads as
        /// zero kB.
        /// </summary>
        private static ulong ParseKb(string rest)
        {
            var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return p.Length > 0 && ulong.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0UL;
        }

        private static List<(string name, long rx, long tx)> ReadNetDev()
        {
            var result = new List<(string, long, long)>();
            try
            {
                foreach (var line in File.ReadLines("/proc/net/dev"))
                {
                    int col = line.IndexOf(':');
                    if (col < 0) continue;
                    // The two header lines of /proc/net/dev have no colon or too few fields and
                    // are skipped.
                    string name = line[..col].Trim();
                    // fields: bytes packets errs drop fifo frame compressed multicast | bytes(rx) ... tx bytes idx 8
                    var f = line[(col + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // After the colon, field 0 is received bytes and field 8 is transmitted bytes;
                    // at least 16 fields are needed for a full row.
                    if (f.Length < 16) continue;
                    if (long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long rx)
                     && long.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out long tx))
                        result.Add((name, rx, tx));
                }
            }
            catch { }
            return result;
        }

        private static bool IsUsable(string name)
        {
            // Skips loopback, tunnel, VPN, container and bridge interfaces by name prefix.
            if (name == "lo" || name.StartsWith("tun") || name.StartsWith("tap") || name.StartsWith("wg")
             || name.StartsWith("docker") || name.StartsWith("veth") || name.StartsWith("br-") || name.StartsWith("virbr"))
                return false;
            try
            {
                string state = File.ReadAllText($"/sys/class/net/{name}/operstate").Trim();
                // "unknown" is allowed as well as "up", since some interfaces report no operstate.
                return state == "up" || state == "unknown";
            }
            catch { return true; }
        }
        public static string? AutoDetectBestAdapter()
            => FindAdapter(ReadNetDev(), null)?.name;

        private static (string name, long rx, long tx)? FindAdapter(List<(string name, long rx, long tx)> counters)
            => FindAdapter(counters, _adapterName);

        /// <summary>
        /// With a wanted name, only that usable interface is returned, otherwise null, with no
        /// fallback. Without one, the default route interface is preferred, then the usable
        /// interface with the most cumulative rx+tx bytes; on a tie the first in /proc/net/dev
        /// wins.
        /// </summary>
        private static (string name, long rx, long tx)? FindAdapter(List<(string name, long rx, long tx)> counters, string? wanted)
        {
            if (wanted != null)
            { foreach (var c in counters) if (c.name == wanted && IsUsable(c.name)) return c; return null; }

            // prefer the route default interface
            string? def = DefaultRouteInterface();
            if (def != null) foreach (var c in counters) if (c.name == def && IsUsable(c.name)) return c;

            ((string name, long rx, long tx) best, long bestTraffic)? picked = null;
            foreach (var c in counters)
            {
                if (!IsUsable(c.name)) continue;
                long traf = c.rx + c.tx;
                if (picked == null || traf > picked.Value.bestTraffic) picked = (c, traf);
            }
            return picked?.best;
        }

        private static string? DefaultRouteInterface()
        {
            try
            {
                // Skips the header row; every other row is an interface name followed by a hex
                // destination.
                foreach (var line in File.ReadLines("/proc/net/route").Skip(1))
                {
                    var f = line.Split('\t', 32, StringSplitOptions.RemoveEmptyEntries); // tab-separated fields
                    // A destination of 00000000 marks the default route; the first such row
                    // decides.
                    if (f.Length >= 2 && f[1] == "00000000") return f[0]; // Destination 00000000 = default
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Adds a readable kind to common interface name prefixes; other names are returned
        /// unchanged.
        /// </summary>
        private static string Describe(string name)
        {
            if (name.StartsWith("wl"))   return name + " (wireless)";
            if (name.StartsWith("en") || name.StartsWith("eth")) return name + " (ethernet)";
            if (name.StartsWith("ww"))   return name + " (mobile broadband)";
            return name;
        }

        private static DateTime _lastNetSample = DateTime.MinValue;
        private static DateTime _lastDiskRefresh = DateTime.MinValue;

        /// <summary>
        /// Builds a new list and swaps it into Disks as a whole, so readers see either the old list
        /// or the new one. Entries for mounts seen before are reused so their History carries on,
        /// and mounts that disappear are dropped.
        /// </summary>
        private static void RefreshDisks()
        {
            try
            {
                var list = new List<DiskMetric>();
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        string mount = d.Name; // "/" or "/home"
                        // Pseudo and system mounts are skipped even when DriveInfo reports them as
                        // fixed.
                        if (mount.StartsWith("/snap/") || mount.StartsWith("/boot/efi") || mount.StartsWith("/run/")
                         || mount.StartsWith("/sys/") || mount.StartsWith("/proc/") || mount.StartsWith("/dev/"))
                            continue;
                        if (d.TotalSize <= 0) continue;
                        // Keeps one entry per mount path if DriveInfo lists the same mount twice.
                        if (list.Any(x => x.Letter == mount)) continue;
                        var old = Disks.FirstOrDefault(x => x.Letter == mount);
                        var m = old ?? new DiskMetric { Letter = mount };
                        m.TotalBytes = d.TotalSize;
                        m.FreeBytes  = d.AvailableFreeSpace;
                        // Uses space available to the current user, so reserved blocks count as
                        // used.
                        m.UsedFrac   = d.TotalSize > 0 ? 1.0 - (double)d.AvailableFreeSpace / d.TotalSize : 0;
                        m.History.Push(m.UsedFrac * 100.0);
                        list.Add(m);
                    }
                    catch { }
                }
                Disks = list;
            }
            catch { }
        }

        /// <summary>
        /// Uses binary units: one decimal place for gigabytes, whole numbers below that. For
        /// example, 1.5 GiB gives "1.5G" and 5,242,880 bytes gives "5M".
        /// </summary>
        public static string FormatBytesShort(double bytes)
        {
            if (bytes >= 1024*1024*1024) return $"{bytes / (1024*1024*1024):0.#}G";
            if (bytes >= 1024*1024)      return $"{bytes / (1024*1024):0}M";
            if (bytes >= 1024)           return $"{bytes / 1024:0}K";
            return $"{bytes:0}B";
        }
    }
}
