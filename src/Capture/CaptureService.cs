using Avalonia.Input.Platform;

namespace ZaldeDor.Capture;

/// <summary>
/// Orchestrates every capture operation for the Linux app (screen-region screenshot, screen / video
/// recording and region OCR). Screen pixels come from <see cref="ScreenGrab"/>;
/// each save writes the file and copies its path, lists it in the <see cref="CaptureHistory"/>,
/// then applies the per-kind open-on-save toggles: reveal in the file manager and/or open in the image editor /
/// video player, and optionally shows the caption-and-share prompt.
///
/// Screen capture uses <see cref="ScreenGrab"/>; the <b>Mouse pointer</b> checkbox and the microphone / system-audio
/// recording sources are wired with Linux behaviour (video recordings mix audio in via ffmpeg; GIF
/// recordings record silent video).
/// </summary>
public sealed class CaptureService
{
    /// <summary>Quick-capture delay choices (seconds), shown in the Capture settings screen. <c>0</c> = off.</summary>
    public static readonly int[] CaptureTimerChoices = { 0, 3, 5, 10, 15, 30, 60 };

    /// <summary>Raised after every successful save (file path) — the launcher uses it to refresh its recent-files list.</summary>
    public event Action<string>? CaptureSaved;

    private readonly Avalonia.Controls.Window _owner;   // the launcher owner window
    private readonly Func<bool> _getLockedOpen;          // is CymeRex currently "open"?
    private readonly Action<bool> _setLockedOpen;

    private GifRecorder? _activeScreenRecorder;
    private VideoRecorder? _activeVideoRecorder;
    private RecordingOverlayWindow? _recordingOverlay;
    private CaptureRect? _recordingRect;
    private bool _recordingLockedCymeRexOpen;
    private Action? _recordingRestoreSurfaces;
    private bool _busy;
    private bool _recordingPausedNotifications;

    public CaptureService(Avalonia.Controls.Window owner, Func<bool>? getLockedOpen = null, Action<bool>? setLockedOpen = null)
    {
        _owner = owner;
        // Without callbacks, CymeRex always counts as not open and setting it has no effect, so
        // includeCymeRex can only lock it open through the supplied delegate.
        _getLockedOpen = getLockedOpen ?? (() => false);
        _setLockedOpen = setLockedOpen ?? (_ => { });
        Settings = CaptureSettings.Instance;
        // The most recently constructed instance becomes Current.
        Current  = this;
        // The Share dialog emails through the SMTP server of Settings > Network > Email.
        ShareCaptureWindow.EmailConfigured = () => ZaldeDor.Relay.EmailRelay.IsConfigured(App);
        ShareCaptureWindow.EmailSender = async (to, subject, body, attachments) =>
        {
            var sent = await ZaldeDor.Relay.EmailRelay.SendAsync(App, to, subject, body, attachments.ToList());
            return (sent.Success, sent.Message);
        };
    }

    /// <summary>One-line report of which capture tools are available.</summary>
    public static string ToolStatus()
    {
        static string T(string tool) => Tools.OnPath(tool) ? "yes" : "NO";
        (bool pixels, string how) = ScreenGrab.Probe();
        return $"screen pixels: {(pixels ? "yes" : "NO")} ({how}); ffmpeg (Record Video): {T("ffmpeg")}; " +
               $"tesseract (Capture Text): {T("tesseract")}; import (fallback grab): {T("import")}; " +
               $"xdg-open: {T("xdg-open")}";
    }

    /// <summary>Convenience accessor for app settings (used throughout CaptureService).</summary>
    private static ZaldeDor.Settings.AppSettings App => ZaldeDor.Settings.AppSettings.Current;

    /// <summary>Whether a screen or video recording is in progress.</summary>
    public bool IsRecording => _activeScreenRecorder != null || _activeVideoRecorder != null;

    /// <summary>The settings models for the different captures.</summary>
    public CaptureSettings Settings { get; }

    /// <summary>The session Capture History.</summary>
    public CaptureHistory History { get; } = new();

    /// <summary>The running service instance, for UI-less actions (the system-tray "Stop Active Recording" item).</summary>
    public static CaptureService? Current { get; private set; }

    // Hide CymeRex during a capture by dropping the owner window's opacity to 0 and restoring it
    // afterwards, rather than hiding the window. Opacity 0 removes the window from the grab output,
    // but it stays mapped, so restoring it causes no re-map and no window-placement animation.
    private Action HideAllCymeRexSurfaces()
    {
        double was = _owner.Opacity;
        _owner.Opacity = 0;
        // Restores the opacity in effect before hiding, not 1, so a partly transparent window
        // keeps its level; errors on a closed window are ignored.
        return () => { try { _owner.Opacity = was; } catch { } };
    }

