/*
 * Describes an installed Windows service's state and checks whether it runs a given executable
 * under the Production environment.
 */
using System.IO;
using Microsoft.Win32;

namespace BellaVel.ServerManager.Services;

public sealed record ServerServiceState(bool Installed, string Status, string Startup, string ExecutablePath, string Arguments, string Account = "LocalSystem")
{
    /// <summary>
    /// The argument is normalized with GetFullPath, but ExecutablePath is compared as stored,
    /// ignoring case.
    /// </summary>
    public bool Matches(string path) => Installed && !string.IsNullOrWhiteSpace(path) && string.Equals(ExecutablePath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    /// <summary>True when the service starts with no arguments or with
    /// `--environment Production`.</summary>
    public bool UsesProduction => Arguments.Length == 0 || Arguments.Equals("--environment Production", StringComparison.OrdinalIgnoreCase);
}
