/*
 * Reads a pasted device invitation and declares the data exchanged during device enrollment. Parse
 * bounds the text size, rejects JSON that is not an object or repeats a property name in any case,
 * then reads host, port, server id, fingerprint, token and expiry. It checks ranges and hex form
 * before it checks expiry. Every parse failure becomes one EnrollmentException with a generic
 * message, while the size and expiry messages pass through unchanged.
 */
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using System.Text;
using System.Text.Json;

namespace BellaVel.Core.Enrollment;

public enum EnrollmentMode
{
    Disabled = 0,
    JoinCode = 1,
    ManagerApproval = 2,
    Open = 3
}

public sealed class EnrollmentChallenge
{
    public Guid ChallengeId { get; set; }
    public Guid ServerId { get; set; }
    public EnrollmentMode Mode { get; set; }
    public byte[] Nonce { get; set; } = [];
    public string Fingerprint { get; set; } = "";
}

public sealed class AutomaticEnrollmentRequest
{
    public Guid ChallengeId { get; set; }
    public Guid DeviceId { get; set; }
    public ClientKind ClientKind { get; set; }
    public byte[] PublicKey { get; set; } = [];
    public byte[] Signature { get; set; } = [];
    public string DisplayName { get; set; } = "";
    public string JoinCode { get; set; } = "";
}

public sealed class AutomaticEnrollmentResult
{
    public bool DeviceReleased { get; set; }
    public Guid ServerId { get; set; }
    public string State { get; set; } = "";
    public string Message { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Passphrase { get; set; } = "";
}

public sealed class EnrollmentRequestInfo
{
    public Guid DeviceId { get; set; }
    public string DisplayName { get; set; } = "";
    public string ClientKind { get; set; } = "";
    public DateTimeOffset RequestedUtc { get; set; }
}

/// <summary>
/// DeviceReleased is an init flag set by whoever throws, and ReleasedDeviceMessage holds the shared
/// text for that case.
/// </summary>
public sealed class EnrollmentException(string message) : InvalidOperationException(message)
{
    public const string ReleasedDeviceMessage = "This device activation was released. Contact the server administrator.";
    public bool DeviceReleased { get; init; }
}

public sealed class ClientInvitation
{
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required Guid ServerId { get; init; }
    public required string Fingerprint { get; init; }
    public required string Token { get; init; }
    public required DateTimeOffset ExpiresUtc { get; init; }

    /// <summary>
    /// Passing now fixes the clock for the expiry check; otherwise the current UTC time is used.
    /// </summary>
    public static ClientInvitation Parse(string text, DateTimeOffset? now = null)
    {
        // Length counts UTF-16 characters, so up to 16384 characters are allowed, and empty text
        // gets the size message.
        if (text.Length is 0 or > 16 * 1024)
        {
            throw new EnrollmentException("Paste the complete invitation from Server Manager (up to 16 KB).");
        }
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // The count of names that are distinct ignoring case is compared with the raw count,
            // so an object holding both port and Port is rejected.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject()
                    .Select(p => p.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() != root.EnumerateObject().Count())
            {
                throw new JsonException();
            }
            var host = root.GetProperty("server").GetString()?.Trim() ?? "";
            // Brackets are stripped both for the check and for the stored host, so [::1] passes as
            // IPv6 and is stored as ::1.
            if (Uri.CheckHostName(host.Trim('[', ']')) == UriHostNameType.Unknown)
            {
                throw new JsonException();
            }
            var port = root.GetProperty("port").GetInt32();
            var serverId = root.GetProperty("serverId").GetGuid();
            // Colons are removed, so a grouped fingerprint must reduce to 64 hex digits, which is
            // 32 bytes.
            var hex = root.GetProperty("fingerprint").GetString()?.Replace(":", "").Trim() ?? "";
            // The token is uppercased and must also be 64 hex digits.
            var token = root.GetProperty("enrollmentToken").GetString()?.Trim().ToUpperInvariant() ?? "";
            var expires = root.GetProperty("expiresUtc").GetDateTimeOffset();
            if (port is < 1 or > 65535 || serverId == Guid.Empty || hex.Length != 64 || token.Length != 64)
            {
                throw new JsonException();
            }
            // Decoded only to validate them: a non-hex character raises FormatException, which
            // becomes the generic invalid-invitation error.
            _ = Convert.FromHexString(hex);
            _ = Convert.FromHexString(token);
            // An invitation whose expiry equals now already counts as expired.
            if (expires <= (now ?? DateTimeOffset.UtcNow))
            {
                throw new EnrollmentException("This invitation has expired. Ask your administrator for a new one.");
            }
            return new ClientInvitation
            {
                Host = host.Trim('[', ']'), Port = port, ServerId = serverId,
                Fingerprint = CertificateFingerprint.Format(Convert.FromHexString(hex)),
                Token = token, ExpiresUtc = expires
            };
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
                                            or FormatException or InvalidOperationException
                                          && exception is not EnrollmentException)
        {
            // GetProperty throws KeyNotFoundException for a missing key, and the getters throw
            // InvalidOperationException for a wrong value kind; both map to this message, while
            // EnrollmentException, itself an InvalidOperationException, is excluded so the size
            // and expiry messages survive.
            throw new EnrollmentException("This is not a valid BellaVel enrollment invitation. Copy the complete JSON from Server Manager.");
        }
    }
}
