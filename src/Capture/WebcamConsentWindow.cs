/*
 * Asks the user to allow or deny webcam use in a borderless, always-on-top dialog and reports the
 * answer as a bool. The constructor builds the visuals and wires Allow, Deny and the Escape key to
 * set _allowed before closing; AskAsync waits for the window to close and then reads that field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System.Threading.Tasks;
using Avalonia.Layout;

namespace ZaldeDor.Capture
{
    internal sealed class WebcamConsentWindow : Window
    {
        /// <summary>
        /// Stays false unless Allow is clicked, so any close that doesn't go through the Allow
        /// handler reports a denial.
        /// </summary>
        private bool _allowed;

        private WebcamConsentWindow(string title, string body)
        {
            // No system frame and a transparent background: the rounded Border below draws the
            // whole visible window, and its 12-unit margin leaves room for the drop shadow.
            WindowDecorations = WindowDecorations.None;
            Background        = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            ShowInTaskbar     = false;
            Topmost           = true;
            CanResize         = false;
            // Width is fixed and height follows content, so a long body wraps at the fixed width
            // and makes the dialog taller.
            SizeToContent     = SizeToContent.Height;
            Width             = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Title = title;

            var bodyBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text       = title,
                FontWeight = FontWeight.Bold,
                FontSize   = 14,
                Foreground = Brushes.White,
                Margin     = new Avalonia.Thickness(0, 0, 0, 10),
            });

            panel.Children.Add(new TextBlock
            {
                Text        = body,
                Foreground  = bodyBrush,
                FontSize    = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin      = new Avalonia.Thickness(0, 0, 0, 14),
            });

            var btnRow = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var allowBtn = new Button
            {
                Content    = "Allow",
                Padding    = new Avalonia.Thickness(24, 7),
                Margin     = new Avalonia.Thickness(0, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7)),
                Foreground = Brushes.White,
                BorderThickness = new Avalonia.Thickness(0),
                Cursor     = new Cursor(StandardCursorType.Hand),
            };
            allowBtn.Click += (_, _) => { _allowed = true;  Close(); };
            var denyBtn  = new Button
            {
                Content    = "Deny",
                Padding    = new Avalonia.Thickness(24, 7),
                Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x40)),
                Foreground = Brushes.White,
                BorderThickness = new Avalonia.Thickness(0),
                Cursor     = new Cursor(StandardCursorType.Hand),
            };
            denyBtn.Click += (_, _) => { _allowed = false; Close(); };
            btnRow.Children.Add(allowBtn);
            btnRow.Children.Add(denyBtn);
            panel.Children.Add(btnRow);

            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x2E)),
                CornerRadius    = new CornerRadius(10),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x3D, 0x3D, 0x5C)),
                BorderThickness = new Avalonia.Thickness(1.5),
                Padding         = new Avalonia.Thickness(18),
                Margin          = new Avalonia.Thickness(12),
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetX = 0, OffsetY = 4,
                    Blur    = 24,
                    Color   = Color.FromArgb(0xB2, 0, 0, 0),
                }),
                Child = panel
            };

            Content = border;

            KeyDown += (_, e) =>
            {
                // Escape is treated the same as Deny.
                if (e.Key == Key.Escape) { _allowed = false; Close(); }
            };
        }

        /// <summary>Show the dialog and wait for the user's choice.</summary>
        public static async Task<bool> AskAsync(string title, string body, Window owner)
        {
            // The constructor is private, so this is the only way to create the dialog.
            var dlg = new WebcamConsentWindow(title, body);
            if (owner != null)
                await dlg.ShowDialog(owner);
            else
            {
                // With no owner, the window is shown modelessly and a TaskCompletionSource
                // completed from the Closed event gives the same wait-until-closed behaviour as
                // ShowDialog; TrySetResult tolerates the event firing again.
                var tcs = new TaskCompletionSource();
                dlg.Closed += (_, _) => tcs.TrySetResult();
                dlg.Show();
                await tcs.Task;
            }
            // Read after the window has closed, when the button or key handler has already set the
            // final value.
            return dlg._allowed;
        }
    }
}
