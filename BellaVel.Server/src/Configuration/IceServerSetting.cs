namespace BellaVel.Server.Configuration;

/// <summary>
/// One ICE (NAT-traversal) server entry, mirroring the W3C
/// <c>RTCIceServer</c> shape. Both STUN and TURN go through this same type,
/// distinguished only by URL scheme (<c>stun:</c> vs. <c>turn:</c>) and whether
/// credentials are needed.
/// </summary>
public sealed class IceServerSetting
{
	/// <summary>STUN or TURN URL, e.g. <c>stun:stun.l.google.com:19302</c> or <c>turn:turn.example.com:3478</c>.</summary>
	public string Url { get; set; } = string.Empty;

	/// <summary>Only meaningful for TURN; null/empty for plain STUN.</summary>
	public string? Username { get; set; }

	/// <summary>Only meaningful for TURN; null/empty for plain STUN.</summary>
	public string? Credential { get; set; }
}
