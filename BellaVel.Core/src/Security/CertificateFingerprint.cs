/*
 * The fingerprint that clients pin and invitations carry: the SHA-256 of the server certificate,
 * written as colon-grouped uppercase hex. Comparisons ignore case and colons, so a pasted value in
 * either form matches.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BellaVel.Core.Security;

public static class CertificateFingerprint
{
    public static string Compute(X509Certificate2 certificate) =>
        Format(SHA256.HashData(certificate.RawData));

    /// <summary>Example: [0xAB, 0x01] gives "AB:01".</summary>
    public static string Format(byte[] digest) =>
        string.Join(':', digest.Select(b => b.ToString("X2")));

    /// <summary>True when both name the same digest; an empty value matches nothing.</summary>
    public static bool Matches(string? first, string? second)
    {
        string a = Normalize(first), b = Normalize(second);
        return a.Length > 0 && a == b;
    }

    /// <summary>Hex digits only, uppercase: the form the handshake and device proofs bind.</summary>
    internal static string Normalize(string? fingerprint) =>
        (fingerprint ?? "").Replace(":", "").Trim().ToUpperInvariant();
}
