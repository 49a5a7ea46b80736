using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Net;
using ZaldeDor.Settings;

namespace ZaldeDor.Relay;

/// <summary>
/// Upload/download over a configurable FTP/FTPS server, used to avoid
/// sending big files through email. WebRequest-based, so it compiles
/// everywhere .NET runs — FTP has been in .NET since the start, so unlike
/// SMTP/IMAP/POP3 this one needs no external library at all.
/// </summary>
public static class FtpRelay
{
    /// <summary>
    /// Only the host is required; an empty username or password still counts as configured and is
    /// sent as is.
    /// </summary>
    public static bool IsConfigured(AppSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.FtpHost);

    /// <summary>Uploads a local file to the configured FTP server under the
    /// given remote file name. Streams — never loads the whole file into
    /// memory — and reports bytes sent through <paramref name="progress"/>.</summary>
    public static async Task<NetworkSendResult> UploadAsync(
        AppSettings settings, string localPath, string remoteFileName,
        IProgress<long>? progress, CancellationToken ct)
    {
        if (!IsConfigured(settings))
            return NetworkSendResult.Fail(
                "FTP isn't set up yet — add a server in Settings > Network > FTP.");
        if (!File.Exists(localPath))
            return NetworkSendResult.Fail("File no longer exists.");

        // Any failure after the checks is reported as a Fail result rather than thrown, except
        // cancellation, which is rethrown so the caller can tell the two apart.
        try
        {
            var uri = BuildUri(settings.FtpHost, settings.FtpPort, settings.FtpRemoteDirectory, remoteFileName);
            var request = CreateRequest(uri, WebRequestMethods.Ftp.UploadFile,
                settings.FtpUsername, settings.FtpPassword, settings.FtpUseSsl);

            // The request stream must be closed before GetResponseAsync is called, because closing
            // it ends the data transfer and lets the server send its final status. That is why
            // this block ends before the response is read.
            using (var localStream = File.OpenRead(localPath))
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await CopyWithProgressAsync(localStream, requestStream, progress, ct);
            }

            // The response is read only to confirm that the server accepted the upload; disposing
            // it ends the exchange.
            using var response = (FtpWebResponse)await request.GetResponseAsync();
            Console.WriteLine("[relay] ftp upload complete");
            return NetworkSendResult.Ok("Uploaded via FTP");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Console.WriteLine("[relay] ftp upload failed: " + ex.Message);
            return NetworkSendResult.Fail("FTP upload failed: " + ex.Message);
        }
    }

    /// <summary>Downloads a remote file off the configured FTP server into
    /// <paramref name="destFolder"/>. Takes the server details as explicit
    /// parameters (not read from AppSettings) because the recipient side of a
    /// transfer isn't necessarily the same login as the sender's own cred's.
    /// Returns the saved local path through the success tuple's item2.</summary>
    public static async Task<(NetworkSendResult Result, string? SavedPath)> DownloadAsync(
        string host, int port, string remoteDirectory, string username, string password, bool useSsl,
        string remoteFileName, string destFolder, string desiredFileName,
        IProgress<long>? progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (NetworkSendResult.Fail("No FTP server in this offer."), null);

        // Declared outside the try so both catch blocks can delete a partly written file.
        string? fullPath = null;
        try
        {
            Directory.CreateDirectory(destFolder);
            // A null path means the name would resolve outside destFolder, so nothing is
            // downloaded.
            fullPath = ResolveCollisionSafePath(destFolder, desiredFileName);
            if (fullPath is null)
                return (NetworkSendResult.Fail("Could not resolve a safe save path."), null);

            var uri = BuildUri(host, port, remoteDirectory, remoteFileName);
            var request = CreateRequest(uri, WebRequestMethods.Ftp.DownloadFile, username, password, useSsl);

            using var response = (FtpWebResponse)await request.GetResponseAsync();
            using var responseStream = response.GetResponseStream();
            // The local file is created only once the server has answered, so a failed login or a
            // missing remote file leaves no empty file behind.
            using var fileStream = File.Create(fullPath);
            await CopyWithProgressAsync(responseStream, fileStream, progress, ct);

            Console.WriteLine("[relay] ftp download complete");
            return (NetworkSendResult.Ok("Downloaded via FTP"), fullPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation deletes the partial file and is then rethrown, not turned into a Fail
            // result.
            TryDeletePartial(fullPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDeletePartial(fullPath);
            Console.WriteLine("[relay] ftp download failed: " + ex.Message);
            return (NetworkSendResult.Fail("FTP download failed: " + ex.Message), null);
        }
    }

    /// <summary>Quick configuration check — Settings' "Test" button uses this
    /// before anything real is sent. Lists the directory (NLST) rather than
    /// uploading, so testing the connection leaves no stray file behind.</summary>
    public static async Task<NetworkSendResult> TestConnectionAsync(AppSettings settings)
    {
        if (!IsConfigured(settings))
            return NetworkSendResult.Fail("Fill in at least the FTP server first.");
        try
        {
            // With an empty file name the URI ends at the directory's trailing slash, so the
            // listing is of the directory itself.
            var uri = BuildUri(settings.FtpHost, settings.FtpPort, settings.FtpRemoteDirectory, "");
            var request = CreateRequest(uri, WebRequestMethods.Ftp.ListDirectory,
                settings.FtpUsername, settings.FtpPassword, settings.FtpUseSsl);
            // 20 seconds, so a test against an unreachable host fails in bounded time; uploads and
            // downloads keep the default timeout.
            request.Timeout = 20000;
            using var response = (FtpWebResponse)await request.GetResponseAsync();
            return NetworkSendResult.Ok("Connected.");
        }
        catch (Exception ex)
        {
            return NetworkSendResult.Fail(ex.Message);
        }
    }

    /// <summary>FTP has no normal HTTP-style download URL — that's the whole
    /// reason this is a fallback — so to at least put a recoverable endpoint
    /// into the notification email when we CAN'T resolve the recipient's own
    /// FTP login (email-fallback case), surface the server as an ftp:// link
    /// the recipient's email client can click to log in with their own
    /// credentials. Not a substitute for a real share link or QR code.</summary>
    public static string DownloadLink(AppSettings settings, string remoteFileName)
    {
        var scheme = settings.FtpUseSsl ? "ftps" : "ftp";
        var dir = settings.FtpRemoteDirectory.StartsWith('/') ? settings.FtpRemoteDirectory : "/" + settings.FtpRemoteDirectory;
        return $"{scheme}://{settings.FtpHost}:{settings.FtpPort}{dir.TrimEnd('/')}/{Uri.EscapeDataString(remoteFileName)}";
    }

    static FtpWebRequest CreateRequest(Uri uri, string method, string username, string password, bool useSsl)
    {
        var request = (FtpWebRequest)WebRequest.Create(uri);
        request.Method = method;
        request.Credentials = new NetworkCredential(username, password);
        request.EnableSsl = useSsl;
        request.UsePassive = true;          // passive works through most firewalls/NAT
        request.UseBinary = true;           // raw bytes, not ASCII-mode newline conversion
        // Each request opens and closes its own connection, so every call logs in afresh.
        request.KeepAlive = false;
        return request;
    }

    /// <summary>
    /// Reports the running total, not the per-chunk count. A 150 KB file reports 65536, 131072 and
    /// then 153600. The copy ends when a read returns 0.
    /// </summary>
    static async Task CopyWithProgressAsync(Stream source, Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            // Checked after every read as well, so a chunk that arrives after Cancel is never
            // written.
            ct.ThrowIfCancellationRequested();
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            progress?.Report(total);
        }
    }

    /// <summary>Picks a file name in <paramref name="destFolder"/> that isn't
    /// taken yet, adding " (2)", " (3)", ... as needed. Returns null if the
    /// resulting path would land outside the folder.</summary>
    internal static string? ResolveCollisionSafePath(string destFolder, string desiredFileName)
    {
        // Trailing separators are trimmed so that the final comparison against GetDirectoryName
        // compares like with like.
        var folder = Path.GetFullPath(destFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // GetFileName drops any directory part, so "../x.txt" becomes "x.txt".
        var fileName = Path.GetFileName(desiredFileName);
        // An empty or whitespace-only name falls back to "download".
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "download";
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);

        var fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
        int suffix = 2;
        // If "report.pdf" and "report (2).pdf" both exist, this yields "report (3).pdf". Only
        // files are checked, not directories.
        while (File.Exists(fullPath))
        {
            fileName = $"{stem} ({suffix}){ext}";
            fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
            suffix++;
        }
        // A name such as ".." passes GetFileName but resolves to the parent folder. It fails this
        // ordinal check, and null is returned.
        var resolvedDir = (Path.GetDirectoryName(fullPath) ?? "")
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(resolvedDir, folder, StringComparison.Ordinal) ? fullPath : null;
    }

    static void TryDeletePartial(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Best effort: a failed delete is ignored so it cannot replace the error being reported.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static Uri BuildUri(string host, int port, string remoteDir, string fileName)
    {
        var dir = string.IsNullOrWhiteSpace(remoteDir) ? "/" : remoteDir.Trim();
        if (!dir.StartsWith('/')) dir = "/" + dir;
        if (!dir.EndsWith('/')) dir += "/";
        var path = dir + Uri.EscapeDataString(fileName);
        return new Uri($"ftp://{host.Trim()}:{port}{path}");
    }
}

/// <summary>Borderless progress window shown while an FTP transfer runs.
/// Has a Cancel button, since an FTP transfer of a large file can run for
/// minutes.</summary>
public sealed class FtpTransferWindow : Window
{
    /// <summary>
    /// The window only cancels this source and never disposes it; whoever created it owns it.
    /// </summary>
    readonly CancellationTokenSource _cts;
    readonly ProgressBar _bar;
    readonly TextBlock _statusText;
    readonly long _totalBytes;
    bool _closed;

    public FtpTransferWindow(string title, long totalBytes, CancellationTokenSource cts)
    {
        _cts = cts;
        _totalBytes = totalBytes;
        Title = title;
        // With no system frame the rounded card is the visible window, and the PointerPressed
        // handler below stands in for a title bar.
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        SizeToContent = SizeToContent.Height;
        Width = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 46)),
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(61, 61, 92)),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(18)
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        _bar = new ProgressBar
        {
            Height = 14,
            Minimum = 0,
            Maximum = 100,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // An unknown total shows an indeterminate sweep instead of a
        // misleading 0%-forever bar.
        if (totalBytes <= 0) _bar.IsIndeterminate = true;

        panel.Children.Add(_bar);

        _statusText = new TextBlock
        {
            Text = totalBytes > 0 ? "0 / " + FormatSize(totalBytes) : "Starting...",
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(_statusText);

        var cancelBtn = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(20, 6, 20, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 64)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = new(StandardCursorType.Hand)
        };
        cancelBtn.Click += (_, _) =>
        {
            // Cancel can throw if the owner has already disposed the source after the transfer
            // ended, so errors are ignored. The button is disabled so it can't be clicked again.
            // The window stays open until the owner closes it.
            try { _cts.Cancel(); } catch { }
            _statusText.Text = "Cancelling...";
            cancelBtn.IsEnabled = false;
        };
        panel.Children.Add(cancelBtn);

        card.Child = panel;
        Content = card;

        card.PointerPressed += (_, e) =>
        {
            // Presses on the Cancel button must not start a drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                && e.Source is not Button)
                BeginMoveDrag(e);
        };

        // Set on every close, including one made through the window manager, so SafeClose never
        // calls Close twice.
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Updates the bar and status text. Call on the UI thread.</summary>
    public void ReportProgress(long bytesSoFar)
    {
        if (_totalBytes > 0)
        {
            // Capped at 100 in case more bytes arrive than announced. For example, 30 MB of 60 MB
            // gives 50.
            var pct = Math.Min(100.0, (double)bytesSoFar / _totalBytes * 100.0);
            _bar.IsIndeterminate = false;
            _bar.Value = pct;
            _statusText.Text = $"{FormatSize(bytesSoFar)} / {FormatSize(_totalBytes)}  ({pct:0}%)";
        }
        else
        {
            _statusText.Text = FormatSize(bytesSoFar);
        }
    }

    /// <summary>Safe to call more than once, or on a window already closed by
    /// the user's Cancel click — the Closed event sets _closed first either
    /// way, this just closes it if it isn't.</summary>
    public void SafeClose()
    {
        if (_closed) return;
        _closed = true;
        try { Close(); } catch { }
    }

    static string FormatSize(long bytes)
    {
        double b = bytes;
        string[] units = { "B", "KB", "MB", "GB" };
        int u = 0;
        // Stops at GB, so 2 TB shows as "2048 GB". 1536 bytes gives "1.5 KB".
        while (b >= 1024 && u < units.Length - 1) { b /= 1024; u++; }
        return $"{b:0.#} {units[u]}";
    }
}
