/*
 * A borderless, always-on-top dialog collects a folder, a wildcard or regex pattern, a subfolder
 * flag and a name for a new panel of matching files. The constructor builds every control into one
 * StackPanel inside a rounded Border, then wires the preset combo, the Browse button and the
 * footer buttons. Load runs TryAccept, which checks the inputs, copies them into the Result
 * properties and closes with true, while Cancel closes with false. The Result properties keep
 * their defaults unless the dialog closed with true, so callers should read them only then.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Panels;

/// <summary>
/// Collects folder/wildcard/new-panel-name.
/// </summary>
public sealed class PanelLoaderWildcardWindow : Window
{
    /// <summary>
    /// Built once per process from PanelLoader.Presets. The selection handler treats index 0 as the
    /// entry that leaves the pattern box untouched.
    /// </summary>
    private static readonly (string Name, string Pattern)[] Presets = PanelLoader.Presets().ToArray();

    private readonly ComboBox _presetCombo;
    private readonly TextBox _patternBox;
    private readonly CheckBox _regexCheck;
    private readonly TextBox _rootBox;
    private readonly CheckBox _subfoldersCheck;
    private readonly TextBox _nameBox;

    /// <summary>
    /// The Result properties are set only by TryAccept, after every check passes and just before
    /// Close(true).
    /// </summary>
    public bool ResultUseRegex { get; private set; }
    public string ResultPanelName { get; private set; } = "";
    public string ResultRootFolder { get; private set; } = "";
    public string ResultPattern { get; private set; } = "";
    /// <summary>
    /// Defaults to true to match the initial state of the subfolders checkbox.
    /// </summary>
    public bool ResultIncludeSubfolders { get; private set; } = true;

    public PanelLoaderWildcardWindow()
    {
        Title = "Panel Loader — Wildcards / Regex";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Topmost = true;
        ShowInTaskbar = false;
        // The system frame is removed and the window is made transparent, so the rounded Border is
        // the visible window. Moving the window is handled by the PointerPressed handler on that
        // Border.
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = "Load Files Into a New Panel",
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 4)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Every matching file gets added as a shortcut to a brand-new panel.",
            Foreground = PanelLoaderUi.Hint,
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // AddLabel is a local function declared at the end of the constructor. It appends to
        // stack, so the order of these calls sets the on-screen order of labels and controls.
        AddLabel("Preset (fills in a common pattern below — still editable):",
                 "Pick a common file-type group to pre-fill the pattern box, or leave it on Custom and type your own.");
        _presetCombo = new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Presets.Select(p => p.Name).ToList(),
            SelectedIndex = 0
        };
        ToolTip.SetTip(_presetCombo,
            "Pick a common file-type group to pre-fill the pattern box, or leave it on Custom and type your own.");
        stack.Children.Add(_presetCombo);

        AddLabel("Pattern — semicolon-separated wildcards (e.g. *.jpg;*.png), or a regex if checked below:",
                 "Wildcard mode: semicolon-separated patterns like *.jpg;*.png — matched against each file name. Regex mode: a single .NET regular expression matched against each file name.");
        _patternBox = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        ToolTip.SetTip(_patternBox, "Wildcard mode: semicolon-separated patterns like *.jpg;*.png. Regex mode: a single .NET regular expression, e.g. ^report_\\d+\\.pdf$.");
        stack.Children.Add(_patternBox);

        _regexCheck = new CheckBox
        {
            Content = "Treat pattern as a regular expression (regex) instead of wildcards",
            Foreground = PanelLoaderUi.Muted,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 10)
        };
        ToolTip.SetTip(_regexCheck, "When checked, the pattern above is matched as a full .NET regex against each file's name instead of simple * / ? wildcards.");
        stack.Children.Add(_regexCheck);

        AddLabel("New panel name:", "What to call the new panel that gets created from the matches.");
        _nameBox = new TextBox { Text = "Loaded Files", Margin = new Thickness(0, 0, 0, 10) };
        ToolTip.SetTip(_nameBox, "What to call the new panel that gets created from the matches.");
        stack.Children.Add(_nameBox);

        AddLabel("Folder to search:", "The folder Panel Loader scans for matches.");
        var folderRow = new Grid
        {
            Margin = new Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        _rootBox = new TextBox { Text = PanelLoader.HomeFolder(), Margin = new Thickness(0, 0, 6, 0) };
        ToolTip.SetTip(_rootBox, "The folder Panel Loader scans for matches. Defaults to your home folder — change it to search somewhere more specific.");
        Grid.SetColumn(_rootBox, 0);
        var browse = PanelLoaderUi.CardButton("Browse...", false);
        browse.Padding = new Thickness(10, 3, 10, 3);
        ToolTip.SetTip(browse, "Choose the folder to search.");
        Grid.SetColumn(browse, 1);
        // If the picker returns null, the current folder text is kept.
        browse.Click += async (_, _) =>
        {
            var picked = await PanelLoaderUi.PickFolderAsync(this, "Choose the folder to search", _rootBox.Text);
            if (picked != null) _rootBox.Text = picked;
        };
        folderRow.Children.Add(_rootBox);
        folderRow.Children.Add(browse);
        stack.Children.Add(folderRow);

        _subfoldersCheck = new CheckBox
        {
            Content = "Include subfolders",
            IsChecked = true,
            Foreground = PanelLoaderUi.Muted,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 12)
        };
        ToolTip.SetTip(_subfoldersCheck, "Search every subfolder underneath the chosen folder too, not just the top level.");
        stack.Children.Add(_subfoldersCheck);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var btnLoad = PanelLoaderUi.CardButton("Load", true);
        btnLoad.Margin = new Thickness(0, 0, 8, 0);
        // IsDefault makes Enter trigger Load, and IsCancel on the Cancel button makes Escape
        // trigger Cancel.
        btnLoad.IsDefault = true;
        ToolTip.SetTip(btnLoad, "Scan now and load every match into the new panel.");
        btnLoad.Click += (_, _) => TryAccept();
        var btnCancel = PanelLoaderUi.CardButton("Cancel", false);
        btnCancel.IsCancel = true;
        btnCancel.Click += (_, _) => Close(false);
        footer.Children.Add(btnLoad);
        footer.Children.Add(btnCancel);
        stack.Children.Add(footer);

        // The handler is attached after SelectedIndex was already set to 0, so that initial
        // selection does not run it. The pattern box therefore starts empty and the name starts as
        // "Loaded Files".
        _presetCombo.SelectionChanged += (_, _) =>
        {
            var idx = _presetCombo.SelectedIndex;
            if (idx < 0 || idx >= Presets.Length) return;
            // Index 0 keeps whatever pattern the user typed. Any other index overwrites it with
            // that preset's pattern.
            if (idx != 0) _patternBox.Text = Presets[idx].Pattern;
            var currentName = _nameBox.Text ?? "";
            // The name is replaced only when it is blank or still equals some preset's name. A
            // name the user typed that matches no preset survives later preset changes. A name
            // that was filled in from a preset follows the next preset chosen.
            if (string.IsNullOrWhiteSpace(currentName) ||
                Presets.Any(p => p.Name == currentName))
            {
                // A preset named "Custom" maps back to the default name instead of using "Custom"
                // as the panel name.
                _nameBox.Text = Presets[idx].Name == "Custom" ? "Loaded Files" : Presets[idx].Name;
            }
        };

        var border = new Border
        {
            Background = PanelLoaderUi.CardBackground,
            CornerRadius = new CornerRadius(10),
            BorderBrush = PanelLoaderUi.CardBorder,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(18),
            Child = stack
        };
        border.PointerPressed += (_, e) =>
        {
            // e.Source is the element that raised the press. Presses on buttons, text boxes and
            // the combo box are left to those controls, so they are not turned into a window drag.
            if (e.Source is Button or TextBox or ComboBox) return;
            if (e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
            {
                // Any exception from starting the drag is discarded, so a failed drag start does
                // not leave the handler.
                try { BeginMoveDrag(e); }
                catch (Exception) { }
            }
        };

        Content = border;
        // Focus is set on Opened, once the window exists, so typing goes straight into the pattern
        // box.
        Opened += (_, _) => _patternBox.Focus();

        void AddLabel(string text, string tooltip)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = PanelLoaderUi.Muted,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2)
            };
            ToolTip.SetTip(tb, tooltip);
            stack.Children.Add(tb);
        }
    }

    /// <summary>
    /// This is async void because it runs from the Load Click lambda and awaits message boxes. Each
    /// failed check shows a message and returns, which leaves the window open and the Result
    /// properties unchanged. The checks run in order: folder, then pattern, then regex syntax.
    /// </summary>
    private async void TryAccept()
    {
        var root = (_rootBox.Text ?? "").Trim();
        var pattern = (_patternBox.Text ?? "").Trim();
        var name = (_nameBox.Text ?? "").Trim();

        // A blank or nonexistent folder is rejected before the pattern is looked at.
        if (root.Length == 0 || !Directory.Exists(root))
        {
            await PanelLoaderUi.ShowMessageAsync(
                this, "Folder Not Found",
                $"The \"Folder to search\" field is set to:\n\n\"{root}\"\n\nbut that folder doesn't exist. Use the Browse... button to pick a real folder, or check you didn't type the panel name into this field by mistake.");
            return;
        }
        if (pattern.Length == 0)
        {
            await PanelLoaderUi.ShowMessageAsync(this, "Missing Info",
                "Enter a wildcard pattern or a regex to search for.");
            return;
        }
        if (_regexCheck.IsChecked == true)
        {
            try
            {
                // The Regex is built only to test the syntax and is then discarded. Whatever
                // exception it throws has its message shown.
                _ = new Regex(pattern);
            }
            catch (Exception ex)
            {
                await PanelLoaderUi.ShowMessageAsync(this, "Invalid Regex", $"That regex isn't valid:\n{ex.Message}");
                return;
            }
        }
        // A blank name falls back to "Loaded Files" instead of being rejected.
        if (name.Length == 0) name = "Loaded Files";

        ResultRootFolder = root;
        ResultPattern = pattern;
        // The regex flag is read from the checkbox again here, using the same true-only test as
        // the validation above.
        ResultUseRegex = _regexCheck.IsChecked == true;
        ResultIncludeSubfolders = _subfoldersCheck.IsChecked == true;
        ResultPanelName = name;
        // Close(true) hands true back as the dialog result, which tells the caller the Result
        // properties are filled in.
        Close(true);
    }
}
