using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Info;
using ZaldeDor.Layouts;
using ZaldeDor.Licensing;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.Settings;
using ZaldeDor.Surface;

namespace ZaldeDor;

public class App : Application
{
    public enum Panel
    {
        Dot,
        UserApps,
        Files,
        Notepad,
        OpenApps,
        Bindings
    }

    /// <summary>Chosen before the app starts, so the first window Avalonia builds is
    /// already the right one.</summary>
    public static Panel StartPanel { get; set; } = Panel.Dot;

    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, none of this setup runs and only the base call happens.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // One capability report at launch: the user sees at once why a feature
            // is missing on their setup instead of a feature silently not working.
            Console.WriteLine("[cymerex] " + FeatureGate.Summary());

            // Wayland is not officially supported yet (summoning, the mouse and window
            // control need X11): speak up once instead of degrading in silence.
            if (Capabilities.IsWaylandSession && !Capabilities.IsWslHost)
            {
                LayoutToast.Show("CymeRex needs an X11 session",
                    "This is a Wayland session, so summoning, the mouse and window control will only partly work. "
                    + "Log out and pick an X11 session at the login screen (e.g. \"Plasma (X11)\" or \"Ubuntu on Xorg\"). "
                    + "Wayland support is planned.");
            }

            // Registered once for the whole app, so every later Window passes through this
            // handler, including dialogs opened long after launch.
            Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<Avalonia.Controls.Window>(
                (w, _) =>
                {
                    // A panel opened by the user must take the keyboard: under an X11 window
                    // manager that also a new window does not by itself. One tick later.
                    if (w is Surface.CymeRexSurface || !w.ShowActivated) return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            // The window may have closed or hidden before this posted callback
                            // runs. Any failure is swallowed so activation can never break the
                            // opening of a window.
                            if (w.IsVisible && w.TryGetPlatformHandle() is { } h)
                                X11Windows.Activate(h.Handle);
                        }
                        catch
                        {
                        }
                    }, DispatcherPriority.Background);
                });
            foreach (var gone in FeatureGate.Unavailable)
                Console.WriteLine($"[cymerex] hidden: {gone} - {FeatureGate.WhyUnavailable(gone)}");

            IconIndex.Warm();
            // Stand-in for the missing native Windows tooltip.
            TwoTierTooltip.Install();

            // The second-launch callback only acts when the main window is a CymeRexSurface. With
            // Bindings as the start panel, a second launch brings nothing up.
            desktop.MainWindow = Create(StartPanel);
            // The program lives as long as its main window: Exit and Restart close the surface,
            // and Settings or a tool window left open must not keep the process running.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // A second launch hands itself to this process instead of starting another one.
            SingleInstance.StartListening(() =>
                (desktop.MainWindow as Surface.CymeRexSurface)?.ShowFromOutside());
            desktop.Exit += (_, _) =>
            {
                // Guarded so that a failure while saving progress still lets
                // SingleInstance.Shutdown run on exit.
                try { LicenseManager.PersistProgress(final: true); } catch { }
                SingleInstance.Shutdown();
            };

            // One quiet line: which tier this run is on.
            Console.WriteLine("[licence] " + (LicenseManager.IsLicensed() ? "activated"
                : LicenseManager.IsTrialActive()
                    ? $"trial, {LicenseManager.FormatDaysHours(LicenseManager.TrialHoursRemaining())} left"
                    : "free tier") + (FeatureTier.IsForcedFreeForTesting
                ? $" (CymeRex_force_free.txt present: forced free)" : ""));

            // Without an activation or a trial, the licence dialog opens once this launch's
            // window is up.
            if (!LicenseManager.IsLicensed() && !LicenseManager.IsTrialActive())
            {
                Dispatcher.UIThread.Post(() =>
                {
                    try { new Licensing.LicenseDialog().Show(); }
                    catch (Exception e) { Console.WriteLine("[licence] dialog: " + e.Message); }
                }, DispatcherPriority.Background);
            }

            // Licence check in the background after a short delay; the dialog opens when it
            // reports back.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                await LicenseManager.BackgroundVerifyAsync(message =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Failures here are dropped without a log line, unlike the launch-time
                        // dialog above.
                        try { new Licensing.LicenseDialog().Show(); } catch { }
                    }));
                // Demo hours are added as the program runs, not only at exit, so that a run that
                // is killed still counts.
                using var tick = new PeriodicTimer(TimeSpan.FromMinutes(1));
                while (await tick.WaitForNextTickAsync()) LicenseManager.PersistProgress(final: false);
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Dot and any value not listed fall through to a plain CymeRexSurface. UserApps is built
    /// without TryCreate, so an exception there reaches the caller.
    /// </summary>
    private static Window Create(Panel panel) => panel switch
    {
        Panel.UserApps => new CymeRexSurface { StartPanel = "User" },
        Panel.Files => TryCreate(() => new CymeRexSurface { StartPanel = "Files" }, "Surface"),

        Panel.Notepad => TryCreate(() => new CymeRexSurface { StartPanel = "Notepad" }, "Surface"),

        Panel.OpenApps => TryCreate(() => new CymeRexSurface { StartPanel = "Oapps" }, "Surface"),
        Panel.Bindings => TryCreate(BindingsEditor, "Bindings"),
        _ => new CymeRexSurface()
    };

    /// <summary>
    /// The click-bindings editor on the live bindings, saved after every change as the Settings
    /// window does it.
    /// </summary>
    private static Window BindingsEditor()
    {
        var w = new BindingsWindow(AppSettings.Current.Clicks);
        w.BindingsChanged += (_, _) =>
        {
            var r = AppSettings.Current.Save();
            if (!r.Ok) Console.WriteLine("[cymerex] " + r.Message);
            AppSettings.NotifyChanged(nameof(AppSettings.Clicks));
        };
        return w;
    }

    // A panel that fails to construct on some setup must not take the whole app down with
    // it: fall back to CymeRex itself and say what happened.
    private static Window TryCreate(Func<Window> make, string name)
    {
        // Only construction is guarded. The fallback surface is built outside the try, so if it
        // throws as well, that exception propagates.
        try { return make(); }
        catch (Exception ex)
        {
            Console.WriteLine($"[cymerex] the {name} panel failed to open: {ex.GetType().Name}: {ex.Message}");
            return new CymeRexSurface();
        }
    }
}
