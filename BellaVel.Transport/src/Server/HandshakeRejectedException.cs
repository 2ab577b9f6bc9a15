/*
 * Defines the exception raised when the server turns the hello handshake away; it carries the
 * server's reason and its detail text, which is also the message.
 */
using BellaVel.Core.Messages;

namespace BellaVel.Transport.Server;

/// <summary>Thrown when the server answers the handshake with HelloRejected.</summary>
public sealed class HandshakeRejectedException(RejectReason reason, string detail) : Exception(detail)
{
    public RejectReason Reason { get; } = reason;
    public string Detail { get; } = detail;
}
