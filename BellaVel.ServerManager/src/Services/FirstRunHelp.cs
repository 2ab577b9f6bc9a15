/*
 * Opens the localized help page in the default browser at most once per user, and records success
 * with a marker file under local application data. TryOpenWhenPublished builds the folder path and
 * hands the published flag and OpenHelp to TryOpenOnce.
 */
using System.IO;
using BellaVel.Core.Localization;

namespace BellaVel.ServerManager.Services;

internal static class FirstRunHelp
{
    /// <summary>
    /// Language "es" selects the Spanish page; every other language gets the default page.
    /// </summary>
    public static string HelpUrl => UiText.Language == "es"
        ? "https://www.garnoniallc.com/es/bellavel-server-manager-help.html"
        : "https://www.garnoniallc.com/bellavel-server-manager-help.html";

    public static bool HelpPagePublished => false;

    public static void OpenHelp()
    {
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(HelpUrl)
            {
                UseShellExecute = true
            });
    }

    public static void TryOpenWhenPublished()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "GarnoNia", "BellaVel Server Manager");
        try
        {
            TryOpenOnce(folder, HelpPagePublished, OpenHelp);
        }
        catch
        {
            // Help-page handoff must never affect service management.
        }
    }

    internal static bool TryOpenOnce(string folder,
        bool published, Action open)
    {
        if (!published)
            return false;
        Directory.CreateDirectory(folder);
        var marker = Path.Combine(folder, "help-opened-v1");
        FileStream stream;
        try
        {
            // CreateNew fails when the marker exists, so only the first caller proceeds;
            // FileShare.None holds the file exclusively while the page opens.
            stream = new FileStream(marker, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
        }
        catch (IOException) when (File.Exists(marker))
        {
            return false;
        }
        try
        {
            using (stream)
            {
                open();
            }
            return true;
        }
        catch
        {
            stream.Dispose();
            // Deleting the marker after a failed open lets a later run try again.
            File.Delete(marker);
            throw;
        }
    }
}
