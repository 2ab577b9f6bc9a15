/*
 * Keeps a map from peer id to PeerLink in step with the roster. Links are opened for the initial
 * roster, on PeerJoined, and when a reconnect is reconciled; they are closed on PeerLeft or when a
 * peer is missing after a reconnect. Every server envelope passes through OnServerEnvelope, which
 * hands membership notices to the RosterTracker, ICE signalling to the sender's link, and
 * everything else to EnvelopeReceived alongside what links receive directly. SendToAsync fans a
 * payload out as one envelope per recipient, each sent through that peer's link. Nothing inbound
 * is routed until StartAsync subscribes to the server.
 */
using System.Collections.Concurrent;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Transport;
using BellaVel.Transport.Roster;
using BellaVel.Transport.Server;

namespace BellaVel.Transport.Peers;

/// <summary>
/// Owns one <see cref="PeerLink"/> per roster member and routes inbound traffic by role.
/// </summary>
/// <remarks>
/// <para>
/// Membership notices drive the link map, signalling envelopes (<c>IceOffer</c>, <c>IceCandidate</c>, …)
/// drive the direct-path handshake, and everything else is surfaced to the caller, whichever path
/// it arrived on.
/// </para>
/// <para>
/// <b>Exactly one link per peer.</b> A notice about a peer that already has a link keeps that link;
/// links are closed only when a peer leaves.
/// </para>
/// </remarks>
public sealed class PeerLinkManager : IAsyncDisposable
{
    private readonly ServerConnection _server;
    private readonly RosterTracker _roster;
    private readonly TransportOptions _options;
    /// <summary>
    /// Links can be opened concurrently from sends, roster notices and signalling; TryAdd in
    /// OpenLinkAsync decides which instance is kept.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PeerLink> _links = new();

    public PeerLinkManager(ServerConnection server, RosterTracker roster, TransportOptions options)
    {
        _server = server;
        _roster = roster;
        _options = options;
    }

    /// <summary>A decrypted, source-verified envelope from any peer, whichever path carried it.</summary>
    public event EventHandler<SignalEnvelope>? EnvelopeReceived;

    /// <summary>Raised when a peer's link opens, changes path, or closes — for the Peers control.</summary>
    public event EventHandler<PeerLink>? LinkStateChanged;

    /// <summary>The current link to every known peer.</summary>
    public IReadOnlyCollection<PeerLink> Links => [.. _links.Values];

    /// <summary>Which path traffic to this peer is taking, or <see cref="LinkState.Disconnected"/> if unknown.</summary>
    public LinkState StateOf(Guid peerId) => _links.TryGetValue(peerId, out var link) ? link.State : LinkState.Disconnected;

    /// <summary>How a specific peer's current direct connection is reaching them, for the Peers diagnostics — or <c>null</c> where none exists.</summary>
    public LinkPath? PathOf(Guid peerId) => _links.TryGetValue(peerId, out var link) ? link.Path : null;

    /// <summary>Builds a link for everyone already in the roster.</summary>
    public async Task StartAsync()
    {
        // Subscribed before the initial links are opened, so an envelope that arrives meanwhile is
        // already routed.
        _server.EnvelopeReceived += OnServerEnvelope;

        // The roster is seeded from the same list the loop below walks, so roster and links start
        // out matching.
        _roster.Reset(_server.InitialRoster);
        foreach (var entry in _server.InitialRoster)
        {
            // Awaited one at a time; each call returns quickly because any upgrade runs without
            // being awaited.
            await OpenLinkAsync(entry.ClientId).ConfigureAwait(false);
        }

        // Reconnect: the roster is taken fresh from the server and reconciled with the open links.
        _server.Reconnected += async (_, _) => await ResyncAsync().ConfigureAwait(false);
    }

    /// <summary>Sends a payload to every peer in the roster.</summary>
    public Task SendToAllAsync<T>(T payload, CancellationToken cancellationToken = default) where T : IPayload
        => SendToAsync(payload, [.. _roster.Entries.Select(e => e.ClientId)], cancellationToken);

