using System;
using ZaldeDor.Bindings;
using ZaldeDor.Licensing;
using ZaldeDor.Panels;
using ZaldeDor.Platform;
using ZaldeDor.WindowLayout;

namespace ZaldeDor.Surface;

/// <summary>
/// The runners of the shortcut actions that act on the surface: ActionDispatcher registers the
/// tool, layout and capture ones itself. Voice to Text and the Fitts's Law pair have no engine on
/// Linux (ToolsMenu, FeatureGate), so they get no runner and stay out of the action list.
/// </summary>
internal static class SurfaceActions
{
    public static void Register(CymeRexSurface s, Func<bool> isRevealed)
    {
        ActionDispatcher.Register(CymeRexActions.VizCymeRex, () =>
        {
            if (isRevealed()) s.Dismiss();
            else s.Reveal();
        });
        ActionDispatcher.Register(CymeRexActions.HideEverything, s.Dismiss);
        ActionDispatcher.Register(CymeRexActions.ToggleLockOpen, () => s.LockedOpen = !s.LockedOpen);
        ActionDispatcher.Register(CymeRexActions.ToggleDormantFloater, () => s.Dormant = !s.Dormant);
        ActionDispatcher.Register(CymeRexActions.ToggleAnchorPanels, () => s.SetPositionsLocked(!PanelHost.PositionsLocked));
        ActionDispatcher.Register(CymeRexActions.LoadSettingsBackup, s.LoadSettingsBackup);
        ActionDispatcher.Register(CymeRexActions.StartupLayout, s.HomePositions);
        // Gated like the Window Layout menu item it repeats, which asks before it closes anything.
        ActionDispatcher.Register(CymeRexActions.ForceCloseAllWindows, () =>
        {
            if (FeatureTier.Require("Layout.WindowLayout")) _ = WindowArranger.CloseAll(s);
        }, () => Capabilities.Has(Capability.WindowList));
        ActionDispatcher.Register(CymeRexActions.OpenSettings, s.OpenSettings);
        ActionDispatcher.Register(CymeRexActions.CopyHoveredItem, () => _ = s.CopyHoveredItem());
        ActionDispatcher.Register(CymeRexActions.PinPreview, s.PinShowingPreview,
            () => FeatureGate.IsAvailable(Feature.LivePreviewPanel));
        ActionDispatcher.Register(CymeRexActions.UndoWindowOverrides, () => OpenAppsContent.RestoreAllWindowOverrides(),
            () => FeatureGate.IsAvailable(Feature.OpenAppsPanel));
    }
}
