using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Behaviour;
using ZaldeDor.Platform;

namespace ZaldeDor.Tools;

/// <summary>The zone layouts 'Snap Window to Zone' offers; ToolsSettings.SnapZoneLayout indexes them.</summary>
internal static class SnapZoneLayouts
{
    public static readonly string[] Names =
    {
        "Halves (left | right)",
        "Thirds (three columns)",
        "Quarters (2 × 2)",
        "Main + side (⅔ | ⅓)",
        "Main + stack (½ | two ¼)",
    };

    /// <summary>The zones of a layout as fractions (x, y, width, height) of the work area; an
    /// index out of range falls back to the first layout.</summary>
    public static (double X, double Y, double W, double H)[] Zones(int layout) => layout switch
    {
        1 => new[] { (0.0, 0.0, 1 / 3.0, 1.0), (1 / 3.0, 0.0, 1 / 3.0, 1.0), (2 / 3.0, 0.0, 1 / 3.0, 1.0) },
        2 => new[] { (0.0, 0.0, 0.5, 0.5), (0.5, 0.0, 0.5, 0.5), (0.0, 0.5, 0.5, 0.5), (0.5, 0.5, 0.5, 0.5) },
        3 => new[] { (0.0, 0.0, 2 / 3.0, 1.0), (2 / 3.0, 0.0, 1 / 3.0, 1.0) },
        4 => new[] { (0.0, 0.0, 0.5, 1.0), (0.5, 0.0, 0.5, 0.5), (0.5, 0.5, 0.5, 0.5) },
        _ => new[] { (0.0, 0.0, 0.5, 1.0), (0.5, 0.0, 0.5, 1.0) },
    };
}

/// <summary>
/// FancyZones-style snapping: the zones of the chosen layout over the work area of the monitor under
/// the pointer; clicking one moves the window that had the focus into it. Esc or right-click
/// cancels.
/// </summary>
internal sealed class SnapZonesOverlay : Window
{
    private readonly nint _target;
    private readonly PixelRect _area;

    public static void ShowForForeground()
    {
        // Read before the overlay opens and takes the focus itself. Opened from the floater menu,
        // the focus is this program's own, so the topmost window of another program is meant.
        nint target = X11Behaviour.ActiveWindow();
        if (X11Behaviour.Pid(target) == Environment.ProcessId) target = X11Behaviour.TopmostForeignWindow();
        if (target == 0 || X11Behaviour.Pid(target) == Environment.ProcessId)
        {
            Console.WriteLine("[snapzones] no other application's window has the focus");
            return;
        }
        var overlay = new SnapZonesOverlay(target);
        overlay.Show();
        overlay.Activate();
    }

    private SnapZonesOverlay(nint target)
    {
        _target = target;
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        Title = "Snap Zones";
        Background = new SolidColorBrush(Color.FromArgb(0x60, 0x0A, 0x0A, 0x18));
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        var at = X11Behaviour.PointerPosition() ?? (0, 0);
        var screen = Screens.ScreenFromPoint(new PixelPoint(at.X, at.Y)) ?? Screens.Primary;
        _area = screen?.WorkingArea ?? new PixelRect(0, 0, 1920, 1080);
        double scale = screen?.Scaling ?? 1;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = _area.Position;
        Width = _area.Width / scale;
        Height = _area.Height / scale;

        var canvas = new Canvas();
        var zones = SnapZoneLayouts.Zones(ToolsSettings.Current.SnapZoneLayout);
        for (int i = 0; i < zones.Length; i++)
        {
            var z = zones[i];
            var zone = new Border
            {
                Width = Width * z.W - 12, Height = Height * z.H - 12,
                Background = new SolidColorBrush(Color.FromArgb(0x50, 0x21, 0x96, 0xF3)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0xCA, 0xE6)), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8), Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 48, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Canvas.SetLeft(zone, Width * z.X + 6);
            Canvas.SetTop(zone, Height * z.Y + 6);
            zone.PointerEntered += (_, _) => zone.Background = new SolidColorBrush(Color.FromArgb(0x90, 0x21, 0x96, 0xF3));
            zone.PointerExited += (_, _) => zone.Background = new SolidColorBrush(Color.FromArgb(0x50, 0x21, 0x96, 0xF3));
            zone.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true;
                Snap(z);
            };
            canvas.Children.Add(zone);
        }
        Content = canvas;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Right) Close(); };
    }

    /// <summary>Places the window in the zone, in root pixels, and gives it the focus back.</summary>
    private void Snap((double X, double Y, double W, double H) z)
    {
        Close();
        var r = new X11WindowArrange.Rect(
            _area.X + (int)Math.Round(_area.Width * z.X), _area.Y + (int)Math.Round(_area.Height * z.Y),
            (int)Math.Round(_area.Width * z.W), (int)Math.Round(_area.Height * z.H));
        // A maximised window ignores moves until the window manager lets it go.
        if (X11Windows.GetWindow(_target) is { Maximised: true }) X11Windows.SetMaximised(_target, false);
        X11WindowArrange.Place(_target, r, false);
        X11Windows.Activate(_target);
    }
}