    /// <summary>
    /// Opening CymeRex for a capture: if it is not already "open", show it and report whether that should be
    /// undone afterwards. If CymeRex should be left out of the capture, hide it and return the restore action.
    /// </summary>
    private async Task<(bool LockedOpen, Action? RestoreSurfaces)> PrepareCymeRex(bool includeCymeRex)
    {
        // Three outcomes: show CymeRex and unlock it afterwards, hide it and restore opacity
        // afterwards, or change nothing when it is already open and wanted.
        if (includeCymeRex && !_getLockedOpen())
        {
            _setLockedOpen(true);   // becomes visible before the screen is grabbed
            await Task.Delay(150);  // let it paint
            return (true, null);
        }
        if (!includeCymeRex)
        {
            // Hide CymeRex while the screen is grabbed, then restore it.
            Action restore = HideAllCymeRexSurfaces();
            await Task.Delay(150);  // let CymeRex fully disappear before the grab
            return (false, restore);
        }
        return (false, null);
    }

    /// <summary>Undo <see cref="PrepareCymeRex"/> after the capture.</summary>
    private void RevertCymeRex(bool locked, Action? restore)
    {
        if (locked) _setLockedOpen(false);
        restore?.Invoke();
    }

    /// <summary>Let the user drag a rubber-band region; returns a snapped rect, or null if cancelled.</summary>
    private async Task<CaptureRect?> SelectRegionAsync(bool audioOptions = false)
    {
        RegionSelectorWindow sel = new() { AllowFullScreenShortcut = true, AudioOptionsSettings = audioOptions ? Settings : null };
        CaptureRect? picked = await sel.SelectAsync();
        // The delay applies only when a region was picked; a cancel returns at once.
        if (picked != null) await Task.Delay(250);   // let the region-selection window vanish before the grab / capture
        return picked;
    }

    /// <summary>Persist the quick-capture delay chosen on the shortcut screen.</summary>
    public void SetStartDelay(int seconds)
    {
        Settings.CaptureStartDelaySeconds = seconds;
        Settings.Save();
    }

    /// <summary>
    /// The shared pre-capture timer: after the region is chosen, show a countdown overlay for the
    /// chosen delay before the screen is grabbed / recording starts.
    /// Returns false if the countdown is cancelled (the caller aborts). 0 = off → true immediately.
    /// </summary>
    private async Task<bool> RunCaptureStartDelayAsync(CaptureRect rect, string verb)
    {
        int delay = Settings.CaptureStartDelaySeconds;
        // Zero or a negative stored value both mean no countdown.
        if (delay <= 0) return true;
        CaptureCountdownWindow countdown = new(rect, delay, verb);
        bool completed = await countdown.RunAsync();
        if (!completed)
        {
            CaptureToast.Show($"⏱ {verb} cancelled.");
            return false;
        }
        await Task.Delay(120);   // let the countdown overlay vanish before the capture
        return true;
    }

    /// <summary>Copy text to the clipboard via the window's clipboard service.</summary>
    private async Task SetClipboardText(string text)
    {
        try
        {
            Avalonia.Input.Platform.IClipboard? clip = _owner.Clipboard;
            if (clip != null) await clip.SetTextAsync(text);
        }
        catch { /* clipboard unavailable — the toast still reports the saved file */ }
    }

    /// <summary>Apply the per-kind <c>Open folder</c> / <c>Open the file</c> toggles after a save.</summary>
    private async Task OpenAfterSave(string path, bool openFolder, bool openFile)
    {
        if (openFolder)
        {
            Tools.OpenFolderAndSelectFile(path);   // select the file when the folder opens
            if (openFile)
            {
                // With both toggles on, the file manager is launched first, and the half-second
                // wait lets it appear before the default app opens the file.
                await Task.Delay(500);   // let the file manager finish first, then hand the file to its default app
                Tools.Open(path);
            }
        }
        else if (openFile)
            Tools.Open(path);
    }

    /// <summary>"Open in image editor after capture": the configured editor when set, else the first system image editor / the default app.</summary>
    private void OpenInImageEditor(string path)
    {
        string editor = Settings.CaptureEditorPath;
        // A configured editor that is not on PATH is treated as unset, so the built-in list is
        // tried next.
        if (string.IsNullOrWhiteSpace(editor) || !Tools.OnPath(editor))
            editor = ImageEditors.FirstOrDefault(Tools.OnPath) ?? "";
        if (editor.Length > 0) Tools.Start(editor, path);
        else Tools.Open(path);
    }

