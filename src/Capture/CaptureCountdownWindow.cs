/*
 * Shows a small countdown pill before recording and reports whether the countdown ran to the end.
 * The constructor builds the pill and wires the cancel paths: the Cancel button, right-click, Esc
 * and closing the window. Once the window has opened, a posted callback centres the pill near the
 * top of the target rect and only then starts a one-second timer. Each tick counts down, and
 * reaching zero resolves true; every cancel path resolves false. RunAsync shows the window and
 * hands back the task, and because results are set with TrySetResult, the first outcome wins.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace ZaldeDor.Capture;

/// <summary>Pre-record countdown overlay: a small floating pill (drag by its background, right-click
/// or Esc cancels) with "[verb] starts in… [N]" and a Cancel button, placed centred near the top
/// of the region being recorded. Auto-closes (completing the countdown) after [seconds], or resolves
/// immediately if cancelled.</summary>
internal sealed class CaptureCountdownWindow : Window
{
    private readonly TextBlock _num;
    private readonly DispatcherTimer _timer;
    private int _remaining;
    private readonly TaskCompletionSource<bool> _done = new();

    public CaptureCountdownWindow(CaptureRect target, int seconds, string verb)
    {
        // The value is clamped to at least 1, so a zero or negative seconds value still shows "1"
        // and completes after a single tick.
        _remaining = Math.Max(1, seconds);
        OverlayKit.MakeBorderless(this);
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowActivated = true;

        _num = new TextBlock
        {
            Text = _remaining.ToString(), Foreground = Brushes.White,
            FontWeight = FontWeight.Bold, FontSize = 30,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0), MinWidth = 40,
            TextAlignment = TextAlignment.Center,
        };
        var cancel = OverlayKit.PillButton("✖ Cancel", Color.FromRgb(85, 85, 102), new Thickness(10, 3),
            "Cancel (Esc or right-click also cancels)");
        cancel.Click += (_, _) => Finish(false);

        var pill = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 7) };
        pill.Children.Add(new TextBlock { Text = "⏱", FontSize = 18, Foreground = Brushes.White,
                                          VerticalAlignment = VerticalAlignment.Center,
                                          Margin = new Thickness(0, 0, 8, 0) });
        pill.Children.Add(new TextBlock { Text = verb + " starts in…", Foreground = Brushes.White, FontSize = 13,
                                          VerticalAlignment = VerticalAlignment.Center,
                                          Margin = new Thickness(0, 0, 12, 0) });
        pill.Children.Add(_num);
        pill.Children.Add(cancel);
        var pillBorder = OverlayKit.Pill(pill);
        Content = pillBorder;

        pillBorder.PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(this);
            if (p.Properties.IsRightButtonPressed) { Finish(false); return; }
            // A left-press on the pill's background starts a window drag, while presses whose
            // source is a Button are left alone so that Cancel still receives its click.
            if (p.Properties.IsLeftButtonPressed && e.Source is not Button)
                try { BeginMoveDrag(e); } catch { }
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Finish(false); };
        // This handler covers closing the window by any other route, which resolves false. When
        // Finish has already set a result, TrySetResult here does nothing, so the earlier outcome
        // stands.
        Closed += (_, _) => { _timer.Stop(); _done.TrySetResult(false); };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // With seconds = 3 the pill shows 3, then the ticks show 2 and 1, and the third tick
            // reaches 0 and completes with true.
            _remaining--;
            if (_remaining <= 0) { Finish(true); return; }
            _num.Text = _remaining.ToString();
        };

        // Placement is posted at Loaded priority so layout has run before Bounds is read. The
        // timer starts only after the pill is positioned.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Bounds are device-independent while Position is physical — convert the width so the
            // pill centres over the physical target rect.
            double s = RenderScaling;
            int w = (int)(Bounds.Width * s);
            // For example, with target X = 100, Width = 1920, a pill 200 wide and scale 1.5, w is
            // 300 and X becomes 100 + 810 = 910. The pill sits 16 physical pixels below the
            // target's top edge.
            Position = new PixelPoint(target.X + (target.Width - w) / 2, target.Y + 16);
            Activate();
            _timer.Start();
        }, DispatcherPriority.Loaded);
    }

    private void Finish(bool completed)
    {
        // The timer is stopped before closing so that no further tick can call Finish again.
        _timer.Stop();
        _done.TrySetResult(completed);
        try { Close(); } catch { }
    }

    /// <summary>
    /// Show is non-modal, so this returns at once with a task that is true only if the countdown
    /// reached zero.
    /// </summary>
    public Task<bool> RunAsync()
    {
        Show();
        return _done.Task;
    }
}
