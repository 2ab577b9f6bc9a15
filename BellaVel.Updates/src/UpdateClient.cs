/*
 * Fetches the release feed and downloads installers, following each redirect by hand so that every
 * address passes UpdateFeed.ValidateUrl. CheckAsync and DownloadAsync both go through GetAsync,
 * which returns a response whose body is still unread; the caller disposes it. CheckAsync reads at
 * most 64 KiB and hands the text to UpdateFeed.Verify. DownloadAsync streams the installer into a
 * folder from CreateDownloadDirectory while hashing it, and deletes the partial file on any
 * failure.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using BellaVel.Core.Updates;
using BellaVel.Core.Localization;
using static BellaVel.Core.Localization.UiText;
using System.Security.Cryptography;

namespace BellaVel.Updates;

public sealed class UpdateClient : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// Automatic redirects are off so GetAsync can check each hop itself, and no cookies are kept
    /// between requests.
    /// </summary>
    public UpdateClient()
        : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }

    internal UpdateClient(HttpMessageHandler handler)
    {
        // There is no client-wide timeout because each public call cancels through its own linked
        // token: 20 seconds for the feed and 10 minutes for the installer.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken cancellation)
    {
        // At most four requests run: the first one plus three redirects. A fourth redirect leaves
        // the loop and reaches the throw below.
        for (var redirects = 0; redirects <= 3; redirects++)
        {
            UpdateFeed.ValidateUrl(uri);
            var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or
                HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var next = response.Headers.Location;
                response.Dispose();
                if (next is null) throw new InvalidDataException("The update website returned an invalid redirect.");
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                continue;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                response.Dispose();
                throw new InvalidOperationException("This update feed or installer is not published yet. Try again later.");
            }
            // On success the caller owns the response. On any other error status the response is
            // disposed here before the exception leaves.
            try
            {
                response.EnsureSuccessStatusCode();
                return response;
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        throw new InvalidDataException("The update website returned too many redirects.");
    }

    public async Task<UpdateManifest> CheckAsync(string channel, CancellationToken cancellation, string? publicKey = null)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await GetAsync(UpdateFeed.Address(channel), timeout.Token);
        await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var data = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(buffer, timeout.Token)) != 0)
        {
            // The limit is checked before writing, so a feed of exactly 65536 bytes is accepted,
            // while one more byte fails without reading the rest.
            if (data.Length + read > 65536) throw new InvalidDataException("The update feed is too large.");
            data.Write(buffer, 0, read);
        }
        return UpdateFeed.Verify(Encoding.UTF8.GetString(data.ToArray()), channel, DateTimeOffset.UtcNow, publicKey);
    }

    public async Task<string> DownloadAsync(UpdateRelease release, string directory,
        IProgress<double>? progress, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using var response = await GetAsync(new Uri(release.InstallerUrl), timeout.Token);
        // A Content-Length that differs from the feed's byte count fails before any file is
        // created. If the header is missing, this check is skipped.
        if (response.Content.Headers.ContentLength is { } announced && announced != release.Bytes)
            throw new InvalidDataException("The installer download has an unexpected size.");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Path.GetFileName(new Uri(release.InstallerUrl).AbsolutePath));
        var created = false;
        try
        {
            // CreateNew fails if the file already exists, and created is set only after it
            // succeeds, so the catch never deletes a file this call did not make.
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            created = true;
            await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            var reported = -1d;
            int read;
            while ((read = await source.ReadAsync(buffer, timeout.Token)) != 0)
            {
                total += read;
                // Reading stops as soon as the stream passes the expected size or 1 GiB, whichever
                // is lower.
                if (total > release.Bytes || total > 1073741824L) throw new InvalidDataException("The installer download is larger than expected.");
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                var percent = total * 100d / release.Bytes;
                // Progress is reported only after a gain of at least one point, and reported
                // starts at -1 so the first chunk always reports. For 50,000,000 bytes in
                // 81,920-byte chunks, each chunk adds about 0.16 points, so about every seventh
                // chunk reports.
                if (percent - reported >= 1)
                {
                    progress?.Report(percent);
                    reported = percent;
                }
            }
            // The total length and the hex SHA-256, compared without regard to case, must both
            // match the release entry, so a stream that ends early also fails here.
            if (total != release.Bytes || !Convert.ToHexString(hash.GetHashAndReset())
                .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The installer failed its size or SHA-256 check. Nothing was installed.");
            progress?.Report(100);
            return path;
        }
        catch
        {
            // The file stream is already disposed when the try block's using scope ends, so the
            // partial file can be deleted before the exception is rethrown.
            if (created && File.Exists(path)) File.Delete(path);
            throw;
        }
    }

    internal static string CreateDownloadDirectory()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarnoNia", "BellaVel", "Updates", Guid.NewGuid().ToString("N"));
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Inherited rules are dropped and not copied, so only the three rules added below apply:
        // full control for the current user, LocalSystem and built-in Administrators, inherited by
        // subfolders and files. The rules are applied as the folder is created.
        security.SetAccessRuleProtection(true, false);
        var owner = System.Security.Principal.WindowsIdentity.GetCurrent().User!;
        var system = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        var admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        foreach (var sid in new[] { owner, system, admins })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(root).Create(security);
        return root;
    }

    public void Dispose() => _http.Dispose();
}
