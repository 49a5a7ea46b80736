/*
 * Builds a fixed-width, auto-height, topmost window in code and, when it opens, chooses its texts
 * by asking LicenseManager, in order, whether this machine is licensed, still in its demo, or in a
 * post-expiry preview window, falling back to free-version wording. The Activate and Deactivate
 * buttons call LicenseManager asynchronously. Each wraps its await in SetBusy, reports the
 * server's answer through ShowStatus, then rewrites button, subtitle and banner texts to the new
 * state. IsActivated links the handlers: once it is true, the Activate button only closes the
 * window.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZaldeDor.Net;

namespace ZaldeDor.Licensing;

/// <summary>
/// Activation dialog. Shows the current licence, demo or preview state and
/// lets the user activate a licence key or deactivate this machine.
/// </summary>
public sealed class LicenseDialog : Window
{
    /// <summary>True once a licence has been activated in this dialog.</summary>
    public bool IsActivated { get; private set; }

    /// <summary>
    /// Populate, ActivateAsync and DeactivateAsync rewrite this text so it always describes the
    /// current licence state.
    /// </summary>
    private readonly TextBlock _subtitle;

    /// <summary>
    /// Hidden until Populate finds demo or preview time left, and hidden again after a successful
    /// activation.
    /// </summary>
    private readonly Border _trialBanner;
    private readonly TextBlock _trialText;

    private readonly TextBox _keyBox;
    private readonly Border _statusBorder;
    private readonly TextBlock _statusText;
    private readonly Button _activate;
    private readonly Button _deactivate;
    private readonly Button _cancel;

    public LicenseDialog()
    {
        _subtitle = new TextBlock
        {
            Text = "Enter your license key to unlock the full version.",
            FontSize = 13,
            Foreground = Brush.Parse("#555555"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 20),
        };

        _trialBanner = new Border
        {
            Background = Brush.Parse("#EFF6FF"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 16),
            IsVisible = false,
        };
        _trialText = new TextBlock
        {
            Foreground = Brush.Parse("#1E40AF"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };

        // Keys are capped at 30 characters, so the 27-character pattern in the watermark fits with
        // a little room to spare.
        _keyBox = new TextBox
        {
            FontSize = 14,
            FontFamily = new FontFamily("monospace"),
            Padding = new Thickness(10, 8),
            MaxLength = 30,
            Margin = new Thickness(0, 0, 0, 6),
            Watermark = "CYMEREX-XXXX-XXXX-XXXX-XXXX",
        };

        // Stays hidden until ShowStatus first fills in its text and colours.
        _statusBorder = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 0, 0, 16),
            IsVisible = false,
            BorderThickness = new Thickness(1),
        };
        _statusText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };

        _activate = new Button
        {
            Content = "Activate License",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(18, 8),
            FontSize = 13,
            Background = Brush.Parse("#2563EB"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 0, 12),
        };

        // Made visible only when a licence is active, either by Populate or after a successful
        // activation.
        _deactivate = new Button
        {
            Content = "Deactivate this machine (free up a seat)",
            IsVisible = false,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brush.Parse("#2563EB"),
            FontSize = 12,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 4),
        };

        // This button always just closes the window. Its label changes with the state, reading
        // Continue Demo, Continue Preview, Close or the free-version text.
        _cancel = new Button
        {
            Content = "Continue Demo",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brush.Parse("#2563EB"),
            FontSize = 12,
            Padding = new Thickness(0),
        };

        Title = "CymeRex — Activate License";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        Background = Brushes.White;

        var panel = new StackPanel { Margin = new Thickness(32, 28) };
        panel.Children.Add(new TextBlock
        {
            Text = "Activate CymeRex",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.Black,
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(_subtitle);
        _trialBanner.Child = _trialText;
        panel.Children.Add(_trialBanner);
        panel.Children.Add(new TextBlock
        {
            Text = "License Key",
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = Brushes.Black,
            Margin = new Thickness(0, 0, 0, 5),
        });
        panel.Children.Add(_keyBox);
        panel.Children.Add(new TextBlock
        {
            Text = "Format: CYMEREX-XXXX-XXXX-XXXX-XXXX",
            FontSize = 11,
            Foreground = Brush.Parse("#9CA3AF"),
            Margin = new Thickness(0, 0, 0, 16),
        });
        _statusBorder.Child = _statusText;
        panel.Children.Add(_statusBorder);
        panel.Children.Add(_activate);
        panel.Children.Add(_deactivate);
        panel.Children.Add(_cancel);

        Content = panel;

        // The handlers are async lambdas, so the UI thread stays responsive while LicenseManager
        // waits on the server.
        _activate.Click += async (_, _) => await ActivateAsync();
        _deactivate.Click += async (_, _) => await DeactivateAsync();
        _cancel.Click += (_, _) => Close();

        // Upper-cases the key as it is typed. Setting Text raises TextChanged again, but the text
        // is then already upper case, so the check ends the loop. The caret index is saved and
        // restored so the cursor stays where the user was typing.
        _keyBox.TextChanged += (_, _) =>
        {
            var text = _keyBox.Text;
            if (text is not null && text != text.ToUpperInvariant())
            {
                int caret = _keyBox.CaretIndex;
                _keyBox.Text = text.ToUpperInvariant();
                _keyBox.CaretIndex = caret;
            }
        };

        // The licence state is read when the window opens, not in the constructor. Focus then goes
        // to the key box so the user can type at once.
        Opened += (_, _) =>
        {
            Populate();
            _keyBox.Focus();
        };
    }

    /// <summary>
    /// The checks run in priority order: licensed beats demo, and demo beats preview window. Each
    /// branch returns, so only one state's texts apply. If none match, the Activate label and
    /// banner keep their defaults and only the free-version subtitle and cancel text are set.
    /// </summary>
    private void Populate()
    {
        if (LicenseManager.IsLicensed())
        {
            ShowStatus("This machine is already activated.", success: true);
            _activate.Content = "Re-activate";
            _deactivate.IsVisible = true;
            _cancel.Content = "Close";
            _subtitle.Text = "Your license is active on this machine.";
            return;
        }

        if (LicenseManager.IsTrialActive())
        {
            _trialText.Text = $"You have {LicenseManager.FormatDaysHours(LicenseManager.TrialHoursRemaining())} remaining in your free demo.";
            _trialBanner.IsVisible = true;
            _cancel.Content = "Continue Demo";
            return;
        }

        if (LicenseManager.IsInPostExpiryPreviewWindow())
        {
            _trialText.Text = "Your demo has elapsed, but this is a new update — you get a one-time 7-day " +
                              "preview window to check out what's new " +
                              $"({LicenseManager.FormatDaysHours(LicenseManager.PreviewWindowHoursRemaining())} left) " +
                              "before deciding to buy.";
            _trialBanner.IsVisible = true;
            _subtitle.Text = "Enter your license key to unlock the full version, or keep exploring this update during your preview window.";
            _cancel.Content = "Continue Preview";
            return;
        }

        _subtitle.Text = "Your demo has elapsed. CymeRex keeps running on the free version. Enter a license key to unlock the full version." +
                         " All versions of CymeRex are supported for 3 years with free updates and support.";
        _cancel.Content = "Continue with the free version";
    }

    private async Task ActivateAsync()
    {
        // After a successful activation this button reads "Close", so a second click closes the
        // dialog instead of activating again.
        if (IsActivated) { Close(); return; }

        // A null Text counts as empty, and whitespace is trimmed first, so an input of "   " is
        // rejected here without a server call.
        string key = (_keyBox.Text ?? "").Trim();
        if (key.Length == 0)
        {
            ShowStatus("Please enter your license key.", success: false);
            return;
        }

        // While the await runs, the button and key box are disabled, so a second click cannot
        // start another activation. SetBusy(false) sets the label back to "Activate License", and
        // the success branch below then replaces it with "Close".
        SetBusy(true);
        var resp = await LicenseManager.ActivateAsync(key);
        SetBusy(false);

        if (resp.Success)
        {
            // While FeatureTier.IsForcedFreeForTesting is set, the success text warns that
            // free-tier behaviour continues even though activation succeeded.
            ShowStatus(FeatureTier.IsForcedFreeForTesting
                ? "🎉 Your license is activated — BUT the test file CymeRex_force_free.txt " +
                  "in your home folder is forcing free-tier behaviour. Delete that file and " +
                  "restart CymeRex to see the unlocked menus."
                : "🎉 Congratulations, and thank you for purchasing CymeRex! Your license is now unlocked.",
                success: true);
            IsActivated = true;
            _activate.Content = "Close";
            _deactivate.IsVisible = true;
            _cancel.IsVisible = false;
            _trialBanner.IsVisible = false;
            _subtitle.Text = "Your license is active on this machine.";
        }
        else
        {
            // On failure the server's message is shown unchanged and the dialog state stays as it
            // was, so the user can fix the key and retry.
            ShowStatus(resp.Message, success: false);
        }
    }

    private async Task DeactivateAsync()
    {
        // Confirmation comes first; declining returns before any network call or UI change.
        var confirmed = await NetworkDialogs.ConfirmAsync(
            "Deactivate CymeRex",
            "This will remove the license from this machine and free up one seat.\n\nContinue?");
        if (!confirmed) return;

        // SetBusy is shared with activation, so during deactivation the Activate button briefly
        // reads "Activating…" before returning to "Activate License".
        SetBusy(true);
        var resp = await LicenseManager.DeactivateAsync();
        SetBusy(false);
        // The colour follows resp.Success, which is true only when the server's Status is exactly
        // "ok".
        ShowStatus(resp.Message, resp.Success);
        // Only on success does the dialog go back to its unlicensed wording and show the cancel
        // button again; on failure the earlier layout stays.
        if (resp.Success)
        {
            IsActivated = false;
            _deactivate.IsVisible = false;
            _subtitle.Text = "Enter your license key to unlock the full version.";
            _cancel.Content = "Continue Demo";
            _cancel.IsVisible = true;
        }
    }

    /// <summary>
    /// Only the Activate button and key box are toggled. Ending busy always resets the label to
    /// "Activate License", so callers that need a different label must set it afterwards.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _activate.IsEnabled = !busy;
        _keyBox.IsEnabled = !busy;
        _activate.Content = busy ? "Activating…" : "Activate License";
    }

    /// <summary>
    /// Picks a green or red set for background, text and border from one flag, then shows the box.
    /// Nothing here hides it again, so once shown it stays visible for the rest of the dialog's
    /// life.
    /// </summary>
    private void ShowStatus(string message, bool success)
    {
        _statusText.Text = message;
        _statusBorder.Background = success ? Brush.Parse("#DCFCE7") : Brush.Parse("#FEE2E2");
        _statusText.Foreground = success ? Brush.Parse("#166A34") : Brush.Parse("#991B1B");
        _statusBorder.BorderBrush = success ? Brush.Parse("#BBF7D0") : Brush.Parse("#FCCACA");
        _statusBorder.IsVisible = true;
    }
}
