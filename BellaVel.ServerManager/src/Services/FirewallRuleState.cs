/*
 * Captures a firewall rule's settings and tells whether it already allows the intended TCP
 * connections for one executable, port, scope and profile set. Address scopes are compared through
 * CanonicalSources, which reuses RemoteAddressScope.Normalize so that differently written but
 * equal scopes match.
 */
using System.Globalization;
using System.Net;

namespace BellaVel.ServerManager.Services;

public sealed record FirewallRuleState(string Executable, int Protocol, string Ports, string Sources,
    int Profiles, int Direction, int Action, bool Enabled)
{
    public bool Matches(string executable, int port, string sources, int profiles)
    {
        // Protocol 6 is TCP. The profile set must equal the requested one exactly, not merely
        // include it.
        return Enabled && Protocol == 6 && Direction == 1 &&
            Action == 1 && Profiles == profiles &&
            Executable.Equals(Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) && Ports == port.ToString(CultureInfo.InvariantCulture) &&
            CanonicalSources(Sources).Equals(CanonicalSources(sources), StringComparison.OrdinalIgnoreCase);
    }

    private static string CanonicalSources(string sources)
    {
        // The "*" and LocalSubnet keywords skip parsing and are compared case-insensitively.
        if (sources is "*" || sources.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase)) return sources.ToUpperInvariant();
        try
        {
            // IPv4 ranges with a dotted subnet mask are converted to prefix lengths
            // so that equivalent scopes compare equal.
            var entries = sources.Split(',');
            for (var n = 0; n < entries.Length; n++)
            {
                var parts = entries[n].Split('/');
                if (parts.Length == 2 && parts[1].Contains('.') && IPAddress.TryParse(parts[1], out var mask) && mask.GetAddressBytes().Length == 4)
                {
                    var prefix = 0;
                    var tail = false;
                    // Counts the leading one bits. A one after any zero means a non-contiguous
                    // mask, so the raw text is returned instead.
                    foreach (var octet in mask.GetAddressBytes())
                    {
                        for (var bit = 7; bit >= 0; bit--)
                        {
                            if ((octet & (1 << bit)) != 0)
                            {
                                if (tail) return sources;
                                prefix++;
                            }
                            else tail = true;
                        }
                    }
                    entries[n] = parts[0] + "/" + prefix;
                }
            }
            // Sorting after normalization makes entry order irrelevant. If Normalize throws, the
            // catch returns the raw text for plain comparison.
            return string.Join(",", RemoteAddressScope.Normalize(string.Join(",", entries)).Split(',').Order(StringComparer.OrdinalIgnoreCase));
        }
        catch (InvalidOperationException) { return sources; }
    }
}
