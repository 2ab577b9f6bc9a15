/*
 * Runs the update dialog. On load it checks the stable channel, shows the result and the notes,
 * and enables the install button only when a newer release is found. Begin and End bracket every
 * check or download: a non-null _operation marks the dialog busy, blocks a second operation and
 * turns the close button into cancel. Installing downloads the file into a new folder with
 * restricted access rules and hashes it again. It then starts the installer for a registered copy,
 * or opens the folder for a portable one.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using BellaVel.Core.Updates;
using BellaVel.Core.Localization;
using static BellaVel.Core.Localization.UiText;
using System.Windows.Controls;
using System.Windows.Media;

namespace BellaVel.Updates;

public partial class UpdateWindow : Window
{
    private readonly UpdateInstallation _installation;
    private readonly UpdateClient _client = new();
    private CancellationTokenSource? _operation;
    private UpdateRelease? _release;
    /// <summary>
    /// Set when the dialog should close as soon as the running operation ends, either at the user's
    /// request or after the installer has started.
    /// </summary>
    private bool _closeRequested;
    public bool InstallerStarted { get; private set; }
    /// <summary>
    /// Called before installing into a registered copy. Returning false stops the install, while a
    /// null callback lets it go ahead.
    /// </summary>
    public Func<bool>? ConfirmInstall { get; init; }

    public UpdateWindow(UpdateInstallation installation, bool lightTheme = false)
    {
        _installation = installation;
        InitializeComponent();
        if (lightTheme)
        {
            // These replace the dark brushes declared in the window resources. The XAML binds them
            // as dynamic resources, so the new values take effect.
            SetBrush("UpdateBackground", "#EFF2F6");
            SetBrush("UpdateText", "#202A39");
            SetBrush("UpdateMuted", "#4A5A6F");
            SetBrush("UpdateButton", "#DFE8F6");
            SetBrush("UpdateButtonText", "#202A39");
            SetBrush("UpdateButtonHover", "#C9DBF3");
        }
        Heading.Text = installation.Product == "desktop" ? L("BellaVel Desktop updates") : L("BellaVel Server updates");
        Current.Text = installation.Product == "desktop" ? F($"Installed version: {installation.Version}") :
            F($"Server: {installation.Version} · Manager: {installation.ManagerVersion!}");
        Impact.Text = installation.Product == "desktop"
            ? L("Installing closes Desktop and interrupts active transfers. Your settings, registered seat, chat history and files are kept.")
            : L("Installing restarts a running server and temporarily disconnects all clients. Settings, certificate, registered devices and licenses are kept. Plan a time when transfers are finished.");
        if (installation.InstallRoot is null)
        {
            Install.Content = L("Download installer");
            Impact.Text += L("\n\nThis is a portable or test copy. The button will download only. Run the installer separately when you are ready to choose its destination.");
        }
        Loaded += async (_, _) => await CheckAsync();
        // While an operation is running, the close is cancelled and the operation is signalled
        // instead. End calls Close again once the operation has finished unwinding.
        Closing += (_, e) =>
        {
            if (_operation is not null)
            {
                _closeRequested = true;
                _operation.Cancel();
                e.Cancel = true;
            }
        };
        Closed += (_, _) => _client.Dispose();
    }

    private void SetBrush(string key, string hex) => Resources[key] =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    private void Begin()
    {
        _operation = new CancellationTokenSource();
        Check.IsEnabled = Install.IsEnabled = false;
        CloseButton.Content = L("Cancel");
    }

    private void End()
    {
        _operation?.Dispose();
        _operation = null;
        Check.IsEnabled = true;
        // Install stays disabled unless the last check found a newer release.
        Install.IsEnabled = _release is not null;
        CloseButton.Content = L("Close");
        if (_closeRequested) Close();
    }

    private async Task CheckAsync()
    {
        if (_operation is not null) return;
        _release = null;
        Notes.Text = "";
        Progress.Visibility = Visibility.Hidden;
        Status.Text = L("Checking the GarnoNia website…");
        Begin();
        try
        {
            var feed = await _client.CheckAsync("stable", _operation!.Token);
            // SingleOrDefault throws if the feed lists two releases for the same product, and that
            // error ends up as the generic message below.
            var release = feed.Releases.SingleOrDefault(r => r.Product == _installation.Product);
            if (release is null)
            {
                Status.Text = L("No release is listed for this app in this channel.");
            }
            else if (UpdateFeed.IsNewer(release, _installation.Version, _installation.ManagerVersion))
            {
                _release = release;
                Status.Text = F($"Version {release.Version} is available · {release.Bytes / 1_048_576.0:0.0} MB");
                Notes.Text = (_installation.Product == "server" ? F($"Includes Manager {release.ManagerVersion}. Requires Desktop {release.MinimumDesktopVersion} or later.\n\n") : "") + release.Notes;
            }
            else
            {
                // IsNewer rejected the release, yet if the server or manager version in the bundle
                // is still higher than the installed one, the bundle is reported as a downgrade
                // rather than as up to date.
                Status.Text = _installation.Product == "server" &&
                    (UpdateFeed.ParseVersion(release.Version) > _installation.Version ||
                     UpdateFeed.ParseVersion(release.ManagerVersion) > _installation.ManagerVersion)
                    ? L("No compatible update is available: this bundle would downgrade a server component.")
                    : L("You are up to date for this channel.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes either from Closing, which sets _closeRequested first, or from
            // the client's own timeout.
            Status.Text = _closeRequested ? L("Cancelled.") : L("The update check timed out. Try again.");
        }
        catch (Exception error)
        {
            Status.Text = L("Could not check for updates. ") + SafeError(error);
        }
        finally { End(); }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var release = _release;
        if (release is null || _operation is not null) return;
        if (_installation.InstallRoot is not null && ConfirmInstall?.Invoke() == false) return;
        Begin();
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;
        Status.Text = L("Downloading and verifying the installer…");
        try
        {
            // Each attempt gets a new folder, so a file left from an earlier attempt never
            // collides with CreateNew.
            var directory = UpdateClient.CreateDownloadDirectory();
            var path = await _client.DownloadAsync(release, directory,
                new Progress<double>(p => Progress.Value = p), _operation!.Token);
            // If the user closed the dialog during the download, nothing more runs, and End in the
            // finally block completes the close.
            if (_closeRequested) return;
            if (_installation.InstallRoot is null)
            {
                Status.Text = L("Installer downloaded and verified.");
                DownloadNote.Text = L("Saved to: ") + path;
                // Portable copies stop here, and the folder is opened through the shell so the
                // user can run the installer.
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
                return;
            }
            // The file is hashed again just before it is started. The stream opened with
            // FileShare.Read stays open across Process.Start, so no other handle can open the file
            // for writing in between.
            await using (var verified = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var file = Convert.ToHexString(await SHA256.HashDataAsync(verified, _operation.Token));
                if (!file.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(L("The downloaded installer changed. Nothing was installed."));
                // InstallerStart throws InvalidOperationException if the registration has changed
                // since the window opened.
                if (Process.Start(_installation.InstallerStart(path)) is null)
                    throw new InvalidOperationException(L("Windows did not start the installer."));
                InstallerStarted = true;
                // InstallerStarted tells the caller that the installer is running, and
                // _closeRequested makes End shut the window.
                _closeRequested = true;
            }
        }
        catch (OperationCanceledException)
        {
            Status.Text = _closeRequested ? L("Cancelled.") : L("The download timed out. Try again.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            Status.Text = L("Installation cancelled. BellaVel is still running.");
        }
        catch (Exception error)
        {
            Status.Text = L("Could not install the update. ") + SafeError(error);
        }
        finally { End(); }
    }

    /// <summary>
    /// Only the messages of these two exception types are shown. Others, such as
    /// HttpRequestException from a failed status, get a generic line.
    /// </summary>
    private static string SafeError(Exception error) => error is InvalidDataException or InvalidOperationException
        ? error.Message : L("Check your internet connection and try again. Nothing was installed.");

    /// <summary>
    /// CheckAsync returns at once while another operation is running.
    /// </summary>
    private async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
