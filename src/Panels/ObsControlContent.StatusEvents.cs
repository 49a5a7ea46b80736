using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Net;

namespace ZaldeDor.Panels;

/// <summary>
/// OBS control panel: the state it keeps in step with OBS (polled outputs, events, the audio,
/// scene and source rows), its look, and its title-bar menu.
/// </summary>
public sealed partial class ObsControlContent : UserControl, IPanelContent, IPanelContextMenu
{
    static readonly IBrush BtnBg = new SolidColorBrush(Color.FromRgb(58, 58, 64));
    /// <summary>On air: recording, streaming, an active output, the program scene.</summary>
    static readonly IBrush BtnActiveBg = new SolidColorBrush(Color.FromRgb(196, 52, 52));
    static readonly IBrush White = Brushes.White;
    static readonly IBrush DimText = new SolidColorBrush(Color.FromRgb(160, 160, 168));
    static readonly IBrush DotGray = new SolidColorBrush(Color.FromRgb(110, 110, 110));
    static readonly IBrush DotYellow = new SolidColorBrush(Color.FromRgb(232, 190, 48));
    static readonly IBrush DotGreen = new SolidColorBrush(Color.FromRgb(64, 180, 90));

    static bool TryData(JsonElement? resp, out JsonElement data) => Capture.WebcamObsRelease.Data(resp, out data);

    /// <summary>
    /// Str gives "" for a missing or non-string property.
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Bool is true only for a JSON true; any other value or a missing one counts as false.
    /// </summary>
    static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Num gives 0 for a missing or non-number property.
    /// </summary>
    static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    static void XdgOpen(string path) => Capture.Tools.Open(path);

    /// <summary>"01:02:03.456" → "01:02:03": OBS's timecodes carry milliseconds nobody reads.</summary>
    static string Shorten(string? timecode)
    {
        // A null timecode is shown as empty. One without a dot is returned unchanged.
        string t = timecode ?? "";
        int dot = t.IndexOf('.');
        return dot >= 0 ? t[..dot] : t;
    }

    /// <summary>Detached from the visual tree: timers stop and the connection is dropped; Start
    /// on a later attach connects again.</summary>
    void Shutdown()
    {
        // _closed is set first; PollStatusAsync and OnObsEvent check it and return early on
        // anything arriving during teardown.
        _closed = true;
        _reconnectTimer.Stop();
        _pollTimer.Stop();
        _previewTimer.Stop();
        _transitionTimer.Stop();
        HidePreview();
        _client.Dispose();
    }

    /// <summary>Enabled states and colours of the control buttons from the last known OBS state.</summary>
    void UpdateUi()
    {
        bool on = _client.IsConnected;
        foreach (var b in new[] { _recordBtn, _streamBtn, _replayBtn, _vcamBtn, _studioModeBtn, _screenshotBtn })
            b.IsEnabled = on;
        // Pause and marker need an active recording; Save Replay needs the buffer running.
        _pauseBtn.IsEnabled = on && _recording;
        _markerBtn.IsEnabled = on && _recording;
        _saveReplayBtn.IsEnabled = on && _replayActive;
        _transitionBtn.IsEnabled = on && _studioModeEnabled;
        // The YouTube button is off while a stream runs.
        _ytLiveBtn.IsEnabled = on && !_streaming;
        _profileCombo.IsEnabled = _collectionCombo.IsEnabled = on;
        _recordBtn.Background = _recording ? BtnActiveBg : BtnBg;
        _pauseBtn.Background = _recordPaused ? BtnActiveBg : BtnBg;
        _streamBtn.Background = _streaming ? BtnActiveBg : BtnBg;
        _replayBtn.Background = _replayActive ? BtnActiveBg : BtnBg;
        _vcamBtn.Background = _vcamActive ? BtnActiveBg : BtnBg;
        _studioModeBtn.Background = _studioModeEnabled ? BtnActiveBg : BtnBg;
        _autoStopBtn.Background = _autoStopMinutes > 0 ? BtnActiveBg : BtnBg;
        _autoStopBtn.Content = _autoStopMinutes > 0 ? $"⏱ {_autoStopMinutes} min" : "⏱ Auto-stop";
    }

