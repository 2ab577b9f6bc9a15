/*
 * Everything derived from the server passphrase. The handshake key proves that a client knows the
 * passphrase without sending it: the proof is an HMAC over the server's one-time nonce and its
 * certificate fingerprint. The message key protects payloads when a connection runs without
 * channels. Both keys come from PBKDF2 under their own labels, so neither reveals the other.
 */
using System.Security.Cryptography;
using System.Text;
using BellaVel.Core.Protocol;

namespace BellaVel.Core.Security;

public static class SharedSecret
{
    private const int Iterations = 100_000;
    private static readonly byte[] AuthLabel = Encoding.UTF8.GetBytes("BellaVel.Passphrase.Handshake.v1");
    private static readonly byte[] MessageLabel = Encoding.UTF8.GetBytes("BellaVel.Passphrase.Messages.v1");

    /// <summary>The 32-byte key that handshake proofs are made and checked with.</summary>
    public static byte[] DeriveKey(string passphrase) => Derive(passphrase, AuthLabel);

    /// <summary>The 32-byte AES key for passphrase-protected payloads; a null passphrase counts as empty.</summary>
    public static byte[] DeriveMessageKey(string? passphrase) => Derive(passphrase ?? "", MessageLabel);

    public static byte[] CreateNonce() => RandomNumberGenerator.GetBytes(Limits.AuthNonceBytes);

    /// <summary>The 32-byte proof a client answers a HelloChallenge with.</summary>
    public static byte[] ComputeProof(byte[] key, byte[] nonce, string fingerprint) =>
        HMACSHA256.HashData(key, (byte[])[.. nonce, .. Encoding.UTF8.GetBytes(CertificateFingerprint.Normalize(fingerprint))]);

    /// <summary>Compared in constant time, so timing tells nothing about how much of a proof was right.</summary>
    public static bool VerifyProof(byte[] key, byte[] nonce, string fingerprint, byte[] proof) =>
        CryptographicOperations.FixedTimeEquals(ComputeProof(key, nonce, fingerprint), proof);

    private static byte[] Derive(string passphrase, byte[] label) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), label, Iterations, HashAlgorithmName.SHA256, 32);
}
