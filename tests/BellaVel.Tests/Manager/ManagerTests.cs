/*
 * Server Manager's plain classes against the built server running as a process: the invitation
 * text, the management client's own refusals, the health check and the seat purchase client, each
 * reached as the manager's window reaches it, from a server configuration loaded by
 * ServerConfigurationStore.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Licensing;
using BellaVel.Core.Management;
using BellaVel.ServerManager.Services;
using BellaVel.Tests.Support;

namespace BellaVel.Tests.Manager;

public class ManagerTests(ServerProcess server) : IClassFixture<ServerProcess>
{
    /// <summary>
    /// A published-server folder as the manager reads it: BellaVel.Server.exe beside an
    /// appsettings.json that points at the running server. It sits in the server's data folder,
    /// which the fixture deletes.
    /// </summary>
    private ServerConfigurationSnapshot Configuration()
    {
        var folder = Directory.CreateDirectory(Path.Combine(server.DataDirectory, "published-" + Guid.NewGuid().ToString("N"))).FullName;
        var executable = Path.Combine(folder, "BellaVel.Server.exe");
        File.WriteAllText(executable, "");
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), JsonSerializer.Serialize(new
        { BellaVel = new { server.Port, server.DataDirectory, Passphrase = ServerProcess.Passphrase } }));
        return new ServerConfigurationStore().Load(executable, WindowsServiceManager.ReadEnvironment());
    }

    private static Task<ManagementResponse> Send(ServerConfigurationSnapshot configuration, ManagementRequest request, string? fingerprint = null) =>
        LocalManagementClient.SendAsync(configuration.ExecutablePath, configuration.DataDirectory,
            fingerprint ?? ServerDiagnostics.ReadFingerprint(configuration), request);

    [Fact]
    public async Task AnInvitationsEnrollmentTextIsOneThatAClientAccepts()
    {
        var configuration = Configuration();
        var response = await Send(configuration, new() { Operation = "CreateInvitation", ChannelIds = [ChannelRules.GeneralId] });
        var text = EnrollmentText.Create(configuration, response.Invitation!, ServerDiagnostics.ReadFingerprint(configuration));
        var invitation = ClientInvitation.Parse(text);
        Assert.Equal((server.ServerId, server.Port), (invitation.ServerId, invitation.Port));
    }

    [Fact]
    public async Task ManagementClientRefusesAnotherCertificateAndAMissingIdentity()
    {
        var configuration = Configuration();
        var other = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(configuration, new(), new string('A', 64)));
        Assert.Contains("expected certificate", other.Message);

        await Assert.ThrowsAsync<InvalidOperationException>(() => LocalManagementClient.SendAsync(
            configuration.ExecutablePath, Path.GetDirectoryName(configuration.ExecutablePath)!, server.Fingerprint, new()));
    }

    [Fact]
    public async Task HealthCheckPassesAgainstTheRunningServer()
    {
        var health = await ServerDiagnostics.CheckHealthAsync(Configuration());
        Assert.True(health.Healthy, health.Message);
    }

    [Fact]
    public async Task AnUnpaidCheckoutLeavesTheSeatsAsTheyAre()
    {
        var configuration = Configuration();
        // The proof comes from the server, as the seat window's createProof asks for it.
        var proof = (await Send(configuration, new() { Operation = "CreateCommerceProof", AdditionalSeats = 5 })).CommerceProof!;
        var requestId = CommerceProtocol.Verify(proof, "purchase", DateTimeOffset.UtcNow).Claims.RequestId;
        var catalog = new CommerceCatalog("test-1", "usd", [new(5, 2500)], 500, 100, false, true);
        var quote = new CommerceQuote(3, 5, 8, 2500, "usd", catalog.Version, false);
        var started = new SeatPurchaseStarted(requestId, new string('a', 64), "https://checkout.stripe.com/c/pay/test", quote);
        // The test's own billing: it quotes and starts the checkout, and the payment stays unpaid.
        using var client = new SeatPurchaseClient(new("https://billing.test/bellavel/"), new Billing(request => request.RequestUri!.AbsolutePath switch
        {
            "/bellavel/api/catalog" => catalog,
            "/bellavel/api/quote" => quote,
            "/bellavel/api/purchases" => started,
            var path when path == $"/bellavel/api/purchases/{requestId}" && request.Headers.Authorization?.Parameter == started.AccessToken => new SeatPurchaseStatus("pending"),
            _ => null
        }));

        SeatPurchaseClient.ValidateQuote(await client.QuoteAsync(proof, default), await client.CatalogAsync(default), 5);
        var pending = new PendingSeatPurchase(server.ServerId, client.Endpoint.AbsoluteUri, false, requestId, 5, 2500, 8, catalog.Version);
        SeatPurchaseClient.ValidateStarted(await client.StartAsync(new(proof, 2500, 8, catalog.Version), default), pending);
        Assert.Equal("pending", (await client.StatusAsync(started, default)).Status);
        Assert.Equal(3, (await Send(configuration, new())).Status!.Capacity);
    }

    /// <summary>Answers each request with the JSON of what the test gives, or 404 for null.</summary>
    private sealed class Billing(Func<HttpRequestMessage, object?> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request) is { } body
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(body, body.GetType()) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
