using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZaldeDor.Capture;

/// <summary>
/// V4L2 straight from the kernel: the capture devices behind /dev/video*, their discrete
/// modes, and the camera controls (VIDIOC_* ioctls through libc, struct layouts of
/// linux/videodev2.h).
/// </summary>
public static class WebcamV4l2
{
    public sealed record Device(string Id, string Name, string Node);

    /// <summary>One discrete size/rate/format the driver offers, with ffmpeg's -input_format name.</summary>
    public sealed record Mode(int Width, int Height, double Fps, string FfmpegFormat);

    /// <summary>What VIDIOC_QUERYCTRL says about one control.</summary>
    public sealed class ControlRange
    {
        public bool Disabled { get; init; }
        public int Min { get; init; }
        public int Max { get; init; }
        public int Step { get; init; }
        public int Default { get; init; }
    }

    // _IOC(dir, 'V', nr, size): dir 2 = read, 3 = read/write
    private const uint VIDIOC_QUERYCAP = 0x80685600;
    private const uint VIDIOC_ENUM_FMT = 0xC0405602;
    private const uint VIDIOC_G_CTRL = 0xC008561B;
    private const uint VIDIOC_S_CTRL = 0xC008561C;
    private const uint VIDIOC_QUERYCTRL = 0xC0445624;
    private const uint VIDIOC_ENUM_FRAMESIZES = 0xC02C564A;
    private const uint VIDIOC_ENUM_FRAMEINTERVALS = 0xC034564B;

