/*
 * Keeps one copy of the client per profile folder in a Windows session. The claim is a named
 * mutex whose name comes from the folder, so a --profile test copy runs beside the normal one but
 * not beside a second copy of itself. The mutex is only held open, never owned, so the claim can
 * be released from any thread. A later copy signals a named event of the same folder, which the
 * first copy waits on to bring its window back.
 */
using System.Security.Cryptography;
using System.Text;
using BellaVel.Desktop.Settings;

namespace BellaVel.Desktop.Services;

/// <summary>The single-instance claim of one profile folder.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _claim;
    private readonly EventWaitHandle _show;
    private RegisteredWaitHandle? _listening;

    private SingleInstance(string name)
    {
        _claim = new Mutex(false, name, out var createdNew);
        IsFirst = createdNew;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
    }

    /// <summary>Claims the profile folder, or the default settings folder for null.</summary>
    public static SingleInstance Claim(string? profile)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile ?? ClientSettings.DefaultSettingsFolder));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToUpperInvariant())));
        return new SingleInstance(@"Local\BellaVel.Desktop." + hash[..32]);
    }

    /// <summary>True when no other copy holds this folder.</summary>
    public bool IsFirst { get; }

    /// <summary>Asks the copy that holds the folder to show its window.</summary>
    public void AskExistingToShow() => _show.Set();

    /// <summary>Runs the action, on a worker thread, each time a later copy asks to be shown.</summary>
    public void OnShowRequested(Action show) =>
        _listening = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => show(), null, Timeout.Infinite, false);

    public void Dispose()
    {
        _listening?.Unregister(null);
        _show.Dispose();
        _claim.Dispose();
    }
}
