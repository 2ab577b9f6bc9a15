/*
 * The hub at /bellavel with a bare SignalR client: the handshake rejections, the roster's remote
 * address, and the connections that the reaper and a newer session close.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using BellaVel.Core.Management;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.Tests.Support;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace BellaVel.Tests.Server;

public class HubTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>One hub connection that queues what the server sends and notes when it closes.</summary>
    private sealed class Client : IAsyncDisposable
    {
        private readonly Channel<SignalEnvelope> _received = Channel.CreateUnbounded<SignalEnvelope>();
        private readonly HubConnection _connection;

        public Client(ServerProcess server)
        {
            _connection = new HubConnectionBuilder()
                .WithUrl(new Uri(server.BaseAddress, HubMethods.Path), o =>
                {
                    o.HttpMessageHandlerFactory = _ => server.CreateHandler();
                    o.WebSocketConfiguration = ws => ws.RemoteCertificateValidationCallback = (_, c, _, _) => server.IsServerCertificate(c);
                })
                .AddMessagePackProtocol(o => o.SerializerOptions = BellaVelSerializer.Options)
                .Build();
            _connection.On<SignalEnvelope>(HubMethods.Receive, e => _received.Writer.TryWrite(e));
            _connection.Closed += _ => { Closed.TrySetResult(); return Task.CompletedTask; };
        }

        public TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task StartAsync() => _connection.StartAsync();

        public Task SendAsync<T>(T payload) where T : IPayload =>
            _connection.SendAsync(HubMethods.Send, SignalEnvelope.Create(Guid.Empty, payload, []));

        public async Task<T> ReceiveAsync<T>() where T : IPayload
        {
            var envelope = await _received.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.Equal(T.Kind, envelope.Kind);
            return envelope.Unpack<T>();
        }

        public ValueTask DisposeAsync() => _connection.DisposeAsync();
    }

    /// <summary>Connects, says hello and answers the challenge; the caller reads the verdict.</summary>
    private static async Task<Client> HelloAsync(ServerProcess server, ECDsa key, Guid deviceId, string name,
        string passphrase = ServerProcess.Passphrase)
    {
        var client = new Client(server);
        await client.StartAsync();
        await client.SendAsync(new HelloRequest
        {
            ClientId = deviceId, DisplayName = name, ClientKind = ClientKind.Desktop, DevicePublicKey = key.ExportSubjectPublicKeyInfo()
        });
        var challenge = await client.ReceiveAsync<HelloChallenge>();
        await client.SendAsync(new HelloResponse
        {
            Proof = SharedSecret.ComputeProof(SharedSecret.DeriveKey(passphrase), challenge.Nonce, challenge.ServerCertFingerprint),
            DeviceSignature = key.SignData(DeviceProof.Challenge(challenge.ServerId, deviceId, challenge.Nonce,
                challenge.ServerCertFingerprint), HashAlgorithmName.SHA256)
        });
        return client;
    }

    [Fact]
    public async Task ConnectionThatNeverSignsInIsClosedByTheReaper()
    {
        await using var server = await ServerProcess.StartAsync("--BellaVel:HandshakeTimeoutSeconds=1");
        await using var client = new Client(server);
        await client.StartAsync();
        await client.Closed.Task.WaitAsync(Wait);
        Assert.Contains("did not complete the handshake", server.Output);
    }

    [Fact]
    public async Task PeersSeeEachOthersAddressAndANewerSessionClosesTheOlderOne()
    {
        await using var server = await ServerProcess.StartAsync();
        using ECDsa annKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), bobKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Guid ann = Guid.NewGuid(), bob = Guid.NewGuid();
        await server.EnrollAsync(annKey, ann, "Ann");
        await server.EnrollAsync(bobKey, bob, "Bob");

        await using var annFirst = await HelloAsync(server, annKey, ann, "Ann");
        await annFirst.ReceiveAsync<HelloAccepted>();
        await using var bobClient = await HelloAsync(server, bobKey, bob, "Bob");
        var entry = Assert.Single((await bobClient.ReceiveAsync<HelloAccepted>()).Roster);
        Assert.Equal((ann, "127.0.0.1"), (entry.ClientId, entry.RemoteAddress));

        await using var annSecond = await HelloAsync(server, annKey, ann, "Ann");
        await annSecond.ReceiveAsync<HelloAccepted>();
        await annFirst.Closed.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task HelloIsRejectedWithTheReasonForAnUnknownDeviceOrABadName()
    {
        await using var server = await ServerProcess.StartAsync();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var enrolled = Guid.NewGuid();
        await server.EnrollAsync(key, enrolled, "Ann");

        await using var stranger = await HelloAsync(server, key, Guid.NewGuid(), "Zed");
        Assert.Equal(RejectReason.DeviceEnrollmentRequired, (await stranger.ReceiveAsync<HelloRejected>()).Reason);

        await using var longName = new Client(server);
        await longName.StartAsync();
        await longName.SendAsync(new HelloRequest
        {
            ClientId = enrolled, DisplayName = new string('a', 49), ClientKind = ClientKind.Desktop, DevicePublicKey = key.ExportSubjectPublicKeyInfo()
        });
        Assert.Equal(RejectReason.UnknownIdentity, (await longName.ReceiveAsync<HelloRejected>()).Reason);
    }
}
