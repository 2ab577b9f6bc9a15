/*
 * Defines the exception raised when a send stops partway; it carries a copy of the recipients
 * already submitted and the one recipient whose delivery is unknown.
 */
namespace BellaVel.Transport.Peers;

/// <summary>Thrown when a server notice means already-submitted recipients must not receive this byte-identical send.</summary>
public sealed class ChatSendInterruptedException : Exception {
    public ChatSendInterruptedException(IReadOnlyDictionary<Guid, Guid> submitted, Guid uncertainRecipient, Exception cause)
        : base("The message send was interrupted. Some recipients may already have received it.", cause) {
        // Copied so that later changes to the caller's dictionary do not alter the exception.
        Submitted = new Dictionary<Guid, Guid>(submitted);
        UncertainRecipient = uncertainRecipient;
    }

    public IReadOnlyDictionary<Guid, Guid> Submitted { get; }
    public Guid UncertainRecipient { get; }
}
