/*
 * Starts the server manager: applies the saved light or dark theme to the application resources
 * and opens the main window for the server given on the command line, if any. A launch with no
 * saved appearance counts as the first one; its choice is saved at once, so later launches open
 * with the sections collapsed.
 */
using System.Windows;
using BellaVel.Core.Localization;

namespace BellaVel.ServerManager;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        UiText.InitializeApplicationLanguage();
        base.OnStartup(e);
        var preferences = new ManagerPreferences(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoNia", "BellaVel Server Manager"));
        var (firstLaunch, light) = preferences.Load();
        if (firstLaunch) preferences.Save(light);
        ManagerTheme.Apply(Resources, light);
        new MainWindow(new ManagerState(), e.Args.FirstOrDefault(), firstLaunch, light, preferences).Show();
    }
}