    /// <summary>"Open in video editor after recording": the configured editor when set, else the first system video editor found; falls back to notifying the user and opening in the default app (<see cref="Tools.Open"/>).</summary>
    private void OpenRecordingInVideoEditor(string videoPath)
    {
        try
        {
            string editor = Settings.CaptureVideoEditorPath;
            if (string.IsNullOrWhiteSpace(editor) || !Tools.OnPath(editor))
                editor = VideoEditors.FirstOrDefault(Tools.OnPath) ?? "";
            if (editor.Length > 0) Tools.Start(editor, videoPath);
            else
            {
                CaptureToast.Show("Video editor not found — opening with the default app. Set your editor (CaptureVideoEditorPath) in capture.json.");
                Tools.Open(videoPath);
            }
        }
        catch { }
    }

    /// <summary>Most recently written video under the chosen video folder, or null.</summary>
    private string? NewestRecording()
    {
        string dir = Settings.VideoFolder();
        if (!Directory.Exists(dir)) return null;
        string[] exts = { ".mp4", ".mkv", ".webm" };
        // Newest by last-write time; GIF recordings saved to the same folder are not considered.
        return Directory.GetFiles(dir).Where(f => exts.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
    }

    /// <summary>Modal warning dialog.</summary>
    private Task Warn(string text) => ZaldeDor.Panels.PanelLoaderUi.ShowMessageAsync(_owner, "CymeRex", text);

    // ------------------------------------------------------------------ Capture (screenshot)

    /// <summary>Capture a screen region and save it as a PNG; optionally show the caption + share prompt.</summary>
    public async Task CaptureRegionToFileAsync(bool includeCymeRex = false)
    {
        if (_busy) return;
        _busy = true;
        (bool locked, Action? restore) = await PrepareCymeRex(includeCymeRex);
        try
        {
            CaptureRect? sel = await SelectRegionAsync();
            if (sel == null || sel.Value.Width < 1 || sel.Value.Height < 1) return;
            if (!await RunCaptureStartDelayAsync(sel.Value, "Capture")) return;

            // Captured once so the finally block ends Do Not Disturb only if this method began it,
            // even if the setting changes meanwhile.
            bool disabledNotifications = App.DisableWinNotificationsDuringCapture && ZaldeDor.Behaviour.DoNotDisturb.IsSupported;
            RawFrame frame;
            try
            {
                if (disabledNotifications)
                    await Task.Run(ZaldeDor.Behaviour.DoNotDisturb.BeginCapture);
                // Assigned inside the try so that notifications are restored even when the grab
                // throws; the throw then reaches the outer Warn.
                frame = await Task.Run(() => ScreenGrab.Grab(sel.Value.X, sel.Value.Y, sel.Value.Width, sel.Value.Height));
            }
            finally
            {
                if (disabledNotifications)
                    await Task.Run(ZaldeDor.Behaviour.DoNotDisturb.EndCapture);
            }

            // Auto-enhance contrast for the captured image (make text more readable):
            // applied in memory BEFORE the PNG is encoded, so the saved screenshot includes the enhancement.
            if (App.CaptureEnhanceContrast)
                try { frame = await Task.Run(() => ContrastEnhancer.EnhanceForReadability(frame)); }
                catch { /* a failed enhancement still saves the original frame */ }

            // Encode in memory (never on the UI thread)
            byte[] png = await Task.Run(() => PngWriter.Encode(frame));

            string dir = Settings.ImageFolder();
            Directory.CreateDirectory(dir);
            // The name has one-second resolution; two saves in the same second give the same path
            // and WriteAllBytesAsync replaces the first file.
            string path = Path.Combine(dir, $"CymeRex_Capture_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            await File.WriteAllBytesAsync(path, png);
            await SetClipboardText(path);
            CaptureRecord? record = History.AddCapture(path, "Screenshot", frame.Width, frame.Height);
            await OpenAfterSave(path, Settings.CaptureImageOpenFolder, Settings.CaptureImageOpenFile);
            if (Settings.CaptureOpenInEditor) OpenInImageEditor(path);
            CaptureToast.Show("✂ Capture saved: " + Path.GetFileName(path));

            // Posted at Background priority so the prompt opens after the save handling and the
            // CaptureSaved handlers have run.
            if (App.CapturePromptForCaption && record != null)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowCapturePrompt(record),
                    Avalonia.Threading.DispatcherPriority.Background);
            CaptureSaved?.Invoke(path);
        }
        catch (CaptureToolMissingException tool)
        {
            await Warn("Capture failed: " + tool.Message);
        }
        catch (Exception e) { await Warn("Capture failed: " + e.Message); }
        finally { RevertCymeRex(locked, restore); _busy = false; }
    }

    /// <summary>
    /// One-time: ask where screen recordings should be saved, via a folder dialog, before the first recording.
    /// Skipped once the user has been asked; the dialog is only shown if no custom folder is set yet.
    /// </summary>
    private async Task EnsureCaptureVideoFolderChosen()
    {
        // The flag is set before the dialog, so cancelling or an exception still counts as asked
        // and the prompt is never shown again.
        if (Settings.HasPromptedCaptureVideoOutputFolder) return;
        Settings.HasPromptedCaptureVideoOutputFolder = true;
        if (string.IsNullOrWhiteSpace(Settings.CaptureVideoOutputDirectory))
        {
            await ZaldeDor.Panels.PanelLoaderUi.ShowMessageAsync(_owner, "Choose a Recordings Folder",
                "Where would you like CymeRex to save screen recordings (GIF/MP4)?\n\nChoose a folder on the next screen — " +
                "or cancel it to save recordings to your default Videos folder instead.");
            string? path = await ZaldeDor.Panels.PanelLoaderUi.PickFolderAsync(_owner, "Choose a folder for CymeRex screen recordings",
                CaptureSettings.DefaultCaptureVideoFolder());
            // An empty or cancelled choice leaves the output directory unset, and recordings then
            // use the default folder.
            if (!string.IsNullOrWhiteSpace(path)) Settings.CaptureVideoOutputDirectory = path;
            // Cancelled → leave CaptureVideoOutputDirectory empty; HasPromptedCaptureVideoOutputFolder stays true so
            // we never ask again — recordings then save to the default folder.
        }
        Settings.Save();
    }

    /// <summary>Select a region, then start capturing frames; click Stop to save.</summary>
    public async Task StartScreenRecordingAsync(bool includeCymeRex = false)
    {
        // A recording in progress or any other capture holding _busy blocks a new start; _busy is
        // released in finally even when the start path returns early.
        if (IsRecording || _busy) return;
        _busy = true;
        try
        {
            await EnsureCaptureVideoFolderChosen();
            (bool locked, Action? restore) = await PrepareCymeRex(includeCymeRex);
            CaptureRect? sel = await SelectRegionAsync();
            // Every early exit before the recording state is stored must undo PrepareCymeRex
            // itself, because EndRecordingState only knows about state saved below.
            if (sel == null || sel.Value.Width < 1 || sel.Value.Height < 1 || !await RunCaptureStartDelayAsync(sel.Value, "GIF recording")) { RevertCymeRex(locked, restore); return; }

            // Keep the state because the GIF is finalised when recording stops (possibly much later).
            _recordingLockedCymeRexOpen = locked;   // remember to revert the locked-open afterwards
            _recordingRestoreSurfaces = restore;   // remember to restore the hidden surfaces
            _recordingRect = sel.Value;
            // 6 is passed positionally to GifRecorder; its meaning is defined by that constructor.
            GifRecorder rec = new(sel.Value.X, sel.Value.Y, sel.Value.Width, sel.Value.Height, 6, Settings.CaptureRecordMousePointer);
            _activeScreenRecorder = rec;

            // Recording indicator + stop.
            RecordingOverlayWindow overlay = new(sel.Value);
            _recordingOverlay = overlay;
            // Stop is posted to the UI thread because the overlay may raise StopRequested from its
            // own input handling; the same holds for RequestVideoStop.
            overlay.StopRequested += () => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await StopScreenRecordingAsync());
            overlay.Show();
            // Turn off desktop notifications for the recording, while the capture loop runs.
            if (App.DisableWinNotificationsDuringCapture && ZaldeDor.Behaviour.DoNotDisturb.IsSupported)
            {
                await Task.Run(ZaldeDor.Behaviour.DoNotDisturb.BeginCapture);
                _recordingPausedNotifications = true;
            }
            rec.Start();
            CaptureToast.Show("🎥 Recording started — click Stop (or Esc) when done.", sel.Value);
        }
        finally { _busy = false; }
    }

