/*
 * A registered device proves itself with its own P-256 key: it signs a challenge that binds the
 * server's id, its own id, the connection's one-time nonce and the server certificate, so a
 * signature cannot be replayed against another server, device or connection. Keys travel as
 * SubjectPublicKeyInfo and signatures as 64 bytes (r and s).
 */
using System.Security.Cryptography;
using System.Text;

namespace BellaVel.Core.Security;

public static class DeviceProof
{
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("BellaVel.DeviceProof.v1\n");

    /// <summary>The bytes a device signs: the domain label, both ids, the nonce and the fingerprint.</summary>
    public static byte[] Challenge(Guid serverId, Guid deviceId, byte[] nonce, string fingerprint) =>
        [.. Domain, .. serverId.ToByteArray(), .. deviceId.ToByteArray(), .. nonce,
         .. Encoding.UTF8.GetBytes(CertificateFingerprint.Normalize(fingerprint))];

    /// <summary>False for a bad signature, and also for a key or signature that is not a P-256 one.</summary>
    public static bool Verify(byte[] publicKey, byte[] signature, byte[] challenge)
    {
        if (signature.Length != 64) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out int read);
            return read == publicKey.Length && key.KeySize == 256 &&
                   key.VerifyData(challenge, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
