/*
 * Shows a window for naming, saving, applying, overwriting and deleting whole-mixer profiles kept
 * in the tool settings. Capture and apply run on the thread pool through MixSaviourEngine. After
 * each await, the handler continues on the UI thread to edit the settings list and update the
 * controls. Each change to the list is followed by Save and then RenderProfiles, which clears the
 * rows and rebuilds them from the settings. A status line at the bottom reports the outcome of
 * each action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZaldeDor.Tools;

/// <summary>Save and recall whole-mixer profiles: every output/input device's volume and mute, plus each app's mixer level on every device.</summary>
internal sealed class MixSaviourWindow : Window
{
    private readonly ToolsSettings _settings;
    private readonly StackPanel _profileList;
    private readonly TextBox _nameBox;
    private readonly TextBlock _status;

    public MixSaviourWindow()
    {
        // Profiles are edited in place in this settings object's MixerProfiles list and are
        // written out with Save.
        _settings = ToolsSettings.Current;
        ToolUi.Dress(this, "MixSaviour — Mixer Profiles", 440);
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;

        var panel = new StackPanel { Margin = new Thickness(14) };

        panel.Children.Add(new TextBlock
        {
            Text = "Saves the whole Linux audio mix — every output and input device's volume and mute, "
                 + "plus each app's mixer level on every device — under a name. Recall the entire mix any time.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = ToolUi.Muted,
            Margin = new Thickness(0, 0, 0, 10),
        });

        var save = new DockPanel();
        var saveBtn = SmallButton("💾 Save Current Mix", "Capture every device and app level right now under this name. Saving with an existing name replaces that profile.");
        saveBtn.Click += (_, _) => _ = SaveCurrentAsync();
        // The docked button takes the right edge. The name box, added last, fills the remaining
        // width.
        DockPanel.SetDock(saveBtn, Dock.Right);
        _nameBox = ToolUi.Input(12);
        _nameBox.Text = "My mix";
        _nameBox.Margin = new Thickness(0, 0, 8, 0);
        // Enter saves just as the button does. Marking the event handled stops the key from being
        // processed further.
        _nameBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _ = SaveCurrentAsync(); } };
        save.Children.Add(saveBtn);
        save.Children.Add(_nameBox);
        panel.Children.Add(save);

        panel.Children.Add(ToolUi.SectionHeader("Saved profiles", new Thickness(0, 14, 0, 4)));
        _profileList = new StackPanel();
        panel.Children.Add(_profileList);

        _status = new TextBlock { FontSize = 11, Foreground = ToolUi.Good, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_status);

        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        RenderProfiles();
        // Once the window is shown, the default name is focused and selected so that typing
        // replaces it. The status line explains why pactl can't be used when it is unavailable.
        Opened += (_, _) =>
        {
            _nameBox.Focus();
            _nameBox.SelectAll();
            if (!PactlDevices.IsAvailable) _status.Text = PactlDevices.UnavailableReason;
        };
    }

    private static Button SmallButton(string text, string tip)
    {
        var b = ToolUi.Button(text, tip, 11);
        b.Margin = new Thickness(2, 0, 0, 0);
        return b;
    }

    private async Task SaveCurrentAsync()
    {
        var name = (_nameBox.Text ?? "").Trim();
        // A blank or whitespace-only name stops here with a prompt, and nothing is captured.
        if (name.Length == 0) { _status.Text = "Give the mix a name first."; return; }
        // Capture starts several pactl processes, so it runs on the thread pool. The code after
        // the await returns to the UI thread before it touches settings and controls.
        var captured = await Task.Run(() => MixSaviourEngine.Capture(name));
        var list = _settings.MixerProfiles;
        // Names match ignoring case. For example, saving "my mix" when "My mix" exists replaces
        // that entry at its position instead of appending a new one.
        var existing = list.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) list[existing] = captured; else list.Add(captured);
        _settings.Save();
        RenderProfiles();
        _status.Text = $"Saved \"{name}\": {captured.Devices.Count} device(s), {captured.Devices.Sum(d => d.Apps.Count)} app level(s).";
    }

    private void RenderProfiles()
    {
        _profileList.Children.Clear();
        var profiles = _settings.MixerProfiles;
        if (profiles.Count == 0)
        {
            _profileList.Children.Add(new TextBlock
            {
                Text = "None yet — set your mixer how you like it, then save it above.",
                Foreground = ToolUi.Muted, FontSize = 11, Margin = new Thickness(4, 2, 0, 2),
            });
            return;
        }
        // Each row's handlers capture that row's profile object. Overwrite and delete later locate
        // that object in the settings list by reference.
        foreach (var profile in profiles.ToList())
        {
            var row = new Border { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 2, 0, 2), Background = ToolUi.Card, CornerRadius = new CornerRadius(4) };
            var inner = new DockPanel();

            var applyBtn = SmallButton("Apply", "Re-apply this whole mix now. Devices or apps that aren't present are skipped.");
            applyBtn.Click += async (_, _) =>
            {
                // Apply reads the profile as it is held in memory. Its result counts come from
                // MixSaviourEngine.Apply.
                var (d, a) = await Task.Run(() => MixSaviourEngine.Apply(profile));
                _status.Text = $"Applied \"{profile.Name}\": {d} device(s), {a} app level(s) set.";
            };
            var overwriteBtn = SmallButton("Overwrite", "Replace this profile with the current mixer state.");
            overwriteBtn.Click += async (_, _) =>
            {
                var fresh = await Task.Run(() => MixSaviourEngine.Capture(profile.Name));
                // The profile is found by reference. If it has left the list while the capture
                // ran, IndexOf gives -1 and the fresh capture is not stored, though Save still
                // runs.
                var i = _settings.MixerProfiles.IndexOf(profile);
                if (i >= 0) _settings.MixerProfiles[i] = fresh;
                _settings.Save();
                RenderProfiles();
                _status.Text = $"\"{profile.Name}\" overwritten with the current mix.";
            };
            var deleteBtn = SmallButton("✕", "Delete this profile.");
            deleteBtn.Click += (_, _) =>
            {
                _settings.MixerProfiles.Remove(profile);
                _settings.Save();
                RenderProfiles();
                _status.Text = $"\"{profile.Name}\" deleted.";
            };

            // Right-docked children stack inward from the right edge in the order they are added.
            // The row therefore reads Apply, Overwrite, ✕, and the label added last fills what is
            // left.
            DockPanel.SetDock(deleteBtn, Dock.Right);
            DockPanel.SetDock(overwriteBtn, Dock.Right);
            DockPanel.SetDock(applyBtn, Dock.Right);
            inner.Children.Add(deleteBtn);
            inner.Children.Add(overwriteBtn);
            inner.Children.Add(applyBtn);

            var label = new StackPanel();
            label.Children.Add(new TextBlock { Text = profile.Name, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
            label.Children.Add(new TextBlock
            {
                Text = $"{profile.CreatedAt:g} · {profile.Devices.Count} device(s) · {profile.Devices.Sum(d => d.Apps.Count)} app level(s)",
                FontSize = 10, Foreground = ToolUi.Muted,
            });
            inner.Children.Add(label);

            row.Child = inner;
            _profileList.Children.Add(row);
        }
    }
}
