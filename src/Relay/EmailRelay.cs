/*
 * Sends plain-text email with optional file attachments through an SMTP server described in
 * AppSettings, and reports success or failure as a NetworkSendResult instead of throwing.
 * SendAsync checks the configuration, the recipient and every attachment before it builds
 * anything, so a bad file fails without opening a connection. It then builds a MIME message, picks
 * a TLS mode from the SSL flag and port, authenticates only when a username is set, and sends.
 * SendTestAsync takes the same path and mails the sender address itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ZaldeDor.Net;
using ZaldeDor.Settings;

namespace ZaldeDor.Relay
{
    public static class EmailRelay
    {
        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes; the L suffix keeps the product a long.
        /// </summary>
        public const long MaxAttachmentBytes = 25L * 1024 * 1024;

        /// <summary>
        /// Only the host and sender address must be non-blank; port, credentials and SSL are not
        /// checked here.
        /// </summary>
        public static bool IsConfigured(AppSettings settings) =>
            !string.IsNullOrWhiteSpace(settings.EmailSmtpHost) &&
            !string.IsNullOrWhiteSpace(settings.EmailFromAddress);

        /// <summary>Send to a specific address (per-user Settings > Network > Email addresses).</summary>
        public static async Task<NetworkSendResult> SendAsync(
            AppSettings settings, string toAddress, string subject, string body,
            List<string>? attachmentPaths = null)
        {
            if (!IsConfigured(settings))
                return NetworkSendResult.Fail("Email isn't set up yet — add an SMTP server in Settings > Network > Email.");
            if (string.IsNullOrWhiteSpace(toAddress))
                return NetworkSendResult.Fail("No email address to send to.");

            // A null list becomes empty so both loops below run without a null check.
            attachmentPaths ??= new List<string>();
            foreach (var path in attachmentPaths)
            {
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists)
                        return NetworkSendResult.Fail($"{Path.GetFileName(path)} no longer exists.");
                    // The test is strictly greater, so a file of exactly 26,214,400 bytes passes;
                    // a 30,000,000-byte file fails, reported as 30000000 / 1048576 = 28 MB after
                    // integer division.
                    if (info.Length > MaxAttachmentBytes)
                        return NetworkSendResult.Fail(
                            $"{Path.GetFileName(path)} is too large to email ({info.Length / 1048576} MB > {MaxAttachmentBytes / 1048576} MB limit).");
                }
                catch (Exception ex)
                {
                    // Any exception from inspecting the file, such as a malformed path, becomes a
                    // failure result that names the file.
                    return NetworkSendResult.Fail($"Could not read {Path.GetFileName(path)}: {ex.Message}");
                }
            }

            try
            {
                var message = new MimeMessage();
                // The display name comes from the shared NetworkSettings instance, not from the
                // settings argument.
                message.From.Add(new MailboxAddress(
                    NetworkSettings.Instance.LocalDisplayName, settings.EmailFromAddress));
                // Parse throws on a malformed address, and the catch below turns that into a
                // failure result.
                message.To.Add(MailboxAddress.Parse(toAddress));
                message.Subject = subject;

                var builder = new BodyBuilder { TextBody = body };
                foreach (var path in attachmentPaths)
                    builder.Attachments.Add(path);
                message.Body = builder.ToMessageBody();

                using var client = new SmtpClient();
                // 30000 ms, or 30 seconds per operation.
                client.Timeout = 30000;
                var secure = settings.EmailEnableSsl
                    ? (settings.EmailSmtpPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls)
                    : SecureSocketOptions.None;
                // With SSL enabled: implicit TLS on port 465, otherwise STARTTLS is required and
                // the connection fails if the server does not offer it.
                await client.ConnectAsync(settings.EmailSmtpHost.Trim(), settings.EmailSmtpPort, secure);
                // The username is trimmed but the password is passed exactly as stored.
                if (!string.IsNullOrEmpty(settings.EmailSmtpUsername))
                    await client.AuthenticateAsync(settings.EmailSmtpUsername.Trim(), settings.EmailSmtpPassword);
                await client.SendAsync(message);
                await client.DisconnectAsync(true);
                Console.WriteLine("[relay] email sent");
                return NetworkSendResult.Ok("Delivered via Email");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[relay] email send failed: " + ex.Message);
                return NetworkSendResult.Fail("Email send failed: " + ex.Message);
            }
        }

        /// <summary>Emails the current email settings address a test message.</summary>
        public static Task<NetworkSendResult> SendTestAsync(AppSettings settings) =>
            SendAsync(settings, settings.EmailFromAddress, "CymeRex Test Email",
                "This is a test email from CymeRex's Chat Channel. If you received this, your email settings are working.");
    }
}
