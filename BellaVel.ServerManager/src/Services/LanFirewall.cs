/*
 * Creates or updates one Windows Firewall rule, identified by a fixed name, that opens a given TCP
 * port for the installed server executable to the local subnet on Private networks. Before
 * touching the firewall's COM policy, Allow checks administrator rights, checks that the path is
 * the installed service's executable, and checks the port range. It then either reuses a rule that
 * belongs to the BellaVel grouping or creates a new one, and it releases every COM object it
 * obtained.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BellaVel.ServerManager.Services;

public static class LanFirewall
{
    public const string RuleName = "BellaVel Server - private LAN";

    public static FirewallRuleState Read() => FirewallRules.Read(RuleName);

    public static void Allow(string executablePath, int port)
    {
        WindowsServiceManager.RequireAdministrator();
        if (!WindowsServiceManager.Read().Matches(executablePath))
        {
            throw new InvalidOperationException(
                "Select the installed server before configuring its firewall rule.");
        }
        if (port is < 1 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        WindowsServiceManager.ValidateExecutable(executablePath);
        object? policy = null;
        object? existingRules = null;
        object? matches = null;
        bool reusingExistingRule = false;
        try
        {
            policy = Activator.CreateInstance(Type.GetTypeFromProgID(
                "HNetCfg.FwPolicy2", true)!);
            dynamic existingPolicy = policy!;
            existingRules = existingPolicy.Rules;
            dynamic existing = existingRules!;
            // A found rule is reused only when its grouping is BellaVel, so a rule with the same name
            // from another configuration is never overwritten.
            matches = FirewallRules.FindUnique(existingRules, RuleName);
            if (matches is not null)
            {
                reusingExistingRule = true;
                dynamic found = matches;
                if ((string)found.Grouping != "BellaVel")
                {
                    throw new InvalidOperationException("A firewall rule with this name already belongs " +
                                                        "to another configuration. Review it in Windows Firewall.");
                }
            }
            else
            {
                matches = Activator.CreateInstance(Type.GetTypeFromProgID(
                    "HNetCfg.FWRule", true)!);
            }
            // Every property is assigned on both paths, so a reused rule is reset to the current
            // executable path and port.
            dynamic rule = matches!;
            rule.Name = RuleName;
            rule.Description = "BellaVel TCP connections from the local subnet on Private networks only.";
            rule.Grouping = "BellaVel";
            rule.ApplicationName = Path.GetFullPath(executablePath);
            rule.Protocol = 6;
            rule.LocalPorts = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            rule.RemoteAddresses = "LocalSubnet";
            rule.Profiles = 2;
            rule.Direction = 1;
            rule.Action = 1;
            rule.Enabled = true;
            // A reused rule is already in the collection, so only a newly created rule is added.
            if (!reusingExistingRule)
            {
                existing.Add(rule);
            }
        }
        finally
        {
            // The dynamic variables are aliases of these three objects, so releasing them here
            // covers every reference. An entry is still null when creation failed before it was
            // assigned.
            foreach (object? ownedComObject in new[] { matches, existingRules, policy })
            {
                if (ownedComObject is not null && Marshal.IsComObject(ownedComObject))
                {
                    Marshal.FinalReleaseComObject(ownedComObject);
                }
            }
        }
    }

    /// <summary>
    /// Runs the lookup and maps one specific HRESULT to null, meaning no rule was found. Any other
    /// exception propagates to the caller.
    /// </summary>
    internal static object? FindExistingRule(Func<object?> lookup)
    {
        try
        {
            return lookup();
        }
        catch (Exception ex) when (ex.HResult == unchecked((int)0x80070002))
        {
            return null;
        }
    }
}
