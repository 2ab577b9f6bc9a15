/*
 * Defines the exception raised when something needs the server connection while it is not up.
 */
namespace BellaVel.Transport.Server;

/// <summary>Thrown when the server connection is not connected and authenticated.</summary>
public sealed class ServerUnavailableException(Exception? cause = null)
    : Exception("The server connection is not available.", cause);
