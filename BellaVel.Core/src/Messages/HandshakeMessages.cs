/*
 * Carries the handshake messages in order: the client's HelloRequest, the server's HelloChallenge,
 * the client's HelloResponse, then either HelloAccepted with roster, ICE servers and channel
 * grants, or HelloRejected with a reason. Goodbye ends a session. Each class names its PayloadKind
 * through a static Kind, and MessagePack places its fields on the wire by their Key numbers.
 */
using BellaVel.Core.Protocol;
using MessagePack;

namespace BellaVel.Core.Messages;

/// <summary>
/// First message on every TLS connection, from client to server.
/// </summary>
[MessagePackObject]
public sealed class HelloRequest : IPayload
{
    /// <summary>
    /// Static, so it is not serialized; it pairs the class with the Kind an envelope declares.
    /// </summary>
    public static PayloadKind Kind => PayloadKind.HelloRequest;

    [Key(0)] public Guid ClientId { get; set; }
    [Key(1)] public string DisplayName { get; set; } = string.Empty;
    [Key(2)] public ClientKind ClientKind { get; set; }
    [Key(3)] public uint Color { get; set; }

    [Key(4)] public string ClientVersion { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the current version, so a request built without setting it claims version 2.
    /// </summary>
    [Key(5)] public ushort ProtocolVersion { get; set; } = BellaVel.Core.Protocol.ProtocolVersion.Current;

    /// <summary>X.509 SubjectPublicKeyInfo for this client identity.</summary>
    [Key(6)] public byte[] DevicePublicKey { get; set; } = [];

    /// <summary>Required for first enrollment; ignored for known devices.</summary>
    [Key(7)] public string EnrollmentToken { get; set; } = string.Empty;
}

/// <summary>
/// Server's challenge. Its certificate is already known from TLS; the
/// fingerprint here lets a pinned device reject a swapped certificate even
/// when TLS validation is being bypassed by an unpinned first-run client.
/// </summary>
[MessagePackObject]
public sealed class HelloChallenge : IPayload
{
    public static PayloadKind Kind => PayloadKind.HelloChallenge;

    /// <summary>
    /// Challenge bytes that open the transcript the HelloResponse proof covers.
    /// </summary>
    [Key(0)] public byte[] Nonce { get; set; } = [];
    [Key(1)] public string ServerCertFingerprint { get; set; } = string.Empty;
    [Key(2)] public Guid ServerId { get; set; }
    [Key(3)] public bool RequiresDeviceRegistration { get; set; }
    [Key(4)] public bool RequiresChannels { get; set; }
}

/// <summary>
/// Client proof: HMAC-SHA256 over
/// nonce || serverCert || serverId || clientId || version || publicKey,
/// keyed by the enrollment token for enrolling devices. A registered device
/// identifies itself with a P-256 signature over the same transcript.
/// </summary>
[MessagePackObject]
public sealed class HelloResponse : IPayload
{
    public static PayloadKind Kind => PayloadKind.HelloResponse;

    /// <summary>
    /// Filled by an enrolling device; a registered device answers with DeviceSignature instead.
    /// </summary>
    [Key(0)] public byte[] Proof { get; set; } = [];
    [Key(1)] public byte[] DeviceSignature { get; set; } = [];
}

[MessagePackObject]
public sealed class HelloAccepted : IPayload
{
    public static PayloadKind Kind => PayloadKind.HelloAccepted;

    [Key(0)] public string ServerVersion { get; set; } = string.Empty;
    /// <summary>
    /// Clients present at acceptance, in the same shape as RosterSnapshot entries.
    /// </summary>
    [Key(1)] public RosterEntry[] Roster { get; set; } = [];

    /// <summary>
    /// ICE servers the client should use for WebRTC. Pushed here once rather
    /// than configured per client, and refreshed on reconnect.
    /// </summary>
    [Key(2)] public IceServerConfig[] IceServers { get; set; } = [];

    /// <summary>This device's current channels and their shared keys.</summary>
    [Key(3)] public BellaVel.Core.Management.ChannelGrant[] Channels { get; set; } = [];
}

[MessagePackObject]
public sealed class HelloRejected : IPayload
{
    public static PayloadKind Kind => PayloadKind.HelloRejected;

    /// <summary>
    /// Declared before Reason but placed after it, because MessagePack orders fields by Key number,
    /// so Reason is written first at key 0.
    /// </summary>
    [Key(1)] public string Detail { get; set; } = string.Empty;
    [Key(0)] public RejectReason Reason { get; set; }
}

/// <summary>Clean shutdown notice for a peer's leave event.</summary>
[MessagePackObject]
public sealed class Goodbye : IPayload
{
    public static PayloadKind Kind => PayloadKind.Goodbye;

    [Key(0)] public string Reason { get; set; } = string.Empty;
}
