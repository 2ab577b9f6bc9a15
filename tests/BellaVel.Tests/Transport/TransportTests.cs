/*
 * The client transport against the running server: two clients joined as the desktop client joins
 * them (ServerConnection, PeerLinkManager, RosterTracker, FileTransferService) and enrolled with
 * invitations made over the management pipe; the handshake's refusals.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BellaVel.Core.Management;
using BellaVel.Core.Messages;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.Core.Transport;
using BellaVel.Tests.Support;
using BellaVel.Transport.Peers;
using BellaVel.Transport.Roster;
using BellaVel.Transport.Security;
using BellaVel.Transport.Server;
using BellaVel.Transport.Transfers;

namespace BellaVel.Tests.Transport;

public class TransportTests(ServerProcess server) : IClassFixture<ServerProcess>, IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bellavel-transport-").FullName;

    /// <summary>A device: its id, key and invitation token, and the options its client connects with.</summary>
    private sealed class Device(Guid id, string name, string token) : IDisposable
    {
        private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public Guid Id => id;

        public TransportOptions Options(ServerProcess server, bool direct, string passphrase = ServerProcess.Passphrase) => new()
        {
            Host = "127.0.0.1", Port = server.Port, Passphrase = passphrase, ClientId = id, DisplayName = name,
            ClientKind = ClientKind.Desktop, EnableDirectLinks = direct, DevicePublicKey = _key.ExportSubjectPublicKeyInfo(),
            SignDeviceChallenge = data => _key.SignData(data, HashAlgorithmName.SHA256), EnrollmentToken = token,
            ExpectedServerId = server.ServerId,
        };

        public void Dispose() => _key.Dispose();
    }

    /// <summary>A client built in the order of the desktop client's BellaVelClient, noting the chats and files that arrive.</summary>
    private sealed class Client : IAsyncDisposable
    {
        private Client(ServerConnection server, TransportOptions options, string folder)
        {
            Server = server;
            Roster.SelfId = options.ClientId;
            Links = new PeerLinkManager(server, Roster, options);
            Transfers = new FileTransferService(Links, options.ClientId, folder);
            Links.EnvelopeReceived += (_, envelope) =>
            {
                if (!Transfers.Handle(envelope) && envelope.Kind == PayloadKind.ChatMessage) Chats.Enqueue(envelope.Unpack<ChatMessage>().Text);
            };
            Transfers.FileReceived += (_, e) => Files.Enqueue(e.Path);
        }

        public ServerConnection Server { get; }
        public RosterTracker Roster { get; } = new();
        public PeerLinkManager Links { get; }
        public FileTransferService Transfers { get; }
        public ConcurrentQueue<string> Chats { get; } = new();
        public ConcurrentQueue<string> Files { get; } = new();

        public static async Task<Client> ConnectAsync(TransportOptions options, ICertificatePinStore pins, string folder)
        {
            var server = new ServerConnection(options, pins);
            await server.ConnectAsync();
            // The desktop client builds its link manager a moment after connecting; nothing that arrives meanwhile may be lost.
            await Task.Delay(500);
            var client = new Client(server, options, folder);
            await client.Links.StartAsync();
            return client;
        }

        public async ValueTask DisposeAsync()
        {
            await Transfers.DisposeAsync();
            await Links.DisposeAsync();
            await Server.DisposeAsync();
        }
    }

    private static async Task<string> InviteAsync(ServerProcess server) => (await server.ManageAsync(new ManagementRequest
    {
        Operation = "CreateInvitation", InvitationMinutes = 60, ChannelIds = [ChannelRules.GeneralId]
    })).Invitation!.Token;

    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
    }

    [Fact]
    public async Task TwoClientsSeeEachOtherComeAndGoAndExchangePresenceChatsAndAFile()
    {
        Guid[] ids = [Guid.NewGuid(), Guid.NewGuid()];
        // Ann, already there, has the smaller id: she offers Bob the direct link as soon as he joins,
        // before his link manager listens, and his connection keeps the offer for it.
        Array.Sort(ids);
        using Device ann = new(ids[0], "Ann", await InviteAsync(server)), bob = new(ids[1], "Bob", await InviteAsync(server));
        var pins = new FileCertificatePinStore(Path.Combine(_folder, "server-pins.json"));
        var annClient = await Client.ConnectAsync(ann.Options(server, direct: true), pins, Path.Combine(_folder, "ann"));
        Assert.True(CertificateFingerprint.Matches(server.Fingerprint, pins.GetPin($"127.0.0.1:{server.Port}")!));

        await using (var bobClient = await Client.ConnectAsync(bob.Options(server, direct: true), pins, Path.Combine(_folder, "bob")))
        {
            await Until(() => annClient.Roster.Find(bob.Id) is not null);
            await bobClient.Server.SendAsync(new PresenceUpdate { ClientId = bob.Id, Status = UserStatus.Away });
            await Until(() => annClient.Roster.Find(bob.Id) is { Status: UserStatus.Away, ChannelIds.Length: 1 });

            await Until(() => annClient.Links.StateOf(bob.Id) == LinkState.Direct && bobClient.Links.StateOf(ann.Id) == LinkState.Direct);
            await annClient.Links.SendToAsync(new ChatMessage { Text = "direct", AddressedTo = [bob.Id] }, [bob.Id]);
            await Until(() => bobClient.Chats.Contains("direct"));
            Assert.Equal(LinkRoute.LocalNetwork, annClient.Links.PathOf(bob.Id)?.Route);

            // Above 256 KB, so the chunks take the direct link's bulk channel.
            byte[] data = RandomNumberGenerator.GetBytes(300 * 1024);
            string source = Path.Combine(_folder, "photo.bin");
            await File.WriteAllBytesAsync(source, data);
            await annClient.Transfers.OfferFileAsync(source, [bob.Id]);
            await Until(() => !bobClient.Files.IsEmpty);
            Assert.Equal(data, await File.ReadAllBytesAsync(Assert.Single(bobClient.Files)));

            // Closing the direct session while the link is disposed must not bring the link back.
            PeerLink annToBob = annClient.Links.Links.Single();
            await annClient.DisposeAsync();
            Assert.Equal(LinkState.Disconnected, annToBob.State);
            await Until(() => bobClient.Roster.Find(ann.Id) is null);
            // Ann comes back with direct links off, so her chat stays on the server.
            annClient = await Client.ConnectAsync(ann.Options(server, direct: false), pins, Path.Combine(_folder, "ann"));
            await Until(() => bobClient.Roster.Find(ann.Id) is not null);
            await annClient.Links.SendToAsync(new ChatMessage { Text = "relayed", AddressedTo = [bob.Id] }, [bob.Id]);
            await Until(() => bobClient.Chats.Contains("relayed"));
            Assert.Equal(LinkState.Relayed, bobClient.Links.StateOf(ann.Id));
            // A second file of the same name is kept beside the first, not written over it.
            await File.WriteAllBytesAsync(source, [1, 2, 3]);
            await annClient.Transfers.OfferFileAsync(source, [bob.Id]);
            await Until(() => bobClient.Files.Count == 2);
            Assert.Equal(data, await File.ReadAllBytesAsync(bobClient.Files.First()));
            Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(bobClient.Files.Last()));
        }
        await Until(() => annClient.Roster.Find(bob.Id) is null);

        await annClient.DisposeAsync();
    }

    [Fact]
    public void APresenceUpdateForAClientNotYetInTheRosterAddsItAndALaterOneUpdatesIt()
    {
        var roster = new RosterTracker { SelfId = Guid.NewGuid() };
        var changes = new List<RosterChange>();
        roster.Changed += (_, e) => changes.Add(e.Change);
        Guid bob = Guid.NewGuid();
        roster.Apply(SignalEnvelope.Create(Guid.Empty, new PresenceUpdate { ClientId = bob, DisplayName = "Bob", Status = UserStatus.Away }, []));
        roster.Apply(SignalEnvelope.Create(Guid.Empty, new PresenceUpdate { ClientId = bob, Status = UserStatus.Available }, []));
        Assert.Equal([RosterChange.Added, RosterChange.Updated], changes);
        Assert.Equal("Bob", roster.Find(bob)?.DisplayName);
    }

    [Fact]
    public async Task AfterALostConnectionOrOneTheManagerEndedTheClientsSignInAgainAndTheirDirectLinkComesBack()
    {
        await using var own = await ServerProcess.StartAsync();
        using Device cy = new(Guid.NewGuid(), "Cy", await InviteAsync(own)), di = new(Guid.NewGuid(), "Di", await InviteAsync(own));
        var pins = new FileCertificatePinStore(Path.Combine(_folder, "pins.json"));
        Client[] clients = [await Client.ConnectAsync(cy.Options(own, direct: true), pins, Path.Combine(_folder, "cy")),
            await Client.ConnectAsync(di.Options(own, direct: true), pins, Path.Combine(_folder, "di"))];
        int[] reconnects = [0, 0];
        clients[0].Server.Reconnected += (_, _) => Interlocked.Increment(ref reconnects[0]);
        clients[1].Server.Reconnected += (_, _) => Interlocked.Increment(ref reconnects[1]);
        // Whichever signs in first closes its link to the other, who is not back yet; the end with
        // the smaller id then offers the direct link again.
        bool Direct() => clients[0].Links.StateOf(di.Id) == LinkState.Direct && clients[1].Links.StateOf(cy.Id) == LinkState.Direct;
        await Until(Direct);
        own.Process.Kill();
        await own.Process.WaitForExitAsync();
        using var restarted = ServerProcess.Launch(own.DataDirectory, own.Port, new());
        try
        {
            await Until(() => reconnects is [1, 1], 45);
            await Until(Direct);
            // Changing a device's channels ends every session, so that each signs in again with its new grants.
            await own.ManageAsync(new ManagementRequest
            {
                Operation = "SetDeviceChannels", DeviceId = cy.Id, ChannelIds = [ChannelRules.GeneralId]
            });
            await Until(() => reconnects is [2, 2]);
            await Until(Direct);
            Assert.True(clients[0].Server.IsConnected);
        }
        finally
        {
            restarted.Kill();
            await restarted.WaitForExitAsync();
            foreach (var client in clients) await client.DisposeAsync();
        }
    }

    [Fact]
    public async Task AWrongPassphraseOrAChangedServerCertificateEndsTheAttempt()
    {
        using Device stranger = new(Guid.NewGuid(), "Zed", "");
        var pins = new FileCertificatePinStore(Path.Combine(_folder, "server-pins.json"));
        var rejected = await Assert.ThrowsAsync<HandshakeRejectedException>(() => ConnectOnceAsync(stranger.Options(server, true, "not-the-passphrase"), pins));
        Assert.Equal(RejectReason.BadPassphrase, rejected.Reason);

        // A pin for another certificate at this address, as if the server's certificate had changed.
        string serverKey = $"127.0.0.1:{server.Port}", other = CertificateFingerprint.Format(new byte[32]);
        pins.SavePin(serverKey, other);
        await Assert.ThrowsAsync<CertificatePinMismatchException>(() => ConnectOnceAsync(stranger.Options(server, true), pins));
        Assert.Equal(other, pins.GetPin(serverKey));
    }

    private static async Task ConnectOnceAsync(TransportOptions options, ICertificatePinStore pins)
    {
        await using var connection = new ServerConnection(options, pins);
        await connection.ConnectAsync();
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
