/*
 * Persists the window's light or dark choice as a single word in appearance.txt inside the given
 * directory. Save writes a temporary file and moves it over the target, so the target is replaced
 * by a finished file rather than written in place.
 */
using System;
using System.IO;

namespace BellaVel.ServerManager;

internal sealed class ManagerPreferences(string directory)
{
    private string Path => System.IO.Path.Combine(directory, "appearance.txt");

    internal (bool UseDefault, bool Light) Load()
    {
        // Only the exact lowercase word "light", after trimming, counts as light; anything else,
        // including "Light", reads as dark rather than default.
        try { return (false, File.ReadAllText(Path).Trim().Equals("light", StringComparison.Ordinal)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return (!File.Exists(Path), false); }
    }

    internal void Save(bool lightTheme)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var temporary = Path + ".tmp";
            File.WriteAllText(temporary, lightTheme ? "light" : "dark");
            File.Move(temporary, Path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
