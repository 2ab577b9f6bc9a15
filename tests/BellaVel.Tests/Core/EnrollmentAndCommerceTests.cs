/*
 * Invitation parsing and the signed purchase request that the server hands to Server Manager.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Licensing;

namespace BellaVel.Tests.Core;

public class EnrollmentAndCommerceTests
{
    /// <summary>
    /// A fixed instant keeps the expiry and staleness checks the same on every run: the
    /// invitation's expiresUtc lies after Now but before Now.AddDays(2).
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void InvitationParsesAndMalformedOnesThrow()
    {
        // The fingerprint is 32 colon-joined lowercase pairs and the token is 64 lowercase
        // characters, so the asserts below show that Parse upper-cases both and keeps the
        // fingerprint's colons.
        string fingerprint = string.Join(':', Enumerable.Repeat("ab", 32)), token = new('c', 64);
        // The $$ raw string makes {{ }} the interpolation holes, which leaves single braces as
        // plain JSON, so each case differs only in its host.
        string Text(string host) => $$"""
            {"server":"{{host}}","port":8443,"serverId":"{{Guid.NewGuid()}}","fingerprint":"{{fingerprint}}",
             "enrollmentToken":"{{token}}","expiresUtc":"2026-12-02T00:00:00Z"}
            """;

        // A bracketed IPv6 literal is accepted, and Host comes back without its brackets.
        var invitation = ClientInvitation.Parse(Text("[::1]"), Now);
        Assert.Equal("::1", invitation.Host);
        Assert.Equal(fingerprint.ToUpperInvariant(), invitation.Fingerprint);
        Assert.Equal(token.ToUpperInvariant(), invitation.Token);

        Assert.Throws<EnrollmentException>(() => ClientInvitation.Parse(Text("bad host!"), Now));
        // A JSON array instead of an object is refused with the same exception type as a bad host.
        Assert.Throws<EnrollmentException>(() => ClientInvitation.Parse("[1,2]", Now));
        var expired = Assert.Throws<EnrollmentException>(() => ClientInvitation.Parse(Text("lan.example"), Now.AddDays(2)));
        Assert.Contains("expired", expired.Message);
    }

    [Fact]
    public void CommerceProofSignsVerifiesAndGoesStale()
    {
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=server", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(Now.AddDays(-1), Now.AddYears(1));
        var claims = new CommerceClaims
        {
            RequestId = Guid.NewGuid(), ServerId = Guid.NewGuid(), AdditionalSeats = 5, IssuedUtc = Now
        };

        // The proof is checked one minute after its IssuedUtc with the purpose "purchase"; the
        // verified fingerprint is the SHA-256 hex of the certificate's raw bytes.
        var proof = CommerceProtocol.Sign(claims, certificate);
        var verified = CommerceProtocol.Verify(proof, "purchase", Now.AddMinutes(1));
        Assert.Equal(claims, verified.Claims);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(certificate.RawData)), verified.Fingerprint);

        // It is fresh at one minute and stale at eleven, so the allowed age ends somewhere between
        // the two.
        Assert.Throws<InvalidOperationException>(() => CommerceProtocol.Verify(proof, "purchase", Now.AddMinutes(11)));
        Assert.Throws<InvalidOperationException>(() => CommerceProtocol.Verify(proof, "recover", Now));
        // The with-copy swaps the payload's last four characters, which breaks the signature while
        // the rest of the proof stays the same.
        Assert.Throws<InvalidOperationException>(() => CommerceProtocol.Verify(proof with { Payload = proof.Payload[..^4] + "AAAA" }, "purchase", Now));
    }
}