    /// <summary>
    /// Sends an envelope to exactly the listed peers and nobody else.
    /// </summary>
    /// <remarks>
    /// Returns the message id of the copy sent to each recipient.
    /// </remarks>
    public async Task<IReadOnlyDictionary<Guid, Guid>> SendToAsync<T>(T payload, Guid[] recipients, CancellationToken cancellationToken = default) where T : IPayload
    {
        // Everything user-initiated requires the message connection.
        _server.RequireMessageConnection();

        // A failure mid-fanout must leave the caller knowing which copies went out.
        var sent = new Dictionary<Guid, Guid>(recipients.Length);

        // One conversation, one channel — but only when everyone names the same one; otherwise each
        // copy resolves its own channel.
        var commonChannel = _server.SharedChannelFor(recipients);

        // Fail before the first copy leaves, never partway through: every recipient of a chat must
        // have a channel key.
        if (payload is ChatMessage)
        {
            // The channel returned here is discarded. The loop only lets a recipient for which
            // ChannelFor throws stop the send before any copy leaves.
            foreach (var peerId in recipients)
            {
                _server.Protector.ChannelFor(peerId);
            }
        }

        foreach (var peerId in recipients)
        {
            try
            {
                // Non-chat payloads go out as built here: one envelope per recipient, each with
                // its own MessageId.
                var envelope = SignalEnvelope.Create(_options.ClientId, payload, [peerId]);
                if (payload is ChatMessage chat)
                {
                    // Each copy carries only the addressed ids that are the recipient itself or
                    // share the copy's channel.
                    var channel = commonChannel != Guid.Empty ? commonChannel : _server.Protector.ChannelFor(peerId);
                    // The chat is rebuilt for each recipient, carrying only the five fields set
                    // here. For example, recipients A and B on channel X and AddressedTo [A, B, C]
                    // with C not on X give A's copy [A, B].
                    envelope = SignalEnvelope.Create(_options.ClientId, new ChatMessage
                    {
                        Text = chat.Text,
                        Attachments = chat.Attachments,
                        FontFamily = chat.FontFamily,
                        FontSize = chat.FontSize,
                        AddressedTo = [.. chat.AddressedTo.Where(id => id == peerId || _server.ChannelsFor(id).Any(c => c.Id == channel))],
                    }, [peerId]);
                }

                // One channel id for the whole conversation.
                envelope.ChannelId = commonChannel;

                // Opening through OpenLinkAsync means a recipient without a link gets one, with
                // negotiation started, before its copy is sent.
                var link = await OpenLinkAsync(peerId).ConfigureAwait(false);
                await link.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                // A recipient is recorded only after its send has completed, so sent lists exactly
                // the copies that went out.
                sent[peerId] = envelope.MessageId;
            }
            catch (Exception exception) when (payload is ChatMessage)
            {
                // Only chat sends are wrapped with the partial result; for any other payload the
                // original exception propagates unchanged.
                throw new ChatSendInterruptedException(sent, peerId, exception);
            }
        }

        return sent;
    }

    /// <summary>Returns the existing link to a peer, creating one — and starting negotiation toward it — if it is new.</summary>
    public async Task<PeerLink> OpenLinkAsync(Guid peerId)
    {
        // Fast path: an existing link is returned without creating or raising anything.
        if (_links.TryGetValue(peerId, out var existing))
        {
            return existing;
        }

        // The link is built before it is known to be needed; if TryAdd loses, this instance is
        // disposed.
        var link = new PeerLink(_options.ClientId, peerId, _server, _server.IceServers);

        if (!_links.TryAdd(peerId, link))
        {
            // Lost a race with a concurrent OpenLinkAsync; release the one that was not kept.
            await link.DisposeAsync().ConfigureAwait(false);
            // The loser is disposed before the winner is returned, and no events were ever
            // attached to the loser.
            return _links[peerId];
        }

        // Subscribed only by the winner, so a discarded instance never forwards envelopes or state
        // changes.
        link.EnvelopeReceived += (_, envelope) => EnvelopeReceived?.Invoke(this, envelope);
        link.StateChanged += (_, _) => LinkStateChanged?.Invoke(this, link);
        // Raised once at creation, so the new link appears, in its Relayed state, before any path
        // change.
        LinkStateChanged?.Invoke(this, link);

        // With direct links disabled, no upgrade starts here and inbound signalling is also
        // dropped in OnServerEnvelope.
        if (_options.EnableDirectLinks)
        {
            // Fire and forget: a failed negotiation simply leaves the link on the server path.
            _ = UpgradeQuietlyAsync(link);
        }

        return link;
    }

