/*
 * Reads the server certificate stored in the configured data folder and probes the local server's
 * health endpoint against it. CheckHealthAsync computes the file's fingerprint and accepts the TLS
 * connection to localhost only when the presented certificate matches it. The JSON reply must
 * report status ok and the expected protocol number. ConnectionDetails lists the machine name, the
 * port and the active IPv4 LAN addresses.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BellaVel.Core;
using BellaVel.Core.Localization;
using BellaVel.Core.Security;

namespace BellaVel.ServerManager.Services;

public sealed record HealthResult(bool Healthy, string Message);

public static class ServerDiagnostics
{
    /// <summary>
    /// A reply with any other protocol number is reported unhealthy, even though the server
    /// answered.
    /// </summary>
    private const ushort ExpectedProtocolVersion = 2;

    public static string CertificatePath(ServerConfigurationSnapshot configuration) =>
        Path.Combine(configuration.DataDirectory, "bellavel-server.pfx");

    public static string ReadFingerprint(ServerConfigurationSnapshot configuration)
    {
        string path = CertificatePath(configuration);
        // A missing file returns a message instead of a fingerprint; both are plain text for
        // display.
        if (!File.Exists(path)) return UiText.L("Not created yet. Start the server to create its certificate.");
        using var certificate = LoadCertificate(path);
        return CertificateFingerprint.Compute(certificate);
    }

    /// <summary>Verifies the locally deployed server by pinning its actual endpoint certificate.</summary>
    public static async Task<HealthResult> CheckHealthAsync(ServerConfigurationSnapshot configuration)
    {
        // A read-only snapshot stops the check before any file or network access.
        if (configuration.ReadOnlyReason.Length > 0)
            return new(false, UiText.L("Resolve the configuration overrides before checking this server's port and identity."));
        string certificatePath = CertificatePath(configuration);
        if (!File.Exists(certificatePath)) return new(false, UiText.L("The server certificate is missing. Start the server, then test again."));
        using var expected = LoadCertificate(certificatePath);
        string fingerprint = CertificateFingerprint.Compute(expected);
        // Proxy and redirects are off, so only the localhost endpoint is contacted. The callback
        // ignores ordinary chain errors and accepts exactly the certificate whose fingerprint
        // matches the file.
        using var handler = new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null && CertificateFingerprint.Matches(fingerprint, CertificateFingerprint.Compute(certificate)),
        };
        // When the 8-second timeout expires it surfaces as TaskCanceledException, which the filter
        // below catches.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        try
        {
            // ResponseHeadersRead lets the status code be checked before any body is read.
            using var response = await client.GetAsync($"https://localhost:{configuration.Port}/health", HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return new(false, UiText.F($"The server returned HTTP {(int)response.StatusCode}."));
            // Buffers at most 4096 bytes; a larger body throws HttpRequestException, which is
            // caught below.
            await response.Content.LoadIntoBufferAsync(4096);
            using var json = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            var root = json.RootElement;
            // Example: {"status":"ok","protocol":2} passes. A non-string status or a non-number
            // protocol makes GetString or TryGetInt32 throw InvalidOperationException, which is
            // caught below.
            if (!root.TryGetProperty("status", out var status) || status.GetString() != "ok" ||
                !root.TryGetProperty("protocol", out var protocol) || !protocol.TryGetInt32(out int protocolVersion))
                return new(false, UiText.L("The endpoint did not return a BellaVel health response."));
            return protocolVersion == ExpectedProtocolVersion
                ? new(true, UiText.F($"BellaVel is responding on port {configuration.Port}; certificate verified, protocol {protocolVersion}."))
                : new(false, UiText.F($"The server uses protocol {protocolVersion}; this manager expects {ExpectedProtocolVersion}."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { return new(false, UiText.L("The local health check failed. Check the service status, port and certificate; see Windows Event Viewer for server errors.")); }
    }

    public static string ConnectionDetails(int port)
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .Select(a => a.ToString()).Distinct().OrderBy(a => a).ToList();
        return UiText.F($"Server name: {Environment.MachineName}\nPort: {port}\nLAN addresses: {(addresses.Count == 0 ? UiText.L("No active IPv4 address found") : string.Join(", ", addresses))}");
    }

    private static X509Certificate2 LoadCertificate(string path)
    {
        // The file is loaded with no password, and EphemeralKeySet keeps any private key in memory
        // rather than persisting it.
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(
            File.ReadAllBytes(path), password: null, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
    }
}
