/*
 * Collects timestamped diagnostic lines from anywhere in the process into an in-memory queue and
 * appends them to a per-user log file from one lazily started background thread. Logging is on
 * when either the settings flag or a marker file is present, and Log does nothing otherwise. Start
 * redirects stdout and stderr through tee writers so console output lands in the same log, and it
 * subscribes to settings changes and process exit. Each flushed batch gets a session header once
 * per file, and the file rotates to a single ".1" backup at 8 MiB. Key names are reduced to a
 * privacy class before they are logged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

public static class DiagnosticLog
{
    /// <summary>
    /// Formatted lines wait here until Flush drains them; Write compares Count with MaxQueued
    /// before enqueuing.
    /// </summary>
    private static readonly ConcurrentQueue<string> _queue = new();
    /// <summary>
    /// Set once by EnsureWriter; non-null means the loop has been started.
    /// </summary>
    private static Thread? _writer;
    /// <summary>
    /// Volatile so the writer loop sees Shutdown's change without taking a lock.
    /// </summary>
    private static volatile bool _stopping;
    /// <summary>
    /// Lines refused while the queue was full; updated with Interlocked, reported and reset by the
    /// next Flush.
    /// </summary>
    private static int _dropped;
    private const int MaxQueued = 20000;

    /// <summary>
    /// Guards writer creation, every file operation (append, rotation, clear) and _headerWritten.
    /// </summary>
    private static readonly object _fileLock = new();
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes, checked before each append, so a file can pass it by one
    /// batch before rotating.
    /// </summary>
    public const long MaxBytes = 8 * 1024 * 1024;
    private const int FlushIntervalMs = 250;
    /// <summary>
    /// The two enabling sources are kept apart so ApplySettings can detect an on/off transition.
    /// </summary>
    private static volatile bool _settingEnabled;
    private static volatile bool _markerEnabled;
    /// <summary>
    /// Reset by rotation and Clear so the next file starts with a header.
    /// </summary>
    private static bool _headerWritten;
    /// <summary>
    /// Makes repeated Start calls no-ops, so the tees and handlers are installed once.
    /// </summary>
    private static bool _started;

    public static string Directory => AppSettings.ConfigDirectory();
    public static string LogPath => Path.Combine(Directory, "cymerex_diag.log");
    public static string PreviousLogPath => LogPath + ".1";

    public static bool IsEnabled => _settingEnabled || _markerEnabled;
    public static bool EnabledByMarker => _markerEnabled;

    public static event Action? Written;

    public static void Start()
    {
        if (_started) return;
        _started = true;

        // Tee stdout + stderr into the diagnostic log.
        try
        {
            // Each tee wraps the current writer, so output still reaches the console; stderr lines
            // get a "stderr " prefix.
            Console.SetOut(new TeeWriter(Console.Out, DiagCat.App));
            Console.SetError(new TeeWriter(Console.Error, DiagCat.App, "stderr "));
        }
        catch
        {
        }

        ApplySettings(AppSettings.Current);
        // The marker files are re-checked here too, since ApplySettings calls MarkerPresent each
        // time.
        AppSettings.Changed += name =>
        {
            if (name == nameof(AppSettings.DiagnosticLoggingEnabled) || name == "*")
                ApplySettings(AppSettings.Current);
        };
        // Drains queued lines when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    }

    /// <summary>A diag_on.txt file dropped in the config folder (or a
    /// CymeRex_diag_on.txt in the user's home directory) forces logging on,
    /// even if the GUI never reached Settings to tick the box.</summary>
    private static bool MarkerPresent()
    {
        try
        {
            // The config folder is checked before the home directory; any exception counts as no
            // marker.
            if (File.Exists(Path.Combine(Directory, "diag_on.txt"))) return true;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (File.Exists(Path.Combine(home, "CymeRex_diag_on.txt"))) return true;
        }
        catch
        {
        }

        return false;
    }

    public static void ApplySettings(AppSettings s)
    {
        // Captured before both flags change so the transition can be compared.
        var was = IsEnabled;
        _settingEnabled = s.DiagnosticLoggingEnabled;
        _markerEnabled = MarkerPresent();
        // The enable notice passes Write's check because IsEnabled is already true; the disable
        // notice needs force because logging is now off.
        if (IsEnabled && !was)
            Write(DiagCat.App, "diagnostic logging enabled");
        else if (!IsEnabled && was)
            Write(DiagCat.App, "diagnostic logging disabled", force: true);
    }

    public static void Log(DiagCat category, string message)
    {
        if (!IsEnabled) return;           // cheap no-op when off
        Write(category, message);
    }

    private static void Write(DiagCat category, string message, bool force = false)
    {
        try
        {
            // force lets the "disabled" notice through after both flags went false.
            if (!force && !IsEnabled) return;
            // When full, the line is counted as dropped instead of queued.
            if (_queue.Count >= MaxQueued)
            {
                Interlocked.Increment(ref _dropped);
                return;
            }

            // Category is upper-cased and padded to six, thread id to three: App on thread 5 gives
            // "APP    T5   message".
            _queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {category.ToString().ToUpperInvariant(),-6} T{Environment.CurrentManagedThreadId,-3} {message}");
            // No thread exists until the first line is queued.
            EnsureWriter();
        }
        catch
        {
        }
    }

    private static void EnsureWriter()
    {
        // Checked again inside the lock; once _stopping is set no thread is started, so later
        // lines wait for a direct Flush.
        if (_writer is not null || _stopping) return;
        lock (_fileLock)
        {
            if (_writer is not null || _stopping) return;
            _writer = new Thread(WriterLoop) { IsBackground = true, Name = "CymeRex-DiagLog" };
            _writer.Start();
        }
    }

    private static void WriterLoop()
    {
        while (!_stopping)
        {
            // Sleeping first lets lines accumulate into one batch per 250 ms interval.
            Thread.Sleep(FlushIntervalMs);
            Flush();
        }

        Flush();   // final drain on the way out
    }

    public static void Flush()
    {
        // The dropped-lines notice is only written when some lines are also queued.
        if (_queue.IsEmpty) return;
        try
        {
            var sb = new StringBuilder();
            // Draining happens outside the file lock, so producers keep enqueuing during disk I/O.
            while (_queue.TryDequeue(out var line))
                sb.Append(line).Append('\n');

            // Exchange reads and zeroes in one step so each drop is reported once.
            var dropped = Interlocked.Exchange(ref _dropped, 0);
            if (dropped > 0)
                sb.Append($"[----------] APP    ---  {dropped} line(s) dropped — logging could not keep up\n");

            lock (_fileLock)
            {
                // Recreated on every batch in case the folder was removed.
                System.IO.Directory.CreateDirectory(Directory);
                // Rotation runs before the header check, so a freshly rotated file gets its header
                // in this same batch.
                RotateIfTooBig();
                if (!_headerWritten)
                {
                    _headerWritten = true;
                    sb.Insert(0, BuildSessionHeader());
                }

                AppendOwnerOnly(LogPath, sb.ToString());
            }

            // Raised after the lock is released.
            Written?.Invoke();
        }
        catch
        {
        }
    }

    // Open the log append-only, created owner-only (0600) outside Windows.
    private static void AppendOwnerOnly(string path, string text)
    {
        // Share ReadWrite lets other readers open the file while it is appended.
        var options = new FileStreamOptions
        {
            Mode = FileMode.Append, Access = FileAccess.Write, Share = FileShare.ReadWrite,
        };
        // UnixCreateMode applies only when the file is created; an existing file keeps its
        // permissions.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, options);
        // UTF-8 without a byte order mark, so appends never insert one mid-file.
        var bytes = new UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void RotateIfTooBig()
    {
        try
        {
            var fi = new FileInfo(LogPath);
            // A missing file or one under MaxBytes is left alone.
            if (!fi.Exists || fi.Length < MaxBytes) return;
            // Only one backup generation is kept; the older one is deleted first.
            if (File.Exists(PreviousLogPath)) File.Delete(PreviousLogPath);
            File.Move(LogPath, PreviousLogPath);
            _headerWritten = false;
        }
        catch
        {
        }
    }

    /// <summary>Delete both the current and the previous log file.</summary>
    public static bool Clear(out string error)
    {
        error = "";
        try
        {
            // Pending lines are written first, so they are deleted with the file instead of
            // starting the new one.
            Flush();
            lock (_fileLock)
            {
                if (File.Exists(LogPath)) File.Delete(LogPath);
                if (File.Exists(PreviousLogPath)) File.Delete(PreviousLogPath);
                _headerWritten = false;
            }

            Written?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Returns true only when both deletions succeeded; otherwise the exception message is
            // handed back.
            error = ex.Message;
            return false;
        }
    }

    private static string BuildSessionHeader()
    {
        var sb = new StringBuilder();
        // The leading newline separates this banner from a previous session in the same file.
        sb.Append("\n========================================================================\n");
        try
        {
            sb.Append($"CymeRex diagnostic log — session started {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
            sb.Append($"  CymeRex version : {HelpInfo.Version} (Linux)\n");
            sb.Append($"  System         : {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})\n");
            sb.Append($"  Distribution   : {HelpInfo.Distribution()}\n");
            // Only the presence of DISPLAY and WAYLAND_DISPLAY is shown, using Env's "-" for unset
            // or blank.
            sb.Append($"  Session        : {Env("XDG_SESSION_TYPE")}  desktop: {Env("XDG_CURRENT_DESKTOP")}  X display: {(Env("DISPLAY") == "-" ? "no" : "yes")}  Wayland: {(Env("WAYLAND_DISPLAY") == "-" ? "no" : "yes")}\n");
            sb.Append($"  .NET           : {RuntimeInformation.FrameworkDescription}\n");
            sb.Append($"  Processors     : {Environment.ProcessorCount}\n");
            // Its own try keeps a failing summary from skipping the lines after it.
            try { sb.Append($"  Features       : {FeatureGate.Summary()}\n"); } catch { }
            sb.Append("  Keys are logged by CLASS only (letter/digit/sym) — never the character typed.\n");
        }
        catch
        {
        }

        // Appended outside the try, so the banner is closed even if a line above threw.
        sb.Append("========================================================================\n");
        return sb.ToString();
    }

    private static string Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    /// <summary>Final marker + drain.</summary>
    public static void Shutdown()
    {
        try
        {
            // Logged before _stopping is set so it is part of the final drain.
            if (IsEnabled) Write(DiagCat.App, "shutting down");
            // The loop exits after its current sleep and flushes once more; this Flush runs on the
            // calling thread.
            _stopping = true;
            Flush();
        }
        catch
        {
        }
    }

    /// <summary>Privacy class of a keystroke we log — the character itself is
    /// never recorded (it could be a password).</summary>
    public static string KeyName(string? key)
    {
        if (string.IsNullOrEmpty(key)) return "Key(?)";
        var k = key.Trim();
        // "a" gives Key(letter), "7" Key(digit), "#" Key(sym).
        if (k.Length == 1) return char.IsLetter(k[0]) ? "Key(letter)" : char.IsDigit(k[0]) ? "Key(digit)" : "Key(sym)";
        // Digit-row names such as "D5" count as digits.
        if (k.Length == 2 && k[0] == 'D' && char.IsDigit(k[1])) return "Key(digit)";
        if (k.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) || k.StartsWith("KP_", StringComparison.Ordinal))
            return k.Length > 0 && char.IsDigit(k[^1]) ? "Key(numpad digit)" : "Key(numpad op)";
        if (k.StartsWith("Oem", StringComparison.Ordinal)) return "Key(sym)";
        // "F1" through "F99" are returned as-is; "F" alone or "Fx" fail the parse and fall
        // through.
        if (k.Length <= 3 && k[0] == 'F' && int.TryParse(k.AsSpan(1), out _)) return k;   // F-keys name no character
        // Named non-character keys pass through unchanged, with Back and BackSpace normalized to
        // "Backspace".
        return k switch
        {
            "Back" or "BackSpace" => "Backspace",
            "Tab" or "Esc" or "Escape" or "Return" or "Enter" or "Space" or "space"
                => k,
            "Left" or "Right" or "Up" or "Down" or "Home" or "End" or "PageUp" or "Prior" or "Next" or "PageDown" or "Insert"
                or "Delete" or "CapsLock" or "Caps_Lock" or "NumLock" or "Num_Lock" or "Scroll" or "Scroll_Lock"
                or "Print" or "PrintScreen" or "Pause" => k,
            "LeftShift" or "RightShift" or "Shift_L" or "Shift_R" or "LeftCtrl" or "RightCtrl" or "Control_L" or "Control_R"
                or "LeftAlt" or "RightAlt" or "Alt_L" or "Alt_R" or "Meta_L" or "Meta_R" or "LWin" or "RWin" or "Super_L" or "Super_R"
                => k,
            _ => "Key(sym)",   // unknown = assume it could be anything; never log raw
        };
    }

    /// <summary>Passes console writes through to the original console and,
    /// while logging is enabled, also captures them line by line into the
    /// log.</summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly DiagCat _cat;
        private readonly string _prefix;
        /// <summary>
        /// Holds the partial line until a newline or the length cap emits it.
        /// </summary>
        private readonly StringBuilder _line = new();
        /// <summary>
        /// Per-tee lock, since console writes can come from several threads.
        /// </summary>
        private readonly object _gate = new();

        public TeeWriter(TextWriter inner, DiagCat cat, string prefix = "")
        {
            _inner = inner;
            _cat = cat;
            _prefix = prefix;
        }

        public override Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            _inner.Write(value);
            // The console write happens even when logging is off; Capture then returns early.
            Capture(value);
        }

        public override void Write(string? value)
        {
            _inner.Write(value);
            if (value is null || !IsEnabled) return;
            foreach (var c in value) Capture(c);
        }

        public override void WriteLine(string? value)
        {
            // The value is emitted as one entry without scanning, so embedded newlines stay inside
            // it.
            _inner.WriteLine(value);
            if (!IsEnabled) return;
            lock (_gate)
            {
                _line.Append(value);
                Emit();
            }
        }

        public override void Write(char[] buffer, int index, int count)
        {
            _inner.Write(buffer, index, count);
            if (!IsEnabled) return;
            // Only the requested slice of the buffer is captured.
            for (var i = index; i < index + count; i++) Capture(buffer[i]);
        }

        private void Capture(char c)
        {
            if (!IsEnabled) return;
            lock (_gate)
            {
                // "\n" ends a line and "\r" is dropped, so CRLF and LF output log the same.
                if (c == '\n')
                    Emit();
                else if (c != '\r')
                    _line.Append(c);

                // A line longer than 8000 characters is split across several entries.
                if (_line.Length > 8000)   // bound a runaway line
                    Emit();
            }
        }

        private void Emit()
        {
            var line = _line.ToString();
            _line.Clear();
            // Empty lines are not logged.
            if (line.Length > 0)
                DiagnosticLog.Write(_cat, _prefix + line);
        }

        /// <summary>
        /// Only the console is flushed; a partial line stays buffered until its newline.
        /// </summary>
        public override void Flush() => _inner.Flush();
    }
}