    private static async Task UpgradeQuietlyAsync(PeerLink link)
    {
        // Any exception from negotiation is swallowed; the link stays on the server path.
        try { await link.TryUpgradeAsync().ConfigureAwait(false); }
        catch (Exception)
        {
            // Best effort — the link is already usable over the server.
        }
    }

    private async Task ResyncAsync()
    {
        _roster.Reset(_server.InitialRoster);
        // For example, with links {A, B} and a fresh roster {B, C}, A is closed, B is kept, and C
        // is opened.
        var present = _server.InitialRoster.Select(e => e.ClientId).ToHashSet();

        // Reconcile rather than merely add: a peer that departed while this device was offline must
        // not be left with a link, and one that is admitted only now must get one.
        foreach (var peerId in _links.Keys.Where(id => !present.Contains(id)).ToList())
        {
            // Departed peers are closed before the roster is walked, so no removed link is
            // reopened in the same pass.
            await CloseLinkAsync(peerId).ConfigureAwait(false);
        }

        // A kept link's direct session may have been closed at the other end while this device was
        // away (on PeerLeft, or by the peer's own resync) before its failure arrives here. With
        // direct links on, the opening end drops it and negotiates again, as for a new link; the
        // answering end waits for that offer.
        foreach (var link in _links.Values.Where(link => link.IsInitiator && _options.EnableDirectLinks))
        {
            if (link.State is LinkState.Direct)
            {
                link.Demote("signed in again");
            }
            _ = UpgradeQuietlyAsync(link);
        }

        foreach (var entry in _server.InitialRoster)
        {
            // Peers that already have a link get it back from OpenLinkAsync.
            await OpenLinkAsync(entry.ClientId).ConfigureAwait(false);
        }
    }

    /// <summary>Closes the link to a peer that has left, forgetting its relayed path as well as any direct one.</summary>
    private async Task CloseLinkAsync(Guid peerId)
    {
        // TryRemove makes a second close for the same peer a no-op.
        if (_links.TryRemove(peerId, out var link))
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void OnServerEnvelope(object? sender, SignalEnvelope envelope)
    {
        // Membership notices are applied to the roster first; those it consumes open or close links.
        if (_roster.Apply(envelope))
        {
            switch (envelope.Kind)
            {
                // A peer that already has a link keeps it; OpenLinkAsync returns the existing one.
                case PayloadKind.PeerJoined:
                    // Not awaited because this handler is synchronous; the open proceeds in the
                    // background.
                    _ = OpenLinkAsync(envelope.Unpack<PeerJoined>().Entry.ClientId);
                    break;

                case PayloadKind.PeerLeft:
                    // Closing the link disposes its direct session, and the peer is forgotten from
                    // the map.
                    _ = CloseLinkAsync(envelope.Unpack<PeerLeft>().ClientId);
                    break;
            }

            return;
        }

        // Signalling is never surfaced to the caller, even when direct links are disabled and it
        // is simply dropped.
        if (IsSignalling(envelope.Kind))
        {
            if (_options.EnableDirectLinks)
            {
                _ = DispatchSignalAsync(envelope);
            }

            return;
        }

        EnvelopeReceived?.Invoke(this, envelope);
    }

    private async Task DispatchSignalAsync(SignalEnvelope envelope)
    {
        try
        {
            // The sender gets a link if it has none, so an offer that arrives before PeerJoined
            // still finds a link to negotiate on.
            var link = await OpenLinkAsync(envelope.From).ConfigureAwait(false);
            await link.HandleSignalAsync(envelope).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A malformed or unverifiable signalling step is dropped; the relayed path is unaffected.
        }
    }

    /// <summary>
    /// Only these four kinds are signalling; everything else from the server that the roster does
    /// not consume is surfaced.
    /// </summary>
    private static bool IsSignalling(PayloadKind kind) => kind is PayloadKind.IceOffer or PayloadKind.IceAnswer or PayloadKind.IceCandidate or PayloadKind.IceFailed;

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first, so no server envelope opens a new link while the existing ones are
        // being disposed.
        _server.EnvelopeReceived -= OnServerEnvelope;
        foreach (var link in _links.Values)
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }

        // Cleared only after every link has been disposed.
        _links.Clear();
    }
}
