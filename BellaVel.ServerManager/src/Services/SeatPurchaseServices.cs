/*
 * Talks to the licensing purchase service over HTTPS and keeps an unfinished purchase on disk.
 * SeatPurchaseClient loads the catalog, requests a quote, and starts, polls, cancels or recovers a
 * purchase. Every call passes through Check, which turns a failed status into a
 * SeatPurchaseProblem. ValidateQuote compares the quote with the loaded catalog before it is
 * shown. ValidateStarted compares the backend's start answer with the saved PendingSeatPurchase.
 * SeatPurchaseStore encrypts that record per Windows user, server and mode, so a purchase can be
 * resumed after a restart.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BellaVel.Core.Licensing;
using BellaVel.Core.Localization;

namespace BellaVel.ServerManager.Services;

/// <summary>A displayable purchase-service error.</summary>
public sealed class SeatPurchaseProblem : InvalidOperationException
{
    /// <summary>
    /// Code holds the service's machine-readable error code, or an empty string when the response
    /// had none.
    /// </summary>
    public SeatPurchaseProblem(string message, string code) : base(message) => Code = code;

    public string Code { get; }
}

/// <summary>Server-owned seat purchasing.</summary>
public sealed class SeatPurchaseClient : IDisposable
{
    private readonly HttpClient client;

    /// <summary>Production purchase service.</summary>
    public Uri Endpoint { get; }

    /// <summary>Initializes the purchase client.</summary>
    public SeatPurchaseClient() : this(new("https://purchasing.example/licensing/bellavel/"), null) { }

    /// <summary>Test constructor with a fixed endpoint.</summary>
    internal SeatPurchaseClient(Uri endpoint, HttpMessageHandler? handler = null)
    {
        // Plain HTTP is accepted only for loopback addresses; any other non-HTTPS scheme is
        // rejected.
        if (endpoint.Scheme != Uri.UriSchemeHttps &&
            (endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback))
            throw new InvalidOperationException("The licensing endpoint must use HTTPS.");
        // The base path must end in a slash so that relative paths such as api/catalog are
        // appended to it rather than replacing its last segment; a query, fragment or user info is
        // refused.
        if (endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0 || endpoint.UserInfo.Length != 0 ||
            !endpoint.AbsolutePath.EndsWith('/'))
            throw new InvalidOperationException("Invalid licensing endpoint.");

        Endpoint = endpoint;
        // The default handler turns off redirects, so a 3xx response is not followed and reaches
        // Check as a non-success status.
        client = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = endpoint,
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Only es or en is sent; every other UI language falls back to en.
        client.DefaultRequestHeaders.AcceptLanguage.Add(
            new StringWithQualityHeaderValue(UiText.Language == "es" ? "es" : "en"));
    }

    /// <summary>Loads the server's trusted price.</summary>
    public Task<CommerceCatalog> CatalogAsync(CancellationToken ct)
        => Get<CommerceCatalog>("api/catalog", null, ct);

    /// <summary>Requests a backend-authored quote for this server.</summary>
    public Task<CommerceQuote> QuoteAsync(CommerceProof proof, CancellationToken ct)
        => Post<CommerceQuote>("api/quote", proof, ct);

    /// <summary>Starts a purchase without returning the signed key to Manager.</summary>
    public Task<SeatPurchaseStarted> StartAsync(BeginSeatPurchase request, CancellationToken ct)
        => Post<SeatPurchaseStarted>("api/purchases", request, ct);

    /// <summary>Checks one purchase using its unguessable status token.</summary>
    public Task<SeatPurchaseStatus> StatusAsync(SeatPurchaseStarted purchase, CancellationToken ct)
        => Get<SeatPurchaseStatus>($"api/purchases/{purchase.PurchaseId}",
            purchase.AccessToken, ct);

    /// <summary>Cancels only Stripe's pending Checkout Session.</summary>
    public async Task CancelAsync(SeatPurchaseStarted purchase, CancellationToken ct)
    {
        // Cancel reuses the per-purchase bearer token from the start response and sends no body.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"api/purchases/{purchase.PurchaseId}/cancel");
        request.Headers.Authorization = new("Bearer", purchase.AccessToken);
        using var response = await client.SendAsync(request, ct);
        await Check(response, ct);
    }

    /// <summary>Asks the purchasing service to email the stored USB-key payload again.</summary>
    public async Task RecoverAsync(RecoverSeatLicense request, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync("api/licenses/recover", request, ct);
        await Check(response, ct);
    }

    /// <summary>Validates the exact HTTPS Checkout URL returned by the purchase backend.</summary>
    public static Uri CheckoutUri(string value)
    {
        // Accepts only an absolute HTTPS address on the exact checkout host with no user info; the
        // path and query are returned unchanged.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Host != "checkout.stripe.com" ||
            uri.UserInfo.Length != 0)
            throw new InvalidOperationException("The purchase service returned an unexpected checkout address.");
        return uri;
    }

    /// <summary>Validates a quote before the administrator sees payment details.</summary>
    public static void ValidateQuote(CommerceQuote quote, CommerceCatalog catalog, int quantity)
    {
        // Example: quantity 5 with CurrentSeats 20 must give AdditionalSeats 5 and NewTotal 25. A
        // quote for 9998 current seats plus 5 fails because the total would exceed 10000. The
        // version and test mode must match the catalog that was loaded.
        if (quantity is < 1 or > 100 || quote.AdditionalSeats != quantity ||
            quote.CurrentSeats is < 3 or > 10000 ||
            quote.NewTotal != quote.CurrentSeats + quantity ||
            quote.NewTotal > 10000 ||
            quote.Amount <= 0 || quote.Currency != "usd" ||
            quote.CatalogVersion != catalog.Version || quote.TestMode != catalog.TestMode)
            throw new InvalidOperationException("The purchase service returned an unexpected quote. Request a fresh price.");
    }

    /// <summary>Confirms an idempotent backend retry matches the original reviewed request.</summary>
    public static void ValidateStarted(SeatPurchaseStarted started, PendingSeatPurchase pending)
    {
        // The backend's purchase id must equal the locally generated RequestId, and the token must
        // be exactly 64 hex characters. Current seats come from the saved record: ExpectedTotal 25
        // with AdditionalSeats 5 requires CurrentSeats 20. The checkout address is checked last.
        if (started.PurchaseId != pending.RequestId ||
            string.IsNullOrEmpty(started.AccessToken) || started.AccessToken.Length != 64 ||
            started.AccessToken.Any(c => !Uri.IsHexDigit(c)) ||
            started.Quote is not { } quote || quote.AdditionalSeats != pending.AdditionalSeats ||
            quote.NewTotal != pending.ExpectedTotal ||
            quote.CurrentSeats != pending.ExpectedTotal - pending.AdditionalSeats ||
            quote.Amount != pending.Amount ||
            quote.Currency != "usd" ||
            quote.TestMode != pending.TestMode || quote.CatalogVersion != pending.CatalogVersion)
            throw new InvalidOperationException("The checkout response did not match the reviewed purchase. Resume the saved request.");
        CheckoutUri(started.CheckoutUrl);
    }

    /// <summary>
    /// A null token sends no Authorization header, as for the catalog request.
    /// </summary>
    private async Task<T> Get<T>(string path, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        using var response = await client.SendAsync(request, ct);
        await Check(response, ct);
        // A JSON null body becomes an exception rather than a null result.
        return await response.Content.ReadFromJsonAsync<T>(ct) ??
               throw new InvalidOperationException("The purchase service returned an empty response.");
    }

    private async Task<T> Post<T>(string path, object body, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(path, body, ct);
        await Check(response, ct);
        return await response.Content.ReadFromJsonAsync<T>(ct) ??
               throw new InvalidOperationException("The purchase service returned an empty response.");
    }

    private static async Task Check(HttpResponseMessage response, CancellationToken ct)
    {
        // On success the body is left unread, so the caller can deserialize it.
        if (response.IsSuccessStatusCode) return;
        string? detail = null;
        string code = "";
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            // Bodies over 4096 characters are not parsed and give the generic message; malformed
            // JSON is ignored in the same way.
            if (text.Length <= 4096)
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("detail", out var d))
                    detail = d.GetString();
                if (doc.RootElement.TryGetProperty("code", out var c))
                    code = c.GetString() ?? "";
            }
        }
        catch (JsonException) { }
        // The server's detail is shown only when it has 1 to 999 characters.
        throw new SeatPurchaseProblem(
            detail is { Length: > 0 and < 1000 } ? detail :
            "BellaVel purchasing is not available. Please try again later.", code);
    }

    public void Dispose() => client.Dispose();
}
/// <summary>
/// Started stays null until the backend answers the start request. Endpoint holds the absolute URI
/// string that Load compares against.
/// </summary>
public sealed record PendingSeatPurchase(
    Guid ServerId, string Endpoint, bool TestMode, Guid RequestId,
    int AdditionalSeats, long Amount, int ExpectedTotal, string CatalogVersion,
    SeatPurchaseStarted? Started = null);

/// <summary>Per-user encrypted recovery state.</summary>
public sealed class SeatPurchaseStore
{
    /// <summary>
    /// Fixed secondary entropy for ProtectedData; Save and Load must use the same bytes or
    /// decryption fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarnoNia.BellaVel.PendingPurchase.v1");
    private readonly string path;

    public SeatPurchaseStore(Guid serverId, bool testMode)
        : this(serverId, testMode, Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "BellaVel", "ServerManager", "Purchases")) { }

    /// <summary>
    /// Each server and mode gets its own file, named by the id plus .test.bin or .live.bin, so test
    /// and live records never overwrite each other.
    /// </summary>
    internal SeatPurchaseStore(Guid serverId, bool testMode, string directory)
        => path = Path.Combine(directory, serverId.ToString("N") + (testMode ? ".test" : ".live") + ".bin");

    public PendingSeatPurchase? Load(Guid serverId, Uri endpoint, bool testMode)
    {
        if (!File.Exists(path)) return null;
        // Files over 128 KiB are refused before any decryption is tried.
        if (new FileInfo(path).Length > 128 * 1024)
            throw new InvalidOperationException("The saved purchase record needs support attention.");
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                DataProtectionScope.CurrentUser);
            var pending = JsonSerializer.Deserialize<PendingSeatPurchase>(plain) ??
                          throw new JsonException();
            // A record for another server, mode or endpoint is rejected instead of being resumed.
            if (pending.ServerId != serverId || pending.TestMode != testMode ||
                pending.Endpoint != endpoint.AbsoluteUri)
                throw new InvalidOperationException("The saved purchase belongs to a different server or purchase endpoint.");
            return pending;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // A decryption or parse failure leaves the file in place, so the purchase can still be
            // recovered by e-mail.
            throw new InvalidOperationException(
                "The saved purchase cannot be read by this Windows account. Use purchase-email recovery; no purchase was discarded.");
        }
    }

    public void Save(PendingSeatPurchase pending)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(pending), Entropy,
            DataProtectionScope.CurrentUser);
        // A unique temp name opened with CreateNew means the write never lands in an existing
        // file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move replaces the old record.
                stream.Flush(true);
            }
            // The previous record is replaced only after the new one is fully written. If any step
            // fails, the finally block removes the temp file and the old record stays.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Clearing when no record exists does nothing.
    /// </summary>
    public void Clear() { if (File.Exists(path)) File.Delete(path); }
}
