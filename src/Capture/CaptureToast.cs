using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZaldeDor.Capture;

/// <summary>
/// Transient confirmation ("copied!", "frame copied to clipboard") used by the
/// screenshot module. A small borderless window parented to the dictation
/// surface when it is visible. Click-through, bottom-center over the working
/// area, auto-dismissing after a few seconds.
/// </summary>
internal static class CaptureToast
{
    private static Window? _current;

    public static void Show(string message, CaptureRect? avoid = null)
    {
        Console.WriteLine($"[capture] {message}");
        Dispatcher.UIThread.Post(() =>
        {
            // Only one toast shows at a time, and any failure closing the previous one is ignored.
            try { _current?.Close(); } catch { }

            var text = new TextBlock
            {
                Text = message, Foreground = Brushes.White,
                FontSize = 13, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 560, Margin = new Thickness(14, 8, 14, 8),
            };
            var win = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowActivated = false, Focusable = false,
            };
            OverlayKit.MakeBorderless(win);
            win.Content = OverlayKit.Pill(text);
            win.IsHitTestVisible = false;
            win.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // Bottom-center over the working area once measured. When an
                // `avoid` rect is supplied, skip the toast if its bottom-center
                // would overlap that rect.
                var scale = win.RenderScaling;
                // Bounds are device-independent; scaling them gives the pixel units that
                // WorkingArea uses.
                int toastW = (int)(win.Bounds.Width * scale), toastH = (int)(win.Bounds.Height * scale);
                var wa = win.Screens.Primary?.WorkingArea ?? new PixelRect(0, 0, 1920, 1040);
                // With a 1920x1040 area at 0,0 and a 200x40 px toast, x = 860 and y = 960, which
                // sits 40 px above the working-area bottom.
                int x = wa.X + (wa.Width - toastW) / 2, y = wa.Y + wa.Height - toastH - 40;
                // Half-open rectangle overlap test, so touching edges don't count as overlap. On
                // overlap the toast is closed without ever being positioned.
                if (avoid is { } a && x < a.X + a.Width && x + toastW > a.X && y < a.Y + a.Height && y + toastH > a.Y)
                {
                    win.Close();
                    return;
                }
                win.Position = new PixelPoint(x, y);
            }, DispatcherPriority.Loaded);
            _current = win;
            // Parented to the live dictation bar. Only fall back to a raw
            // positioned show if that parent window isn't up yet.
            var parent = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.Windows.FirstOrDefault(x => x is Surface.CymeRexSurface && x.IsVisible);
            if (parent is not null) win.Show(parent); else win.Show();
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                try { win.Close(); } catch { }
                // A newer Show may already have replaced _current, so only clear it if it still
                // points at this window; otherwise the newer toast would be lost from tracking.
                if (ReferenceEquals(_current, win)) _current = null;
            };
            t.Start();
        });
    }
}
