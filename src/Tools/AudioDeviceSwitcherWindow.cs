/*
 * Builds a window that lists playback and recording devices from PactlDevices, marks the current
 * default of each, and makes a left-clicked device the new default. Opening the window or pressing
 * Refresh runs ReloadAsync, which queries availability and both lists off the UI thread. It then
 * either shows a note or rebuilds each panel through Fill. A successful switch reloads both lists,
 * so the checkmark and green highlight move to the new default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Panels;

namespace ZaldeDor.Tools;

internal sealed class AudioDeviceSwitcherWindow : Window
{
    /// <summary>
    /// Both panels stay as fields so ReloadAsync can clear and refill them in place on every
    /// reload.
    /// </summary>
    private readonly StackPanel _outputs = new(), _inputs = new();

    public AudioDeviceSwitcherWindow()
    {
        ToolUi.Dress(this, "Audio Device Switcher", 380);
        // Height tracks the content's length, capped at MaxHeight.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 620;

        var stack = new StackPanel { Margin = new Thickness(14) };
        stack.Children.Add(ToolUi.SectionHeader("🔊  Output (playback)",
                                                new Thickness(0, 10, 0, 4)));
        stack.Children.Add(_outputs);
        stack.Children.Add(ToolUi.SectionHeader("🎙  Input (recording)",
                                                new Thickness(0, 10, 0, 4)));
        stack.Children.Add(_inputs);

        var refresh = ToolUi.Button("↻ Refresh", null, 12);
        refresh.Margin = new Thickness(0, 12, 0, 0);
        refresh.Padding = new Thickness(12, 5);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        refresh.Click += (_, _) => ReloadAsync();
        stack.Children.Add(refresh);

        Content = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };

        // The first load waits for Opened, so the lists fill once the window is shown, and Refresh
        // reruns the same load.
        Opened += (_, _) => ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The availability check and both pactl queries run on the thread pool so the window stays
        // responsive, and the tuple carries all four results back in one await.
        var (available, reason, outputs, inputs) = await Task.Run(() =>
        {
            if (!PactlDevices.IsAvailable)
                return (false, PactlDevices.UnavailableReason,
                        new List<AudioEndpoint>(), new List<AudioEndpoint>());
            return (true, "", PactlDevices.Get(render: true), PactlDevices.Get(render: false));
        });

        // When no sound server is reachable, both panels are emptied and the single message goes
        // only into the output panel; an empty reason falls back to the fixed text.
        if (!available)
        {
            _outputs.Children.Clear();
            _inputs.Children.Clear();
            _outputs.Children.Add(Note(reason.Length > 0
                ? reason : "No sound server is running (PulseAudio or PipeWire)."));
            return;
        }
        Fill(_outputs, render: true, outputs);
        Fill(_inputs, render: false, inputs);
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = ToolUi.Muted,
        FontSize = 11,
        Margin = new Thickness(4, 2, 0, 2),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    private void Fill(StackPanel host, bool render, List<AudioEndpoint> devices)
    {
        host.Children.Clear();
        // An empty list gets a placeholder note instead of leaving the section blank under its
        // header.
        if (devices.Count == 0)
        {
            host.Children.Add(Note("No devices found."));
            return;
        }

        foreach (var dev in devices)
        {
            // The default row keeps a translucent green background (alpha 40 of 255), and the
            // hover handlers below skip it so that colour is never overwritten.
            var row = new Border
            {
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 1, 0, 1),
                Background = dev.IsDefault
                    ? new SolidColorBrush(Color.FromArgb(40, 76, 175, 80)) : Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Non-default names get four leading spaces so they sit roughly in line with names
            // after the "✓  " prefix.
            var label = new TextBlock
            {
                Text = (dev.IsDefault ? "✓  " : "    ") + dev.Name,
                Foreground = dev.IsDefault ? Brushes.White : ToolUi.RowText,
                FontSize = 12,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
            ToolTip.SetTip(label, dev.IsDefault
                ? "Current default — click to keep"
                : "Click to make this the default device");
            row.Child = label;

            row.PointerEntered += (_, _) =>
            { if (!dev.IsDefault) row.Background = ToolUi.Hover; };
            row.PointerExited += (_, _) =>
            { if (!dev.IsDefault) row.Background = Brushes.Transparent; };
            // Only left-button releases act, and clicking the current default still calls
            // SetDefault and reloads.
            row.PointerReleased += async (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                // The captured render flag and device Id pick which list's default changes; on
                // success the reload rebuilds every row, including this one.
                bool ok = await Task.Run(() => PactlDevices.SetDefault(render, dev.Id));
                if (ok) await ReloadAsync();
                else await PanelLoaderUi.ShowMessageAsync(this, "Audio Device Switcher",
                        "Couldn't switch the default device.");
            };
            host.Children.Add(row);
        }
    }
}
