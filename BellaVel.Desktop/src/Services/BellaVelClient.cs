/*
 * Runs the client side of a chat session. ConnectAsync repeats a single connect attempt with
 * growing waits until it succeeds, is cancelled, or hits a fatal pinning, handshake or enrollment
 * error. A successful attempt builds three services in order: a server connection, a peer link
 * manager on top of it, and a file transfer service on top of the links. The send and dispose
 * paths depend on that order. Each outgoing chat is stored in a shared pending map, and an
 * incoming receipt or a timed sweep removes it, whichever comes first, so it is reported as
 * delivered or as unconfirmed, never both.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Transport;
using BellaVel.Desktop.Settings;
using BellaVel.Transport.Peers;
using BellaVel.Transport.Roster;
using BellaVel.Transport.Security;
using BellaVel.Transport.Server;
using BellaVel.Transport.Transfers;

namespace BellaVel.Desktop.Services;

/// <summary>
/// Owns the connections, the roster and the file transfer service, and exposes the small
/// surface the interface needs: who is online, send chat, typing and reconnect handling.
/// </summary>
public sealed class BellaVelClient : IAsyncDisposable
{
    private readonly ClientSettings _settings;
    /// <summary>
    /// Set as soon as an attempt starts, before it connects, so a failed attempt can still be found
    /// and disposed; cleared again after a failed attempt.
    /// </summary>
    private ServerConnection? _server;
    private PeerLinkManager? _links;
    private FileTransferService? _transfers;

    /// <summary>
    /// Its SelfId is filled in after each successful connect, and Targets reads its entries
    /// whenever the selection is empty.
    /// </summary>
    public RosterTracker Roster { get; } = new();

    /// Recently sent messages whose delivery receipt has not arrived yet, keyed by the
    /// message id, with the peer it went to and the send time (UTC ticks).
    private readonly ConcurrentDictionary<Guid, (Guid Peer, long SentTicks)> _awaitingDelivery = new();

    public BellaVelClient(ClientSettings settings) => _settings = settings;

    /// Where received files are saved, for the "open the folder" action.
    public string IncomingDirectory => _settings.ReceivedDirectory;

    /// This client's stable id.
    public Guid SelfId => _settings.ClientId;

    /// The pinned server fingerprint, once connected.
    public string? ServerFingerprint => _server?.ServerFingerprint;

    public bool IsConnected => _server?.IsConnected == true;

    /// Channels this client and the given peer are both assigned to, in channel order.
    public ChannelInfo[] ChannelsFor(Guid peer) => _server?.ChannelsFor(peer) ?? [];

    /// Whether the peers span several channels with nothing common to all of them.
    public bool SelectionSpansChannels(IEnumerable<Guid> peers) => _server?.SelectionSpansChannels(peers) == true;

    /// The connection details a call needs (relay address and one-off credentials).
    public IReadOnlyList<IceServerConfig> IceServers => _server?.IceServers ?? [];

    public event EventHandler<ChatReceivedEventArgs>? ChatReceived;
    public event EventHandler<TypingEventArgs>? TypingChanged;
    public event EventHandler<Guid>? LinkStateChanged;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<TransferProgressEventArgs>? TransferProgress;
    public event EventHandler<FileReceivedEventArgs>? FileReceived;
    public event EventHandler<TransferFailedEventArgs>? TransferFailed;

    /// Connects and keeps retrying until it works or is cancelled; each failed attempt is
    /// reported together with the wait before the next one.
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Counts failures only, so the first retry always waits the shortest delay.
        int attempt = 0;
        // If the token is already cancelled on entry, the method returns without making any
        // attempt.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await ConnectOnceAsync(cancellationToken);
                return;
            }
            // Retrying a refused key, a pinning failure or a rejected login forever would be
            // pointless - the user has to be told why nothing is happening.
            catch (Exception ex) when (ex is CertificatePinMismatchException
                                          or HandshakeRejectedException
                                          or EnrollmentException)
            {
                // Rethrown unchanged so the caller sees the specific cause; no wait or further
                // attempt follows.
                throw;
            }
            catch (Exception ex)
            {
                // A failed attempt may already hold a socket and be waiting on it, so it has
                // to be taken down before the next one or each retry would open another.
                await DiscardFailedAttemptAsync();
                // Successive failures wait 2, 5, 10 and 20 seconds, then 30 seconds for every
                // later one.
                TimeSpan wait = RetryDelay(attempt++);
                string reason = DescribeConnectionFailure(ex, _settings.Host, _settings.Port);
                // TrimEnd drops the reason's closing full stop so it is not doubled before
                // "Retrying". Passing working: true keeps IsConnectingOrRetrying set between
                // attempts.
                Report(UiText.F($"Cannot reach the server: {reason.TrimEnd('.')}. Retrying in {wait.TotalSeconds:0}s."), working: true);
                // If cancellation lands here, Task.Delay throws, so the loop ends with an
                // exception rather than a normal return.
                await Task.Delay(wait, cancellationToken);
            }
        }
    }

    /// Turns a connection failure into something the user can act on by naming the usual
    /// causes explicitly.
    internal static string DescribeConnectionFailure(Exception error, string host, int port)
    {
        // The useful cause is usually one or two levels down the chain from the exception
        // the connect call surfaced.
        for (Exception? e = error; e is not null; e = e.InnerException)
        {
            // The first SocketException found while walking inward decides the text, even if a
            // deeper one exists.
            if (e is not SocketException socket)
                continue;
            // For example, an IOException wrapping a SocketException with ConnectionRefused yields
            // "Connection refused at host:port", with the actual host and port filled in.
            return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                    => UiText.F($"Could not resolve {host}. Check the server address or try its IP address."),
                SocketError.ConnectionRefused
                    => UiText.F($"Connection refused at {host}:{port}. Check that BellaVel Server is running on that port."),
                SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostUnreachable
                    => UiText.F($"No response from {host}:{port}. Check the address, network connection and firewall rule."),
                _ => UiText.F($"{host}:{port}: {socket.Message}"),
            };
        }

        // No socket error anywhere in the chain, so the innermost exception's message is used
        // instead.
        return UiText.F($"{host}:{port}: {error.GetBaseException().Message}");
    }

    /// <summary>
    /// Attempt 4 and beyond all fall to the last arm, as would a negative count after the counter
    /// wraps, so the wait never exceeds 30 seconds.
    /// </summary>
    private static TimeSpan RetryDelay(int attempt) => attempt switch
    {
        0 => TimeSpan.FromSeconds(2),
        1 => TimeSpan.FromSeconds(5),
        2 => TimeSpan.FromSeconds(10),
        3 => TimeSpan.FromSeconds(20),
        _ => TimeSpan.FromSeconds(30),
    };

    /// Tears down whatever a failed attempt had opened so the next one starts clean.
    private async Task DiscardFailedAttemptAsync()
    {
        if (_server is null)
            return;
        // Errors from disposing a broken connection are swallowed so they cannot end the retry
        // loop. The links and transfers built on it go with it.
        try { if (_transfers is not null) await _transfers.DisposeAsync(); } catch { }
        try { if (_links is not null) await _links.DisposeAsync(); } catch { }
        try { await _server.DisposeAsync(); } catch { }
        _transfers = null;
        _links = null;
        _server = null;
    }

    private async Task ConnectOnceAsync(CancellationToken cancellationToken)
    {
        TransportOptions options = _settings.ToTransportOptions();
        // Assigned before connecting, which is what lets the failure path in ConnectAsync dispose
        // this instance.
        _server = new ServerConnection(options, new FileCertificatePinStore(_settings.PinFilePath));

        // Handlers are attached before the first connect, so status changes on this connection
        // reach ConnectionStatusChanged from the start.
        _server.Reconnecting += (_, _) => Report(UiText.L("Reconnecting..."), working: true);
        _server.Reconnected += (_, _) => Report(UiText.L("Connected"));
        _server.ReconnectFailed += (_, ex) => Report(UiText.F($"Reconnect failed: {ex.Message}"));
        _server.Closed += (_, _) => Report(UiText.L("Disconnected"));
        _server.Undecipherable += (_, kind) => Report(UiText.F($"Could not read an incoming {kind}. Reconnect to refresh channel access."));

        Report(UiText.F($"Connecting to {options.Host}:{options.Port}..."), working: true);
        await _server.ConnectAsync(cancellationToken);

        // Set before the link manager is built, because that manager is handed this roster.
        Roster.SelfId = _settings.ClientId;
        // The link manager needs the channel membership the server handed out, and the
        // server connection has it only now.
        _links = new PeerLinkManager(_server, Roster, options);
        _links.EnvelopeReceived += OnEnvelope;
        _links.LinkStateChanged += (_, link) => LinkStateChanged?.Invoke(this, link.PeerId);

        // Built on the links, so it must come after them; its events are re-raised with this
        // client as sender.
        _transfers = new FileTransferService(_links, _settings.ClientId, IncomingDirectory);
        _transfers.Progress += (_, e) => TransferProgress?.Invoke(this, e);
        _transfers.FileReceived += (_, e) => FileReceived?.Invoke(this, e);
        _transfers.Failed += (_, e) => TransferFailed?.Invoke(this, e);

        // "Connected" is reported only after the links have started, and without working, which
        // clears the connecting flag.
        await _links.StartAsync();
        Report(UiText.L("Connected"));
    }

    public LinkState LinkStateOf(Guid peerId) => _links?.StateOf(peerId) ?? LinkState.Disconnected;

    public LinkPath? LinkPathOf(Guid peerId) => _links?.PathOf(peerId);

    /// Sends a chat message that may carry attachments, to the selected participants (an
    /// empty selection means everyone on the server). Attachments are offered as file
    /// transfers first and ride on the message as references.
    public async Task<AttachmentRef[]> SendChatAsync(
        string text,
        IReadOnlyList<Guid> recipients,
        IReadOnlyList<OutgoingAttachment>? attachments = null)
    {
        if (_links is null || _server is null)
            throw new ServerUnavailableException();
        _server.RequireMessageConnection();

        // An empty selection expands to everyone in the roster; if the roster is empty too, this
        // yields no targets and the exception below.
        Guid[] targets = Targets(recipients);
        if (targets.Length == 0)
            throw new InvalidOperationException(UiText.L("Choose a recipient before sending."));

        var refs = new List<AttachmentRef>();
        // An offer can have reached some recipients before the send as a whole fails, so
        // every reference held so far is cancelled again when anything below goes wrong.
        try
        {
            // Attachments are offered one at a time in order. A null reference throws inside the
            // try, so the catch also cancels the offers already made.
            foreach (OutgoingAttachment attachment in attachments ?? [])
            {
                AttachmentRef? reference = await OfferAsync(attachment, targets);
                if (reference is not null)
                    refs.Add(reference);
                else
                    throw new IOException(UiText.L("The attachment could not be prepared."));
            }
        }
        catch
        {
            foreach (AttachmentRef reference in refs)
                await _transfers!.CancelAsync(reference.TransferId, "cancelled by sender");
            throw;
        }

        // Whitespace-only text with no attachments sends nothing. Attachments alone still go out
        // on a message with empty text.
        if (string.IsNullOrWhiteSpace(text) && refs.Count == 0)
            return [];

        IReadOnlyDictionary<Guid, Guid> sent;
        try
        {
            // The result maps each recipient peer to the message id it was sent under.
            sent = await _links.SendToAsync(new ChatMessage
            {
                Text = text.Trim(),
                AddressedTo = targets,
                Attachments = refs.ToArray(),
                FontFamily = _settings.FontFamily,
                FontSize = _settings.FontSize,
            }, targets);
        }
        catch (ChatSendInterruptedException interrupted)
        {
            // A connection went away in the middle, so some recipients still hold the
            // message and will take the offers - cancelling them here would deny attachments
            // the same message is meant to deliver.
            TrackDelivery(interrupted.Submitted);
            throw;
        }
        catch
        {
            // Nothing made it to any recipient - holding the offers any longer would offer
            // nothing, to nobody.
            foreach (AttachmentRef reference in refs)
                await _transfers!.CancelAsync(reference.TransferId, "cancelled by sender");
            throw;
        }

        // The message ids are the ones that actually went out - the receipt echoes the same
        // id, so this is how a receipt is matched to the conversation it belongs to.
        TrackDelivery(sent);
        // The caller gets the references that rode on the message.
        return [.. refs];
    }

    /// Remembers what went out and who it was for, both for the unacknowledged sweep and for
    /// the receipt that carries the same id.
    private void TrackDelivery(IReadOnlyDictionary<Guid, Guid> sent)
    {
        // Entries are keyed by message id; a repeated id simply overwrites the earlier entry and
        // its send time.
        foreach ((Guid peer, Guid messageId) in sent)
            _awaitingDelivery[messageId] = (peer, DateTime.UtcNow.Ticks);

        // Raised with the peer ids on the calling thread, before the timed sweep is scheduled.
        AwaitingDelivery?.Invoke(this, sent.Keys.ToList());
        // Pairs are reordered to (peer, message) for the sweep.
        ForgetUnacknowledged(sent.Select(kv => (Peer: kv.Key, Message: kv.Value)).ToList(), DeliveryWait);
    }

    private async Task<AttachmentRef?> OfferAsync(OutgoingAttachment attachment, Guid[] targets)
    {
        if (_transfers is null)
            return null;

        // When both sources are set, the in-memory bytes win over the path; with neither, the
        // caller treats the null as a failed attachment.
        if (attachment.SourceBytes is { } bytes)
            return await _transfers.OfferBytesAsync(bytes, attachment.FileName, attachment.ContentType,
                targets, attachment.IsImage, attachment.Thumbnail);
        if (attachment.SourcePath is { } path)
            return await _transfers.OfferFileAsync(path, targets, attachment.IsImage, attachment.Thumbnail);
        return null;
    }

    /// <summary>
    /// Does nothing before the first connection or when there is nobody to tell; send failures
    /// reach the caller.
    /// </summary>
    public async Task SendTypingAsync(bool isTyping, IReadOnlyList<Guid> recipients)
    {
        if (_links is null)
            return;
        Guid[] targets = Targets(recipients);
        if (targets.Length == 0)
            return;
        await _links.SendToAsync(new TypingIndicator { IsTyping = isTyping }, targets);
    }

    /// <summary>
    /// Presence goes to the server connection, not the peer links, so it works without any peer
    /// link being up.
    /// </summary>
    public async Task SetStatusAsync(UserStatus status)
    {
        if (_server is null)
            return;
        await _server.SendAsync(new PresenceUpdate
        {
            ClientId = _settings.ClientId,
            Status = status,
            StatusChangedUtcTicks = DateTimeOffset.UtcNow.UtcTicks,
        });
    }

    /// <summary>
    /// Copied into a fresh array so later changes to the caller's list cannot alter a send in
    /// progress.
    /// </summary>
    private Guid[] Targets(IReadOnlyList<Guid> recipients) =>
        recipients.Count > 0 ? [.. recipients] : [.. Roster.Entries.Select(e => e.ClientId)];

    private void OnEnvelope(object? sender, SignalEnvelope envelope)
    {
        // The transfer service gets first claim on every envelope; one it handles never reaches
        // the switch.
        if (_transfers?.Handle(envelope) == true)
            return;

        switch (envelope.Kind)
        {
            case PayloadKind.ChatMessage:
                ChatMessage chat = envelope.Unpack<ChatMessage>();
                ChatReceived?.Invoke(this, new ChatReceivedEventArgs(envelope.From, chat, envelope.SentUtc));
                // Not awaited: the chat is already shown, and AcknowledgeAsync swallows its own
                // send errors.
                AcknowledgeAsync(envelope);
                break;

            case PayloadKind.DeliveryReceipt:
                DeliveryReceipt receipt = envelope.Unpack<DeliveryReceipt>();
                // TryRemove lets only the first receipt count. A receipt that arrives after the
                // sweep, or for an unknown id, is dropped.
                if (_awaitingDelivery.TryRemove(receipt.MessageId, out var waiting))
                    RaiseDelivered(waiting.Peer, waiting.SentTicks);
                break;

            case PayloadKind.TypingIndicator:
                TypingIndicator typing = envelope.Unpack<TypingIndicator>();
                TypingChanged?.Invoke(this, new TypingEventArgs(envelope.From, typing.IsTyping));
                break;
        }
    }

    /// The peers a message just went out to, now awaiting their receipt (fired on the
    /// calling thread).
    public event EventHandler<IReadOnlyList<Guid>>? AwaitingDelivery;

    /// A message has been acknowledged by the given peer.
    public event EventHandler<Guid>? Delivered;

    /// These peers sent no receipt within the wait, so the messages still marked as pending
    /// should say so rather than stay pending forever.
    public event EventHandler<IReadOnlyList<Guid>>? DeliveryUnconfirmed;

    private async Task AcknowledgeAsync(SignalEnvelope envelope)
    {
        if (_links is null)
            return;

        try
        {
            // The receipt goes only to the sender and echoes the envelope's message id, which is
            // the key the sender tracks.
            await _links.SendToAsync(
                new DeliveryReceipt { MessageId = envelope.MessageId, ReceivedUtcTicks = DateTimeOffset.UtcNow.UtcTicks },
                [envelope.From]);
        }
        catch (Exception)
        {
            // The message itself arrived; a missing receipt only delays its delivery state.
        }
    }

    /// How long a message is held as undelivered before the listener is told it may have
    /// been missed - long enough for an ordinary round trip, short enough to not look stuck.
    public static readonly TimeSpan DeliveryWait = TimeSpan.FromSeconds(20);

    /// Anything sent and never acknowledged counts as missed once the wait is up, so the
    /// "awaiting delivery" set cannot fill up for the rest of the session.
    private void ForgetUnacknowledged(IReadOnlyList<(Guid Peer, Guid Message)> sent, TimeSpan after)
    {
        // Runs on the thread pool, so DeliveryUnconfirmed is raised off the calling thread, and UI
        // handlers have to marshal back themselves.
        _ = Task.Run(async () =>
        {
            await Task.Delay(after);

            var missed = new List<Guid>();
            foreach ((Guid peer, Guid message) in sent)
                if (_awaitingDelivery.TryRemove(message, out _))
                    missed.Add(peer);

            if (missed.Count > 0)
                DeliveryUnconfirmed?.Invoke(this, missed);
        });
    }

    /// A receipt normally comes back within a few milliseconds of a LAN send, which lit the
    /// ticked check faster than it could be seen - so delivery is reported no sooner than
    /// this after the send.
    private static readonly TimeSpan MinimumInFlight = TimeSpan.FromMilliseconds(400);

    private void RaiseDelivered(Guid peerId, long sentTicks)
    {
        // Ticks are 100 ns each. A receipt 50 ms after the send leaves 350 ms, so the event is
        // delayed; one at 500 ms gives a negative remainder and fires immediately.
        TimeSpan remaining = MinimumInFlight - TimeSpan.FromTicks(DateTime.UtcNow.Ticks - sentTicks);
        if (remaining <= TimeSpan.Zero)
        {
            Delivered?.Invoke(this, peerId);
            return;
        }

        // The delayed event is raised on a thread-pool thread rather than the one that received
        // the receipt.
        _ = Task.Run(async () =>
        {
            await Task.Delay(remaining);
            Delivered?.Invoke(this, peerId);
        });
    }

    /// Whether a connection attempt is under way or being retried, as opposed to a settled
    /// connected or disconnected state.
    public bool IsConnectingOrRetrying { get; private set; }

    private void Report(string status, bool working = false)
    {
        // The flag is set before the event fires, so handlers read the new value.
        IsConnectingOrRetrying = working;
        ConnectionStatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Disposal runs in reverse creation order, transfers then links then server, since each of
    /// them sits on top of the next; services never created are skipped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_transfers is not null)
            await _transfers.DisposeAsync();
        if (_links is not null)
            await _links.DisposeAsync();
        if (_server is not null)
            await _server.DisposeAsync();
    }
}

/// One attachment to send, as the UI has it - either already on disk or as bytes from a
/// paste or a drag of an image.
public sealed record OutgoingAttachment(
    string FileName,
    string ContentType,
    bool IsImage,
    byte[]? Thumbnail,
    string? SourcePath = null,
    byte[]? SourceBytes = null);

/// <summary>
/// SentUtc carries the envelope's send time, not the moment of arrival.
/// </summary>
public sealed class ChatReceivedEventArgs : EventArgs
{
    public ChatReceivedEventArgs(Guid from, ChatMessage message, DateTimeOffset sentUtc)
    {
        From = from;
        Message = message;
        SentUtc = sentUtc;
    }

    public Guid From { get; }
    public ChatMessage Message { get; }
    public DateTimeOffset SentUtc { get; }
}

public sealed class TypingEventArgs : EventArgs
{
    public TypingEventArgs(Guid from, bool isTyping)
    {
        From = from;
        IsTyping = isTyping;
    }

    public Guid From { get; }
    public bool IsTyping { get; }
}
