/*
 * Wraps one SIPSorcery peer connection to a single peer and turns its offer, answer and
 * trickle-candidate steps into IceOffer, IceAnswer and IceCandidate values that the owner relays
 * over the server. The offerer calls CreateOfferAsync and later AcceptAnswer. The answerer calls
 * AcceptOfferAsync. Both ends then feed in candidates through AddRemoteCandidate. Two data
 * channels are carried: "chat", whose opening raises Opened, and "bulk". Outbound envelopes are
 * protected and serialized onto a channel chosen by the sender's lane. Inbound bytes surface through
 * EnvelopeReceived only after the sender, version, end-to-end policy and protector checks all
 * pass, and Failed reports a closed or failed connection.
 */
using System.Net;
using System.Net.Sockets;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Transport;
using BellaVel.Transport.Security;
using SIPSorcery.Net;

namespace BellaVel.Transport.Peers;

/// <summary>A direct WebRTC link to one peer, negotiated over the signalling server.</summary>
/// <remarks>
/// Every envelope carried by the data channels is protected end to end, and every envelope
/// received on them is checked against the peer and the protector before it is surfaced.
/// Signalling stays on the server connection that established the peer's identity.
/// </remarks>
public sealed class IceSession : IAsyncDisposable
{
    /// <summary>The channel that carries everything except bulk transfers; its opening marks the link as up.</summary>
    private const string ChatChannelLabel = "chat";

    /// <summary>The channel that carries bulk transfers.</summary>
    private const string BulkChannelLabel = "bulk";

    /// <summary>
    /// The one connection that negotiation, both channels and DisposeAsync all act on; it is closed
    /// last, after both channels.
    /// </summary>
    private readonly RTCPeerConnection _peer;

    /// <summary>The offerer opens both channels; the answerer adopts whatever the peer opens, so neither side has to guess handle numbers.</summary>
    private readonly bool _isOfferer;

    /// <summary>
    /// Supplied by the owner; the same instance protects every outbound envelope in SendAsync and
    /// unprotects every inbound one in OnChannelMessage.
    /// </summary>
    private readonly EnvelopeProtector _protector;

    /// <summary>
    /// Null until CreateOfferAsync creates it or AdoptChannel receives it; IsOpen and SendAsync
    /// treat null as not open.
    /// </summary>
    private RTCDataChannel? _chat;
    /// <summary>
    /// Null until created or adopted; BufferedBulkBytes reports 0 while it is null.
    /// </summary>
    private RTCDataChannel? _bulk;

