using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Tools;

/// <summary>
/// Add, edit and delete the text snippets the Command Palette and the snippet picker type into
/// other apps. They live in tools.json (ToolsSettings.TextSnippets).
/// </summary>
internal sealed class SnippetManagerWindow : Window
{
    private readonly ToolsSettings _settings;
    private readonly StackPanel _list;
    private readonly TextBox _nameBox;
    private readonly TextBox _contentBox;
    private readonly Button _saveBtn;
    private readonly TextBlock _status;
    // The snippet being edited; null while the editor holds a new one.
    private TextSnippet? _editing;

    public SnippetManagerWindow()
    {
        // The shared settings object, so the palette sees the edits at once.
        _settings = ToolsSettings.Current;
        ToolUi.Dress(this, "Text Snippets", 460);
        SizeToContent = SizeToContent.Height;
        MaxHeight = 680;

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = "Canned text — email replies, addresses, boilerplate. Pick one from the Command Palette "
                 + "or the Text Snippets keybind and CymeRex types it into the app you were in.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = ToolUi.Muted,
            Margin = new Thickness(0, 0, 0, 10),
        });

        panel.Children.Add(ToolUi.SectionHeader("Snippets", new Thickness(0, 0, 0, 4)));
        _list = new StackPanel();
        panel.Children.Add(_list);

        panel.Children.Add(ToolUi.SectionHeader("Name", new Thickness(0, 14, 0, 4)));
        _nameBox = ToolUi.Input(12);
        panel.Children.Add(_nameBox);
        panel.Children.Add(ToolUi.SectionHeader("Text", new Thickness(0, 10, 0, 4)));
        _contentBox = ToolUi.Input(12, multiline: true);
        _contentBox.Height = 120;
        _contentBox.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(_contentBox);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        _saveBtn = ToolUi.Button("💾 Add Snippet", "Save the name and text above as a snippet.");
        _saveBtn.Click += (_, _) => Save();
        var newBtn = ToolUi.Button("New", "Clear the editor to write a new snippet.");
        newBtn.Margin = new Thickness(6, 0, 0, 0);
        newBtn.Click += (_, _) => Edit(null);
        buttons.Children.Add(_saveBtn);
        buttons.Children.Add(newBtn);
        panel.Children.Add(buttons);

        _status = new TextBlock { FontSize = 11, Foreground = ToolUi.Good, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_status);

        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        RenderList();
        Opened += (_, _) => _nameBox.Focus();
    }

    private void Edit(TextSnippet? snippet)
    {
        _editing = snippet;
        _nameBox.Text = snippet?.Name ?? "";
        _contentBox.Text = snippet?.Content ?? "";
        _saveBtn.Content = snippet is null ? "💾 Add Snippet" : "💾 Save Changes";
        _nameBox.Focus();
    }

    private void Save()
    {
        var name = (_nameBox.Text ?? "").Trim();
        var content = _contentBox.Text ?? "";
        if (content.Length == 0) { _status.Text = "Write the snippet's text first."; return; }
        if (_editing is null) _settings.TextSnippets.Add(new TextSnippet { Name = name, Content = content });
        else { _editing.Name = name; _editing.Content = content; }
        _settings.Save();
        _status.Text = $"Saved \"{(name.Length > 0 ? name : "(unnamed snippet)")}\".";
        Edit(null);
        RenderList();
    }

    private void RenderList()
    {
        _list.Children.Clear();
        if (_settings.TextSnippets.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = "None yet — write one below.",
                Foreground = ToolUi.Muted, FontSize = 11, Margin = new Thickness(4, 2, 0, 2),
            });
            return;
        }
        // A copy, because Delete changes the settings list and rebuilds these rows.
        foreach (var snippet in _settings.TextSnippets.ToList())
        {
            var row = new Border { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 2, 0, 2), Background = ToolUi.Card, CornerRadius = new CornerRadius(4) };
            var inner = new DockPanel();

            var edit = ToolUi.Button("Edit", "Load this snippet into the editor below.", 11);
            edit.Margin = new Thickness(2, 0, 0, 0);
            edit.Click += (_, _) => Edit(snippet);
            var delete = ToolUi.Button("✕", "Delete this snippet.", 11);
            delete.Margin = new Thickness(2, 0, 0, 0);
            delete.Click += (_, _) =>
            {
                _settings.TextSnippets.Remove(snippet);
                _settings.Save();
                if (ReferenceEquals(_editing, snippet)) Edit(null);
                RenderList();
                _status.Text = $"\"{snippet.Name}\" deleted.";
            };
            DockPanel.SetDock(delete, Dock.Right);
            DockPanel.SetDock(edit, Dock.Right);
            inner.Children.Add(delete);
            inner.Children.Add(edit);

            var label = new StackPanel();
            label.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(snippet.Name) ? "(unnamed snippet)" : snippet.Name,
                FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            label.Children.Add(new TextBlock
            {
                Text = snippet.Content.Split('\n')[0].Trim(),
                FontSize = 10, Foreground = ToolUi.Muted, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            inner.Children.Add(label);

            row.Child = inner;
            _list.Children.Add(row);
        }
    }
}
