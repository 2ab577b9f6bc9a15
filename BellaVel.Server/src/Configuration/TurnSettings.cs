namespace BellaVel.Server.Configuration;

/// <summary>
/// Operator-supplied TURN relay this server hosts, so every device gets a
/// relay path without each one having to be pre-configured with one. Clients
/// get short-lived credentials derived from a shared secret.
/// </summary>
public sealed class TurnSettings
{
	/// <summary>TURN server URLs, e.g. <c>turn:bellavel.example.com:3478?transport=udp</c>.</summary>
	public List<string> Urls { get; set; } = [];

	/// <summary>
	/// Shared secret the time-limited credentials are derived from. Must match
	/// the TURN server's own setting.
	/// </summary>
	public string Secret { get; set; } = string.Empty;

	/// <summary>How long each minted credential stays valid.</summary>
	public int CredentialLifetimeHours { get; set; } = 12;

	/// <summary>True when both a URL and a secret are configured (see <see cref="Secret"/>).</summary>
	public bool IsConfigured => Urls.Count > 0 && !string.IsNullOrWhiteSpace(Secret);
}
