/*
 * The server as the README starts it: its log, its data folder, the lock and /health.
 */
using System.Text;
using BellaVel.Tests.Support;

namespace BellaVel.Tests.Server;

/// <summary>
/// Both tests share one fixture server started with default settings.
/// </summary>
public class ServerStartTests(ServerProcess server) : IClassFixture<ServerProcess>
{
    [Fact]
    public async Task StartLogsPortAndFingerprintCreatesItsFilesAndASecondStartFailsOnTheLock()
    {
        Assert.Contains($"BellaVel server listening on port {server.Port}.", server.Output);
        Assert.Contains("Certificate fingerprint: " + server.Fingerprint, server.Output);
        // The lock, certificate, database and id files the server creates in its data folder when
        // it starts.
        foreach (var file in new[] { "server.lock", "bellavel-server.pfx", "server.db", "server-id.txt" })
            Assert.True(File.Exists(Path.Combine(server.DataDirectory, file)), file);

        var output = new StringBuilder();
        // A second server on the same data folder but a different free port must exit with a
        // nonzero code and name server.lock, because the first server holds the lock.
        using var second = ServerProcess.Launch(server.DataDirectory, ServerProcess.FreePort(), output);
        await second.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.NotEqual(0, second.ExitCode);
        // The process's output handlers append on other threads, so the text is read under the
        // same lock that Launch appends under.
        lock (output) Assert.Contains("server.lock", output.ToString());
    }

    [Fact]
    public async Task HealthAnswersOkWithTheProtocolVersion()
    {
        using var client = server.CreateHttpClient();
        // The body is compared exactly, including protocol version 2.
        Assert.Equal("""{"status":"ok","protocol":2}""", await client.GetStringAsync("health"));
    }
}
