/*
 * Runs a background sweep every five seconds that asks the session registry for connections still
 * unauthenticated past the configured handshake timeout. Each one is removed from the registry and
 * then aborted through its own handler. Authenticated sessions are never touched.
 */
using BellaVel.Server.Configuration;

namespace BellaVel.Server.Sessions;

/// <summary>
/// Drops connections that never complete the handshake. Without this, an unauthenticated peer can
/// open the hub connection, send nothing, and occupy a slot and a roster entry indefinitely.
/// Authenticated sessions are left alone.
/// </summary>
public sealed class HandshakeReaper : BackgroundService
{
    /// <summary>
    /// Because sweeps are periodic, a stalled connection can live up to the timeout plus one
    /// interval. For example, a 30 s timeout allows up to about 35 s.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);
    private readonly SessionRegistry _sessions;
    private readonly ServerOptions _options;
    private readonly ILogger<HandshakeReaper> _logger;

    public HandshakeReaper(SessionRegistry sessions, ServerOptions options, ILogger<HandshakeReaper> logger)
    {
        _sessions = sessions;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timeout is read once, so changing the options requires a restart.
        var timeout = TimeSpan.FromSeconds(_options.HandshakeTimeoutSeconds);
        using var timer = new PeriodicTimer(SweepInterval);
        // The loop ends when the host stops and cancels the token.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            foreach (var stale in _sessions.StaleHandshakes(timeout))
            {
                // A session that completed the handshake since the list was taken is kept.
                if (stale.IsAuthenticated)
                {
                    continue;
                }
                _logger.LogWarning(
                    "Connection {ConnectionId} did not complete the handshake within {Timeout}s; closing.",
                    stale.ConnectionId, _options.HandshakeTimeoutSeconds);
                // The session is removed before it is aborted, so it is already gone from the
                // registry when the connection drops.
                _sessions.Remove(stale.ConnectionId);
                stale.Abort();
            }
        }
    }
}
