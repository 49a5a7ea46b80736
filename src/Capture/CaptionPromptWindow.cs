/*
 * Builds a borderless dialog that asks for a caption for a capture file that has just been saved.
 * The constructor builds a card with the file name, a caption box, an optional contrast-enhance
 * row and a more-options link. Return, Escape and the link all go through Done, which stores the
 * outcome in _result and closes the window with it. ShowPromptAsync returns that boolean whether
 * the window is shown modally or not, and callers then read Caption and OpenMoreOptions. The
 * enhance button rewrites the saved file in place on a worker thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace ZaldeDor.Capture;

/// <summary>
/// Borderless caption prompt shown right after a screenshot/clip is saved.
/// Enter saves with the caption, Esc skips; the text box is focused on open.
/// </summary>
public sealed class CaptionPromptWindow : Window
{
    private readonly TextBox _captionBox;
    private readonly Button _enhanceBtn;
    private readonly TextBlock _enhanceStatus;
    private readonly string _filePath;
    /// <summary>
    /// Mirrors the value given to Close so the non-modal path in ShowPromptAsync can report it from
    /// Closed; it stays false when the window is closed by any other means.
    /// </summary>
    private bool _result;

    /// <summary>The caption entered. Empty when skipped.</summary>
    public string Caption { get; private set; } = "";

    /// <summary>
    /// True when the user asked for more options on the capture
    /// ("More options…").
    /// </summary>
    public bool OpenMoreOptions { get; private set; }

    public CaptionPromptWindow(string filePath)
    {
        _filePath = filePath;

        var baseName = System.IO.Path.GetFileName(filePath);

        Title = "Caption";
        OverlayKit.MakeBorderless(this);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = 376;

        // Card
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 46)),
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(61, 61, 92)),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(18),
            Margin = new Thickness(8),
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0,
                OffsetY = 4,
                Blur = 24,
                Color = Color.FromArgb(0xB2, 0, 0, 0)
            })
        };

        var dim = new SolidColorBrush(Color.FromRgb(200, 200, 200));
        var accent = new SolidColorBrush(Color.FromRgb(66, 165, 245));

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Saved",
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Filename label
        stack.Children.Add(new TextBlock
        {
            Text = baseName,
            FontSize = 11,
            Foreground = dim,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });

        // Caption text box
        _captionBox = new TextBox { FontSize = 13, Margin = new Thickness(0, 0, 0, 4) };
        // Tunnel routing lets this handler see the key before the TextBox handles it itself, and
        // setting Handled stops Return and Escape from going further.
        _captionBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Surrounding whitespace is removed and null text becomes empty, so a caption of
                // only spaces ends up as "".
                Caption = _captionBox.Text?.Trim() ?? "";
                Done(true);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Skipping leaves Caption at its initial empty string, because Caption is only
                // assigned just before Done closes the window.
                Done(false);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        stack.Children.Add(_captionBox);

        // Hint
        stack.Children.Add(new TextBlock
        {
            Text = "Enter to save with caption · Esc to skip",
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
            Margin = new Thickness(0, 2, 0, 10)
        });

        // Enhance action — makes the SAVED screenshot's text readable.
        // Never auto-triggered; mutates the file after save.
        var enhanceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        _enhanceBtn = LinkButton("Enhance contrast", accent);
        _enhanceStatus = new TextBlock
        {
            FontSize = 10,
            Foreground = dim,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _enhanceBtn.Click += EnhanceBtn_Click;
        enhanceRow.Children.Add(_enhanceBtn);
        enhanceRow.Children.Add(_enhanceStatus);

        // Enhance controls only when the image is actually drawable
        enhanceRow.IsVisible = WatermarkHelper.IsDrawable(filePath);
        stack.Children.Add(enhanceRow);

        // More options link
        var moreBtn = LinkButton(ShareCaptureWindow.MoreOptionsLabel(), accent);
        moreBtn.HorizontalAlignment = HorizontalAlignment.Left;
        moreBtn.Click += (_, _) =>
        {
            // The typed caption is also kept here, so text entered before choosing more options is
            // not lost; the result is true.
            Caption = _captionBox.Text?.Trim() ?? "";
            OpenMoreOptions = true;
            Done(true);
        };
        stack.Children.Add(moreBtn);

        border.Child = stack;
        Content = border;

        // Focus the text box once visible
        Opened += (_, _) =>
        {
            // Activate runs before Focus so the window holds keyboard focus and typing goes
            // straight into the caption box.
            Activate();
            _captionBox.Focus();
        };
    }

    /// <summary>
    /// Removes the background, border, padding and minimum height so a Button draws as plain
    /// coloured link text.
    /// </summary>
    private static Button LinkButton(string text, IBrush fg) => new()
    {
        Content = text,
        Background = Brushes.Transparent,
        Foreground = fg,
        BorderThickness = new Thickness(0),
        Cursor = new Cursor(StandardCursorType.Hand),
        Padding = new Thickness(0),
        MinHeight = 0,
        FontSize = 10
    };

    private void Done(bool ok)
    {
        _result = ok;
        Close(ok);
    }

    public async Task<bool> ShowPromptAsync(Window owner)
    {
        try
        {
            // A modal dialog is used only when the owner is visible; a hidden owner, or an
            // InvalidOperationException from ShowDialog, falls through to a plain Show below.
            if (owner.IsVisible)
                return await ShowDialog<bool>(owner);
        }
        catch (System.InvalidOperationException) { }

        // In the fallback path the task completes from Closed with _result, so Enter gives true
        // and Escape gives false.
        var tcs = new TaskCompletionSource<bool>();
        Closed += (_, _) => tcs.TrySetResult(_result);
        Show();
        return await tcs.Task;
    }

    /// <summary>
    /// Enhance contrast on the SAVED file, in place (user-initiated via the
    /// button — never auto-triggered). Visible feedback; the button is
    /// re-enabled only when the enhancement fails.
    /// </summary>
    private async void EnhanceBtn_Click(object? sender, RoutedEventArgs e)
    {
        // The button stays disabled after a success, so a file that was already enhanced is not
        // processed again from this window.
        _enhanceBtn.IsEnabled = false;
        _enhanceStatus.Text = "Enhancing…";
        try
        {
            // Task.Run keeps the file work off the UI thread, and the await resumes on the UI
            // context, so the status text can be set directly afterwards.
            await Task.Run(() => ContrastEnhancer.EnhanceFileForReadability(_filePath));
            _enhanceStatus.Text = "Enhanced ✓";
        }
        catch (System.Exception ex)
        {
            _enhanceStatus.Text = "Failed: " + ex.Message;
            _enhanceBtn.IsEnabled = true; // retry allowed
        }
    }
}
