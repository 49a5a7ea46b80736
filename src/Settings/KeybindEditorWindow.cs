using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ZaldeDor.Bindings;

namespace ZaldeDor.Settings;

/// <summary>
/// The Keybind Editor: extra keyboard or mouse triggers for any CymeRex action, kept in
/// <see cref="AppSettings.CustomSummonShortcuts"/>. Each shortcut is recorded with
/// <see cref="RecordShortcutWindow"/>, which warns about conflicts; every change is saved at once
/// and announced, so <see cref="GlobalShortcuts"/> re-grabs.
/// </summary>
public sealed class KeybindEditorWindow : Window
{
    /// <summary>
    /// Refers to the one open editor; Closed clears it, so the next ShowSingle builds a fresh
    /// window.
    /// </summary>
    private static KeybindEditorWindow? _open;

    private readonly AppSettings _s = AppSettings.Current;
    private readonly StackPanel _rows = new() { Spacing = 6 };
    private readonly ComboBox _newAction = new() { Width = 260 };
    private readonly TextBlock _status = new() { Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private List<CymeRexActions.ActionInfo> _actions = [];

    /// <summary>Only one editor is open at a time; a second call brings it forward.</summary>
    public static void ShowSingle(Window owner)
    {
        if (_open != null)
        {
            _open.Activate();
            return;
        }
        _open = new KeybindEditorWindow();
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    private KeybindEditorWindow()
    {
        Title = "CymeRex - Keybind Editor";
        Width = 680;
        Height = 460;
        MinWidth = 520;
        MinHeight = 300;
        RequestedThemeVariant = ThemeVariant.Dark;
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x10, 0x16));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var add = new Button { Content = "+ Add Shortcut...", Margin = new Thickness(8, 0, 0, 0) };
        add.Click += async (_, _) => await RecordAsync(null);
        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Children = { _newAction, add } };
        var bottom = new StackPanel { Children = { addRow, _status } };
        var top = new TextBlock
        {
            Text = "Give any CymeRex action your own keyboard combo, mouse button, wheel turn or button chord. They work system-wide while CymeRex runs.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        Content = new DockPanel
        {
            Margin = new Thickness(14),
            Children = { top, bottom, new ScrollViewer { Content = _rows } },
        };
        Refresh();
    }

    /// <summary>
    /// The ??= stores the new empty list in the settings, so shortcuts added to it are saved.
    /// </summary>
    private List<CustomShortcut> Shortcuts => _s.CustomSummonShortcuts ??= new();

    private void Refresh()
    {
        // The actions this desktop can run; a saved one that is not among them shows as a placeholder.
        _actions = CymeRexActions.All.ToList();
        _newAction.ItemsSource = _actions.Select(a => a.DisplayName).ToList();
        if (_newAction.SelectedIndex < 0) _newAction.SelectedIndex = 0;
        _rows.Children.Clear();
        var problems = GlobalShortcuts.Problems;
        foreach (var sc in Shortcuts.ToList())
        {
            var action = new ComboBox
            {
                Width = 240,
                ItemsSource = _actions.Select(a => a.DisplayName).ToList(),
                SelectedIndex = _actions.FindIndex(a => a.Id == sc.Action),
                PlaceholderText = CymeRexActions.DisplayNameFor(sc.Action) + " (not available here)",
            };
            action.SelectionChanged += (_, _) =>
            {
                // SelectedIndex becomes -1 when the selection is cleared; that is ignored rather
                // than saved.
                if (action.SelectedIndex >= 0) SetAction(sc, _actions[action.SelectedIndex].Id);
            };
            var text = new TextBlock
            {
                Text = sc + (problems.TryGetValue(sc.Id, out var why) ? "   ⚠ " + why : ""),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0),
            };
            var change = new Button { Content = "Change...", Margin = new Thickness(0, 0, 4, 0) };
            change.Click += async (_, _) => await RecordAsync(sc);
            var remove = new Button { Content = "Remove" };
            remove.Click += (_, _) =>
            {
                Shortcuts.Remove(sc);
                Save("Removed " + sc + ".");
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            Grid.SetColumn(text, 1);
            Grid.SetColumn(change, 2);
            Grid.SetColumn(remove, 3);
            row.Children.Add(action);
            row.Children.Add(text);
            row.Children.Add(change);
            row.Children.Add(remove);
            _rows.Children.Add(row);
        }
        if (Shortcuts.Count == 0)
            _rows.Children.Add(new TextBlock { Text = "No shortcuts yet: pick an action below and click Add Shortcut.", Foreground = Brushes.Gray });
    }

    /// <summary>Records a new shortcut for the action picked below, or a new combo for <paramref name="old"/>.</summary>
    private async Task RecordAsync(CustomShortcut? old)
    {
        // Falls back to VizCymeRex when no action is picked in the box below.
        string actionId = old?.Action ?? (_newAction.SelectedIndex >= 0 ? _actions[_newAction.SelectedIndex].Id : CymeRexActions.VizCymeRex);
        // Passing the old Id keeps the shortcut being changed from conflicting with itself; a new
        // one passes "".
        var sc = await RecordShortcutWindow.RecordAsync(this, new KeybindConflicts(_s), old?.Id ?? "");
        if (sc == null) return;
        sc.Action = actionId;
        if (old != null)
        {
            // Keeping the Id and Name makes the edit replace the binding in place instead of
            // adding a new one.
            sc.Id = old.Id;
            sc.Name = old.Name;
        }
        // Checked after the action is set, because the check reads the whole shortcut, not just
        // its combo.
        if (Refused(sc)) return;
        // IndexOf gives -1 if the old shortcut was removed while recording, and the new one is
        // then appended.
        if (old != null && Shortcuts.IndexOf(old) is var i && i >= 0) Shortcuts[i] = sc;
        else Shortcuts.Add(sc);
        Save($"{sc} now runs {CymeRexActions.DisplayNameFor(sc.Action)}.");
    }

    private void SetAction(CustomShortcut sc, string actionId)
    {
        if (sc.Action == actionId) return;
        var was = sc.Action;
        sc.Action = actionId;
        if (Refused(sc))
        {
            // Restores the previous action, and Refresh puts that row's box back on it.
            sc.Action = was;
            Refresh();
            return;
        }
        Save($"{sc} now runs {CymeRexActions.DisplayNameFor(actionId)}.");
    }

    /// <summary>A plain Left, Middle or Right click would open or close CymeRex on every ordinary click.</summary>
    private bool Refused(CustomShortcut sc)
    {
        if (!sc.InvolvesForbiddenClick()) return false;
        _status.Text = $"{sc} cannot open or close CymeRex: it is an ordinary click. Use a side button, the wheel, or keys.";
        return true;
    }

    private void Save(string done)
    {
        var r = _s.Save();
        // Announced even when the save failed, so the change still takes effect in memory; the
        // status line then shows the error.
        AppSettings.NotifyChanged(nameof(AppSettings.CustomSummonShortcuts));
        _status.Text = r.Ok ? done : r.Message;
        // Posted behind the re-grab the announcement queued, so the rows show its problems.
        Dispatcher.UIThread.Post(Refresh);
    }
}
