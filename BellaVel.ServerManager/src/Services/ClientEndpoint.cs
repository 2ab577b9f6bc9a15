/*
 * Holds where clients should connect and which remote addresses may reach the server. Validate
 * checks each value and throws a localized InvalidOperationException at the first rule that fails.
 */
using BellaVel.Core.Localization;

namespace BellaVel.ServerManager.Services;

public sealed record ClientEndpoint
{
    /// <summary>An IP address or DNS name. Never a URL or a port.</summary>
    public required string Host { get; init; } = "";
    public int? Port { get; init; }

    public required bool Internet { get; init; }

    /// <summary>Validated client IPs and canonical CIDR IP ranges for firewall scoping.</summary>
    public required string Sources { get; init; } = "";

    public void Validate()
    {
        if (Host is null || Host.Length is 0 or > 253 || Host != Host.Trim() || Host.Contains('%') || Uri.CheckHostName(Host) == UriHostNameType.Unknown) throw new InvalidOperationException(UiText.L("Enter a hostname or IP address without https://, a port or a path."));
        if (Port is < 1 or > 65_535) throw new InvalidOperationException(UiText.L("Enter a whole-number port between 1 and 65535."));
        if (Sources is null || Internet ? Sources != "*" : Sources != RemoteAddressScope.Normalize(Sources)) throw new InvalidOperationException(UiText.L("Enter the VPN or client IP addresses and network ranges."));
    }
}
