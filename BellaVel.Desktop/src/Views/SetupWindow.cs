/*
 * Edits a ClientSettings object through the dialog and writes it back only when TrySaveSettings
 * passes every check, apart from automatic enrollment, which saves progress on its own as it goes.
 * The constructor copies the settings into the controls. There are two ways to enroll. A manual
 * invitation is loaded, then applied (checked against the trusted certificate pin and confirmed if
 * it replaces a registration), and is stored only on Save. Automatic enrollment runs
 * JoinServer_Click against the server and stores issued credentials at once. _invitation and
 * _replaceRegistration carry the applied invitation from ApplyInvitation into TrySaveSettings. Any
 * edit to the invitation text resets both.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using BellaVel.Core.Localization;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.Desktop.Services;
using BellaVel.Desktop.Settings;
using Microsoft.Win32;
using System.Windows.Controls;
using BellaVel.Transport.Security;
using BellaVel.Transport.Server;
namespace BellaVel.Desktop.Views;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Swatches are offered in this order. A stored colour is matched back to its swatch by exact
    /// value, so a value outside this list opens with the first swatch selected.
    /// </summary>
    static readonly uint[] Palette =
    [
        0x6495ED, 0x4CC38A, 0xE0A83E, 0xD45D5D,
        0x8A7FD4, 0x3EC7C7, 0xD47FB4, 0x8FB93E,
        0xC98A4B, 0x9AA4B2
    ];

    /// <summary>
    /// The caller's settings object, changed in place. Enrollment writes to it before Save, and
    /// TrySaveSettings writes to it on success.
    /// </summary>
    private readonly ClientSettings _settings;
    /// <summary>
    /// Null when Windows startup cannot be changed from here. The check box is then disabled and
    /// never written.
    /// </summary>
    private readonly IWindowsStartupRegistration? _startup;
    /// <summary>
    /// The startup state last read or successfully written. TrySaveSettings compares the check box
    /// with it, so an unchanged box does not touch Windows startup.
    /// </summary>
    private bool _startupWasEnabled;
    /// <summary>
    /// Set only by a confirmed ApplyInvitation. Any edit or reload of the invitation text sets it
    /// back to null. While it is non-null, the manual passphrase panel is shown even for
    /// server-managed clients.
    /// </summary>
    private ClientInvitation? _invitation;
    /// <summary>
    /// Whether Save should replace the existing registration with _invitation. It is passed
    /// straight to ApplyInvitation on the settings.
    /// </summary>
    private bool _replaceRegistration;
    /// <summary>
    /// Re-entrancy guard for mirroring between PassBox and VisiblePassBox. Each handler sets it
    /// before writing the other box, so that write does not echo back. The Closed handler leaves it
    /// set so clearing the boxes does not copy anything.
    /// </summary>
    private bool _syncPassphrase;
    /// <summary>
    /// Set when automatic enrollment finished during this dialog, so Save reports EnrollmentChanged
    /// even without an invitation. OfferRejoin sets it back to false.
    /// </summary>
    private bool _automaticChanged;
    // Cancelled when this dialog closes, so an automatic enrollment that is still
    // waiting on the network stops quietly instead of failing after the user moved on.
    private readonly CancellationTokenSource _enrollmentStop = new();
    // True when the registration changed during this dialog. The caller should then
    // reconnect, rather than only renaming the running session.
    public bool EnrollmentChanged { get; private set; }

    // Last-chance confirmation before this dialog replaces a registration that
    // already holds one. Injected so the wiring is testable without a modal prompt
    // and so an unattended caller can default to cancel.
    internal Func<string, bool>? ConfirmReplacement { get; set; }
    /// <summary>
    /// True only after ApplyInvitation accepted an invitation that needs a confirmed replacement of
    /// the stored registration.
    /// </summary>
    internal bool ReplacesRegistration => _replaceRegistration;

    /// <summary>
    /// <paramref name="connected"/> says whether this device finished enrolling. Connection
    /// settings then start collapsed: someone who is already registered did not come here
    /// to re-point the client at a server.
    /// </summary>
    public SetupWindow(ClientSettings settings, bool connected = false) : this(settings, WindowsStartupRegistration.ForSettings(settings), connected) {
    }

    /// <summary>
    /// Startup registration is injected here so tests can pass their own or null. Every control is
    /// filled after InitializeComponent because the named controls do not exist before it.
    /// </summary>
    internal SetupWindow(ClientSettings settings, IWindowsStartupRegistration? startup, bool connected = false)
    {
        _settings = settings;
        _startup = startup;
        InitializeComponent();
        // Open pre-filled with whatever the settings file already holds, even when that
        // came from an invitation. Opening this from "Manual registration…" therefore
        // shows the invitation that produced this connection, and the admin can read or
        // copy it again without digging the file out of the settings folder. Closed on
        // first run and when already registered, where there is nothing to act on.
        // Opening it only loads the embedded address and token; nothing is applied until Apply.
        ManualInvitationExpander.IsExpanded = settings.EnrollmentToken.Length > 0;
        // Connection settings open when the device is not connected, not fully enrolled, or
        // already has a saved invitation to show. Only a connected, enrolled client without a
        // token opens with them collapsed.
        ServerAddressExpander.IsExpanded = !connected || !settings.DeviceEnrollmentComplete
            || ManualInvitationExpander.IsExpanded;
        try
        {
            // Reading IsEnabled may touch the registry. On a read failure the box shows unchecked
            // and disabled, and _startupWasEnabled keeps its default of false.
            StartWithWindowsBox.IsChecked = _startupWasEnabled = startup?.IsEnabled == true;
            StartWithWindowsBox.IsEnabled = startup != null;
            if (startup == null) StartWithWindowsBox.ToolTip = UiText.L("Open BellaVel normally to change Windows startup.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            StartWithWindowsBox.IsChecked = false;
            StartWithWindowsBox.IsEnabled = false;
            StartWithWindowsBox.ToolTip = UiText.L("Windows startup could not be read. Manage it in Windows Startup apps.");
        }
        // Cancelling the token ends a pending network wait in JoinServer_Click quietly, and then
        // the passphrase and join code are wiped from the controls.
        Closed += (_, _) =>
        {
            _enrollmentStop.Cancel();
            _syncPassphrase = true;
            VisiblePassBox.Clear();
            PassBox.Clear();
            JoinCodeBox.Clear();
        };
        // Picks one of four notes: no server yet; enrolled; pending with a saved invitation token;
        // or pending without a token. In the last case the user has to join or check the request
        // again.
        EnrollmentNote.Text = settings.EnrollmentServerId == Guid.Empty
            ? UiText.L("Enter your name and server address to join, or use a manual invitation from your administrator.")
            : UiText.F($"Server: {settings.EnrollmentServerId}. ") + (settings.DeviceEnrollmentComplete
                ? UiText.L("This PC is enrolled; reconnects reuse its seat.")
                : settings.EnrollmentToken.Length > 0
                    ? UiText.L("Enrollment is pending. The saved invitation will be used on connection.")
                    : UiText.L("Join or check your enrollment request."));
        // Editing the address or token invalidates an invitation that was loaded but not yet
        // applied. Otherwise Save could quietly keep connecting to the machine it came from.
        InvitationBox.TextChanged += (_, _) =>
        {
            _invitation = null;
            _replaceRegistration = false;
        };
        NameBox.Text = settings.DisplayName;
        HostBox.Text = settings.Host;
        PortBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
        // A negative stored retention is shown as 0, which means keep for good, so it passes
        // TryReadDays on Save.
        SentDaysBox.Text = Math.Max(0, settings.SentFileRetentionDays).ToString(CultureInfo.InvariantCulture);
        ReceivedDaysBox.Text = Math.Max(0, settings.ReceivedFileRetentionDays).ToString(CultureInfo.InvariantCulture);
        // Server-managed credentials are never put into the box. Save then keeps the stored
        // passphrase instead of reading this control.
        PassBox.Password = settings.ServerManagedCredentials ? "" : settings.Passphrase;
        ShowCredentialMode();
        EnterBox.IsChecked = settings.SendOnEnter;
        DirectBox.IsChecked = settings.EnableDirectLinks;
        ConnectionDetailBox.IsChecked = settings.ShowConnectionDetails;
        SpellingBox.IsChecked = settings.CheckSpelling;
        FileRootBox.Text = settings.FileRoot;
        FileRootBox.TextChanged += (_, _) => ShowFileRootHint();
        ShowFileRootHint();
        TopmostBox.IsChecked = settings.AlwaysOnTop;
        AlertsBox.IsChecked = settings.ShowDesktopAlerts;
        SoundBox.IsChecked = settings.PlaySoundOnMessage;
        ConnectSoundBox.IsChecked = settings.PlaySoundOnNewConnection;
        RestoreBox.IsChecked = settings.RestoreOnMessage;
        ExitOnCloseBox.IsChecked = settings.ExitOnClose;

        ColorList.ItemsSource = Palette.Select(c => new Swatch(c)).ToList();
        // IndexOf returns -1 for a colour not in Palette. Max turns that into index 0, the first
        // swatch.
        ColorList.SelectedIndex = Math.Max(0, Array.IndexOf(Palette, settings.Color));

        var fonts = Fonts.SystemFontFamilies.OrderBy(f => f.Source, StringComparer.CurrentCultureIgnoreCase).ToList();
        FontBox.ItemsSource = fonts;
        // No match leaves the font unselected. Save then keeps the stored font family.
        FontBox.SelectedItem = fonts.FirstOrDefault(f => string.Equals(f.Source, settings.FontFamily, StringComparison.OrdinalIgnoreCase));
        // Range(9, 12) yields the twelve sizes 9 through 20.
        SizeBox.ItemsSource = Enumerable.Range(9, 12).ToList();
        // The cast drops any fraction, so 11.5 selects 11. A size outside 9 to 20 has no entry,
        // and Save then leaves the stored size alone.
        SizeBox.SelectedItem = (int)settings.FontSize;
    }

    /// <summary>
    /// Copies the hidden password into the visible box only while "Show passphrase" is checked.
    /// Otherwise the visible box stays empty.
    /// </summary>
    private void Passphrase_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncPassphrase || ShowPassphraseBox?.IsChecked != true) return;
        _syncPassphrase = true;
        try { VisiblePassBox.Text = PassBox.Password; }
        finally { _syncPassphrase = false; }
    }

    /// <summary>
    /// Every edit in the visible box is pushed into PassBox. PassBox stays the value Save reads,
    /// whichever box is on screen.
    /// </summary>
    private void VisiblePassphrase_Changed(object sender, TextChangedEventArgs e)
    {
        if (_syncPassphrase) return;
        _syncPassphrase = true;
        try { PassBox.Password = VisiblePassBox.Text; }
        finally { _syncPassphrase = false; }
    }

    /// <summary>
    /// Swaps which box is visible. Hiding clears VisiblePassBox so plain text does not linger in a
    /// collapsed control. The guard keeps that clear from emptying PassBox.
    /// </summary>
    private void ShowPassphrase_Changed(object sender, RoutedEventArgs e)
    {
        // Server-managed clients receive credentials from a new invitation, not from this
        // control. A one-click reveal would silently make an empty visible field authoritative.
        if (_settings.ServerManagedCredentials && _invitation == null) { VisiblePassBox.Clear(); return; }
        _syncPassphrase = true;
        try
        {
            var show = ShowPassphraseBox.IsChecked == true;
            VisiblePassBox.Text = show ? PassBox.Password : "";
            VisiblePassBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            PassBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { _syncPassphrase = false; }
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // An empty folder field starts the browser in the settings folder, the same fallback the
        // hint shows.
        var dialog = new OpenFolderDialog
        {
            Title = UiText.L("Where should sent and received files be kept?"),
            InitialDirectory = FolderFor(FileRootBox.Text.Trim())
        };
        if (dialog.ShowDialog(this) == true)
            FileRootBox.Text = dialog.FolderName;
    }

    // The one place a user could not see before: which folders are actually in use.
    private void ShowFileRootHint()
    {
        var root = FolderFor(FileRootBox.Text.Trim());
        // Adds the default marker only when the field is blank. Then root is the settings folder,
        // and FolderFor returns it.
        var notTheDefault = FileRootBox.Text.Trim().Length == 0 ? UiText.L(" (the default)") : string.Empty;
        FileRootHint.Text = UiText.F($"Sent and received files and kept pictures go under {root}{notTheDefault}. Settings and chat history stay in {_settings.SettingsFolder}.");
    }

    /// <summary>
    /// Blank or whitespace means the settings folder, for both the browser and the hint.
    /// </summary>
    private string FolderFor(string root) => string.IsNullOrWhiteSpace(root) ? _settings.SettingsFolder : root;

    // Verify with the same paths the settings will derive after saving. Existence alone is
    // not enough: a read-only folder makes every image request try to save until shutdown.
    private bool CanUseFolder(string root, out string why)
    {
        why = string.Empty;
        try
        {
            // A throwaway ClientSettings with the chosen root and the real settings folder gives
            // the same SentDirectory and ReceivedDirectory that saving would use. Both folders are
            // created here and stay created.
            var folders = new ClientSettings { FileRoot = root, SettingsFolder = _settings.SettingsFolder };
            Directory.CreateDirectory(folders.SentDirectory);
            Directory.CreateDirectory(folders.ReceivedDirectory);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types are turned into a message. Any other exception
            // propagates out of the save.
            why = UiText.F($"Files cannot be stored there: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The dialog closes with true only when every check passed and startup, if changed, was
    /// applied.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) { if (TrySaveSettings()) DialogResult = true; }

    /// <summary>
    /// Checks run first and write nothing. The first failure shows its message and returns false.
    /// Once they pass, all fields are written and saved in one go. Windows startup is changed last.
    /// </summary>
    internal bool TrySaveSettings()
    {
        // The join button is disabled only while JoinServer_Click is running, so a save cannot
        // race it.
        if (!JoinServerButton.IsEnabled) return false; // Automatic enrollment owns the fields while it runs.
        if (InvitationBox.Text.Trim().Length > 0 && _invitation == null) { Fail("Apply the invitation before saving, or remove the text to keep the existing connection."); return false; }
        // Saving needs an enrollment: either an applied invitation, or a known server that is
        // enrolled or still holds a pending invitation token. A server id with neither state is
        // refused.
        if (_invitation == null && (_settings.EnrollmentServerId == Guid.Empty
            || (!_settings.DeviceEnrollmentComplete && _settings.EnrollmentToken.Length == 0)))
        {
            Fail(UiText.L("Join a BellaVel server or apply a manual invitation before saving this client setup."));
            return false;
        }
        var name = NameBox.Text.Trim();
        var host = HostBox.Text.Trim();
        if (name.Length is 0 or > Limits.MaxDisplayNameLength) { Fail("Your name must be between 1 and 48 characters."); return false; }
        if (host.Length == 0) { Fail("Enter the address of the machine running the BellaVel service."); return false; }
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535) { Fail("Port must be a number between 1 and 65535."); return false; }
        // A server-managed client with no new invitation keeps its issued passphrase. The hidden
        // PassBox is empty in that mode and is not used.
        var storedCredentials = _settings.ServerManagedCredentials && _invitation == null;
        var passphrase = storedCredentials ? _settings.Passphrase : PassBox.Password;
        // The length is measured after trimming, so "   abc   " fails even though it has nine
        // characters.
        if (passphrase.Trim().Length < 8) { Fail("The shared passphrase must be at least 8 characters."); return false; }
        if (!TryReadDays(SentDaysBox, out var sentDays) || !TryReadDays(ReceivedDaysBox, out var receivedDays))
        { Fail("Days to keep files must be a whole number from 0 to 3650. 0 keeps them for good."); return false; }
        var root = FileRootBox.Text.Trim();
        if (!CanUseFolder(root, out var whyFolder)) { Fail(whyFolder); return false; }

        // Applied before the field writes, so the Host and Port written next come from the boxes.
        // ApplyInvitation filled those boxes from the invitation, but the user may have changed
        // them since.
        if (_invitation != null) _settings.ApplyInvitation(_invitation, _replaceRegistration);
        EnrollmentChanged = _invitation != null || _automaticChanged;
        _settings.DisplayName = name;
        _settings.Host = host;
        _settings.Port = port;
        if (!storedCredentials) _settings.Passphrase = PassBox.Password;
        _settings.SendOnEnter = EnterBox.IsChecked == true;
        _settings.EnableDirectLinks = DirectBox.IsChecked == true;
        _settings.ShowConnectionDetails = ConnectionDetailBox.IsChecked == true;
        _settings.CheckSpelling = SpellingBox.IsChecked == true;
        _settings.FileRoot = root;
        _settings.SentFileRetentionDays = sentDays;
        _settings.ReceivedFileRetentionDays = receivedDays;
        _settings.AlwaysOnTop = TopmostBox.IsChecked == true;
        _settings.ShowDesktopAlerts = AlertsBox.IsChecked == true;
        _settings.PlaySoundOnMessage = SoundBox.IsChecked == true;
        _settings.PlaySoundOnNewConnection = ConnectSoundBox.IsChecked == true;
        _settings.RestoreOnMessage = RestoreBox.IsChecked == true;
        _settings.ExitOnClose = ExitOnCloseBox.IsChecked == true;
        // Colour, font and size are written only when an item is selected. Otherwise the stored
        // values are kept.
        if (ColorList.SelectedItem is Swatch swatch) _settings.Color = swatch.Value;
        if (FontBox.SelectedItem is FontFamily font) _settings.FontFamily = font.Source;
        if (SizeBox.SelectedItem is int size) _settings.FontSize = size;
        // Settings are saved before the startup change. If that change then fails, the method
        // returns false with the settings already written, so the dialog stays open for another
        // try.
        _settings.Save();
        if (_startup != null && StartWithWindowsBox.IsEnabled && (StartWithWindowsBox.IsChecked == true) != _startupWasEnabled)
        {
            try
            {
                _startup.SetEnabled(StartWithWindowsBox.IsChecked == true);
                // Updated only after SetEnabled succeeds, so a failed change is tried again on the
                // next save.
                _startupWasEnabled = StartWithWindowsBox.IsChecked == true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Fail(UiText.L("Your settings were saved, but Windows startup could not be changed. Try again or manage it in Windows Startup apps.") + "\n" + ex.Message);
                return false;
            }
        }
        return true;
    }

    // Blank means keep forever; a whole number means that many days. Nothing else passes.
    static bool TryReadDays(TextBox box, out int days)
    {
        // Trimmed first because NumberStyles.None allows no surrounding whitespace, sign or
        // separators. "30" passes, while "-5", "+5", "1,000" and "3651" fail.
        var text = box.Text.Trim();
        if (text.Length == 0) { days = 0; return true; }
        return int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out days)
            && days <= ClientSettings.MaxRetentionDays;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Fail(string message) => ErrorText.Text = message;

    private void ApplyInvitation_Click(object sender, RoutedEventArgs e) => ApplyInvitation();

    private void ApplyInvitation()
    {
        try
        {
            // Nothing is stored until every check passes. An exception or a declined prompt leaves
            // _invitation, the fields and the note unchanged.
            var invitation = ClientInvitation.Parse(InvitationBox.Text);
            var pins = new FileCertificatePinStore(_settings.PinFilePath);
            var endpoint = $"{invitation.Host}:{invitation.Port}";
            // The pin is looked up by "host:port" from the invitation. A different certificate
            // already trusted at that endpoint rejects the invitation before any prompt.
            var existing = pins.GetPin(endpoint);
            if (existing != null && !CertificateFingerprint.Matches(existing, invitation.Fingerprint))
                throw new EnrollmentException(UiText.L("This invitation differs from the certificate already trusted at this address. Verify the change with your administrator; saved trust has not been replaced."));
            var samePending = MatchesPendingInvitation(_settings, invitation);
            var sameInvitation = _invitation != null && SameInvitation(_invitation, invitation);
            // Replacement applies when the client already belongs to a server, unless this
            // invitation only confirms its own pending request (same server, token and
            // fingerprint, not yet enrolled).
            var replacing = _settings.EnrollmentServerId != Guid.Empty && !samePending;
            // Re-applying the invitation that was already applied and confirmed does not ask
            // again. Any text edit clears _invitation, so that case only comes from a second Apply
            // click.
            if (replacing && !sameInvitation)
            {
                var prompt = UiText.L("Replace this PC's saved device registration with this invitation?\n\nA fresh device identity will be created when you click Save. The old server seat is not released automatically; ask its administrator to release it if it is still registered. The new invitation needs an available seat. Your messages and files are kept.");
                // An injected ConfirmReplacement decides first. Without it, a Yes/No box
                // defaulting to No asks, so only an explicit Yes replaces.
                var confirmed = ConfirmReplacement?.Invoke(prompt)
                    ?? MessageBox.Show(this, prompt, UiText.L("Replace device registration?"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
                if (!confirmed) return;
            }
            _invitation = invitation;
            _replaceRegistration = replacing;
            // Runs after _invitation is set, so a server-managed client now shows the manual
            // passphrase panel. The invitation carries no passphrase.
            ShowCredentialMode();
            HostBox.Text = invitation.Host;
            PortBox.Text = invitation.Port.ToString(CultureInfo.InvariantCulture);
            EnrollmentNote.Text = UiText.F($"Server {invitation.ServerId}; invitation expires {invitation.ExpiresUtc.ToLocalTime():g}. Enter the shared passphrase separately. Saving enrollment settings restarts this client.");
            ErrorText.Text = "";
        }
        catch (Exception ex) when (ex is EnrollmentException or IOException or UnauthorizedAccessException)
        {
            Fail(ex.Message);
        }
    }

    private void PasteInvitation_Click(object sender, RoutedEventArgs e)
    {
        // The platform clipboard throws ExternalException while another program holds it open.
        try { LoadInvitationText(Clipboard.GetText()); }
        catch (System.Runtime.InteropServices.ExternalException) { Fail("The clipboard is busy. Try again."); }
    }

    private void OpenInvitation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = UiText.L("Open BellaVel invitation"), Filter = "Invitation|*.json;*.txt|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The size is checked before reading, so only files up to 16 KiB are loaded.
            if (new FileInfo(dialog.FileName).Length > 16 * 1024) throw new EnrollmentException(UiText.L("The invitation file is too large."));
            LoadInvitationText(File.ReadAllText(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EnrollmentException) { Fail(ex.Message); }
    }

    internal void LoadInvitationText(string text)
    {
        // Cleared here because loading alone must never let Save use a previous invitation. Apply
        // has to run again on the new text.
        _invitation = null;
        _replaceRegistration = false;
        InvitationBox.Text = text;
        // Load alone does not change what Save will use.
        ServerAddressExpander.IsExpanded = true; ManualInvitationExpander.IsExpanded = true; ErrorText.Text = "";
        EnrollmentNote.Text = UiText.L("Invitation loaded. Click Apply invitation to review it before saving.");
    }

    private void ShowCredentialMode()
    {
        // Managed mode means server-issued credentials and no applied invitation. Only then are
        // the passphrase controls hidden.
        var managed = _settings.ServerManagedCredentials && _invitation == null;
        ManualPassphrasePanel.Visibility = managed ? Visibility.Collapsed : Visibility.Visible;
        ManagedCredentialsNote.Visibility = managed ? Visibility.Visible : Visibility.Collapsed;
        if (managed)
        {
            // Unchecking raises ShowPassphrase_Changed, which clears and hides the visible box.
            // The explicit clears then remove any leftover passphrase from both controls.
            ShowPassphraseBox.IsChecked = false;
            PassBox.Clear(); VisiblePassBox.Clear();
        }
    }

    private async void JoinServer_Click(object sender, RoutedEventArgs e)
    {
        // A second click while enrollment is still waiting on the network would run it
        // twice over the same key and token.
        if (!JoinServerButton.IsEnabled) return;
        JoinServerButton.IsEnabled = false;
        SaveSetupButton.IsEnabled = false;
        // Every input that enrollment reads or writes is locked until the finally block, as are
        // Save and the manual invitation.
        HostBox.IsEnabled = PortBox.IsEnabled = NameBox.IsEnabled = JoinCodeBox.IsEnabled
            = ManualInvitationExpander.IsEnabled = false;
        try
        {
            if (InvitationBox.Text.Trim().Length > 0) throw new EnrollmentException(UiText.L("Clear the manual invitation before using automatic enrollment."));
            var host = HostBox.Text.Trim();
            if (!int.TryParse(PortBox.Text, out var port)) throw new EnrollmentException(UiText.L("Enter a valid server port."));
            var name = NameBox.Text.Trim();
            if (name.Length is < 1 or > Limits.MaxDisplayNameLength) throw new EnrollmentException(UiText.L("Enter your name (up to 48 characters)."));
            // The client is given the pin store and the fingerprint saved from an earlier
            // enrollment, to check the server's certificate.
            using var client = new AutomaticEnrollmentClient(host, port,
                new FileCertificatePinStore(_settings.PinFilePath), _settings.EnrollmentFingerprint);
            var challenge = await client.GetChallengeAsync(_enrollmentStop.Token);
            // A client already tied to one server cannot auto-enroll with another. Only an applied
            // manual invitation may replace it.
            if (_settings.EnrollmentServerId != Guid.Empty && _settings.EnrollmentServerId != challenge.ServerId)
            {
                throw new EnrollmentException(UiText.L("This client is registered to a different server. Use a manual invitation to explicitly replace its registration."));
            }
            // An approval-only server opens the manual invitation section.
            if (challenge.Mode == EnrollmentMode.ManagerApproval) ManualInvitationExpander.IsExpanded = true;
            // Create the server-specific device identity at first use, without prompting again.
            var deviceKey = WindowsDeviceKey.Load(_settings.SettingsFolder, challenge.ServerId, _settings.ClientId,
                allowCreation: !_settings.DeviceEnrollmentComplete);
            // Host, port and name are saved before the enroll request. They stay written even if
            // that request fails or the dialog is later cancelled.
            _settings.Host = host;
            _settings.Port = port;
            _settings.DisplayName = NameBox.Text.Trim();
            _settings.Save();
            var result = await client.EnrollAsync(challenge, _settings.ClientId, deviceKey.PublicKey, deviceKey.Sign,
                _settings.DisplayName, ClientKind.Desktop, JoinCodeBox.Password, _enrollmentStop.Token);
            EnrollmentNote.Text = UiText.L(result.Message);
            ErrorText.Text = "";
            _settings.EnrollmentServerId = challenge.ServerId;
            _settings.EnrollmentFingerprint = challenge.Fingerprint;
            // A pending request keeps its server id and fingerprint on disk. The relabelled button
            // sends the next click to check the same request.
            if (result.State == "pending") _settings.Save();
            if (result.State == "pending") JoinServerButton.Content = UiText.L("Check enrollment request");
            // Enrolled credentials are saved here, not in TrySaveSettings, so they stay in place
            // whether or not the dialog is saved. The manual passphrase panel then hides.
            if (result.State == "enrolled")
            {
                // Move onto the issued credentials now; reconnects anywhere reuse the
                // same seat, and nothing leaks if this dialog is never saved.
                _settings.Passphrase = result.Passphrase;
                _settings.ServerManagedCredentials = true;
                _settings.DeviceEnrollmentComplete = true;
                _settings.EnrollmentToken = "";
                _settings.Save();
                _automaticChanged = true;
                EnrollmentChanged = true;
                JoinCodeBox.Clear();
                ShowCredentialMode();
                EnrollmentNote.Text = UiText.L("This device is enrolled. Click Save to connect; reconnects reuse its seat.");
            }
        }
        catch (EnrollmentException ex) when (ex.DeviceReleased && !_enrollmentStop.IsCancellationRequested)
        { OfferRejoin(ex.Message); }
        catch (OperationCanceledException)
        {
            // When the window closed while the network call was still waiting there is
            // nothing to tell the user: the dialog is gone.
            if (!_enrollmentStop.IsCancellationRequested) Fail(UiText.L("Enrollment timed out. Try again; the same device identity will be reused."));
        }
        catch (Exception ex) when (ex is EnrollmentException or IOException or UnauthorizedAccessException)
        { Fail(UiText.L(ex.Message)); }
        finally
        {
            // Runs on every outcome, including cancellation, so the controls are never left
            // locked.
            JoinServerButton.IsEnabled = true;
            SaveSetupButton.IsEnabled = true;
            HostBox.IsEnabled = PortBox.IsEnabled = NameBox.IsEnabled = JoinCodeBox.IsEnabled
                = ManualInvitationExpander.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks with No as the default. Declining shows the release message and changes nothing.
    /// Accepting resets the stored registration and returns the dialog to its first-join state.
    /// </summary>
    private void OfferRejoin(string releasedMessage)
    {
        var prompt = UiText.L("This device activation was released. Contact your BellaVel server administrator for help. Do you want to prepare this device to join again?");
        if (MessageBox.Show(this, prompt, UiText.L("Prepare to rejoin?"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            Fail(UiText.L(releasedMessage));
            return;
        }
        // Give automatic enrollment a fresh attempt against this server.
        // The server still owns entitlement; nothing grants or implicitly recovers a seat.
        try { _settings.ResetReleasedRegistration(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(UiText.L(ex.Message));
            return;
        }
        // After the reset nothing from this session counts as an enrollment change, so Save will
        // not ask the caller to reconnect for it.
        _automaticChanged = false;
        EnrollmentChanged = false;
        ShowPassphraseBox.IsChecked = false;
        PassBox.Clear(); VisiblePassBox.Clear(); JoinCodeBox.Clear();
        ShowCredentialMode();
        JoinServerButton.Content = UiText.L("Join a BellaVel server…");
        ServerAddressExpander.IsExpanded = true;
        ErrorText.Text = "";
        EnrollmentNote.Text = UiText.L("This device is ready to rejoin. Click Join a BellaVel server to try again, or use a new invitation from your administrator.");
    }

    /// <summary>
    /// Decides whether an invitation only confirms a registration this client already holds awaiting
    /// approval. The registration is bound to one specific server (its id), one specific invitation
    /// (its token), and one specific certificate identity (its fingerprint). A
    /// different server, token, or certificate is a different registration, so it must
    /// replace the stored one rather than be treated as the same pending request.
    /// </summary>
    internal static bool MatchesPendingInvitation(ClientSettings settings, ClientInvitation invitation)
        => !settings.DeviceEnrollmentComplete
            && settings.EnrollmentServerId == invitation.ServerId
            && settings.EnrollmentToken.Equals(invitation.Token, StringComparison.Ordinal)
            && CertificateFingerprint.Matches(settings.EnrollmentFingerprint, invitation.Fingerprint);

    /// <summary>
    /// Compares the same three identities as MatchesPendingInvitation, but between two invitations
    /// and without the enrollment-complete check.
    /// </summary>
    private static bool SameInvitation(ClientInvitation first, ClientInvitation second)
        => first.ServerId == second.ServerId && first.Token.Equals(second.Token, StringComparison.Ordinal)
            && CertificateFingerprint.Matches(first.Fingerprint, second.Fingerprint);

    public sealed class Swatch
    {
        /// <summary>
        /// Shifts out red (bits 16 to 23), green (8 to 15) and blue (0 to 7). The byte casts drop
        /// the higher bits, so 0x112233 gives red 0x11, green 0x22 and blue 0x33.
        /// </summary>
        public Swatch(uint value) { Value = value; Brush = new SolidColorBrush(Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value)); }
        public uint Value { get; }
        public Brush Brush { get; }
    }
}
