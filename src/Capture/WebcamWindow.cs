/*
 * Runs a webcam window that shows a live preview and saves photos (PNG) or MP4 videos through
 * WebcamEngine, then logs each file to capture history and puts it on the clipboard. ShowWebcam
 * keeps a single open window in a static field, asks for consent first, and leaves the requested
 * start action pending until OpenCameraAsync reports the camera live. A render-priority timer
 * polls the engine and copies each new frame into a bitmap under the engine's frame lock. Shared
 * flags (_busy, _camReady, _closed) keep photo, record, camera reopen and close from running over
 * each other. Per-camera control values are saved under device-prefixed keys, re-applied on open,
 * and edited through a settings pane built from whatever controls the driver reports.
 */
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

namespace ZaldeDor.Capture;

/// <summary>A small always-usable webcam window: live preview + Photo + Record, a camera picker, a mirror
/// toggle, and a Camera Settings pane (focus, autofocus, exposure, white balance, brightness, zoom, …) that
/// makes the most of whatever controls the camera actually exposes. Captured media lands in the same Capture
/// folders as screen captures and goes on the clipboard.</summary>
internal sealed class WebcamWindow : Window
{
    /// <summary>
    /// The one open window, or null; cleared in OnClosedAsync only when it still points at the
    /// closing instance.
    /// </summary>
    private static WebcamWindow? _open;

