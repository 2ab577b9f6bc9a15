/*
 * Holds one read of the server configuration: the paths, port, data directory and passphrase state
 * shown publicly, plus internal copies of the passphrase, file hashes and parsed production JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BellaVel.ServerManager.Services;

public sealed class ServerConfigurationSnapshot
{
    public ClientEndpoint? ClientEndpoint { get; init; }
    /// <summary>Empty when the endpoint validated; present for diagnostics without blocking server start.</summary>
    public string ClientEndpointError { get; init; } = "";
    public required string ExecutablePath { get; init; }
    public required string BasePath { get; init; }
    public required string ProductionPath { get; init; }
    public required int Port { get; init; }
    public required string DataDirectory { get; init; }
    public required bool HasPassphrase { get; init; }
    public required string ReadOnlyReason { get; init; }

    /// <summary>
    /// Kept internal so the passphrase stays out of the public surface; HasPassphrase reports only
    /// whether one exists.
    /// </summary>
    internal string Passphrase { get; init; } = "";
    internal byte[] BaseHash { get; init; } = [];
    internal byte[] ProductionHash { get; init; } = null!;
    internal JsonObject Production { get; init; } = [];
}
