/*
 * Defines the server's presence notices and the client's status update. The snapshot lists
 * everyone present, while PeerJoined and PeerLeft each report a single change: a join carries a
 * full RosterEntry and a leave only the ClientId. PresenceUpdate changes one client's status.
 */
using BellaVel.Core.Protocol;
using MessagePack;

namespace BellaVel.Core.Messages;

/// <summary>Server -> client after authentication: everyone currently present.</summary>
[MessagePackObject]
public sealed class RosterSnapshot : IPayload
{
    public static PayloadKind Kind => PayloadKind.RosterSnapshot;

    [Key(0)] public RosterEntry[] Entries { get; set; } = [];
}

[MessagePackObject]
public sealed class PeerJoined : IPayload
{
    public static PayloadKind Kind => PayloadKind.PeerJoined;
    [Key(0)] public RosterEntry Entry { get; set; } = new();
}

[MessagePackObject]
public sealed class PeerLeft : IPayload
{
    public static PayloadKind Kind => PayloadKind.PeerLeft;
    [Key(0)] public Guid ClientId { get; set; }
}

/// <summary>
/// Broadcast presence change. Display name and colour travel with status so a
/// relaunched client reclaims its identity even after the server restarts.
/// </summary>
[MessagePackObject]
public sealed class PresenceUpdate : IPayload
{
    public static PayloadKind Kind => PayloadKind.PresenceUpdate;

    [Key(0)] public Guid ClientId { get; set; }
    [Key(1)] public UserStatus Status { get; set; }
    /// <summary>
    /// Nullable like Color, so an update may omit name or colour, and MessagePack then writes nil.
    /// </summary>
    [Key(2)] public string? DisplayName { get; set; }
    [Key(3)] public uint? Color { get; set; }
    [Key(4)] public long StatusChangedUtcTicks { get; set; }
}