    /// <summary>Encode the GIF and save it; closes the recording indicator.</summary>
    public async Task StopScreenRecordingAsync()
    {
        // Snapshot and clear the active recorder first; a second Stop that arrives while the GIF
        // is being encoded then sees null and does nothing.
        GifRecorder? rec = _activeScreenRecorder;
        RecordingOverlayWindow? overlay = _recordingOverlay;
        if (rec == null) return;
        _activeScreenRecorder = null;
        _recordingOverlay = null;
        overlay?.Close();
        try
        {
            // The recorder is stopped and the overlay closed only after the fields are cleared, so
            // a second Stop (tray, Esc, overlay) finds no recorder and returns; a null temp path
            // means no frames were captured or the grab failed.
            string? temp = await Task.Run(rec.StopAndFinish);   // stop FIRST so no new frames are added while we encode
            if (temp == null)
            {
                if (rec.FirstError is CaptureToolMissingException tool) await Warn("Recording save failed: " + tool.Message);
                else CaptureToast.Show("Recording cancelled — no frames captured.");
                return;
            }
            string dir = Settings.VideoFolder();
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir,
                $"CymeRex_Recording_{DateTime.Now:yyyyMMdd_HHmmss}.gif");
            // overwrite: true lets a GIF saved in the same second as an earlier one replace it
            // instead of throwing.
            await Task.Run(() => File.Move(temp, path, overwrite: true));
            await SetClipboardText(path);
            // The rect is read before EndRecordingState clears it in finally; if it were missing,
            // 0×0 would be recorded.
            CaptureRecord? record = History.AddCapture(path, "Video", _recordingRect?.Width ?? 0, _recordingRect?.Height ?? 0);
            await OpenAfterSave(path, Settings.CaptureVideoOpenFolder, Settings.CaptureVideoOpenFile);
            CaptureToast.Show("🎥 Recording saved: " + Path.GetFileName(path));

            // Same caption popup as screenshots.
            if (App.CapturePromptForCaption && record != null)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowCapturePrompt(record),
                    Avalonia.Threading.DispatcherPriority.Background);
            CaptureSaved?.Invoke(path);
        }
        catch (Exception e) { await Warn("Recording save failed: " + e.Message); }
        finally
        {
            EndRecordingState();
        }
    }

    /// <summary>Undo everything a recording set up at its start (notifications, locked-open, hidden surfaces, region).</summary>
    private void EndRecordingState()
    {
        // Each flag is reset before its undo action runs, so a repeated call cannot end Do Not
        // Disturb or release the locked-open state twice.
        if (_recordingPausedNotifications)
        {
            _recordingPausedNotifications = false;
            _ = Task.Run(ZaldeDor.Behaviour.DoNotDisturb.EndCapture);
        }
        if (_recordingLockedCymeRexOpen)
        {
            _recordingLockedCymeRexOpen = false;
            _setLockedOpen(false);
        }
        // Lastly, restore any surfaces hidden at the recording's start.
        _recordingRestoreSurfaces?.Invoke();
        _recordingRestoreSurfaces = null;
        _recordingRect = null;
    }

    /// <summary>Select a region, then record real video via ffmpeg; click Stop to finish.</summary>
    public async Task StartVideoRecordingAsync(bool includeCymeRex = false)
    {
        if (IsRecording || _busy) return;
        _busy = true;
        try
        {
            await EnsureCaptureVideoFolderChosen();
            // Video recording can never work without ffmpeg — nothing else encodes the capture.
            // Fail fast with an actionable install hint, the same pattern as "Capture Text".
            if (!Tools.OnPath("ffmpeg"))
            {
                await Warn("Video recording couldn't start: " + new CaptureToolMissingException("ffmpeg", "ffmpeg", "Record Video").Message);
                return;
            }
            (bool locked, Action? restore) = await PrepareCymeRex(includeCymeRex);
            CaptureRect? sel = await SelectRegionAsync(audioOptions: true);   // rubber-band → per-recording options + region
            if (sel == null || sel.Value.Width < 2 || sel.Value.Height < 2) { RevertCymeRex(locked, restore); return; }
            // The region picker already consumed the option values into settings (system / mic / both /
            // off); clamp to the enum range in case a stale out-of-range value persisted.
            VideoRecorder.AudioSource audioSource = await EnsureRecordingAudioConsent((VideoRecorder.AudioSource)Math.Clamp(Settings.CaptureVideoAudioSource, 0, 3));
            if (!await RunCaptureStartDelayAsync(sel.Value, "Video recording")) { RevertCymeRex(locked, restore); return; }

            string dir = Settings.VideoFolder();
            VideoRecorder? videoRecorder = null;
            try
            {
                // Creating the folder inside the try means an unusable configured path goes
                // through the catch, which undoes notifications and CymeRex visibility instead of
                // leaving them changed.
                Directory.CreateDirectory(dir);   // inside the guarded region: a bad configured folder must not leak a stuck recording
                string path = Path.Combine(dir,
                    $"CymeRex_Recording_{DateTime.Now:yyyyMMdd_HHmmss}{VideoRecorder.FileExtensionFor(Settings.CaptureVideoFormat)}");
                videoRecorder = new VideoRecorder(sel.Value.X, sel.Value.Y, sel.Value.Width, sel.Value.Height,
                    path, Settings.CaptureVideoFps, Settings.CaptureRecordMousePointer,
                    Settings.CaptureVideoScalePercent, Settings.CaptureVideoQualityTier, Settings.CaptureVideoFormat,
                    audioSource, Settings.CaptureVideoAudioSampleRate, Settings.CaptureVideoAudioBitrateKbps,
                    App.VoiceToTextInputDeviceId);   // the shared input microphone (Settings → Voice to Text) — one mic setting for everything

                // Turn off desktop notifications for the recording, while the capture loop runs.
                if (App.DisableWinNotificationsDuringCapture && ZaldeDor.Behaviour.DoNotDisturb.IsSupported)
                {
                    await Task.Run(ZaldeDor.Behaviour.DoNotDisturb.BeginCapture);
                    _recordingPausedNotifications = true;
                }

                await Task.Run(videoRecorder.Start);
            }
            catch (Exception startEx)
            {
                try { videoRecorder?.Dispose(); } catch { }
                if (_recordingPausedNotifications)
                {
                    _recordingPausedNotifications = false;
                    _ = Task.Run(ZaldeDor.Behaviour.DoNotDisturb.EndCapture);
                }
                RevertCymeRex(locked, restore);
                // A CaptureToolMissingException carries its own actionable message.
                await Warn("Video recording couldn't start: " + startEx.Message);
                return;
            }

            // The recording state is stored only after Start succeeded, so a failed start never
            // leaves IsRecording true or a stale restore action.
            _recordingLockedCymeRexOpen = locked;
            _recordingRestoreSurfaces = restore;   // remember to restore the hidden surfaces
            _recordingRect = sel.Value;
            _activeVideoRecorder = videoRecorder;

            RecordingOverlayWindow overlay = new(sel.Value);
            _recordingOverlay = overlay;
            overlay.StopRequested += RequestVideoStop;
            overlay.Show();
            string audioNote = videoRecorder.AudioError != null ? $" (no audio — {videoRecorder.AudioError})"
                              : audioSource == VideoRecorder.AudioSource.SystemAudio ? " + system audio"
                              : audioSource == VideoRecorder.AudioSource.Microphone ? " + microphone"
                              : audioSource == VideoRecorder.AudioSource.SystemAndMicrophone ? " + system audio + microphone"
                              : "";
            CaptureToast.Show($"🎬 Recording video{audioNote} — click Stop (or Esc) when done.", sel.Value);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// One-time, explicit opt-in before video recording is allowed to include a microphone or system-audio source.
    /// Once granted, it isn't asked again; a refusal drops that source from this recording.
    /// </summary>
    private async Task<VideoRecorder.AudioSource> EnsureRecordingAudioConsent(VideoRecorder.AudioSource source)
    {
        bool usesMic = source is VideoRecorder.AudioSource.Microphone or VideoRecorder.AudioSource.SystemAndMicrophone;
        bool usesSys = source is VideoRecorder.AudioSource.SystemAudio or VideoRecorder.AudioSource.SystemAndMicrophone;
        if (usesMic && !Settings.RecordingMicConsentGranted)
        {
            bool ok = await ZaldeDor.Panels.PanelLoaderUi.ConfirmAsync(_owner, "Microphone Recording",
                "CymeRex wants to record your microphone as the audio track of this screen recording. The audio is saved only inside the " +
                "video file on your PC — CymeRex never transmits it. You can switch the audio track off (or to system audio) any time from the " +
                "Record Video region picker.");
            // A refusal is not saved, so the question comes back on the next recording that uses
            // the microphone.
            if (!ok) return VideoRecorder.AudioSource.None;
            Settings.RecordingMicConsentGranted = true;
            Settings.RecordingMicConsentGrantedUtc = DateTime.UtcNow;
            Settings.Save();
        }
        if (usesSys && !Settings.RecordingSystemAudioConsentGranted)
        {
            bool ok = await ZaldeDor.Panels.PanelLoaderUi.ConfirmAsync(_owner, "System Audio Recording",
                "CymeRex wants to record your computer's playback audio (what you hear) as the audio track of this screen recording. The audio is " +
                "saved only inside the video file on your PC — CymeRex never transmits it. You can switch the audio track off (or to the microphone) " +
                "any time from the Record Video region picker.");
            // Refusing system audio while both were chosen keeps the microphone, which was already
            // granted above, instead of dropping audio entirely.
            if (!ok) return source == VideoRecorder.AudioSource.SystemAndMicrophone
                            ? VideoRecorder.AudioSource.Microphone
                            : VideoRecorder.AudioSource.None;
            Settings.RecordingSystemAudioConsentGranted = true;
            Settings.RecordingSystemAudioConsentGrantedUtc = DateTime.UtcNow;
            Settings.Save();
        }
        return source;
    }

    /// <summary>Finalize the video file and save it; closes the recording indicator.</summary>
    public async Task StopVideoRecordingAsync()
    {
        // Fields are cleared before any await so a repeated Stop request (overlay button, Esc,
        // tray item) returns at the null check instead of finalising the same recorder twice.
        VideoRecorder? rec = _activeVideoRecorder;
        RecordingOverlayWindow? overlay = _recordingOverlay;
        if (rec == null) return;
        _activeVideoRecorder = null;
        _recordingOverlay = null;
        overlay?.Close();
        try
        {
            await Task.Run(rec.Stop);
            string path = rec.OutputPath;
            if (!rec.HasOutput)
            {
                // A stopped recorder with no output may still leave a partial file at the path, so
                // the file is deleted; a failed delete is ignored.
                try { File.Delete(path); } catch { }
                // If the grab failed at some point (the recorder captured the real exception), show the user
                // what went wrong — otherwise the failure was silent and they just see "no video."
                if (rec.FirstError != null)
                    await Warn("Video recording failed — no frames could be encoded." + "\n\n" + rec.FirstError);
                else CaptureToast.Show("Recording cancelled — no frames captured.");
                return;
            }
            await SetClipboardText(path);
            CaptureRecord? record = History.AddCapture(path, "Video", rec.Width, rec.Height);
            await OpenAfterSave(path, Settings.CaptureVideoOpenFolder, Settings.CaptureVideoOpenFile);
            // When the audio mix failed, rec.AudioError carries the reason — surface it so silent videos aren't confusing.
            CaptureToast.Show(rec.AudioError != null
                ? "🎬 Video saved (without audio — " + rec.AudioError + "): " + Path.GetFileName(path)
                : "🎬 Video saved: " + Path.GetFileName(path));
            if (Settings.CaptureVideoOpenInEditor) OpenRecordingInVideoEditor(path);

            // Same caption popup as screenshots.
            if (App.CapturePromptForCaption && record != null)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowCapturePrompt(record),
                    Avalonia.Threading.DispatcherPriority.Background);
            CaptureSaved?.Invoke(path);
        }
        catch (Exception e) { await Warn("Video save failed: " + e.Message); }
        finally
        {
            EndRecordingState();
        }
    }

    /// <summary>Caption prompt after a save: optionally rename the file with the caption, then optionally open the share dialog.</summary>
    private async Task ShowCapturePrompt(CaptureRecord record)
    {
        try
        {
            CaptionPromptWindow prompt = new(record.FilePath);
            if (!await prompt.ShowPromptAsync(_owner)) return;
            if (!string.IsNullOrWhiteSpace(prompt.Caption))
            {
                string saved = record.FilePath;
                // On a failed rename the old path comes back unchanged, but the comment below is
                // still set.
                record.FilePath = await Task.Run(() => RenameCaptureWithCaption(record.FilePath, prompt.Caption));
                record.Comment = prompt.Caption;
                // The clipboard and CaptureSaved named the file before the rename.
                if (record.FilePath != saved)
                {
                    await SetClipboardText(record.FilePath);
                    CaptureSaved?.Invoke(record.FilePath);
                }
            }
            if (prompt.OpenMoreOptions) await ShowShareDialog(record);
        }
        catch (Exception e) { await Warn("Caption prompt error: " + e.Message); }
    }

    /// <summary>Show the share dialog for a saved capture.</summary>
    private async Task ShowShareDialog(CaptureRecord capture)
    {
        try
        {
            ShareCaptureWindow share = new(capture);
            if (await share.ShowShareAsync(_owner))
                CaptureToast.Show("📤 Shared: " + capture.Type);
        }
        catch (Exception e) { await Warn("Share dialog error: " + e.Message); }
    }

    /// <summary>
    /// Optional caption step after a capture: the caption is added BEFORE the extension, so the file
    /// name shows it. Returns the existing path if empty/failed.
    /// </summary>
    private static string RenameCaptureWithCaption(string filePath, string caption)
    {
        try
        {
            string dir = Path.GetDirectoryName(filePath) ?? "";
            string ext = Path.GetExtension(filePath);
            string baseName = Path.GetFileNameWithoutExtension(filePath);
            // Control characters and the listed path-unsafe characters become '_', e.g. "a/b: c"
            // becomes "a_b_ c".
            string safe = new(caption.Select(c => c < ' ' || InvalidNameChars.Contains(c) ? '_' : c).ToArray());
            safe = safe.Trim();
            // A caption made only of whitespace leaves the file name unchanged.
            if (safe.Length == 0) return filePath;
            string target = Path.Combine(dir, baseName + " - " + safe + ext);
            int n = 2;
            // Name clashes are numbered starting at (2), e.g. "X - cap.png" first, then "X - cap
            // (2).png".
            while (File.Exists(target))
                target = Path.Combine(dir, $"{baseName} - {safe} ({n++}){ext}");
            File.Move(filePath, target);
            return target;
        }
        catch { return filePath; }  // caption/rename failed → keep the original file
    }

    /// <summary>Stop whichever capture is in progress (tray item / global shortcut while recording).</summary>
    public Task StopActiveRecordingAsync()
    {
        // Screen (GIF) recording is checked first; IsRecording blocks starting a second recording,
        // so at most one is active.
        if (_activeScreenRecorder != null) return StopScreenRecordingAsync();
        if (_activeVideoRecorder != null) return StopVideoRecordingAsync();
        return Task.CompletedTask;
    }

    /// <summary>OCR a selected region and put the recognized text on the clipboard (Settings → Screen &amp; text → Capture Text / F9).</summary>
    public async Task CaptureTextToClipboardAsync()
    {
        if (_busy) return;
        _busy = true;
        CaptureRect? sel;
        try
        {
            // Check the OCR engine BEFORE asking the user to pick a region (no wasted work).
            if (!OcrHelper.EngineAvailable)
            {
                CaptureToast.Show("🔤 " + new CaptureToolMissingException("tesseract", "tesseract-ocr", "Capture Text").Message);
                return;
            }
            // OCR hides CymeRex only for region selection and restores it before the countdown and
            // the grab, unlike the screenshot path, which keeps it hidden until after saving.
            Action restore = HideAllCymeRexSurfaces();
            await Task.Delay(150);   // let CymeRex fully disappear before the grab
            sel = await SelectRegionAsync();
            restore();
        }
        finally { _busy = false; }
        // Regions smaller than 4×4 pixels are ignored for OCR; the screenshot path accepts 1×1 and
        // the video path 2×2.
        if (sel == null || sel.Value.Width < 4 || sel.Value.Height < 4) return;
        if (!await RunCaptureStartDelayAsync(sel.Value, "Text capture")) return;

        try
        {
            string? text = await OcrHelper.RecognizeAsync(
                await Task.Run(() => ScreenGrab.Grab(sel.Value.X, sel.Value.Y, sel.Value.Width, sel.Value.Height)));
            // null means no OCR language is installed, while an empty string means the engine ran
            // but found nothing; the two get different messages.
            if (text == null)
            {
                CaptureToast.Show("🔤 No OCR language available — install a tesseract language pack (for English: tesseract-ocr-eng).");
                return;
            }
            if (text.Length == 0) { CaptureToast.Show("🔤 No text found in that region."); return; }
            await SetClipboardText(text);
            // Counts newline-separated pieces, so text ending in a newline reports one extra line.
            int lines = text.Split('\n').Length;
            CaptureToast.Show($"🔤 Copied {lines} line{(lines == 1 ? "" : "s")} of text to the clipboard.");
        }
        catch (Exception e) { CaptureToast.Show("Capture Text failed: " + e.Message); }
    }

    /// <summary>Open the most recent recording in the configured video editor (Settings → Screen &amp; text → Record Video). Uses VideoEditors.</summary>
    public async Task OpenNewestRecordingInEditorAsync()
    {
        try
        {
            string? file = NewestRecording();
            if (file == null) { CaptureToast.Show("🎞 No recordings found to open — record a video first."); return; }
            OpenRecordingInVideoEditor(file);
        }
        catch (Exception e) { await Warn("Couldn't open the recording: " + e.Message); }
    }

    /// <summary>Open the YouTube upload page and reveal the newest recording; the user drags it in.</summary>
    public async Task UploadToYouTubeAsync()
    {
        try
        {
            string? file = NewestRecording();
            if (file == null) { CaptureToast.Show("🎞 No recordings found to upload — record a video first."); return; }
            Tools.Open("https://www.youtube.com/upload");
            Tools.OpenFolderAndSelectFile(file);
            CaptureToast.Show("📤 Drag your recording into the YouTube upload page.");
        }
        catch (Exception e) { await Warn("Couldn't open YouTube upload: " + e.Message); }
    }

    // Well-known editors (Linux) — image editors for captures (pinta, kolourpaint, drawing, GIMP, Krita) and video
    // editors for recordings (DaVinci Resolve first, then kdenlive / shotcut / openshot / flowblade). Only those
    // actually on PATH are opened.
    private static readonly string[] ImageEditors = new[] { "pinta", "kolourpaint", "drawing", "gimp", "krita" };
    /// <summary>
    /// An absolute path entry is accepted only if Tools.OnPath finds it, the same check as for the
    /// bare names.
    /// </summary>
    private static readonly string[] VideoEditors = new[] { "/opt/resolve/bin/resolve", "kdenlive", "shotcut", "openshot-qt", "flowblade" };
    private static readonly char[] InvalidNameChars = "\"<>|:*?\\/".ToCharArray();

    /// <summary>Stop handler of the video-recording indicator.</summary>
    private void RequestVideoStop()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () => await StopVideoRecordingAsync());
    }
}
