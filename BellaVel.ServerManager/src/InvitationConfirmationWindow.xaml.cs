/*
 * Asks before an invitation is created, listing the channels it will grant. Only Create closes it
 * with a true DialogResult; Cancel, Escape and the close box leave it false.
 */
using System.Windows;

namespace BellaVel.ServerManager;

public partial class InvitationConfirmationWindow : Window
{
    internal InvitationConfirmationWindow(IReadOnlyList<string> channelNames)
    {
        InitializeComponent();
        ChannelNames.ItemsSource = channelNames;
    }

    private void Create_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
