using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ZaldeDor.Net;
using ZaldeDor.Settings;

namespace ZaldeDor.Relay;

/// <summary>
/// Routes one chat send (text + zero or more files) over email when the
/// recipient isn't directly reachable. Files too large for email are
/// uploaded to the configured FTP server instead, and the recipient is told
/// where to find them.
/// </summary>
public static class MessengerRelay
{
    public static async Task SendCombinedViaEmailAsync(
        AppSettings settings, NetworkPeer peer, string text, List<string> attachments,
        string emailAddress,
        Action<NetworkLogEntry> append,
        Action changed,
        Func<string, string>? soften = null, FtpOfferSender? offer = null)
    {
        soften ??= m => m;

        var emailAttachments = new List<(string Path, FileInfo Fi)>();
        foreach (var path in attachments)
        {
            FileInfo fi;
            try { fi = new FileInfo(path); _ = fi.Length; }
            catch (Exception ex)
            {
                append(new NetworkLogEntry
                {
                    Outgoing = true, PeerId = peer.Id, PeerName = peer.Name, PeerHost = peer.DisplayAddress,
                    Kind = NetworkMessageKind.File, FilePath = path,
                    Status = "Couldn't access — " + soften(ex.Message), ViaEmail = true
                });
                continue;
            }

            // SMTP servers commonly cap message size at 25 MB, and base64 makes each attachment a
            // third larger — route files that would take the message past it through FTP instead.
            if ((emailAttachments.Sum(a => a.Fi.Length) + fi.Length) * 4 / 3 > EmailRelay.MaxAttachmentBytes)
            {
                var ftpEntry = new NetworkLogEntry
                {
                    Outgoing = true, PeerId = peer.Id, PeerName = peer.Name, PeerHost = peer.DisplayAddress,
                    Kind = NetworkMessageKind.File, FilePath = path, FileSizeBytes = fi.Length,
                    FileKind = NetworkService.DetectFileKind(path),
                    Status = "Uploading via FTP...",
                    ViaFtp = true
                };
                append(ftpEntry);

                var ftpResult = await SendAttachmentViaFtpAsync(settings, peer, path, fi, emailAddress, offer);
                ftpEntry.Status = ftpResult.Success ? "Delivered" : "Couldn't upload — " + soften(ftpResult.Message);
                changed();
                continue;
            }
            emailAttachments.Add((path, fi));
        }

        if (text.Length == 0 && emailAttachments.Count == 0) return;

        // Log every entry as "Sending..." first, then update them in place
        // once the email has gone out.
        var entries = new List<NetworkLogEntry>();
        if (text.Length > 0)
        {
            entries.Add(new NetworkLogEntry
            {
                Outgoing = true, PeerId = peer.Id, PeerName = peer.Name, PeerHost = peer.DisplayAddress,
                Kind = NetworkMessageKind.Text, TextBody = text, Status = "Sending...", ViaEmail = true
            });
        }
        foreach (var (path, fi) in emailAttachments)
        {
            entries.Add(new NetworkLogEntry
            {
                Outgoing = true, PeerId = peer.Id, PeerName = peer.Name, PeerHost = peer.DisplayAddress,
                Kind = NetworkMessageKind.File, FilePath = path, FileSizeBytes = fi.Length,
                FileKind = NetworkService.DetectFileKind(path), Status = "Sending...", ViaEmail = true
            });
        }
        foreach (var e in entries) append(e);

        var localName = NetworkSettings.Instance.LocalDisplayName;
        var subject = text.Length > 0 ? "Message from " + localName
                     : emailAttachments.Count == 1 ? "File from " + localName
                     : "Files from " + localName;
        var body = text.Length > 0 ? text
                  : emailAttachments.Count == 1 ? Path.GetFileName(emailAttachments[0].Path)
                  : $"{emailAttachments.Count} files attached.";

        var result =
            await EmailRelay.SendAsync(settings, emailAddress ?? "", subject, body,
                emailAttachments.Select(a => a.Path).ToList());

        foreach (var e in entries)
        {
            e.Status = result.Success ? "Delivered" : "Couldn't send email — " + soften(result.Message);
        }
        changed();
    }

