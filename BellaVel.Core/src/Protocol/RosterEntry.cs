/*
 * Describes one connected client as the server reports it in rosters and join notices, serialized
 * by MessagePack under fixed integer keys.
 */
using MessagePack;

namespace BellaVel.Core.Protocol;

/// <summary>
/// A live client in the server's in-memory roster. There is deliberately no
/// history: entries exist only while connected.
/// </summary>
[MessagePackObject]
public sealed class RosterEntry
{
    [Key(0)] public Guid ClientId { get; set; }
    [Key(1)] public string DisplayName { get; set; } = string.Empty;
    [Key(2)] public UserStatus Status { get; set; }
    [Key(3)] public ClientKind Kind { get; set; }
    [Key(4)] public uint Color { get; set; }
    [Key(5)] public string ClientVersion { get; set; } = string.Empty;
    /// <summary>
    /// UTC ticks, which StatusChangedUtc turns into a zero-offset DateTimeOffset.
    /// </summary>
    [Key(6)] public long StatusChangedUtcTicks { get; set; }
    [Key(7)] public string RemoteAddress { get; set; } = string.Empty;
    [Key(8)] public Guid[] ChannelIds { get; set; } = [];

    /// <summary>
    /// Not serialized and rebuilt on each read; the DateTimeOffset constructor throws if the ticks
    /// are out of range.
    /// </summary>
    [IgnoreMember]
    public DateTimeOffset StatusChangedUtc => new(StatusChangedUtcTicks, TimeSpan.Zero);
}
