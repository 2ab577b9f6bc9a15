/*
 * One connection to a server: the SignalR hub over MessagePack, with TLS trusted by certificate
 * fingerprint, the hello handshake, and the envelopes that pass both ways afterwards. ConnectAsync
 * starts the hub and runs the handshake; HelloAccepted is applied in the receive handler itself,
 * so nothing the server sends right after it is missed. Incoming envelopes are checked (roster
 * kinds only from the server, end-to-end kinds unprotected) before EnvelopeReceived; those that
 * arrive before anyone listens are kept for the first listener. After a transport reconnect the
 * channels are suspended and the handshake runs again before Reconnected. A close that this client
 * did not ask for (the manager ends sessions so that they sign in again with new channels, or the
 * automatic reconnect gave up) starts the connection again the same way. DisposeAsync says Goodbye.
 */
using System.Security.Cryptography.X509Certificates;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Management;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.Core.Transport;
using BellaVel.Transport.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace BellaVel.Transport.Server;

/// <summary>The authenticated message connection to the server, which relays everything peers send.</summary>
public sealed class ServerConnection : IAsyncDisposable
{
    private readonly TransportOptions _options;
    private readonly ICertificatePinStore _pins;
    private readonly HubConnection _hub;
    /// <summary>Pins are kept per host and port, as the enrollment client keeps them.</summary>
    private readonly string _serverKey;
    /// <summary>The fingerprint of the certificate accepted on this connection.</summary>
    private string _observed = "";
    /// <summary>Set when the TLS callback refuses a certificate, so the failure is reported as such.</summary>
    private bool _pinMismatch;
    /// <summary>Completed by the server's answer to the handshake step in flight.</summary>
    private TaskCompletionSource<SignalEnvelope>? _reply;
    private volatile bool _accepted;
    private RosterEntry[] _roster = [];
    private IceServerConfig[] _iceServers = [];
    /// <summary>Envelopes that arrived while nobody listened, in order.</summary>
    private readonly List<SignalEnvelope> _unheard = [];
    private EventHandler<SignalEnvelope>? _envelopeReceived;
    /// <summary>Cancelled when this client ends the connection itself, after which a close is final.</summary>
    private readonly CancellationTokenSource _ending = new();
    /// <summary>Set once ConnectAsync has signed in; a close before that is the attempt's own failure.</summary>
    private bool _signedIn;
    /// <summary>The passphrase key, derived at the first handshake and kept for the reconnects.</summary>
    private byte[]? _authKey;

