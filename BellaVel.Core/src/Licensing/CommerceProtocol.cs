/*
 * Builds and checks signed server requests to buy or recover licence seats, and declares the
 * records exchanged while a purchase runs. Sign validates the claims, serializes them to
 * camel-case JSON and signs the Domain prefix plus payload with the certificate's RSA private key;
 * the proof carries certificate, payload and signature as Base64. Verify reverses this: it bounds
 * sizes, checks the signature against the embedded certificate, rejects repeated or unknown JSON
 * properties, then applies the same Validate rules for the expected purpose and current time. Sign
 * and Verify must share the Domain prefix and JSON options, or no proof will check.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaVel.Core.Licensing;

public sealed record BeginSeatPurchase(
    CommerceProof Proof,
    long ExpectedAmount,
    int ExpectedTotal,
    string CatalogVersion);

public sealed record SeatPurchaseStarted(
    Guid PurchaseId,
    string AccessToken,
    string CheckoutUrl,
    CommerceQuote Quote);

public sealed record SeatPurchaseStatus(
    string Status,
    string LicenseJson = "",
    int TotalSeats = 0,
    bool TestMode = false);

public sealed record RecoverSeatLicense(
    CommerceProof Proof,
    string Email);

public static class CommerceProtocol
{
    public const string HostedUrl = "https://app.licensing-portal.example/licensing/bellavel/";
    public const int MaximumProofBytes = 64 * 1024;
    /// <summary>
    /// Prepended to the payload in both Sign and Verify, so a signature made over the bare payload
    /// or under another prefix fails to verify.
    /// </summary>
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("GarnoNia.BellaVel.PurchaseProof.v1\n");
    /// <summary>
    /// Unknown properties fail deserialization, so a payload carrying extra fields is rejected
    /// instead of having them ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static CommerceProof Sign(CommerceClaims claims, X509Certificate2 certificate)
    {
        // Claims are checked against their own purpose and issue time, so a bad seat count or
        // unsupported purpose fails before signing; the freshness window always holds here.
        Validate(claims, claims.Purpose, claims.IssuedUtc);
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, Json);
        using var key = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("The server certificate cannot sign a purchase request.");
        var certificateText = Convert.ToBase64String(certificate.RawData);
        var payloadText = Convert.ToBase64String(payload);
        var signature = key.SignData([.. Domain, .. payload], HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        return new(certificateText, payloadText, Convert.ToBase64String(signature));
    }

    public static VerifiedCommerceProof Verify(CommerceProof proof, string purpose, DateTimeOffset now)
    {
        try
        {
            // Lengths of the Base64 text are bounded before any decoding or certificate parsing,
            // and a null or empty part counts as malformed.
            if (proof is null || string.IsNullOrEmpty(proof.Certificate) || string.IsNullOrEmpty(proof.Payload) ||
                string.IsNullOrEmpty(proof.Signature) || proof.Certificate.Length > 12000 ||
                proof.Payload.Length > MaximumProofBytes || proof.Signature.Length > 1500)
            {
                throw new FormatException();
            }
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(proof.Certificate));
            using var key = certificate.GetRSAPublicKey();
            var payload = Convert.FromBase64String(proof.Payload);
            // Keys must be 2048 to 8192 bits, and the signature is checked over the same prefix
            // plus payload that Sign used.
            if (key is null || key.KeySize is < 2048 or > 8192 || payload.Length > MaximumProofBytes ||
                !key.VerifyData((byte[])[.. Domain, .. payload], Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException();
            }
            using var document = JsonDocument.Parse(payload);
            // A name repeated in any letter case, such as serverId and ServerId, is rejected
            // before deserialization.
            var names = document.RootElement.EnumerateObject().Select(x => x.Name).ToArray();
            if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            {
                throw new JsonException();
            }
            var claims = JsonSerializer.Deserialize<CommerceClaims>(payload, Json)
                ?? throw new JsonException();
            // Validate throws InvalidOperationException, which the catch below does not wrap, so
            // expiry and rule failures keep their own message.
            Validate(claims, purpose, now);
            // Returns the claims with the uppercase hex SHA-256 of the certificate's DER bytes.
            return new(claims, Convert.ToHexString(SHA256.HashData(certificate.RawData)));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
            or CryptographicException or JsonException)
        {
            throw new InvalidOperationException("The server purchase request is invalid. Create a fresh request in Server Manager.");
        }
    }

    /// <summary>
    /// With now at 12:00, an IssuedUtc from 11:50 through 12:02 passes and 11:49 fails. A purchase
    /// needs 1 to 100 additional seats, while a recovery also allows 0.
    /// </summary>
    private static void Validate(CommerceClaims claims, string purpose, DateTimeOffset now)
    {
        if (claims.Product != "BellaVel" || claims.SchemaVersion != 1 ||
            claims.ServerId == Guid.Empty || claims.RequestId == Guid.Empty ||
            claims.Purpose != purpose || (purpose is not ("purchase" or "recover")) ||
            claims.AdditionalSeats is < 0 or > 100 || (purpose == "purchase" && claims.AdditionalSeats == 0) ||
            claims.CurrentRevision is < 0 or >= 1_000_000_000 || claims.ExistingLicense is null ||
            claims.ExistingLicense.Length > 32 * 1024 || claims.IssuedUtc > now.AddMinutes(2) ||
            claims.IssuedUtc < now.AddMinutes(-10))
        {
            throw new InvalidOperationException("The server purchase request expired or is unsupported. Create a fresh request in Server Manager.");
        }
    }
}
