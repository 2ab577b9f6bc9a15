/*
 * The client's icon in the notification area, where the main window goes when it is closed. A
 * click on it, or its Open item, raises Activated; its Exit item raises ExitRequested. WPF has no
 * notification-area icon, so this one is Windows Forms'. It shows a plain Windows icon, which
 * turns to the information icon while messages are unread, and the tooltip counts them.
 */
using System.Drawing;
using System.Windows.Forms;
using BellaVel.Core.Localization;

namespace BellaVel.Desktop.Services;

/// <summary>The notification-area icon.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly string _tooltip;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();

    public TrayIcon(string tooltip)
    {
        _tooltip = tooltip;
        _menu.Items.Add(UiText.L("Open BellaVel"), null, (_, _) => Activated?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(UiText.L("Exit"), null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = tooltip, ContextMenuStrip = _menu, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                Activated?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    /// <summary>The user asked for the window.</summary>
    public event EventHandler? Activated;

    /// <summary>The user asked to quit.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Shows how many messages wait unread; 0 gives the plain icon and tooltip back.</summary>
    public void SetUnread(int count)
    {
        _icon.Icon = count > 0 ? SystemIcons.Information : SystemIcons.Application;
        _icon.Text = count > 0 ? UiText.F($"{_tooltip} - {count} unread") : _tooltip;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
