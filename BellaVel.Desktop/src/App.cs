/*
 * Runs the client's whole lifetime. Startup checks an optional --profile folder, claims the
 * single-instance slot and loads settings. It repeats setup until the file folders can be
 * prepared, then builds the client, view model and main window and awaits the connection task. The
 * client, instance claim, view model and startup task are kept in fields so that quit, restart and
 * exit can do the same steps in order: cancel the startup token, await the task, keep the draft,
 * dispose the client, release the claim and shut down.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BellaVel.Core.Enrollment;
using BellaVel.Desktop.Services;
using BellaVel.Desktop.Settings;
using BellaVel.Desktop.ViewModels;
using BellaVel.Desktop.Views;
using BellaVel.Transport.Security;
using Microsoft.Win32;
using UiText = BellaVel.Core.Localization.UiText;

namespace BellaVel.Desktop;

public partial class App : Application
{
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version is { } version
        ? version.ToString(version.Build > 0 ? 3 : 2) : "7.0";

    BellaVelClient? _client;
    SingleInstance? _instance;
    MainViewModel? _model;
    /// <summary>
    /// One token shared by quit, restart and exit to stop the running startup task.
    /// </summary>
    readonly CancellationTokenSource _startupStop = new();
    Task? _startupTask;

    protected override async void OnStartup(StartupEventArgs e)
    {
        UiText.InitializeApplicationLanguage();
        base.OnStartup(e);
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        string? profile = null;
        if (e.Args.Length > 0)
        {
            // Arguments must be exactly --profile and a fully qualified path; a relative path or
            // any extra argument ends the app with a message.
            if (e.Args.Length != 2 || e.Args[0] != "--profile" || !Path.IsPathFullyQualified(e.Args[1]))
            {
                MessageBox.Show(UiText.L("Use --profile followed by a separate absolute test folder."), "BellaVel");
                Shutdown();
                return;
            }

            profile = e.Args[1];
        }

        new SafetyNet(profile ?? ClientSettings.DefaultSettingsFolder, () => MainWindow?.IsLoaded == true,
            () => _model?.KeepDraftNow()).Install(this);

        // The profile is passed to the claim; a second copy asks the running one to show itself
        // and exits.
        _instance = SingleInstance.Claim(profile);
        if (!_instance.IsFirst) { _instance.AskExistingToShow(); Shutdown(); return; }

        ClientSettings settings;
        // Only migration or enrollment failures are caught here, and each ends startup with its
        // own message; other exceptions propagate.
        try { settings = profile is null ? ClientSettings.Load() : ClientSettings.LoadProfile(profile); }
        catch (Exception ex) when (ex is SettingsMigrationException or EnrollmentException)
        {
            MessageBox.Show(ex.Message, UiText.L("BellaVel - settings not moved"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        if (!settings.IsComplete && new SetupWindow(settings).ShowDialog() is not true)
        {
            Shutdown();
            return;
        }

        // Each failed folder preparation reopens setup, so the user can keep choosing another file
        // root until it works or they cancel.
        while (!TryPrepareFolders(settings))
        {
            if (new SetupWindow(settings).ShowDialog() is not true)
            {
                Shutdown();
                return;
            }
        }

        Notifier.CustomSoundFolder = Path.Combine(settings.ResolvedFileRoot, "sounds");
        _client = new BellaVelClient(settings);
        var model = _model = new MainViewModel(_client, settings, Dispatcher);
        var window = new MainWindow(model, settings);
        MainWindow = window;
        if (profile is not null)
            window.Title += UiText.L(" · Test profile");
        // From here on, closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        // Show requests are marshalled onto the window's dispatcher before restoring it.
        _instance.OnShowRequested(() => window.Dispatcher.Invoke(() => Notifier.Restore(window)));
        // History is loaded before the connection starts.
        model.LoadHistory();
        _startupTask = model.StartAsync(_startupStop.Token);
        await _startupTask;
    }

    /// <summary>
    /// Returns false only for I/O, access, argument or unsupported-path errors, after naming the
    /// folder that failed; any other exception escapes to OnStartup.
    /// </summary>
    static bool TryPrepareFolders(ClientSettings settings)
    {
        try
        {
            settings.PrepareFileFolders();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException)
        {
            MessageBox.Show(
                UiText.F($"BellaVel cannot use {settings.ResolvedFileRoot}.\n\n{ex.Message}\n\nChoose another folder."),
                UiText.L("BellaVel - folder unavailable"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    public static void ReportPinMismatch(CertificatePinMismatchException ex)
        => MessageBox.Show(ex.Message, UiText.L("BellaVel - server certificate changed"), MessageBoxButton.OK, MessageBoxImage.Warning);

    public async Task QuitForUpdateAsync()
    {
        // The startup task is cancelled and awaited before the client is disposed, so StartAsync
        // is not still using a disposed client.
        _startupStop.Cancel();
        if (_startupTask is not null) await _startupTask;
        _model?.KeepDraftNow();
        if (_client is not null)
        {
            await _client.DisposeAsync();
            // Clearing the field stops OnExit from disposing the client a second time.
            _client = null;
        }

        _instance?.Dispose();
        _instance = null;
        Shutdown();
    }

    public async Task RestartClientAsync()
    {
        _startupStop.Cancel();
        if (_startupTask is not null)
            await _startupTask;
        _model?.KeepDraftNow();
        if (_client is not null)
        {
            await _client.DisposeAsync();
            _client = null;
        }

        _instance?.Dispose();
        _instance = null;
        // Under the dotnet host, the assembly path is added as the first argument so the host can
        // relaunch the app; the current arguments, including --profile, follow it.
        var executable = Environment.ProcessPath
                         ?? Path.Combine(AppContext.BaseDirectory, "BellaVel.Desktop.exe");
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(App).Assembly.Location);
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
            start.ArgumentList.Add(argument);
        try
        {
            // Shutdown runs in the finally block whether or not the new process started; a failed
            // start first shows a message.
            Process.Start(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(UiText.L("Settings were saved, but BellaVel could not restart. Open BellaVel again to connect."),
                "BellaVel");
        }
        finally
        {
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Repeats the cleanup for a plain window close; after quit or restart the fields are
        // already null, so nothing is disposed twice. The application ends once OnExit returns,
        // so the dispatcher is kept running in a nested frame until the cleanup has finished.
        var cleanup = new DispatcherFrame();
        _ = CleanUpAsync();
        Dispatcher.PushFrame(cleanup);
        base.OnExit(e);

        async Task CleanUpAsync()
        {
            try
            {
                _startupStop.Cancel();
                if (_startupTask is not null)
                    await _startupTask;
                if (_client is not null)
                    await _client.DisposeAsync();
                _instance?.Dispose();
            }
            finally
            {
                cleanup.Continue = false;
            }
        }
    }
}
