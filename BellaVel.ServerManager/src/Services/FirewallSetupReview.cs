/*
 * Chooses the localized prompt text for the private-LAN and remote-access firewall offers. It
 * compares the saved server configuration with the existing rule read from Windows Firewall, or
 * reacts to that rule's absence.
 */
using BellaVel.Core.Localization;

namespace BellaVel.ServerManager.Services;

internal static class FirewallSetupReview
{
    public static string Lan(ServerConfigurationSnapshot configuration,
        FirewallRuleState rule)
    {
        if (rule != null)
        {
            // A rule that fails Matches against the executable, the port, LocalSubnet and 2 gets
            // the update prompt; a matching one gets the reapply prompt.
            if (!rule.Matches(configuration.ExecutablePath, configuration.Port,
                "LocalSubnet", 2))
            {
                return UiText.F(
                    $"The existing private-LAN rule is disabled or differs from this server's current settings. Update it for TCP {configuration.Port}?");
            }
            return UiText.F(
                $"Private LAN access is already configured on TCP {configuration.Port}. Reapply the rule using the current server settings?");
        }
        return UiText.F(
            $"Allow inbound TCP port {configuration.Port} for this executable from the local subnet on Private networks?\n\nPublic and Domain network profiles are not included.");
    }

    public static string Remote(ServerConfigurationSnapshot configuration,
        FirewallRuleState rule)
    {
        var endpoint = configuration.ClientEndpoint;
        if (rule != null)
        {
            // With no client endpoint the existing rule cannot be compared, so it is reported as
            // differing.
            return endpoint == null ||
                   !rule.Matches(configuration.ExecutablePath,
                       configuration.Port, endpoint.Sources, 7)
                ? UiText.L("A remote-access firewall rule already exists but differs from the saved setup. Open setup to review or reconfigure it?")
                : UiText.L("Remote access is already configured. Open the saved settings to review or reconfigure it?");
        }
        // Null means nothing to offer: no rule, no endpoint and an empty endpoint error.
        return endpoint == null && configuration.ClientEndpointError.Length == 0
            ? null
            : UiText.L("Remote settings were saved, but the firewall rule is missing. Open setup to review and apply it?");
    }
}
