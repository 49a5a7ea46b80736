using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// One copy per user. The first launch holds an exclusive lock file and listens on a Unix
    /// socket beside it; a later launch finds the lock taken and connects to the socket, which is
    /// the whole message. No X connection is involved, so this can run before XInitThreads.
    /// </summary>
    public static class SingleInstance
    {
        private static FileStream? _lock;
        private static Socket? _listener;

        [DllImport("libc")] private static extern uint getuid();

        // $XDG_RUNTIME_DIR is per user already; the /tmp fallback gets a private folder.
        private static string Dir()
        {
            var run = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (!string.IsNullOrEmpty(run) && Directory.Exists(run)) return run;
            var dir = $"/tmp/cymerex-{getuid()}";
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
            else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return dir;
        }

        private static string SocketPath => Path.Combine(Dir(), "cymerex.sock");

        /// <summary>True when this process is the one copy. The lock is an exclusive open
        /// (flock), so a second attempt fails even inside the same process.</summary>
        public static bool TryAcquire()
        {
            try
            {
                _lock = new FileStream(Path.Combine(Dir(), "cymerex.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException) { return false; }
            // Any other failure (no writable folder) must not keep the program from starting.
            catch (Exception ex) { Console.WriteLine("[single] no lock: " + ex.Message); return true; }
        }

        /// <summary>Tells the running copy that another launch happened.</summary>
        public static void SignalRunningCopy()
        {
            try
            {
                using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                s.Connect(new UnixDomainSocketEndPoint(SocketPath));
            }
            catch (Exception ex) { Console.WriteLine("[single] running copy not reached: " + ex.Message); }
        }

        /// <summary>Runs <paramref name="onSecondLaunch"/> on the UI thread for every later launch.</summary>
        public static void StartListening(Action onSecondLaunch)
        {
            try
            {
                var path = SocketPath;
                // We hold the lock, so a socket file left here is from a copy that crashed.
                File.Delete(path);
                var l = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                l.Bind(new UnixDomainSocketEndPoint(path));
                l.Listen(4);
                _listener = l;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            using var c = await l.AcceptAsync();
                            Dispatcher.UIThread.Post(onSecondLaunch);
                        }
                    }
                    catch (Exception) { } // Shutdown closed the socket
                });
            }
            catch (Exception ex) { Console.WriteLine("[single] not listening: " + ex.Message); }
        }

        public static void Shutdown()
        {
            try
            {
                _listener?.Dispose();
                if (_listener != null) File.Delete(SocketPath);
            }
            catch { }
            _listener = null;
            // The lock file stays: deleting it would let a starting copy lock a different file.
            _lock?.Dispose();
            _lock = null;
        }
    }
}
