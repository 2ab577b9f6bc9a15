/*
 * Runs a desktop console that manages one local chat server: on load it reads the Windows service,
 * picks a server executable, loads its saved settings into the shared ManagerState bound as
 * DataContext, then asks the running server for channels, devices, invitations and enrollment
 * requests. Almost every button handler goes through RunAsync, which sets Busy so only one
 * operation runs at a time and turns any exception into a status line and a warning box. Every
 * server-side change is a ManagementRequest sent by RefreshDevicesAsync, which then rebuilds all
 * lists from the status the server returns. A background timer re-reads service, firewall and
 * certificate state after three quiet minutes, and an activity counter discards results that a
 * user action has overtaken. Password boxes are mirrored into plain text boxes, and sync flags
 * stop their change events from bouncing back and forth.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BellaVel.Core.Licensing;
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using BellaVel.Core.Enrollment;
using BellaVel.ServerManager.Services;
using BellaVel.Updates;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace BellaVel.ServerManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound as DataContext, so what the handlers write here is what the XAML shows; it is also the
    /// only place drafts, dirty flags and the Busy guard live.
    /// </summary>
    private readonly ManagerState _state;
    /// <summary>
    /// Ticks arrive on this window's dispatcher at Background priority, so the refresh runs on the
    /// UI thread. NoteActivity restarts the timer on every input, so a tick means three minutes
    /// passed with no input.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _idleStatusTimer;
    /// <summary>
    /// Grows by one on every input and on both ends of each RunAsync operation. A background
    /// refresh records it at start and drops its results if it has changed.
    /// </summary>
    private long _activityVersion;
    /// <summary>
    /// A tick can fire while the previous refresh is still awaiting the server; this flag makes the
    /// second tick return at once.
    /// </summary>
    private bool _idleStatusRefreshRunning;
    /// <summary>
    /// Set in Closed. It keeps the Loaded handler from starting the timer after the window has gone
    /// and makes CanRefreshIdleStatus false.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// When null, theme changes are still applied but not stored.
    /// </summary>
    private readonly ManagerPreferences? _preferences;
    /// <summary>
    /// True while code itself writes to the passphrase controls, so their change handlers return
    /// early instead of copying the value back.
    /// </summary>
    private bool _syncPassphrase;
    /// <summary>
    /// Same role as _syncPassphrase, for the join-code PasswordBox and its visible TextBox.
    /// </summary>
    private bool _syncJoinCode;

    /// <summary>
    /// Receives the names of the channels about to be granted. False cancels invitation creation
    /// before any request is sent.
    /// </summary>
    internal Func<IReadOnlyList<string>, bool> ConfirmInvitation { get; set; }

    /// <summary>
    /// Starts with fresh state, every section expanded, the dark theme and no saved preferences.
    /// </summary>
    public MainWindow(string? serverPath = null) : this(new ManagerState(), serverPath, true, false) { }

    internal MainWindow(ManagerState state, string? serverPath = null, bool firstLaunch = true, bool lightTheme = false, ManagerPreferences? preferences = null)
    {
        _state = state;
        _preferences = preferences;
        InitializeComponent();
        // All four expanders follow firstLaunch, so a later launch collapses even the settings
        // section that the XAML opens by default.
        ServerSettingsSection.IsExpanded = ConnectClientsSection.IsExpanded = ConnectionDiagnosticsSection.IsExpanded = EnrollmentSection.IsExpanded = firstLaunch;
        LightThemeToggle.IsChecked = lightTheme;
        // Created here but started only after the initial load, so a tick cannot race the first
        // configuration load.
        _idleStatusTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMinutes(3) };
        _idleStatusTimer.Tick += async (_, _) => await RefreshIdleStatusAsync();
        // Preview events tunnel from the window, so a key, click or wheel over any control counts
        // as activity.
        PreviewKeyDown += (_, _) => NoteActivity();
        PreviewMouseDown += (_, _) => NoteActivity();
        PreviewMouseWheel += (_, _) => NoteActivity();
        // ShowDialog returns a nullable bool, and only an explicit true confirms; closing the
        // dialog any other way cancels.
        ConfirmInvitation = names =>
            new InvitationConfirmationWindow(names) { Owner = this }.ShowDialog() == true;
        DataContext = _state;
        Loaded += async (_, _) =>
        {
            await RunAsync(async () =>
            {
                // The service query runs on the thread pool so the window stays responsive during
                // start-up.
                _state.Service = await Task.Run(ReadServiceStatus);
                // An explicit path wins, then the installed service's executable, then the first
                // bundled copy found next to this program.
                var path = serverPath
                    ?? (_state.Service.Installed ? _state.Service.ExecutablePath : FindBundledServer());
                if (path is not null)
                    await LoadServerAsync(path);
                else
                    _state.StatusMessage = UiText.L("Choose a published server to configure this PC.");
                // Runs only when the load above did not throw, because an exception leaves the
                // lambda for RunAsync's handler.
                FirstRunHelp.TryOpenWhenPublished();
            });
            // Starts even when loading failed, because RunAsync absorbs the error; the _closed
            // check covers a window closed while the load was awaited.
            if (!_closed) _idleStatusTimer.Start();
        };
        Closing += (_, e) =>
        {
            // Closing is refused while an operation is running; the user has to wait for Busy to
            // clear.
            if (_state.Busy)
            {
                e.Cancel = true;
                return;
            }

            // Unsaved settings or enrollment edits cause a Yes/No prompt, and No keeps the window
            // open.
            if (!DiscardChanges())
                e.Cancel = true;
        };
        Closed += (_, _) => { _closed = true; _idleStatusTimer.Stop(); };
    }

    /// <summary>
    /// Service status, firewall rule lookup and the management call are replaceable delegates; the
    /// defaults go to the real system.
    /// </summary>
    internal Func<ServerServiceState> ReadServiceStatus { get; set; } = WindowsServiceManager.Read;
    internal Func<string, FirewallRuleState> ReadFirewallRule { get; set; } = FirewallRules.Read;
    /// <summary>
    /// Every management request passes the executable path, the data folder and the certificate
    /// fingerprint the window expects the server to present.
    /// </summary>
    internal Func<ServerConfigurationSnapshot, string, ManagementRequest, Task<ManagementResponse>> SendManagementAsync { get; set; } =
        (configuration, fingerprint, request) =>
            LocalManagementClient.SendAsync(configuration.ExecutablePath, configuration.DataDirectory, fingerprint, request);

    /// <summary>
    /// Looks in ../Server, the parent folder and this program's own folder, in that order. Each
    /// path is normalized with GetFullPath, and the first existing file wins; none gives null.
    /// </summary>
    private static string? FindBundledServer() =>
        new[]
        {
                Path.Combine(AppContext.BaseDirectory, "..", "Server", "BellaVel.Server.exe"),
                Path.Combine(AppContext.BaseDirectory, "..", "BellaVel.Server.exe"),
                Path.Combine(AppContext.BaseDirectory, "BellaVel.Server.exe")
        }.Select(Path.GetFullPath).FirstOrDefault(File.Exists);

    private readonly ServerConfigurationStore _store = new();

    /// <summary>
    /// ValidateExecutable runs first, so an invalid pick throws before any state is touched. The
    /// rest replaces the settings and empties every list from the previous server, so nothing stale
    /// is shown until management is reloaded.
    /// </summary>
    private void LoadServer(string path)
    {
        WindowsServiceManager.ValidateExecutable(path);
        // Both notes apply only when the installed service points at this executable; a custom
        // account appends its sentence to the custom-arguments one.
        var detail = _state.Service.Matches(path) && !_state.Service.UsesProduction
            ? UiText.L("The installed service has custom command-line arguments. Manage that configuration manually to avoid overriding its settings.") : "";
        if (_state.Service.Matches(path) && !_state.Service.Account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
            detail += UiText.L(" This service uses a custom Windows account. Manage its configuration permissions manually; this manager saves files for LocalSystem and administrators.");
        // The notes travel into the snapshot through Load; what the store does with them is up to
        // it.
        ApplyServerSettings(_store.Load(path, WindowsServiceManager.ReadEnvironment(), detail));
        _state.Management = null;
        _state.SelectedChannel = null;
        _state.Channels.Clear();
        _state.ChannelChoices.Clear();
        _state.ChannelName = "";
        // Same default as the 0x6495ED fallback in PickChannelColor_Click.
        _state.ChannelColor = "#6495ED";
        _state.SelectedDevice = null;
        _state.SelectedInvitation = null;
        _state.Devices.Clear();
        _state.Invitations.Clear();
        _state.EnrollmentRequests.Clear();
        // Clearing the selection fires EnrollmentMode_Changed, which hides the join-code, note and
        // approval panels for a null mode.
        EnrollmentModeBox.SelectedIndex = -1;
        EnrollmentPolicyNote.Text = "";
        // With Management already null and no mode selected, the recomputed EnrollmentDirty comes
        // out false.
        ClearJoinCode();
        _state.IssuedInvitation = null;
        _state.InvitationText = "";
        _state.ManagementNote = UiText.L("Start the updated server, then refresh devices. Your Windows account must be authorized by the local server.");
        _state.StatusMessage = UiText.L("Server configuration loaded. No settings or services were changed.");
    }

    /// <summary>
    /// Loading is raised while fields are written so the passphrase handlers, which check it, do
    /// not mark the form dirty; Dirty is cleared only after all controls are reset.
    /// </summary>
    private void ApplyServerSettings(ServerConfigurationSnapshot snapshot)
    {
        _state.Loading = true;
        _state.Configuration = snapshot;
        _state.ServerPath = snapshot.ExecutablePath;
        // Written with the invariant culture to match the invariant, sign-free parse in
        // Save_Click.
        _state.PortText = snapshot.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The saved passphrase is never put into the PasswordBox. The box starts empty, and only
        // text typed afterwards can count as a new passphrase.
        _syncPassphrase = true;
        try
        {
            PassphraseBox.Clear();
            PassphraseText.Clear();
            // Unchecking raises ShowPassphrase_Changed, which returns early under the sync flag,
            // so the visibility is set here instead.
            ShowPassphrase.IsChecked = false;
            PassphraseText.Visibility = Visibility.Collapsed;
            PassphraseBox.Visibility = Visibility.Visible;
        }
        finally { _syncPassphrase = false; }
        _state.NewPassphrase = false;
        _state.Dirty = false;
        _state.RestartRequired = false;
        _state.Loading = false;
        UpdateConnectionDetails();
        // Runs on the UI thread here, unlike the idle refresh, which reads the firewall on the
        // thread pool.
        UpdateFirewallStatus(ReadFirewallStatus(snapshot, _state.Service));
        _state.HealthStatus = UiText.L("Not tested");
        _state.HealthMessage = UiText.L("Test the local connection after the server is running. This does not test access from another network.");
        // Read last because it depends on the Configuration assigned above.
        ReadFingerprint();
    }
    private void ReadFingerprint()
    {
        // Only file, access and certificate errors become a message in the fingerprint field; any
        // other exception reaches the caller.
        try { _state.Fingerprint = ServerDiagnostics.ReadFingerprint(_state.Configuration); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { _state.Fingerprint = UiText.L("Cannot read the saved certificate. Check the data folder and administrator access."); }
    }

    /// <summary>
    /// The settings load can throw and stop the sequence; the management load that follows absorbs
    /// its own errors.
    /// </summary>
    internal async Task LoadServerAsync(string path)
    {
        LoadServer(path);
        await TryLoadManagementAsync();
    }

    internal async Task TryLoadManagementAsync(Func<bool>? stillIdle = null)
    {
        // Unsaved settings block the load, so a refresh never works against a configuration that
        // differs from the form.
        if (_state.Configuration is null || _state.Dirty) return;
        // stillIdle is null for user actions; the idle refresh passes a guard that is checked
        // again after the server answers.
        try { await RefreshDevicesAsync(new(), stillIdle); }
        catch (Exception ex)
        {
            // The background run was overtaken, so the note is left unchanged.
            if (stillIdle?.Invoke() == false) return;
            _state.Management = null;
            // A stopped or unreachable server ends up here as a note, so the caller's load still
            // succeeds.
            _state.ManagementNote = UiText.L("Channels could not be loaded. Start the server, then choose Refresh channels.") + "\n" + ex.Message;
        }
        finally { if (stillIdle?.Invoke() ?? true) _state.Notify(); }
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A second click during an operation is ignored without a message.
        if (_state.Busy) return;
        // Recorded before and after, so the idle countdown starts from the end of the operation
        // and any background refresh started earlier is discarded.
        NoteActivity();
        _state.Busy = true;
        try { await action(); }
        catch (Exception ex)
        {
            // The same exception text goes to the status bar and to the warning box.
            _state.StatusMessage = UiText.L("Could not complete the operation: ") + ex.Message;
            MessageBox.Show(this, ex.Message, UiText.L("BellaVel Server Manager"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _state.Busy = false; NoteActivity(); }
    }

    private void NoteActivity()
    {
        // A human action may invalidate an in-flight background refresh, even
        // if it was already past the cancellation point when it returned.
        _activityVersion++;
        // Before the first load finishes and after close the timer is off; then only the counter
        // changes.
        if (!_idleStatusTimer.IsEnabled) return;
        // Stop then Start restarts the full three-minute interval.
        _idleStatusTimer.Stop();
        _idleStatusTimer.Start();
    }

    /// <summary>
    /// IsThreadModal is true while any modal dialog or message box is open. Any unsaved draft,
    /// whether settings, enrollment, channel or device channels, also blocks the refresh so it
    /// cannot overwrite the draft.
    /// </summary>
    private bool CanRefreshIdleStatus =>
        !_closed && !System.Windows.Interop.ComponentDispatcher.IsThreadModal && _state.Idle && !_state.Dirty &&
        !_state.EnrollmentDirty && !_state.ChannelDirty && !_state.DeviceChannelsDirty;

    /// <summary>
    /// Runs when the timer ticks. Service and firewall are read off the UI thread, results are
    /// applied only if nothing changed meanwhile, and management data is reloaded under the same
    /// guard.
    /// </summary>
    internal async Task RefreshIdleStatusAsync()
    {
        if (_idleStatusRefreshRunning || !CanRefreshIdleStatus ||
            _state.Configuration is not { } configuration) return;

        var startedAtVersion = _activityVersion;
        _idleStatusRefreshRunning = true;
        try
        {
            // The firewall check is given the service state read in the same step, so both
            // describe the same moment.
            var (service, firewall) = await Task.Run(() =>
            {
                var serviceState = ReadServiceStatus();
                return (serviceState, ReadFirewallStatus(configuration, serviceState));
            });
            // All three checks run after the await. The configuration is compared by reference, so
            // a reload with identical content still counts as a change.
            if (!CanRefreshIdleStatus || _activityVersion != startedAtVersion ||
                !ReferenceEquals(configuration, _state.Configuration)) return;

            var previousService = _state.Service;
            var previousFingerprint = _state.Fingerprint;
            _state.Service = service;
            UpdateFirewallStatus(firewall);
            ReadFingerprint();
            // An earlier connection test no longer holds once the service state or certificate
            // differs, so the health result is reset to untested.
            if (service != previousService || _state.Fingerprint != previousFingerprint)
            {
                _state.HealthStatus = UiText.L("Not tested");
                _state.HealthMessage = UiText.L("Test the local connection after the server is running. This does not test access from another network.");
            }
            _state.Notify();
            // The guard lambda is evaluated again after the server responds, so input during the
            // request still discards the reply.
            await TryLoadManagementAsync(() => CanRefreshIdleStatus &&
                _activityVersion == startedAtVersion && ReferenceEquals(configuration, _state.Configuration));
        }
        catch (Exception) { }
        finally { _idleStatusRefreshRunning = false; }
    }

    private void LightTheme_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true selects the light theme.
        var light = LightThemeToggle.IsChecked == true;
        ManagerTheme.Apply(Application.Current.Resources, light);
        _preferences?.Save(light);
    }

    /// <summary>
    /// Busy is set by hand around the modal window, which blocks RunAsync handlers and closing
    /// while the updater is open.
    /// </summary>
    private void Updates_Click(object sender, RoutedEventArgs e)
    {
        if (_state.Busy) return;
        var installation = BellaVel.Updates.UpdateInstallation.Server(
            _state.Configuration?.ExecutablePath,
            typeof(App).Assembly.GetName().Version);
        var window = new UpdateWindow(installation, LightThemeToggle.IsChecked == true)
        {
            Owner = this,
            ConfirmInstall = DiscardChanges
        };
        _state.Busy = true;
        try { window.ShowDialog(); }
        finally { _state.Busy = false; }
        if (window.InstallerStarted)
        {
            // Dirty flags are cleared so Close does not ask about discarding again after the user
            // already agreed.
            _state.Dirty = _state.EnrollmentDirty = false;
            Close();
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the box is shown only when settings or enrollment are
    /// dirty. No is the default answer; other drafts are not checked here.
    /// </summary>
    private bool DiscardChanges() => !_state.Dirty && !_state.EnrollmentDirty || MessageBox.Show(this,
        UiText.L("Discard the unsaved server settings?"), UiText.L("BellaVel Server Manager"),
        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The prompt comes first, so cancelling it leaves the current server and its edits
        // untouched.
        if (!DiscardChanges()) return;
        var picker = CreateServerPicker(_state.Configuration?.ExecutablePath);
        if (picker.ShowDialog(this) == true) await RunAsync(() => LoadServerAsync(picker.FileName));
    }

    /// <summary>
    /// The filter accepts only that exact file name. The dialog opens in the current executable's
    /// folder when it exists, otherwise in Documents, and pre-fills the current path or the bare
    /// file name.
    /// </summary>
    internal static OpenFileDialog CreateServerPicker(string? currentPath) =>
        new()
        {
            Title = UiText.L("Select the published BellaVel server"),
            Filter = "BellaVel Server|BellaVel.Server.exe",
            CheckFileExists = true,
            InitialDirectory = currentPath is not null &&
                Directory.Exists(Path.GetDirectoryName(currentPath))
                ? Path.GetDirectoryName(currentPath)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = currentPath is not null && File.Exists(currentPath)
                ? currentPath
                : "BellaVel.Server.exe",
            RestoreDirectory = true,
        };
    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // When the help cannot be opened, the address is shown so the user can open it by hand.
        try { FirstRunHelp.OpenHelp(); }
        catch (Exception)
        {
            MessageBox.Show(this, UiText.L("Open this address in your browser:\n") + FirstRunHelp.HelpUrl,
                UiText.L("BellaVel Server Manager help"));
        }
    }
    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        // Reloading replaces all edits with the saved settings, so the discard prompt comes first;
        // with no server loaded nothing happens.
        if (!DiscardChanges() || _state.Configuration is null) return;
        await RunAsync(() => LoadServerAsync(_state.Configuration.ExecutablePath));
    }
    /// <summary>
    /// Refreshes service, firewall and fingerprint without touching the form. The management reload
    /// is skipped while settings are dirty.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        _state.Service = await Task.Run(ReadServiceStatus);
        UpdateFirewallStatus(ReadFirewallStatus(_state.Configuration, _state.Service));
        if (_state.Configuration is not null) ReadFingerprint();
        _state.HealthStatus = UiText.L("Not tested");
        _state.StatusMessage = UiText.L("Service status refreshed. Your unsaved edits have been kept.");
        await TryLoadManagementAsync();
    });

    /// <summary>
    /// Copies into the visible box only while Show is checked. The flag stops
    /// VisiblePassphrase_Changed from writing the same text back.
    /// </summary>
    private void Passphrase_Changed(object sender, RoutedEventArgs e)
    {
        if (_state.Loading || _syncPassphrase) return;
        _syncPassphrase = true;
        try
        {
            if (ShowPassphrase.IsChecked == true)
                PassphraseText.Text = PassphraseBox.Password;
        }
        finally
        {
            _syncPassphrase = false;
        }
        UpdatePassphraseDirty();
    }

    /// <summary>
    /// Reverse of Passphrase_Changed: typing in the visible box updates the PasswordBox, which
    /// holds the value that is saved.
    /// </summary>
    private void VisiblePassphrase_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncPassphrase || _state.Loading) return;
        _syncPassphrase = true;
        try
        {
            PassphraseBox.Password = PassphraseText.Text;
        }
        finally
        {
            _syncPassphrase = false;
        }
        UpdatePassphraseDirty();
    }

    /// <summary>
    /// Example: saved "abc", typed "abc" gives false; typed "abd" gives true; an empty box is
    /// always false.
    /// </summary>
    private void UpdatePassphraseDirty()
    {
        _state.NewPassphrase = PassphraseBox.Password is { Length: > 0 } &&
                               PassphraseBox.Password != _state.Configuration?.Passphrase;
        _state.UpdateSettingsDirty();
    }

    /// <summary>
    /// The text is shown only for administrators. When nothing new is typed, the visible box shows
    /// the saved passphrase; hiding empties it.
    /// </summary>
    private void ShowPassphrase_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncPassphrase) return;
        _syncPassphrase = true;
        try
        {
            var visible = ShowPassphrase.IsChecked == true && _state.Administrator;
            // Written under the sync flag, so showing the saved value does not copy it into the
            // PasswordBox and mark it new.
            PassphraseText.Text = visible
                ? (_state.NewPassphrase ? PassphraseBox.Password : _state.Configuration?.Passphrase ?? "")
                : "";
            PassphraseText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            PassphraseBox.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { _syncPassphrase = false; }
    }
    /// <summary>
    /// 24 random bytes encode to 32 Base64 characters with no padding. Setting Password fires
    /// Passphrase_Changed, which marks the form dirty.
    /// </summary>
    private void Generate_Click(object sender, RoutedEventArgs e) =>
        PassphraseBox.Password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    private void CopyPassphrase_Click(object sender, RoutedEventArgs e)
    {
        // Copies only what is in the box, meaning a typed or generated value, never the saved
        // passphrase; an empty box copies nothing.
        if (PassphraseBox.Password.Length == 0) return;
        Clipboard.SetText(PassphraseBox.Password);
        _state.StatusMessage = UiText.L("New passphrase copied. Share it only with your team; clipboard managers may retain it.");
        _state.Notify();
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        // The administrator check runs before anything else, so a non-administrator never reaches
        // the file write.
        WindowsServiceManager.RequireAdministrator();
        if (_state.Configuration is null) return Task.CompletedTask;
        // NumberStyles.None rejects signs, spaces and separators: "8443" parses, while "+8443", "
        // 8443" and "8,443" all fail with the message below.
        if (!int.TryParse(_state.PortText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port))
            throw new InvalidOperationException(UiText.L("Enter a whole-number port between 1 and 65535."));
        // Service and stored settings are read again at save time to catch changes made since the
        // form was loaded.
        var service = WindowsServiceManager.Read();
        if (service.Installed && service.Matches(_state.Configuration.ExecutablePath) && !service.UsesProduction)
            throw new InvalidOperationException(UiText.L("The service now has custom startup arguments. Reload settings before saving."));
        var checkedPath = _state.Configuration.ExecutablePath;
        // No note is passed because the checks below throw instead of warning.
        var current = _store.Load(checkedPath, WindowsServiceManager.ReadEnvironment(), "");
        if (current.ReadOnlyReason.Length > 0) throw new InvalidOperationException(current.ReadOnlyReason);
        if (service.Matches(checkedPath) && !service.Account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(UiText.L("The service account changed. Reload settings before saving."));
        // The port and the PasswordBox content are written together; the form is then reloaded
        // from disk so it shows the saved values and is no longer dirty.
        _store.Save(_state.Configuration, port, PassphraseBox.Password);
        ApplyServerSettings(_store.Load(checkedPath, WindowsServiceManager.ReadEnvironment(), ""));
        // A restart reminder appears only when a service exists to be restarted.
        _state.RestartRequired = service.Installed;
        _state.StatusMessage = UiText.L("Settings saved. The service was not restarted. If you changed its port, update the LAN firewall rule after restarting.");
        return Task.CompletedTask;
    });
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_state.Configuration is null) return;
        // No is the default, and the executable path is appended so the user sees exactly what
        // gets registered.
        if (MessageBox.Show(this, UiText.L("Register this BellaVel Server executable as an automatic Windows service running as LocalSystem? It will not be started yet.\n\n") +
            _state.Configuration.ExecutablePath, UiText.L("Install BellaVel service"), MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunAsync(async () =>
        {
            await WindowsServiceManager.InstallAsync(_state.Configuration.ExecutablePath);
            // Read again right after install so the service and firewall status reflect the new
            // registration.
            _state.Service = WindowsServiceManager.Read();
            UpdateFirewallStatus(ReadFirewallStatus(_state.Configuration, _state.Service));
            _state.StatusMessage = UiText.L("Service installed. Choose Start when you are ready.");
        });
    }
    private async void Start_Click(object sender, RoutedEventArgs e) => await ControlAsync("Start");
    private async void Stop_Click(object sender, RoutedEventArgs e) => await ControlAsync("Stop");
    private async void Restart_Click(object sender, RoutedEventArgs e) => await ControlAsync("Restart");
    /// <summary>
    /// Sends the action name unchanged to the service manager. Start needs no confirmation; Stop
    /// and Restart warn that clients will be disconnected.
    /// </summary>
    private async Task ControlAsync(string action)
    {
        if (_state.Configuration is null) return;
        if (action != "Start" && MessageBox.Show(this,
            UiText.F($"{action} BellaVel Server? Connected clients will be disconnected."),
            UiText.L("BellaVel Server Manager"), MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunAsync(async () =>
        {
            // The finally block re-reads the service even if the control call throws, so the
            // display matches the real state; the exception still reaches RunAsync, which skips
            // the lines after it.
            try { await WindowsServiceManager.ControlAsync(_state.Configuration.ExecutablePath, action); }
            finally
            {
                _state.Service = WindowsServiceManager.Read();
                _state.HealthStatus = UiText.L("Not tested");
                ReadFingerprint();
            }
            _state.RestartRequired = false;
            _state.StatusMessage = "Service action completed: " + action + ". Use Test local connection to verify HTTPS.";
            // After Stop, management data is cleared instead of requested, because the server
            // cannot answer.
            if (action != "Stop") await TryLoadManagementAsync();
            else { _state.Management = null; _state.ManagementNote = UiText.L("Channels could not be loaded. Start the server, then choose Refresh channels."); }
        });
    }
    private async void Test_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (_state.Configuration is null) return;
        // Notify runs before the await, so "Testing…" is shown while the check runs.
        _state.HealthStatus = UiText.L("Testing…");
        _state.Notify();
        var health = await ServerDiagnostics.CheckHealthAsync(_state.Configuration);
        _state.HealthStatus = health.Healthy ? UiText.L("Responding") : UiText.L("Needs attention");
        _state.HealthMessage = health.Message;
        ReadFingerprint();
        _state.StatusMessage = health.Message;
        // Management reloads only after a healthy response, so a failed test keeps the previous
        // lists.
        if (health.Healthy) await TryLoadManagementAsync();
    });
    private async void Firewall_Click(object sender, RoutedEventArgs e)
    {
        // The review dialog runs inside RunAsync, so Busy blocks other actions while it is open.
        if (!_state.CanFirewall || _state.Configuration is not { } configuration) return;
        await RunAsync(() =>
        {
            if (MessageBox.Show(this,
                FirewallSetupReview.Lan(configuration, LanFirewall.Read()),
                UiText.L("Allow BellaVel on private LAN"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return Task.CompletedTask;
            // The rule is tied to the executable path and the port from the loaded configuration,
            // not to unsaved edits in the port box.
            LanFirewall.Allow(configuration.ExecutablePath, configuration.Port);
            UpdateFirewallStatus(ReadFirewallStatus(configuration, _state.Service));
            _state.StatusMessage = UiText.L("Private-LAN firewall rule saved. Test from another PC; VPN/public access requires separate network setup.");
            return Task.CompletedTask;
        });
    }

    private async void RemoteAccess_Click(object sender, RoutedEventArgs e)
    {
        if (!_state.CanFirewall || _state.Configuration is not { } configuration) return;
        await RunAsync(() =>
        {
            // A null review skips the confirmation and opens the setup window directly.
            var source = FirewallSetupReview.Remote(configuration,
                RemoteAccessFirewall.Read());
            if (source is not null && MessageBox.Show(this, source,
                UiText.L("Set up remote access"), MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return Task.CompletedTask;
            var window = new RemoteAccessWindow(configuration) { Owner = this };
            window.ShowDialog();
            if (!window.Applied) return Task.CompletedTask;
            // Only the configuration is reloaded, not the whole form, so unsaved passphrase and
            // port edits survive.
            _state.Configuration = _store.Load(configuration.ExecutablePath,
                WindowsServiceManager.ReadEnvironment(), "");
            UpdateFirewallStatus(ReadFirewallStatus(_state.Configuration, _state.Service));
            UpdateConnectionDetails();
            // An invitation already issued is rebuilt, so copying it afterwards carries the new
            // client address.
            if (_state.IssuedInvitation is { } invitation)
                _state.InvitationText = EnrollmentText.Create(_state.Configuration,
                    invitation, ServerDiagnostics.ReadFingerprint(_state.Configuration));
            _state.StatusMessage = _state.Configuration.ClientEndpoint is null
                ? UiText.L("Remote access setup removed.")
                : UiText.L("Remote setup saved. New invitations use the saved client address. Test from outside this network after configuring your router or cloud rules.");
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Returns (LAN, remote) firewall flags. Both are false unless the installed service runs this
    /// configuration's executable.
    /// </summary>
    private (bool Lan, bool Remote) ReadFirewallStatus(ServerConfigurationSnapshot? configuration,
        ServerServiceState service)
    {
        bool MatchesRule(string name, string sources, int profiles)
        {
            try
            {
                // A missing rule comes back null and compares unequal to true, so it counts as not
                // configured.
                return ReadFirewallRule(name)?.Matches(
                    configuration!.ExecutablePath, configuration.Port, sources, profiles) == true;
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException)
            { return false; }
        }

        if (configuration is null || !service.Matches(configuration.ExecutablePath))
            return (false, false);
        var lan = MatchesRule(LanFirewall.RuleName, "LocalSubnet", 2);
        // The remote rule is checked only when a client endpoint is saved, against that endpoint's
        // allowed sources.
        var remote = configuration.ClientEndpoint is { } endpoint &&
            MatchesRule(RemoteAccessFirewall.RuleName, endpoint.Sources, 7);
        return (lan, remote);
    }

    private void UpdateFirewallStatus((bool Lan, bool Remote) status)
    {
        _state.LanAccessConfigured = status.Lan;
        _state.RemoteAccessConfigured = status.Remote;
        LanConfiguredLabel.Text = status.Lan ? UiText.L("Configured") : "";
        RemoteConfiguredLabel.Text = status.Remote ? UiText.L("Configured") : "";
    }

    /// <summary>
    /// Builds the connection text from the port, then appends any endpoint error and the remote
    /// host and port. Example: endpoint port null and server port 8443 gives "Client port: 8443".
    /// </summary>
    private void UpdateConnectionDetails()
    {
        if (_state.Configuration is not { } configuration) return;
        _state.ConnectionDetails = ServerDiagnostics.ConnectionDetails(configuration.Port);
        if (configuration.ClientEndpointError.Length > 0)
            _state.ConnectionDetails += "\n" + configuration.ClientEndpointError;
        if (configuration.ClientEndpoint is { } endpoint)
            _state.ConnectionDetails += "\n" + UiText.F($"Remote client address: {endpoint.Host}\nClient port: {endpoint.Port ?? configuration.Port}");
    }
    private void CopyConnection_Click(object sender, RoutedEventArgs e)
    { Clipboard.SetText(_state.ConnectionDetails + UiText.L("\n\nCertificate SHA-256:\n") + _state.Fingerprint); _state.StatusMessage = UiText.L("Connection details copied. The shared passphrase is not included."); _state.Notify(); }
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    { if (_state.Configuration is not null) Process.Start(new ProcessStartInfo(Path.GetDirectoryName(_state.Configuration.ExecutablePath)!) { UseShellExecute = true }); }
    private void EventViewer_Click(object sender, RoutedEventArgs e)
    { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "eventvwr.msc")) { UseShellExecute = true }); }

    /// <summary>
    /// Sends one request and rebuilds the view from the status it returns. A user action (stillIdle
    /// null) resets selections to server data; a background call keeps the user's selections by id.
    /// Errors propagate to the caller.
    /// </summary>
    private async Task RefreshDevicesAsync(ManagementRequest request, Func<bool>? stillIdle = null)
    {
        var configuration = _state.Configuration;
        if (configuration is null) return;
        // Read on every call, so the request and any invitation text use the certificate currently
        // on disk.
        var fingerprint = ServerDiagnostics.ReadFingerprint(configuration);
        var response = await SendManagementAsync(configuration, fingerprint, request);
        // Checked after the reply and before any state change, so an overtaken background call
        // changes nothing.
        if (stillIdle?.Invoke() == false) return;
        var live = stillIdle is not null;
        // Periodic refreshes preserve all draft state. Explicit user actions,
        // which omit the background guard, may replace it with server data.
        var selectedChannelId = live ? _state.SelectedChannel?.Id : null;
        var selectedDeviceId = live ? _state.SelectedDevice?.DeviceId : null;
        var selectedInvitationId = live ? _state.SelectedInvitation?.InvitationId : null;
        // Ids, not items, are kept because the list is refilled with new objects below.
        var selectedRequests = live
            ? EnrollmentRequestsList.SelectedItems.Cast<EnrollmentRequestInfo>()
                .Select(item => item.DeviceId).ToHashSet()
            : [];
        // An unsaved mode choice survives every refresh except the one that saves the policy
        // itself.
        var keepEnrollmentMode = _state.EnrollmentDirty && request.Operation != "SetEnrollmentPolicy";
        _state.Management = response.Status;
        // Selects the item whose Tag matches the enum name; no match leaves the box empty.
        if (!keepEnrollmentMode)
            EnrollmentModeBox.SelectedItem = EnrollmentModeBox.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, response.Status.EnrollmentMode.ToString()));
        UpdateEnrollmentDirty();
        EnrollmentPolicyNote.Text = response.Status.HasJoinCode
            ? UiText.L("A join code is saved. Enter a new code to replace it.")
            : UiText.L("No join code is saved.");
        _state.EnrollmentRequests.Clear();
        foreach (var item in response.Status.EnrollmentRequests)
        {
            _state.EnrollmentRequests.Add(item);
            if (selectedRequests.Contains(item.DeviceId))
                EnrollmentRequestsList.SelectedItems.Add(item);
        }
        // Example: on a first load nothing is chosen, so only the General channel is ticked; on a
        // background refresh after the user unticked everything, all stay unticked.
        var keepSelected = _state.ChosenChannelIds;
        var preserveFirstLoad = keepSelected.Length == 0 && (!live || _state.ChannelChoices.Count == 0);
        _state.Channels.Clear();
        foreach (var channel in response.Status.Channels) _state.Channels.Add(channel);
        _state.ChannelChoices.Clear();
        foreach (var channel in response.Status.Channels)
            _state.ChannelChoices.Add(new(channel, _state.Notify)
            {
                IsSelected = preserveFirstLoad
                    ? channel.Id == ChannelRules.GeneralId
                    : keepSelected.Contains(channel.Id)
            });
        // Selections are cleared before the lists are refilled and restored by id only for
        // background calls; for user actions the ids are null and nothing is reselected.
        _state.SelectedChannel = null;
        _state.SelectedDevice = null;
        _state.SelectedInvitation = null;
        _state.Devices.Clear();
        foreach (var device in response.Status.Devices) _state.Devices.Add(device);
        _state.Invitations.Clear();
        foreach (var invitation in response.Status.Invitations) _state.Invitations.Add(invitation);
        if (selectedChannelId is { } channelId)
            _state.SelectedChannel = _state.Channels.FirstOrDefault(channel => channel.Id == channelId);
        if (selectedDeviceId is { } deviceId)
            _state.SelectedDevice = _state.Devices.FirstOrDefault(device => device.DeviceId == deviceId);
        if (selectedInvitationId is { } invitationId)
            _state.SelectedInvitation = _state.Invitations.FirstOrDefault(invitation => invitation.InvitationId == invitationId);
        // A new invitation in the reply becomes the issued one. Otherwise an issued invitation
        // that the server no longer lists is dropped, together with its text.
        if (response.Invitation is not null)
        {
            _state.IssuedInvitation = response.Invitation;
            _state.InvitationText = EnrollmentText.Create(configuration, response.Invitation, fingerprint);
        }
        else if (_state.IssuedInvitation is not null &&
                 !response.Status.Invitations.Any(i => i.InvitationId == _state.IssuedInvitation.InvitationId))
        {
            _state.IssuedInvitation = null;
            _state.InvitationText = "";
        }
        // Clears any earlier failure note once the server has answered.
        _state.ManagementNote = "";
        // Background calls leave the status bar alone so it does not flicker every three minutes.
        if (!live) _state.StatusMessage = UiText.L("Local device administration updated. No connection to the GarnoNia licensing host was required.");
    }

    /// <summary>
    /// Null when nothing is selected, when the box is not yet created, or when the Tag does not
    /// parse.
    /// </summary>
    private EnrollmentMode? SelectedEnrollmentMode =>
        (EnrollmentModeBox?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is { } tag &&
            Enum.TryParse(tag, out EnrollmentMode mode) ? mode : null;

    private void EnrollmentMode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire before the named controls are assigned, so it returns until
        // they exist.
        if (JoinCodePanel is null) return;
        var mode = SelectedEnrollmentMode;
        var showCode = mode == EnrollmentMode.JoinCode;
        // Leaving join-code mode unchecks Show, which empties and hides the visible code box.
        if (!showCode) ShowJoinCode.IsChecked = false;
        JoinCodePanel.Visibility = showCode ? Visibility.Visible : Visibility.Collapsed;
        GeneralEnrollmentNote.Visibility = mode is EnrollmentMode.JoinCode or EnrollmentMode.Open or EnrollmentMode.ManagerApproval
            ? Visibility.Visible : Visibility.Collapsed;
        ManualEnrollmentNote.Visibility = mode == EnrollmentMode.Disabled ? Visibility.Visible : Visibility.Collapsed;
        ApprovalRequestsPanel.Visibility = mode == EnrollmentMode.ManagerApproval ? Visibility.Visible : Visibility.Collapsed;
        UpdateEnrollmentDirty();
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||: dirty when join-code mode has a typed code, or when the
    /// selected mode differs from the server's. Example: server ManagerApproval, box Open gives true;
    /// with Management null only the first part applies.
    /// </summary>
    private void UpdateEnrollmentDirty()
    {
        if (JoinCodeBox is null) return;
        _state.EnrollmentDirty = SelectedEnrollmentMode == EnrollmentMode.JoinCode && JoinCodeBox.Password.Length > 0 ||
            _state.Management is { } status && SelectedEnrollmentMode is { } selected && selected != status.EnrollmentMode;
        _state.Notify();
    }

    private void JoinCode_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncJoinCode) return;
        _syncJoinCode = true;
        try
        {
            // Mirrors into the visible box only while Show is checked; the flag stops the echo
            // back.
            if (ShowJoinCode.IsChecked == true)
                VisibleJoinCodeBox.Text = JoinCodeBox.Password;
        }
        finally { _syncJoinCode = false; }
        UpdateEnrollmentDirty();
    }

    private void VisibleJoinCode_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Copies back only while the code is shown, so clearing the hidden box does not wipe the
        // PasswordBox.
        if (_syncJoinCode || ShowJoinCode?.IsChecked != true) return;
        _syncJoinCode = true;
        try
        {
            JoinCodeBox.Password = VisibleJoinCodeBox.Text;
        }
        finally { _syncJoinCode = false; }
        UpdateEnrollmentDirty();
    }

    /// <summary>
    /// No early return on the flag: showing or hiding always runs, and the flag only stops the text
    /// assignment from echoing.
    /// </summary>
    private void ShowJoinCode_Changed(object sender, RoutedEventArgs e)
    {
        _syncJoinCode = true;
        try
        {
            var visible = ShowJoinCode.IsChecked == true;
            VisibleJoinCodeBox.Text = visible ? JoinCodeBox.Password : "";
            VisibleJoinCodeBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            JoinCodeBox.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { _syncJoinCode = false; }
    }

    private void ClearJoinCode()
    {
        // Unchecking first empties and hides the visible box before the code itself is cleared.
        ShowJoinCode.IsChecked = false;
        JoinCodeBox.Clear();
        UpdateEnrollmentDirty();
    }

    private async void SaveEnrollmentPolicy_Click(object sender, RoutedEventArgs e)
    {
        if (!_state.CanSaveEnrollment || SelectedEnrollmentMode is not { } mode) return;
        // The code is read before RunAsync and sent only for join-code mode; other modes send an
        // empty code.
        var code = mode == EnrollmentMode.JoinCode ? JoinCodeBox.Password : "";
        await RunAsync(async () =>
        {
            await RefreshDevicesAsync(new()
            {
                Operation = "SetEnrollmentPolicy",
                EnrollmentMode = mode,
                JoinCode = code
            });
            // Cleared only after a successful save; on failure the typed code stays for another
            // try.
            ClearJoinCode();
            _state.StatusMessage = UiText.L("Enrollment policy saved. It is active immediately.");
        });
    }

    private async void ApproveEnrollment_Click(object sender, RoutedEventArgs e) =>
        await ReviewEnrollmentAsync(true);

    private async void DenyEnrollment_Click(object sender, RoutedEventArgs e) =>
        await ReviewEnrollmentAsync(false);

    private async Task ReviewEnrollmentAsync(bool approve)
    {
        if (!_state.CanReviewEnrollment) return;
        // Ids are taken before the loop because each request rebuilds the list and, for user
        // actions, clears its selection.
        var selected = EnrollmentRequestsList.SelectedItems.Cast<EnrollmentRequestInfo>()
            .Select(x => x.DeviceId).ToArray();
        if (selected.Length == 0)
        {
            _state.StatusMessage = UiText.L("Select one or more enrollment requests first.");
            _state.Notify();
            return;
        }
        await RunAsync(async () =>
        {
            // One request per device, sent in order; an exception stops the rest and RunAsync
            // reports it.
            foreach (var deviceId in selected)
                await RefreshDevicesAsync(new()
                {
                    Operation = approve ? "ApproveEnrollment" : "DenyEnrollment",
                    DeviceId = deviceId
                });
            _state.StatusMessage = approve
                ? UiText.L("Selected requests approved. Clients can check again to finish joining.")
                : UiText.L("Selected requests denied.");
        });
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => RefreshDevicesAsync(new()));

    private async void SaveLicenseRequest_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Refreshed first so the request carries the server's current identity and license
        // revision.
        await RefreshDevicesAsync(new());
        var status = _state.Management!;
        var picker = new SaveFileDialog
        {
            Title = UiText.L("Save BellaVel license request"),
            Filter = "BellaVel request|*.json",
            FileName = "BellaVel-license-request.json"
        };
        if (picker.ShowDialog(this) != true) return;
        // Written as indented camelCase JSON containing only the four listed fields.
        File.WriteAllText(picker.FileName, JsonSerializer.Serialize(new CapacityLicenseRequest
        {
            ServerId = status.ServerId,
            CertificateFingerprint = status.CertificateFingerprint,
            ServerName = Environment.MachineName,
            CurrentRevision = status.LicenseRevision
        }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true }));
        _state.StatusMessage = UiText.L("License request saved. It contains the server identity and no passwords, private keys or chat data.");
    });

    /// <summary>
    /// Opens the seat purchase window with two callbacks: one asks the server for a purchase proof,
    /// the other imports a returned license through the usual request path.
    /// </summary>
    private async void MoreSeats_Click(object sender, RoutedEventArgs e)
    {
        if (_state.Configuration is not { } configuration) return;
        await RunAsync(async () =>
        {
            await RefreshDevicesAsync(new());
            // Read once when the window opens and reused for every proof request the window makes.
            var fingerprint = ServerDiagnostics.ReadFingerprint(configuration);
            var window = new SeatPurchaseWindow(_state.Management!, async (quantity, testMode, purpose, requestId) =>
            {
                var response = await SendManagementAsync(configuration, fingerprint, new()
                {
                    Operation = "CreateCommerceProof",
                    AdditionalSeats = quantity,
                    TestMode = testMode,
                    CommercePurpose = purpose,
                    CommerceRequestId = requestId
                });
                // A reply without a proof throws, which the purchase window receives from the
                // callback.
                return response.CommerceProof ?? throw new InvalidOperationException(
                    UiText.L("The server did not return a purchase request. Update the server and Manager together."));
            }, text => RefreshDevicesAsync(new()
            {
                Operation = "ImportCapacityLicense",
                CapacityLicenseJson = text
            })) { Owner = this };
            window.ShowDialog();
            // Refreshes after the window closes so any license imported inside it shows up in the
            // lists.
            await RefreshDevicesAsync(new());
        });
    }

    private async void ImportLicense_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog
        {
            Title = UiText.L("Import signed BellaVel capacity license"),
            Filter = "BellaVel license|*.gcommlicense;*.json|All files|*.*"
        };
        // The file is chosen outside RunAsync, so a cancelled dialog never sets Busy.
        if (picker.ShowDialog(this) != true) return;
        await RunAsync(async () =>
        {
            // Files over 32 KiB, which is 32768 bytes, are rejected before they are read.
            if (new FileInfo(picker.FileName).Length > 32 * 1024)
                throw new InvalidOperationException(UiText.L("The license file is too large."));
            await RefreshDevicesAsync(new()
            {
                Operation = "ImportCapacityLicense",
                CapacityLicenseJson = File.ReadAllText(picker.FileName)
            });
            _state.StatusMessage = UiText.L("Signed capacity license imported. The updated seat limit is active; no server restart was needed.");
        });
    }

    private async void CreateInvitation_Click(object sender, RoutedEventArgs e)
    {
        if (!_state.CanInvite) return;
        // Ids and names are captured before the dialog so the confirmation lists exactly what will
        // be sent.
        var channels = _state.ChannelChoices.Where(c => c.IsSelected)
            .Select(c => (c.Id, c.Name)).ToArray();
        await RunAsync(async () =>
        {
            // Declining returns before any request, so no invitation is created.
            if (!ConfirmInvitation(channels.Select(c => c.Name).ToArray())) return;
            await RefreshDevicesAsync(new()
            {
                Operation = "CreateInvitation",
                ChannelIds = channels.Select(c => c.Id).ToArray()
            });
        });
    }

    private async void InvitationEmail_Click(object sender, RoutedEventArgs e)
    {
        // The email content includes the saved passphrase, unlike the clipboard copy of the
        // invitation.
        // CanCreateInvitationEmail reads the clock, so an invitation that expired since the last
        // Notify fails here; Notify then disables the button and shows why.
        if (!_state.CanCreateInvitationEmail || _state.Configuration is not { } configuration) { _state.Notify(); return; }
        await RunAsync(() =>
        {
            var invitation = _state.IssuedInvitation!;
            // Templates are kept per server id.
            var templateStore = new InvitationEmailTemplateStore(invitation.ServerId);
            new InvitationEmailWindow(
                new InvitationEmailContent(_state.InvitationText, configuration.Passphrase, invitation),
                templateStore)
            { Owner = this }.ShowDialog();
            return Task.CompletedTask;
        });
    }

    private async void PickChannelColor_Click(object sender, RoutedEventArgs e)
    {
        if (!_state.CanManageChannels) return;
        await RunAsync(() =>
        {
            // Falls back to the default blue when the typed colour is not valid.
            var argb = _state.ChannelColorValue ?? 0x6495EDu;
            using var dialog = new Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb((int)(argb | 0xFF000000u))
            };
            // Wraps the WPF window handle so the Windows Forms dialog is modal to this window.
            var owner = new ColorDialogOwner(new WindowInteropHelper(this).Handle);
            if (dialog.ShowDialog(owner) == Forms.DialogResult.OK)
                _state.ChannelColor = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            return Task.CompletedTask;
        });
    }

    /// <summary>A small native-handle wrapper.</summary>
    private sealed record ColorDialogOwner(nint Handle) : Forms.IWin32Window;

    /// <summary>
    /// An invalid colour throws with a format example, and the calling RunAsync shows it.
    /// </summary>
    private uint ReadChannelColor() => _state.ChannelColorValue is { } value ? value : throw new InvalidOperationException(
        UiText.L("Enter a color as six hexadecimal digits, such as #6495ED."));

    private async void CreateChannel_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var name = _state.ChannelName;
        // The colour is read while the request is built, so a bad colour throws before anything is
        // sent.
        await RefreshDevicesAsync(new()
        {
            Operation = "CreateChannel",
            ChannelName = name,
            ChannelColor = ReadChannelColor()
        });
        // Finds the new channel by trimmed, case-insensitive name, so " Sales " matches "sales".
        var createdChannel = _state.Channels.SingleOrDefault(c =>
            c.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        // Leaves only the new channel ticked, or none if no match is found.
        foreach (var choice in _state.ChannelChoices)
            choice.IsSelected = createdChannel is not null && choice.Id == createdChannel.Id;
        _state.Notify();
    });

    /// <summary>
    /// No is the default, so pressing Enter cancels a change that would interrupt active transfers.
    /// </summary>
    private bool ConfirmChannelChange() => MessageBox.Show(this,
        UiText.L("Changing channel access refreshes connections and can interrupt active transfers. Continue?"), UiText.L("Change channels"),
        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    private async void EditChannel_Click(object sender, RoutedEventArgs e)
    {
        // Uses the shared name and colour fields as the channel's new values.
        if (_state.SelectedChannel is not { } selected || !ConfirmChannelChange()) return;
        await RunAsync(() => RefreshDevicesAsync(new()
        {
            Operation = "EditChannel",
            ChannelId = selected.Id,
            ChannelName = _state.ChannelName,
            ChannelColor = ReadChannelColor()
        }));
    }

    private async void DeleteChannel_Click(object sender, RoutedEventArgs e)
    {
        if (_state.SelectedChannel is not { } selected) return;
        // Changes only after an explicit Yes; the server decides whether the channel still has
        // devices.
        if (MessageBox.Show(this, UiText.F($"Delete channel {selected.Name}? Its devices must be reassigned first."),
            UiText.L("Delete channel"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunAsync(() => RefreshDevicesAsync(new()
        {
            Operation = "DeleteChannel",
            ChannelId = selected.Id
        }));
    }
    private async void AssignChannels_Click(object sender, RoutedEventArgs e)
    {
        // The ticked checkboxes become the device's full channel list.
        if (_state.SelectedDevice is not { } device || !ConfirmChannelChange()) return;
        var channels = _state.ChosenChannelIds;
        await RunAsync(() => RefreshDevicesAsync(new()
        {
            Operation = "SetDeviceChannels",
            DeviceId = device.DeviceId,
            ChannelIds = channels
        }));
    }
    private async void CancelInvitation_Click(object sender, RoutedEventArgs e)
    {
        if (_state.SelectedInvitation is not { } invitation) return;
        // The explicit refresh then drops the issued invitation if it was the one cancelled.
        await RunAsync(() => RefreshDevicesAsync(new()
        {
            Operation = "CancelInvitation",
            InvitationId = invitation.InvitationId
        }));
    }
    private async void ReleaseDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_state.SelectedDevice is not { } device) return;
        // The message names the device, and No is the default.
        if (MessageBox.Show(this, UiText.F($"Release the activation for {device.DisplayName}? It will be disconnected and this credential will no longer be accepted. Its messages and files are not deleted."),
            UiText.L("Release registered device"), MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RunAsync(() => RefreshDevicesAsync(new()
        {
            Operation = "ReleaseDevice",
            DeviceId = device.DeviceId
        }));
    }
    private void CopyInvitation_Click(object sender, RoutedEventArgs e)
    {
        // Copies only the invitation text; the shared passphrase is not part of it.
        // An invitation that expired since the last Notify fails the check; Notify disables the
        // button and shows why.
        if (!_state.CanCopyInvitation) { _state.Notify(); return; }
        Clipboard.SetText(_state.InvitationText);
        _state.StatusMessage = UiText.L("One-use enrollment invitation copied. It contains no shared passphrase; share it with the intended device only.");
        _state.Notify();
    }
}
