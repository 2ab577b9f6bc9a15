/*
 * Classifies payload kinds by sender trust: one check lists the kinds a client may send, the other
 * picks those whose content the server relays without parsing. The second test works on numeric
 * ranges of PayloadKind, so it depends on each group staying contiguous.
 */
namespace BellaVel.Core.Protocol;

/// <summary>
/// Example: FileChunk (63) falls in 60..65, so both checks return true, while RosterSnapshot (20)
/// and ManagementRequest (100) fail both. Every kind inside the three ranges also appears in the
/// client list.
/// </summary>
public static class PayloadPolicy
{
    /// <summary>
    /// Payload kinds whose envelopes a client may legitimately originate.
    /// Everything else arriving from a client is forged.
    /// </summary>
    public static bool IsClientOriginated(PayloadKind kind) => kind is
        PayloadKind.HelloRequest or PayloadKind.HelloResponse or PayloadKind.Goodbye or
        PayloadKind.PresenceUpdate or PayloadKind.ChatMessage or PayloadKind.TypingIndicator or
        PayloadKind.DeliveryReceipt or
        PayloadKind.FileOffer or PayloadKind.FileAccept or PayloadKind.FileReject or
        PayloadKind.FileChunk or PayloadKind.FileComplete or PayloadKind.FileCancel or
        PayloadKind.IceOffer or PayloadKind.IceAnswer or PayloadKind.IceCandidate or
        PayloadKind.IceFailed;

    /// <summary>
    /// Payloads the server relays but never parses the content of. They must
    /// all be in <see cref="IsClientOriginated"/>.
    /// </summary>
    public static bool IsEndToEnd(PayloadKind kind) =>
        kind is >= PayloadKind.ChatMessage and <= PayloadKind.DeliveryReceipt
        or >= PayloadKind.FileOffer
            and <= PayloadKind.FileCancel
        or >= PayloadKind.IceOffer
            and <= PayloadKind.IceFailed;
}
