/*
 * Enrols a device with a server over HTTPS, trusting the server certificate by fingerprint. The
 * constructor checks the host and port and installs a validation callback. The callback accepts a
 * certificate only if it matches the expected fingerprint, the saved pin and the fingerprint
 * already seen by this client, and it saves a pin on first contact. GetChallengeAsync must come
 * before EnrollAsync. The challenge has to name the fingerprint seen during the handshake, and the
 * result has to repeat the challenge's server id and fingerprint. PostAsync turns transport, size
 * and JSON failures into EnrollmentException with messages meant for the user.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.Transport.Security;

namespace BellaVel.Transport.Server;

public sealed class AutomaticEnrollmentClient : IDisposable
{
    /// <summary>
    /// One 16384-byte cap is used both as the HttpClient buffer limit and by the manual read in
    /// PostAsync.
    /// </summary>
    private const int MaximumResponseBytes = 16384;
    private readonly HttpClient client;
    /// <summary>
    /// Holds the fingerprint of the first certificate accepted. The callback writes it, and
    /// GetChallengeAsync compares the challenge against it.
    /// </summary>
    private string observed = "";
    /// <summary>
    /// Set when the callback rejects a certificate, so that PostAsync can report the trust failure
    /// instead of a generic connection error.
    /// </summary>
    private string trustError = "";
    public AutomaticEnrollmentClient(string host, int port, ICertificatePinStore pins, string expectedFingerprint = "")
    {
        // The host is rejected if it has surrounding whitespace, is not a recognised hostname or
        // address form, or is longer than 253 characters. The port must be from 1 to 65535.
        if (host != host.Trim() || Uri.CheckHostName(host) == UriHostNameType.Unknown || host.Length > 253 || port is < 1 or > 65535)
            throw new EnrollmentException("Enter a server hostname or IP address and a port between 1 and 65535.");
        // Pins are stored per host and port, so the same host on another port is pinned
        // separately.
        string serverKey = $"{host}:{port}";
        // Redirects are turned off, so requests only ever go to the pinned host.
        HttpClientHandler handler = new() { AllowAutoRedirect = false };
        handler.ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
        {
            if (certificate is null) return false;
            string fingerprint = CertificateFingerprint.Compute(certificate);
            string? saved = pins.GetPin(serverKey);
            // Each of the three comparisons applies only when its value is present. Any mismatch
            // rejects the connection and leaves the saved pin unchanged.
            if (expectedFingerprint.Length > 0 && !CertificateFingerprint.Matches(expectedFingerprint, fingerprint) || saved is not null && !CertificateFingerprint.Matches(saved, fingerprint) || observed.Length > 0 && !CertificateFingerprint.Matches(observed, fingerprint))
            {
                trustError = "The server certificate changed. Verify the change with your administrator. Saved trust has not been replaced.";
                return false;
            }
            // A pin is saved only when none exists, on the first successful contact.
            if (saved is null) pins.SavePin(serverKey, fingerprint);
            observed = fingerprint;
            return true;
        };
        client = new HttpClient(handler)
        {
            BaseAddress = new UriBuilder("https", host, port, "/enrollment/").Uri,
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = MaximumResponseBytes
        };
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await client.PostAsJsonAsync(path, body, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new EnrollmentException(response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Too many enrollment requests. Wait a minute and try again."
                    : "Automatic enrollment is unavailable. Check the server address and use an updated BellaVel server.");
            using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The buffer is one byte larger than the cap so an oversize body can be detected.
            // Reading 16385 bytes fills it and throws, while a 16384-byte body is parsed.
            byte[] responseBytes = new byte[MaximumResponseBytes + 1];
            int total = 0;
            while (total < responseBytes.Length)
            {
                int read = await stream.ReadAsync(responseBytes.AsMemory(total), cancellationToken);
                if (read == 0) break;
                total += read;
            }
            if (total == responseBytes.Length)
                throw new EnrollmentException("The enrollment response is too large.");
            // A JSON null deserialises to null and is treated as an invalid response.
            return JsonSerializer.Deserialize<T>(responseBytes.AsSpan(0, total), JsonSerializerOptions.Web) ?? throw new EnrollmentException("The server returned an invalid enrollment response.");
        }
        catch (HttpRequestException) { throw new EnrollmentException(trustError.Length > 0 ? trustError : "The enrollment service could not be reached. Check the server address, port and network connection."); }
        catch (JsonException) { throw new EnrollmentException("The server returned an invalid enrollment response."); }
    }

    public async Task<EnrollmentChallenge> GetChallengeAsync(CancellationToken ct = default)
    {
        EnrollmentChallenge challenge = await PostAsync<EnrollmentChallenge>("challenge", new { }, ct);
        // The challenge's fingerprint must match the certificate seen during this handshake, which
        // ties the challenge to the pinned connection.
        if (challenge.ServerId == Guid.Empty || challenge.ChallengeId == Guid.Empty || challenge.Nonce.Length != Limits.AuthNonceBytes || !CertificateFingerprint.Matches(challenge.Fingerprint, observed))
            throw new EnrollmentException("The server returned an invalid enrollment challenge.");
        return challenge;
    }

    public async Task<AutomaticEnrollmentResult> EnrollAsync(EnrollmentChallenge challenge, Guid deviceId, byte[] publicKey,
        Func<byte[], byte[]> sign, string name, ClientKind kind, string joinCode, CancellationToken ct = default)
    {
        // The length rule uses the trimmed name, so "  Al  " counts as 2 characters, and the
        // trimmed name is what gets sent.
        int displayNameLength = name.Trim().Length;
        if (displayNameLength is < 1 or > Limits.MaxDisplayNameLength || joinCode.Length > 128)
            throw new EnrollmentException("Enter your name (up to 48 characters) and a valid join code if required.");
        AutomaticEnrollmentResult result = await PostAsync<AutomaticEnrollmentResult>("complete", new AutomaticEnrollmentRequest
        {
            ChallengeId = challenge.ChallengeId,
            DeviceId = deviceId,
            PublicKey = publicKey,
            Signature = sign(DeviceProof.Challenge(challenge.ServerId, deviceId, challenge.Nonce, challenge.Fingerprint)),
            DisplayName = name.Trim(),
            ClientKind = kind,
            JoinCode = joinCode
        }, ct);
        // A rejection is surfaced with the server's own message.
        if (result.State == "rejected")
            throw new EnrollmentException(result.Message) { DeviceReleased = result.DeviceReleased || result.Message == "This device activation was released. Contact the server administrator." };
        // Only "pending" and "enrolled" are accepted. An enrolled result needs a passphrase of at
        // least 8 characters after trimming, and a pending result must carry no passphrase.
        if (result.State is not "pending" and not "enrolled" ||
            result.ServerId != challenge.ServerId || !CertificateFingerprint.Matches(challenge.Fingerprint, result.Fingerprint) ||
            result.State == "enrolled" && result.Passphrase.Trim().Length < 8 || result.State == "pending" && result.Passphrase.Length > 0)
            throw new EnrollmentException("The server returned an invalid enrollment result.");
        return result;
    }

    public void Dispose() => client.Dispose();
}
