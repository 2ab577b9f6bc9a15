/*
 * Builds the enrollment invitation as indented JSON from the server's client endpoint, the
 * invitation's identifiers, token and expiry, and the given fingerprint.
 */
using System.Text.Json;
using BellaVel.Core.Management;

namespace BellaVel.ServerManager.Services;

internal static class EnrollmentText
{
    public static string Create(ServerConfigurationSnapshot configuration, EnrollmentInvitation invitation, string fingerprint)
    {
        // Refuses to write an invitation while the endpoint configuration carries an error.
        if (configuration.ClientEndpointError.Length > 0) throw new InvalidOperationException(configuration.ClientEndpointError);
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Without a client endpoint, the server falls back to the machine name. A missing endpoint
        // port falls back to configuration.Port.
        var document = new
        {
            server = configuration.ClientEndpoint?.Host ?? Environment.MachineName, port = configuration.ClientEndpoint?.Port ?? configuration.Port,
            serverId = invitation.ServerId, fingerprint, enrollmentToken = invitation.Token, expiresUtc = invitation.ExpiresUtc,
            channelIds = invitation.ChannelIds, channels = invitation.ChannelNames
        };
        return JsonSerializer.Serialize(document, options);
    }
}
