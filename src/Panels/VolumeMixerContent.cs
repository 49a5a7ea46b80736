/*
 * Shows the master level and each audio session reported by an IAudioMixer as a row with a slider
 * and a mute button. Listing queries run on a thread-pool task, and their results are posted back
 * to the UI thread, where every row is cleared and rebuilt. A two-second timer repeats this while
 * the control is attached. Level and mute changes go through Write, which chains each one onto the
 * previous one so they reach the mixer in order, off the UI thread, with errors shown in the
 * status line. The _adjusting flag is shared by the slider handlers, the timer and the posted
 * results, so rebuilding is skipped while a slider is being dragged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Audio;

namespace ZaldeDor.Panels;

// The panel's "Volume Mixer" tile: the device's master level plus every app that can currently be
// heard, each with its own level and mute control.
public sealed class VolumeMixerContent : UserControl, IPanelContent
{
    /// <summary>
    /// The listing reads in Rebuild and the writes in Write are both called on thread-pool threads.
    /// </summary>
    private readonly IAudioMixer _mixer;
    private readonly StackPanel _rows;
    // Error text, shown under the list.
    private readonly TextBlock _status;
    private readonly DispatcherTimer _refresh;
    private bool _adjusting;   // a slider is being dragged right now
    private bool _busy;        // a list query is in flight
    /// <summary>
    /// Set on attach and cleared on detach; query results that arrive while it is false are
    /// dropped, so a detached control is not refilled.
    /// </summary>
    private bool _attached;
    private Task _writes = Task.CompletedTask; // the last queued write; each waits for the one before

    public event EventHandler? CloseRequested;
    public event EventHandler? ActionPerformed;

    /// <summary>
    /// Without an argument, the control talks to a PulseAudioMixer.
    /// </summary>
    public VolumeMixerContent() : this(new PulseAudioMixer()) { }

    public VolumeMixerContent(IAudioMixer mixer)
    {
        _mixer = mixer;
        Background = Brushes.Transparent;

        _rows = new StackPanel { Margin = new Avalonia.Thickness(2) };
        var scroll = new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        _status = new TextBlock
        {
            FontSize = 9,
            Foreground = EmptyText,
            Margin = new Avalonia.Thickness(8, 0, 8, 4),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        // The list takes all remaining height, and the status line sits below it at its own
        // height.
        var page = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(scroll, 0);
        Grid.SetRow(_status, 1);
        page.Children.Add(scroll);
        page.Children.Add(_status);
        Content = page;

        // Picks up apps that start or stop while the mixer is open. Stops while detached.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _refresh.Tick += (_, _) =>
        {
            // Skipping while dragging keeps the held slider from being replaced, and the
            // visibility check avoids queries while the page is not shown.
            if (!_adjusting && IsEffectivelyVisible)
            {
                Rebuild();
            }
        };

        // Any press inside the page counts as activity on the panel.
        PointerPressed += (_, _) => ActionPerformed?.Invoke(this, EventArgs.Empty);

        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            // Fills the list at once instead of waiting for the first tick.
            Rebuild();
            _refresh.Start();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            _refresh.Stop();
        };
    }

    // One master row plus one per live session, rebuilt wholesale.
    private void Rebuild()
    {
        // _busy is set here and cleared in the posted callback, and both run on the UI thread, so
        // the flag needs no lock.
        if (_busy)
        {
            return; // never queue up behind a slow query
        }
        _busy = true;
        Task.Run(() =>
        {
            // Off the UI thread throughout.
            bool available = _mixer.IsAvailable;
            string reason = available ? "" : _mixer.UnavailableReason;
            bool haveMaster = false;
            // These defaults are only shown when GetMaster succeeds, and it assigns both out
            // values, so they never reach a row.
            float mLevel = 1f;
            bool mMuted = false;
            var sessions = new List<AudioSession>();
            if (available)
            {
                haveMaster = _mixer.GetMaster(out mLevel, out mMuted);
                sessions = _mixer.GetSessions();
            }

            // Apply creates controls, so it must run on the UI thread. _busy is cleared before the
            // early return so a later tick can query again even when these results are dropped.
            Dispatcher.UIThread.Post(() =>
            {
                _busy = false;
                if (!_attached || _adjusting)
                {
                    return; // left the panel, or a drag grabbed it back mid-query
                }
                Apply(available, reason, haveMaster, mLevel, mMuted, sessions);
            });
        });
    }

    private void Apply(
        bool available, string reason, bool haveMaster, float mLevel, bool mMuted, List<AudioSession> sessions)
    {
        // Old rows are discarded along with their handlers, and new sliders start at the freshly
        // read levels.
        _rows.Children.Clear();
        if (!available)
        {
            // An empty reason falls back to this fixed text.
            _rows.Children.Add(Message(reason.Length > 0 ? reason : "The sound server could not be reached."));
            return;
        }

        if (haveMaster)
        {
            _rows.Children.Add(BuildMasterRow(mLevel, mMuted));
        }

        // When a master row exists, this message appears beneath it.
        if (sessions.Count == 0)
        {
            _rows.Children.Add(Message("No apps are playing sound right now."));
            return;
        }
        foreach (AudioSession s in sessions)
        {
            _rows.Children.Add(BuildSessionRow(s));
        }
    }

    private static TextBlock Message(string text) => new()
    {
        Text = text,
        Foreground = EmptyText,
        FontSize = 11,
        Margin = new Avalonia.Thickness(8, 6, 8, 6),
        TextWrapping = TextWrapping.Wrap
    };

    private Border BuildMasterRow(float level, bool muted)
    {
        (Border row, Slider slider, Button btn) = MakeRow("🔊  Master (device)", level, muted, isMaster: true);

        // Only a drag or keyboard focus means a user's change; setting the initial value must not
        // write back.
        slider.ValueChanged += (_, e) =>
        {
            if (!UserDriven(slider))
            {
                return;
            }
            // The 0–100 slider maps to the mixer's 0–1 range, so 73 becomes 0.73; null is passed
            // as the mute argument.
            Write(() => _mixer.SetMaster((float)(e.NewValue / 100.0), null));
        };
        btn.Click += (_, _) =>
        {
            // Uses the mute state read from the mixer at click time, falling back to the value
            // captured when the row was built, then writes its inverse along with the slider's
            // current level.
            bool cur = muted;
            if (_mixer.GetMaster(out float _, out bool m))
            {
                cur = m;
            }
            Write(() => _mixer.SetMaster((float)(slider.Value / 100.0), !cur));
            Rebuild();
        };
        row.BorderBrush = MasterRule;
        row.BorderThickness = new Avalonia.Thickness(0, 0, 0, 1);
        return row;
    }

    private Border BuildSessionRow(AudioSession s)
    {
        string icon = s.IsSystemSounds ? "🔔  " : "🎵  ";
        (Border row, Slider slider, Button btn) = MakeRow(icon + s.DisplayName, s.Volume, s.Muted, isMaster: false);
        // See BuildMasterRow.
        slider.ValueChanged += (_, e) =>
        {
            if (!UserDriven(slider))
            {
                return;
            }
            Write(() => _mixer.SetVolume(s, (float)(e.NewValue / 100.0)));
        };
        btn.Click += (_, _) =>
        {
            // s.Muted is the value captured when this row was built, and its inverse is written.
            Write(() => _mixer.SetMute(s, !s.Muted));
            Rebuild(); // the icon depends on it
        };
        return row;
    }

    private (Border row, Slider slider, Button btn) MakeRow(string label, float level, bool muted, bool isMaster)
    {
        var col = new Grid
        {
            Margin = new Avalonia.Thickness(6, 5, 6, 5),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        var headerDock = new DockPanel();
        var pct = new TextBlock
        {
            Text = $"{(int)Math.Round(level * 100)}%",
            Foreground = White,
            FontSize = 11,
            MinWidth = 32,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(pct, Dock.Right);
        headerDock.Children.Add(pct);

        var name = new TextBlock
        {
            Text = label,
            Foreground = muted ? MutedLabel : White,
            FontSize = 12,
            FontWeight = isMaster ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(name, label);
        headerDock.Children.Add(name);
        Grid.SetRow(headerDock, 0);
        col.Children.Add(headerDock);

        var controlsDock = new DockPanel { Margin = new Avalonia.Thickness(0, 3, 0, 0) };

        var button = new Button
        {
            Content = muted ? "🔇" : "🔊",
            FontSize = 12,
            Width = 26,
            Padding = new Avalonia.Thickness(0),
            Margin = new Avalonia.Thickness(0, 0, 6, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Foreground = White,
            // Keep the bare emoji centred in the square button.
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(button, muted ? "Unmute" : "Mute");
        DockPanel.SetDock(button, Dock.Left);
        controlsDock.Children.Add(button);

        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = Math.Round(level * 100),
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 0
        };
        // The digits follow the thumb while it is dragged.
        slider.AddHandler(InputElement.PointerPressedEvent, (_, _) => _adjusting = true, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        // These handlers tunnel and also receive handled events, so the flag changes even when the
        // slider handles the press itself. Losing pointer capture also clears the flag in case no
        // release arrives.
        slider.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _adjusting = false, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        slider.PointerCaptureLost += (_, _) => _adjusting = false;
        // The cast truncates, so a drag value of 45.7 shows as 45, while the initial label rounds.
        slider.ValueChanged += (_, e) => pct.Text = $"{(int)e.NewValue}%";
        controlsDock.Children.Add(slider);

        Grid.SetRow(controlsDock, 1);
        col.Children.Add(controlsDock);

        var row = new Border { Child = col };
        return (row, slider, button);
    }

    // A change is the user's only while the slider is dragged or has keyboard focus.
    private bool UserDriven(Slider s) => _adjusting || s.IsFocused;

    // Writes run off the UI thread so a stalled sound server cannot stall the window; failures
    // show up in the status line.
    private void Write(Action action)
    {
        ActionPerformed?.Invoke(this, EventArgs.Empty);
        // ContinueWith starts each action only after the previous one finishes, whatever its
        // outcome, so quick drag steps reach the mixer in order and the last one wins.
        // TaskScheduler.Default keeps the work on the thread pool.
        _writes = _writes.ContinueWith(_ =>
        {
            try
            {
                action();
                // A successful write hides any earlier error.
                SetStatus("");
            }
            catch (Exception e)
            {
                SetStatus("Could not change the volume: " + e.Message);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Posted because Write calls this from thread-pool threads, and the TextBlock may only be
    /// changed on the UI thread.
    /// </summary>
    private void SetStatus(string text) => Dispatcher.UIThread.Post(() =>
    {
        _status.Text = text;
        // Hiding the line when the text is empty leaves no blank gap under the list.
        _status.IsVisible = text.Length > 0;
    });

    private static readonly IBrush White = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
    private static readonly IBrush MutedLabel = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
    private static readonly IBrush EmptyText = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0xAA));
    /// <summary>
    /// A partly transparent white line is drawn under the master row to separate it from the app
    /// rows.
    /// </summary>
    private static readonly IBrush MasterRule = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF));
}