    public ServerConnection(TransportOptions options, ICertificatePinStore pins)
    {
        _options = options;
        _pins = pins;
        _serverKey = $"{options.Host}:{options.Port}";
        // Nothing end to end flows until the server's channel grants are installed.
        Protector = new EnvelopeProtector(options.Passphrase, requireChannels: true);
        _hub = new HubConnectionBuilder()
            .WithUrl(new UriBuilder("https", options.Host, options.Port, HubMethods.Path).Uri, http =>
            {
                // Negotiation goes through the HTTP handler and the WebSocket has its own TLS, so
                // both check the certificate.
                http.HttpMessageHandlerFactory = handler =>
                {
                    if (handler is HttpClientHandler client)
                        client.ServerCertificateCustomValidationCallback = (_, certificate, _, _) => Trust(certificate);
                    return handler;
                };
                http.WebSocketConfiguration = socket =>
                    socket.RemoteCertificateValidationCallback = (_, certificate, _, _) => Trust(certificate as X509Certificate2);
            })
            .AddMessagePackProtocol(protocol => protocol.SerializerOptions = BellaVelSerializer.Options)
            .WithAutomaticReconnect()
            .Build();
        _hub.On<SignalEnvelope>(HubMethods.Receive, OnReceive);
        _hub.Reconnecting += _ =>
        {
            _accepted = false;
            Reconnecting?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };
        _hub.Reconnected += _ => ReconnectAsync();
        _hub.Closed += async error =>
        {
            _accepted = false;
            if (_reply is { Task.IsCompleted: false } reply)
            {
                // The hub raises Closed before it has handed on the messages still queued, so a
                // rejection the server sent just before closing is given a moment to arrive first.
                await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(1)));
                reply.TrySetException(new ServerUnavailableException(error));
            }
            if (_signedIn && !_ending.IsCancellationRequested) await RestartAsync();
            else Closed?.Invoke(this, new TransportClosedEventArgs(error?.Message ?? "The connection was closed.", error));
        };
    }

    /// <summary>Protects and checks end-to-end payloads with the channels this device was granted.</summary>
    public EnvelopeProtector Protector { get; }

    /// <summary>The fingerprint of the server certificate, once it has been accepted.</summary>
    public string? ServerFingerprint => _observed.Length > 0 ? _observed : null;

    /// <summary>Connected and past the handshake.</summary>
    public bool IsConnected => _accepted && _hub.State == HubConnectionState.Connected;

    /// <summary>The ICE servers from the last accepted handshake.</summary>
    public IReadOnlyList<IceServerConfig> IceServers => _iceServers;

    /// <summary>The peers present at the last accepted handshake, with those who joined or left since.</summary>
    public IEnumerable<RosterEntry> InitialRoster => _roster;

    /// <summary>A decrypted envelope from the server or relayed from a peer; the first handler also gets those that came before it.</summary>
    public event EventHandler<SignalEnvelope>? EnvelopeReceived
    {
        add
        {
            lock (_unheard)
            {
                _envelopeReceived += value;
                foreach (SignalEnvelope envelope in _unheard) value?.Invoke(this, envelope);
                _unheard.Clear();
            }
        }
        remove { lock (_unheard) _envelopeReceived -= value; }
    }
    public event EventHandler? Reconnecting;
    /// <summary>Raised once the handshake after a reconnect has been accepted.</summary>
    public event EventHandler? Reconnected;
    public event EventHandler<Exception>? ReconnectFailed;
    public event EventHandler<TransportClosedEventArgs>? Closed;
    /// <summary>An end-to-end envelope that this device could not decrypt was dropped.</summary>
    public event EventHandler<PayloadKind>? Undecipherable;

    public Guid SharedChannelFor(Guid[] peers) => Protector.SharedChannelFor(peers);

    public ChannelInfo[] ChannelsFor(Guid peer) => Protector.ChannelsFor(peer);

    public bool SelectionSpansChannels(IEnumerable<Guid> peers) => Protector.SpansChannels(peers);

    /// <summary>Throws <see cref="ServerUnavailableException"/> unless the connection is up and authenticated.</summary>
    public void RequireMessageConnection()
    {
        if (!IsConnected) throw new ServerUnavailableException();
    }

    /// <summary>Connects, checks the server's certificate and runs the handshake.</summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _hub.StartAsync(cancellationToken);
            await HandshakeAsync(cancellationToken);
            _signedIn = true;
        }
        catch (Exception)
        {
            // A refused attempt must not go on reconnecting in the background.
            await _hub.StopAsync(CancellationToken.None);
            if (_pinMismatch) throw CertificateChanged();
            throw;
        }
    }

    /// <summary>Protects an envelope and hands it to the server.</summary>
    public async Task SendAsync(SignalEnvelope envelope, CancellationToken cancellationToken = default)
    {
        RequireMessageConnection();
        Protector.Protect(envelope);
        await _hub.SendAsync(HubMethods.Send, envelope, cancellationToken);
    }

    /// <summary>Sends a payload from this client to the listed peers, or to the server alone when none are listed.</summary>
    public Task SendAsync<T>(T payload, Guid[]? recipients = null) where T : IPayload
        => SendAsync(SignalEnvelope.Create(_options.ClientId, payload, recipients ?? []));

    private async Task HandshakeAsync(CancellationToken cancellationToken)
    {
        HelloChallenge challenge = (await ExchangeAsync(new HelloRequest
        {
            ClientId = _options.ClientId,
            DisplayName = _options.DisplayName,
            ClientKind = _options.ClientKind,
            Color = _options.Color,
            ClientVersion = _options.ClientVersion,
            DevicePublicKey = _options.DevicePublicKey,
            EnrollmentToken = _options.EnrollmentToken,
        }, PayloadKind.HelloChallenge, cancellationToken)).Unpack<HelloChallenge>();
        // The challenge must name the certificate this connection saw, and the server the device
        // enrolled with.
        if (!CertificateFingerprint.Matches(challenge.ServerCertFingerprint, _observed))
            throw new CertificatePinMismatchException("The server named another certificate than the one it presented.");
        if (_options.ExpectedServerId != Guid.Empty && challenge.ServerId != _options.ExpectedServerId)
            throw new EnrollmentException("This server is not the one this device is registered with. Import a new invitation in Setup.");
        byte[] challengeBytes = DeviceProof.Challenge(challenge.ServerId, _options.ClientId, challenge.Nonce, _observed);
        await ExchangeAsync(new HelloResponse
        {
            Proof = SharedSecret.ComputeProof(_authKey ??= SharedSecret.DeriveKey(_options.Passphrase ?? ""), challenge.Nonce, _observed),
            DeviceSignature = _options.SignDeviceChallenge?.Invoke(challengeBytes) ?? [],
        }, PayloadKind.HelloAccepted, cancellationToken);
        if (_options.DeviceEnrollmentAccepted is { } accepted) await accepted();
    }

    /// <summary>Sends one handshake step and waits for the server's answer; a rejection throws.</summary>
    private async Task<SignalEnvelope> ExchangeAsync<T>(T payload, PayloadKind expected, CancellationToken cancellationToken) where T : IPayload
    {
        _reply = new TaskCompletionSource<SignalEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _hub.SendAsync(HubMethods.Send, SignalEnvelope.Create(_options.ClientId, payload, []), cancellationToken);
        SignalEnvelope reply = await _reply.Task.WaitAsync(cancellationToken);
        if (reply.Kind == PayloadKind.HelloRejected)
        {
            HelloRejected rejected = reply.Unpack<HelloRejected>();
            throw new HandshakeRejectedException(rejected.Reason, rejected.Detail);
        }
        return reply.Kind == expected ? reply : throw new ServerUnavailableException(new InvalidDataException($"The server answered {reply.Kind}."));
    }

    private async Task ReconnectAsync()
    {
        Protector.SuspendChannels();
        try
        {
            await HandshakeAsync(CancellationToken.None);
        }
        catch (Exception error)
        {
            ReconnectFailed?.Invoke(this, error);
            _ending.Cancel();
            // Not awaited: the hub is still inside its reconnect when this handler runs.
            _ = _hub.StopAsync();
            return;
        }
        Reconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Starts the hub again, waiting longer after each failure (up to 30 s), then runs the handshake as a reconnect does.</summary>
    private async Task RestartAsync()
    {
        Reconnecting?.Invoke(this, EventArgs.Empty);
        for (int attempt = 0; !_ending.IsCancellationRequested; attempt++)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 5 * attempt)), _ending.Token);
                await _hub.StartAsync(_ending.Token);
            }
            catch (Exception) when (!_pinMismatch) { continue; }
            catch (Exception)
            {
                // A changed certificate is final here too: retrying would only meet it again. The hub
                // never started, so the close is reported here, as a failed reconnect ends in one.
                var changed = CertificateChanged();
                ReconnectFailed?.Invoke(this, changed);
                _ending.Cancel();
                Closed?.Invoke(this, new TransportClosedEventArgs(changed.Message, changed));
                return;
            }
            await ReconnectAsync();
            return;
        }
    }

    private static CertificatePinMismatchException CertificateChanged() =>
        new("The server certificate changed. Verify the change with your administrator. Saved trust has not been replaced.");

    private void OnReceive(SignalEnvelope envelope)
    {
        bool fromServer = envelope.From == WellKnownIds.Server;
        if (fromServer && envelope.Kind is PayloadKind.HelloChallenge or PayloadKind.HelloAccepted or PayloadKind.HelloRejected)
        {
            try
            {
                if (envelope.Kind == PayloadKind.HelloAccepted) Accept(envelope.Unpack<HelloAccepted>());
                _reply?.TrySetResult(envelope);
            }
            catch (Exception error)
            {
                _reply?.TrySetException(error);
            }
            return;
        }
        if (!_accepted) return;
        if (!fromServer && envelope.Kind is PayloadKind.RosterSnapshot or PayloadKind.PeerJoined or PayloadKind.PeerLeft or PayloadKind.PresenceUpdate) return;
        if (!Protector.TryUnprotect(envelope))
        {
            if (PayloadPolicy.IsEndToEnd(envelope.Kind)) Undecipherable?.Invoke(this, envelope.Kind);
            return;
        }
        if (envelope.Kind == PayloadKind.PeerJoined && envelope.Unpack<PeerJoined>().Entry is var joined)
        {
            Protector.UpdatePeer(joined);
            _roster = [.. _roster.Where(entry => entry.ClientId != joined.ClientId), joined];
        }
        else if (envelope.Kind == PayloadKind.PeerLeft && envelope.Unpack<PeerLeft>().ClientId is var left)
        {
            Protector.RemovePeer(left);
            _roster = [.. _roster.Where(entry => entry.ClientId != left)];
        }
        lock (_unheard)
        {
            if (_envelopeReceived is null) _unheard.Add(envelope);
            else _envelopeReceived(this, envelope);
        }
    }

    /// <summary>Installs what the server granted before the next envelope is read.</summary>
    private void Accept(HelloAccepted accepted)
    {
        Protector.ConfigureChannels(_options.ClientId, accepted.Channels, accepted.Roster);
        _roster = accepted.Roster;
        _iceServers = accepted.IceServers;
        _accepted = true;
    }

    /// <summary>
    /// Accepts a certificate only if it matches the expected fingerprint, the saved pin and the one
    /// already seen on this connection, each where present; pins it on first contact.
    /// </summary>
    private bool Trust(X509Certificate2? certificate)
    {
        if (certificate is null) return false;
        string fingerprint = CertificateFingerprint.Compute(certificate);
        string? saved = _pins.GetPin(_serverKey);
        if (_options.ExpectedCertificateFingerprint.Length > 0 && !CertificateFingerprint.Matches(_options.ExpectedCertificateFingerprint, fingerprint) ||
            saved is not null && !CertificateFingerprint.Matches(saved, fingerprint) ||
            _observed.Length > 0 && !CertificateFingerprint.Matches(_observed, fingerprint))
        {
            _pinMismatch = true;
            return false;
        }
        if (saved is null) _pins.SavePin(_serverKey, fingerprint);
        _observed = fingerprint;
        return true;
    }

    /// <summary>Says Goodbye when authenticated, then stops the hub.</summary>
    public async ValueTask DisposeAsync()
    {
        _ending.Cancel();
        if (IsConnected)
        {
            _accepted = false;
            try { await _hub.SendAsync(HubMethods.Send, SignalEnvelope.Create(_options.ClientId, new Goodbye { Reason = "The client closed." }, [])); }
            catch (Exception) { /* the connection is going anyway */ }
        }
        await _hub.DisposeAsync();
    }
}
