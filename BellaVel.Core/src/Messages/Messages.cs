/*
 * Defines the end-to-end conversation payloads: chat text with optional attachments and
 * formatting, typing state, and receipts. The server relays them without reading them, so any
 * field placed here stays out of its view.
 */
using BellaVel.Core.Protocol;
using MessagePack;

namespace BellaVel.Core.Messages;

// Append-only key assignments: never renumber a key, only add new ones.

/// <summary>Text sent to a set of recipients.</summary>
[MessagePackObject]
public sealed class ChatMessage : IPayload
{
    public static PayloadKind Kind => PayloadKind.ChatMessage;

    [Key(0)] public string Text { get; set; } = string.Empty;
    /// <summary>
    /// References to separate file transfers; each TransferId matches the FileOffer and the chunks
    /// that carry the bytes.
    /// </summary>
    [Key(1)] public AttachmentRef[] Attachments { get; set; } = [];

    /// <summary>
    /// The subset of the outer envelope's To that the sender actually
    /// addressed (inside its broadcast), or empty for "the whole
    /// conversation". Inside the ciphertext so the server never learns who
    /// talked to whom.
    /// </summary>
    [Key(2)] public Guid[] AddressedTo { get; set; } = [];

    /// <summary>
    /// Per-message appearance override (nulls = the device's own font).
    /// Inside the ciphertext: how a sender's words look is theirs, not the
    /// relay's.
    /// </summary>
    [Key(3)] public string? FontFamily { get; set; }
    /// <summary>
    /// Not nullable, so it reads 0 whenever the sender left it unset.
    /// </summary>
    [Key(4)] public double FontSize { get; set; }
}

/// <summary>
/// Ephemeral. Never stored, never forwarded beyond the current To set.
/// </summary>
[MessagePackObject]
public sealed class TypingIndicator : IPayload
{
    public static PayloadKind Kind => PayloadKind.TypingIndicator;

    [Key(0)] public bool IsTyping { get; set; }
}

/// <summary>Confirms a specific message was received and decrypted.</summary>
[MessagePackObject]
public sealed class DeliveryReceipt : IPayload
{
    public static PayloadKind Kind => PayloadKind.DeliveryReceipt;

    /// <summary>
    /// The MessageId of the acknowledged envelope, the same value used as its dedupe key.
    /// </summary>
    [Key(0)] public Guid MessageId { get; set; }
    [Key(1)] public long ReceivedUtcTicks { get; set; }
}
