using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Tools;

namespace ZaldeDor.Net;

/// <summary>
/// The app-wide modal helper: message, confirm and text-entry windows in the tools' dark chrome,
/// and the one place any code-built dialog is shown from. Callers need no owner window.
/// </summary>
public static class NetworkDialogs
{
    public static Task MessageAsync(string title, string text)
    {
        var ok = ToolUi.Button("OK");
        ok.IsDefault = ok.IsCancel = true;
        var win = Card(title, text, null, ok);
        ok.Click += (_, _) => win.Close();
        return ShowAsync(win, ok);
    }

    /// <summary>True only when Yes is clicked; No, Esc or closing the window is false.</summary>
    public static async Task<bool> ConfirmAsync(string title, string text)
    {
        bool result = false;
        var yes = ToolUi.Button("Yes");
        var no = ToolUi.Button("No");
        yes.IsDefault = true;
        no.IsCancel = true;
        var win = Card(title, text, null, no, yes);
        yes.Click += (_, _) => { result = true; win.Close(); };
        no.Click += (_, _) => win.Close();
        await ShowAsync(win, yes);
        return result;
    }

    /// <summary>The entered text (possibly empty) on OK; null when cancelled or closed.</summary>
    public static async Task<string?> TextEntryAsync(string title, string prompt, string initial = "")
    {
        string? result = null;
        var box = ToolUi.Input(13);
        box.Text = initial;
        var ok = ToolUi.Button("OK");
        var cancel = ToolUi.Button("Cancel");
        ok.IsDefault = true;
        cancel.IsCancel = true;
        var win = Card(title, prompt, box, cancel, ok);
        ok.Click += (_, _) => { result = box.Text ?? ""; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        await ShowAsync(win, box);
        return result;
    }

    /// <summary>
    /// Shows a built dialog and completes when it closes: modal over the main window while that is
    /// on screen, otherwise on its own. A text box given as focus has its text selected.
    /// </summary>
    public static Task ShowAsync(Window win, Control? focus = null)
    {
        win.Opened += (_, _) =>
        {
            if (focus is TextBox tb) { tb.Focus(); tb.SelectAll(); }
            else focus?.Focus();
        };
        // ShowDialog needs a visible owner; a hidden main window (the floater asleep, or none yet
        // during start-up) would leave the dialog unowned and the task never finishing.
        var main = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (main is { IsVisible: true })
            return win.ShowDialog(main);
        var tcs = new TaskCompletionSource();
        win.Closed += (_, _) => tcs.TrySetResult();
        win.Show();
        return tcs.Task;
    }

    private static Window Card(string title, string text, Control? extra, params Button[] buttons)
    {
        var stack = new StackPanel { Margin = new Thickness(18, 16), Spacing = 12 };
        stack.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = ToolUi.RowText });
        if (extra != null) stack.Children.Add(extra);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        foreach (var b in buttons) { b.MinWidth = 72; b.HorizontalContentAlignment = HorizontalAlignment.Center; row.Children.Add(b); }
        stack.Children.Add(row);
        var win = new Window
        {
            Content = stack,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            // The floater's surface is always on top, so a dialog must be too or it opens behind it.
            Topmost = true,
            ShowInTaskbar = false,
        };
        ToolUi.Dress(win, title, 420);
        return win;
    }
}
