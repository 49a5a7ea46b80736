/*
 * Builds the OBS remote-control panel's whole visual tree in code and connects it to a single
 * `ObsWebSocketClient`. The root grid stacks eight rows: the connection status bar, an activity
 * line, a live preview image, a last-recording strip, a wrapping row of control buttons, profile
 * and scene-collection pickers, a scrolling stack of section panels, and a stats line. Client
 * events are posted to the UI thread before they touch any control. Four `DispatcherTimer`s drive
 * the panel: a 2 s status poll, a 5 s reconnect check, a 700 ms preview refresh and a 100 ms
 * transition ticker. Attaching to the visual tree calls `Start`, and detaching calls `Shutdown`.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Obs;

namespace ZaldeDor.Panels;

/// <summary>
/// Remote-control surface for OBS Studio via its built-in obs-websocket 5 server (OBS 28+).
/// </summary>
public sealed partial class ObsControlContent : UserControl, IPanelContent, IPanelContextMenu
{
    /// <summary>
    /// Taken from the shared settings instance, so auto-connect and other options are read from the
    /// same object each time they are checked.
    /// </summary>
    private readonly ObsPanelSettings _config = ObsPanelSettings.Instance;
    private readonly ObsWebSocketClient _client = new();

    /// <summary>
    /// The preview image format starts as jpg.
    /// </summary>
    private string _previewFormat = "jpg";
    /// <summary>
    /// An empty string means no recording path is known. The play, reveal and copy handlers below
    /// return early in that case.
    /// </summary>
    private string _lastRecordingPath = "";

    /// <summary>
    /// These dictionaries map names or ids to the controls built for them, so a control can be
    /// updated in place instead of rebuilding its section.
    /// </summary>
    private readonly Dictionary<string, Image> _sceneThumbs = new();
    private readonly Dictionary<string, (Button MuteBtn, Slider VolumeSlider, ProgressBar Meter)> _audioRows = new();
    private readonly Dictionary<long, (Button VisibilityBtn, TextBlock Name)> _sourceRows = new();
    private readonly Dictionary<string, Button> _sceneButtons = new();
    private readonly Dictionary<string, Button> _mediaPlayPauseButtons = new();
    private string _currentScene = "";
    private string _previewScene = "";
    /// <summary>
    /// The byte count starts at -1 and its sample time at `DateTime.MinValue`, values that a real
    /// byte count and sample time do not take.
    /// </summary>
    private long _prevStreamBytes = -1;
    private DateTime _prevStreamBytesTime = DateTime.MinValue;
    private string _streamTelemetryText = "";
    private string _diskSpaceText = "";
    private string _recordingFilename = "";
    private string _recordingTimecode = "";
    private string _streamTimecode = "";
    /// <summary>
    /// Compared against `DateTime.UtcNow` in the transition timer, so it must hold a UTC time or
    /// the elapsed value is shifted by the local offset.
    /// </summary>
    private DateTime _transitionStartTime = DateTime.MinValue;
    private readonly Dictionary<string, Button> _browserRefreshButtons = new();
    private readonly Dictionary<string, double> _inputPeakLevels = new();

    public ObsControlContent()
    {
        // A transparent background, unlike a null one, makes empty areas of the control
        // hit-testable, so the `PointerPressed` handler below fires anywhere on the panel.
        Background = Brushes.Transparent;
        // Needed so the `Focus()` call in `PointerPressed` can take effect.
        Focusable = true;
        PinDisabledButtonLook();
        // Six Auto rows size to their content, the star row (index 6) gives all remaining height
        // to the scrolling sections, and the last Auto row keeps the stats line pinned at the
        // bottom.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*,Auto"),
        };

        // In a `DockPanel` the last child fills the remaining space, which is why `_statusText` is
        // added after the docked dot and buttons. It takes the width between them and wraps.
        var statusPanel = new DockPanel { Margin = new Thickness(6, 4, 6, 2) };
        _statusDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = DotGray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        _statusText = new TextBlock
        {
            Text = "OBS not connected",
            FontSize = 10,
            Foreground = DimText,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        _connectBtn = MakeSmallButton("Connect", "Connect to OBS Studio's WebSocket server now.");
        _connectBtn.Margin = new Thickness(8, 0, 0, 0);
        _connectBtn.VerticalAlignment = VerticalAlignment.Center;
        _connectBtn.Click += (_, _) => ConnectAsync();

        var mixBtn = MakeSmallButton("🎛",
            "MixSaviour — save or recall named profiles of the entire Windows audio mix " +
            "(same tool as Tools → MixSaviour). Handy right before going live.");
        mixBtn.Margin = new Thickness(6, 0, 0, 0);
        mixBtn.VerticalAlignment = VerticalAlignment.Center;
        mixBtn.IsVisible = false;
        DockPanel.SetDock(_statusDot, Dock.Left);
        // Right-docked children stack inward in the order they are added, so `_connectBtn` sits at
        // the far right with `mixBtn` just to its left.
        DockPanel.SetDock(_connectBtn, Dock.Right);
        DockPanel.SetDock(mixBtn, Dock.Right);
        statusPanel.Children.Add(_statusDot);
        statusPanel.Children.Add(_connectBtn);
        statusPanel.Children.Add(mixBtn);
        statusPanel.Children.Add(_statusText);
        Grid.SetRow(statusPanel, 0);
        root.Children.Add(statusPanel);

        _activityText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(16, 16, 16)),
            Margin = new Thickness(6, 0, 6, 2),
            IsVisible = false,
        };
        Grid.SetRow(_activityText, 1);
        root.Children.Add(_activityText);

        // `DownOnly` lets a large frame shrink to fit, but a small frame is never scaled up. The
        // `MaxHeight` of 170 below caps the box height whatever the frame size.
        _previewImage = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        _previewBox = new Border
        {
            Child = _previewImage,
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(96, 80, 80, 128)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 2, 6, 2),
            MaxHeight = 170,
            IsVisible = false,
        };
        ToolTip.SetTip(_previewBox,
            "Live view of OBS's program output. Right-click the panel's title bar to turn " +
            "the preview off.");
        Grid.SetRow(_previewBox, 2);
        root.Children.Add(_previewBox);

        // Created but not started here; `SyncPreviewTimer` decides whether it runs.
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _previewTimer.Tick += async (_, _) => await RefreshPreviewAsync();

        var lastRecStrip = new DockPanel
        {
            Margin = new Thickness(6, 0, 6, 2),
            IsVisible = false,
        };
        _lastRecName = new TextBlock
        {
            FontSize = 9,
            Foreground = DimText,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 4, 0),
        };
        var lastRecLabel = new TextBlock { Text = "🎬", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
        var copyBtn = MakeSmallButton("📋", "Copy the last OBS recording's full path to the clipboard.");
        var revealBtn = MakeSmallButton("📂", "Open the last OBS recording's folder in Explorer.");
        var renameBtn = MakeSmallButton("✏", "Rename the last recording (keeps the extension; the .chapters.txt sidecar and CymeRex's capture history follow the new name).");
        var playBtn = MakeSmallButton("▶", "Review the last OBS recording in CymeRex's own video popup (falls back to your default player if the file isn't on this machine).");
        playBtn.Click += (_, _) => { if (_lastRecordingPath.Length > 0) XdgOpen(_lastRecordingPath); };
        renameBtn.Click += (_, _) => RenameLastRecording();
        revealBtn.Click += (_, _) =>
        {
            if (_lastRecordingPath.Length == 0) return;
            // `GetDirectoryName` returns null for a root path, so the handler then opens the path
            // itself rather than passing null.
            XdgOpen(System.IO.Path.GetDirectoryName(_lastRecordingPath) ?? _lastRecordingPath);
        };
        // `GetTopLevel` yields null while the control is not in a window, and any clipboard
        // exception is swallowed so a failed copy cannot escape this async event handler.
        copyBtn.Click += async (_, _) =>
        {
            if (_lastRecordingPath.Length == 0) return;
            try
            {
                var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clip is not null)
                    await clip.SetTextAsync(_lastRecordingPath);
            }
            catch { }
        };
        DockPanel.SetDock(lastRecLabel, Dock.Left);
        // Added in this order, the icons read play, rename, reveal, copy from left to right, and
        // `_lastRecName`, added last, fills the space left between the label and the buttons.
        DockPanel.SetDock(copyBtn, Dock.Right);
        DockPanel.SetDock(revealBtn, Dock.Right);
        DockPanel.SetDock(renameBtn, Dock.Right);
        DockPanel.SetDock(playBtn, Dock.Right);
        lastRecStrip.Children.Add(lastRecLabel);
        lastRecStrip.Children.Add(copyBtn);
        lastRecStrip.Children.Add(revealBtn);
        lastRecStrip.Children.Add(renameBtn);
        lastRecStrip.Children.Add(playBtn);
        lastRecStrip.Children.Add(_lastRecName);
        _lastRecStrip = lastRecStrip;
        Grid.SetRow(lastRecStrip, 3);
        root.Children.Add(lastRecStrip);

        var controlsRow = new WrapPanel { Margin = new Thickness(4, 2, 4, 2) };
        // Each button runs its given action on click. Several send a bare request name through
        // `Send`, while stream, replay, studio mode and auto-stop go through dedicated toggle
        // methods.
        _recordBtn = MakeCtlButton("⏺ Record", "Start/stop recording in OBS.", () => Send("ToggleRecord"));
        _pauseBtn = MakeCtlButton("⏸ Pause", "Pause/resume the current recording.", () => Send("ToggleRecordPause"));
        _streamBtn = MakeCtlButton("📡 Stream", "Start/stop streaming in OBS.", ToggleStream);
        _replayBtn = MakeCtlButton("⟲ Replay", "Start/stop OBS's replay buffer.", ToggleReplayBuffer);
        _saveReplayBtn = MakeCtlButton("💾 Save", "Save the replay buffer to disk (buffer must be running).", () => Send("SaveReplayBuffer"));
        _vcamBtn = MakeCtlButton("🎥 VirtCam", "Toggle the OBS Virtual Camera.", () => Send("ToggleVirtualCam"));
        _studioModeBtn = MakeCtlButton("🎭 Studio", "Toggle Studio Mode — queue a scene as Preview, then Transition it live.", ToggleStudioMode);
        _transitionBtn = MakeCtlButton("⇄ Transition", "Push the Preview scene live (Studio Mode only).", () => Send("TriggerStudioModeTransition"));
        _screenshotBtn = MakeCtlButton("📸 Screenshot", "Save a still of the current program scene to your Pictures folder.", () => TakeScreenshotAsync());
        _markerBtn = MakeCtlButton("🔖 Marker", "Drop a chapter marker at the current recording timecode — embedded in the file when OBS records Hybrid MP4 (OBS 30.2+), and always written to a .chapters.txt beside the recording.", () => AddChapterMarkerAsync());
        _autoStopBtn = MakeCtlButton("⏱ Auto-stop", "Stop recording automatically after a set number of minutes. Stays armed for later recordings until you click it again (resets when CymeRex exits).", ToggleAutoStop);
        _ytLiveBtn = MakeCtlButton("📺 YT Live", "Point OBS at YouTube (RTMPS + your saved stream key) and start streaming. Set the key first via the title-bar right-click menu → YouTube Stream Key.", () => GoLiveOnYouTubeAsync());
        var encHighBtn = MakeCtlButton("🎬 High", "Set encoder to high quality (6000 kbps).", async () => await ApplyEncoderPresetAsync("high"));
        var encBalBtn = MakeCtlButton("⚙ Balanced", "Set encoder to balanced (4500 kbps).", async () => await ApplyEncoderPresetAsync("balanced"));
        var encLowBtn = MakeCtlButton("⚡ Low", "Set encoder to low latency/quality (2000 kbps).", async () => await ApplyEncoderPresetAsync("low"));
        // The display order here differs from the creation order above, and the `WrapPanel` moves
        // buttons to a new line when the panel is narrow.
        foreach (var b in new[] { _recordBtn, _pauseBtn, _markerBtn, _autoStopBtn, _streamBtn, _ytLiveBtn, _replayBtn, _saveReplayBtn, _vcamBtn, _studioModeBtn, _transitionBtn, _screenshotBtn, encHighBtn, encBalBtn, encLowBtn })
            controlsRow.Children.Add(b);
        Grid.SetRow(controlsRow, 4);
        root.Children.Add(controlsRow);

        // Two equal star columns with a fixed 6 px spacer between them, so the profile and
        // collection pickers always split the width evenly.
        var switchBox = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,*"),
            Margin = new Thickness(6, 2, 6, 2),
        };
        _profileCombo = new ComboBox { FontSize = 9, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 0 };
        ToolTip.SetTip(_profileCombo, "OBS Profile — output/device/encoder settings.");
        _collectionCombo = new ComboBox { FontSize = 9, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 0 };
        ToolTip.SetTip(_collectionCombo, "OBS Scene Collection — a whole separate set of scenes and sources.");
        Grid.SetColumn(_profileCombo, 0);
        Grid.SetColumn(_collectionCombo, 2);
        switchBox.Children.Add(_profileCombo);
        switchBox.Children.Add(_collectionCombo);
        Grid.SetRow(switchBox, 5);
        root.Children.Add(switchBox);

        _profileCombo.SelectionChanged += async (_, _) =>
        {
            // While this flag is set, selection changes are ignored and no `SetCurrentProfile`
            // request is sent to OBS.
            if (_suppressProfileUi) return;
            // A null or empty selection is skipped, so clearing the combo never sends an empty
            // profile name.
            if (_profileCombo.SelectedItem is string n && n.Length > 0)
                await _client.RequestAsync("SetCurrentProfile", new { profileName = n }, 5000);
        };
        _collectionCombo.SelectionChanged += async (_, _) =>
        {
            // Same guard as the profile picker; an empty or null collection name is never sent.
            if (_suppressCollectionUi) return;
            if (_collectionCombo.SelectedItem is string n && n.Length > 0)
                await _client.RequestAsync("SetCurrentSceneCollection", new { sceneCollectionName = n }, 5000);
        };

        _audioPanel = new StackPanel { Orientation = Orientation.Vertical };
        _mediaPanel = new StackPanel { Orientation = Orientation.Vertical };
        _scenesPanel = new StackPanel { Orientation = Orientation.Vertical };
        _sourcesPanel = new StackPanel { Orientation = Orientation.Vertical };
        _textPanel = new StackPanel { Orientation = Orientation.Vertical };
        _hotkeyPanel = new StackPanel { Orientation = Orientation.Vertical };
        // Horizontal scrolling is disabled, so the sections are measured against the panel width
        // instead of growing sideways.
        var scroll = new ScrollViewer
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children = { _audioPanel, _mediaPanel, _scenesPanel, _sourcesPanel, _textPanel, _hotkeyPanel },
            },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Thickness(6, 2, 6, 2),
        };
        Grid.SetRow(scroll, 6);
        root.Children.Add(scroll);

        _statsText = new TextBlock
        {
            FontSize = 9,
            Foreground = DimText,
            Margin = new Thickness(6, 0, 6, 4),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(_statsText, 7);
        root.Children.Add(_statsText);

        Content = root;

        // The client's events are posted to the UI thread, because every handler reads or changes
        // Avalonia controls.
        _client.Connected += () => Dispatcher.UIThread.Post(OnConnected);
        _client.Disconnected += reason => Dispatcher.UIThread.Post(() => OnDisconnected(reason));
        _client.ObsEvent += (type, data) => Dispatcher.UIThread.Post(() =>
        {
            // An exception from one event is reported through `ReportPanelError` and does not
            // propagate out of the dispatcher callback, so later events are still handled.
            try { OnObsEvent(type, data); }
            catch (Exception ex) { ReportPanelError($"handling OBS event {type}", ex); }
        });

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pollTimer.Tick += async (_, _) =>
        {
            // Runs on every poll tick before the status request, so the preview timer is started
            // or stopped within about 2 s of a change in its conditions, even if polling then
            // fails.
            SyncPreviewTimer();
            try { await PollStatusAsync(); }
            catch (Exception ex) { ReportPanelError("polling status", ex); }
        };

        _reconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _reconnectTimer.Tick += (_, _) =>
        {
            // Retries only when auto-connect is on, the client is disconnected, and no attempt is
            // in flight. `_connecting` keeps the 5 s ticks from starting overlapping connections.
            if (_config.ObsAutoConnect && !_client.IsConnected && !_connecting)
                ConnectAsync();
        };

        _transitionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _transitionTimer.Tick += (_, _) =>
        {
            if (_isTransitioning)
            {
                // Example: with `_transitionDurationMs` at 300, elapsed reaches 300 ms around the
                // third 100 ms tick. The flag is then cleared and the timer stops, and
                // `UpdateActivityText` still runs on that tick so the line shows the finished
                // state.
                var elapsed = (long)(DateTime.UtcNow - _transitionStartTime).TotalMilliseconds;
                if (elapsed >= _transitionDurationMs)
                {
                    _isTransitioning = false;
                    _transitionTimer.Stop();
                }
                UpdateActivityText();
            }
        };

        PointerPressed += (_, _) =>
        {
            // Takes keyboard focus on any click and raises `ActionPerformed` to report the
            // interaction.
            Focus();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };
        // Connection and timers follow the control's presence in a window: they start on attach
        // and are shut down on detach, and they start again if the control is attached again.
        AttachedToVisualTree += (_, _) => Start();
        DetachedFromVisualTree += (_, _) => Shutdown();

        // Runs once so the buttons and labels show their disconnected state before any connection
        // exists.
        UpdateUi();
    }

    /// <summary>
    /// Clears `_closed`, starts the reconnect timer, and connects right away when auto-connect is
    /// on rather than waiting for the first 5 s tick.
    /// </summary>
    private void Start()
    {
        _closed = false;
        _reconnectTimer.Start();
        if (_config.ObsAutoConnect) ConnectAsync();
        SyncPreviewTimer();
    }

    /// <summary>
    /// Builds the compact style used by the status and last-recording buttons. `MinHeight` and
    /// `MinWidth` of 0 remove the theme's minimum size, so the small font and padding decide the
    /// button size.
    /// </summary>
    private static Button MakeSmallButton(string text, string tip)
    {
        var b = new Button
        {
            Content = text,
            FontSize = 9,
            Padding = new Thickness(6, 1, 6, 1),
            Background = BtnBg,
            Foreground = White,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            MinHeight = 0,
            MinWidth = 0,
        };
        ToolTip.SetTip(b, tip);
        return b;
    }
}
