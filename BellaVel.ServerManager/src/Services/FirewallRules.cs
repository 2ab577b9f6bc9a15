/*
 * Looks up one Windows Firewall rule by name through the HNetCfg.FwPolicy2 COM policy and copies
 * its settings into a FirewallRuleState. Read creates the policy, asks FindUnique for the single
 * case-insensitive name match, and then RequireOwned rejects any rule outside the BellaVel grouping.
 * Every COM object touched, whether matched, skipped or held during a failure, is released with
 * FinalReleaseComObject.
 */
using System.Runtime.InteropServices;

namespace BellaVel.ServerManager.Services;

internal static class FirewallRules
{
    public static FirewallRuleState Read(string name)
    {
        dynamic firewall = null;
        dynamic rules = null;
        dynamic rule = null;
        try
        {
            firewall = Activator.CreateInstance(Type.GetTypeFromProgID(
                "HNetCfg.FwPolicy2", true));
            rules = firewall.Rules;
            // Null when no rule has the name; a duplicate name throws instead of picking one.
            rule = FindUnique(rules, name);
            if (rule == null)
                return null;
            RequireOwned(rule);

            var protocol = (int)rule.Protocol;
            var applicationName = (string)rule.ApplicationName ?? "";
            // Ports are read only for TCP (6) and UDP (17); any other protocol is stored with an
            // empty port string.
            var localPorts = protocol == 6 || protocol == 17
                             ? (string)rule.LocalPorts
                             : "";
            return new FirewallRuleState(
                applicationName,
                protocol,
                localPorts ?? "",
                (string)(rule.RemoteAddresses ?? ""),
                (int)rule.Profiles,
                (int)rule.Direction,
                (int)rule.Action,
                (bool)rule.Enabled);
        }
        finally
        {
            // Releases the innermost object first; Release skips null entries.
            foreach (var instance in new object[] { rule, rules, firewall })
                Release(instance);
        }
    }

    internal static object FindUnique(object rules, string name)
    {
        object first = null;
        try
        {
            foreach (dynamic rule in (System.Collections.IEnumerable)rules)
            {
                // Set only when this rule becomes the kept match, so the finally releases every
                // other enumerated rule.
                var released = false;
                try
                {
                    if (!((string)rule.Name).Equals(name,
                        StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (first != null)
                        throw new InvalidOperationException(
                            BellaVel.Core.Localization.UiText.L("More than one firewall rule has this BellaVel name. Review the duplicates in Windows Firewall before changing them."));
                    first = rule;
                    released = true;
                }
                finally
                {
                    if (!released)
                        Release(rule);
                }
            }
            return first;
        }
        catch
        {
            // On a duplicate or any other failure the kept match is released too, so a throwing
            // call hands the caller no object to free.
            Release(first);
            throw;
        }
    }

    internal static void RequireOwned(object rule)
    {
        if ((string)((dynamic)rule).Grouping != "BellaVel")
            throw new InvalidOperationException(
                BellaVel.Core.Localization.UiText.L("A firewall rule with this name already belongs to another configuration. Review it in Windows Firewall."));
    }

    private static void Release(object value)
    {
        if (value != null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
