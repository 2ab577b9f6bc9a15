/*
 * Pairs the loaded certificate with its computed fingerprint and a key derived from the configured
 * passphrase. It checks handshake proofs against the nonce, the key and the fingerprint together.
 */
using BellaVel.Core.Security;
using BellaVel.Server.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace BellaVel.Server.Security;

/// <summary>Everything the transport and the authenticator need, derived from one configuration pair.</summary>
public sealed class ServerIdentity : IDisposable
{
    private readonly byte[] _authKey;

    public ServerIdentity(X509Certificate2 certificate, ServerOptions options)
    {
        Certificate = certificate;
        Fingerprint = CertificateFingerprint.Compute(certificate);
        // The key is derived once, so a changed passphrase takes effect only after a restart.
        _authKey = SharedSecret.DeriveKey(options.Passphrase);
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>The certificate fingerprint. This is the value clients pin.</summary>
    public string Fingerprint { get; }

    /// <summary>
    /// The fingerprint is an input to verification, so a proof computed against a different
    /// certificate fingerprint fails.
    /// </summary>
    public bool VerifyProof(byte[] nonce, byte[] proof) =>
        SharedSecret.VerifyProof(_authKey, nonce, Fingerprint, proof);

    /// <summary>
    /// Disposing the identity disposes the certificate it was given.
    /// </summary>
    public void Dispose() => Certificate.Dispose();
}
