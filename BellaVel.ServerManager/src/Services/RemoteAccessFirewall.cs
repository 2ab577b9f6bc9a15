/*
 * Manages one named inbound Windows Firewall rule for the installed server executable through the
 * HNetCfg COM policy. Apply and Remove both go through Change, which checks administrator rights,
 * the installed service and the requested scope. Change then replaces the rule and calls the
 * caller's save action. If replacing the rule or saving throws, the rule that existed before the
 * call is put back from a clone, and every COM reference taken is released on all paths.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace BellaVel.ServerManager.Services;

public static class RemoteAccessFirewall
{
    public const string RuleName = "BellaVel Server - remote access";
    public static FirewallRuleState Read() => FirewallRules.Read(RuleName);
    public static void Apply(string executable, int port, string sources, Action saveSettings) =>
        Change(executable, port, sources, saveSettings);
    public static void Remove(string executable, Action saveSettings) =>
        Change(executable, 0, null, saveSettings);
    private static void Change(string executable, int port, string? sources, Action saveSettings)
    {
        WindowsServiceManager.RequireAdministrator();
        if (!WindowsServiceManager.Read().Matches(executable)) throw new InvalidOperationException("Select the installed server before configuring its firewall rule.");
        WindowsServiceManager.ValidateExecutable(executable);
        // Only runs when adding: the port must be 1 to 65535, and sources must be "*" or a string
        // that Normalize returns unchanged, so input that is not already normalized is rejected
        // rather than rewritten.
        if (sources != null && ((port is < 1 or > 65535) || (sources != "*" && sources != RemoteAddressScope.Normalize(sources))))
            throw new ArgumentException("Invalid remote firewall scope.");

        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!;
        object? policy = null, rules = null, original = null, clone = null;
        dynamic? rule = null;
        var removed = false;
        var added = false;
        try
        {
            policy = Activator.CreateInstance(type)!;
            rules = ((dynamic)policy).Rules;
            original = FirewallRules.FindUnique(rules, RuleName);
            // A rule with this name but outside the "BellaVel" grouping is left untouched and the
            // call fails before any change.
            if (original != null && (string)((dynamic)original).Grouping != "BellaVel")
                throw new InvalidOperationException("A firewall rule with this name already belongs to another configuration. Review it in Windows Firewall.");
            if (original != null)
                clone = CloneRule(original); // Capture a restorable complex rule before any change.

            if (sources != null)
            {
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
                rule.Name = RuleName;
                rule.Grouping = "BellaVel";
                rule.Description = "BellaVel remote access on its configured TCP port.";
                rule.ApplicationName = Path.GetFullPath(executable);
                // Firewall API values: TCP (6), all profiles combined (7), inbound direction (1)
                // and allow action (1).
                rule.Protocol = 6;
                rule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
                rule.RemoteAddresses = sources;
                rule.Profiles = 7;
                rule.Direction = 1;
                rule.Action = 1;
                rule.Enabled = true;
            }

            try
            {
                // The removed and added flags record which steps completed, so the rollback undoes
                // only those steps.
                if (original != null) { ((dynamic)rules).Remove(RuleName); removed = true; }
                if (sources != null) { ((dynamic)rules).Add(rule); added = true; }
                saveSettings(); // Firewall becomes true only after the service scope persisted.
            }
            catch (Exception ex)
            {
                // Restore the captured rule, including ICMP/filter details, rather than approximating it.
                try
                {
                    // The new rule is removed before the clone is re-added, so the two same-named
                    // rules never coexist; if restoring fails, both errors are reported together.
                    if (added) ((dynamic)rules).Remove(RuleName);
                    if (removed) ((dynamic)rules).Add(clone);
                }
                catch (Exception restore) { throw new AggregateException("Remote setup failed and its firewall rule could not be restored. Review Windows Firewall.", ex, restore); }
                throw;
            }
        }
        finally
        {
            // Child objects are released before the collection and policy, and clone is released
            // even after being added to the collection.
            foreach (var com in new object?[] { rule, clone, original, rules, policy })
                if (com != null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com);
        }
    }
    private static object CloneRule(dynamic original)
    {
        dynamic clone = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
        // If any copy fails, the partly built clone is released and the error rethrown, so callers
        // only receive a complete copy.
        try
        {
            clone.Name = original.Name; clone.Description = original.Description; clone.Grouping = original.Grouping;
            clone.ApplicationName = original.ApplicationName;
            string service = (string)original.ServiceName;
            if (!string.IsNullOrEmpty(service)) clone.ServiceName = service;
            // Protocol is set before ports or ICMP types because those properties apply only to
            // TCP/UDP (6, 17) and ICMPv4/v6 (1, 58).
            int protocol = (int)original.Protocol; clone.Protocol = protocol;
            if (protocol is 6 or 17) { clone.LocalPorts = original.LocalPorts; clone.RemotePorts = original.RemotePorts; }
            if (protocol is 1 or 58) clone.IcmpTypesAndCodes = original.IcmpTypesAndCodes;
            clone.LocalAddresses = original.LocalAddresses; clone.RemoteAddresses = original.RemoteAddresses;
            clone.InterfaceTypes = original.InterfaceTypes; object interfaces = original.Interfaces;
            // An unset Interfaces value can come back as null or DBNull, so it is copied only when
            // it holds a value.
            if (interfaces != null && interfaces != DBNull.Value) clone.Interfaces = interfaces;
            clone.Profiles = original.Profiles; clone.Direction = original.Direction; clone.Action = original.Action;
            clone.EdgeTraversal = original.EdgeTraversal; clone.Enabled = original.Enabled;
            return clone;
        }
        catch { Marshal.FinalReleaseComObject(clone); throw; }
    }
}