    /// <summary>The strip under the status line: what is on air, for how long, and the armed
    /// auto-stop. Hidden when nothing is.</summary>
    void UpdateActivityText()
    {
        var parts = new List<string>();
        if (_recording) parts.Add((_recordPaused ? "⏸ REC PAUSED " : "⏺ REC ") + _recordingTimecode);
        if (_streaming) parts.Add("📡 LIVE " + _streamTimecode);
        if (_replayActive) parts.Add("⟲ REPLAY");
        if (_vcamActive) parts.Add("🎥 VIRTCAM");
        if (_isTransitioning)
        {
            // The elapsed time is clamped to the duration, so a slow timer shows 300/300 rather
            // than 420/300.
            long elapsed = Math.Min((long)(DateTime.UtcNow - _transitionStartTime).TotalMilliseconds, _transitionDurationMs);
            parts.Add($"⇄ {elapsed}/{_transitionDurationMs} ms");
        }
        if (_autoStopMinutes > 0)
            parts.Add(_autoStopAt is { } at
                ? $"⏱ stops in {Math.Max(0, (int)Math.Ceiling((at - DateTime.UtcNow).TotalMinutes))} min"
                : $"⏱ {_autoStopMinutes} min armed");
        _activityText.Text = string.Join("  ·  ", parts);
        // Red while recording or streaming; yellow when only the replay buffer, virtual camera, a
        // transition or the armed auto-stop is shown.
        _activityText.Background = _recording || _streaming ? BtnActiveBg : DotYellow;
        _activityText.IsVisible = parts.Count > 0;
    }

