/*
 * Checks a signed capacity licence and declares what it grants. A licence is JSON holding a Base64
 * payload and a Base64 ECDSA P-256 signature (64 bytes, r and s) over a domain prefix plus that
 * payload; the payload is camel-case JSON naming the product, the server id, the seats, the
 * revision, the kind, the licensee, whether it is a test licence, and its issue and expiry times.
 * Verify checks the signature against the given public key before it reads a single claim, then
 * the claims, the server id and the dates. Every failure is an InvalidOperationException with a
 * message meant for a person, because callers catch only that type and show its message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaVel.Core.Licensing;

/// <summary>
/// What a verified licence grants. A record, so two grants with the same values compare equal.
/// </summary>
public sealed record CapacityGrant
{
    public int Seats { get; init; }
    public long Revision { get; init; }
    public bool TestMode { get; init; }
    /// <summary>"complimentary", or any other text for a purchased licence.</summary>
    public string Kind { get; init; } = "";
    public string Licensee { get; init; } = "";
    /// <summary>Null for a licence that never expires.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
}

/// <summary>
/// The server identity an operator sends to obtain a licence; it holds no secret.
/// </summary>
public sealed record CapacityLicenseRequest
{
    public Guid ServerId { get; init; }
    public string CertificateFingerprint { get; init; } = "";
    public string ServerName { get; init; } = "";
    public long CurrentRevision { get; init; }
}

public static class CapacityLicense
{
    /// <summary>
    /// Prepended to the payload before verification, so a signature made for another purpose does
    /// not verify as a licence.
    /// </summary>
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("BellaVel.CapacityLicense.v1\n");
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private sealed record SignedLicense(string Payload, string Signature);

    private sealed record Claims
    {
        public string Product { get; init; } = "";
        public int SchemaVersion { get; init; }
        public Guid ServerId { get; init; }
        public int Seats { get; init; }
        public long Revision { get; init; }
        public bool TestMode { get; init; }
        public string Kind { get; init; } = "";
        public string Licensee { get; init; } = "";
        public DateTimeOffset IssuedUtc { get; init; }
        public DateTimeOffset? ExpiresUtc { get; init; }
    }

    /// <summary>
    /// Returns the grant of a licence signed with the key in <paramref name="publicKeyPem"/> for
    /// <paramref name="serverId"/> and valid at <paramref name="now"/>. A test licence passes only
    /// with <paramref name="allowTestMode"/>.
    /// </summary>
    public static CapacityGrant Verify(string licenseText, Guid serverId, DateTimeOffset now, string publicKeyPem,
        bool allowTestMode = false)
    {
        Claims claims;
        try
        {
            if (string.IsNullOrEmpty(licenseText) || licenseText.Length > 32 * 1024) throw new FormatException();
            var signed = JsonSerializer.Deserialize<SignedLicense>(licenseText, Json) ?? throw new JsonException();
            var payload = Convert.FromBase64String(signed.Payload);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData((byte[])[.. Domain, .. payload], Convert.FromBase64String(signed.Signature),
                    HashAlgorithmName.SHA256))
            {
                throw new CryptographicException();
            }
            claims = JsonSerializer.Deserialize<Claims>(payload, Json) ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
            or CryptographicException or JsonException)
        {
            throw new InvalidOperationException("This is not a valid BellaVel license: it is damaged or its signature does not verify.");
        }
        if (claims.Product != "BellaVel" || claims.SchemaVersion != 1 || claims.Seats < 1 || claims.Revision < 1)
            throw new InvalidOperationException("This license is not supported by this server version.");
        if (claims.ServerId != serverId)
            throw new InvalidOperationException("This license was issued for another server.");
        if (claims.TestMode && !allowTestMode)
            throw new InvalidOperationException("Test licenses are not allowed on this server.");
        // A licence issued up to ten minutes "in the future" is accepted, for clocks slightly behind.
        if (claims.IssuedUtc > now.AddMinutes(10))
            throw new InvalidOperationException("This license is not valid yet. Check this computer's clock.");
        if (claims.ExpiresUtc <= now)
            throw new InvalidOperationException($"This license expired on {claims.ExpiresUtc:u}.");
        return new CapacityGrant
        {
            Seats = claims.Seats, Revision = claims.Revision, TestMode = claims.TestMode,
            Kind = claims.Kind, Licensee = claims.Licensee, ExpiresUtc = claims.ExpiresUtc
        };
    }
}
