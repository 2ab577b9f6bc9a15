/*
 * Edits how remote clients reach the server. The constructor fills the form from the saved
 * snapshot, and every edit re-runs RefreshPreview, which parses the form through ReadEndpoint to
 * show the firewall rule, enable Apply and report errors. Apply and Remove hand the store write to
 * RemoteAccessFirewall as a callback, and they set Applied only on success.
 */
using System.Globalization;
using System.Windows;
using BellaVel.Core.Localization;
using BellaVel.ServerManager.Services;
namespace BellaVel.ServerManager;

public partial class RemoteAccessWindow : Window
{
    private readonly ServerConfigurationSnapshot _configuration;
    private readonly ServerConfigurationStore _store = new();
    public bool Applied { get; private set; }

    internal RemoteAccessWindow(ServerConfigurationSnapshot configuration)
    {
        _configuration = configuration; InitializeComponent();
        // With no saved endpoint the client port defaults to the listening port, so an untouched
        // form reads back as Port null.
        var endpoint = configuration.ClientEndpoint; AddressBox.Text = endpoint?.Host ?? ""; ClientPortBox.Text = (endpoint?.Port ?? configuration.Port).ToString(CultureInfo.InvariantCulture);
        // Restricted mode is also chosen when nothing was saved, and sources are shown only for a
        // restricted endpoint.
        SourcesBox.Text = endpoint is { Internet: false } ? endpoint.Sources : ""; RestrictedMode.IsChecked = endpoint?.Internet != true; InternetMode.IsChecked = endpoint?.Internet == true;
        ListeningNote.Text = UiText.F($"The server listens on TCP {configuration.Port}. Use a different client port only when your router maps it to this port."); RefreshPreview();
    }
    internal ClientEndpoint ReadEndpoint()
    {
        // NumberStyles.None after Trim rejects signs, spaces and separators, so "+80" and "1,000"
        // fail just like "0" or "70000".
        if (!int.TryParse(ClientPortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var clientPort) || clientPort is < 1 or > 65535) throw new InvalidOperationException(UiText.L("Enter a whole-number port between 1 and 65535."));
        var internet = InternetMode.IsChecked == true;
        // A port equal to the listening port is stored as null: with the server on 5000, entering
        // 5000 gives Port null and 6000 gives 6000. Brackets are stripped, so "[::1]" becomes
        // "::1".
        var endpoint = new ClientEndpoint { Host = AddressBox.Text.Trim().Trim('[', ']'), Port = clientPort == _configuration.Port ? null : clientPort, Internet = internet, Sources = internet ? "*" : RemoteAddressScope.Normalize(SourcesBox.Text) };
        endpoint.Validate(); return endpoint;
    }
    /// <summary>
    /// Changed fires while InitializeComponent is still building the form; ApplyRemoteButton is
    /// created last, so once it exists every control RefreshPreview touches does too.
    /// </summary>
    private void Changed(object sender, RoutedEventArgs e) { if (ApplyRemoteButton is not null) RefreshPreview(); }
    private void RefreshPreview()
    {
        SourcesBox.IsEnabled = InternetMode.IsChecked != true; var allowed = InternetMode.IsChecked == true ? UiText.L("Any remote address") : SourcesBox.Text.Trim(); RulePreview.Text = UiText.F($"Windows Firewall: TCP {_configuration.Port} · {allowed}");
        // Only InvalidOperationException becomes status text; Tag records whether the parsed
        // endpoint differs from the saved one by !=.
        try { var endpoint = ReadEndpoint(); ApplyRemoteButton.Tag = endpoint != _configuration.ClientEndpoint; ApplyRemoteButton.IsEnabled = true; SetupStatus.Text = ""; }
        catch (InvalidOperationException ex) { ApplyRemoteButton.Tag = _configuration.ClientEndpoint is not null || AddressBox.Text.Trim().Length > 0; ApplyRemoteButton.IsEnabled = false; SetupStatus.Text = ex.Message; }
    }
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var endpoint = ReadEndpoint();
            // The rule opens the listening port, not the client port, and the endpoint is saved
            // through the callback passed to Apply.
            RemoteAccessFirewall.Apply(_configuration.ExecutablePath, _configuration.Port, endpoint.Sources, () => _store.SaveClientEndpoint(_configuration, endpoint));
            Applied = true; Close();
        }
        catch (Exception ex) { SetupStatus.Text = ex.Message; }
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, UiText.L("Remove BellaVel's remote firewall rule and saved client address? Other firewall rules and router or cloud settings are kept."), UiText.L("Remove remote access setup"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try { RemoteAccessFirewall.Remove(_configuration.ExecutablePath, () => _store.SaveClientEndpoint(_configuration, null)); Applied = true; Close(); }
        catch (Exception ex) { SetupStatus.Text = ex.Message; }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
