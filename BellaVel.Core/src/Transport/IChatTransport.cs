/*
 * Defines link, route and candidate enums and the transport contract: callers send envelopes
 * asynchronously, and incoming envelopes and closure arrive through events.
 */
using BellaVel.Core.Protocol;

namespace BellaVel.Core.Transport;

/// <summary>
/// Stored as one byte, running from 0 for Disconnected to 3 for Direct.
/// </summary>
public enum LinkState : byte
{
    Disconnected,
    Connecting,
    Relayed,
    Direct
}

public enum LinkRoute : byte
{
    Unknown,
    LocalNetwork,
    NatTraversal,
    TurnRelay
}

public enum IceCandidateKind : byte
{
    Unknown,
    Host,
    ServerReflexive,
    PeerReflexive,
    Relay
}

public enum SendPath : byte
{
    Automatic,
    ForceRelay,
    /// <summary>The direct link's bulk channel while it is open, else the server: large file transfers.</summary>
    BulkFile
}

public interface IChatTransport : IAsyncDisposable
{
    LinkState State { get; }
    ValueTask SendAsync(SignalEnvelope envelope, CancellationToken cancellationToken = default);
    event EventHandler<SignalEnvelope>? EnvelopeReceived;
    event EventHandler<TransportClosedEventArgs>? Closed;
}
