/*
 * Shows the invitation email rendered from the server's saved template, or from the default one,
 * and lets the administrator edit it. Save template stores the edited text with the invitation and
 * secrets put back as placeholders; Copy email puts the text itself on the clipboard while the
 * invitation is still valid.
 */
using System.Windows;
using BellaVel.Core.Localization;
using BellaVel.ServerManager.Services;

namespace BellaVel.ServerManager;

public partial class InvitationEmailWindow : Window
{
    private readonly InvitationEmailContent _content;
    private readonly InvitationEmailTemplateStore _templates;

    /// <summary>
    /// A saved template that cannot be read throws here, before the window is shown.
    /// </summary>
    internal InvitationEmailWindow(InvitationEmailContent content, InvitationEmailTemplateStore templates)
    {
        _content = content;
        _templates = templates;
        InitializeComponent();
        EmailText.Text = content.Render(templates.Load(content.DefaultTemplate));
        EmailStatus.Text = UiText.F($"The invitation expires {content.ExpiresUtc.ToLocalTime():f}.");
    }

    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _templates.Save(EmailText.Text, _content);
            EmailStatus.Text = UiText.L("Template saved for this server's next invitations. It holds no passphrase or invitation.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { EmailStatus.Text = ex.Message; }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_content.IsExpired)
        {
            EmailStatus.Text = UiText.L("This invitation has expired. Create a new invitation first.");
            return;
        }
        Clipboard.SetText(EmailText.Text);
        EmailStatus.Text = UiText.L("Email copied. It contains the shared passphrase; clipboard managers may retain it.");
    }
}
