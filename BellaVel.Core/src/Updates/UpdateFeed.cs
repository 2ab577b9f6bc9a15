/*
 * Where the release feed lives and how it is trusted. A feed is JSON with two Base64 parts: the
 * manifest (UTF-8 JSON, camel case) and an ECDSA P-256 / SHA-256 signature (64 bytes, r and s)
 * over the Domain prefix plus the manifest bytes. Verify accepts it only when the signature checks
 * against the feed's key, the manifest names the channel that was asked for, and now lies between
 * its issue time (five minutes of clock skew allowed) and its expiry, so an old feed cannot be
 * replayed forever. Every address the update client opens, redirects included, must be https on
 * the publisher's own hosts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BellaVel.Core.Updates;

public static class UpdateFeed
{
    /// <summary>
    /// The feed's verifying key, made for this project in place of the publisher's; its private half
    /// is kept nowhere, so tests sign with a key of their own and pass its public half.
    /// </summary>
    private const string FeedKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENwGdtN7JiL52zJslAO/6UI+HYW08
        7P6VAItOhDTOexNhjndoB165oNCTnLibsM+zdqk876ORUi6VBrc5foRLbw==
        -----END PUBLIC KEY-----
        """;

    private static readonly string[] Hosts = ["www.garnoniallc.com", "garnoniallc.com"];

    /// <summary>Prepended to the manifest bytes before signing, so no other signed text passes as a feed.</summary>
    private static readonly byte[] Domain = Encoding.UTF8.GetBytes("BellaVel.UpdateFeed.v1\n");

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    private sealed record SignedFeed(string Manifest, string Signature);

    /// <summary>Example: "stable" gives https://www.garnoniallc.com/bellavel/updates/stable.json.</summary>
    public static Uri Address(string channel) =>
        new($"https://{Hosts[0]}/bellavel/updates/{Uri.EscapeDataString(channel)}.json");

    /// <summary>Throws InvalidDataException unless the address is https on one of the feed's hosts.</summary>
    public static void ValidateUrl(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
            !Hosts.Contains(uri.IdnHost, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("The update address is not on the GarnoNia website.");
    }

    /// <summary>The manifest of a signed feed; publicKey is a PEM key, or null for the feed's own.</summary>
    public static UpdateManifest Verify(string text, string channel, DateTimeOffset now, string? publicKey)
    {
        UpdateManifest manifest;
        try
        {
            var feed = JsonSerializer.Deserialize<SignedFeed>(text, Json) ?? throw new JsonException();
            var payload = Convert.FromBase64String(feed.Manifest);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKey ?? FeedKey);
            if (!key.VerifyData((byte[])[.. Domain, .. payload], Convert.FromBase64String(feed.Signature), HashAlgorithmName.SHA256))
                throw new CryptographicException();
            manifest = JsonSerializer.Deserialize<UpdateManifest>(payload, Json) ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
            or CryptographicException or JsonException)
        {
            throw new InvalidDataException("The update feed is damaged or not signed by GarnoNia.");
        }
        if (manifest.Channel != channel)
            throw new InvalidDataException("The update feed is for another channel.");
        if (manifest.IssuedUtc > now.AddMinutes(5) || manifest.ExpiresUtc <= now)
            throw new InvalidDataException("The update feed has expired. Try again later.");
        return manifest;
    }

    /// <summary>Three parts, so "7.4" and "7.4.0" are the same version; bad text throws InvalidDataException.</summary>
    public static Version ParseVersion(string text) =>
        System.Version.TryParse(text, out var version)
            ? new Version(version.Major, version.Minor, Math.Max(0, version.Build))
            : throw new InvalidDataException("The update feed lists an invalid version.");

    /// <summary>
    /// A desktop release is newer when its version is higher. A server bundle is newer when it
    /// raises the server or the Manager and lowers neither.
    /// </summary>
    public static bool IsNewer(UpdateRelease release, Version installed, Version? manager)
    {
        var version = ParseVersion(release.Version);
        if (release.Product != "server" || manager is null) return version > installed;
        var bundled = ParseVersion(release.ManagerVersion);
        return version >= installed && bundled >= manager && (version > installed || bundled > manager);
    }
}
