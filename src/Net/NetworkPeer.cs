using System;

namespace ZaldeDor.Net;

/// <summary>What a copy says about itself to its contacts. Invisible contacts are left out of Who's Online.</summary>
public enum UserStatus { Online, Away, DND, Invisible, BRB }

/// <summary>
/// One address-book contact: another CymeRex copy, known by the id it announces. A contact the
/// user did not add lands here unapproved ("Pending Approval"); a locked-out one is refused.
/// </summary>
public sealed class NetworkPeer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string? Email { get; set; }
    /// <summary>The status the contact last sent; null until it sends one.</summary>
    public UserStatus? Status { get; set; }
    public DateTime LastSeenUtc { get; set; }
    /// <summary>Items from an approved contact are saved without asking.</summary>
    public bool Approved { get; set; }
    public bool AddedByUser { get; set; }
    public bool LockedOut { get; set; }

    public string DisplayAddress => $"{Host}:{Port}";
}

/// <summary>A copy seen through a discovery notice on the local network.</summary>
public sealed class DiscoveredPeer
{
    public string PeerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
}
