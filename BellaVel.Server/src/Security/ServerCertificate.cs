/*
 * Loads the server's TLS certificate from a PFX file in the data directory. If the file is
 * missing, expired or has no private key, a new self-signed RSA certificate is generated, written
 * over the file, and loaded. Generation adds a non-CA basic-constraints extension, signature and
 * key-encipherment key usage, the server-authentication extended key usage, and subject
 * alternative names for the host name, localhost, loopback and the host's resolved addresses.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BellaVel.Server.Security;

/// <summary>
/// A self-signed certificate is sufficient for a closed network: there is no CA to anchor to.
/// Trust is established out-of-band by pinning the fingerprint.
/// </summary>
public static class ServerCertificate
{
    private const string FileName = "bellavel-server.pfx";
    /// <summary>
    /// Ten years, counted from creation.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(3650);

    public static X509Certificate2 LoadOrCreate(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        if (File.Exists(path))
        {
            var existing = Load(File.ReadAllBytes(path));
            // The file is reused only if it has not expired and still carries its private key.
            // Otherwise it is replaced, which changes the fingerprint clients have pinned.
            if (existing.NotAfter > DateTime.Now && existing.HasPrivateKey)
            {
                return existing;
            }
            existing.Dispose();
        }

        var pfx = CreateSelfSignedPfx();
        File.WriteAllBytes(path, pfx);
        return Load(pfx);
    }

    private static X509Certificate2 Load(byte[] pfx) =>
        X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);

    private static byte[] CreateSelfSignedPfx()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            $"CN={Dns.GetHostName()}, O=BellaVel",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The certificate is marked as not a certificate authority.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        // This object identifier is the standard server-authentication extended key usage.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(BuildSubjectAlternativeNames());

        // Backdating the start by one day means a client whose clock runs slightly behind still
        // sees the certificate as valid.
        using var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.Add(Lifetime));

        return certificate.Export(X509ContentType.Pfx);
    }

    private static X509Extension BuildSubjectAlternativeNames()
    {
        var san = new SubjectAlternativeNameBuilder();
        var host = Dns.GetHostName();
        san.AddDnsName(host);
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        try
        {
            // Every IPv4 and IPv6 address the host name resolves to is listed, so clients
            // connecting by IP still match the certificate.
            foreach (var address in Dns.GetHostAddresses(host))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork ||
                    address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    san.AddIpAddress(address);
                }
            }
        }
        catch (SocketException)
        {
            // The loopback and hostname entries above are enough when name resolution is unavailable.
        }
        return san.Build();
    }
}
