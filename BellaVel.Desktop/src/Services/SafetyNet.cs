/*
 * The last catch for errors nothing else handled. Each one is written with its time to error.log
 * in the settings folder, and the unsent draft is kept. An error on the UI thread is then shown:
 * once the main window is up the client carries on, while an error before that ends the start,
 * since there is no window to carry on with. Errors of worker threads and of tasks nobody awaited
 * are only written down.
 */
using System.Windows;
using System.Windows.Threading;
using BellaVel.Core.Localization;

namespace BellaVel.Desktop.Services;

/// <summary>Logs unhandled exceptions and keeps the draft.</summary>
public sealed class SafetyNet
{
    private const string LogFileName = "error.log";

    private readonly string _log;
    private readonly Func<bool> _mainWindowLoaded;
    private readonly Action _keepDraft;

    public SafetyNet(string folder, Func<bool> mainWindowLoaded, Action keepDraft)
    {
        _log = Path.Combine(folder, LogFileName);
        _mainWindowLoaded = mainWindowLoaded;
        _keepDraft = keepDraft;
    }

    public void Install(Application application)
    {
        application.DispatcherUnhandledException += (_, e) => OnUiError(application, e);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Record(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Record(e.Exception);
            e.SetObserved();
        };
    }

    private void OnUiError(Application application, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        Record(e.Exception);
        if (_mainWindowLoaded())
        {
            MessageBox.Show(UiText.F($"Something went wrong, and BellaVel carried on. Your draft is kept.\n\n{e.Exception.Message}\n\nDetails are in {_log}."),
                "BellaVel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MessageBox.Show(UiText.F($"BellaVel could not start.\n\n{e.Exception.Message}\n\nDetails are in {_log}."),
            "BellaVel", MessageBoxButton.OK, MessageBoxImage.Error);
        application.Shutdown();
    }

    /// <summary>Writes the error down and keeps the draft; neither may fail in turn.</summary>
    private void Record(Exception error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_log)!);
            File.AppendAllText(_log, $"{DateTimeOffset.Now:O} {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nowhere to write it: the error is still handled.
        }
        try
        {
            _keepDraft();
        }
        catch (Exception)
        {
            // The draft keeper failing must not hide the error being handled.
        }
    }
}
