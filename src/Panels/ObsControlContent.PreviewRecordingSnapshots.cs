/*
 * Implements part of the OBS control panel: styled control buttons, the connect sequence that
 * loads every panel section, a polled screenshot preview of the current scene, and recording
 * extras (last-file strip, rename, chapter markers, timed auto-stop). It also captures and recalls
 * named state snapshots kept in the panel config, and can point OBS at YouTube and start
 * streaming. Every OBS call goes through the shared _client. Flags such as _closed, _connecting,
 * _previewBusy and _recording gate each step, so callbacks that arrive after close or while
 * disconnected do nothing. Dialogs come from TextEntryDialog, and the work happens in each OK
 * button's click handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZaldeDor.Obs;

namespace ZaldeDor.Panels;

/// <summary>
/// OBS control panel: remote control of OBS Studio over obs-websocket. Handles connecting,
/// the live scene preview, chapter markers (plus .chapters.txt sidecars), renaming and
/// revealing the last recording, arm-by-minutes auto-stop, saved state snapshots and
/// one-click YouTube go-live with the saved stream key.
/// </summary>
public sealed partial class ObsControlContent : UserControl, IPanelContent, IPanelContextMenu
{
    /// <summary>Small control button, tagged with the "obsctl" style class.</summary>
    Button MakeCtlButton(string text, string tip, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            FontSize = 10,
            Padding = new Thickness(6, 3),
            Margin = new Thickness(2),
            MinWidth = 62,
            MinHeight = 0,
            Background = BtnBg,
            Foreground = White,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // PinDisabledButtonLook's style selects on this class, so buttons built without it keep
        // the theme's default disabled look.
        b.Classes.Add("obsctl");
        ToolTip.SetTip(b, tip);
        // The handler drops sender and event args, so the callback cannot tell which button fired
        // it.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Disabled "obsctl" buttons keep their background and only their text is flattened
    /// to a muted grey.
    /// </summary>
    void PinDisabledButtonLook()
    {
        // The selector reaches into the button template's content presenter named
        // PART_ContentPresenter, which is where the disabled state's background and foreground are
        // drawn.
        var s = new Style(x => x.OfType<Button>()
            .Class("obsctl").Class(":disabled").Template().OfType<ContentPresenter>()
            .Name("PART_ContentPresenter"));
        s.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, BtnBg));
        s.Setters.Add(new Setter(ContentPresenter.ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(64, 64, 64), 1.0)));
        // Added to this control's own Styles, so it affects only buttons inside this panel.
        Styles.Add(s);
    }

    async Task ConnectAsync()
    {
        // Prevents overlapping connect attempts and any attempt after the panel has closed.
        if (_connecting || _closed) return;
        _connecting = true;
        _statusDot.Fill = DotYellow;
        _statusText.Text = $"Connecting to {_config.ObsHost}:{_config.ObsPort}…";
        _connectBtn.IsVisible = false;
        await _client.ConnectAsync(_config.ObsHost, _config.ObsPort,
            _config.ObsPassword, 5000);
        // Only the in-progress flag is cleared here; the connected state and section loading are
        // handled by OnConnected.
        _connecting = false;
    }

    /// <summary>
    /// async void because it is an event callback; failures inside the try are shown through
    /// ReportPanelError instead of escaping.
    /// </summary>
    async void OnConnected()
    {
        if (_closed) return;
        _statusDot.Fill = DotGreen;
        _statusText.Text = "OBS connected";
        // Clears the full-exception tooltip that an earlier ReportPanelError may have left.
        ToolTip.SetTip(_statusText, null);
        _connectBtn.IsVisible = false;
        Console.WriteLine("[obs] connected");
        try
        {
            // The status shows the OBS version only when GetVersion answers with obsVersion;
            // otherwise "OBS connected" stays.
            if (TryData(await _client.RequestAsync("GetVersion"), out var v)
                && v.TryGetProperty("obsVersion", out var ov))
                _statusText.Text = "OBS " + ov.GetString();
            // Sections load one after another; an exception in any of them skips the rest, but the
            // catch still lets the timers start below.
            await RefreshAudioAsync();
            await RefreshMediaAsync();
            await RefreshScenesAsync();
            await RefreshProfilesAndCollectionsAsync();
            await RefreshTextSourcesAsync();
            await RefreshHotkeysAsync();
            if (TryData(await _client.RequestAsync("GetStudioModeEnabled"), out var stud)
                && stud.TryGetProperty("studioModeEnabled", out var en))
            {
                _studioModeEnabled = en.GetBoolean();
                // A separate preview scene exists only in studio mode, so it is fetched only then.
                if (_studioModeEnabled) await RefreshPreviewSceneAsync();
            }
            UpdateUi();
            await PollStatusAsync();
        }
        catch (Exception ex) { ReportPanelError("loading panel sections", ex); }
        // The timers start even when loading failed, so later polls can still refresh the panel.
        _pollTimer.Start();
        SyncPreviewTimer();
    }

    /// <summary>Preview runs only while connected and visible and enabled.
    /// Cheap to call whenever a condition changes.</summary>
    void SyncPreviewTimer()
    {
        // All four conditions must hold; for example, hiding the panel stops the timer, but the
        // last frame stays in place.
        bool want = !_closed && _client.IsConnected && IsEffectivelyVisible && _config.ObsShowPreview;
        if (want && !_previewTimer.IsEnabled) _previewTimer.Start();
        else if (!want && _previewTimer.IsEnabled) _previewTimer.Stop();
        // Only turning the preview off in config clears the image; disconnecting or hiding keeps
        // the last frame.
        if (!_config.ObsShowPreview) HidePreview();
    }

    void HidePreview()
    {
        _previewBox.IsVisible = false;
        _previewImage.Source = null;
    }

    /// <summary>Decode the <c>imageData</c> data URI OBS hands back, straight from
    /// memory (no temp file).</summary>
    static Bitmap? DecodeScreenshotDataUri(string? dataUri)
    {
        try
        {
            // A null URI becomes an empty string, which has no comma and yields null; everything
            // after the first comma is treated as the Base64 payload.
            string s = dataUri ?? "";
            int comma = s.IndexOf(',');
            if (comma < 0) return null;
            byte[] bytes = Convert.FromBase64String(s[(comma + 1)..]);
            using var ms = new MemoryStream(bytes);
            // The memory stream is disposed when the method returns, after the Bitmap constructor
            // has read it.
            return new Bitmap(ms);
        }
        catch { return null; }
    }

    async Task RefreshPreviewAsync()
    {
        // _previewBusy stops timer ticks from overlapping when one screenshot request outlasts the
        // interval; an empty scene name means there is nothing to capture.
        if (_previewBusy || _closed || !_client.IsConnected || _currentScene.Length == 0) return;
        // Going invisible turns the timer off through SyncPreviewTimer rather than taking a
        // screenshot.
        if (!IsEffectivelyVisible) { SyncPreviewTimer(); return; }
        _previewBusy = true;
        try
        {
            // Asks for the current program scene at 480 pixels wide, in whichever format is
            // currently selected.
            var body = new { sourceName = _currentScene, imageFormat = _previewFormat,
                imageWidth = 480 };
            if (!TryData(await _client.RequestAsync("GetSourceScreenshot", body), out var d)
                || !d.TryGetProperty("imageData", out var img))
            {
                // Any failed reply while in jpg switches to png for all later polls of this panel
                // instance; nothing switches it back.
                if (_previewFormat == "jpg") _previewFormat = "png";   // older OBS: jpg unsupported
                return;
            }
            Bitmap? bmp = DecodeScreenshotDataUri(img.GetString());
            if (bmp is null) return;
            _previewImage.Source = bmp;
            _previewBox.IsVisible = true;
            // The same bitmap is reused for that scene's thumbnail, so the scene list shows the
            // latest frame without another request.
            if (_sceneThumbs.TryGetValue(_currentScene, out var thumb)) thumb.Source = bmp;
        }
        catch { }
        finally { _previewBusy = false; }
    }

    /// <summary>"LAST" recording strip: a one-click reveal of the finished file.
    /// Streams don't write local files, so they never show this.</summary>
    void ShowLastRecording(string path)
    {
        // A repeated path only re-shows the strip, so the folder opening and the log line happen
        // once per file.
        if (path == _lastRecordingPath) { _lastRecStrip.IsVisible = true; return; }
        _lastRecordingPath = path;
        _lastRecName.Text = Path.GetFileName(path);
        ToolTip.SetTip(_lastRecName, path);
        _lastRecStrip.IsVisible = true;
        Console.WriteLine("[obs] recording finished: " + Path.GetFileName(path));
        // Reveal the recording where it was saved; fall back to the file manager when
        // no Files panel could take it.
        try
        {
            // A missing file still gets the strip, but no folder is opened.
            if (!File.Exists(path)) return;
            string dir = Path.GetDirectoryName(path) ?? "";
            if (_config.ObsAfterRecordOpenExplorer) XdgOpen(dir);
            // With both options on and no Files panel, the folder opens once (from the line
            // above), not twice; with only this option on, XdgOpen is the fallback.
            if (_config.ObsAfterRecordOpenFilesPanel && !ShowFolderInFilesPanel(dir)
                && !_config.ObsAfterRecordOpenExplorer)
                XdgOpen(dir);
        }
        catch { }
    }

    /// <summary>Show the recording's folder in a Files panel found in the shell's
    /// visual tree. No Files panel, no action.</summary>
    bool ShowFolderInFilesPanel(string dir)
    {
        try
        {
            // Searches the whole window's visual tree and uses the first FilesContent found; its
            // ShowFolder result becomes the return value.
            var shell = TopLevel.GetTopLevel(this);
            var files = shell == null ? null
                : shell.GetVisualDescendants().OfType<FilesContent>().FirstOrDefault();
            return files != null && files.ShowFolder(dir);
        }
        catch { return false; }
    }

    /// <summary>Rename the last finished recording on disk. Keeps the extension,
    /// carries the chapter sidecar.</summary>
    void RenameLastRecording()
    {
        string path = _lastRecordingPath;
        // Does nothing when no recording has finished yet or the file has since vanished.
        if (path.Length == 0 || !File.Exists(path)) return;
        string dir = Path.GetDirectoryName(path) ?? "";
        string ext = Path.GetExtension(path);
        var nameBox = new TextBox { Text = Path.GetFileNameWithoutExtension(path), MinWidth = 260 };
        var (win, ok) = TextEntryDialog("Rename Recording", "New name (" + ext + " is kept):", nameBox, "Rename");
        ok.Click += (_, _) =>
        {
            try
            {
                // Strips invalid filename characters by splitting on them and rejoining the
                // pieces; for example, "clip/01" becomes "clip01".
                string name = string.Concat((nameBox.Text ?? "").Trim().Split(Path.GetInvalidFileNameChars()));
                // A name that is empty after cleaning closes the dialog without renaming.
                if (name.Length == 0) { win.Close(); return; }
                string dest = Path.Combine(dir, name + ext);
                // Keeping the same name skips the move entirely.
                if (!string.Equals(dest, path, StringComparison.Ordinal))
                {
                    int n = 2;
                    while (File.Exists(dest)) dest = Path.Combine(dir, $"{name} ({n++}){ext}");
                    File.Move(path, dest);
                    string sidecar = path + ".chapters.txt";
                    if (File.Exists(sidecar))
                        try { File.Move(sidecar, dest + ".chapters.txt"); } catch { }
                    // Strip state changes only after the move has succeeded; on an exception the
                    // message box shows and the old path stays.
                    _lastRecordingPath = dest;
                    _lastRecName.Text = Path.GetFileName(dest);
                    ToolTip.SetTip(_lastRecName, dest);
                }
            }
            catch (Exception ex) { ShowMessage("CymeRex", "Could not rename the recording:\n\n" + ex.Message); }
            win.Close();
        };
        ShowDialog(win, nameBox);
    }

    /// <summary>Drop a chapter at the current recording timecode: both in the file's
    /// OBS chapters and, when the recording directory exists, a text sidecar next
    /// to it (one timecode + name per line).</summary>
    async Task AddChapterMarkerAsync()
    {
        // Markers only make sense during a recording and need a live connection.
        if (!_recording || !_client.IsConnected) return;
        // The counter is bumped before the name is built, so each marker in a session gets a new
        // number.
        _markerCount++;
        string name = $"Marker {_markerCount}";
        // Starts from the last polled timecode; a fresh GetRecordStatus answer replaces it after
        // being passed through Shorten.
        string timecode = _recordingTimecode;
        if (TryData(await _client.RequestAsync("GetRecordStatus"), out var st)
            && st.TryGetProperty("outputTimecode", out var tc))
            timecode = Shorten(tc.GetString());

        // Failure is ignored, so outputs that reject chapters still get the text sidecar below.
        try { await _client.RequestAsync("CreateRecordChapter", new { chapterName = name }); }
        catch { }

        try
        {
            // The record directory is requested only once and then reused from _cachedRecordDir
            // for later markers.
            if (_cachedRecordDir is null
                && TryData(await _client.RequestAsync("GetRecordDirectory"), out var dd)
                && dd.TryGetProperty("recordDirectory", out var rd))
                _cachedRecordDir = rd.GetString();
            if (!string.IsNullOrEmpty(_cachedRecordDir) && Directory.Exists(_cachedRecordDir))
            {
                // Each line reads timecode, two spaces, name, such as "00:12:05  Marker 3", with
                // "?" when no timecode is known; RenameLastRecording looks for a sidecar at the
                // recording path plus this same suffix.
                string baseName = _recordingFilename.Length > 0 ? _recordingFilename : "OBS_recording";
                string sidecar = Path.Combine(_cachedRecordDir, baseName + ".chapters.txt");
                File.AppendAllText(sidecar, (timecode.Length > 0 ? timecode : "?") + "  " + name
                                     + Environment.NewLine);
            }
        }
        catch { }

        _markerBtn.Content = "✓ " + name;
        // The button shows a checkmark for 900 ms before its label returns.
        await Task.Delay(900);
        _markerBtn.Content = "🔖 Marker";
    }

    /// <summary>Arm/disarm automatic stop of the recording after a number of minutes.</summary>
    void ToggleAutoStop()
    {
        // Acts as a toggle: when already armed, it disarms with no dialog.
        if (_autoStopMinutes > 0)
        {
            _autoStopMinutes = 0;
            _autoStopAt = null;
            UpdateUi();
            UpdateActivityText();
            return;
        }
        var minutesBox = new TextBox { Text = "10", MinWidth = 80 };
        var (win, ok) = TextEntryDialog("Auto-stop Recording", "Stop recording after (minutes):", minutesBox, "Arm");
        ok.Click += (_, _) =>
        {
            // Accepts whole minutes from 1 to 1440; any other input closes the dialog and leaves
            // auto-stop disarmed.
            if (int.TryParse((minutesBox.Text ?? "").Trim(), out int m) && m > 0 && m <= 1440)
            {
                _autoStopMinutes = m;
                // If no recording is running, only the minutes are stored and the deadline stays
                // null.
                _autoStopAt = _recording ? DateTime.UtcNow.AddMinutes(m) : null;
                UpdateUi();
                UpdateActivityText();
            }
            win.Close();
        };
        ShowDialog(win, minutesBox);
    }

    void RebuildSnapshotMenu(MenuItem root)
    {
        // The submenu is rebuilt from config each time, so items match the current connection
        // state and snapshot list.
        root.Items.Clear();
        var save = new MenuItem { Header = "💾 Save Current State…", IsEnabled = _client.IsConnected };
        save.Click += (_, _) => SaveSnapshotFlow();
        root.Items.Add(save);
        root.Items.Add(new Separator());
        // Creates the list and stores it in config when none exists yet, so later edits land in
        // the saved settings.
        var snaps = _config.ObsSnapshots ??= new List<ObsStateSnapshot>();
        if (snaps.Count == 0)
        {
            root.Items.Add(new MenuItem { Header = "(no snapshots yet)", IsEnabled = false });
            return;
        }
        foreach (ObsStateSnapshot snap in snaps)
        {
            var item = new MenuItem { Header = snap.Name };
            ToolTip.SetTip(item, $"Scene \"{snap.Scene}\" · {snap.InputVolumes.Count} audio input(s) · {snap.SourceVisibility.Count} source(s)");
            var recall = new MenuItem { Header = "Recall", IsEnabled = _client.IsConnected };
            // Fire-and-forget; ApplySnapshotAsync reports its own errors.
            recall.Click += (_, _) => _ = ApplySnapshotAsync(snap);
            var overwrite = new MenuItem { Header = "Overwrite with Current State", IsEnabled = _client.IsConnected };
            overwrite.Click += async (_, _) =>
            {
                try
                {
                    // The recapture keeps the old name, and its position is looked up again after
                    // the await; if the snapshot was deleted meanwhile, idx is -1 and nothing is
                    // replaced.
                    ObsStateSnapshot fresh = await CaptureSnapshotAsync(snap.Name);
                    int idx = snaps.IndexOf(snap);
                    if (idx >= 0) snaps[idx] = fresh;
                    _config.Save();
                }
                catch (Exception ex) { ReportPanelError("saving the snapshot", ex); }
            };
            var del = new MenuItem { Header = "Delete" };
            del.Click += (_, _) => { snaps.Remove(snap); _config.Save(); };
            item.Items.Add(recall);
            item.Items.Add(overwrite);
            item.Items.Add(del);
            root.Items.Add(item);
        }
    }

    void SaveSnapshotFlow()
    {
        var nameBox = new TextBox { Text = _currentScene.Length > 0 ? _currentScene : "My setup", MinWidth = 220 };
        var (win, ok) = TextEntryDialog("Save OBS Snapshot", "Snapshot name:", nameBox, "Save");
        ok.Click += async (_, _) =>
        {
            // The dialog closes before the capture requests run.
            string name = (nameBox.Text ?? "").Trim();
            win.Close();
            if (name.Length == 0) return;
            try
            {
                ObsStateSnapshot snap = await CaptureSnapshotAsync(name);
                var snaps = _config.ObsSnapshots ??= new();
                // Names match case-insensitively, so saving "Intro" replaces an existing "intro"
                // and takes the new casing.
                int idx = snaps.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) snaps[idx] = snap; else snaps.Add(snap);
                _config.Save();
                _statusText.Text = "Snapshot \"" + name + "\" saved";
            }
            catch (Exception ex) { ReportPanelError("saving the snapshot", ex); }
        };
        ShowDialog(win, nameBox);
    }

    /// <summary>Capture scene + profile/collection + per-input volume/mute and per-source
    /// visibility of the current program scene (top-level scene items only).</summary>
    async Task<ObsStateSnapshot> CaptureSnapshotAsync(string name)
    {
        // Profile and collection come from the combos' selected items, falling back to "" when
        // nothing string-valued is selected.
        var snap = new ObsStateSnapshot
        {
            Name = name,
            Scene = _currentScene,
            StudioMode = _studioModeEnabled,
            Profile = _profileCombo.SelectedItem as string ?? "",
            SceneCollection = _collectionCombo.SelectedItem as string ?? "",
        };
        // Each input costs up to two requests; mute state is fetched only when the volume request
        // answered.
        if (TryData(await _client.RequestAsync("GetInputList"), out var il)
            && il.TryGetProperty("inputs", out var inputs))
        {
            foreach (JsonElement inp in inputs.EnumerateArray())
            {
                if (!inp.TryGetProperty("inputName", out var n)) continue;
                string? iname = n.GetString();
                if (iname is null) continue;
                if (TryData(await _client.RequestAsync("GetInputVolume", new { inputName = iname }), out var iv))
                {
                    // Stores the multiplier form of the volume rather than the decibel value.
                    if (iv.TryGetProperty("inputVolumeMul", out var mul)) snap.InputVolumes[iname] = mul.GetDouble();
                    if (TryData(await _client.RequestAsync("GetInputMute", new { inputName = iname }), out var mu)
                        && mu.TryGetProperty("inputMuted", out var muted))
                        snap.InputMutes[iname] = muted.GetBoolean();
                }
            }
        }
        // Items without sceneItemEnabled are skipped, and a source listed twice keeps the last
        // value, since the dictionary is keyed by name.
        if (snap.Scene.Length > 0 && TryData(await _client.RequestAsync("GetSceneItemList",
            new { sceneName = snap.Scene }), out var items)
            && items.TryGetProperty("sceneItems", out var sceneItems))
        {
            foreach (JsonElement si in sceneItems.EnumerateArray())
            {
                if (!si.TryGetProperty("sourceName", out var n)) continue;
                string? sname = n.GetString();
                if (sname is null) continue;
                if (si.TryGetProperty("sceneItemEnabled", out var en))
                    snap.SourceVisibility[sname] = en.GetBoolean();
            }
        }
        return snap;
    }

    /// <summary>Recall a snapshot: scene collection and profile switch when they differ,
    /// then studio mode, scene, per-input volume/mute and per-source visibility.</summary>
    async Task ApplySnapshotAsync(ObsStateSnapshot snap)
    {
        if (!_client.IsConnected) return;
        try
        {
            // The collection is switched first so that the profile, scene and source names below
            // resolve against it.
            if (snap.SceneCollection.Length > 0
                && !Equals(_collectionCombo.SelectedItem, snap.SceneCollection))
                await _client.RequestAsync("SetCurrentSceneCollection",
                    new { sceneCollectionName = snap.SceneCollection });
            if (snap.Profile.Length > 0
                && !Equals(_profileCombo.SelectedItem, snap.Profile))
                await _client.RequestAsync("SetCurrentProfile", new { profileName = snap.Profile });

            // Studio mode is always set, even when it already matches.
            await _client.RequestAsync("SetStudioModeEnabled", new { studioModeEnabled = snap.StudioMode });
            if (snap.Scene.Length > 0)
                await _client.RequestAsync("SetCurrentProgramScene", new { sceneName = snap.Scene });

            foreach (KeyValuePair<string, double> kv in snap.InputVolumes)
                await _client.RequestAsync("SetInputVolume", new { inputName = kv.Key, inputVolumeMul = kv.Value });
            foreach (KeyValuePair<string, bool> kv in snap.InputMutes)
                await _client.RequestAsync("SetInputMute", new { inputName = kv.Key, inputMuted = kv.Value });

            // Snapshots keep only source names, so current item IDs are looked up again; every
            // item whose source name matches gets the stored visibility.
            if (snap.Scene.Length > 0 && snap.SourceVisibility.Count > 0
                && TryData(await _client.RequestAsync("GetSceneItemList",
                    new { sceneName = snap.Scene }), out var items)
                && items.TryGetProperty("sceneItems", out var sceneItems))
            {
                foreach (JsonElement si in sceneItems.EnumerateArray())
                {
                    if (!si.TryGetProperty("sourceName", out var n)) continue;
                    string? sname = n.GetString();
                    if (sname is null || !si.TryGetProperty("sceneItemId", out var idEl)
                        || !snap.SourceVisibility.TryGetValue(sname, out bool to)) continue;
                    await _client.RequestAsync("SetSceneItemEnabled",
                        new { sceneName = snap.Scene, sceneItemId = idEl.GetInt64(), sceneItemEnabled = to });
                }
            }
            _statusText.Text = "Snapshot \"" + snap.Name + "\" applied";
        }
        catch (Exception ex) { ReportPanelError("applying snapshot \"" + snap.Name + "\"", ex); }
    }

    /// <summary>Configure OBS for YouTube (RTMPS ingest + the saved stream key) and
    /// start streaming, without copying anything.</summary>
    async Task GoLiveOnYouTubeAsync()
    {
        // Does nothing while already streaming.
        if (!_client.IsConnected || _streaming) return;
        string key = _config.ObsYouTubeStreamKey ?? "";
        if (key.Length == 0)
        {
            // When no key is saved, the key dialog is awaited and the config reread; a key still
            // empty afterwards aborts.
            await ShowYouTubeKeyDialogAsync();
            key = _config.ObsYouTubeStreamKey ?? "";
            if (key.Length == 0) return;
        }
        if (!await ConfirmAsync("CymeRex — Go Live on YouTube",
            "Point OBS at YouTube (RTMPS) with your saved stream key and START STREAMING now?\n\n"
            + "This changes OBS's stream service settings. Make sure your YouTube channel is set up "
            + "for \"Stream now\" (YouTube Studio → Go Live)."))
            return;
        try
        {
            // Overwrites OBS's current stream service with the YouTube RTMPS service and the saved
            // key.
            await _client.RequestAsync("SetStreamServiceSettings", new
            {
                streamServiceType = "rtmp_common",
                streamServiceSettings = new { service = "YouTube - RTMPS", server = "rtmps://a.rtmps.youtube.com:443/live2", key },
            });
            // StartStream goes through Send, not the awaited RequestAsync.
            Send("StartStream");
        }
        catch (Exception ex) { ReportPanelError("starting the YouTube stream", ex); }
    }

    /// <summary>Save/clear the YouTube stream key in the panel settings; it is sent only
    /// to the local OBS.</summary>
    Task ShowYouTubeKeyDialogAsync()
    {
        // The key is masked on screen and prefilled with any saved value.
        var keyBox = new TextBox { Text = _config.ObsYouTubeStreamKey ?? "", PasswordChar = '•', MinWidth = 260 };
        var note = new TextBlock
        {
            Text = "From YouTube Studio → Go Live → Stream settings → Stream key. Stored in your "
                 + "local CymeRex settings (a file only you can read), sent only to your own OBS. "
                 + "Leave empty and save to clear it.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.Gray, MaxWidth = 280,
            Margin = new Thickness(0, 8, 0, 8),
        };
        var (win, ok) = TextEntryDialog("YouTube Stream Key", "YouTube stream key:", keyBox, "Save", note);
        ok.Click += (_, _) =>
        {
            // The key is trimmed; saving an empty box clears it.
            _config.ObsYouTubeStreamKey = (keyBox.Text ?? "").Trim();
            _config.Save();
            win.Close();
        };
        // Returns ShowDialog's task, which GoLiveOnYouTubeAsync awaits before rereading the key.
        return ShowDialog(win, keyBox);
    }

    void ReportPanelError(string where, Exception ex)
    {
        // Errors arriving after close are dropped, since the status controls are no longer shown.
        if (_closed) return;
        _statusDot.Fill = DotYellow;
        _statusText.Text = "OBS panel error while " + where + ": " + ex.Message;
        // The tooltip carries the full exception text; OnConnected clears it on the next
        // successful connect.
        ToolTip.SetTip(_statusText, ex.ToString());
        Console.WriteLine($"[obs] error while {where}: {ex.GetType().Name}: {ex.Message}");
    }
}
