/*
 * Holds the route to a single peer. The server path is always available, and an optional
 * IceSession takes over once its chat channel opens. State moves from Relayed to Direct when the
 * session raises Opened. It moves back to Relayed when the session fails, a direct send throws, the
 * peer signals IceFailed or offers a new session, or this end signs in again, and it becomes
 * Disconnected on dispose. _gate guards _ice and _state
 * together and is released before any await or event. Only the end with the smaller id starts
 * negotiation in TryUpgradeAsync. The other end creates its session when the offer arrives through
 * HandleSignalAsync, and every signalling step travels over the server.
 */
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Transport;
using BellaVel.Transport.Server;

namespace BellaVel.Transport.Peers;

/// <summary>
/// The relayed path to one peer: the server, which sees only ciphertext.
/// </summary>
/// <remarks>
/// <para>
/// This is the path the protocol guarantees, carrying everything from connect and full sync
/// onwards. A direct link is then negotiated over it and, once open, carries the latency-sensitive
/// traffic; the relayed path remains underneath both for bootstrap and as the fallback whenever the
/// direct link is absent or drops — a failed upgrade degrades a call's latency, it does not stop it.
/// </para>
/// </remarks>
public sealed class PeerLink : IAsyncDisposable
{
    private readonly Guid _selfId;
    private readonly ServerConnection _server;
    private readonly IReadOnlyList<IceServerConfig> _iceServers;
    /// <summary>
    /// Protects _ice and _state as a pair; it is held only for reads and swaps, never across an
    /// await or while an event is raised.
    /// </summary>
    private readonly Lock _gate = new();

    private IceSession? _ice;
    /// <summary>
    /// Starts as Relayed because the server path is usable as soon as the link is constructed.
    /// </summary>
    private LinkState _state = LinkState.Relayed;

    internal PeerLink(Guid selfId, Guid peerId, ServerConnection server, IReadOnlyList<IceServerConfig> iceServers)
    {
        _selfId = selfId;
        PeerId = peerId;
        _server = server;
        _iceServers = iceServers;
    }

    /// <summary>The remote end's client id.</summary>
    public Guid PeerId { get; }

    /// <summary>Which path this peer's traffic is currently taking.</summary>
    public LinkState State
    {
        get { using (_gate.EnterScope()) { return _state; } }
    }

    /// <summary>Raised when the chosen path changes, in either direction.</summary>
    public event EventHandler<LinkState>? StateChanged;

    /// <summary>A decrypted, source-verified envelope from this peer, whichever path carried it.</summary>
    public event EventHandler<SignalEnvelope>? EnvelopeReceived;

    /// <summary>
    /// How much reliable data is queued on the direct link behind everything already serialised.
    /// Zero whenever the relayed path is in use — there is no shared queue to back up on it.
    /// </summary>
    public long BufferedBulkBytes
        => State is LinkState.Direct ? Session()?.BufferedBulkBytes ?? 0 : 0;

    /// <summary>How the direct connection reaches this peer, or null while traffic is not taking the direct path.</summary>
    public LinkPath? Path
        => State is LinkState.Direct ? Session()?.DescribePath() : null;

    /// <summary>True when this end opens the direct connection — the peer with the smaller id, so neither side initiates twice.</summary>
    public bool IsInitiator => _selfId.CompareTo(PeerId) < 0;

    /// <summary>Sends an envelope to this peer over the fastest path currently open.</summary>
    public ValueTask SendAsync(SignalEnvelope envelope, CancellationToken cancellationToken = default)
        => SendAsync(envelope, SendPath.Automatic, cancellationToken);

