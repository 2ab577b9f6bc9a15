/*
 * Issues and checks time-limited TURN credentials. The user name is the expiry in Unix seconds, a
 * colon, and a label. The password is the Base64 HMAC-SHA1 of that user name, keyed with the UTF-8
 * bytes of the shared secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace BellaVel.Server.Security;

/// <summary>
/// Coturn <c>--use-auth-secret</c> credentials issued through SignalR and validated by coturn.
/// The BellaVel server holds only the issuing secret, never the credential database or relay password.
/// </summary>
public static class TurnCredentials
{
    /// <param name="secret">The same value as coturn <c>static-auth-secret=</c>.</param>
    /// <param name="label">Recorded by coturn for audit; typically the client identity.</param>
    public static (string UserName, string Password) Create(string secret, string label, DateTimeOffset expiresAt)
    {
        // An expiry of 1000 seconds after the epoch with label "client" gives the user name
        // "1000:client".
        var userName = $"{expiresAt.ToUnixTimeSeconds()}:{label}";
        var key = Encoding.UTF8.GetBytes(secret);
        var password = Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(userName)));
        return (userName, password);
    }

    public static (string UserName, string Password) Create(string secret, string label, TimeSpan lifetime) =>
        Create(secret, label, DateTimeOffset.UtcNow.Add(lifetime));

    /// <summary>Server-side mirror of coturn's verification.</summary>
    public static bool Verify(string secret, string username, string password)
    {
        var key = Encoding.UTF8.GetBytes(secret);
        var computed = Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(username)));
        // The comparison runs in fixed time over the byte arrays, and arrays of different lengths
        // compare as unequal. Verify does not check expiry.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(computed), Encoding.UTF8.GetBytes(password));
    }

    public static DateTimeOffset? ExpiryOf(string username)
    {
        var separator = username.IndexOf(':');
        // Returns null when there is no colon, when the colon is the first character, or when the
        // prefix is not numeric. For example, "abc:x" gives null and "1000:x" gives the epoch plus
        // 1000 s.
        return separator <= 0 || !long.TryParse(username.AsSpan(0, separator), out var seconds)
            ? null
            : DateTimeOffset.FromUnixTimeSeconds(seconds);
    }
}
