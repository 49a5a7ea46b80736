/*
 * Lets the user pick a screen colour: it grabs the pointer, then polls the pointer position and
 * the pixel under it every 30 ms while a small borderless topmost window follows the cursor,
 * showing a swatch and hex code. A fresh left-button press returns the last sampled colour. A
 * right button press, Escape, 60 seconds elapsing or a failed pointer query returns null. The
 * finally block stops the timer, releases the grab and closes the window however the wait ends.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZaldeDor.Tools;

internal static class EyedropperPick
{
    public static async Task<Color?> RunAsync()
    {
        // If the grab fails, it returns null before any window is created.
        if (!X11ToolInterop.GrabForPick())
        {
            Console.WriteLine("[tools] eyedropper: pointer grab failed - " + X11ToolInterop.Status);
            return null;
        }

        var swatchColor = new Border { Height = 18, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 0, 4) };
        var hexText = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 11, FontFamily = ToolUi.Mono,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var label = new StackPanel { Margin = new Thickness(6) };
        label.Children.Add(swatchColor);
        label.Children.Add(hexText);

        var follower = new Window
        {
            Width = 90, Height = 46,
            WindowDecorations = WindowDecorations.None,
            CanResize = false, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 20, 20, 30)),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6),
                Child = label
            }
        };

        var tcs = new TaskCompletionSource<Color?>();
        Color? last = null;
        // A press counts only on an up-to-down edge, so the button state when the pick starts
        // cannot complete the pick at once.
        bool wasDown = true; // ignore the click that invoked us
        var started = DateTime.UtcNow;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };

        timer.Tick += (_, _) =>
        {
            var ptr = X11ToolInterop.QueryPointer();
            // A failed pointer query ends the pick with null.
            if (ptr is null) { tcs.TrySetResult(null); return; }

            var (rootX, rootY, mask) = ptr.Value;

            var px = X11ToolInterop.GetPixel(rootX, rootY);
            // If a pixel read fails, the previous sample stays in last, so a click returns the
            // colour seen earlier, or null if none was read yet.
            if (px is not null)
            {
                var (r, g, b) = px.Value;
                last = Color.FromRgb(r, g, b);
                swatchColor.Background = new SolidColorBrush(last.Value);
                hexText.Text = $"#{r:X2}{g:X2}{b:X2}";
            }

            // The 18-pixel offset keeps the window off the pixel being sampled under the cursor.
            follower.Position = new PixelPoint(rootX + 18, rootY + 18);

            bool leftDown = (mask & X11ToolInterop.Button1Mask) != 0;

            // Esc, right-click or a timeout cancels.
            if ((mask & X11ToolInterop.Button3Mask) != 0 || X11ToolInterop.EscapeDown() ||
                DateTime.UtcNow - started > TimeSpan.FromSeconds(60))
            {
                tcs.TrySetResult(null);
            }
            else if (leftDown && !wasDown)
                tcs.TrySetResult(last);

            // TrySetResult keeps the first result, so later ticks before cleanup change nothing.
            wasDown = leftDown;
        };

        try
        {
            follower.Show();
            timer.Start();
            return await tcs.Task;
        }
        finally
        {
            // Cleanup runs once the task completes, whichever branch set its result.
            timer.Stop();
            X11ToolInterop.Ungrab();
            follower.Close();
        }
    }
}
