/*
 * The update client against a feed served by a test handler: the feed is signed with the test's
 * own key, whose public half is handed to CheckAsync.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BellaVel.Core.Updates;
using BellaVel.Updates;

namespace BellaVel.Tests.Updates;

/// <summary>
/// Checks the update client against an in-memory HTTP handler. A feed is signed with a key made in
/// the test, and CheckAsync is given that key's public half to verify it. The release found is
/// compared with installed versions. The same client must then refuse a feed whose manifest was
/// altered after signing, and a correctly signed feed for another channel. Downloads are kept only
/// when their SHA-256 matches the release; a mismatch leaves no file behind.
/// </summary>
public class UpdateClientTests
{
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes");
    private const string InstallerUrl = "https://www.garnoniallc.com/bellavel/downloads/BellaVelDesktopSetup.exe";

    /// <summary>
    /// Answers every request with status OK and whatever bytes the test's function returns for that
    /// request's address.
    /// </summary>
    private sealed class Handler(Func<Uri, byte[]> serve) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(serve(request.RequestUri!)) });
    }

    private static UpdateRelease Desktop(string sha256) =>
        new("desktop", "7.4.0", "", "", "Fixes.", InstallerUrl, Installer.Length, sha256);

    /// <summary>A feed as the publisher signs it: the manifest and its P-256 signature, both Base64.</summary>
    private static string Feed(ECDsa key, string channel)
    {
        var manifest = new UpdateManifest(channel, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1),
            [Desktop(Convert.ToHexString(SHA256.HashData(Installer)))]);
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The signature covers a fixed prefix line followed by the exact serialized manifest
        // bytes, so changing either one breaks verification.
        var signature = key.SignData([.. Encoding.UTF8.GetBytes("BellaVel.UpdateFeed.v1\n"), .. payload], HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new { manifest = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    [Fact]
    public async Task SignedFeedFindsNewerReleaseAndTamperedOrOtherChannelFeedIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        string served = Feed(key, "stable");
        using var client = new UpdateClient(new Handler(uri =>
        {
            Assert.Equal(UpdateFeed.Address("stable"), uri);
            return Encoding.UTF8.GetBytes(served);
        }));

        var release = Assert.Single((await client.CheckAsync("stable", default, publicKey)).Releases);
        // The release is 7.4.0: it counts as newer than 7.3.0 but not as newer than an equal
        // 7.4.0.
        Assert.True(UpdateFeed.IsNewer(release, new Version(7, 3, 0), null));
        Assert.False(UpdateFeed.IsNewer(release, new Version(7, 4, 0), null));

        // The character 20 places before the quoted "signature" key lies inside the manifest's
        // Base64 text. Swapping A and B keeps the Base64 valid but changes the decoded manifest,
        // so the signature no longer matches.
        var at = served.IndexOf("\"signature\"") - 20;
        served = served[..at] + (served[at] == 'A' ? 'B' : 'A') + served[(at + 1)..];
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync("stable", default, publicKey));
        // Validly signed, but for "beta" while "stable" is requested. The handler still requires
        // the stable address.
        served = Feed(key, "beta");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync("stable", default, publicKey));
    }

    [Fact]
    public async Task DownloadSavesMatchingInstallerAndRefusesMismatchedOne()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var client = new UpdateClient(new Handler(_ => Installer));
        try
        {
            var path = await client.DownloadAsync(Desktop(Convert.ToHexString(SHA256.HashData(Installer))), directory, null, default);
            Assert.Equal(Installer, File.ReadAllBytes(path));
            // Deleting the good file here makes the emptiness check below depend only on the
            // refused download.
            File.Delete(path);

            await Assert.ThrowsAsync<InvalidDataException>(() =>
                client.DownloadAsync(Desktop(new string('0', 64)), directory, null, default));
            Assert.Empty(Directory.GetFiles(directory));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
