/*
 * Holds the per-connection state: network origin, claimed identity, presence, channel grants, the
 * device key and enrollment token, and the pending challenge nonce. A connection moves to
 * authenticated only when MarkAuthenticated is called. Until then it is invisible to the
 * registry's authenticated queries and is a candidate for the handshake reaper. All mutation goes
 * through methods, and the abort handler set by the connection owner is the only way this object
 * can drop its own connection.
 */
using BellaVel.Core.Management;
using BellaVel.Core.Protocol;

namespace BellaVel.Server.Sessions;

/// <summary>
/// What the server knows about one connection. A connection is anonymous until it completes the
/// authentication handshake.
/// </summary>
public sealed class ClientSession
{
    /// <summary>
    /// ConnectedUtc is fixed here and never changes. The reaper measures the handshake timeout from
    /// this value.
    /// </summary>
    public ClientSession(string connectionId, string remoteAddress = "")
    {
        ConnectionId = connectionId;
        RemoteAddress = remoteAddress;
        ConnectedUtc = DateTimeOffset.UtcNow;
        DisplayName = string.Empty;
        ClientVersion = string.Empty;
        Status = UserStatus.Available;
        StatusChangedUtcTicks = DateTimeOffset.UtcNow.UtcTicks;
        ChannelIds = Array.Empty<Guid>();
        ChannelRevisions = new Dictionary<Guid, long>();
        DevicePublicKey = [];
        EnrollmentToken = string.Empty;
    }

    public string ConnectionId { get; }
    public string RemoteAddress { get; }
    public DateTimeOffset ConnectedUtc { get; }
    public Guid ClientId { get; private set; }
    public string DisplayName { get; private set; }
    public ClientKind Kind { get; private set; }
    public uint Color { get; private set; }
    public string ClientVersion { get; private set; }
    public UserStatus Status { get; private set; }
    public long StatusChangedUtcTicks { get; private set; }
    public byte[]? PendingNonce { get; private set; }
    public bool IsAuthenticated { get; private set; }

    public Guid[] ChannelIds { get; private set; }
    public IReadOnlyDictionary<Guid, long> ChannelRevisions { get; private set; }

    /// <summary>
    /// Duplicates are removed and the ids are sorted, so [b, a, b] is stored as [a, b].
    /// </summary>
    public void SetChannels(IEnumerable<Guid> ids) =>
        ChannelIds = ids.Distinct().Order().ToArray();

    /// <summary>
    /// ToDictionary throws on a repeated channel id, so grant ids must be unique. ChannelIds itself
    /// would tolerate duplicates.
    /// </summary>
    public void SetChannels(ChannelGrant[] grants)
    {
        SetChannels(grants.Select(c => c.Id));
        ChannelRevisions = grants.ToDictionary(c => c.Id, c => c.Revision);
    }

    public byte[] DevicePublicKey { get; private set; }

    public string EnrollmentToken { get; private set; }

    /// <summary>
    /// The key is copied, so later changes to the caller's array do not affect the session.
    /// </summary>
    public void ClaimDevice(byte[] publicKey, string token)
    {
        DevicePublicKey = publicKey.ToArray();
        EnrollmentToken = token;
    }

    public void ClearEnrollmentToken() => EnrollmentToken = string.Empty;

    public void ClaimIdentity(Guid clientId, string displayName, ClientKind kind, uint color, string clientVersion)
    {
        ClientId = clientId;
        DisplayName = displayName;
        Kind = kind;
        Color = color;
        ClientVersion = clientVersion;
    }

    /// <summary>
    /// A new challenge replaces any nonce that has not been consumed yet.
    /// </summary>
    public void IssueChallenge(byte[] nonce) => PendingNonce = nonce;

    /// <summary>Returns the nonce and invalidates it, so a proof submitted twice cannot authenticate twice.</summary>
    public byte[]? ConsumeChallenge()
    {
        var nonce = PendingNonce;
        PendingNonce = null;
        return nonce;
    }

    public void MarkAuthenticated() => IsAuthenticated = true;

    /// <summary>
    /// Stays null until a handler is registered. Until then, Abort does nothing.
    /// </summary>
    private Action? _abort;

    public void SetAbortHandler(Action abort) => _abort = abort;

    /// <summary>Drops the connection through the registered abort handler, if there is one.</summary>
    public void Abort() => _abort?.Invoke();

    /// <summary>
    /// Status and its timestamp are always replaced. A blank name or a null colour leaves the
    /// current value in place.
    /// </summary>
    public void UpdatePresence(UserStatus status, string? displayName, uint? color, long changedUtcTicks)
    {
        Status = status;
        StatusChangedUtcTicks = changedUtcTicks;
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            DisplayName = displayName;
        }

        if (color != null)
        {
            Color = color.Value;
        }
    }

    /// <summary>
    /// ChannelIds is copied, so the roster entry does not share the session's array.
    /// </summary>
    public RosterEntry ToRosterEntry() => new()
    {
        ClientId = ClientId,
        DisplayName = DisplayName,
        Status = Status,
        Kind = Kind,
        Color = Color,
        ClientVersion = ClientVersion,
        StatusChangedUtcTicks = StatusChangedUtcTicks,
        RemoteAddress = RemoteAddress,
        ChannelIds = ChannelIds.ToArray()
    };
}
