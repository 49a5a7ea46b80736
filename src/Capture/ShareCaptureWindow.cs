/*
 * Builds and runs a borderless dialog that previews a capture's type, time, size and duration,
 * then lets the user pick save, email or SMS outputs and a watermark mode before carrying them
 * out. The static hooks EmailSender and EmailConfigured are set from elsewhere: the first decides
 * whether email is offered at all, the second whether an email share may go ahead. SMS visibility
 * comes from a one-time xdg-mime probe whose result is cached in a static field. The constructor
 * lays out the controls and wires the visibility toggles, and Share runs ShareAsync, which
 * validates the input, writes the caption back to the capture record and watermarks the file. It
 * then copies, emails and hands off to SMS in that order before closing with true. ShowShareAsync
 * returns that outcome, falling back to a non-modal show when ShowDialog can't be used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Capture
{
    /// <summary>
    /// The post-capture "do something with it" dialog — capture preview, then
    /// output options (save to a folder, email, SMS), then an optional watermark.
    /// The email option only shows when a sender has been plugged in via
    /// <see cref="EmailSender"/>, and is hidden otherwise rather than faking a send.
    /// </summary>
    public sealed class ShareCaptureWindow : Window
    {
        /// <summary>
        /// The record being shared; ShareAsync changes its Comment, HasWatermark and FileSizeBytes,
        /// so the caller sees the new caption and watermark state after the dialog closes.
        /// </summary>
        private readonly CaptureRecord _capture;

        // Input fields.
        private readonly CheckBox _saveToFolder;
        /// <summary>
        /// These are hidden when their channel is unavailable, and ShareAsync checks IsVisible as
        /// well as IsChecked, so a hidden box never triggers a send.
        /// </summary>
        private readonly CheckBox _sendEmail;
        private readonly CheckBox _sendSms;
        /// <summary>
        /// Each panel holds one input, starts hidden, and is shown or hidden by its checkbox's
        /// IsCheckedChanged handler.
        /// </summary>
        private readonly StackPanel _emailPanel;
        private readonly StackPanel _smsPanel;
        private readonly TextBox _emailInput;
        private readonly TextBox _phoneInput;
        private readonly TextBox _commentInput;

        // Watermark options.
        private readonly RadioButton _noWm, _tsOnly, _captionOnly, _both;

        /// <summary>
        /// Serves as the general status line: validation errors, send errors and the save
        /// confirmation are all written here.
        /// </summary>
        private readonly TextBlock _errorText;
        /// <summary>
        /// Disabled while a share runs, so a second click can't start an overlapping ShareAsync.
        /// </summary>
        private readonly Button _shareBtn;

        /// <summary>
        /// Shared brushes, created once per process and reused by every control the helpers below
        /// build.
        /// </summary>
        private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#FF2196F3"));
        private static readonly IBrush TextBrush = Brushes.White;
        private static readonly IBrush InputBorderBrush = new SolidColorBrush(Color.Parse("#FF2A3A55"));
        private static readonly IBrush InputBg = new SolidColorBrush(Color.Parse("#FF252526"));

        /// <summary>
        /// Delegate that sends a capture via email. Not wired by default.
        /// </summary>
        public static Func<string /*to*/, string /*subject*/, string /*body*/,
            IReadOnlyList<string> /*attachments*/, Task<(bool ok, string error)>>? EmailSender { get; set; }

        /// <summary>
        /// Reports whether mail settings are configured. When it returns false,
        /// an email share is refused with a hint to set up an SMTP server.
        /// </summary>
        public static Func<bool>? EmailConfigured { get; set; }

        /// <summary>
        /// Whether the email option is currently surfaced: true when an
        /// <see cref="EmailSender"/> hook is present.
        /// </summary>
        public static bool EmailAvailable => EmailSender is not null;

        /// <summary>
        /// Whether SMS is currently offered — decided by whether some desktop
        /// handles the <c>sms:</c> URI scheme at all (probe: <c>xdg-mime query
        /// default x-scheme-handler/sms</c>, cached per session). Gates the SMS
        /// checkbox and the phone field, so the dialog never advertises a
        /// channel it can't use.
        /// </summary>
        /// <remarks>
        /// The probe runs on first use, synchronously on the UI thread —
        /// bounded by a short WaitForExit (3 s), and the result is a cached
        /// bool after that.
        /// </remarks>
        public static bool SmsAvailable => _smsAvailable ??= ProbeSmsHandler();
        /// <summary>
        /// Stays null until SmsAvailable is first read; the ??= then stores true or false, so
        /// xdg-mime runs at most once per process.
        /// </summary>
        private static bool? _smsAvailable;

        /// <summary>
        /// "More options (email / SMS / watermark)..." menu label, derived
        /// from the currently-wired features.
        /// </summary>
        public static string MoreOptionsLabel()
        {
            // Email is listed only when a sender hook is set, SMS only when the probe found a
            // handler, and watermark always. With email wired and no SMS handler, for example, the
            // label is "More options (email / watermark)...". Reading SmsAvailable here can
            // trigger the probe.
            var opts = new List<string>();
            if (EmailAvailable) opts.Add("email");
            if (SmsAvailable) opts.Add("SMS");
            opts.Add("watermark");
            return "More options (" + string.Join(" / ", opts) + ")...";
        }

        /// <summary>Whether the user shared the capture.</summary>
        public bool WasShared { get; private set; }

        /// <summary>
        /// The whole control tree is built here. EmailAvailable and SmsAvailable are read once for
        /// visibility, so a hook set after construction does not add the email option to this
        /// window.
        /// </summary>
        public ShareCaptureWindow(CaptureRecord capture)
        {
            _capture = capture;

            Title = "Share Capture";
            OverlayKit.MakeBorderless(this);
            Topmost = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The window follows its content, and the fixed 450-wide main panel sets its width.
            SizeToContent = SizeToContent.WidthAndHeight;

            var mainPanel = new StackPanel { Orientation = Orientation.Vertical, Width = 450 };

            mainPanel.Children.Add(new TextBlock {
                Text = "📤 Share Capture",
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                Foreground = Accent,
                Margin = new Thickness(0, 0, 0, 20),
                TextAlignment = TextAlignment.Center
            });

            // Capture info preview.
            var infoPanel = new StackPanel();
            infoPanel.Children.Add(new TextBlock {
                Text = capture.Type,
                FontWeight = FontWeight.Bold,
                Foreground = Accent,
                Margin = new Thickness(0, 0, 0, 6)
            });
            infoPanel.Children.Add(new TextBlock {
                Text = capture.TimestampString,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#999999")),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // With 1536000 bytes, for example, fileSizeKb is 1500.0 and the line reads "1920×1080
            // • 1500.0 KB". The size part is added only when FileSizeBytes is positive.
            var fileSizeKb = capture.FileSizeBytes / 1024.0;
            var infoStr = $"{capture.Width}×{capture.Height}";
            if (capture.FileSizeBytes > 0) infoStr += $" • {fileSizeKb:F1} KB";
            if (!string.IsNullOrEmpty(capture.Duration)) infoStr += $" • {capture.Duration}";
            infoPanel.Children.Add(new TextBlock {
                Text = infoStr,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#BBBBBB"))
            });

            mainPanel.Children.Add(new Border {
                Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 15),
                Child = infoPanel
            });

            mainPanel.Children.Add(Label("Options:", semi: true, bottom: 8));

            // Saving is checked by default, so a plain Share click has at least one output
            // selected.
            _saveToFolder = Check("💾 Save to folder (filename → clipboard)", on: true, bottom: 8);
            mainPanel.Children.Add(_saveToFolder);

            _sendEmail = Check("📧 Also send via Email", on: false, bottom: 12);
            _emailInput = Input(36);
            _emailPanel = new StackPanel { IsVisible = false, Margin = new Thickness(0, 0, 0, 12) };
            _emailPanel.Children.Add(Label("Email Address:", bottom: 5));
            _emailPanel.Children.Add(_emailInput);
            // Hiding the panel keeps the text that was typed in it, but ShareAsync ignores that
            // text unless the box is checked.
            _sendEmail.IsCheckedChanged += (_, _) => _emailPanel.IsVisible = _sendEmail.IsChecked == true;
            // Hidden rather than disabled when no sender hook is set.
            _sendEmail.IsVisible = EmailAvailable;
            mainPanel.Children.Add(_sendEmail);
            mainPanel.Children.Add(_emailPanel);

            _sendSms = Check("💬 Also send via SMS", on: false, bottom: 12);
            _phoneInput = Input(36);
            _smsPanel = new StackPanel { IsVisible = false, Margin = new Thickness(0, 0, 0, 12) };
            _smsPanel.Children.Add(Label("Phone Number:", bottom: 5));
            _smsPanel.Children.Add(_phoneInput);
            _sendSms.IsCheckedChanged += (_, _) => _smsPanel.IsVisible = _sendSms.IsChecked == true;
            // If nothing has read SmsAvailable yet, this is where the xdg-mime probe runs, on the
            // UI thread, for up to 3 seconds.
            _sendSms.IsVisible = SmsAvailable;
            mainPanel.Children.Add(_sendSms);
            mainPanel.Children.Add(_smsPanel);

            // Comment — same field drives the Caption Only watermark option.
            mainPanel.Children.Add(Label("Comment:", bottom: 5));
            // Prefilled from the record's existing comment. ShareAsync trims it and uses it as the
            // email comment, the SMS body suffix and the watermark caption.
            _commentInput = Input(80);
            _commentInput.TextWrapping = TextWrapping.Wrap;
            _commentInput.AcceptsReturn = true;
            _commentInput.Margin = new Thickness(0, 0, 0, 12);
            _commentInput.Text = capture.Comment;
            mainPanel.Children.Add(_commentInput);

            // Watermark
            mainPanel.Children.Add(Label("Watermark:", semi: true, bottom: 8));
            var wmPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 15) };

            // A null tip skips the tooltip.
            _noWm = Radio("None - No watermark", tip: null, on: true, bottom: 8);
            _tsOnly = Radio("📅 Timestamp only", "Adds HH:MM:SS to bottom-right corner", on: false, bottom: 8);
            _captionOnly = Radio("💬 Caption only", "Adds your comment text to bottom-right corner", on: false, bottom: 8);
            _both = Radio("📅 Timestamp + Caption", "Adds both timestamp and comment text stacked", on: false, bottom: 0);

            wmPanel.Children.Add(_noWm);
            wmPanel.Children.Add(_tsOnly);
            wmPanel.Children.Add(_captionOnly);
            wmPanel.Children.Add(_both);
            mainPanel.Children.Add(wmPanel);

            // Starts empty, so it shows nothing until ShareAsync writes a message.
            _errorText = new TextBlock {
                Text = "",
                Foreground = Brushes.Red,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
            mainPanel.Children.Add(_errorText);

            // Final buttons.
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };

            _shareBtn = new Button {
                Content = "Share",
                Width = 110, Height = 40, Padding = new Thickness(15, 10),
                Margin = new Thickness(0, 0, 10, 0),
                Background = Accent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The lambda awaits ShareAsync, which catches its own exceptions and shows them in the
            // error text.
            _shareBtn.Click += async (_, _) => await ShareAsync();

            var cancelBtn = new Button {
                Content = "Cancel",
                Width = 110, Height = 40, Padding = new Thickness(15, 10),
                Background = new SolidColorBrush(Color.Parse("#555555")),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 13,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsCancel = true
            };
            // IsCancel also maps Escape to this button. Close(false) becomes the ShowDialog
            // result, and WasShared stays false.
            cancelBtn.Click += (_, _) => Close(false);

            btnPanel.Children.Add(_shareBtn);
            btnPanel.Children.Add(cancelBtn);
            mainPanel.Children.Add(btnPanel);

            var card = new Border {
                Background = new SolidColorBrush(Color.Parse("#FF050B14")),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(30),
                Margin = new Thickness(8),
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetX = 0,
                    OffsetY = 3,
                    Blur = 10,
                    Color = Color.FromArgb(77, 0, 0, 0)
                }),
                Child = mainPanel
            };
            // A left press on the card background drags the window. Presses that start on a button
            // or text box are ignored here, so clicks and text editing still work.
            card.PointerPressed += (_, e) =>
            {
                if (e.Source is Button or TextBox) return;
                if (e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                {
                    // If BeginMoveDrag throws, the exception is swallowed and the press does
                    // nothing.
                    try { BeginMoveDrag(e); } catch { /* ignore */ }
                }
            };

            Content = card;
        }

        // ----- control helpers -----

        private static TextBlock Label(string text, bool semi = false, double bottom = 0)
        {
            var tb = new TextBlock { Text = text, FontSize = 12 };
            // semi selects SemiBold for section headings; bottom is the only margin side that gets
            // set.
            tb.FontWeight = semi ? FontWeight.SemiBold : FontWeight.Normal;
            tb.Foreground = TextBrush;
            tb.Margin = new Thickness(0, 0, 0, bottom);
            return tb;
        }

        private static CheckBox Check(string text, bool on, double bottom)
        {
            var c = new CheckBox { Content = text, Foreground = TextBrush, IsChecked = on };
            c.Margin = new Thickness(0, 0, 0, bottom);
            c.VerticalAlignment = VerticalAlignment.Center;
            return c;
        }

        private static TextBox Input(double height) => new TextBox
        {
            Height = height,
            Padding = new Thickness(10),
            FontSize = 12,
            Background = InputBg,
            Foreground = TextBrush,
            BorderBrush = InputBorderBrush,
            BorderThickness = new Thickness(1)
        };

        private static RadioButton Radio(string text, string? tip, bool on, double bottom)
        {
            // GroupName "wm" ties every radio created here into one mutually exclusive group.
            var r = new RadioButton { Content = text, Foreground = TextBrush, IsChecked = on, GroupName = "wm" };
            r.Margin = new Thickness(0, 0, 0, bottom);
            if (tip is not null) ToolTip.SetTip(r, tip);
            return r;
        }

        /// <summary>Modal show (awaitable) in place of ShowDialog.</summary>
        public async Task<bool> ShowShareAsync(Window owner)
        {
            // ShowDialog needs a visible owner. When the owner is hidden, or ShowDialog throws
            // InvalidOperationException, the window is shown non-modally instead.
            if (owner.IsVisible)
            {
                try { return await ShowDialog<bool>(owner); }
                catch (InvalidOperationException) { /* fall through */ }
            }
            // A plain Show has no result, so this path waits for Closed and then reports
            // WasShared. A Cancel close gives false.
            var tcs = new TaskCompletionSource();
            Closed += (_, _) => tcs.TrySetResult();
            // Replaces the CenterScreen placement set in the constructor.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Show();
            await tcs.Task;
            return WasShared;
        }

        private async Task ShareAsync()
        {
            // Clears the previous message so an earlier error doesn't stay on screen during a new
            // attempt.
            _errorText.Text = "";

            bool saveToFolder = _saveToFolder.IsChecked == true;
            bool sendEmail = _sendEmail.IsVisible && _sendEmail.IsChecked == true;
            bool sendSms = _sendSms.IsVisible && _sendSms.IsChecked == true;
            var email = _emailInput.Text?.Trim() ?? "";
            var phone = _phoneInput.Text?.Trim() ?? "";
            var comment = _commentInput.Text?.Trim() ?? "";
            // Any mode other than None counts; ApplyWatermarkAsync works out which parts to draw.
            bool watermark = _tsOnly.IsChecked == true || _captionOnly.IsChecked == true || _both.IsChecked == true;

            // The hint names only the channels currently offered. With email wired and no SMS
            // handler, names is [Save, Email] and the message reads "Please select at least one
            // option (Save or Email)".
            if (!saveToFolder && !sendEmail && !sendSms)
            {
                var names = new List<string> { "Save" };
                if (EmailAvailable) names.Add("Email");
                if (SmsAvailable) names.Add("SMS");
                // names always has one to three entries, so these three arms cover every count.
                var listing = names.Count switch
                {
                    1 => names[0],
                    2 => names[0] + " or " + names[1],
                    _ => $"{names[0]}, {names[1]}, or {names[2]}",
                };
                _errorText.Text = "Please select at least one option (" + listing + ")";
                return;
            }
            // The checks run in order and stop at the first failure: missing address, unconfigured
            // mail, missing phone, then missing file. Nothing is written to disk before all of
            // them pass.
            if (sendEmail && string.IsNullOrWhiteSpace(email)) { _errorText.Text = "Email address is required"; return; }
            // With no EmailConfigured hook the call yields null rather than false, so the share is
            // allowed to proceed.
            if (sendEmail && EmailConfigured?.Invoke() == false)
            {
                _errorText.Text = "Email isn't set up yet — add an SMTP server in Settings > Network > Email.";
                return;
            }
            if (sendSms && string.IsNullOrWhiteSpace(phone)) { _errorText.Text = "Phone number is required"; return; }
            if (!File.Exists(_capture.FilePath)) { _errorText.Text = "Capture file not found"; return; }

            // From here on, the finally block re-enables the button on success, error and the
            // email-failure return alike.
            _shareBtn.IsEnabled = false;

            try
            {
                // Persist the entered caption so existing-file sharing keeps it.
                if (!string.IsNullOrWhiteSpace(comment)) _capture.Comment = comment;

                // Watermark first, so the saved or sent file carries it.
                if (watermark && !_capture.HasWatermark) await ApplyWatermarkAsync(comment);

                if (saveToFolder)
                {
                    // Save to a sensible place and copy just the filename to
                    // the clipboard.
                    var folder = GetOrCreateSaveFolder();
                    var fileName = Path.GetFileName(_capture.FilePath);
                    var savedPath = Path.Combine(folder, fileName);
                    // If the capture already sits in the save folder, source and target resolve to
                    // the same path and the copy is skipped. Otherwise any file of that name in
                    // the folder is overwritten. The comparison is ordinal, so paths that differ
                    // only in letter case count as different.
                    if (!string.Equals(Path.GetFullPath(savedPath), Path.GetFullPath(_capture.FilePath), StringComparison.Ordinal))
                    {
                        var src = _capture.FilePath;
                        // The copy runs on the thread pool so a large video doesn't freeze the
                        // dialog while it is written.
                        await Task.Run(() => File.Copy(src, savedPath, overwrite: true));
                    }
                    try
                    {
                        // Only the bare file name goes to the clipboard, not the full path.
                        var clipboard = Clipboard;
                        if (clipboard is not null) await clipboard.SetTextAsync(fileName);
                    }
                    catch { /* clipboard unavailable — the file is saved regardless */ }

                    // A later error overwrites this message, and on success the window closes
                    // right after, so it is seen only briefly.
                    _errorText.Text = "✓ Saved: " + fileName;
                }

                // The pattern reads the hook once. If the hook is null at this point, the email
                // step is skipped even though sendEmail is true.
                if (sendEmail && EmailSender is { } sender)
                {
                    // The subject ends with the capture time in yyyy-MM-dd HH:mm form. The single
                    // attachment is the capture file, carrying the watermark if one was applied
                    // above.
                    var (ok, err) = await sender(
                        email,
                        $"CymeRex Capture - {_capture.Timestamp:yyyy-MM-dd HH:mm}",
                        BuildEmailBody(comment),
                        new List<string> { _capture.FilePath });
                    // A failed send keeps the window open and shows the sender's error. The save
                    // and watermark may already have happened, and SMS is not attempted.
                    if (!ok) { _errorText.Text = err; return; }
                }

                if (sendSms)
                {
                    // SendViaSms throws on failure, which lands in the catch below.
                    SendViaSms(phone, comment);
                }

                // WasShared is set before Close, so ShowShareAsync's fallback path reads true.
                WasShared = true;
                Close(true);
            }
            catch (Exception ex)
            {
                // A failure in the watermark, copy, email sender or SMS step is shown here, and
                // the dialog stays open for a retry.
                _errorText.Text = "Error: " + ex.Message;
            }
            finally
            {
                _shareBtn.IsEnabled = true;
            }
        }

        private string BuildEmailBody(string comment)
        {
            // The body is the type and time line, then an optional "Comment:" paragraph, then
            // "Resolution: W×H", with the parts separated by blank lines.
            var body = _capture.Type + " captured at " + _capture.TimestampString + "\n\n";
            if (!string.IsNullOrWhiteSpace(comment)) body += "Comment: " + comment + "\n\n";
            body += $"Resolution: {_capture.Width}×{_capture.Height}";
            return body;
        }

        /// <summary>Creates a dedicated "CymeRex Captures" folder under the
        /// default capture image folder if it doesn't exist.</summary>
        private static string GetOrCreateSaveFolder()
        {
            // Directory.CreateDirectory also creates missing parent folders and does nothing when
            // the folder already exists, so calling it on every share is fine.
            var folder = Path.Combine(CaptureSettings.DefaultCaptureImageFolder(), "CymeRex Captures");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private async Task ApplyWatermarkAsync(string caption)
        {
            try
            {
                // Timestamp only draws the time, Caption only the comment, Timestamp + Caption
                // both; None draws neither and returns early.
                bool includeTimestamp = _tsOnly.IsChecked == true || _both.IsChecked == true;
                bool includeCaption = _captionOnly.IsChecked == true || _both.IsChecked == true;

                if (!includeTimestamp && !includeCaption) return;

                // The timestamp comes from the capture's own time, not the moment of sharing.
                var options = new WatermarkOptions
                {
                    IncludeTimestamp = includeTimestamp,
                    IncludeCaption = includeCaption,
                    Timestamp = WatermarkHelper.FormatTimestamp(_capture.Timestamp),
                    Caption = caption
                };

                // Drawable images take the screenshot path; anything else
                // (video) goes through the moving-file path.
                if (WatermarkHelper.IsDrawable(_capture.FilePath))
                {
                    // Drawable images are stamped synchronously on the UI thread; any other file,
                    // such as a video, goes through the awaited path below.
                    WatermarkHelper.AddWatermarkToScreenshotFile(_capture.FilePath, options);
                }
                else
                {
                    await WatermarkHelper.AddWatermarkToMovingFileAsync(_capture.FilePath, options);
                }
                // Set only after the helper returns, so a failed watermark leaves HasWatermark
                // false and a retry attempts it again.
                _capture.HasWatermark = true;
                // The size is re-read because the watermarked file can differ in size; if reading
                // fails, the old value is kept.
                try { _capture.FileSizeBytes = new FileInfo(_capture.FilePath).Length; } catch { }
            }
            catch (Exception ex)
            {
                // The message gets a prefix, so the user sees "Error: Failed to add watermark:
                // ..." through ShareAsync's catch.
                throw new Exception("Failed to add watermark: " + ex.Message);
            }
        }

        /// <summary>Minimal SMS handoff: opens the desktop's sms: handler with
        /// a prefilled body.</summary>
        private void SendViaSms(string phoneNumber, string comment)
        {
            try
            {
                // The body is the capture type and timestamp, with " - " and the comment appended
                // when present. Only the body is URI-escaped, so a space becomes %20 and & becomes
                // %26; the phone number is inserted as typed.
                var body = "CymeRex " + _capture.Type + ": " + _capture.TimestampString;
                if (!string.IsNullOrWhiteSpace(comment)) body += " - " + comment;
                // A false return from Tools.Open is turned into an exception.
                if (!Tools.Open("sms:" + phoneNumber + "?body=" + Uri.EscapeDataString(body)))
                {
                    throw new InvalidOperationException("no app on this desktop opens sms: links");
                }
            }
            catch (Exception ex)
            {
                // The user then sees "Error: SMS send failed: ...". Nothing here confirms that a
                // message was actually sent, only that a handler was asked to open.
                throw new Exception("SMS send failed: " + ex.Message);
            }
        }

        /// <summary>Probe for whether THIS desktop has a handler for the sms:
        /// URI scheme, via xdg-mime — the same xdg registry xdg-open consults
        /// when Tools.Open fires it, so presence here means present there.</summary>
        private static bool ProbeSmsHandler()
        {
            // If either tool is not on PATH, the answer is false without starting any process.
            if (!Tools.OnPath("xdg-mime") || !Tools.OnPath("xdg-open"))
            {
                return false;
            }
            try
            {
                // ArgumentList passes each word as a separate argument, with no shell quoting
                // involved.
                var psi = new System.Diagnostics.ProcessStartInfo("xdg-mime")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.ArgumentList.Add("query");
                psi.ArgumentList.Add("default");
                psi.ArgumentList.Add("x-scheme-handler/sms");
                // The using declaration disposes the process handle on every return path below.
                using var p = Process.Start(psi);
                if (p is null)
                {
                    return false;
                }
                // Both streams start draining before the wait, so a full pipe buffer can't stall
                // the child. The stderr result is never read.
                var stdout = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // On a 3000 ms timeout the child is killed and SMS counts as unavailable. Because
                // the result is cached, that false holds for the rest of the process.
                if (!p.WaitForExit(3000))
                {
                    try { p.Kill(); } catch { }
                    return false;
                }
                // xdg-mime exits 0 and names a handler ("<app>.desktop") when
                // one is registered for the scheme, or exits 0 with empty
                // output / exits nonzero when nothing is.
                return p.ExitCode == 0 && stdout.GetAwaiter().GetResult().Trim().Length > 0;
            }
            catch
            {
                // Any exception during start, reading or waiting counts as no handler.
                return false;
            }
        }
    }
}
