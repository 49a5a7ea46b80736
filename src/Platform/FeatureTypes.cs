namespace ZaldeDor.Platform
{
    /// <summary>
    /// What the desktop affords. Declaration order is the order Capabilities.Describe prints;
    /// PointerPosition comes first, so a default value reads as it.
    /// </summary>
    public enum Capability
    {
        PointerPosition, WindowPlacement, Transparency, AlwaysOnTop,
        WindowList, WindowActivate, WindowClose, WindowMinimise, WindowMaximise,
        GlobalHotkeys, GlobalMouseHook, ScreenCapture, WindowThumbnails, SystemTray,
        ClipboardMonitor, ExtraMouseButtons, RichTextEditor, VoiceDictation, VideoCapture,
    }

    /// <summary>The user-facing components FeatureGate shows or hides.</summary>
    public enum Feature
    {
        FloaterDot, UserAppsPanel, FilesPanel, NotepadPanel, OpenAppsPanel, LivePreviewPanel,
        Magnifier, ColourPicker, ScreenRuler, ScreenRecorder, ClipboardHistory, MouseDistance,
        GlobalHotkeys, TrayIcon, ExtraMouseButtons, RichTextEditing, VoiceDictation, Webcam,
        HotCorners, PullToMouse, NewItemPrompts, IdleAnimations, GameMode, SummonSetup,
        DoNotDisturb, AudienceMonitor, GpuCounters, GpuMemoryCounters,
    }
}
