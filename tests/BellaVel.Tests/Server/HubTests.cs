/*
 * The hub at /bellavel: a bare SignalR connection that never signs in, and devices signed in
 * through the transport's ServerConnection: the handshake rejections, the roster's remote address
 * and the older session that a newer one closes.
 */
using System.Security.Cryptography;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Tests.Support;
using BellaVel.Transport.Server;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace BellaVel.Tests.Server;

/// <summary>
/// Each test starts its own server; devices enroll through ServerProcess before connecting, because
/// a device that never enrolled is refused at hello, as the last test shows.
/// </summary>
public class HubTests
{
    /// <summary>
    /// An upper bound on waiting for close events, so a server that never closes the connection
    /// fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>A connection as the desktop client makes it, signed with the device's key; ConnectAsync signs in.</summary>
    private static ServerConnection Connection(ServerProcess server, ECDsa key, Guid deviceId, string name) => new(new TransportOptions
    {
        Host = "127.0.0.1", Port = server.Port, Passphrase = ServerProcess.Passphrase, ClientId = deviceId, DisplayName = name,
        ClientKind = ClientKind.Desktop, DevicePublicKey = key.ExportSubjectPublicKeyInfo(),
        SignDeviceChallenge = data => key.SignData(data, HashAlgorithmName.SHA256), ExpectedCertificateFingerprint = server.Fingerprint
    }, server.Pins);

    [Fact]
    public async Task ConnectionThatNeverSignsInIsClosedByTheReaper()
    {
        // HandshakeTimeoutSeconds=1 cuts the time the server allows a connection to sign in, so
        // the reaper closes it well inside Wait.
        await using var server = await ServerProcess.StartAsync("--BellaVel:HandshakeTimeoutSeconds=1");
        // A bare SignalR client that only opens the connection and never sends the handshake.
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.BaseAddress, HubMethods.Path), o =>
            {
                // The handler covers the HTTP negotiate request and the callback covers the
                // WebSocket; each accepts only this server's own certificate.
                o.HttpMessageHandlerFactory = _ => server.CreateHandler();
                o.WebSocketConfiguration = ws => ws.RemoteCertificateValidationCallback = (_, c, _, _) => server.IsServerCertificate(c);
            })
            .AddMessagePackProtocol(o => o.SerializerOptions = BellaVelSerializer.Options)
            .Build();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises Closed.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        await connection.StartAsync();
        await closed.Task.WaitAsync(Wait);
        // The log line shows it was the handshake timeout that closed the connection, not some
        // other failure.
        Assert.Contains("did not complete the handshake", server.Output);
    }

    [Fact]
    public async Task PeersSeeEachOthersAddressAndANewerSessionClosesTheOlderOne()
    {
        await using var server = await ServerProcess.StartAsync();
        using ECDsa annKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), bobKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Guid ann = Guid.NewGuid(), bob = Guid.NewGuid();
        // Both devices are enrolled first; without that, ConnectAsync would be rejected with
        // DeviceEnrollmentRequired.
        await server.EnrollAsync(annKey, ann, "Ann");
        await server.EnrollAsync(bobKey, bob, "Bob");

        await using var annFirst = Connection(server, annKey, ann, "Ann");
        await annFirst.ConnectAsync();
        // The connection notes a close that it did not ask for as the start of its own reconnect.
        var annFirstClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached after ConnectAsync, so only a later close of this first session
        // completes the task.
        annFirst.Reconnecting += (_, _) => annFirstClosed.TrySetResult();
        await using var bobConnection = Connection(server, bobKey, bob, "Bob");
        await bobConnection.ConnectAsync();
        // Bob's initial roster holds exactly one entry, Ann's first session, with the loopback
        // address the server saw her connect from; Bob himself is not listed.
        var entry = Assert.Single(bobConnection.InitialRoster);
        Assert.Equal((ann, "127.0.0.1"), (entry.ClientId, entry.RemoteAddress));

        await using var annSecond = Connection(server, annKey, ann, "Ann");
        // A second session with Ann's device id signs in, and the server closes the first one,
        // which raises Reconnecting on it.
        await annSecond.ConnectAsync();
        // Waiting under the limit makes the test fail if the older session stays open.
        await annFirstClosed.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task HelloIsRejectedWithTheReasonForAnUnknownDeviceOrABadName()
    {
        await using var server = await ServerProcess.StartAsync();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var enrolled = Guid.NewGuid();
        await server.EnrollAsync(key, enrolled, "Ann");

        await using var stranger = Connection(server, key, Guid.NewGuid(), "Zed");
        // Same key, but a device id that never enrolled: the hello is rejected with
        // DeviceEnrollmentRequired.
        Assert.Equal(RejectReason.DeviceEnrollmentRequired, (await Assert.ThrowsAsync<HandshakeRejectedException>(() => stranger.ConnectAsync())).Reason);

        await using var longName = Connection(server, key, enrolled, new string('a', 49));
        // The device is enrolled, so only the 49-character name differs, and the rejection reason
        // for it is UnknownIdentity.
        Assert.Equal(RejectReason.UnknownIdentity, (await Assert.ThrowsAsync<HandshakeRejectedException>(() => longName.ConnectAsync())).Reason);
    }
}
