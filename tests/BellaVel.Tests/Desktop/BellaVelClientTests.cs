/*
 * The desktop client's connect job where it can run here (its connect attempt reads the WPF
 * application's version and Windows-protected settings): a failed attempt is reported with its
 * usual cause.
 */
using BellaVel.Desktop.Services;
using BellaVel.Tests.Support;
using BellaVel.Transport.Security;
using BellaVel.Transport.Server;

namespace BellaVel.Tests.Desktop;

public class BellaVelClientTests
{
    [Fact]
    public async Task AFailedAttemptIsReportedWithItsUsualCause()
    {
        int port = ServerProcess.FreePort();
        var pins = new FileCertificatePinStore(Path.Combine(Path.GetTempPath(), $"bellavel-pins-{Guid.NewGuid():N}.json"));
        await using var connection = new ServerConnection(new TransportOptions { Host = "127.0.0.1", Port = port }, pins);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => connection.ConnectAsync());

        Assert.StartsWith($"Connection refused at 127.0.0.1:{port}.", BellaVelClient.DescribeConnectionFailure(error, "127.0.0.1", port));
        Assert.StartsWith("chat.lan:8443: ", BellaVelClient.DescribeConnectionFailure(new IOException("gone", new InvalidDataException("bad")), "chat.lan", 8443));
    }
}