    /// <summary>Every 2 s while connected: output states and timecodes, studio mode, OBS's
    /// stats, and the armed auto-stop.</summary>
    async Task PollStatusAsync()
    {
        if (_closed || !_client.IsConnected) return;
        if (TryData(await _client.RequestAsync("GetRecordStatus"), out var rec))
        {
            _recording = Bool(rec, "outputActive");
            // Paused counts only while the output is active.
            _recordPaused = _recording && Bool(rec, "outputPaused");
            _recordingTimecode = _recording ? Shorten(Str(rec, "outputTimecode")) : "";
        }
        if (TryData(await _client.RequestAsync("GetStreamStatus"), out var stream))
        {
            _streaming = Bool(stream, "outputActive");
            _streamTimecode = _streaming ? Shorten(Str(stream, "outputTimecode")) : "";
            // Bitrate from the growth of the byte count between two polls.
            if (_streaming && stream.TryGetProperty("outputBytes", out var ob) && ob.ValueKind == JsonValueKind.Number)
            {
                long bytes = ob.GetInt64();
                var now = DateTime.UtcNow;
                // _prevStreamBytes of -1 means there is no earlier sample yet. The second check
                // skips a byte count that went down, and the third avoids dividing by zero. For
                // example, growing from 1,000,000 to 3,500,000 bytes over 2 s gives 2,500,000 × 8
                // / 1000 / 2 = 10000 kbps.
                if (_prevStreamBytes >= 0 && bytes >= _prevStreamBytes && now > _prevStreamBytesTime)
                    _streamTelemetryText = $"{(bytes - _prevStreamBytes) * 8 / 1000.0 / (now - _prevStreamBytesTime).TotalSeconds:0} kbps";
                _prevStreamBytes = bytes;
                _prevStreamBytesTime = now;
            }
            else
            {
                // Also reached when outputBytes is missing, so the bitrate never outlives the
                // stream.
                _prevStreamBytes = -1;
                _streamTelemetryText = "";
            }
        }
        // Without a replay buffer configured OBS answers with an error and no data: left as is.
        if (TryData(await _client.RequestAsync("GetReplayBufferStatus"), out var replay))
            _replayActive = Bool(replay, "outputActive");
        if (TryData(await _client.RequestAsync("GetVirtualCamStatus"), out var vcam))
            _vcamActive = Bool(vcam, "outputActive");
        if (TryData(await _client.RequestAsync("GetStudioModeEnabled"), out var studio))
            _studioModeEnabled = Bool(studio, "studioModeEnabled");
        if (TryData(await _client.RequestAsync("GetStats"), out var stats))
        {
            double diskMb = Num(stats, "availableDiskSpace");
            // availableDiskSpace is taken as megabytes: 5120 gives "5 GB free". Zero or missing
            // hides the figure and the low-space colour.
            _diskSpaceText = diskMb > 0 ? $"{diskMb / 1024:0.#} GB free" : "";
            var parts = new List<string> { $"{Num(stats, "activeFps"):0} fps", $"CPU {Num(stats, "cpuUsage"):0}%" };
            if (_diskSpaceText.Length > 0) parts.Add(_diskSpaceText);
            if (_streamTelemetryText.Length > 0) parts.Add(_streamTelemetryText);
            _statsText.Text = string.Join(" · ", parts);
            // Under 2 GB free a long recording may not fit.
            _statsText.Foreground = diskMb > 0 && diskMb < 2048 ? DotYellow : DimText;
        }

        // Armed minutes count from the start of each recording; at the deadline the recording
        // stops and the arming stays for the next one.
        if (_autoStopMinutes > 0 && _recording)
        {
            // ??= sets the deadline only on the first poll that sees this recording; later polls
            // keep it. Armed at 30 min, a first sighting at time T stops the recording at the
            // first poll at or after T + 30 min.
            _autoStopAt ??= DateTime.UtcNow.AddMinutes(_autoStopMinutes);
            if (DateTime.UtcNow >= _autoStopAt)
            {
                // The deadline is cleared before StopRecord, so the next recording gets a fresh
                // deadline while _autoStopMinutes stays armed.
                _autoStopAt = null;
                await _client.RequestAsync("StopRecord");
            }
        }
        else if (!_recording) _autoStopAt = null;

        UpdateUi();
        UpdateActivityText();
    }