    /// <summary>Opens the webcam window (asking about the camera the first time) and, when <paramref name="start"/>
    /// is set, starts straight into a photo or a video. If it's already open it just brings it forward and runs
    /// the requested action.</summary>
    public static async void ShowWebcam(CaptureService svc, WebcamStart start = WebcamStart.None)
    {
        // The method is async void, so any exception is caught and logged here instead of escaping
        // to the dispatcher.
        try
        {
            var settings = WebcamSettings.Instance;
            Console.WriteLine($"[Webcam] menu: start={start} consent={settings.WebcamConsentGranted} alreadyOpen={_open != null}");
            if (_open != null)
            {
                // A second menu pick reuses the open window and hands it the new action instead of
                // opening another camera.
                _open.Activate();
                await _open.RunStartAsync(start);
                return;
            }
            if (!settings.WebcamConsentGranted)
            {
                var ok = await WebcamConsentWindow.AskAsync(
                    "Webcam",
                    "CymeRex wants to turn on your webcam so you can take photos and videos with it. The camera " +
                    "is only on while the Webcam window is open, and photos/videos are saved only to your " +
                    "Capture folders on this PC — CymeRex never transmits them.", null);
                // Declining consent returns without saving anything, so the question is asked
                // again on the next open.
                if (!ok) return;
                settings.WebcamConsentGranted = true;
                settings.WebcamConsentGrantedUtc = DateTime.UtcNow;
                settings.Save();
            }
            // Checked again because another call can open the window while this one awaits the
            // consent dialog.
            if (_open != null) { _open.Activate(); await _open.RunStartAsync(start); return; }
            // The start action is only stored here; it cannot run until the camera has actually
            // opened.
            _open = new WebcamWindow(svc.History) { _pendingStart = start };
            _open.Show();          // non-modal so the camera preview keeps updating while it's open
            // The initial start fires from OpenCameraAsync once the camera is actually live.
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Webcam] open FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private readonly WebcamSettings _settings = WebcamSettings.Instance;
    private readonly CaptureSettings _capture = CaptureSettings.Instance;
    private readonly CaptureHistory _history;
    private readonly WebcamEngine _cam = new();
    /// <summary>
    /// Polls the engine every 15 ms at render priority, but Pump copies pixels only when the frame
    /// version has changed.
    /// </summary>
    private readonly DispatcherTimer _tick;
    private WriteableBitmap? _previewBitmap;
    private DateTime _recStart;
    /// <summary>
    /// Set while the camera opens, a photo is taken or recording starts or stops; each of these
    /// returns early when it is already set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while the camera list is refilled so the picker's SelectionChanged handler neither saves
    /// a device nor reopens the camera.
    /// </summary>
    private bool _loadingCams;
    /// <summary>
    /// Lets the second Close call, made after a recording has been finished, go through in
    /// OnClosing.
    /// </summary>
    private bool _closeAfterStop;
    /// <summary>
    /// Set on close so an OpenCameraAsync still awaiting the engine stops the camera it just
    /// started.
    /// </summary>
    private bool _closed;
    private WebcamStart _pendingStart = WebcamStart.None;
    /// <summary>
    /// True only after a successful open; a pending start action waits until this is set.
    /// </summary>
    private bool _camReady;
    /// <summary>
    /// Version of the frame last shown; -1 matches no frame, so the next frame after a (re)open is
    /// always drawn.
    /// </summary>
    private long _shownVersion = -1;
    /// <summary>
    /// Shared with the preview's RenderTransform; ApplyMirror changes only its ScaleX.
    /// </summary>
    private readonly ScaleTransform _mirrorXf = new(1, 1);

    private readonly Image _preview;
    private readonly TextBlock _overlay, _status, _recTime;
    private readonly ComboBox _camBox;
    private readonly CheckBox _mirrorBox, _audioBox;
    private readonly Button _photoBtn, _recBtn, _settingsBtn;
    private readonly Border _settingsPane;
    private readonly StackPanel _settingsStack;
    private readonly Grid _stage;

    private static readonly IBrush Bg = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x2E));
    private static readonly IBrush Edge = new SolidColorBrush(Color.FromRgb(0x3D, 0x3D, 0x5C));
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));
    private static readonly IBrush BtnBg = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x40));
    private static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7));
    private static readonly IBrush RecRed = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));

    /// <summary>
    /// Builds the whole layout in code; each DockPanel's last child fills the remaining space, so
    /// child order decides where things land.
    /// </summary>
    private WebcamWindow(CaptureHistory history)
    {
        _history = history;

        Title = "CymeRex Webcam";
        Width = 900; Height = 560; MinWidth = 520; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Bg; Foreground = Brushes.White;
        CanResize = true;
        RequestedThemeVariant = ThemeVariant.Dark;

        var root = new DockPanel { Margin = new Thickness(10) };

        // Top bar: camera picker, mirror, mic toggle.
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _camBox = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_camBox, "Which webcam to use.");
        // Changing the camera saves the device id and reopens the camera right away.
        _camBox.SelectionChanged += async (_, _) =>
        {
            if (_loadingCams || _camBox.SelectedItem is not ComboBoxItem item || item.Tag is not string id) return;
            _settings.WebcamDeviceId = id;
            _settings.Save();
            await OpenCameraAsync();
        };
        _mirrorBox = new CheckBox { Content = "Mirror", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), IsChecked = _settings.WebcamMirror };
        ToolTip.SetTip(_mirrorBox, "Flip the preview left-to-right like a mirror. Saved photos and videos are never flipped.");
        _mirrorBox.Click += (_, _) => { _settings.WebcamMirror = _mirrorBox.IsChecked == true; _settings.Save(); ApplyMirror(); };
        _audioBox = new CheckBox { Content = "Record mic", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, IsChecked = _settings.WebcamRecordAudio };
        ToolTip.SetTip(_audioBox, "Include your microphone in webcam videos (asks once). Audio stays inside the video file on this PC.");
        _audioBox.Click += async (_, _) => await ToggleAudioAsync();
        _settingsBtn = MakeButton("⚙ Camera Settings", BtnBg, "Focus, autofocus, exposure, white balance, brightness, zoom, anti-flicker…");
        // The pane's visibility is saved so it comes back the same way on the next open.
        _settingsBtn.Click += (_, _) => { _settings.WebcamShowSettings = !_settings.WebcamShowSettings; _settings.Save(); _settingsPane.IsVisible = _settings.WebcamShowSettings; };
        _settingsBtn.Margin = new Thickness(0);
        // Docked right and added first, so it takes the right edge before the picker and
        // checkboxes fill from the left.
        DockPanel.SetDock(_settingsBtn, Dock.Right);
        top.Children.Add(_settingsBtn);
        top.Children.Add(_camBox);
        top.Children.Add(_mirrorBox);
        top.Children.Add(_audioBox);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // Bottom bar: capture buttons + status line.
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        _photoBtn = MakeButton("📷 Photo", Accent, "Save a photo (honors Capture › ⏱ Start Timer). The file goes on the clipboard — paste it into your AI chat.");
        _photoBtn.Click += async (_, _) => await TakePhotoAsync();
        _recBtn = MakeButton("⏺ Record", BtnBg, "Record an MP4 video. Click again to stop; the file goes on the clipboard.");
        _recBtn.Click += async (_, _) => await ToggleRecordAsync();
        var openFolder = MakeButton("📂 Folder", BtnBg, "Open the folder webcam photos are saved in.");
        // Creates the folder first so opening it works on a first run; any failure is ignored.
        openFolder.Click += (_, _) => { try { Directory.CreateDirectory(ImageDir()); Tools.Open(ImageDir()); } catch { } };
        buttons.Children.Add(_photoBtn);
        buttons.Children.Add(_recBtn);
        buttons.Children.Add(openFolder);
        _recTime = new TextBlock { Foreground = RecRed, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        buttons.Children.Add(_recTime);
        DockPanel.SetDock(buttons, Dock.Left);
        bottom.Children.Add(buttons);
        _status = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // Right: the settings pane.
        _settingsStack = new StackPanel();
        _settingsPane = new Border
        {
            Width = 270, Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10), BorderBrush = Edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _settingsStack },
            IsVisible = _settings.WebcamShowSettings,
        };
        DockPanel.SetDock(_settingsPane, Dock.Right);
        // Added before the preview border, so the pane keeps its 270 px on the right and the
        // preview fills what is left.
        root.Children.Add(_settingsPane);

        // Centre: the preview.
        _preview = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = RelativePoint.Center, RenderTransform = _mirrorXf };
        RenderOptions.SetBitmapInterpolationMode(_preview, BitmapInterpolationMode.HighQuality);
        _overlay = new TextBlock { Foreground = Brushes.White, FontSize = 64, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _stage = new Grid { Background = Brushes.Black };
        _stage.Children.Add(_preview);
        _stage.Children.Add(_overlay);
        root.Children.Add(new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = _stage });

        Content = root;
        ApplyMirror();

        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        _tick.Tick += (_, _) => Pump();

        // Polling and camera discovery begin only once the window is on screen.
        Opened += async (_, _) => { _tick.Start(); await LoadCamerasAsync(); };
        Closing += OnClosing;
        Closed += async (_, _) => await OnClosedAsync();

        // Space = photo, Esc = close (handled at tunnel level so it works wherever focus is).
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // Space is ignored while another operation runs; TakePhotoAsync checks _busy again
            // itself.
            if (e.Key == Key.Space && !_busy) { e.Handled = true; await TakePhotoAsync(); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Gives every bar button the same padding, hand cursor and an 8 px right gap.
    /// </summary>
    private static Button MakeButton(string text, IBrush bg, string tip)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(14, 6), Margin = new Thickness(0, 0, 8, 0),
            Background = bg, Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>
    /// Flips only the on-screen image; photos come from the engine's Snapshot and are not affected.
    /// </summary>
    private void ApplyMirror() => _mirrorXf.ScaleX = _settings.WebcamMirror ? -1 : 1;
    private string ImageDir() => _capture.ImageFolder();
    private string VideoDir() => _capture.VideoFolder();

    // ------------------------------------------------------------------
    // Camera discovery + opening.
    // ------------------------------------------------------------------

    private async Task LoadCamerasAsync()
    {
        // The list is awaited before _loadingCams is set, so the picker is cleared and refilled in
        // one step without yielding.
        var cams = await WebcamEngine.ListCamerasAsync();
        _loadingCams = true;
        _camBox.Items.Clear();
        foreach (var c in cams)
            _camBox.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
        // Prefers the saved device id and falls back to the first camera; with no cameras nothing
        // is selected.
        var pick = _camBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == _settings.WebcamDeviceId)
                   ?? _camBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
        _camBox.SelectedItem = pick;
        _loadingCams = false;
        // Opened explicitly here because the selection change above was suppressed.
        await OpenCameraAsync();
    }

    /// <summary>(Re)opens the selected camera with the current audio setting, then re-applies saved controls.</summary>
    private async Task OpenCameraAsync()
    {
        // Blocks photo and record while the engine starts.
        _busy = true;
        _camReady = false;
        _overlay.FontSize = 18; _overlay.Text = "Starting webcam…";
        _shownVersion = -1;
        // Audio is used only when the user wants it and microphone consent has also been given.
        var audio = _settings.WebcamRecordAudio && _capture.RecordingMicConsentGranted;
        bool ok = await _cam.StartAsync(_settings.WebcamDeviceId, audio);

        // If it failed while OBS is running and the device is known, ask OBS once to release it, then retry.
        if (!ok && WebcamObsRelease.ObsRunning && _cam.DeviceNode.Length > 0)
        {
            _overlay.Text = "OBS has the camera - asking OBS to let go…";
            if (await WebcamObsRelease.TryReleaseAsync(_cam.DeviceNode))
            {
                await Task.Delay(1500);                  // let the camera fully reset
                ok = await _cam.StartAsync(_settings.WebcamDeviceId, audio);
            }
        }
        _busy = false;
        // The window closed during the awaits above, so the freshly started camera is shut down
        // instead of shown.
        if (_closed) { await _cam.StopAsync(); return; }
        if (!ok)
        {
            Console.WriteLine("[Webcam] open FAILED (device='" + _settings.WebcamDeviceId + "'): " + (_cam.Error ?? "no error text"));
            _overlay.Text = _cam.Error ?? "Couldn't open the webcam.";
            // Built even on failure so the pane reflects the current camera state, including the
            // no-controls message.
            BuildSettingsPane();
            return;
        }
        Console.WriteLine($"[Webcam] open ok: '{_cam.DeviceName}' {_cam.Width}x{_cam.Height} audio={_cam.HasAudio}");
        _overlay.Text = "";
        // Saved control values are pushed to the camera before the pane reads the controls.
        ApplySavedControls();
        BuildSettingsPane();
        SetStatus("Space = photo · Esc = close. Saved files go on the clipboard for pasting into an AI chat.");
        _camReady = true;
        await RunPendingStartAsync();
    }

    /// <summary>Runs the action the window was opened for (photo or video) once the camera is actually live.</summary>
    private async Task RunPendingStartAsync()
    {
        // The pending action is cleared before running, so it runs at most once even if this
        // method is called again.
        var start = _pendingStart;
        _pendingStart = WebcamStart.None;
        if (start == WebcamStart.None || !_camReady) return;
        switch (start)
        {
            case WebcamStart.Photo:
                await TakePhotoAsync();           // honors the Start Timer countdown
                break;
            case WebcamStart.Record:
                // A Record request while recording is turned into a hint, since ToggleRecordAsync
                // would stop the recording.
                if (_cam.IsRecording) SetStatus("Already recording — click ⏹ Stop when done.");
                else await ToggleRecordAsync();
                break;
        }
    }

    /// <summary>Lets the running window react to a menu pick: photo/video run right away (or once the camera
    /// is live); Open just brings it forward.</summary>
    private async Task RunStartAsync(WebcamStart start)
    {
        if (start == WebcamStart.None) return;
        _pendingStart = start;
        // If the camera is not ready yet, the action stays pending and OpenCameraAsync runs it
        // when the open succeeds.
        if (_camReady) await RunPendingStartAsync();
    }

    /// <summary>Mic toggle inside the window: enabling it asks once for mic consent, then reopen the camera with audio.</summary>
    private async Task ToggleAudioAsync()
    {
        bool want = _audioBox.IsChecked == true;
        if (want && !_capture.RecordingMicConsentGranted)
        {
            var ok = await WebcamConsentWindow.AskAsync(
                "Microphone Recording",
                "CymeRex wants to record your microphone as the audio track of webcam videos. The audio is " +
                "saved only inside the video file on your PC — CymeRex never transmits it. Untick \"Record " +
                "mic\" any time to go back to silent videos.", this);
            // Declining unticks the box and leaves the saved audio setting unchanged.
            if (!ok) { _audioBox.IsChecked = false; return; }
            _capture.RecordingMicConsentGranted = true;
            _capture.RecordingMicConsentGrantedUtc = DateTime.UtcNow;
            _capture.Save();
        }
        _settings.WebcamRecordAudio = want;
        _settings.Save();
        // The camera is not reopened while recording; the setting is saved and the method returns.
        if (_cam.IsRecording) { SetStatus("Mic change applies to the next recording."); return; }
        // Reopening is how the audio choice reaches the engine, since StartAsync takes it as an
        // argument.
        await OpenCameraAsync();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closes normally unless a recording is running; the second Close call after stopping
        // passes because of _closeAfterStop.
        if (_closeAfterStop || !_cam.IsRecording) return;
        // Cancelling before the first await is what holds the window open, since the event handler
        // returns at that await.
        e.Cancel = true;
        _closeAfterStop = true;
        try
        {
            var saved = await _cam.StopRecordingAsync();
            if (saved != null) await Delivered(saved, "Webcam Video", _cam.Width, _cam.Height, isImage: false);
        }
        catch { }
        Close();
    }

    private async Task OnClosedAsync()
    {
        _closed = true;
        // Cleared only if the field still refers to this window, so a newer window is never
        // forgotten.
        if (ReferenceEquals(_open, this)) _open = null;
        _tick.Stop();
        await _cam.StopAsync();
        // If OBS was asked to release the camera, let OBS take it back now that we're done.
        if (WebcamObsRelease.HasReleased) await WebcamObsRelease.RestoreAsync();
    }

    // ------------------------------------------------------------------
    // Preview rendering.
    // ------------------------------------------------------------------

    /// <summary>Copies the newest decoded frame into the preview bitmap.</summary>
    private void Pump()
    {
        // The elapsed time is refreshed on every tick, whether or not a new frame arrived.
        if (_cam.IsRecording)
            _recTime.Text = "● " + (DateTime.Now - _recStart).ToString(@"m\:ss");

        // Holding the engine's frame lock keeps the buffer from changing while it is copied.
        lock (_cam.FrameLock)
        {
            if (_cam.Frame == null || _cam.Version == _shownVersion) return;
            int w = _cam.Width, h = _cam.Height;
            // Skips frames whose buffer is too short for BGRA at the reported size; 640×480 needs
            // 640·480·4 = 1,228,800 bytes.
            if (w <= 0 || h <= 0 || _cam.Frame.Length < w * h * 4) return;
            // The bitmap is recreated only when the frame size changes, and the Image is repointed
            // at the new one.
            if (_previewBitmap == null || _previewBitmap.PixelSize.Width != w || _previewBitmap.PixelSize.Height != h)
            {
                _previewBitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
                _preview.Source = _previewBitmap;
            }
            using (var fb = _previewBitmap.Lock())
            {
                // When the bitmap rows have no padding one bulk copy is enough; otherwise each row
                // of w·4 bytes (2,560 at width 640) is copied to its own RowBytes offset.
                if (fb.RowBytes == w * 4)
                    Marshal.Copy(_cam.Frame, 0, fb.Address, w * h * 4);
                else
                    for (int row = 0; row < h; row++)
                        Marshal.Copy(_cam.Frame, row * w * 4, fb.Address + row * fb.RowBytes, w * 4);
            }
            _shownVersion = _cam.Version;
        }
        // Invalidated outside the lock, and only after a new frame was copied; earlier returns
        // skip it.
        _preview.InvalidateVisual();
    }

    // ------------------------------------------------------------------
    // Photo + video.
    // ------------------------------------------------------------------

    private async Task TakePhotoAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // A negative delay setting is treated as zero; a delay of 3 shows 3, 2, 1 one second
            // apart, then clears.
            int delay = Math.Max(0, _capture.CaptureStartDelaySeconds);
            _overlay.FontSize = 96;
            for (int i = delay; i > 0; i--) { _overlay.Text = i.ToString(); await Task.Delay(1000); }
            _overlay.Text = "";

            // The frame is taken after the countdown, so the photo shows the moment the countdown
            // ends.
            var snap = _cam.Snapshot();
            if (snap == null) { Console.WriteLine("[Webcam] photo: no frame yet (camera not streaming)"); SetStatus("No picture yet — the webcam isn't streaming."); return; }
            var (px, w, h) = snap.Value;

            string dir = ImageDir();
            Directory.CreateDirectory(dir);
            // Named by the local time to the second.
            string path = Path.Combine(dir, $"CymeRex_Webcam_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // PNG encoding and writing run on the thread pool so the preview keeps updating.
            await Task.Run(() => File.WriteAllBytes(path, PngWriter.Encode(new RawFrame(w, h, px))));
            Flash();
            await Delivered(path, "Webcam Photo", w, h, isImage: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Webcam] photo FAILED: " + ex.GetType().Name + ": " + ex.Message);
            SetStatus("Photo failed: " + ex.Message);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// A 90 ms white overlay as visual feedback; it ignores hit testing so clicks reach the
    /// controls beneath.
    /// </summary>
    private void Flash()
    {
        var white = new Border { Background = Brushes.White, IsHitTestVisible = false };
        _stage.Children.Add(white);
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        t.Tick += (_, _) => { t.Stop(); _stage.Children.Remove(white); };
        t.Start();
    }

    private async Task ToggleRecordAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (_cam.IsRecording)
            {
                // The button is disabled while the engine finishes the file so a second click
                // cannot queue another stop.
                _recBtn.IsEnabled = false;
                SetStatus("Finishing the video…");
                var path = await _cam.StopRecordingAsync();
                _recBtn.IsEnabled = true;
                _recBtn.Content = "⏺ Record"; _recBtn.Background = BtnBg;
                _recTime.Text = "";
                // Picker and mic toggle come back now that recording is over; both reopen the
                // camera when used.
                _camBox.IsEnabled = _audioBox.IsEnabled = true;
                // The path is delivered only when the engine returned one and the file exists.
                if (path != null && File.Exists(path))
                    await Delivered(path, "Webcam Video", _cam.Width, _cam.Height, false);
                else
                {
                    Console.WriteLine("[Webcam] recording stop: no file (path=" + (path ?? "null") + ") error=" + (_cam.Error ?? "none"));
                    SetStatus(_cam.Error ?? "Recording didn't save.");
                }
            }
            else
            {
                string dir = VideoDir();
                string path = Path.Combine(dir, $"CymeRex_Webcam_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
                _recBtn.IsEnabled = false;
                // The engine may record to a different path; the log line below prefers
                // RecordingPath.
                bool started = await _cam.StartRecordingAsync(path);
                _recBtn.IsEnabled = true;
                if (!started)
                {
                    Console.WriteLine("[Webcam] recording start FAILED for " + path + ": " + (_cam.Error ?? "no error text"));
                    SetStatus(_cam.Error ?? "Couldn't start recording.");
                    return;
                }
                Console.WriteLine("[Webcam] recording started → " + (_cam.RecordingPath ?? path));
                // Start time read by Pump for the elapsed-time display.
                _recStart = DateTime.Now;
                _recBtn.Content = "⏹ Stop"; _recBtn.Background = RecRed;
                // Disabled during recording because changing the camera or mic would reopen the
                // engine mid-recording.
                _camBox.IsEnabled = _audioBox.IsEnabled = false;
                SetStatus(_cam.AudioNote != null ? "Recording (" + _cam.AudioNote + ")… click ⏹ Stop when done."
                                                 : "Recording… click ⏹ Stop when done.");
            }
        }
        finally { _busy = false; }
    }

    /// <summary>A webcam photo/video is done: log it to capture history and put its path on the clipboard.</summary>
    private async Task Delivered(string path, string kind, int w, int h, bool isImage)
    {
        // History failures are ignored so the clipboard step and status still happen.
        try { _history.AddCapture(path, kind, w, h); } catch { }
        // Put the saved file on the clipboard so it pastes straight into an AI chat — with retries, since
        // on Wayland the clipboard sometimes isn't writable the instant a window has just opened.
        bool onClipboard = false;
        // Up to 5 attempts with 40 ms between failures; the loop ends as soon as one attempt
        // succeeds.
        for (int attempt = 0; attempt < 5 && !onClipboard; attempt++)
        {
            try
            {
                var cb = Clipboard;
                // With no clipboard object the loop stops at once, and the plain-text fallback
                // below also finds none.
                if (cb == null) break;                          // no clipboard at all
                var item = new DataTransferItem();
                item.SetText(path);                             // plain path — pastes as text/path anywhere
                try
                {
                    // Failing to get a file handle still leaves the text path on the item.
                    var sf = await StorageProvider.TryGetFileFromPathAsync(new Uri(path));
                    if (sf != null) item.SetFile(sf);           // real file handle — pastes as attachment
                }
                catch { }
                if (isImage)
                {
                    // The bitmap is added only for photos; a load failure still leaves the path
                    // and file on the item.
                    try { item.SetBitmap(new Bitmap(path)); } catch { }  // image paste into chats
                }
                var data = new DataTransfer();
                data.Add(item);
                await cb.SetDataAsync(data);
                onClipboard = true;
            }
            catch { await Task.Delay(40); }
        }
        // Reached after 5 failed attempts or no clipboard; tries the path as plain text once.
        if (!onClipboard)
        {
            // Last resort: copy the path as plain text.
            try
            {
                var cb = Clipboard;
                if (cb != null) { await cb.SetTextAsync(path); onClipboard = true; }
            }
            catch { }
        }
        Console.WriteLine($"[Webcam] {kind} saved {path} ({w}x{h}) clipboard={(onClipboard ? "ok" : "FAILED")}");
        // The status names the path either way, so it can be copied by hand when the clipboard
        // failed.
        SetStatus(onClipboard
            ? "Saved " + path + " — the path is on the clipboard (Ctrl+V pastes the path in a text box, or attaches the file in a chat)."
            : "Saved " + path + " — the clipboard was busy; copy the path from here.");
        CaptureToast.Show("📷 Saved " + path + (onClipboard ? " — path on the clipboard" : ""));
    }

    private void SetStatus(string s) => _status.Text = s;

    // ------------------------------------------------------------------
    // Camera controls pane — driven entirely by what the driver reports.
    // ------------------------------------------------------------------

    private string CtlKey(string control) => _cam.DeviceId + "|" + control;

    /// <summary>Re-applies remembered per-camera settings right after the camera opens.</summary>
    private void ApplySavedControls()
    {
        foreach (var ctl in _cam.GetControls())
        {
            // Controls with no saved value are left as the camera has them.
            if (!_settings.WebcamControls.TryGetValue(CtlKey(ctl.Name), out var saved)) continue;
            // "auto" switches the control to automatic; other values are parsed with the invariant
            // culture they were stored with.
            if (saved == "auto") _cam.SetAuto(ctl.Name, true);
            else if (double.TryParse(saved, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                _cam.SetValue(ctl.Name, v);
        }
        // Anti-flicker is stored as an integer under the same per-camera key scheme: 0, 50, 60 or
        // -1.
        if (_settings.WebcamControls.TryGetValue(CtlKey("Powerline"), out var hz) && int.TryParse(hz, out var hzv))
            _cam.SetPowerline(hzv);
    }

    /// <summary>
    /// Saves immediately on each change, so values persist even if the window is closed abruptly.
    /// </summary>
    private void Remember(string control, string value) { _settings.WebcamControls[CtlKey(control)] = value; _settings.Save(); }

    private void BuildSettingsPane()
    {
        // Cleared first because the pane is rebuilt after every open and after a reset.
        _settingsStack.Children.Clear();
        _settingsStack.Children.Add(new TextBlock { Text = "Camera Settings", FontWeight = FontWeight.Bold, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) });

        var controls = _cam.GetControls();
        if (controls.Count == 0)
        {
            _settingsStack.Children.Add(new TextBlock
            {
                Foreground = Muted, TextWrapping = TextWrapping.Wrap, FontSize = 11,
                Text = "This camera doesn't expose any adjustable settings to Linux.",
            });
        }
        foreach (var ctl in controls)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var valText = new TextBlock { Foreground = Muted, FontSize = 11, Width = 50, TextAlignment = TextAlignment.Right };
            DockPanel.SetDock(valText, Dock.Right);
            row.Children.Add(valText);

            CheckBox? auto = null;
            if (ctl.AutoSupported)
            {
                auto = new CheckBox { Content = "Auto", Foreground = Muted, FontSize = 11, IsChecked = ctl.Auto, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                // The focus control's tooltip says Autofocus; other controls get a generic wording
                // built from their label.
                ToolTip.SetTip(auto, ctl.Name == "Focus" ? "Autofocus" : "Let the camera set " + ctl.Label.ToLowerInvariant() + " itself.");
                DockPanel.SetDock(auto, Dock.Right);
                row.Children.Add(auto);
            }
            row.Children.Add(new TextBlock { Text = ctl.Name == "Focus" && ctl.AutoSupported ? "Focus (Autofocus)" : ctl.Label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });

            var slider = new Slider
            {
                Minimum = ctl.Min, Maximum = ctl.Max, Value = ctl.Value,
                SmallChange = ctl.Step, LargeChange = Math.Max(ctl.Step, (ctl.Max - ctl.Min) / 10),
                TickFrequency = ctl.Step, IsSnapToTickEnabled = (ctl.Max - ctl.Min) / ctl.Step <= 2000,
                IsEnabled = !ctl.Auto,
            };
            valText.Text = Fmt(ctl.Value);
            // Subscribed after Value is set, so building the pane does not send values to the
            // camera.
            slider.ValueChanged += (_, e) =>
            {
                valText.Text = Fmt(e.NewValue);
                // The value label updates even while auto owns the control, but nothing is sent or
                // saved.
                if (!slider.IsEnabled) return; // ignore changes while auto owns the control
                // Only a value the engine accepted is remembered.
                if (_cam.SetValue(ctl.Name, e.NewValue))
                    Remember(ctl.Name, e.NewValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
            };
            if (auto != null)
            {
                auto.Click += (_, _) =>
                {
                    bool on = auto.IsChecked == true;
                    // Turning auto off sends the slider's current value, so the control starts
                    // from what the pane shows.
                    if (on) { _cam.SetAuto(ctl.Name, true); Remember(ctl.Name, "auto"); }
                    else { _cam.SetValue(ctl.Name, slider.Value); Remember(ctl.Name, slider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                    slider.IsEnabled = !on;
                };
            }
            _settingsStack.Children.Add(row);
            _settingsStack.Children.Add(slider);
        }

        // Anti-flicker — the classic fix for the lights-flickering-on-cheap-webcams problem.
        var pl = _cam.GetPowerline();
        if (pl != null)
        {
            var lbl = new TextBlock { Text = "Anti-flicker", FontSize = 12, Margin = new Thickness(0, 10, 0, 2) };
            ToolTip.SetTip(lbl, "Match your mains frequency to stop lights banding/flickering (60 Hz in the US, 50 Hz in most of Europe).");
            _settingsStack.Children.Add(lbl);
            var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var (text, value) in new[] { ("Off", 0), ("50 Hz", 50), ("60 Hz", 60), ("Auto", -1) })
                box.Items.Add(new ComboBoxItem { Content = text, Tag = value });
            // Shows the option whose tag matches the camera's current value; an unmatched value
            // falls back to the first entry, Off.
            box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is int v && v == pl) ?? box.Items[0];
            // Subscribed after the initial selection so building the pane does not change the
            // camera's setting.
            box.SelectionChanged += (_, _) =>
            {
                // Remembered only if the engine accepted the new frequency.
                if (box.SelectedItem is ComboBoxItem it && it.Tag is int v && _cam.SetPowerline(v)) Remember("Powerline", v.ToString());
            };
            _settingsStack.Children.Add(box);
        }

        // The reset button is shown only when the camera reports controls.
        if (controls.Count > 0)
        {
            var reset = MakeButton("↺ Reset to Defaults", BtnBg, "Put every setting back to the camera's own default (auto where it has one).");
            reset.Margin = new Thickness(0, 14, 0, 0);
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            reset.Click += (_, _) =>
            {
                _cam.ResetControls();
                // Removes only this camera's saved keys, including Powerline, leaving other
                // cameras' values intact.
                foreach (var k in _settings.WebcamControls.Keys.Where(k => k.StartsWith(_cam.DeviceId + "|", StringComparison.Ordinal)).ToList())
                    _settings.WebcamControls.Remove(k);
                _settings.Save();
                // Rebuilt so the sliders and checkboxes show the values after the reset.
                BuildSettingsPane();
            };
            _settingsStack.Children.Add(reset);
        }
    }

    /// <summary>
    /// Near-whole values print as integers (5.0004 gives "5"); others keep at most two decimals
    /// (1.234 gives "1.23").
    /// </summary>
    private static string Fmt(double v) =>
        Math.Abs(v - Math.Round(v)) < 0.001 ? Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture) : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
