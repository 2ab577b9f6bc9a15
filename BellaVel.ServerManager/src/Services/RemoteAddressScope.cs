/*
 * Turns a typed list of IPv4 and IPv6 addresses and CIDR ranges into one comma-joined canonical
 * string. ClientEndpoint.Validate and FirewallRuleState compare against this form, so equal scopes
 * produce identical text.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using BellaVel.Core.Localization;

namespace BellaVel.ServerManager.Services;

/// <summary>Canonical TCP address scope used by Windows Firewall.</summary>
internal static class RemoteAddressScope
{
    public static string Normalize(string text)
    {
        if (text.Length > 4096) throw new InvalidOperationException(UiText.L("Enter the VPN or client IP addresses and network ranges."));
        // Commas, semicolons and line breaks all separate entries, and blank entries are dropped.
        var entries = text.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (entries.Length is 0 or > 64) throw new InvalidOperationException(UiText.L("Enter the VPN or client IP addresses and network ranges."));
        var normalized = new List<string>();
        foreach (var entry in entries)
        {
            var parts = entry.Split('/');
            // The dotted-part count refuses short IPv4 forms such as "10.1" that
            // IPAddress.TryParse would otherwise accept.
            if (parts.Length > 2 || parts[0].Contains('%') || !IPAddress.TryParse(parts[0], out var address) ||
                (address.AddressFamily == AddressFamily.InterNetwork && parts[0].Split('.').Length != 4))
                throw new InvalidOperationException(UiText.L("Use IPv4 or IPv6 addresses or CIDR ranges, separated by commas."));
            if (parts.Length == 1) normalized.Add(address.ToString());
            else
            {
                var bytes = address.GetAddressBytes();
                // NumberStyles.None refuses signs and spaces. The prefix must be 1–32 for IPv4 or
                // 1–128 for IPv6.
                if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) || prefix <= 0 || prefix > bytes.Length * 8)
                    throw new InvalidOperationException(UiText.L("Use a nonzero CIDR prefix, or choose Internet access for all addresses."));
                for (var bit = prefix; bit < bytes.Length * 8; bit++) bytes[bit / 8] &= (byte)~(1 << (7 - bit % 8));
                normalized.Add($"{new IPAddress(bytes)}/{prefix.ToString(CultureInfo.InvariantCulture)}");
            }
        }
        // Duplicates are removed only after canonicalization, keeping the first occurrence's
        // order.
        return string.Join(",", normalized.Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
