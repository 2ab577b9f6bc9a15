/*
 * Defines the exception raised when a server presents a certificate other than the one this
 * client expects or has pinned; the saved pin is left as it was.
 */
namespace BellaVel.Transport.Security;

/// <summary>Thrown when the server's certificate does not match the expected or pinned fingerprint.</summary>
public sealed class CertificatePinMismatchException(string message) : Exception(message);