    private IceSession(Guid sessionId, Guid peerId, bool isOfferer, IEnumerable<IceServerConfig> iceServers, EnvelopeProtector protector)
    {
        SessionId = sessionId;
        PeerId = peerId;
        _isOfferer = isOfferer;
        _protector = protector;

        // ICE servers with a blank URL are dropped, and a missing username or credential becomes
        // an empty string rather than null.
        _peer = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = iceServers
                .Where(s => !string.IsNullOrWhiteSpace(s.Url))
                .Select(s => new RTCIceServer { urls = s.Url, username = s.Username ?? string.Empty, credential = s.Credential ?? string.Empty })
                .ToList(),
        });

        // Attached in the constructor, before any negotiation step runs, so no gathered candidate
        // or state change can be missed.
        _peer.onicecandidate += OnLocalCandidate;
        _peer.onconnectionstatechange += OnConnectionStateChanged;

        // Only the answerer listens for channels opened by the remote end; the offerer wires its
        // own channels in CreateOfferAsync.
        if (!_isOfferer)
        {
            _peer.ondatachannel += AdoptChannel;
        }
    }

    /// <summary>Correlates the signalling the two ends exchange, and lets a stale exchange be recognised.</summary>
    public Guid SessionId { get; }

    /// <summary>The remote end's client id.</summary>
    public Guid PeerId { get; }

    /// <summary>Whether the chat channel is open and carrying traffic.</summary>
    public bool IsOpen => _chat is { IsOpened: true };

    /// <summary>How much data is queued on the bulk channel but not yet sent.</summary>
    public long BufferedBulkBytes => (long)(_bulk?.bufferedAmount ?? 0);

    /// <summary>The path the negotiated direct connection is using — the candidate pair, not the data channel.</summary>
    /// <remarks>Null before the connection has nominated a pair, or where the platform cannot report it: the chat never waits on the diagnostics.</remarks>
    public LinkPath? DescribePath()
    {
        ChecklistEntry? pair;
        try
        {
            // NominatedEntry stays null until ICE has chosen a candidate pair, which leads to the
            // null return below.
            pair = _peer.GetRtpChannel()?.NominatedEntry;
        }
        catch (Exception)
        {
            // Introspection the library performs against the live connection; a failure to read it
            // must never surface as a failure to send on it.
            return null;
        }

        if (pair?.LocalCandidate is null || pair.RemoteCandidate is null)
        {
            return null;
        }

        // The local candidate is described with the remote as a hint, so an unspecified bind
        // address can be resolved; the remote is described without a hint and keeps its reported
        // address. The protocol is lowercased, so a UDP pair reads "udp".
        return new LinkPath(Describe(pair.LocalCandidate, pair.RemoteCandidate), Describe(pair.RemoteCandidate, reachedOverThis: null), pair.LocalCandidate.protocol.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Any candidate type outside the four mapped ones becomes Unknown. The address is resolved
    /// through LocalAddressFor only when a hint is given and the reported address is unspecified;
    /// otherwise the reported address is kept, with null becoming empty.
    /// </summary>
    private static IceEndpoint Describe(RTCIceCandidate candidate, RTCIceCandidate? reachedOverThis) => new(
        candidate.type switch
        {
            RTCIceCandidateType.host => IceCandidateKind.Host,
            RTCIceCandidateType.prflx => IceCandidateKind.PeerReflexive,
            RTCIceCandidateType.srflx => IceCandidateKind.ServerReflexive,
            RTCIceCandidateType.relay => IceCandidateKind.Relay,
            _ => IceCandidateKind.Unknown,
        },
        reachedOverThis is not null && IsUnspecified(candidate.address) ? LocalAddressFor(reachedOverThis) : candidate.address ?? string.Empty,
        candidate.port);

    private static bool IsUnspecified(string? address) => string.IsNullOrWhiteSpace(address) || (IPAddress.TryParse(address, out var ip) && (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)));

    /// <summary>
    /// The address this machine reaches the remote over, found by asking the operating system
    /// which local address a datagram socket aimed at it would use.
    /// </summary>
    private static string LocalAddressFor(RTCIceCandidate candidate)
    {
        try
        {
            // An unparseable remote address cannot be routed to, so it yields the same "*" as an
            // unreachable one.
            if (!IPAddress.TryParse(candidate.address, out var ip))
            {
                return "*";
            }

            // Connecting a UDP socket sends no packet. It only makes the operating system choose a
            // route and bind a local endpoint, which LocalEndPoint then reports.
            using var socket = new Socket(ip.AddressFamily, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            socket.Connect(ip, candidate.port);
            return socket.LocalEndPoint is IPEndPoint { Address: var local } ? local.ToString() : "*";
        }
        catch (SocketException)
        {
            return "*"; // cannot be reached from here at all
        }
    }

    /// <summary>A decrypted, source-verified envelope from the peer.</summary>
    public event EventHandler<SignalEnvelope>? EnvelopeReceived;

    /// <summary>Raised once the chat channel has opened.</summary>
    public event EventHandler? Opened;

    /// <summary>
    /// Raised when the connection fails or falls away. The args carry a human-readable reason.
    /// </summary>
    public event EventHandler<string>? Failed;

    /// <summary>Raised once ICE has produced a candidate the peer should be handed (trickle ICE).</summary>
    public event EventHandler<IceCandidate>? CandidateGathered;

    /// <summary>Starts a session as the caller, which is also the end that opens the data channels.</summary>
    public static IceSession CreateOfferer(Guid sessionId, Guid peerId, IEnumerable<IceServerConfig> iceServers, EnvelopeProtector protector)
        => new(sessionId, peerId, isOfferer: true, iceServers, protector);

    /// <summary>Starts a session as the called end, which adopts whatever channels the caller opens.</summary>
    public static IceSession CreateAnswerer(Guid sessionId, Guid peerId, IEnumerable<IceServerConfig> iceServers, EnvelopeProtector protector)
        => new(sessionId, peerId, isOfferer: false, iceServers, protector);

    /// <summary>Creates the channels and the offer to send. Trickle ICE: the offer may go out before gathering has finished.</summary>
    public async Task<IceOffer> CreateOfferAsync()
    {
        // Both channels exist before createOffer, so the offer's SDP already describes the data
        // channel transport.
        _chat = await _peer.createDataChannel(ChatChannelLabel).ConfigureAwait(false);
        _bulk = await _peer.createDataChannel(BulkChannelLabel).ConfigureAwait(false);
        // WireChannel attaches the message handler to both channels, but Opened only to the chat
        // channel.
        WireChannel(_chat);
        WireChannel(_bulk);

        var offer = _peer.createOffer();
        // Setting the local description starts candidate gathering. Candidates then arrive through
        // OnLocalCandidate and may follow the offer rather than be embedded in it.
        await _peer.setLocalDescription(offer).ConfigureAwait(false);
        return new IceOffer { SessionId = SessionId, Sdp = offer.sdp };
    }

    /// <summary>Accepts the caller's offer and produces the answer to send back.</summary>
    public async Task<IceAnswer> AcceptOfferAsync(IceOffer offer)
    {
        // A rejected offer throws before any answer is created, so nothing is sent back to the
        // peer.
        var result = _peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.Sdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"Could not accept the peer's offer: {result}.");
        }

        var answer = _peer.createAnswer();
        await _peer.setLocalDescription(answer).ConfigureAwait(false);
        return new IceAnswer { SessionId = SessionId, Sdp = answer.sdp };
    }

    /// <summary>Applies the callee's answer.</summary>
    public void AcceptAnswer(IceAnswer answer)
    {
        // A rejected answer throws; the session keeps its local offer and stays unconnected.
        var result = _peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer.Sdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"Could not accept the peer's answer: {result}.");
        }
    }

    /// <summary>Feeds in a candidate the peer relayed to us as it was gathered.</summary>
    public void AddRemoteCandidate(IceCandidate candidate)
        => _peer.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidate.Candidate,
            sdpMid = candidate.SdpMid,
            sdpMLineIndex = candidate.SdpMLineIndex,
        });

    /// <summary>Sends an envelope to the peer over the data channel, end-to-end encrypted.</summary>
    /// <remarks>
    /// The channel is chosen by the caller's lane, not by which end of the connection is speaking.
    /// </remarks>
    public ValueTask SendAsync(SignalEnvelope envelope, SendPath path)
    {
        // Only the BulkFile lane goes on the bulk channel; every other send, including small control
        // payloads, shares the chat channel.
        var channel = path is SendPath.BulkFile ? _bulk : _chat;
        // A channel that is still null or not yet open throws here. PeerLink catches this and
        // falls back to the server path.
        if (channel is not { IsOpened: true })
        {
            throw new InvalidOperationException("The direct link to this peer is not open.");
        }

        // Protection is applied before serialization, so only the protected form of the envelope
        // is written to the channel.
        _protector.Protect(envelope);
        channel.send(BellaVelSerializer.Serialize(envelope));
        // send is called synchronously and not awaited, so the returned task is already complete
        // when the bytes are queued.
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Any label other than "bulk" is taken as the chat channel, including a label neither end
    /// defines.
    /// </summary>
    private void AdoptChannel(RTCDataChannel channel)
    {
        if (channel.label == BulkChannelLabel)
        {
            _bulk = channel;
        }
        else
        {
            _chat = channel;
        }

        WireChannel(channel);
    }

    private void WireChannel(RTCDataChannel channel)
    {
        // Every channel, whatever its label, delivers inbound messages through the same
        // verification in OnChannelMessage.
        channel.onmessage += OnChannelMessage;
        if (channel.label != ChatChannelLabel)
        {
            return;
        }

        // Covers channels that open later, the offerer's case; together with the immediate raise
        // below, Opened can fire more than once, and PeerLink's Promote absorbs the repeat.
        channel.onopen += () => Opened?.Invoke(this, EventArgs.Empty);
        if (channel.IsOpened)
        {
            // Adopted channels can already be open by the time the handler is attached here, and
            // the both-ends handshake waits on this event.
            Opened?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnChannelMessage(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data)
    {
        // Bytes that do not deserialize into an envelope are dropped without raising any event.
        if (!BellaVelSerializer.TryDeserialize<SignalEnvelope>(data, out var envelope) || envelope is null)
        {
            return;
        }

        // The claimed sender must be the peer this channel was negotiated with; nothing else may
        // speak here.
        if (envelope.From != PeerId)
        {
            return;
        }

        // An envelope is surfaced only if its version is supported, its kind is one allowed end to
        // end, and the protector accepts it; a failure at any step drops it silently.
        if (!ProtocolVersion.IsSupported(envelope.Version) || !PayloadPolicy.IsEndToEnd(envelope.Kind) || !_protector.TryUnprotect(envelope))
        {
            return;
        }

        EnvelopeReceived?.Invoke(this, envelope);
    }

    private void OnLocalCandidate(RTCIceCandidate candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate.candidate))
        {
            return; // the null candidate only signals the end of gathering
        }

        // Each candidate is stamped with this session's id, and a missing sdpMid is sent as an
        // empty string.
        CandidateGathered?.Invoke(this, new IceCandidate
        {
            SessionId = SessionId,
            Candidate = candidate.candidate,
            SdpMid = candidate.sdpMid ?? string.Empty,
            SdpMLineIndex = candidate.sdpMLineIndex,
        });
    }

    private void OnConnectionStateChanged(RTCPeerConnectionState state)
    {
        // Only closed and failed raise Failed; other states, such as a transient disconnect, pass
        // without an event.
        if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
        {
            Failed?.Invoke(this, $"ICE connection {state}.");
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Channels are closed before the connection that carries them; either may still be null if
        // negotiation never produced it.
        _chat?.close();
        _bulk?.close();
        _peer.close();
        return ValueTask.CompletedTask;
    }
}
