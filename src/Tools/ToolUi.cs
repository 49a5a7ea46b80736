/*
 * Holds the shared brushes, a monospace font stack and factory helpers that tool windows call to
 * build styled windows, text boxes, buttons and section headers, plus clipboard read and write
 * helpers. Each brush is created once, and the same instance is assigned to every control that
 * uses it. The clipboard helpers find the top level from any visual they are given and report
 * failure through their return value instead of throwing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZaldeDor.Tools;

/// <summary>Shared palette/styling for the utility tool windows so they match
/// each other rather than default Avalonia chrome.</summary>
internal static class ToolUi
{
    public static readonly IBrush WindowBg = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x2E));
    public static readonly IBrush InputBg = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x22));
    public static readonly IBrush InputBgDeep = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x18));
    public static readonly IBrush InputBorder = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x66));
    public static readonly IBrush InputBorderDeep = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x50));
    public static readonly IBrush ButtonBg = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x40));
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0xAA));
    public static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xCC));
    public static readonly IBrush Header = new SolidColorBrush(Color.FromRgb(0x8E, 0xCA, 0xE6));
    public static readonly IBrush Good = new SolidColorBrush(Color.FromRgb(0x8C, 0xE3, 0x9A));
    public static readonly IBrush Warn = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F));
    public static readonly IBrush Error = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
    public static readonly IBrush RowText = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xDD));
    /// <summary>
    /// Card and Hover are built with FromArgb and a low alpha byte, so they tint whatever is drawn
    /// beneath them instead of painting an opaque fill.
    /// </summary>
    public static readonly IBrush Card = new SolidColorBrush(Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF));
    public static readonly IBrush Hover = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));

    /// <summary>Monospace stack for hash/checksum/code displays.</summary>
    public static readonly FontFamily Mono = new("DejaVu Sans Mono, Liberation Mono, Ubuntu Mono, monospace");

    /// <summary>Apply the shared dark/blue chrome to a tool window.</summary>
    public static void Dress(Window w, string title, double width)
    {
        w.Title = title;
        w.Width = width;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Background = WindowBg;
        w.Foreground = Brushes.White;
        // The explicit brushes above reach only these window properties; requesting the Dark
        // variant also sets the theme variant that descendant controls' default templates resolve
        // against.
        w.RequestedThemeVariant = ThemeVariant.Dark;
    }

    /// <summary>
    /// When deep is set, the InputBgDeep/InputBorderDeep pair is used instead of
    /// InputBg/InputBorder. multiline only sets AcceptsReturn, so Enter inserts a newline, but
    /// wrapping and height are left to the caller.
    /// </summary>
    public static TextBox Input(double fontSize = 12, bool deep = false, bool multiline = false)
    {
        return new TextBox
        {
            FontSize = fontSize,
            AcceptsReturn = multiline,
            Background = deep ? InputBgDeep : InputBg,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderBrush = deep ? InputBorderDeep : InputBorder,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
        };
    }

    public static Button Button(string text, string? tip = null, double fontSize = 12)
    {
        var b = new Button
        {
            Content = text,
            FontSize = fontSize,
            Padding = new Thickness(10, 4, 10, 4),
            Background = ButtonBg,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // A tooltip is attached only when tip text is supplied; a null tip leaves the button
        // without one.
        if (tip != null) ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Cyan bold section header.</summary>
    public static TextBlock SectionHeader(string text, Thickness margin) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        FontSize = 13,
        Foreground = Header,
        Margin = margin,
    };

    /// <summary>Copy text to the system clipboard. The clipboard API requires a
    /// top-level / visual, so pass the control the action came from (or its
    /// owning window). Best-effort: swallows platform failures.</summary>
    public static async Task<bool> CopyAsync(Visual from, string text)
    {
        try
        {
            // If no top level or clipboard can be found from the given visual, the method returns
            // false rather than throwing.
            var cb = TopLevel.GetTopLevel(from)?.Clipboard;
            if (cb is null) return false;
            await cb.SetTextAsync(text);
            return true;
        }
        catch (Exception e)
        {
            // Platform failures are written to the console and reported as false, so callers can
            // show a status without handling exceptions themselves.
            Console.WriteLine($"[tools] clipboard write failed: {e.Message}");
            return false;
        }
    }

    /// <summary>Read plain text from the system clipboard, or "" if unavailable.</summary>
    public static async Task<string> ReadClipboardAsync(Visual from)
    {
        try
        {
            var cb = TopLevel.GetTopLevel(from)?.Clipboard;
            if (cb is null) return "";
            // A null result becomes "", and the catch below also yields "", so callers cannot tell
            // an empty clipboard from an unavailable one.
            return await cb.TryGetTextAsync() ?? "";
        }
        catch { return ""; }
    }
}
