/*
 * Lists every payload kind as a ushort wire value, grouped into blocks that start at 1, 20, 40,
 * 60, 80, 100 and 120.
 */
using MessagePack;

namespace BellaVel.Core.Protocol;

/// <summary>
/// Protocol payload discriminator. Values are wire format: never renumber,
/// only append. Unknown values must be rejected, not guessed at.
/// </summary>
public enum PayloadKind : ushort
{
    /// <summary>
    /// Zero is also the enum's default value.
    /// </summary>
    Unknown = 0,
    HelloRequest = 1,
    HelloChallenge,
    HelloResponse,
    HelloAccepted,
    HelloRejected,
    Goodbye,

    RosterSnapshot = 20,
    PeerJoined,
    PeerLeft,
    PresenceUpdate,
    /// <summary>
    /// Implicit values continue the block, so Ping is 24 and Pong is 25.
    /// </summary>
    Ping,
    Pong,

    ChatMessage = 40,
    TypingIndicator,
    DeliveryReceipt,

    FileOffer = 60,
    FileAccept,
    FileReject,
    FileChunk,
    FileComplete,
    FileCancel,

    // WebRTC signaling for direct transfers: SDP offer/answer and trickled
    // ICE candidates through the existing encrypted, signed relay.
    IceOffer = 80,
    IceAnswer,
    IceCandidate,
    /// <summary>
    /// Value 83, the last of the contiguous 80..83 run that PayloadPolicy.IsEndToEnd tests.
    /// </summary>
    IceFailed,

    ManagementRequest = 100,
    ManagementResponse,
    RotateKeyRequest,

    CertificateRequest = 120,
    CertificateResponse,
    ChannelRotation,
}
