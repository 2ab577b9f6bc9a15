using System.IO;
using System.Linq;
using System.Threading;

namespace BellaVel.Desktop.Settings;

/// <summary>
/// Moves BellaVel's settings from the folder earlier versions used, <c>%ProgramData%\garnonia\bellavel</c>,
/// into the current settings folder.
/// </summary>
internal static class SettingsMigration
{
    private const string SettingsFileName = "settings.json";

    // Names the folder earlier versions kept their settings in, when it was not the default one.
    private const string PointerFileName = "root.txt";

    private static readonly string[] StateFiles = ["history.db", "history.db-wal", "history.db-shm",
        "server-pins.json", "dictionary.txt"];
    private static readonly string[] FileFolders = ["sent", "received", "emojis", "sounds"];

    /// <summary>
    /// The per-machine folder the settings used to live in.
    /// </summary>
    public static string LegacyDefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "garnonia", "bellavel");

    /// <summary>
    /// Old-location-to-new-location migration.
    /// </summary>
    /// <remarks>
    /// <see cref="Move"/> never overwrites an existing destination and never merges into one.
    /// </remarks>
    public static void Run(string folder, string legacyDefaultRoot)
    {
        // An account that already has settings has nothing to carry.
        if (File.Exists(Path.Combine(folder, SettingsFileName)))
        {
            return;
        }

        var pointer = Path.Combine(legacyDefaultRoot, PointerFileName);

        // Whichever legacy location actually holds the settings.
        var legacyFolder = ReadPointer(pointer) ?? legacyDefaultRoot;

        if (!File.Exists(Path.Combine(legacyFolder, SettingsFileName)))
        {
            return;
        }

        // The file folders are carried only when they lived in the old default folder; folders kept
        // somewhere else stay where they are.
        string[] files = IsLegacyDefault(legacyFolder, legacyDefaultRoot)
            ? [.. StateFiles, .. FileFolders, SettingsFileName]
            : [.. StateFiles, SettingsFileName];

        try
        {
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                Move(Path.Combine(legacyFolder, file), Path.Combine(folder, file));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SettingsMigrationException(
                $"BellaVel now keeps its settings in {folder}, and could not finish moving them there " +
                $"from {legacyFolder}.\n\n{ex.Message}\n\nNothing has been lost: whatever did not move is " +
                $"still where it was, and BellaVel will carry on the next time it starts. If BellaVel is open in another Windows session, close it there first.", ex);
        }

        Tidy(pointer, legacyDefaultRoot);
    }

    /// <summary>
    /// Whether a remembered folder is nothing more than the old default folder, however it is
    /// spelled. Compared by full path, so trailing separators and relative segments do not matter.
    /// </summary>
    public static bool IsLegacyDefault(string path, string legacyDefaultRoot)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        try { return string.Equals(Normalized(path), Normalized(legacyDefaultRoot), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private static string Normalized(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

    private static string? ReadPointer(string pointer)
    {
        try
        {
            var text = File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : string.Empty;
            return text.Length > 0 ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Move one file or folder, never over an existing destination, retrying briefly while
    /// something else holds it.
    /// </summary>
    private static void Move(string from, string to)
    {
        var isFolder = Directory.Exists(from);
        if (!isFolder && !File.Exists(from))
        {
            return;                                                 // old folder holds no such state
        }
        if (File.Exists(to) || Directory.Exists(to))
        {
            return;
        }
        const int attempts = 3;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (isFolder)
                {
                    Directory.Move(from, to);
                }
                else
                {
                    File.Move(from, to);
                }
                return;
            }
            catch (IOException) when (attempt < attempts) { Thread.Sleep(250); }
        }
    }

    private static void Tidy(string pointer, string legacyDefaultRoot)
    {
        try
        {
            File.Delete(pointer);
            DeleteIfEmpty(legacyDefaultRoot);
            DeleteIfEmpty(Path.GetDirectoryName(legacyDefaultRoot));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void DeleteIfEmpty(string? folder)
    {
        if (folder is null || !Directory.Exists(folder))
        {
            return;
        }
        if (Directory.EnumerateFileSystemEntries(folder).Any())
        {
            return;
        }
        Directory.Delete(folder);
    }
}

/// <summary>
/// Moving the settings out of the old folder could not be finished.
/// </summary>
public sealed class SettingsMigrationException(string message, Exception inner) : Exception(message, inner);
