/*
 * Tells the listeners of a transport why it closed: the reason given, and the failure if one ended it.
 */
namespace BellaVel.Core.Transport;

/// <summary>Raised once when a transport stops carrying envelopes.</summary>
public sealed class TransportClosedEventArgs(string reason, Exception? error = null) : EventArgs
{
    public string Reason { get; } = reason;

    /// <summary>Null for an orderly close.</summary>
    public Exception? Error { get; } = error;
}