    private const uint CapVideoCapture = 0x1, CapVideoCaptureMplane = 0x1000, CapDeviceCaps = 0x80000000;
    private const uint BufTypeVideoCapture = 1;
    private const uint FrmTypeDiscrete = 1;
    private const uint CtrlFlagDisabled = 0x1;
    private const int O_RDWR = 2, O_NONBLOCK = 0x800, O_CLOEXEC = 0x80000;

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct Capability
    {
        public fixed byte Driver[16];
        public fixed byte Card[32];
        public fixed byte BusInfo[32];
        public uint Version, Capabilities, DeviceCaps;
        public fixed uint Reserved[3];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct FmtDesc
    {
        public uint Index, Type, Flags;
        public fixed byte Description[32];
        public uint PixelFormat, MbusCode;
        public fixed uint Reserved[3];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct FrmSizeEnum
    {
        public uint Index, PixelFormat, Type;
        public fixed uint Union[6];   // discrete: width, height; stepwise: min/max/step w, h
        public fixed uint Reserved[2];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct FrmIvalEnum
    {
        public uint Index, PixelFormat, Width, Height, Type;
        public fixed uint Union[6];   // discrete: numerator, denominator; stepwise: min, max, step
        public fixed uint Reserved[2];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct QueryCtrl
    {
        public uint Id, Type;
        public fixed byte Name[32];
        public int Minimum, Maximum, Step, DefaultValue;
        public uint Flags;
        public fixed uint Reserved[2];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Control
    {
        public uint Id;
        public int Value;
    }

    [DllImport("libc", EntryPoint = "open")] private static extern int open_(string path, int flags);
    [DllImport("libc", EntryPoint = "close")] private static extern int close_(int fd);
    [DllImport("libc")] private static extern unsafe int ioctl(int fd, nuint request, void* arg);

    /// <summary>The capture-capable devices, by node number; empty when there is no /dev/video*.</summary>
    public static unsafe List<Device> ListDevices()
    {
        var result = new List<Device>();
        var nodes = Directory.GetFiles("/dev", "video*")
            .Where(n => int.TryParse(n.AsSpan("/dev/video".Length), out _))
            .OrderBy(n => int.Parse(n.AsSpan("/dev/video".Length)));
        foreach (var node in nodes)
        {
            int fd = Open(node);
            if (fd < 0) continue;
            try
            {
                Capability cap;
                if (ioctl(fd, VIDIOC_QUERYCAP, &cap) < 0) continue;
                // A UVC camera also has a metadata node; device_caps tells the node's own role.
                uint caps = (cap.Capabilities & CapDeviceCaps) != 0 ? cap.DeviceCaps : cap.Capabilities;
                if ((caps & (CapVideoCapture | CapVideoCaptureMplane)) == 0) continue;
                string bus = Str(cap.BusInfo, 32);
                result.Add(new Device(bus.Length > 0 ? bus : node, Str(cap.Card, 32), node));
            }
            finally { Close(fd); }
        }
        return result;
    }

    /// <summary>Every discrete size × frame rate of each format ffmpeg can read from the node.</summary>
    public static unsafe List<Mode> ListModes(string node)
    {
        var result = new List<Mode>();
        int fd = Open(node);
        if (fd < 0) return result;
        try
        {
            var fmt = new FmtDesc { Type = BufTypeVideoCapture };
            for (; ioctl(fd, VIDIOC_ENUM_FMT, &fmt) >= 0; fmt.Index++)
            {
                if (FfmpegName(fmt.PixelFormat) is not { } name) continue;
                var size = new FrmSizeEnum { PixelFormat = fmt.PixelFormat };
                for (; ioctl(fd, VIDIOC_ENUM_FRAMESIZES, &size) >= 0 && size.Type == FrmTypeDiscrete; size.Index++)
                {
                    var ival = new FrmIvalEnum { PixelFormat = fmt.PixelFormat, Width = size.Union[0], Height = size.Union[1] };
                    int before = result.Count;
                    // Discrete intervals are listed one by one; a stepwise range reports its
                    // shortest interval first, i.e. the fastest rate.
                    for (; ioctl(fd, VIDIOC_ENUM_FRAMEINTERVALS, &ival) >= 0; ival.Index++)
                    {
                        if (ival.Union[0] > 0)
                            result.Add(new Mode((int)ival.Width, (int)ival.Height, (double)ival.Union[1] / ival.Union[0], name));
                        if (ival.Type != FrmTypeDiscrete) break;
                    }
                    if (result.Count == before) result.Add(new Mode((int)size.Union[0], (int)size.Union[1], 0, name));
                }
            }
        }
        finally { Close(fd); }
        return result;
    }

    /// <summary>A descriptor for the control ioctls, or -1.</summary>
    public static int Open(string node) => open_(node, O_RDWR | O_NONBLOCK | O_CLOEXEC);

    public static void Close(int fd)
    {
        if (fd >= 0) close_(fd);
    }

    /// <summary>The control's range, or null when the camera has no such control.</summary>
    public static unsafe ControlRange? Query(int fd, uint id)
    {
        var q = new QueryCtrl { Id = id };
        if (ioctl(fd, VIDIOC_QUERYCTRL, &q) < 0) return null;
        return new ControlRange
        {
            Disabled = (q.Flags & CtrlFlagDisabled) != 0,
            Min = q.Minimum, Max = q.Maximum, Step = q.Step, Default = q.DefaultValue,
        };
    }

    public static unsafe bool Get(int fd, uint id, out int value)
    {
        var c = new Control { Id = id };
        bool ok = ioctl(fd, VIDIOC_G_CTRL, &c) >= 0;
        value = ok ? c.Value : 0;
        return ok;
    }

    public static unsafe bool Set(int fd, uint id, int value)
    {
        var c = new Control { Id = id, Value = value };
        return ioctl(fd, VIDIOC_S_CTRL, &c) >= 0;
    }

    /// <summary>
    /// The /dev/videoN behind a path (a /dev/v4l/by-id or by-path link) or a bare name
    /// ("video0"); null when there is no such device.
    /// </summary>
    public static string? ResolveNode(string device)
    {
        try
        {
            string path = device.Contains('/') ? device : "/dev/" + device;
            if (!File.Exists(path)) return null;
            return new FileInfo(path).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(path);
        }
        catch { return null; }
    }

    /// <summary>ffmpeg's name for a V4L2 fourcc; null for formats left out of the pick.</summary>
    private static string? FfmpegName(uint fourcc) => Encoding.ASCII.GetString(BitConverter.GetBytes(fourcc)) switch
    {
        "MJPG" or "JPEG" => "mjpeg",
        "YUYV" => "yuyv422",
        "UYVY" => "uyvy422",
        "NV12" => "nv12",
        "YU12" => "yuv420p",
        "H264" => "h264",
        "RGB3" => "rgb24",
        "BGR3" => "bgr24",
        _ => null,
    };

    private static unsafe string Str(byte* p, int max)
    {
        int n = 0;
        while (n < max && p[n] != 0) n++;
        return Encoding.UTF8.GetString(p, n);
    }
}
