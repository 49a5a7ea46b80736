using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace ZaldeDor.Panels;

/// <summary>
/// The small dialog kit the Widgets and OBS panels share: a one-box text entry (with room for
/// extra controls under the box) shown over the panel's window.
/// </summary>
internal static class PanelDialogs
{
    private static Window MakeDialog(string title, Control content) => new()
    {
        Title = title,
        Content = content,
        SizeToContent = SizeToContent.WidthAndHeight,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        CanResize = false,
        Topmost = true,
        ShowInTaskbar = false
    };

    public static (Window win, Button ok) TextEntryDialog(string title, string label, TextBox box, string okText, Control? extra = null)
    {
        var content = new Grid
        {
            Margin = new Thickness(12),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        var prompt = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(prompt, 0);
        content.Children.Add(prompt);
        Grid.SetRow(box, 1);
        content.Children.Add(box);
        if (extra != null)
        {
            Grid.SetRow(extra, 2);
            content.Children.Add(extra);
        }
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var ok = new Button { Content = okText, Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 0), IsDefault = true, Cursor = new Cursor(StandardCursorType.Hand) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(10, 3), IsCancel = true, Cursor = new Cursor(StandardCursorType.Hand) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        Grid.SetRow(buttons, 3);
        content.Children.Add(buttons);

        var win = MakeDialog(title, content);
        cancel.Click += (_, _) => win.Close();
        return (win, ok);
    }

    public static Task ShowDialog(Control panel, Window win, Control focus)
    {
        win.Opened += (_, _) =>
        {
            // Text boxes get their contents selected, so typing replaces the current value.
            if (focus is TextBox tb) { tb.Focus(); tb.SelectAll(); }
            else focus?.Focus();
        };
        // The dialog is modal over the panel's window when there is one. Otherwise it is shown
        // modeless, and the task completes when it closes.
        if (TopLevel.GetTopLevel(panel) is Window owner)
            return win.ShowDialog(owner);
        var tcs = new TaskCompletionSource();
        win.Closed += (_, _) => tcs.TrySetResult();
        win.Show();
        return tcs.Task;
    }
}
