using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZaldeDor;
using Avalonia;
using Avalonia.Themes.Fluent;

namespace ZaldeDor
{
    /// <summary>
    /// Entry point; the order of steps in Main matters, since the single-instance check and the
    /// Xlib thread setup must both come before any window or X connection is made.
    /// </summary>
    class Program
    {
        // The .desktop entry's secondary actions arrive as command-line
        // switches; App.StartPanel tells the app which panel to surface on open.
        [STAThread]
        public static void Main(string[] args)
        {
            // stdout may be redirected (journal/file), so flush both streams
            // the moment they're written to keep their lines in order.
            Console.SetOut(new System.IO.StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // Both streams are swapped before anything else can print, so no earlier output is
            // left in an unflushed writer.
            Console.SetError(new System.IO.StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            // One copy only. The first launch wins; later ones signal the
            // running copy, show a notice and exit.
            if (!ZaldeDor.Platform.SingleInstance.TryAcquire())
            {
                // Only a later copy reaches this branch; it signals the running one, shows a
                // three-second notice and exits with code 0, so a duplicate launch is not reported
                // as a failure.
                ZaldeDor.Platform.SingleInstance.SignalRunningCopy();
                ZaldeDor.Layouts.LayoutToast.Show("CymeRex",
                    "CymeRex is already running — only one copy can run at a time. The running copy was brought to the front.",
                    3000);
                System.Environment.Exit(0);
                return;
            }
            // MUST be the first X-related thing run: X11 only honours
            // XInitThreads when it precedes any X connection, so doing it
            // later silently leaves Xlib without its lock.
            ZaldeDor.Platform.X11Pointer.InitThreadsEarly();
            // Initialise the shell's services only after the Xlib lock is live.
            ZaldeDor.Info.InfoStartup.Init();
            // Only logs the exception; the handler does not keep the process alive once the
            // runtime treats the exception as fatal.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Console.Error.WriteLine("[fatal] " + (e.ExceptionObject as Exception)?.ToString());
                Console.Error.Flush();
            };

            // --selftest: run the capability checks and exit with 0 on success,
            // 1 on failure. Needs no display.
            if (args.Contains("--selftest"))
            {
                // Runs after InfoStartup.Init, so the self-test sees initialised services, but
                // before Avalonia starts, which is why it needs no display.
                Environment.ExitCode = ZaldeDor.Diagnostics.SelfTest.Run() ? 0 : 1;
                return;
            }
            // --caps: print what the desktop affords and which features the
            // gate hides on it. Also needs no display.
            if (args.Contains("--caps"))
            {
                Console.WriteLine(ZaldeDor.Platform.Capabilities.Describe());
                Console.WriteLine(ZaldeDor.Platform.FeatureGate.Summary());
                Console.WriteLine();
                Console.WriteLine("features:");
                // Each feature gets one line: a fixed-width SHOWN/HIDDEN marker, its name padded
                // to 20 columns, then the reason it is unavailable.
                foreach (var f in ZaldeDor.Platform.FeatureGate.AllFeatures)
                    Console.WriteLine($"  {(ZaldeDor.Platform.FeatureGate.IsAvailable(f) ? "SHOWN " : "HIDDEN")}  {f,-20} {ZaldeDor.Platform.FeatureGate.WhyUnavailable(f)}");
                return;
            }

            // Panel chosen by the .desktop entry's secondary actions,
            // checked in order: userapps, files, notepad, openapps, bindings.
            App.StartPanel =
                args.Contains("--userapps") ? App.Panel.UserApps
              : args.Contains("--files")    ? App.Panel.Files
              : args.Contains("--notepad")  ? App.Panel.Notepad
              : args.Contains("--openapps") ? App.Panel.OpenApps
              : args.Contains("--bindings") ? App.Panel.Bindings
              : App.Panel.Dot;

            // Reached only when neither --selftest nor --caps was given; this call blocks until
            // the last window closes.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }

        // True when running under WSL or on a machine whose DMI data names
        // a hypervisor.
        private static bool RunningVirtualised()
        {
            // WSLg exports WSL_DISTRO_NAME; real Windows desktops and bare
            // Linux don't.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSL_DISTRO_NAME")))
                return true;
            // Otherwise the DMI vendor/product strings name the hypervisor.
            string id = "";
            // A file that can't be read is skipped, so a missing or restricted DMI entry only
            // narrows the match and never throws.
            foreach (var f in new[] { "/sys/class/dmi/id/sys_vendor",
                                      "/sys/class/dmi/id/product_name",
                                      "/sys/class/dmi/id/board_vendor" })
                try { id += " " + System.IO.File.ReadAllText(f); } catch { }
            // Lower-cased once so every marker below matches regardless of how the firmware
            // capitalises its vendor strings.
            id = id.ToLowerInvariant();
            return new[] { "virtualbox", "innotek", "vmware", "qemu", "kvm", "bochs",
                           "xen", "parallels", "virtual machine", "hyper-v", "bhyve" }
                .Any(m => id.Contains(m));
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .AfterSetup(a =>
                {
                    // A cancelled task surfacing on the UI thread is logged
                    // and marked handled instead of taking the app down.
                    Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
                    {
                        // Only cancellations are swallowed; every other exception stays unhandled
                        // and takes its normal path.
                        if (e.Exception is OperationCanceledException)
                        {
                            System.Console.Error.WriteLine(
                                $"[ui] cancelled task reached the UI thread, ignored: {e.Exception.Message}");
                            e.Handled = true;
                        }
                    };
                });
    }
}
