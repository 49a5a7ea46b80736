using System;

namespace ZaldeDor.Net;

/// <summary>What one connection carries. Status and FtpOffer never show in the chat log as such.</summary>
public enum NetworkMessageKind { Text, File, Status, FtpOffer }

/// <summary>Decides whether a received file pops up an image viewer, a video player, or neither.</summary>
public enum NetworkFileKind { Other, Image, Video }

/// <summary>
/// The header every connection starts with, sent encrypted. A file's bytes follow it; an FTP
/// offer carries the sender's server and login instead, for the receiver to fetch the file.
/// </summary>
public sealed class NetworkMessageHeader
{
    public NetworkMessageKind Kind { get; set; }
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    /// <summary>The sender's listening port, so a reply can reach it.</summary>
    public int SenderPort { get; set; }
    public UserStatus? Status { get; set; }
    public string? Text { get; set; }
    public string? FileName { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? FtpHost { get; set; }
    public int FtpPort { get; set; }
    public string? FtpRemoteDirectory { get; set; }
    public string? FtpUsername { get; set; }
    public string? FtpPassword { get; set; }
    public string? FtpRemoteFileName { get; set; }
    public bool FtpUseSsl { get; set; }
}

/// <summary>One line of the Chat Channel log. Status is updated in place as a send goes on.</summary>
public sealed class NetworkLogEntry
{
    public DateTime Time { get; set; } = DateTime.Now;
    public bool Outgoing { get; set; }
    public bool ViaEmail { get; set; }
    public bool ViaFtp { get; set; }
    public string PeerId { get; set; } = "";
    public string PeerName { get; set; } = "";
    public string PeerHost { get; set; } = "";
    public string Status { get; set; } = "";
    public string TextBody { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long FileSizeBytes { get; set; }
    public NetworkMessageKind Kind { get; set; }
    public NetworkFileKind FileKind { get; set; }
}

/// <summary>How a send (or a receiver's answer to it) went; Message is ready to show.</summary>
public sealed record NetworkSendResult(bool Success, string Message)
{
    public static NetworkSendResult Ok(string message) => new(true, message);
    public static NetworkSendResult Fail(string message) => new(false, message);
}