    /// <summary>
    /// Sends an envelope down a chosen path: <see cref="SendPath.ForceRelay"/> keeps it on the server,
    /// any other path takes the direct link's matching channel while it is open (else the server).
    /// </summary>
    public async ValueTask SendAsync(SignalEnvelope envelope, SendPath path, CancellationToken cancellationToken = default)
    {
        // Called before any path is chosen, so its check applies equally to direct and relayed
        // sends.
        _server.RequireMessageConnection();

        IceSession? ice;
        using (_gate.EnterScope())
        {
            // The session is read under the lock. ForceRelay, or any state other than Direct,
            // yields null and sends the envelope through the server.
            ice = path is not SendPath.ForceRelay && _state is LinkState.Direct ? _ice : null;
        }

        // IsOpen is checked again outside the lock because the chat channel can close after
        // promotion without the state having changed yet.
        if (ice is { IsOpen: true })
        {
            try
            {
                await ice.SendAsync(envelope, path).ConfigureAwait(false);
                return;
            }
            catch (Exception)
            {
                // The channel dropped between the check and the send; fall back to the server path.
                Demote("the direct link dropped");
            }
        }

        // Reached for ForceRelay, a missing or closed session, or after a failed direct send.
        // Each envelope is therefore tried at most once per path.
        await _server.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Negotiates a direct path if this end is the one responsible for opening it.
    /// Safe to call repeatedly; a no-op while a session is already underway.
    /// </summary>
    public async Task TryUpgradeAsync()
    {
        // For example, if this end's id compares lower than the peer's, this end sends the offer
        // and the peer only answers.
        if (!IsInitiator)
        {
            return; // the peer holds the lower id and will open the session toward us
        }

        IceSession ice;
        using (_gate.EnterScope())
        {
            // Any existing session, whether offered or answered, blocks a second negotiation until
            // Demote clears it.
            if (_ice is not null)
            {
                return;
            }

            // A fresh session id is drawn for every attempt and stamped on the offer and on each
            // candidate this end gathers. The session is kept in a local, since the field may be
            // cleared or replaced once the lock is released.
            _ice = ice = IceSession.CreateOfferer(Guid.NewGuid(), PeerId, _iceServers, _server.Protector);
        }

        // Wired before CreateOfferAsync, because setting the local description there begins
        // gathering candidates that must be forwarded.
        Wire(ice);
        try
        {
            var offer = await ice.CreateOfferAsync().ConfigureAwait(false);
            // The offer travels over the server, addressed to this peer alone.
            await _server.SendAsync(offer, [PeerId]).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A session whose offer never went out is dropped, so a later call can try again.
            Demote("the offer could not be sent", ice);
            throw;
        }
    }

    /// <summary>Feeds in a decrypted signalling step received from the server connection.</summary>
    public async Task HandleSignalAsync(SignalEnvelope envelope)
    {
        switch (envelope.Kind)
        {
            case PayloadKind.IceOffer:
                await AcceptOfferAsync(envelope.Unpack<IceOffer>()).ConfigureAwait(false);
                break;

            case PayloadKind.IceAnswer:
                // With no current session, for example just after a demotion, an answer or
                // candidate is ignored rather than starting one.
                Session()?.AcceptAnswer(envelope.Unpack<IceAnswer>());
                break;

            case PayloadKind.IceCandidate:
                Session()?.AddRemoteCandidate(envelope.Unpack<IceCandidate>());
                break;

            case PayloadKind.IceFailed:
                // A failure reported by the peer drops this end's session too, so both ends return
                // to the server path.
                Demote(envelope.Unpack<IceFailed>().Reason);
                break;
        }
    }

    private async Task AcceptOfferAsync(IceOffer offer)
    {
        // Signalling steps are matched on their session id: an offer for another session means the
        // opening end started over, so the session it left is dropped before the new one is answered.
        if (Session() is { } current && current.SessionId != offer.SessionId)
        {
            Demote("the peer started a new session");
        }

        IceSession ice;
        bool created;
        using (_gate.EnterScope())
        {
            // An offer while a session already exists is answered on that session rather than
            // starting a second negotiation.
            created = _ice is null;
            _ice ??= IceSession.CreateAnswerer(offer.SessionId, PeerId, _iceServers, _server.Protector);
            // The answerer's session takes the offer's session id, so both ends stamp their
            // candidates with the same id.
            ice = _ice;
        }

        // Wired before the offer is accepted, since gathering begins when the answer is set as the
        // local description; a session that already existed is wired already.
        if (created)
        {
            Wire(ice);
        }
        var answer = await ice.AcceptOfferAsync(offer).ConfigureAwait(false);
        await _server.SendAsync(answer, [PeerId]).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a snapshot; the session can be replaced or cleared as soon as the lock is released.
    /// </summary>
    private IceSession? Session() { using (_gate.EnterScope()) { return _ice; } }

    private void Wire(IceSession session)
    {
        // Forward each gathered candidate to the peer as it arrives (trickle ICE). The handler is
        // async and the event may fire from any thread, so swallowing an exception is what keeps
        // a transient send failure from tearing the process down.
        session.CandidateGathered += async (_, candidate) =>
        {
            try
            {
                await _server.SendAsync(candidate, [PeerId]).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Best effort: remaining candidates and the relayed path keep the link together.
            }
        };
        // Envelopes from the direct path are re-raised on this link, so subscribers see a single
        // stream whichever path carried them.
        session.EnvelopeReceived += (_, envelope) => EnvelopeReceived?.Invoke(this, envelope);
        session.Opened += (_, _) => Promote();
        session.Failed += (_, reason) => Demote(reason, session);
    }

    private void Promote()
    {
        using (_gate.EnterScope())
        {
            // A repeated Opened from the same session changes nothing and raises no second
            // StateChanged.
            if (_state is LinkState.Direct)
            {
                return;
            }

            _state = LinkState.Direct;
        }

        StateChanged?.Invoke(this, LinkState.Direct);
    }

    internal void Demote(string reason, IceSession? failed = null)
    {
        IceSession? stale;
        using (_gate.EnterScope())
        {
            // Already relayed with no session, or disposed, means there is nothing to drop, and no
            // StateChanged is raised. A failure that arrives after its session was dropped must not
            // drop the one that followed it.
            if (_state is LinkState.Relayed && _ice is null || _state is LinkState.Disconnected || failed is not null && failed != _ice)
            {
                return;
            }

            // The session is detached under the lock so that a later TryUpgradeAsync can start a
            // new one.
            stale = _ice;
            _ice = null;
            _state = LinkState.Relayed;
        }

        // Disposal is started but not awaited, because Demote is synchronous and runs from event
        // handlers and catch blocks.
        _ = stale?.DisposeAsync();
        StateChanged?.Invoke(this, LinkState.Relayed);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        IceSession? ice;
        using (_gate.EnterScope())
        {
            ice = _ice;
            _ice = null;
            // After dispose, State reports Disconnected; no StateChanged is raised for this transition.
            _state = LinkState.Disconnected;
        }

        if (ice is not null)
        {
            await ice.DisposeAsync().ConfigureAwait(false);
        }
    }
}
