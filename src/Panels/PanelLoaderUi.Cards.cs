using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

namespace ZaldeDor.Panels;

/// <summary>
/// The dark "card" dialogs the Panel Loader shares with the tools, capture and layout windows:
/// brushes, buttons, a borderless card window, a folder picker, a message and a confirm.
/// </summary>
public static partial class PanelLoaderUi
{
    public static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(0x8F, 0xA6, 0xBC));
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(0xB8, 0xC4, 0xD2));
    public static readonly IBrush CardBackground = new SolidColorBrush(Color.FromArgb(0xF4, 0x16, 0x1E, 0x2A));
    public static readonly IBrush CardBorder = new SolidColorBrush(Color.FromRgb(0x3A, 0x5A, 0x80));
    private static readonly IBrush ButtonBg = new SolidColorBrush(Color.FromRgb(0x2A, 0x3A, 0x4E));
    private static readonly IBrush PrimaryBg = new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF));

    public static Button CardButton(string text, bool primary = false) => new()
    {
        Content = text,
        Foreground = Brushes.White,
        Background = primary ? PrimaryBg : ButtonBg,
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(14, 5),
        MinWidth = 72,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Cursor = new Cursor(StandardCursorType.Hand),
    };

    /// <summary>A borderless, always-on-top dark card around the content; not shown yet.</summary>
    public static Window MakeCard(string title, Control content, double width)
    {
        var card = new Border
        {
            Background = CardBackground,
            CornerRadius = new CornerRadius(10),
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(18),
            Child = content,
        };
        var win = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            // The floater's surface is always on top, so a card must be too or it opens behind it.
            Topmost = true,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            RequestedThemeVariant = ThemeVariant.Dark,
            Content = card,
        };
        // No title bar: the card's own margin drags the window.
        card.PointerPressed += (_, e) =>
        {
            if (e.Source == card && e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                try { win.BeginMoveDrag(e); } catch (Exception) { }
        };
        return win;
    }

    /// <summary>The chosen folder's local path, or null when the picker was dismissed.</summary>
    public static async Task<string?> PickFolderAsync(Window owner, string title, string? start)
    {
        try
        {
            var sp = owner.StorageProvider;
            var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
            if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
                options.SuggestedStartLocation = await sp.TryGetFolderFromPathAsync(start);
            var picked = await sp.OpenFolderPickerAsync(options);
            return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[panelloader] folder picker failed: " + ex.Message);
            return null;
        }
    }

    public static Task ShowMessageAsync(Window owner, string title, string text)
    {
        var ok = CardButton("OK", true);
        ok.IsDefault = ok.IsCancel = true;
        var win = MakeCard(title, Body(title, text, ok), 400);
        ok.Click += (_, _) => win.Close();
        return ShowAsync(owner, win, ok);
    }

    /// <summary>True only when Yes is clicked; No, Esc or closing the card is false.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string text)
    {
        bool result = false;
        var yes = CardButton("Yes", true);
        var no = CardButton("No");
        yes.IsDefault = true;
        no.IsCancel = true;
        var win = MakeCard(title, Body(title, text, no, yes), 400);
        yes.Click += (_, _) => { result = true; win.Close(); };
        no.Click += (_, _) => win.Close();
        await ShowAsync(owner, win, yes);
        return result;
    }

    private static Control Body(string title, string text, params Button[] buttons)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new SelectableTextBlock { Text = text, Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        row.Children.AddRange(buttons);
        stack.Children.Add(row);
        return stack;
    }

    // Modal over its owner while that is on screen; on its own otherwise, since a dialog over a
    // hidden owner would never finish.
    private static Task ShowAsync(Window owner, Window win, Control? focus)
    {
        if (focus != null) win.Opened += (_, _) => focus.Focus();
        if (owner.IsVisible) return win.ShowDialog(owner);
        var done = new TaskCompletionSource();
        win.Closed += (_, _) => done.TrySetResult();
        win.Show();
        return done.Task;
    }
}