    /// <summary>One large attachment: upload it to FTP, then tell the
    /// recipient where it is — as an offer to the peer when it has a host and
    /// an offer sender is given, otherwise as an emailed download link when
    /// an address is known, otherwise not at all.</summary>
    public static async Task<NetworkSendResult> SendAttachmentViaFtpAsync(
        AppSettings settings, NetworkPeer peer, string localPath, FileInfo fi, string? notifyEmailAddress,
        FtpOfferSender? offer = null)
    {
        if (!FtpRelay.IsConfigured(settings))
        {
            return NetworkSendResult.Fail(
                fi.Name + " is too large to email (25 MB limit) and no FTP server is configured — add one in Settings > Network > FTP.");
        }

        var remoteFileName = $"{Guid.NewGuid():N}_{fi.Name}";
        using var cts = new CancellationTokenSource();
        FtpTransferWindow? window = null;

        try
        {
            window = new FtpTransferWindow("Uploading " + fi.Name + " via FTP...", fi.Length, cts);
            window.Show();

            var progress = new Progress<long>(sent => window.ReportProgress(sent));
            var uploadResult = await FtpRelay.UploadAsync(settings, localPath, remoteFileName, progress, cts.Token);
            if (!uploadResult.Success) return uploadResult;

            if (!string.IsNullOrWhiteSpace(peer.Host) && offer is not null)
            {
                var kind = NetworkService.DetectFileKind(fi.Name);
                var offerResult = await offer(peer, fi.Name, fi.Length, kind,
                    settings.FtpHost, settings.FtpPort, settings.FtpUsername, settings.FtpPassword,
                    settings.FtpRemoteDirectory, remoteFileName, settings.FtpUseSsl);
                return offerResult.Success
                    ? NetworkSendResult.Ok("Uploaded — recipient notified")
                    : offerResult;
            }

            if (!string.IsNullOrWhiteSpace(notifyEmailAddress))
            {
                var link = FtpRelay.DownloadLink(settings, remoteFileName);
                var mailBody = $"{fi.Name} ({fi.Length / 1_048_576} MB) was too large to email directly, so it's been uploaded to FTP:\n\n{link}\n\nUse your usual FTP login for this server to download it.";
                var mailResult = await EmailRelay.SendAsync(settings, notifyEmailAddress,
                    "File from " + NetworkSettings.Instance.LocalDisplayName + ": " + fi.Name,
                    mailBody, attachmentPaths: null);
                return mailResult.Success
                    ? NetworkSendResult.Ok("Uploaded — emailed download link")
                    : mailResult;
            }

            return NetworkSendResult.Ok("Uploaded to FTP (no contact address to notify)");
        }
        catch (OperationCanceledException)
        {
            return NetworkSendResult.Fail("Cancelled.");
        }
        finally
        {
            window?.SafeClose();
        }
    }

    /// <summary>Finds the email address to send to: the peer's known address
    /// if there is one, otherwise asks for it. Returns null when email isn't
    /// set up or the person cancels the prompt.</summary>
    public static async Task<(string Address, bool SaveToContact)?> ResolveAddressAsync(
        AppSettings settings, NetworkPeer peer, Window owner)
    {
        if (!EmailRelay.IsConfigured(settings))
        {
            await NetworkDialogs.MessageAsync("Email Not Set Up",
                "Set up an outgoing email server first: click ⚙, then look under Email.");
            return null;
        }

        var known = peer.Email ?? "";
        if (!string.IsNullOrWhiteSpace(known)) return (known, false);

        var prompt = new EmailAddressPromptWindow(known, peer.Name);
        if (!await prompt.AskAsync(owner)) return null;
        return (prompt.Address, prompt.SaveToContact);
    }

    /// <summary>Recipient-side counterpart to SendAttachmentViaFtpAsync() —
    /// downloads the offered file into the configured save folder under a
    /// collision-free name, with its own progress window. Calls back on the
    /// UI thread with the result and the actual saved path.</summary>
    public static async Task ReceiveFtpOfferAsync(
        NetworkMessageHeader header, string senderName,
        string sanitizedName, string destFolder,
        Action<NetworkSendResult, string?> done)
    {
        using var cts = new CancellationTokenSource();
        FtpTransferWindow? window = null;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            window = new FtpTransferWindow(
                $"Downloading {sanitizedName} from {senderName} via FTP...",
                header.FileSizeBytes ?? 0, cts);
            window.Show();
        });

        NetworkSendResult result;
        string? savedPath;
        try
        {
            var progress = new Progress<long>(received =>
                Dispatcher.UIThread.Post(() => window?.ReportProgress(received)));

            (result, savedPath) = await FtpRelay.DownloadAsync(
                header.FtpHost ?? "", header.FtpPort, header.FtpRemoteDirectory ?? "/",
                header.FtpUsername ?? "", header.FtpPassword ?? "", header.FtpUseSsl,
                header.FtpRemoteFileName ?? "", destFolder, sanitizedName, progress, cts.Token);
        }
        catch (OperationCanceledException)
        {
            result = NetworkSendResult.Fail("Cancelled.");
            savedPath = null;
        }
        finally
        {
            Dispatcher.UIThread.Post(() => window?.SafeClose());
        }

        Dispatcher.UIThread.Post(() => done(result, savedPath));
    }

    public delegate Task<NetworkSendResult> FtpOfferSender(
        NetworkPeer peer, string fileName, long sizeBytes, NetworkFileKind kind,
        string host, int port, string user, string password, string remoteDir, string remoteFileName, bool useSsl);
}