    async Task RefreshAudioAsync()
    {
        // Everything is fetched before the rows are rebuilt, so overlapping refreshes never
        // interleave their rows.
        var found = new List<(string Name, double Mul, bool Muted)>();
        if (TryData(await _client.RequestAsync("GetInputList"), out var data) && data.TryGetProperty("inputs", out var inputs))
        {
            foreach (var input in inputs.EnumerateArray())
            {
                string name = Str(input, "inputName");
                // Inputs without audio answer GetInputVolume with an error and get no row.
                if (name.Length == 0 || !TryData(await _client.RequestAsync("GetInputVolume", new { inputName = name }), out var vol))
                    continue;
                bool muted = TryData(await _client.RequestAsync("GetInputMute", new { inputName = name }), out var mute)
                             && Bool(mute, "inputMuted");
                // An input that reports no inputVolumeMul gets full volume (1), not Num's default
                // of 0.
                found.Add((name, vol.TryGetProperty("inputVolumeMul", out _) ? Num(vol, "inputVolumeMul") : 1, muted));
            }
        }
        // The rows are cleared only after every await above, so the old rows stay visible while
        // OBS answers. The peak levels go with them, so a new row starts its meter at zero.
        _audioPanel.Children.Clear();
        _audioRows.Clear();
        _inputPeakLevels.Clear();
        if (found.Count == 0) return;

        _audioPanel.Children.Add(SectionHeader("AUDIO"));
        foreach (var (name, mul, muted) in found)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var muteBtn = RowButton("🔊", "Mute / unmute " + name, 26);
            ShowMute(muteBtn, muted);
            // The new mute state is the opposite of the icon now shown. The icon itself changes
            // only when OBS reports InputMuteStateChanged, through ShowMute.
            muteBtn.Click += async (_, _) => await _client.RequestAsync("SetInputMute",
                new { inputName = name, inputMuted = !Equals(muteBtn.Content, "🔇") }, 5000);
            DockPanel.SetDock(muteBtn, Dock.Left);
            row.Children.Add(muteBtn);
            var label = new TextBlock
            {
                Text = name,
                FontSize = 9,
                Foreground = White,
                Width = 72,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ToolTip.SetTip(label, name);
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            var slider = new Slider { Minimum = 0, Maximum = 1, Value = mul, MinHeight = 0, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(slider, "Volume of " + name + " in OBS.");
            slider.ValueChanged += async (_, e) =>
            {
                // Set while OBS's own changes are shown, so they are not sent back.
                if (_suppressAudioUi) return;
                await _client.RequestAsync("SetInputVolume", new { inputName = name, inputVolumeMul = e.NewValue }, 5000);
            };
            var meter = new ProgressBar { Minimum = 0, Maximum = 1, Height = 3, MinHeight = 0, Foreground = DotGreen };
            row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { slider, meter } });
            _audioPanel.Children.Add(row);
            _audioRows[name] = (muteBtn, slider, meter);
        }
    }

    static void ShowMute(Button muteBtn, bool muted)
    {
        muteBtn.Content = muted ? "🔇" : "🔊";
        muteBtn.Background = muted ? BtnActiveBg : BtnBg;
    }

    /// <summary>InputVolumeMeters, 20 times a second: each row's bar shows the loudest channel's
    /// peak and falls back from it slowly instead of flickering.</summary>
    void ShowMeters(JsonElement data)
    {
        if (!data.TryGetProperty("inputs", out var inputs)) return;
        foreach (var input in inputs.EnumerateArray())
        {
            string name = Str(input, "inputName");
            if (!_audioRows.TryGetValue(name, out var row)) continue;
            double peak = 0;
            if (input.TryGetProperty("inputLevelsMul", out var channels))
                foreach (var ch in channels.EnumerateArray())
                    if (ch.GetArrayLength() > 1) peak = Math.Max(peak, ch[1].GetDouble());
            // Each event the bar falls to 85 % of what it last showed, unless the new peak is
            // higher. From 0.8 with a quiet peak of 0.2 it shows max(0.2, 0.68) = 0.68, then
            // 0.578, and so on.
            double shown = Math.Max(peak, _inputPeakLevels.GetValueOrDefault(name) * 0.85);
            _inputPeakLevels[name] = shown;
            // Only the bar is clamped to its maximum of 1; the stored level keeps the unclamped
            // value, so the decay starts from the real peak.
            row.Meter.Value = Math.Min(shown, 1);
        }
    }

    async Task RefreshScenesAsync()
    {
        // The list is cleared after the request. If it fails, the panel stays empty rather than
        // showing stale scenes.
        var response = await _client.RequestAsync("GetSceneList");
        _scenesPanel.Children.Clear();
        _sceneButtons.Clear();
        _sceneThumbs.Clear();
        if (!TryData(response, out var data) || !data.TryGetProperty("scenes", out var scenes)) return;
        _currentScene = Str(data, "currentProgramSceneName");
        // The preview scene is read only in Studio Mode. Otherwise _previewScene keeps its value,
        // which RecolorSceneButtons ignores.
        if (_studioModeEnabled) _previewScene = Str(data, "currentPreviewSceneName");

        _scenesPanel.Children.Add(SectionHeader("SCENES"));
        var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        // OBS lists scenes bottom-up; its own Scenes dock shows them top-down.
        foreach (var scene in scenes.EnumerateArray().Reverse())
        {
            string name = Str(scene, "sceneName");
            if (name.Length == 0) continue;
            var thumb = new Image { Width = 64, Height = 36, Stretch = Stretch.Uniform };
            var btn = new Button
            {
                Content = new StackPanel
                {
                    Children =
                    {
                        thumb,
                        new TextBlock { Text = name, FontSize = 9, MaxWidth = 64, TextTrimming = TextTrimming.CharacterEllipsis },
                    },
                },
                Padding = new Thickness(3),
                Margin = new Thickness(2),
                Background = BtnBg,
                Foreground = White,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                MinHeight = 0,
            };
            ToolTip.SetTip(btn, "Switch to " + name + " (in Studio Mode: send it to Preview).");
            // Studio Mode is read at click time, so the same button follows a later toggle without
            // a rebuild.
            btn.Click += async (_, _) => await _client.RequestAsync(
                _studioModeEnabled ? "SetCurrentPreviewScene" : "SetCurrentProgramScene", new { sceneName = name }, 5000);
            wrap.Children.Add(btn);
            _sceneButtons[name] = btn;
            _sceneThumbs[name] = thumb;
        }
        _scenesPanel.Children.Add(wrap);
        RecolorSceneButtons();
        await RefreshSourcesAsync();
    }

    /// <summary>Program scene red, the Studio Mode preview scene green, the rest plain.</summary>
    void RecolorSceneButtons()
    {
        foreach (var (name, btn) in _sceneButtons)
            btn.Background = name == _currentScene ? BtnActiveBg
                : _studioModeEnabled && name == _previewScene ? DotGreen : BtnBg;
    }

    /// <summary>The program scene's top-level sources with a show/hide button each, and a reload
    /// button for browser sources.</summary>
    async Task RefreshSourcesAsync()
    {
        // The scene name is captured before the await. The header and every click handler then
        // refer to the scene that was asked for, even if _currentScene changes while the request
        // is pending.
        string scene = _currentScene;
        var response = scene.Length == 0 ? null
            : await _client.RequestAsync("GetSceneItemList", new { sceneName = scene }, 5000);
        _sourcesPanel.Children.Clear();
        _sourceRows.Clear();
        _browserRefreshButtons.Clear();
        if (!TryData(response, out var data) || !data.TryGetProperty("sceneItems", out var items)) return;

        _sourcesPanel.Children.Add(SectionHeader("SOURCES · " + scene));
        // Scene items come bottom-up too; reversed, the top item is listed first.
        foreach (var item in items.EnumerateArray().Reverse())
        {
            string name = Str(item, "sourceName");
            if (!item.TryGetProperty("sceneItemId", out var idEl) || name.Length == 0) continue;
            long id = idEl.GetInt64();
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var visBtn = RowButton("👁", "Show / hide " + name + " in " + scene, 26);
            visBtn.Click += async (_, _) => await _client.RequestAsync("SetSceneItemEnabled",
                new { sceneName = scene, sceneItemId = id, sceneItemEnabled = !Equals(visBtn.Content, "👁") }, 5000);
            DockPanel.SetDock(visBtn, Dock.Left);
            row.Children.Add(visBtn);
            if (Str(item, "inputKind") == "browser_source")
            {
                var reload = RowButton("⟳", "Reload " + name + ", bypassing its cache.", 26);
                reload.Click += async (_, _) => await _client.RequestAsync("PressInputPropertiesButton",
                    new { inputName = name, propertyName = "refreshnocache" }, 5000);
                DockPanel.SetDock(reload, Dock.Right);
                row.Children.Add(reload);
                // Keyed by name, so a second item of the same browser source replaces the first
                // entry.
                _browserRefreshButtons[name] = reload;
            }
            var label = new TextBlock
            {
                Text = name,
                FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            row.Children.Add(label);
            _sourcesPanel.Children.Add(row);
            // Rows are keyed by sceneItemId, not by name, because one source can sit in a scene
            // more than once. ShowVisibility looks the row up here, so it must come after this
            // line.
            _sourceRows[id] = (visBtn, label);
            ShowVisibility(id, Bool(item, "sceneItemEnabled"));
        }
    }

    void ShowVisibility(long sceneItemId, bool enabled)
    {
        if (!_sourceRows.TryGetValue(sceneItemId, out var row)) return;
        row.VisibilityBtn.Content = enabled ? "👁" : "🚫";
        row.Name.Foreground = enabled ? White : DimText;
    }

    async Task RefreshProfilesAndCollectionsAsync()
    {
        var profiles = await _client.RequestAsync("GetProfileList");
        var collections = await _client.RequestAsync("GetSceneCollectionList");
        // The pickers send a switch on a change of selection: not for this refill.
        _suppressProfileUi = _suppressCollectionUi = true;
        try
        {
            if (TryData(profiles, out var p))
            {
                _profileCombo.ItemsSource = Names(p, "profiles");
                _profileCombo.SelectedItem = Str(p, "currentProfileName");
            }
            if (TryData(collections, out var c))
            {
                _collectionCombo.ItemsSource = Names(c, "sceneCollections");
                _collectionCombo.SelectedItem = Str(c, "currentSceneCollectionName");
            }
        }
        finally { _suppressProfileUi = _suppressCollectionUi = false; }
    }

    static List<string> Names(JsonElement data, string list) =>
        data.TryGetProperty(list, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").ToList()
            : new List<string>();

    void OnObsEvent(string type, JsonElement data)
    {
        if (_closed) return;
        switch (type)
        {
            case "InputVolumeMeters":
                ShowMeters(data);
                break;
            case "InputVolumeChanged":
                if (_audioRows.TryGetValue(Str(data, "inputName"), out var volRow))
                {
                    // ValueChanged fires during the assignment and checks the flag before its
                    // first await. This way OBS's own change is shown without a SetInputVolume
                    // being sent back.
                    _suppressAudioUi = true;
                    volRow.VolumeSlider.Value = Num(data, "inputVolumeMul");
                    _suppressAudioUi = false;
                }
                break;
            case "InputMuteStateChanged":
                if (_audioRows.TryGetValue(Str(data, "inputName"), out var muteRow))
                    ShowMute(muteRow.MuteBtn, Bool(data, "inputMuted"));
                break;
            case "InputCreated":
            case "InputRemoved":
            case "InputNameChanged":
                _ = RefreshAudioAsync();
                _ = RefreshMediaAsync();
                _ = RefreshTextSourcesAsync();
                break;
            case "CurrentProgramSceneChanged":
                _currentScene = Str(data, "sceneName");
                RecolorSceneButtons();
                _ = RefreshSourcesAsync();
                break;
            case "CurrentPreviewSceneChanged":
                _previewScene = Str(data, "sceneName");
                RecolorSceneButtons();
                break;
            case "SceneListChanged":
            case "SceneNameChanged":
                _ = RefreshScenesAsync();
                break;
            case "SceneItemEnableStateChanged":
                // Only the program scene's items are shown; changes in other scenes are ignored.
                if (Str(data, "sceneName") == _currentScene && data.TryGetProperty("sceneItemId", out var itemId))
                    ShowVisibility(itemId.GetInt64(), Bool(data, "sceneItemEnabled"));
                break;
            case "SceneItemCreated":
            case "SceneItemRemoved":
            case "SceneItemListReindexed":
                if (Str(data, "sceneName") == _currentScene) _ = RefreshSourcesAsync();
                break;
            case "StudioModeStateChanged":
                _studioModeEnabled = Bool(data, "studioModeEnabled");
                // Turning Studio Mode off forgets the preview scene, so no button stays green.
                if (_studioModeEnabled) _ = RefreshPreviewSceneAsync();
                else { _previewScene = ""; RecolorSceneButtons(); }
                UpdateUi();
                break;
            case "RecordStateChanged":
                OnRecordStateChanged(data);
                break;
            case "StreamStateChanged":
                _streaming = Bool(data, "outputActive");
                // Dropping the byte sample makes the next stream measure its bitrate from its own
                // first two polls.
                if (!_streaming) { _streamTimecode = ""; _prevStreamBytes = -1; _streamTelemetryText = ""; }
                UpdateUi();
                UpdateActivityText();
                break;
            case "ReplayBufferStateChanged":
                _replayActive = Bool(data, "outputActive");
                UpdateUi();
                UpdateActivityText();
                break;
            case "ReplayBufferSaved":
                if (Str(data, "savedReplayPath").Length > 0) ShowLastRecording(Str(data, "savedReplayPath"));
                break;
            case "VirtualcamStateChanged":
                _vcamActive = Bool(data, "outputActive");
                UpdateUi();
                UpdateActivityText();
                break;
            case "CurrentProfileChanged":
            case "ProfileListChanged":
            case "SceneCollectionListChanged":
                _ = RefreshProfilesAndCollectionsAsync();
                break;
            case "CurrentSceneCollectionChanged":
                // A new collection brings its own scenes, sources and inputs.
                _ = RefreshProfilesAndCollectionsAsync();
                _ = RefreshAudioAsync();
                _ = RefreshMediaAsync();
                _ = RefreshScenesAsync();
                _ = RefreshTextSourcesAsync();
                break;
            case "MediaInputPlaybackStarted":
                UpdateMediaButtonState(Str(data, "inputName"), "OBS_MEDIA_STATE_PLAYING");
                break;
            case "MediaInputPlaybackEnded":
                UpdateMediaButtonState(Str(data, "inputName"), "OBS_MEDIA_STATE_ENDED");
                break;
            case "MediaInputActionTriggered":
                _ = RefreshMediaStateAsync(Str(data, "inputName"));
                break;
            case "SceneTransitionStarted":
                _ = StartTransitionAsync();
                break;
        }
    }

    void OnRecordStateChanged(JsonElement data)
    {
        string state = Str(data, "outputState");
        string path = Str(data, "outputPath");
        _recording = Bool(data, "outputActive");
        // Here paused comes from the state string alone, not from outputPaused as in
        // PollStatusAsync.
        _recordPaused = state == "OBS_WEBSOCKET_OUTPUT_PAUSED";
        if (state == "OBS_WEBSOCKET_OUTPUT_STARTED")
        {
            // Marker numbering restarts with each recording.
            _markerCount = 0;
            // The chapter sidecar goes beside the file and carries its whole name, so a rename
            // finds it at path + ".chapters.txt".
            _recordingFilename = path.Length > 0 ? Path.GetFileName(path) : "";
            if (path.Length > 0) _cachedRecordDir = Path.GetDirectoryName(path);
        }
        else if (state == "OBS_WEBSOCKET_OUTPUT_STOPPED")
        {
            _recordingTimecode = "";
            if (path.Length > 0) ShowLastRecording(path);
        }
        UpdateUi();
        UpdateActivityText();
    }

    async Task RefreshMediaStateAsync(string inputName)
    {
        if (TryData(await _client.RequestAsync("GetMediaInputStatus", new { inputName }, 5000), out var status))
            UpdateMediaButtonState(inputName, Str(status, "mediaState"));
    }

    /// <summary>The activity strip counts the transition through; its length is OBS's current
    /// transition duration.</summary>
    async Task StartTransitionAsync()
    {
        // The start is taken before the request, so its round trip counts toward the elapsed time.
        // If the request fails, the previous duration is kept.
        var started = DateTime.UtcNow;
        if (TryData(await _client.RequestAsync("GetCurrentSceneTransition"), out var t))
            _transitionDurationMs = (long)Num(t, "transitionDuration");
        _transitionStartTime = started;
        _isTransitioning = true;
        _transitionTimer.Start();
        UpdateActivityText();
    }

    static Task<bool> ConfirmAsync(string title, string text) => NetworkDialogs.ConfirmAsync(title, text);

    static void ShowMessage(string title, string text) => _ = NetworkDialogs.MessageAsync(title, text);

    static (Window win, Button ok) TextEntryDialog(string title, string label, TextBox box, string okText, Control? extra = null)
        => PanelDialogs.TextEntryDialog(title, label, box, okText, extra);

    Task ShowDialog(Window win, Control focus) => PanelDialogs.ShowDialog(this, win, focus);

    /// <summary>
    /// The items are built only as the menu enumerates them, so each check mark reflects the config
    /// at that moment.
    /// </summary>
    public IEnumerable<MenuItem> BuildContextMenuItems()
    {
        var snapshots = new MenuItem { Header = "📸 OBS Snapshots" };
        ToolTip.SetTip(snapshots, "Save the current scene, profile, collection, volumes, mutes and source visibility under a name, and recall it later.");
        RebuildSnapshotMenu(snapshots);
        yield return snapshots;

        var preview = Toggle("Show Live Preview", "Live view of OBS's program output at the top of the panel.",
            () => _config.ObsShowPreview, v => _config.ObsShowPreview = v);
        preview.Click += (_, _) => SyncPreviewTimer();
        yield return preview;

        var key = new MenuItem { Header = "🔑 YouTube Stream Key…" };
        ToolTip.SetTip(key, "The key YT Live sends to OBS along with YouTube's RTMPS address.");
        key.Click += (_, _) => _ = ShowYouTubeKeyDialogAsync();
        yield return key;

        var connection = new MenuItem { Header = "🔌 OBS Connection…" };
        ToolTip.SetTip(connection, "Host, port and password of OBS's WebSocket server (OBS: Tools › WebSocket Server Settings › Show Connect Info).");
        connection.Click += (_, _) => ShowConnectionDialog();
        yield return connection;

        yield return Toggle("Connect Automatically", "Connect when the panel opens, and retry every 5 seconds while OBS is away.",
            () => _config.ObsAutoConnect, v => _config.ObsAutoConnect = v);
        yield return Toggle("After Recording: Open Folder", "Open the finished recording's folder in the file manager.",
            () => _config.ObsAfterRecordOpenExplorer, v => _config.ObsAfterRecordOpenExplorer = v);
        yield return Toggle("After Recording: Show in Files Panel", "Show the finished recording's folder in an open Files panel (the file manager when there is none).",
            () => _config.ObsAfterRecordOpenFilesPanel, v => _config.ObsAfterRecordOpenFilesPanel = v);
    }

    MenuItem Toggle(string header, string tip, Func<bool> get, Action<bool> set)
    {
        var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox, IsChecked = get() };
        ToolTip.SetTip(item, tip);
        // The flip reads the config, not IsChecked, and every click saves the config at once.
        item.Click += (_, _) => { set(!get()); _config.Save(); };
        return item;
    }

    void ShowConnectionDialog()
    {
        var hostBox = new TextBox { Text = _config.ObsHost, MinWidth = 220 };
        var portBox = new TextBox { Text = _config.ObsPort.ToString(), MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Left };
        var passwordBox = new TextBox { Text = _config.ObsPassword, PasswordChar = '•', MinWidth = 220 };
        var extra = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = "Port:" },
                portBox,
                new TextBlock { Text = "Password (empty when authentication is off):" },
                passwordBox,
            },
        };
        var (win, ok) = TextEntryDialog("OBS Connection", "Host:", hostBox, "Connect", extra);
        ok.Click += (_, _) =>
        {
            string host = (hostBox.Text ?? "").Trim();
            // An empty host keeps the old one. An unparsable port, or one outside 1–65535, keeps
            // the old port. The password is always replaced, and empty is allowed.
            if (host.Length > 0) _config.ObsHost = host;
            if (int.TryParse((portBox.Text ?? "").Trim(), out int port) && port is > 0 and < 65536) _config.ObsPort = port;
            _config.ObsPassword = passwordBox.Text ?? "";
            _config.Save();
            win.Close();
            // The new address and password apply at once: the old connection goes.
            _client.Dispose();
            OnDisconnected("Connecting with the new settings…");
            _ = ConnectAsync();
        };
        ShowDialog(win, hostBox);
    }
}
