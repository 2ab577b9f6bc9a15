/*
 * Numeric payload identifiers in blocks starting at 1, 20, 40, 60 and 80, for handshake, roster,
 * chat, file transfer and ICE messages.
 */
namespace BellaVel.Core.Protocol;

public enum PayloadKind : ushort
{
    /// <summary>
    /// Zero is also the enum's default value.
    /// </summary>
    Unknown = 0,
    HelloRequest = 1,
    HelloChallenge = 2,
    HelloResponse = 3,
    HelloAccepted = 4,
    HelloRejected = 5,
    Goodbye = 6,
    RosterSnapshot = 20,
    PeerJoined = 21,
    PeerLeft = 22,
    PresenceUpdate = 23,
    ChatMessage = 40,
    TypingIndicator = 41,
    DeliveryReceipt = 42,
    FileOffer = 60,
    FileAccept = 61,
    FileReject = 62,
    FileChunk = 63,
    FileComplete = 64,
    FileCancel = 65,
    IceOffer = 80,
    IceAnswer = 81,
    IceCandidate = 82,
    IceFailed = 83
}
