/*
 * Handles the OBS connection side of the panel: resetting every cached control and status flag
 * when the link drops, and sending one-off requests through `_client` for stream, replay buffer,
 * studio mode, encoder bitrate and screenshots. The Media, Text and Hotkeys sections are rebuilt
 * from scratch on each refresh. Each section clears its panel, queries `GetInputList` or
 * `GetHotkeyList`, filters the reply and creates controls whose click handlers capture the item
 * name and send further requests. Replies are read through `TryData`, and a missing property ends
 * the step quietly instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZaldeDor.Obs;

namespace ZaldeDor.Panels
{
    public sealed partial class ObsControlContent : UserControl, IPanelContent, IPanelContextMenu
    {
        /// <summary>
        /// Puts the panel back into its offline state so that a later reconnect rebuilds every
        /// section from empty caches. Nothing is done once `_closed` is set, so a drop after the
        /// control is closed doesn't touch its widgets or timers.
        /// </summary>
        private void OnDisconnected(string reason)
        {
            if (_closed)
                return;

            // The poll, preview and transition timers are stopped so none of them keeps issuing
            // requests over a dead connection.
            _pollTimer.Stop();
            _previewTimer.Stop();
            HidePreview();
            _recording = _recordPaused = _streaming = _replayActive = _vcamActive = false;
            _statusDot.Fill = DotGray;
            // A long reason is cut to its first 200 characters plus an ellipsis, for example 250
            // characters become 200 and "…". The tooltip below still carries the full text and a
            // setup hint.
            _statusText.Text = reason.Length > 200 ? reason.Substring(0, 200) + "…" : reason;
            ToolTip.SetTip(_statusText, reason + "\n\nIn OBS: Tools > WebSocket Server Settings > Enable WebSocket server.");
            _connectBtn.IsVisible = true;
            // The panels and the dictionaries that index their controls are cleared together, so
            // no stale button or row reference survives into the next session.
            _audioPanel.Children.Clear();
            _mediaPanel.Children.Clear();
            _scenesPanel.Children.Clear();
            _sceneThumbs.Clear();
            _sourcesPanel.Children.Clear();
            _textPanel.Children.Clear();
            _hotkeyPanel.Children.Clear();
            _audioRows.Clear();
            _inputPeakLevels.Clear();
            _sourceRows.Clear();
            _sceneButtons.Clear();
            _mediaPlayPauseButtons.Clear();
            _browserRefreshButtons.Clear();
            _studioModeEnabled = false;
            _isTransitioning = false;
            _transitionTimer.Stop();
            _previewScene = "";
            _profileCombo.ItemsSource = null;
            _collectionCombo.ItemsSource = null;
            _prevStreamBytes = -1;
            _streamTelemetryText = "";
            _cachedRecordDir = null;
            _diskSpaceText = "";
            _statsText.Text = "";
            _statsText.Foreground = DimText;
            _activityText.IsVisible = false;
            UpdateUi();
        }

        /// <summary>
        /// Fire-and-forget request with no payload; the reply is discarded. No local flag changes
        /// here, so the UI only changes when other code updates the cached state.
        /// </summary>
        private async void Send(string requestType)
        {
            await _client.RequestAsync(requestType, null, 5000);
        }

        /// <summary>
        /// Chooses start or stop from the cached `_streaming` flag. The request therefore depends
        /// on that flag matching the server at the moment of the click.
        /// </summary>
        private async void ToggleStream()
        {
            await _client.RequestAsync(_streaming ? "StopStream" : "StartStream", null, 5000);
        }

        private async void ToggleReplayBuffer()
        {
            await _client.RequestAsync(_replayActive ? "StopReplayBuffer" : "StartReplayBuffer", null, 5000);
        }

        /// <summary>
        /// Asks for the opposite of the cached `_studioModeEnabled` value instead of toggling on
        /// the server side.
        /// </summary>
        private async void ToggleStudioMode()
        {
            await _client.RequestAsync("SetStudioModeEnabled", new { studioModeEnabled = !_studioModeEnabled }, 5000);
        }

        /// <summary>
        /// Reads the current settings of the `simple_stream_output` output, copies every property
        /// and overwrites only `bitrate`, then writes the whole object back. If either read fails,
        /// nothing is sent.
        /// </summary>
        private async Task ApplyEncoderPresetAsync(string preset)
        {
            if (!TryData(await _client.RequestAsync("GetOutputSettings", new { outputName = "simple_stream_output" }, 5000), out var data)
                || !data.TryGetProperty("outputSettings", out var current))
                return;

            var bitrates = new Dictionary<string, int>
            {
                { "high", 6000 },
                { "balanced", 4500 },
                { "low", 2000 },
            };
            // An unknown preset name ends the method here, after the settings were already
            // fetched, and nothing is written.
            if (!bitrates.TryGetValue(preset, out var bitrate))
                return;

            var settings = new Dictionary<string, object>();
            // Every value is sent back with its original JSON type, so numbers stay numbers and
            // booleans stay booleans.
            foreach (var property in current.EnumerateObject())
            {
                // `Clone` makes each `JsonElement` independent of the document it came from, so
                // the values stay readable when they are serialised for the second request.
                settings[property.Name] = property.Value.Clone();
            }
            // The bitrate is stored as a number, for example "balanced" is sent as 4500.
            settings["bitrate"] = bitrate;

            await _client.RequestAsync("SetOutputSettings", new { outputName = "simple_stream_output", outputSettings = settings }, 5000);
        }

        /// <summary>
        /// Grabs the current program scene as PNG and saves it under the Pictures folder with a
        /// timestamp to the second in the file name. Without a current scene it returns before
        /// sending anything.
        /// </summary>
        private async Task TakeScreenshotAsync()
        {
            if (string.IsNullOrEmpty(_currentScene))
                return;

            // The label is captured before any change so the revert timer can restore it; if the
            // content isn't a string, a default label is used.
            string original = _screenshotBtn.Content as string ?? "📸 Screenshot";
            var response = await _client.RequestAsync("GetSourceScreenshot", new { sourceName = _currentScene, imageFormat = "png" }, 5000);
            string imageData = TryData(response, out var data) && data.TryGetProperty("imageData", out var image)
                ? image.GetString()
                : null;

            // The image arrives as a data URI, so the base64 payload starts after the first comma.
            // A missing or empty reply gives -1, and the save is skipped and reported as failed.
            int comma = imageData?.IndexOf(',') ?? -1;
            bool saved = false;
            if (comma >= 0)
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(imageData.Substring(comma + 1));
                    string folder = PicturesFolder();
                    Directory.CreateDirectory(folder);
                    await File.WriteAllBytesAsync(Path.Combine(folder, $"CymeRex_OBS_Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png"), bytes);
                    saved = true;
                }
                catch
                {
                    saved = false;
                }
            }

            _screenshotBtn.Content = saved ? "✅ Saved" : "⚠ Failed";
            // A one-shot timer restores the button label after 1.5 seconds; it stops itself on its
            // first tick.
            var revertTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            revertTimer.Tick += (_, _) =>
            {
                revertTimer.Stop();
                _screenshotBtn.Content = original;
            };
            revertTimer.Start();
        }

        private static string PicturesFolder()
        {
            // If the Pictures special folder resolves to an empty string, a "Pictures" folder
            // under the user profile is used instead.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            return folder;
        }

        /// <summary>
        /// Updates `_previewScene` only when the reply carries the name, so a failed request keeps
        /// the previous value. The scene buttons are recoloured in either case.
        /// </summary>
        private async Task RefreshPreviewSceneAsync()
        {
            if (TryData(await _client.RequestAsync("GetCurrentPreviewScene", null, 5000), out var data)
                && data.TryGetProperty("currentPreviewSceneName", out var name))
            {
                _previewScene = name.GetString() ?? "";
            }
            RecolorSceneButtons();
        }

        private async Task RefreshMediaAsync()
        {
            var response = await _client.RequestAsync("GetInputList", null, 5000);
            // The section is cleared before the reply is checked, so a failed request leaves the
            // Media section empty rather than stale.
            _mediaPanel.Children.Clear();
            _mediaPlayPauseButtons.Clear();
            if (!TryData(response, out var data) || !data.TryGetProperty("inputs", out var inputs))
                return;

            var names = new List<string>();
            foreach (var input in inputs.EnumerateArray())
            {
                string kind = input.TryGetProperty("inputKind", out var kindElement) ? kindElement.GetString() ?? "" : "";
                // Only inputs of kind `ffmpeg_source` or `vlc_source` get controls; entries
                // without a name string are dropped.
                if (kind == "ffmpeg_source" || kind == "vlc_source")
                {
                    if (input.TryGetProperty("inputName", out var nameElement))
                    {
                        string name = nameElement.GetString();
                        if (name != null)
                            names.Add(name);
                    }
                }
            }

            if (names.Count == 0)
                return;

            _mediaPanel.Children.Add(SectionHeader("MEDIA"));

            foreach (string name in names)
            {
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };

                var playPauseBtn = RowButton("▶", "Play / pause " + name, 26);
                playPauseBtn.Click += async (_, _) =>
                {
                    // The play/pause action is chosen from the glyph on the button, which only
                    // `UpdateMediaButtonState` sets. A "⏸" glyph sends pause; anything else sends
                    // play.
                    bool playing = Equals(playPauseBtn.Content, "⏸");
                    await _client.RequestAsync("TriggerMediaInputAction", new
                    {
                        inputName = name,
                        mediaAction = playing ? "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_PAUSE" : "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_PLAY",
                    }, 5000);
                };
                DockPanel.SetDock(playPauseBtn, Dock.Left);
                row.Children.Add(playPauseBtn);

                var restartBtn = RowButton("⟲", "Restart " + name + " from the beginning", 26);
                restartBtn.Click += async (_, _) =>
                {
                    await _client.RequestAsync("TriggerMediaInputAction", new
                    {
                        inputName = name,
                        mediaAction = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_RESTART",
                    }, 5000);
                };
                DockPanel.SetDock(restartBtn, Dock.Left);
                row.Children.Add(restartBtn);

                var label = new TextBlock
                {
                    Text = name,
                    FontSize = 9,
                    Foreground = White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                ToolTip.SetTip(label, name);
                row.Children.Add(label);

                _mediaPanel.Children.Add(row);
                // The button is registered under its input name before the status query, because
                // `UpdateMediaButtonState` looks it up in this dictionary.
                _mediaPlayPauseButtons[name] = playPauseBtn;

                // One status request is awaited per input, in order, so N media inputs cost N
                // sequential round trips after the list request.
                if (TryData(await _client.RequestAsync("GetMediaInputStatus", new { inputName = name }, 5000), out var status)
                    && status.TryGetProperty("mediaState", out var state))
                {
                    UpdateMediaButtonState(name, state.GetString() ?? "");
                }
            }
        }

        /// <summary>
        /// Silently ignores names that have no row. Only `OBS_MEDIA_STATE_PLAYING` shows "⏸" with
        /// the active background; every other state, paused and ended included, shows "▶".
        /// </summary>
        private void UpdateMediaButtonState(string inputName, string mediaState)
        {
            if (!_mediaPlayPauseButtons.TryGetValue(inputName, out var button))
                return;

            bool playing = mediaState == "OBS_MEDIA_STATE_PLAYING";
            button.Content = playing ? "⏸" : "▶";
            button.Background = playing ? BtnActiveBg : BtnBg;
        }

        private async Task RefreshTextSourcesAsync()
        {
            var response = await _client.RequestAsync("GetInputList", null, 5000);
            _textPanel.Children.Clear();
            if (!TryData(response, out var data) || !data.TryGetProperty("inputs", out var inputs))
                return;

            var names = new List<string>();
            foreach (var input in inputs.EnumerateArray())
            {
                string kind = input.TryGetProperty("inputKind", out var kindElement) ? kindElement.GetString() ?? "" : "";
                // Only the two text source kinds listed here are offered; the combo box lists
                // their names in reply order.
                if (kind == "text_gdiplus_v2" || kind == "text_ft2_source_v2")
                {
                    if (input.TryGetProperty("inputName", out var nameElement))
                    {
                        string name = nameElement.GetString();
                        if (name != null)
                            names.Add(name);
                    }
                }
            }

            if (names.Count == 0)
                return;

            _textPanel.Children.Add(SectionHeader("TEXT"));

            var combo = new ComboBox
            {
                FontSize = 9,
                Margin = new Thickness(0, 1, 0, 2),
                ItemsSource = names,
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 0,
            };
            _textPanel.Children.Add(combo);

            var box = new TextBox
            {
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 2),
                AcceptsReturn = false,
                MinHeight = 0,
            };
            ToolTip.SetTip(box, "Press Enter or click Update Text to push this live to OBS.");
            _textPanel.Children.Add(box);

            var updateBtn = new Button
            {
                Content = "Update Text",
                FontSize = 9,
                Padding = new Thickness(6, 2, 6, 2),
                Background = BtnBg,
                Foreground = White,
                BorderThickness = new Thickness(0),
                MinHeight = 0,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            ToolTip.SetTip(updateBtn, "Push this text live to the selected source in OBS.");
            _textPanel.Children.Add(updateBtn);

            // Fills the box from the selected source's `text` setting; a failed request or a
            // missing property clears the box.
            async void LoadSelectedText()
            {
                if (combo.SelectedItem is not string name)
                    return;

                var settingsResponse = await _client.RequestAsync("GetInputSettings", new { inputName = name }, 5000);
                if (TryData(settingsResponse, out var settingsData)
                    && settingsData.TryGetProperty("inputSettings", out var settings)
                    && settings.TryGetProperty("text", out var text))
                {
                    box.Text = text.GetString() ?? "";
                }
                else
                {
                    box.Text = "";
                }
            }

            async Task PushTextAsync()
            {
                if (combo.SelectedItem is not string name)
                    return;

                // Sends only the `text` key under `inputSettings`, and an empty string when the
                // box is null.
                await _client.RequestAsync("SetInputSettings", new
                {
                    inputName = name,
                    inputSettings = new { text = box.Text ?? "" },
                }, 5000);
            }

            // The first item is already selected by the initializer before this handler is
            // attached, so it never fires for that item; the explicit call at the end loads it.
            combo.SelectionChanged += (_, _) => LoadSelectedText();
            updateBtn.Click += async (_, _) => await PushTextAsync();
            box.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Marking Enter as handled keeps the key from reaching other handlers once the
                    // text is pushed.
                    e.Handled = true;
                    await PushTextAsync();
                }
            };
            LoadSelectedText();
        }

        private async Task RefreshHotkeysAsync()
        {
            var response = await _client.RequestAsync("GetHotkeyList", null, 5000);
            _hotkeyPanel.Children.Clear();
            // An empty hotkey array leaves the section blank, without even a header.
            if (!TryData(response, out var data) || !data.TryGetProperty("hotkeys", out var hotkeys) || hotkeys.GetArrayLength() == 0)
                return;

            _hotkeyPanel.Children.Add(SectionHeader("HOTKEYS"));
            var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };

            foreach (var hotkey in hotkeys.EnumerateArray())
            {
                // Entries that aren't JSON strings, or are empty strings, produce no button.
                string name = hotkey.ValueKind == JsonValueKind.String ? hotkey.GetString() ?? "" : "";
                if (name == "")
                    continue;

                var button = new Button
                {
                    Content = FriendlyHotkeyLabel(name),
                    FontSize = 9,
                    Padding = new Thickness(6, 3, 6, 3),
                    Margin = new Thickness(2),
                    Background = BtnBg,
                    Foreground = White,
                    BorderThickness = new Thickness(0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    MinWidth = 60,
                    MinHeight = 0,
                };
                // The button shows the readable label, while the tooltip and the request use the
                // raw hotkey name.
                ToolTip.SetTip(button, name);
                button.Click += async (_, _) =>
                {
                    await _client.RequestAsync("TriggerHotkeyByName", new { hotkeyName = name }, 5000);
                };
                wrap.Children.Add(button);
            }

            _hotkeyPanel.Children.Add(wrap);
        }

        /// <summary>
        /// Drops everything up to and including the first dot and turns separators and
        /// lower-to-upper case changes into single spaces. For example, "OBSBasic.StartRecording"
        /// becomes "Start Recording", and "libobs.show_scene_item.1" becomes "show scene item 1".
        /// </summary>
        private static string FriendlyHotkeyLabel(string name)
        {
            int dot = name.IndexOf('.');
            // A name without a dot, or ending in its first dot, is used whole.
            string raw = dot >= 0 && dot < name.Length - 1 ? name.Substring(dot + 1) : name;
            var sb = new StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '-' || c == '.' || c == '_')
                {
                    // Runs of separators give one space, and a separator at the start gives none.
                    // A trailing separator does leave a trailing space.
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                }
                else
                {
                    // A space goes only between a lowercase letter and the uppercase letter after
                    // it. Runs of capitals such as "OBS" therefore stay together.
                    if (i > 0 && char.IsUpper(c) && char.IsLower(raw[i - 1]) && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                    sb.Append(c);
                }
            }
            // If the text was only separators, nothing was appended and the original name is
            // returned.
            return sb.Length > 0 ? sb.ToString() : name;
        }

        private static TextBlock SectionHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 8,
                FontWeight = FontWeight.Bold,
                Foreground = DimText,
                Margin = new Thickness(2, 6, 0, 2),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
        }

        /// <summary>
        /// Builds the compact fixed-width buttons used in the media rows. Zero minimum sizes leave
        /// `Width` and the padding to set the size, and a null `bg` falls back to `BtnBg`.
        /// </summary>
        private static Button RowButton(string content, string tip, double width, IBrush bg = null)
        {
            var button = new Button
            {
                Content = content,
                FontSize = 10,
                Width = width,
                Padding = new Thickness(0, 2, 0, 2),
                Background = bg ?? BtnBg,
                Foreground = White,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                MinHeight = 0,
                MinWidth = 0,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            ToolTip.SetTip(button, tip);
            return button;
        }
    }
}
