using System.Windows.Threading;
using BellaVel.Core.Protocol;
using Microsoft.Win32;

namespace BellaVel.Desktop.Services;

/// <summary>
/// Sets the user's status to Away when the session is locked, disconnected or suspended, and back to
/// Available when they return: a resume counts as returning only while the session is not locked.
/// </summary>
public sealed class AwayWatcher : IDisposable
{
    private readonly Dispatcher _dispatcher;

    private readonly Func<UserStatus> _current;

    private readonly Action<UserStatus> _set;

    /// <summary>
    /// Away may go back to Available only once we put it there.
    /// </summary>
    /// <remarks>Otherwise unlocking the screen would hand the user back to everyone - they may have
    /// set Away by hand, and a tool must not volunteer an "I'm back" they did not say.</remarks>
    private bool _weSetIt;

    /// <summary>
    /// Set while the session is locked, disconnected or logged off, so waking the machine does not
    /// hand the user back before they return to the session.
    /// </summary>
    private bool _sessionAway;

    private bool _disposed;

    public AwayWatcher(Dispatcher dispatcher, Func<UserStatus> current, Action<UserStatus> set)
    {
        this._dispatcher = dispatcher;
        this._current = current;
        this._set = set;
        SystemEvents.SessionSwitch += this.OnSessionSwitch;
        SystemEvents.PowerModeChanged += this.OnPowerModeChanged;
    }

    /// <summary>
    /// Locking, disconnecting and logging off count as leaving; their counterparts as returning.
    /// </summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
            case SessionSwitchReason.SessionLogoff:
                this._sessionAway = true;
                this.Leave();
                break;
            case SessionSwitchReason.SessionUnlock:
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
            case SessionSwitchReason.SessionLogon:
                this._sessionAway = false;
                this.Return();
                break;
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Resume:
                if (!this._sessionAway)
                {
                    this.Return();
                }
                break;
            case PowerModes.Suspend:
                this.Leave();
                break;
        }
    }

    private void Leave() => this.OnUi(() =>
    {
        if (this._current() != UserStatus.Available)
        {
            return;
        }
        this._weSetIt = true;
        this._set(UserStatus.Away);
    });

    private void Return() => this.OnUi(() =>
    {
        if (!this._weSetIt)
        {
            return;
        }
        this._weSetIt = false;
        if (this._current() == UserStatus.Away)
        {
            this._set(UserStatus.Available);
        }
    });

    private void OnUi(Action action)
    {
        if (!this._disposed)
        {
            this._dispatcher.BeginInvoke(action);
        }
    }

    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }
        this._disposed = true;
        SystemEvents.SessionSwitch -= this.OnSessionSwitch;
        SystemEvents.PowerModeChanged -= this.OnPowerModeChanged;
    }
}
