/*
 * Holds the server manager window's view state and turns it into availability flags, status texts
 * and per-action hints for data binding. Outside code sets the raw values: service state,
 * configuration snapshot, management status, collections and selections. Nearly every Can…, note
 * and hint property is then computed on read from those values. These derived properties raise no
 * events of their own, so callers must call Notify after changing the plain settable properties.
 * Channel editing and device channel choices keep their own dirty tracking against the selected
 * channel or device.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using BellaVel.ServerManager.Services;

namespace BellaVel.ServerManager;

public sealed class ManagerState : INotifyPropertyChanged
{
    /// <summary>
    /// The public constructor queries WindowsServiceManager once. The internal one takes the flag
    /// directly, and Administrator never changes afterward.
    /// </summary>
    public ManagerState() : this(WindowsServiceManager.IsAdministrator) { }

    internal ManagerState(bool administrator)
    {
        Administrator = administrator;
    }

    private string _portText = "8443";
    private bool _busy;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// While Loading is true, PortText stores new text without recomputing Dirty or notifying, so
    /// copying values in from a configuration does not mark them as edits.
    /// </summary>
    public bool Loading { get; set; }
    public bool Dirty { get; set; }
    public bool Administrator { get; }
    /// <summary>
    /// This is the state before the first query. Its Status matches neither "Stopped" nor
    /// "Running", so Start, Stop and Restart stay disabled until real state arrives.
    /// </summary>
    public ServerServiceState Service { get; set; } = new(false, "Not installed", "Not configured", "", "", "LocalSystem");
    public ServerConfigurationSnapshot? Configuration { get; set; }
    public bool LanAccessConfigured { get; set; }
    public bool RemoteAccessConfigured { get; set; }
    public string ServerPath { get; set; } = UiText.L("Select the published BellaVel.Server.exe to begin.");
    public string StatusMessage { get; set; } = UiText.L("Checking this PC…");
    public bool NewPassphrase { get; set; }
    public bool RestartRequired { get; set; }
    public string Fingerprint { get; set; } = UiText.L("Select a server to view its identity.");
    public string HealthStatus { get; set; } = UiText.L("Not tested");
    public string HealthMessage { get; set; } = UiText.L("This test verifies the local HTTPS endpoint against the server's saved certificate.");
    public string ConnectionDetails { get; set; } = UiText.L("Select a server to see its connection details.");
    public ServerManagementStatus? Management { get; set; }
    public ObservableCollection<RegisteredDeviceInfo> Devices { get; } = [];
    public ObservableCollection<InvitationInfo> Invitations { get; } = [];
    public ObservableCollection<EnrollmentRequestInfo> EnrollmentRequests { get; } = [];
    public bool CanConfigureEnrollment => CanManageChannels && Administrator;
    public bool EnrollmentDirty { get; set; }
    public bool CanSaveEnrollment => CanConfigureEnrollment && EnrollmentDirty;
    public bool CanReviewEnrollment => CanConfigureEnrollment && Management?.EnrollmentMode == EnrollmentMode.ManagerApproval;
    public ObservableCollection<ChannelInfo> Channels { get; } = [];
    public ObservableCollection<ChannelChoice> ChannelChoices { get; } = [];
    private ChannelInfo? _selectedChannel;
    public ChannelInfo? SelectedChannel
    {
        get => _selectedChannel;
        // The colour is formatted as six uppercase hex digits, so 0x6495ED becomes "#6495ED". A
        // null selection leaves the last name and colour in the edit boxes.
        set { _selectedChannel = value; if (value is not null) { ChannelName = value.Name; ChannelColor = $"#{value.Color:X6}"; } Notify(); }
    }
    private string _channelName = "";
    public string ChannelName
    {
        get => _channelName;
        // Raises only ChannelDirty, so the save state follows typing without a full Notify.
        set { _channelName = value; PropertyChanged?.Invoke(this, new(nameof(ChannelDirty))); }
    }
    private string _channelColor = "#6495ED";
    public string ChannelColor
    {
        get => _channelColor;
        set
        {
            // An unchanged value returns early, so none of the three notifications fire.
            if (_channelColor == value) { return; }
            _channelColor = value; PropertyChanged?.Invoke(this, new(nameof(ChannelColor))); PropertyChanged?.Invoke(this, new(nameof(ChannelColorBrush))); PropertyChanged?.Invoke(this, new(nameof(ChannelDirty)));
        }
    }
    /// <summary>
    /// Trims spaces and every leading '#'. Only exactly six hex digits in either case give a value,
    /// so " #00ff80 " gives 0x00FF80, while "#FFF" or "#GG0000" give null.
    /// </summary>
    internal uint? ChannelColorValue =>
        ChannelColor.Trim().TrimStart('#') is { Length: 6 } value &&
        uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var color)
            ? color
            : null;
    /// <summary>
    /// Splits the 24-bit value by shifting 16, 8 and 0 bits, and the byte casts drop higher bits:
    /// 0x6495ED gives red 0x64, green 0x95, blue 0xED. Unparsable text shows as transparent.
    /// </summary>
    public System.Windows.Media.Brush ChannelColorBrush => ChannelColorValue is { } color
        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color))
        : System.Windows.Media.Brushes.Transparent;
    /// <summary>
    /// The name comparison is trimmed and case-sensitive, while the colour comparison is trimmed
    /// and case-insensitive. So "#6495ed" against a stored 0x6495ED is not dirty. With no selected
    /// channel, this is false.
    /// </summary>
    public bool ChannelDirty => SelectedChannel is { } channel && (ChannelName.Trim() != channel.Name || !ChannelColor.Trim().Equals($"#{channel.Color:X6}", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Compares as sets, so order and repeated ids in the device's list don't count as changes.
    /// </summary>
    public bool DeviceChannelsDirty => SelectedDevice is { } device && !device.ChannelIds.ToHashSet().SetEquals(ChosenChannelIds);
    public Guid[] ChosenChannelIds => ChannelChoices.Where(c => c.IsSelected).Select(c => c.Id).ToArray();
    /// <summary>
    /// Channel, enrollment, invitation and license actions all rest on this: idle, configuration
    /// loaded, no unsaved settings and a loaded management status.
    /// </summary>
    public bool CanManageChannels => CanRefreshDevices && Management is not null;
    public bool CanChangeChannel => CanManageChannels && SelectedChannel is not null;
    /// <summary>
    /// With zero chosen channels, assignment is disabled.
    /// </summary>
    public bool CanAssignChannels => CanManageChannels && SelectedDevice is not null && ChosenChannelIds.Length != 0;
    public EnrollmentInvitation? IssuedInvitation { get; set; }
    public RegisteredDeviceInfo? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            _selectedDevice = value;
            if (value is not null)
            {
                // Selecting a device ticks exactly the channel choices it belongs to. Clearing the
                // selection leaves the ticks as they were.
                foreach (var choice in ChannelChoices) { choice.IsSelected = value.ChannelIds.Contains(choice.Id); }
            }
            Notify();
        }
    }
    private RegisteredDeviceInfo? _selectedDevice;
    public InvitationInfo? SelectedInvitation
    {
        get => _selectedInvitation;
        set { _selectedInvitation = value; Notify(); }
    }
    private InvitationInfo? _selectedInvitation;
    public string InvitationText { get; set; } = "";
    public string ManagementNote { get; set; } = UiText.L("Start the updated server, then refresh devices. This uses a protected local Windows channel.");
    /// <summary>
    /// "free" and "complimentary" get their own labels, and any other LicenseKind text shows as
    /// purchased. An active test license replaces the kind label entirely.
    /// </summary>
    public string CapacityStatus => Management is null
        ? UiText.L("Device registry not loaded")
        : Management.TestLicenseActive
            ? UiText.F($"TEST license · {Management.RegisteredCount} of {Management.Capacity} devices registered · {Management.ConnectedCount} connected")
            : UiText.F($"{(Management.LicenseKind == "free" ? UiText.L("Free license") : Management.LicenseKind == "complimentary" ? UiText.L("Complimentary license") : UiText.L("Purchased license"))} · {Management.RegisteredCount} of {Management.Capacity} devices registered · {Management.ConnectedCount} connected");
    /// <summary>
    /// Arms are tried in order. A non-empty LicenseError wins over an active test license, which in
    /// turn wins over the free and licensed texts.
    /// </summary>
    public string LicenseDetails => Management switch
    {
        null => "",
        { LicenseError.Length: > 0 } status => UiText.L("License needs attention: ") + status.LicenseError,
        { TestLicenseActive: true } status => UiText.F($"Test purchase only. Expires {status.LicenseExpiresUtc:u}. Your permanent license is preserved separately."),
        _ => Management.LicenseKind == "free"
            ? UiText.L("Three free registered devices. No account or internet connection is needed.")
            : UiText.F($"Licensed to {Management.Licensee} · revision {Management.LicenseRevision}. Verified locally; no online check is required.")
    };
    public bool CanLicense => CanRefreshDevices && Management is not null;
    public string ServerIdText => Management?.ServerId.ToString() ?? UiText.L("Not loaded");
    public string ServerIdLabel => UiText.F($"Server ID: {ServerIdText}");
    /// <summary>
    /// This is CanReload with no unsaved settings, so any pending settings edit blocks the whole
    /// device section.
    /// </summary>
    public bool CanRefreshDevices => CanReload && !Dirty;
    /// <summary>
    /// The null-forgiving access is covered by CanManageChannels, which already requires
    /// Management. Invitations stop once the registered count reaches capacity, for example 3 of 3.
    /// </summary>
    public bool CanInvite => CanManageChannels && ChosenChannelIds.Length != 0 && Management!.RegisteredCount < Management.Capacity;
    public bool CanReleaseDevice => CanRefreshDevices && Management is not null && SelectedDevice is not null;
    public bool CanCancelInvitation => CanRefreshDevices && Management is not null && SelectedInvitation is not null;
    /// <summary>
    /// Compares against the current clock on each read. An invitation that expires while shown only
    /// appears uncopyable after something triggers a re-read, such as Notify.
    /// </summary>
    public bool CanCopyInvitation => Idle && IssuedInvitation is not null && IssuedInvitation.ExpiresUtc > DateTimeOffset.UtcNow;
    /// <summary>
    /// Also needs a saved passphrase, besides a live invitation and administrator access.
    /// </summary>
    public bool CanCreateInvitationEmail => CanCopyInvitation && Administrator && !Dirty && Configuration?.HasPassphrase == true;
    public bool Busy
    {
        get => _busy;
        set { _busy = value; Notify(); }
    }
    public string PortText
    {
        get => _portText;
        // Equal text returns early. While Loading, the value is stored without any dirty check or
        // notification.
        set { if (_portText == value) { return; } _portText = value; if (!Loading) { UpdateSettingsDirty(); } }
    }

    public void UpdateSettingsDirty()
    {
        // Dirty is set when a new passphrase is pending, when the port text is not plain digits,
        // or when it differs from the saved port. NumberStyles.None rejects signs, spaces and
        // separators, so " 8443" or "+8443" count as changed even when the saved port is 8443.
        // Overflowing text such as "99999999999" also fails the parse. With no configuration,
        // comparing against null always makes it dirty.
        Dirty = NewPassphrase || !int.TryParse(PortText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port != Configuration?.Port;
        Notify();
    }

    public bool Idle => !Busy;
    /// <summary>
    /// Service.Matches decides whether the installed service runs this configuration's executable.
    /// </summary>
    public bool MatchesService => Configuration is not null && Service.Matches(Configuration.ExecutablePath);
    public bool CanReload => Idle && Configuration is not null;
    /// <summary>
    /// A null configuration yields null here, which fails the comparison with "", so editing needs
    /// a loaded, non-read-only configuration.
    /// </summary>
    public bool CanEdit => Idle && Administrator && Configuration?.ReadOnlyReason == "";
    public bool CanSave => CanEdit && Dirty;
    public bool CanCopyPassphrase => Idle && NewPassphrase;
    /// <summary>
    /// Install is refused while Management is loaded, because a loaded status without an installed
    /// service means a console or test server is already answering.
    /// </summary>
    public bool CanInstall => CanEdit && !Service.Installed && Management is null && !Dirty && Configuration?.HasPassphrase == true;
    /// <summary>
    /// Status is compared against the untranslated strings "Stopped" and "Running", while
    /// ServiceStatus shows the translated text.
    /// </summary>
    public bool CanStart => Idle && Administrator && MatchesService && !Dirty && Service.Status == "Stopped";
    public bool CanStop => Idle && Administrator && MatchesService && Service.Status == "Running";
    public bool CanRestart => CanStop && !Dirty;
    public bool CanFirewall => CanEdit && MatchesService && !Dirty;
    public bool CanTest => CanReload && !Dirty && Configuration?.ReadOnlyReason == "";
    public string AccessLevel => Administrator ? UiText.L("Administrator access") : UiText.L("Standard access · service/settings changes require administrator");
    public string ServiceStatus => UiText.L(Service.Status);
    public string ServiceStartup => UiText.L(Service.Startup);
    public string DataDirectory => Configuration?.DataDirectory ?? UiText.L("Not selected");
    public string PassphraseHint =>
        Configuration is { HasPassphrase: true }
            ? UiText.L("A passphrase is configured. Leave this box empty to keep it.")
            : UiText.L("Set at least 8 characters. The generated option uses a strong random phrase.");

    /// <summary>
    /// Arms are checked in order, so a read-only reason hides the administrator, unsaved and
    /// restart notes.
    /// </summary>
    public string ConfigurationNote => Configuration switch
    {
        null => UiText.L("Select a published server folder first."),
        { ReadOnlyReason.Length: > 0 } => Configuration.ReadOnlyReason,
        _ when !Administrator => UiText.L("Run as administrator to save server settings."),
        _ when Dirty => UiText.L("Unsaved changes. Save settings before starting, restarting or testing the server."),
        _ when RestartRequired => UiText.L("Settings saved. Restart the service to apply them."),
        _ => UiText.L("Saved to appsettings.Production.json; publishing the server will not overwrite this file.")
    };

    /// <summary>
    /// When no service is installed but a management status is loaded, a server is answering
    /// outside the service.
    /// </summary>
    public string ServiceNote => Service.Installed switch
    {
        false when Management is not null => UiText.L("This server is running as a local console/test process. Use its Stop-TestServer.ps1 before installing a Windows service, then reload settings."),
        false => UiText.L("Save a passphrase, then install the service. It will start automatically with Windows; use Start to run it now."),
        true when Configuration is not null && !MatchesService => UiText.L("Another server folder is installed as the service. Browse to its executable to manage it."),
        true => UiText.F($"Service: {WindowsServiceManager.ServiceName}. Service controls affect connected clients.")
    };

    /// <summary>
    /// Builds a new dictionary on each read, keyed by action name. Or returns the first non-empty
    /// blocking reason, otherwise the normal text.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> Hints
    {
        get
        {
            static string Or(string reason, string normal) => reason.Length > 0 ? reason : normal;
            // Reasons cascade. Busy outranks a missing configuration, which outranks missing
            // administrator rights or a read-only reason, which outranks the service checks.
            var busy = Busy ? UiText.L("Wait for the current operation to finish.") : "";
            var loaded = busy.Length > 0 ? busy : Configuration is null ? UiText.L("Choose a published server first.") : "";
            // Configuration is non-null here because an empty loaded reason means it was found. An
            // empty ReadOnlyReason leaves no blocker.
            var administrator = loaded.Length > 0 ? loaded : !Administrator ? UiText.L("Run Server Manager as administrator to change this setting.") : Configuration!.ReadOnlyReason;
            // This branch skips the administrator check, so device, license, invitation and test
            // hints don't ask for administrator rights.
            var unsaved = loaded.Length > 0 ? loaded : Dirty ? UiText.L("Save or reload your settings first.") : "";
            // For example, when idle, elevated and installed but registered with another
            // executable, Start, Stop, Restart, Firewall and RemoteAccess all show the
            // other-folder message.
            var service = administrator.Length > 0 ? administrator : !Service.Installed ? UiText.L("Install the server service first.") : !MatchesService ? UiText.L("Another server folder is installed as the service. Browse to its executable to manage it.") : "";
            return new System.Collections.Generic.Dictionary<string, string>
            {
                ["Idle"] = Or(busy, UiText.L("Ready.")),
                ["Edit"] = Or(administrator, UiText.L("Edit this server's settings.")),
                ["Install"] = Or(administrator, Service.Installed ? UiText.L("The Windows service is already installed.") : Management is not null ? UiText.L("Stop the console/test server before installing a service.") : Dirty ? UiText.L("Save the settings first.") : Configuration?.HasPassphrase != true ? UiText.L("Save a shared passphrase before installing the service.") : UiText.L("Install the automatic Windows service.")),
                ["Start"] = Or(service, Dirty ? UiText.L("Save the settings first.") : Service.Status != "Stopped" ? UiText.L("The service must be stopped before it can be started.") : UiText.L("Start the service.")),
                ["Stop"] = Or(service, Service.Status != "Running" ? UiText.L("The service is not running.") : UiText.L("Stop the service and disconnect clients.")),
                ["Restart"] = Or(service, Dirty ? UiText.L("Save the settings first.") : Service.Status != "Running" ? UiText.L("Start the service before restarting it.") : UiText.L("Restart the service and disconnect clients.")),
                ["Save"] = Or(administrator, Dirty ? UiText.L("Save the edited settings.") : UiText.L("There are no unsaved changes.")),
                ["Reload"] = Or(loaded, UiText.L("Reload the saved settings.")),
                ["Firewall"] = Or(service, Dirty ? UiText.L("Save the settings first.") : UiText.L("Allow this server on the private local network.")),
                ["RemoteAccess"] = Or(service, Dirty ? UiText.L("Save the settings first.") : UiText.L("Set up remote access")),
                ["Test"] = Or(unsaved, Configuration?.ReadOnlyReason is { Length: > 0 } reason ? reason : UiText.L("Test this server's local HTTPS endpoint.")),
                ["CopyPassphrase"] = Or(busy, NewPassphrase ? UiText.L("Copy the new passphrase.") : UiText.L("Enter or generate a new passphrase first.")),
                ["Devices"] = Or(unsaved, UiText.L("Refresh this server's device registry.")),
                ["License"] = Or(unsaved, Management is null ? UiText.L("Refresh devices to load the server's identity first.") : UiText.L("Manage this server's license.")),
                ["Invite"] = Or(unsaved, Management is null ? UiText.L("Refresh devices first.") : Management.RegisteredCount >= Management.Capacity ? UiText.L("All device seats are registered. Release a device or import a larger license.") : UiText.L("Create a one-use invitation.")),
                ["Release"] = Or(unsaved, Management is null ? UiText.L("Refresh devices first.") : SelectedDevice is null ? UiText.L("Select a registered device first.") : UiText.L("Release the selected device's seat.")),
                ["CancelInvitation"] = Or(unsaved, Management is null ? UiText.L("Refresh devices first.") : SelectedInvitation is null ? UiText.L("Select a pending invitation first.") : UiText.L("Cancel the selected invitation.")),
                ["CopyInvitation"] = Or(busy, CanCopyInvitation ? UiText.L("Copy the new invitation.") : UiText.L("Create a new, unexpired invitation first.")),
                ["InvitationEmail"] = Or(unsaved, !Administrator ? UiText.L("Run Server Manager as administrator to change this setting.") : CanCopyInvitation ? UiText.L("Create copyable email") : UiText.L("Create a new, unexpired invitation first.")),
            };
        }
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, which is how all the
    /// computed properties get re-read.
    /// </summary>
    public void Notify() => PropertyChanged?.Invoke(this, new(string.Empty));
}
