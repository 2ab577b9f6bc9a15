/*
 * Defines WebRTC configuration and signaling messages. The server hands out IceServerConfig
 * entries at login. Peers then exchange an IceOffer, an IceAnswer and any number of IceCandidate
 * messages, all tied together by one SessionId, and an IceFailed ends that session.
 */
using BellaVel.Core.Protocol;
using MessagePack;

namespace BellaVel.Core.Messages;

/// <summary>
/// STUN/TURN servers for WebRTC, one entry per URI. Sent by the server in
/// <see cref="HelloAccepted"/> so clients never hardcode infrastructure.
/// </summary>
[MessagePackObject]
public sealed class IceServerConfig
{
    [Key(0)] public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an entry for a server that needs no login, such as plain STUN, can leave both
    /// credentials unset.
    /// </summary>
    [Key(1)] public string? Username { get; set; }
    [Key(2)] public string? Credential { get; set; }
}

/// <summary>
/// WebRTC SDP offer, keyed by <see cref="SessionId"/>. Carried inside a
/// signed, channel-encrypted envelope addressed to the peer: the server only
/// relays it. SDP itself is hostile text, so receivers must parse it
/// defensively.
/// </summary>
[MessagePackObject]
public sealed class IceOffer : IPayload
{
    public static PayloadKind Kind => PayloadKind.IceOffer;

    /// <summary>
    /// IceAnswer, IceCandidate and IceFailed carry the same id for the same session, and the
    /// receiver matches them on it.
    /// </summary>
    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public string Sdp { get; set; } = string.Empty;
}

[MessagePackObject]
public sealed class IceAnswer : IPayload
{
    public static PayloadKind Kind => PayloadKind.IceAnswer;

    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public string Sdp { get; set; } = string.Empty;
}

/// <summary>
/// One trickled ICE candidate. The mid/index pair lets the receiver pass the
/// candidate straight to the WebRTC engine without reassembling SDP.
/// </summary>
[MessagePackObject]
public sealed class IceCandidate : IPayload
{
    public static PayloadKind Kind => PayloadKind.IceCandidate;

    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public string Candidate { get; set; } = string.Empty;
    [Key(2)] public string SdpMid { get; set; } = string.Empty;
    /// <summary>
    /// Zero-based index of the media line within the SDP; as a ushort it cannot exceed 65535.
    /// </summary>
    [Key(3)] public ushort SdpMLineIndex { get; set; }
}

/// <summary>
/// The offerer gave up on a session. The answerer treats it as a cancel.
/// Travels like the SDP above.
/// </summary>
[MessagePackObject]
public sealed class IceFailed : IPayload
{
    public static PayloadKind Kind => PayloadKind.IceFailed;

    [Key(0)] public Guid SessionId { get; set; }
    [Key(1)] public string Reason { get; set; } = string.Empty;
}
