/*
 * Runs the signalling endpoint. Every connection is registered as an unauthenticated session, and
 * all client traffic enters through Send. A session must first send a hello request, which records
 * its claimed identity and issues a nonce. Its hello response then spends that nonce and must pass
 * the passphrase proof and the device-key proof before the session is admitted, given its channel
 * grants, and announced to peers. After that, Send handles goodbye and presence updates and routes
 * everything else to one recipient. The session registry is shared by all connections, and the
 * admission gate's semaphore serializes admissions and authenticated sends.
 */
using BellaVel.Core.Management;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.Server.Configuration;
using BellaVel.Server.Devices;
using BellaVel.Server.Management;
using BellaVel.Server.Security;
using BellaVel.Server.Sessions;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

using System.Reflection;

namespace BellaVel.Server.Hubs;

/// <summary>The BellaVel Protocol: one endpoint, a single-word envelope, and two concepts inside.
///
/// <para><b>Authentication</b> — a shared passphrase, proven with a proof over a one-time nonce, and an enrolled device key.
/// A connection may not send, receive, or learn anything until it has proven both knowledge of the passphrase and possession
/// of a registered device key. The server issues a fresh nonce for every hello, and the nonce is consumed once when the
/// response arrives, so a repeated response cannot reuse the same challenge.</para>
///
/// <para><b>Routing</b> — channels. Every message names a channel and a single recipient; the server forwards it only when
/// the sender currently holds that channel at the stated revision and the recipient holds it too, and drops it otherwise.</para></summary>
public sealed class BellaVelHub(
	SessionRegistry sessions,
	ServerIdentity identity,
	ServerOptions options,
	DeviceRegistry devices,
	DeviceAdmissionGate admissionGate,
	ILogger<BellaVelHub> logger) : Hub<IGCommClient>
{
	private static readonly string ServerVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

	public override async Task OnConnectedAsync()
	{
		// The session exists from the first moment, unauthenticated, because Send aborts any
		// connection it cannot find in the registry. The abort handler lets the reaper, a newer
		// session and the manager close this connection.
		sessions.Add(Context.ConnectionId, RemoteAddressOf(Context)).SetAbortHandler(Context.Abort);
		await base.OnConnectedAsync();
	}

	public override async Task OnDisconnectedAsync(Exception? exception)
	{
		// Only authenticated sessions announce their departure, so a connection dropped
		// mid-handshake leaves silently. A session already removed by RetirePreviousSessionAsync
		// is not returned here, so no second PeerLeft is sent for it.
		if (sessions.Remove(Context.ConnectionId) is { IsAuthenticated: true } session)
		{
			logger.LogInformation("{DisplayName} disconnected.", session.DisplayName);

			// The recipients are computed from the removed session's channels, so only peers who
			// could see it hear that it left.
			await Clients
				.Clients(OtherConnections(session))
				.Receive(ServerEnvelope(new PeerLeft { ClientId = session.ClientId }));
		}

		await base.OnDisconnectedAsync(exception);
	}

	/// <summary>Forward an envelope to whoever it names. We never see and never hold a payload's content.</summary>
	public async Task Send(SignalEnvelope envelope)
	{
		// No registered session, for example one already retired by a newer connection, means the
		// connection is closed outright.
		if (!sessions.TryGet(Context.ConnectionId, out var session))
		{
			Context.Abort();
			return;
		}

		if (!ProtocolVersion.IsSupported(envelope.Version))
		{
			await RejectAsync(RejectReason.UnsupportedProtocolVersion,
				$"This server speaks protocol v2, the client sent v{envelope.Version}.");
			return;
		}

		// This check runs before the authentication check, so a server-only kind closes the
		// connection whether or not it has authenticated.
		if (!PayloadPolicy.IsClientOriginated(envelope.Kind))
		{
			logger.LogWarning("Connection {ConnectionId} sent server-only payload {Kind}; closing.", Context.ConnectionId, envelope.Kind);
			Context.Abort();
			return;
		}

		if (!session.IsAuthenticated)
		{
			// Before authentication only the two handshake kinds are accepted, and a hello
			// response is only valid after a hello request has issued a challenge.
			switch (envelope.Kind)
			{
				case PayloadKind.HelloRequest:
					await HandleHelloRequestAsync(session, envelope);
					return;

				case PayloadKind.HelloResponse:
					await HandleHelloResponseAsync(session, envelope);
					return;

				default:
					logger.LogWarning("Connection {ConnectionId} sent {Kind} before authenticating; closing.", Context.ConnectionId, envelope.Kind);
					Context.Abort();
					return;
			}
		}

		// The wait sits outside the try, so a wait cancelled by ConnectionAborted throws without
		// releasing a slot it never took.
		await admissionGate.Semaphore.WaitAsync(Context.ConnectionAborted);

		try
		{
			// The session is checked again after waiting, because a newer connection's admission
			// may have retired and removed it in the meantime. ReferenceEquals also rejects a
			// different session object registered under the same connection ID.
			if (!sessions.TryGet(Context.ConnectionId, out var currentSession) ||
			    !ReferenceEquals(session, currentSession) ||
			    !session.IsAuthenticated)
			{
				Context.Abort();
				return;
			}

			// The sender field is overwritten with the authenticated ClientId, so whatever the
			// client put in From is never forwarded.
			envelope.From = session.ClientId;

			switch (envelope.Kind)
			{
				case PayloadKind.Goodbye:
					logger.LogInformation("{DisplayName} said goodbye.", session.DisplayName);
					Context.Abort();                    // tears the transport and OnDisconnectedAsync() runs the rest
					return;

				case PayloadKind.PresenceUpdate:
					await HandlePresenceUpdateAsync(session, envelope);
					return;

				default:
					await RouteAsync(session, envelope);
					return;
			}
		}
		finally
		{
			admissionGate.Semaphore.Release();
		}
	}

	// ---------------------------------------------------------------- handshake

	private async Task HandleHelloRequestAsync(ClientSession session, SignalEnvelope envelope)
	{
		// A payload that fails to deserialize closes the connection without a rejection message.
		if (!BellaVelSerializer.TryDeserialize<HelloRequest>(envelope.Payload, out var request) || request is null)
		{
			Context.Abort();
			return;
		}

		if (!ProtocolVersion.IsSupported(request.ProtocolVersion))
		{
			await RejectAsync(RejectReason.UnsupportedProtocolVersion,
				$"This server speaks protocol v2, the client speaks v{request.ProtocolVersion}.");
			return;
		}

		// A null display name becomes empty and is then rejected by the length check below. The
		// length is measured after trimming, so "  Ann  " counts as 3.
		var displayName = request.DisplayName?.Trim() ?? "";

		// The device key must be 32 to 256 bytes inclusive; any failure here is reported as
		// needing enrollment.
		if (request.ClientId == Guid.Empty ||
		    request.DevicePublicKey is not { Length: >= 32 and <= 256 } ||
		    request.ClientKind is not (ClientKind.Desktop or ClientKind.Mobile))
		{
			await RejectAsync(RejectReason.DeviceEnrollmentRequired,
				"This server requires registered devices. Use an enrollment-capable client and an invitation from Server Manager.");
			return;
		}

		// A missing token counts as length 0 and passes; a token of 65 or more characters is
		// rejected.
		if ((request.EnrollmentToken?.Length ?? 0) > 64)
		{
			await RejectAsync(RejectReason.DeviceAuthenticationFailed, "Invalid enrollment credential.");
			return;
		}

		if (displayName.Length is 0 or > Limits.MaxDisplayNameLength)
		{
			await RejectAsync(RejectReason.UnknownIdentity,
				$"Display name must be between 1 and {Limits.MaxDisplayNameLength} characters.");
			return;
		}

		// These claims are unverified at this point and are only trusted once the hello response
		// passes both proofs.
		session.ClaimIdentity(request.ClientId, displayName, request.ClientKind, request.Color, request.ClientVersion);
		session.ClaimDevice(request.DevicePublicKey, request.EnrollmentToken ?? "");

		// A fresh nonce is created for every hello request.
		var nonce = SharedSecret.CreateNonce();
		session.IssueChallenge(nonce);

		await Clients.Caller.Receive(ServerEnvelope(new HelloChallenge
		{
			Nonce = nonce,
			ServerCertFingerprint = identity.Fingerprint,
			ServerId = devices.ServerId,
			RequiresDeviceRegistration = true,
			RequiresChannels = true                     // strict isolation: no channel, no traffic — ever
		}));
	}

	/// <summary>Hello-response envelopes are submitted only by unauthenticated transports. A retransmitted response is
	/// invalid after the challenge is consumed, providing replay protection with stateless SignalR method invocation.</summary>
	private async Task HandleHelloResponseAsync(ClientSession session, SignalEnvelope envelope)
	{
		// The nonce is spent before any other check, so a response that then fails still uses it
		// up, and a second response finds no challenge and is aborted.
		if (session.ConsumeChallenge() is not { } nonce)
		{
			logger.LogWarning("Connection {ConnectionId} answered a challenge it was never issued.", Context.ConnectionId);
			Context.Abort();
			return;
		}

		if (!BellaVelSerializer.TryDeserialize<HelloResponse>(envelope.Payload, out var response) || response is null)
		{
			Context.Abort();
			return;
		}

		// The proof must be exactly 32 bytes before it is verified against the consumed nonce.
		if (response.Proof is not { Length: 32 } || !identity.VerifyProof(nonce, response.Proof))
		{
			logger.LogWarning("Rejected {DisplayName} at {ConnectionId}: passphrase did not match.", session.DisplayName, Context.ConnectionId);
			await RejectAsync(RejectReason.BadPassphrase, "That passphrase does not match this server.");
			return;
		}

		// The device proof is bound to the server's persistent ID, the client ID, this connection's one-time nonce and
		// the server fingerprint, so a signature cannot be replayed on another connection.
		var challenge = DeviceProof.Challenge(devices.ServerId, session.ClientId, nonce,
			identity.Fingerprint);
		// The key checked is the one claimed in the hello request and stored on the session.
		if (!DeviceProof.Verify(session.DevicePublicKey, response.DeviceSignature, challenge))
		{
			await RejectAsync(RejectReason.DeviceAuthenticationFailed, "The device-key proof did not verify.");
			return;
		}

		// This is the same gate that Send waits on, so authenticated sends cannot interleave with
		// an admission in progress.
		await admissionGate.Semaphore.WaitAsync(Context.ConnectionAborted);

		try
		{
			try
			{
				// Serialize identity consumption with accepted-session publication. A transaction followed by an
				// unrelated connected-client lookup does not by itself create a linearization point.
				try { devices.AuthenticateOrEnroll(session.ClientId, session.DevicePublicKey, session.EnrollmentToken, session.DisplayName, session.Kind); }
				catch (DeviceAdmissionException ex)
				{
					// Codes with no specific mapping fall back to DeviceAuthenticationFailed.
					var reason = ex.Code switch
					{
						RejectReasonCode.Full => RejectReason.ServerFull,
						RejectReasonCode.Released => RejectReason.DeviceReleased,
						RejectReasonCode.EnrollmentRequired => RejectReason.DeviceEnrollmentRequired,
						_ => RejectReason.DeviceAuthenticationFailed
					};
					// Rejecting inside the inner try still releases the gate through the outer
					// finally.
					await RejectAsync(reason, ex.Message);
					return;
				}
			}
			finally
			{
				// Read only by this admission step; no later use for the retained plaintext.
				session.ClearEnrollmentToken();
			}

			// Channels first, because presence is filtered by channel. Every connection without a grant gets nothing.
			var grants = devices.ReadGrants(session.ClientId);
			// The grants must be on the session before the name check and the roster below, since
			// both compare ChannelIds.
			session.SetChannels(grants);

			// A display name must be unique among the people who share a channel with this client.
			var duplicateOnSharedChannel = sessions.Authenticated().Any(other =>
				other.ClientId != session.ClientId &&
				ChannelRules.Share(other.ChannelIds, session.ChannelIds) &&
				other.DisplayName.Equals(session.DisplayName, StringComparison.OrdinalIgnoreCase));

			if (duplicateOnSharedChannel)
			{
				await RejectAsync(RejectReason.DisplayNameInUse, "Someone in your shared channels is already signed in with this name.");
				return;
			}

			// The older session is retired before this one is marked authenticated.
			await RetirePreviousSessionAsync(session.ClientId);
			session.MarkAuthenticated();

			// Only the people this client will actually hear from — not the whole server.
			var roster = sessions.Authenticated()
				.Where(other => other.ClientId != session.ClientId && ChannelRules.Share(session.ChannelIds, other.ChannelIds))
				.Select(other => VisibleEntry(other, session))
				.ToArray();

			await Clients.Caller.Receive(ServerEnvelope(new HelloAccepted
			{
				ServerVersion = ServerVersion,
				Roster = roster,
				IceServers = IceServersFor(session),
				Channels = grants
			}));

			// The count is the visible roster plus the caller, not the number of connections on
			// the server.
			logger.LogInformation("{DisplayName} ({Kind} v{Version}) joined; {Count} now online.",
				session.DisplayName, session.Kind, session.ClientVersion, roster.Length + 1);

			// Each peer gets a separately built PeerJoined, because VisibleEntry lists only the
			// channels shared with that particular viewer, so one group send cannot carry all of
			// them.
			foreach (var other in sessions.Authenticated().Where(other =>
				other.ClientId != session.ClientId &&
				ChannelRules.Share(session.ChannelIds, other.ChannelIds)))
			{
				await Clients
					.Client(other.ConnectionId)
					.Receive(ServerEnvelope(new PeerJoined { Entry = VisibleEntry(session, other) }));
			}
		}
		finally
		{
			admissionGate.Semaphore.Release();
		}
	}

	// ---------------------------------------------------------------- routing

	/// <summary>Same client identity connecting again: the newer connection wins — a crashed client's ghost hangs too long otherwise.</summary>
	private async Task RetirePreviousSessionAsync(Guid clientId)
	{
		// The guard skips the case where the only session found for this ClientId is the current
		// connection.
		var previous = sessions.FindByClientId(clientId);
		if (previous is null || previous.ConnectionId == Context.ConnectionId)
			return;

		// The old session is removed before it is aborted, so its own disconnect handling finds
		// nothing and does not send PeerLeft again.
		sessions.Remove(previous.ConnectionId);
		previous.Abort();

		logger.LogInformation("{DisplayName} reconnected; retired the previous session on {ConnectionId}.",
			previous.DisplayName, previous.ConnectionId);

		// PeerLeft goes to the old session's channel peers; the new session's PeerJoined follows
		// once admission completes.
		await Clients
			.Clients(OtherConnections(previous))
			.Receive(ServerEnvelope(new PeerLeft { ClientId = clientId }));
	}

	private IceServerConfig[] IceServersFor(ClientSession session)
	{
		// Static entries with a blank URL are dropped.
		var servers = options.IceServers
			.Where(server => !string.IsNullOrWhiteSpace(server.Url))
			.Select(server => new IceServerConfig
			{
				Url = server.Url,
				Username = server.Username,
				Credential = server.Credential
			})
			.ToList();

		if (!options.Turn.IsConfigured)
			return servers.ToArray();

		// One time-limited credential pair is made per admission and shared by every TURN URL. The
		// ClientId is written in "N" format, 32 hex digits without hyphens, and a lifetime setting
		// of 12 gives 12 hours.
		var (username, password) = TurnCredentials.Create(options.Turn.Secret, session.ClientId.ToString("N"), TimeSpan.FromHours(options.Turn.CredentialLifetimeHours));

		servers.AddRange(options.Turn.Urls
			.Where(url => !string.IsNullOrWhiteSpace(url))
			.Select(url => new IceServerConfig
			{
				Url = url,
				Username = username,
				Credential = password
			}));

		return servers.ToArray();
	}

	private async Task HandlePresenceUpdateAsync(ClientSession session, SignalEnvelope envelope)
	{
		// Unlike the handshake, a malformed presence update is ignored rather than closing the
		// connection.
		if (!BellaVelSerializer.TryDeserialize<PresenceUpdate>(envelope.Payload, out var update) || update is null)
			return;

		// The timestamp comes from the server clock. The broadcast below sends the session's
		// stored values after the update, not the raw fields from the request.
		session.UpdatePresence(update.Status, update.DisplayName, update.Color, DateTimeOffset.UtcNow.UtcTicks);

		await Clients
			.Clients(OtherConnections(session))
			.Receive(ServerEnvelope(new PresenceUpdate
			{
				ClientId = session.ClientId,
				Status = session.Status,
				DisplayName = session.DisplayName,
				Color = session.Color,
				StatusChangedUtcTicks = session.StatusChangedUtcTicks
			}));
	}

	/// <summary>Forward strictly to the holder of the target channel. A client whose current grant table does not
	/// include the envelope's channel never receives it; no broadcast fallback exists.</summary>
	private async Task RouteAsync(ClientSession sender, SignalEnvelope envelope)
	{
		// A client may only speak on a channel the server currently grants it. This is what makes channels mean something:
		// you cannot address a session you were never mapped to, because you cannot claim a channel you were never given.
		// The revision prevents reuse of an ID after revoke/recreate while this process keeps an old connection context.
		if (!sender.ChannelRevisions.TryGetValue(envelope.ChannelId, out var revision) ||
		    envelope.ChannelRevision != revision ||
		    envelope.To.Length != 1 ||
		    envelope.Protection != MessageProtection.AesGcm)
		{
			// Any violation closes the sender's connection instead of dropping the message: a
			// channel it does not hold, a stale revision, a recipient list that is not exactly one
			// entry long (two entries abort), or protection other than end-to-end.
			Context.Abort();
			return;
		}

		// Every authenticated connection of the named client that holds the channel receives the
		// envelope; the recipient's revision is not compared.
		var recipientConnections = sessions.Authenticated()
			.Where(s => s.ClientId == envelope.To[0] && s.ChannelIds.Contains(envelope.ChannelId))
			.Select(s => s.ConnectionId)
			.ToArray();

		// With no eligible recipient the envelope is dropped and the sender is not told.
		if (recipientConnections.Length == 0) return;

		await Clients.Clients(recipientConnections).Receive(envelope);
	}

	/// <summary>Tell the caller why it was turned away, then close the connection.</summary>
	private async Task RejectAsync(RejectReason reason, string detail)
	{
		// The rejection is sent before the abort, so the client can learn the reason before the
		// transport closes.
		await Clients.Caller.Receive(ServerEnvelope(new HelloRejected { Reason = reason, Detail = detail }));
		Context.Abort();
	}

	/// <summary>
	/// The source is excluded by connection ID, and recipients are limited to sessions that share a
	/// channel with the source.
	/// </summary>
	private string[] OtherConnections(ClientSession source) =>
		sessions.Authenticated()
			.Where(s => s.ConnectionId != source.ConnectionId && ChannelRules.Share(source.ChannelIds, s.ChannelIds))
			.Select(s => s.ConnectionId)
			.ToArray();

	/// <summary>A roster entry as the viewer sees it: it lists only the channels the two sessions share.</summary>
	private static RosterEntry VisibleEntry(ClientSession source, ClientSession viewer)
	{
		var entry = source.ToRosterEntry();
		// The shared channel IDs are sorted: a source holding {3,1,5} seen by a viewer holding
		// {5,3} shows [3,5].
		entry.ChannelIds = source.ChannelIds.Intersect(viewer.ChannelIds).Order().ToArray();
		return entry;
	}

	/// <summary>The address this connection arrived from; an IPv4-mapped IPv6 address is shown as IPv4.</summary>
	private static string RemoteAddressOf(HubCallerContext context)
	{
		var address = context.GetHttpContext()?.Connection.RemoteIpAddress;

		if (address is null) return string.Empty;
		if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

		return address.ToString();
	}

	/// <summary>
	/// Server envelopes name WellKnownIds.Server as the sender and carry an empty recipient list.
	/// </summary>
	private static SignalEnvelope ServerEnvelope<T>(T payload) where T : IPayload =>
		SignalEnvelope.Create(WellKnownIds.Server, payload, []);
}
