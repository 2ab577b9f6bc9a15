/*
 * Sells extra device seats for one server as a resumable flow. LoadAsync reads the catalog and any
 * saved purchase, Review price gets a signed proof from createProof and a validated quote, and
 * Checkout saves a PendingSeatPurchase before starting it, so the window can be closed and
 * reopened. Check purchase verifies and imports the returned license before clearing the store.
 * Every action runs through Run, whose busy flag blocks overlapping actions and closing, and
 * Update derives all button states from busy, pending, quote and the received license.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using BellaVel.Core.Licensing;
using Clipboard = System.Windows.Clipboard;
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using BellaVel.ServerManager.Services;
namespace BellaVel.ServerManager;

public partial class SeatPurchaseWindow : Window
{
    private readonly ServerManagementStatus server;
    /// <summary>
    /// Takes seat count, test mode, purpose ("purchase" or "recover") and a request ID; callers
    /// pass Guid.Empty for a new quote or recovery and the saved RequestId when starting a pending
    /// purchase.
    /// </summary>
    private readonly Func<int, bool, string, Guid, Task<CommerceProof>> createProof;
    private readonly Func<string, Task> importLicense;
    private readonly SeatPurchaseClient client;
    /// <summary>
    /// Cancelled when the window closes so in-flight service calls stop, then disposed right after.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private CommerceCatalog? catalog;
    private CommerceQuote? quote;
    private CommerceProof? proof;
    private SeatPurchaseStore? store;
    /// <summary>
    /// Non-null means a purchase is saved for this server; it blocks new quotes until it is paid,
    /// revoked or cancelled.
    /// </summary>
    private PendingSeatPurchase? pending;
    /// <summary>
    /// Set as soon as a paid license arrives, before importing, so Save license works even if the
    /// import fails.
    /// </summary>
    private string receivedLicense = "";
    private bool busy;

    public SeatPurchaseWindow(ServerManagementStatus server, Func<int, bool, string, Guid, Task<CommerceProof>> createProof, Func<string, Task> importLicense)
        : this(server, createProof, importLicense, new SeatPurchaseClient()) { }

    /// <summary>
    /// Closing is refused while busy, so the token and client are cancelled and disposed only once
    /// no action is running.
    /// </summary>
    internal SeatPurchaseWindow(ServerManagementStatus server, Func<int, bool, string, Guid, Task<CommerceProof>> createProof, Func<string, Task> importLicense, SeatPurchaseClient client)
    { this.server = server; this.createProof = createProof; this.importLicense = importLicense; this.client = client; InitializeComponent(); ServerLabel.Text = UiText.F($"Server ID: {server.ServerId}"); Loaded += async (_, _) => await Run(LoadAsync); Closing += (_, e) => { if (busy) e.Cancel = true; }; Closed += (_, _) => { closing.Cancel(); closing.Dispose(); client.Dispose(); }; }
    private async Task LoadAsync()
    {
        catalog = await client.CatalogAsync(closing.Token);
        ModeLabel.Text = catalog.TestMode ? UiText.L("TEST MODE: no real payment. Test capacity expires after 14 days and requires an enabled test server.") : UiText.L("One-time purchase. Your activated permanent license works offline.");
        // Both checks run after ModeLabel is set, so the mode text stays visible next to the error
        // shown in StatusLabel.
        if (catalog.TestMode && !server.TestLicensesAllowed) throw new InvalidOperationException(UiText.L("This checkout is in test mode. Enable test licenses only on your isolated test server before continuing."));
        if (!catalog.PurchasingAvailable) throw new InvalidOperationException(UiText.L("BellaVel purchasing is not available yet. Please try again later."));
        foreach (var pack in catalog.Packs) PackPrices.Children.Add(new System.Windows.Controls.TextBlock { Text = UiText.F($"Add {pack.Seats} seats — {Money(pack.Amount)}"), Margin = new Thickness(0, 0, 0, 4) });
        // When 5 is one of the pack sizes, selecting it raises Preset_Changed, which fills
        // QuantityBox.
        QuantityPresets.ItemsSource = catalog.Packs.Select(x => x.Seats).ToArray(); QuantityPresets.SelectedItem = 5;
        store = new SeatPurchaseStore(server.ServerId, catalog.TestMode);
        pending = store.Load(server.ServerId, client.Endpoint, catalog.TestMode);
        StatusLabel.Text = pending is null
            ? UiText.L("Choose additional seats, then review the price.")
            : UiText.L("A purchase is saved for this server. Resume checkout or check its payment before starting another.");
    }
    /// <summary>
    /// Amounts are in cents: 1999 becomes 19.99, shown as "$19.99 USD" with US culture whatever the
    /// user's locale.
    /// </summary>
    private static string Money(long amount) => (amount / 100m).ToString("C", CultureInfo.GetCultureInfo("en-US")) + " USD";
    private void Preset_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (QuantityBox is not null && QuantityPresets.SelectedItem is int value) QuantityBox.Text = value.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Any edit discards the quote and proof, so Checkout cannot use a price for another quantity;
    /// a typed value that differs from the selected preset clears the selection.
    /// </summary>
    private void Quantity_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) { quote = null; proof = null; if (QuantityPresets?.SelectedItem is int preset && QuantityBox.Text != preset.ToString(CultureInfo.InvariantCulture)) QuantityPresets.SelectedIndex = -1; if (QuoteLabel is not null) { QuoteLabel.Text = ""; Update(); } }
    private async void Quote_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // If loading failed before a catalog arrived, this button retries loading instead of
        // quoting.
        if (catalog is null) { await LoadAsync(); return; }
        if (!int.TryParse(QuantityBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity) || quantity is < 1 || quantity > catalog.MaximumAdditionalSeats) throw new InvalidOperationException(UiText.L("Choose between 1 and 100 additional device seats."));
        // The quote is cleared before the calls, so a failure leaves Checkout disabled.
        quote = null; QuoteLabel.Text = ""; proof = await createProof(quantity, catalog.TestMode, "purchase", Guid.Empty);
        var result = await client.QuoteAsync(proof, closing.Token);
        // quote is assigned only after ValidateQuote returns, so a rejected response never enables
        // Checkout.
        SeatPurchaseClient.ValidateQuote(result, catalog, quantity); quote = result;
        QuoteLabel.Text = UiText.F($"Currently {quote.CurrentSeats} seats + {quote.AdditionalSeats} added = {quote.NewTotal} total. Price: {Money(quote.Amount)} before tax.");
        StatusLabel.Text = UiText.L("Review the quantity and price, then continue to secure checkout.");
    });
    private async void Checkout_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // A saved pending purchase blocks a second checkout; the handler returns silently when any
        // precondition is missing.
        if (catalog is null || quote is null || proof is null || pending is not null || store is null) return;
        var claims = CommerceProtocol.Verify(proof, "purchase", DateTimeOffset.UtcNow).Claims;
        // The request ID from the quote proof's claims is kept, so StartOrResume can ask
        // createProof for a proof of the same request.
        pending = new(server.ServerId, client.Endpoint.AbsoluteUri, catalog.TestMode, claims.RequestId, quote.AdditionalSeats, quote.Amount, quote.NewTotal, quote.CatalogVersion, null);
        // Saving before starting means a failed start still leaves a resumable record with Started
        // null.
        store.Save(pending); await StartOrResume();
    });
    private async Task StartOrResume()
    {
        if (pending is null || store is null) return;
        // Only an unstarted purchase contacts the service; once Started is saved, resuming just
        // reopens its checkout URL.
        if (pending.Started is null)
        {
            var checkoutProof = await createProof(pending.AdditionalSeats, pending.TestMode, "purchase", pending.RequestId);
            SeatPurchaseStarted started;
            try { started = await client.StartAsync(new(checkoutProof, pending.Amount, pending.ExpectedTotal, pending.CatalogVersion), closing.Token); }
            catch (SeatPurchaseProblem ex) when (ex.Code == "quote_changed") { store.Clear(); pending = null; quote = null; proof = null; throw; }
            SeatPurchaseClient.ValidateStarted(started, pending); pending = pending with { Started = started }; store.Save(pending);
        }
        // Opens in the default browser; a Win32Exception here is reported by Run.
        Process.Start(new ProcessStartInfo(SeatPurchaseClient.CheckoutUri(pending.Started.CheckoutUrl).AbsoluteUri) { UseShellExecute = true });
        StatusLabel.Text = UiText.L("Checkout opened. Return here after payment and choose Check purchase. You can close this window and resume later.");
    }
    private async void Resume_Click(object sender, RoutedEventArgs e) => await Run(StartOrResume);
    private async void Check_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (pending?.Started is not { } started) return;
        var status = await client.StatusAsync(started, closing.Token);
        // Pending keeps the saved purchase for a later check; revoked drops it so a fresh quote is
        // possible.
        if (status.Status == "pending") { StatusLabel.Text = UiText.L("Payment has not been verified yet. Complete checkout or try Check purchase again shortly."); return; }
        if (status.Status == "revoked") { store.Clear(); pending = null; quote = null; StatusLabel.Text = UiText.L("This checkout expired, was cancelled or needs support. You can request a fresh quote."); return; }
        // A paid status must match the pending test mode and carry a license of at most 32,768
        // characters before it is verified.
        if (status.Status != "paid" || status.TestMode != pending.TestMode || string.IsNullOrEmpty(status.LicenseJson) || status.LicenseJson.Length > 32_768) throw new InvalidOperationException(UiText.L("The purchase service returned an unexpected license response."));
        // The grant is checked against this server ID, the current time, the embedded key and
        // whether this server allows test licenses.
        var grant = CapacityLicense.Verify(status.LicenseJson, server.ServerId, DateTimeOffset.UtcNow, "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0SvwqvLHdVYJu5hFKVDefzX3QeWX\ngRr84Tz5YItLnXj2YE6PWHqly/ka8QnyuCk7Pp7bZnCZihIlOtnD/tbPAg==\n-----END PUBLIC KEY-----", server.TestLicensesAllowed);
        if (grant.TestMode != pending.TestMode) throw new InvalidOperationException(UiText.L("The purchase service returned an unexpected license response."));
        // The store is cleared only after importLicense finishes, so a failed import leaves the
        // purchase pending for another check.
        receivedLicense = status.LicenseJson; await importLicense(receivedLicense); store.Clear(); pending = null; quote = null;
        StatusLabel.Text = UiText.F($"Signed license activated: {grant.Seats} total device seats. No server restart was needed.");
    });
    private async void CancelPurchase_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (pending?.Started is not { } started) return;
        if (MessageBox.Show(this, UiText.L("Cancel this unpaid checkout so you can choose a different quantity? A completed payment cannot be cancelled here."), UiText.L("BellaVel device seats"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Local state is dropped only after CancelAsync succeeds.
        await client.CancelAsync(started, closing.Token); store.Clear(); pending = null; quote = null; StatusLabel.Text = UiText.L("The unpaid checkout was cancelled. Choose a quantity and review a fresh price.");
    });
    private void SaveLicense_Click(object sender, RoutedEventArgs e)
    { if (receivedLicense.Length == 0) return; var dialog = new SaveFileDialog { Title = UiText.L("Save received license"), Filter = "BellaVel license|*.gcommlicense", FileName = "BellaVel-capacity.gcommlicense" }; if (dialog.ShowDialog(this) == true) try { File.WriteAllText(dialog.FileName, receivedLicense); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusLabel.Text = UiText.L("The license could not be saved. ") + ex.Message; } }
    private async void Recover_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (catalog is null) { await LoadAsync(); return; }
        // Recovery uses quantity 0 and the "recover" purpose; the status text below does not
        // depend on anything RecoverAsync returns.
        var checkoutProof = await createProof(0, catalog.TestMode, "recover", Guid.Empty);
        await client.RecoverAsync(new(checkoutProof, RecoveryEmail.Text), closing.Token);
        StatusLabel.Text = UiText.L("If that address has an active purchase for this server, its license will be emailed to it. Import the received license file in Server Manager.");
    });
    private async Task Run(Func<Task> work)
    {
        // A second click while busy is dropped, not queued.
        if (busy) return; busy = true; Update();
        // Only the listed exception types become status text; others are not caught here, and
        // finally always clears busy and refreshes the buttons.
        try { await work(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or System.ComponentModel.Win32Exception)
        { StatusLabel.Text = UiText.L("The purchase operation could not be completed. ") + ex.Message; }
        finally { busy = false; Update(); }
    }
    private void Update()
    {
        // Guards calls made before InitializeComponent has created the buttons.
        if (QuoteButton is null) return;
        QuantityBox.IsEnabled = QuantityPresets.IsEnabled = !busy && pending is null;
        // Checkout needs a quote and no saved purchase.
        QuoteButton.IsEnabled = !busy && pending is null; CheckoutButton.IsEnabled = !busy && pending is null && quote is not null;
        // Resume needs any saved purchase; Check and Cancel need one that has Started.
        ResumeButton.IsEnabled = !busy && pending is not null; CheckButton.IsEnabled = CancelPurchaseButton.IsEnabled = !busy && pending?.Started is not null;
        RecoverButton.IsEnabled = !busy; SaveLicenseButton.IsEnabled = !busy && receivedLicense.Length > 0;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
