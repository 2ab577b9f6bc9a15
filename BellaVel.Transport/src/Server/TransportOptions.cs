/*
 * The settings of one server connection and the links built on it: where the server is, who this
 * client is, its device key for the handshake, and what it expects of the server.
 */
using BellaVel.Core.Protocol;

namespace BellaVel.Transport.Server;

/// <summary>What ServerConnection and PeerLinkManager need to know; built by the client's settings.</summary>
public sealed class TransportOptions
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8443;
    public string? Passphrase { get; set; }
    public Guid ClientId { get; set; }
    public string DisplayName { get; set; } = "";
    public ClientKind ClientKind { get; set; }
    public uint Color { get; set; }
    public string ClientVersion { get; set; } = "";

    /// <summary>Whether peer links try to open a direct connection beside the server path.</summary>
    public bool EnableDirectLinks { get; set; } = true;

    /// <summary>The device's SubjectPublicKeyInfo, sent in the hello request.</summary>
    public byte[] DevicePublicKey { get; set; } = [];

    /// <summary>Signs the device-proof challenge with the device key (64-byte P-256 signature).</summary>
    public Func<byte[], byte[]>? SignDeviceChallenge { get; set; }

    /// <summary>The invitation token a device enrolls with on its first connection.</summary>
    public string EnrollmentToken { get; set; } = "";

    /// <summary>The server id the device enrolled with; <see cref="Guid.Empty"/> accepts any.</summary>
    public Guid ExpectedServerId { get; set; }

    /// <summary>The certificate fingerprint from the invitation; empty leaves it to the pin store.</summary>
    public string ExpectedCertificateFingerprint { get; set; } = "";

    /// <summary>Called after each accepted handshake, so the client can mark its enrollment complete.</summary>
    public Func<Task>? DeviceEnrollmentAccepted { get; set; }
}
