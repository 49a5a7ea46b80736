using Avalonia.Controls;
using Avalonia.Threading;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Behaviour;

/// <summary>
/// Connects the system behaviours to the panel's window/canvas, per the app's current settings.
/// Call once after the window and canvas exist; call <see cref="Dispose"/> on shutdown.
/// Exposes <see cref="Idle"/> so the settings page can start the idle test where it knows when
/// the test is over (its "Done" button).
/// </summary>
public sealed class SurfaceBehaviours : IDisposable
{
    public IdleAnimator? Idle { get; }

    readonly Func<bool> _isRevealed;
    readonly Action _summonAtPointer;
    readonly Action _dismiss;

    public SurfaceBehaviours(Window surface, Canvas canvas, Control floater,
        Func<bool> isRevealed, Func<bool> isLockedOpen, Func<bool> isDormant,
        Action summonAtPointer, Action dismiss, Action<string>? onPinned = null,
        Func<double, double, (double, double)>? clampFloater = null)
    {
        _isRevealed = isRevealed;
        _summonAtPointer = summonAtPointer;
        _dismiss = dismiss;
        var s = AppSettings.Current;

        // Each behaviour starts only when its feature is available; Dispose stops all of them
        // regardless.
        if (FeatureGate.IsAvailable(Feature.GameMode))
            GameMode.Start(isRevealed, dismiss);
        if (FeatureGate.IsAvailable(Feature.HotCorners))
            HotCorners.Start(() => !isRevealed() && !isLockedOpen() && !isDormant(), summonAtPointer);
        if (FeatureGate.IsAvailable(Feature.NewItemPrompts))
            NewItemPrompts.Start(onPinned);
        WaitWatchdog.ApplySettings(s);
        if (FeatureGate.IsAvailable(Feature.AudienceMonitor))
            AudienceMonitor.Apply(s);
        if (FeatureGate.IsAvailable(Feature.IdleAnimations))
            Idle = new IdleAnimator(surface, canvas, floater, isRevealed, isDormant, clampFloater);

        Console.WriteLine("[behaviour] idle time source: " + IdleTime.Source);

        // First run: small delay so the panel is up and settled before the dialog appears over it.
        DispatcherTimer.RunOnce(() => SummonSetupWindow.ShowFirstRunIfNeeded(AppSettings.Current, FlashOpenForTest), TimeSpan.FromSeconds(1.5));
    }

    /// <summary>
    /// Opens CymeRex at the pointer and shuts it again after a second, so the user can test a gesture — the dialog stays in front.
    /// </summary>
    public void FlashOpenForTest()
    {
        _summonAtPointer();
        // The check on dismiss leaves the panel alone if it was already closed during that second.
        DispatcherTimer.RunOnce(() =>
        {
            if (_isRevealed())
            {
                _dismiss();
            }
        }, TimeSpan.FromSeconds(1));
    }

    /// <summary>Opens the summon-gesture setup anytime (Settings › Inputs › "Set how to open CymeRex...").</summary>
    public void OpenSummonSetup()
    {
        try
        {
            new SummonSetupWindow(AppSettings.Current, isFirstRun: false, FlashOpenForTest).Show();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[summon-setup] " + ex.Message);
        }
    }

    public bool TestIdleAnimation() => Idle?.StartIdleAnimationTest() == true;

    /// <summary>
    /// True while a mouse-button summon must be ignored: either the gesture-setup dialog needs the press for its own preview, or game-safety should block the Game Mode wake.
    /// </summary>
    public bool SuppressMouseSummon => SummonSetupWindow.IsRecording || GameMode.ShouldSuppressGlobalGestures(_isRevealed());

    public void Dispose()
    {
        GameMode.Stop();
        HotCorners.Stop();
        NewItemPrompts.Stop();
        WaitWatchdog.Shutdown();
        AudienceMonitor.Stop();
        GpuCounters.Stop();
        SelfRepair.StopAll();
        Idle?.Dispose();
    }
}
