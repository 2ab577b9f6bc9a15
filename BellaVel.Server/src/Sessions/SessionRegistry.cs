/*
 * Keeps all live sessions in a concurrent dictionary keyed by connection id with ordinal
 * comparison. Every query except TryGet and Remove looks only at authenticated sessions, apart
 * from StaleHandshakes, which returns only unauthenticated ones. Queries return materialised
 * lists, so callers can iterate while other threads add or remove sessions.
 */
using System.Collections.Concurrent;

namespace BellaVel.Server.Sessions;

/// <summary>
/// Tracks every connection, keyed by SignalR connection id. Thread-safe so the hub can mutate it
/// from concurrent callbacks without a lock at every call site.
/// </summary>
public sealed class SessionRegistry
{
    private readonly ConcurrentDictionary<string, ClientSession> _sessions =
        new(StringComparer.Ordinal);

    public ClientSession Add(string connectionId, string remoteAddress = "")
    {
        var session = new ClientSession(connectionId, remoteAddress);
        // An existing session with the same connection id is overwritten.
        _sessions[connectionId] = session;
        return session;
    }

    public bool TryGet(string connectionId, out ClientSession session) =>
        _sessions.TryGetValue(connectionId, out session!);

    /// <summary>
    /// When two callers remove the same id, only the first receives the session. The other gets
    /// null.
    /// </summary>
    public ClientSession? Remove(string connectionId) =>
        _sessions.TryRemove(connectionId, out var removed) ? removed : null;

    public IReadOnlyList<ClientSession> Authenticated() =>
        _sessions.Values.Where(s => s.IsAuthenticated).ToList();

    public ClientSession? FindByClientId(Guid clientId) =>
        _sessions.Values.FirstOrDefault(s => s.IsAuthenticated && s.ClientId == clientId);

    public IReadOnlyList<string> ResolveConnections(IEnumerable<Guid> clientIds)
    {
        // The set makes each membership test constant-time and ignores duplicate ids.
        var wanted = clientIds.ToHashSet();
        return _sessions.Values
            .Where(s => s.IsAuthenticated && wanted.Contains(s.ClientId))
            .Select(s => s.ConnectionId)
            .ToList();
    }

    /// <summary>
    /// The comparison ignores case, so "Alice" blocks "alice". The excepted client can keep its own
    /// name, and unauthenticated sessions never block a name.
    /// </summary>
    public bool IsDisplayNameTaken(string displayName, Guid exceptClientId) =>
        _sessions.Values.Any(s => s.IsAuthenticated && s.ClientId != exceptClientId &&
                                  string.Equals(s.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Connections that opened the hub but never authenticated within <paramref name="timeout"/>.
    /// These are reclaimed so an unauthenticated peer cannot pin server resources indefinitely.
    /// </summary>
    public IReadOnlyList<ClientSession> StaleHandshakes(TimeSpan timeout)
    {
        // With a 30 s timeout, a session connected 40 s ago falls before the cutoff and is
        // returned. One connected 10 s ago is not.
        var cutoff = DateTimeOffset.UtcNow - timeout;
        return _sessions.Values.Where(s => !s.IsAuthenticated && s.ConnectedUtc < cutoff).ToList();
    }
}
