/*
 * Builds the transparent, always-on-top window that holds the small round floater, defines the
 * colour palette for each theme, imports settings from a JSON file, and handles right-button
 * gestures on the floater. A right press arms the gesture and records its start point. Movement
 * past FloaterDragDistance marks it as a drag. The release then either starts a VNote or does the
 * normal open. The fields _floaterRightDown, _vnotePending and _floaterRightDownPt carry the
 * gesture between the three handlers, so the press handler must run before the move and release
 * handlers. A VNote captures a selected screen region and shows it scaled in a window placed
 * beside the floater on the floater's monitor.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using ZaldeDor.Behaviour;
using ZaldeDor.Capture;
using ZaldeDor.Layouts;
using ZaldeDor.Panels;
using ZaldeDor.Tools;
using ZaldeDor.Settings;
using Avalonia.Themes.Fluent;

namespace ZaldeDor.Surface;

public partial class CymeRexSurface : Window, ILayoutSurface
{
    // Per-theme accents: every literal colour that is part of a palette lives here.
    private sealed record ThemePalette(
        IBrush PanelBg, IBrush PanelBorder, IBrush OappsBg, IBrush OappsBorder,
        IBrush UserBg, IBrush NavBar, IBrush Text, IBrush GripFiles, IBrush GripUser);

    /// <summary>
    /// Nine colour strings, one for each of the nine ThemePalette members; each of the four
    /// palettes has the same count.
    /// </summary>
    private static readonly ThemePalette Dark = MakePalette(new[] {
        "#FF050B14", "#5500AAFF", "#FF000000", "#55FFFFFF", "#FF001530", "#33FFFFFF",
        "#FFFFFFFF", "#FFFF00FF", "#FF00FFFF" });

    private static readonly ThemePalette Light = MakePalette(new[] {
        "#FFF0F8FF", "#AA0060CC", "#FFF5F5F5", "#AA0060CC", "#FFE8F2FF", "#330060CC",
        "#FF111111", "#FF8800CC", "#FF008080" });

    private static readonly ThemePalette HcDark = MakePalette(new[] {
        "#FF000000", "#FFFFFFFF", "#FF000000", "#FFFFFFFF", "#FF000000", "#FF1A1A1A",
        "#FFFFFFFF", "#FFFFFF00", "#FFFFFF00" });

    private static readonly ThemePalette HcLight = MakePalette(new[] {
        "#FFFFFFFF", "#FF000000", "#FFFFFFFF", "#FF000000", "#FFFFFFFF", "#FFE0E0E0",
        "#FF000000", "#FF0000CC", "#FF006600" });

    // Rec. 601 luma of an RGB colour (alpha ignored).
    internal static double Luma(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

    // the window layout: a transparent, undecorated, always-on-top canvas
    // holding the round floater
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Title = "CymeRex";
            WindowDecorations = WindowDecorations.None;
            Background = new ImmutableSolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Topmost = true;
            ShowInTaskbar = false;
            CanResize = false;

            var canvas = new Canvas
            {
                Name = "MainCanvas",
                Background = new ImmutableSolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF)),
            };
            var floater = new Border
            {
                Name = "Floater",
                Width = 15,
                Height = 15,
                CornerRadius = new CornerRadius(7.5),
                Background = new ImmutableSolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x78, 0xD7)),
                BorderBrush = new ImmutableSolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                ZIndex = 50,
            };
            canvas.Children.Add(floater);
            Content = canvas;

            var scope = new NameScope();
            scope.Register("MainCanvas", canvas);
            scope.Register("Floater", floater);
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }
        var names = this.FindNameScope();
        MainCanvas = names?.Find<Canvas>("MainCanvas")!;
        Floater = names?.Find<Border>("Floater")!;
    }

    async Task ImportSettingsAsync()
    {
        var storage = StorageProvider;
        var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Import CymeRex Settings", AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("CymeRex Settings") { Patterns = new[] { "*.json" } } },
        });
        // Nothing happens when the picker is cancelled or the chosen file has no local path.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null; if (path == null) return;
        ImportSettingsFrom(path);
    }

    // The settings file at path replaces the current settings; also the Load Settings Backup action.
    internal void ImportSettingsFrom(string path)
    {
        // If the file fails to load, a toast is shown and the current settings stay untouched.
        var loaded = AppSettings.Load(path, moveAside: false); if (loaded.LoadFailed) { LayoutToast.Show("Import Error", "The file did not contain valid CymeRex settings.", 3000); return; }
        // The existing settings file is copied to a .bak file, overwriting any earlier backup. A
        // failed backup is only logged, and the import still goes ahead.
        string settingsPath = AppSettings.DefaultPath(); try { if (File.Exists(settingsPath)) File.Copy(settingsPath, settingsPath + ".bak", true); } catch (Exception ex) { Console.WriteLine("[tray] backup failed: " + ex.Message); }
        // The loaded values are copied into the existing Current object rather than replacing that
        // object.
        AppSettings.Current.CopyFrom(loaded);
        // The "*" key signals that every setting may have changed. On success the toast names the
        // source path; otherwise it shows the save's message.
        SaveResult result = AppSettings.Current.Save(); AppSettings.NotifyChanged("*"); LayoutToast.Show("CymeRex", result.Ok ? "📥 Settings imported from " + path : result.Message, 3000);
    }
    // right-button press on the floater: arm it. The outcome is chosen in
    // OnFloaterRightReleased: a drag starts a VNote region selection, without
    // a drag a release is a normal open (the menu, or the Super key tap when
    // the buttons are swapped).
    private void OnFloaterRightPressed(PointerPressedEventArgs e)
    {
        // Clears any drag flag left over from an earlier gesture.
        _floaterRightDown = true;
        _vnotePending = false;
        _floaterRightDownPt = e.GetPosition(_canvas);
        // Capturing the pointer keeps move and release events coming to the 15 px floater after
        // the pointer leaves it.
        e.Pointer.Capture(_floater);
        e.Handled = true;
    }

    private bool OnFloaterRightMoved(PointerEventArgs e)
    {
        // Returns false when no right press is armed, so the caller can treat the event some other
        // way.
        if (!_floaterRightDown) return false;
        // Once a drag is detected it is not checked again. It counts only while the right button
        // is still held, and either axis alone may exceed FloaterDragDistance.
        if (!_vnotePending && e.GetCurrentPoint(_floater).Properties.IsRightButtonPressed)
        { var p = e.GetPosition(_canvas); if (Math.Abs(p.X - _floaterRightDownPt.X) > FloaterDragDistance || Math.Abs(p.Y - _floaterRightDownPt.Y) > FloaterDragDistance) _vnotePending = true; }
        return true;
    }

    private bool OnFloaterRightReleased(PointerReleasedEventArgs e)
    {
        if (!_floaterRightDown) return false;
        _floaterRightDown = false;
        // Releases the capture taken in OnFloaterRightPressed.
        e.Pointer.Capture(null);
        e.Handled = true;
        if (_vnotePending)
        {
            _vnotePending = false;
            Console.WriteLine("[vnote] right-drag on the floater: region selector");
            // Started without awaiting it, because CreateVNoteAsync catches and logs its own
            // exceptions.
            _ = CreateVNoteAsync();
            return true;
        }
        // no drag: the normal open - the menu, or the Super key tap when the
        // left and right buttons are swapped
        if (AppSettings.Current.SwapFloaterButtons)
        {
            // The Super tap is skipped within 800 ms of _lastSummon; a failed tap is logged
            // together with X11ToolInterop.Status.
            if ((DateTime.UtcNow - _lastSummon).TotalMilliseconds >= 800 && !X11ToolInterop.TapKey("Super_L"))
                Console.WriteLine("[surface] Super key tap failed: " + X11ToolInterop.Status);
        }
        else
        { _lastAction = DateTime.UtcNow; _floaterMenu.Open(_floater); }
        return true;
    }

    // right-drag from the floater: region selection, then a VNote placed
    // beside the floater on the floater's monitor
    private async Task CreateVNoteAsync()
    {
        try
        {
            HidePreviewOnDismiss();
            // the floater's screen position and the ratio Avalonia applies
            // between compositor pixels and logical pixels, so monitor
            // bounds (logical) can be mapped back to the desktop (physical)
            double fx0 = Canvas.GetLeft(_floater), fy0 = Canvas.GetTop(_floater);
            // The floater position, the window origin and the scaling are read before the selector
            // window opens.
            var (wx, wy) = WindowOrigin();
            double renderScale = RenderScaling;

            var rect = await new RegionSelectorWindow { AllowFullScreenShortcut = true }.SelectAsync();
            // A selection smaller than 2 px on either side is treated as a cancel.
            if (rect is null || rect.Value.Width < 2 || rect.Value.Height < 2)
            {
                Console.WriteLine("[vnote] cancelled");
                return;
            }
            // Waits before the grab so the selector window does not appear in the capture.
            await Task.Delay(250);              // let the selector window unmap
            RawFrame frame;
            try { frame = ScreenGrab.Grab(rect.Value.X, rect.Value.Y, rect.Value.Width, rect.Value.Height, false); }
            catch (Exception ex)
            { LayoutToast.Show("VNote", "Could not capture the screen: " + ex.Message, 3000); return; }
            Bitmap bmp;
            using (var ms = new MemoryStream(PngWriter.Encode(frame)))
                bmp = new Bitmap(ms);

            // floater position -> its monitor, in logical units
            int cxs = (int)(wx + fx0 * renderScale), cys = (int)(wy + fy0 * renderScale);
            // cxs and cys are the floater's top-left corner in physical desktop pixels, which
            // MonitorAt uses to pick the monitor.
            var (_, mon) = X11Behaviour.MonitorAt(cxs, cys);
            // On a 1920x1080 monitor at scale 1, this gives mw = 960 and mh = 540.
            double mw = mon.Width / 2.0 / renderScale, mh = mon.Height / 2.0 / renderScale;   // whole monitor / 2
            // s is the largest scale that fits the snippet inside half the monitor. A 480x270
            // selection gives s = min(960/480, 540/270) = 2, so the note is 960x540.
            double s     = Math.Min(mw / (rect.Value.Width / renderScale), mh / (rect.Value.Height / renderScale));
            // Each side is at least 60. A 10x200 selection gives s = min(96, 2.7) = 2.7, so its
            // width of 27 is raised to 60.
            double vw = Math.Max(60, rect.Value.Width / renderScale * s),
                   vh = Math.Max(60, rect.Value.Height / renderScale * s);
            double fw = _floater.Width;                         // the floater
            double lx = cxs / renderScale;                      // floater x, logical
            double vx = lx + fw + 10;                           // beside the floater
            // If the note would pass the monitor's right edge, it is placed 10 px to the left of
            // the floater instead.
            if ((vx + vw) * renderScale > mon.Right)
                vx = cxs / renderScale - vw - 10;                         // .. or on its left
            // Clamps the note horizontally so it stays within the monitor.
            vx = Math.Max(mon.X / renderScale, Math.Min(vx, mon.Right / renderScale - vw));
            // The top is aligned with the floater, then clamped so the note and its title bar fit
            // above the monitor's bottom edge.
            double vy = Math.Max(mon.Y / renderScale, Math.Min(cys / renderScale, mon.Bottom / renderScale - vh - VNoteWindow.TitleBarHeight));

            // The logical position is multiplied back by the scaling to get a physical PixelPoint.
            var w = new VNoteWindow(bmp, vw, vh)
            {
                Position = new PixelPoint((int)(vx * renderScale), (int)(vy * renderScale)),
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            w.Show();
            Console.WriteLine($"[vnote] {rect.Value.Width}x{rect.Value.Height} snippet shown as {vw:0}x{vh:0} at {vx:0},{vy:0}");
            NoteAction();
        }
        catch (Exception ex) { Console.WriteLine("[vnote] failed: " + ex); }
    }
}
