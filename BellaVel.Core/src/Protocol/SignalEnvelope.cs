/*
 * Wraps every payload for transport. A header names the kind, sender, recipients, send time and
 * channel, and Payload holds the encoded bytes of the type that Kind identifies.
 */
using MessagePack;

namespace BellaVel.Core.Protocol;

/// <summary>
/// The only unit written to the wire. <see cref="To"/> is a recipient list:
/// empty means broadcast to the server's current roster, non-empty means a
/// direct send to exactly those clients.
/// </summary>
[MessagePackObject]
public sealed class SignalEnvelope
{
    /// <summary>
    /// Defaults to the current version, 2, for envelopes built locally.
    /// </summary>
    [Key(0)] public ushort Version { get; set; } = ProtocolVersion.Current;
    [Key(1)] public PayloadKind Kind { get; set; }

    /// <summary>Unique per logical message; also the application-level dedupe key.</summary>
    [Key(2)] public Guid MessageId { get; set; }

    /// <summary>
    /// WellKnownIds.Server, which is Guid.Empty, marks envelopes sent by the server.
    /// </summary>
    [Key(3)] public Guid From { get; set; }

    /// <summary>Recipient ClientIds. Empty = broadcast to everyone present.</summary>
    [Key(4)] public Guid[] To { get; set; } = [];

    /// <summary>
    /// UTC ticks, read back through SentUtc.
    /// </summary>
    [Key(5)] public long SentUtcTicks { get; set; }

    /// <summary>Opaque MessagePack bytes of the payload type named by Kind.</summary>
    [Key(6)] public byte[] Payload { get; set; } = [];

    [Key(7)] public MessageProtection Protection { get; set; }

    /// <summary>
    /// Which channel <see cref="Payload"/> is encrypted under.
    /// <see cref="Guid.Empty"/> is the pre-channels epoch.
    /// </summary>
    [Key(8)] public Guid ChannelId { get; set; }
    /// <summary>Which revision of that channel encrypted it.</summary>
    [Key(9)] public long ChannelRevision { get; set; }

    [IgnoreMember]
    public DateTimeOffset SentUtc => new(SentUtcTicks, TimeSpan.Zero);

    /// <summary>
    /// Example: To = [] gives true and a roster-wide send, while To with one id gives false.
    /// </summary>
    [IgnoreMember]
    public bool IsBroadcast => To.Length == 0;

    /// <summary>
    /// A new envelope for one payload: the current version, the payload's own Kind, a fresh
    /// MessageId, the send time now, and the payload serialized in the clear.
    /// </summary>
    public static SignalEnvelope Create<T>(Guid from, T payload, Guid[] to) where T : IPayload => new()
    {
        Version = ProtocolVersion.Current,
        Kind = T.Kind,
        MessageId = Guid.NewGuid(),
        From = from,
        To = to,
        SentUtcTicks = DateTime.UtcNow.Ticks,
        Payload = BellaVelSerializer.Serialize(payload)
    };

    /// <summary>Reads the (unprotected) payload as T, the type that Kind names.</summary>
    public T Unpack<T>() where T : IPayload => BellaVelSerializer.Deserialize<T>(Payload);
}
