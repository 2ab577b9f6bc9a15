/*
 * The desktop client's start: without --profile it moves the folder earlier versions used into the
 * settings folder and clears the file folders as its settings allow; a --profile folder keeps
 * settings of its own and refuses the default folder.
 */
using System.Text.Json;
using BellaVel.Core.Enrollment;
using BellaVel.Desktop.Settings;

namespace BellaVel.Tests.Desktop;

public class ClientSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bellavel-settings-").FullName;

    [Fact]
    public void StartMovesTheOldFolderInAndATestProfileKeepsItsOwnSettings()
    {
        string legacy = Path.Combine(_root, "garnonia", "bellavel"), folder = Path.Combine(_root, "Desktop");
        Directory.CreateDirectory(Path.Combine(legacy, "sent"));
        File.WriteAllText(Path.Combine(legacy, "settings.json"), $$"""{"DisplayName":"Ann","Host":"chat.lan","FileRoot":{{JsonSerializer.Serialize(legacy)}}}""");
        File.WriteAllText(Path.Combine(legacy, "dictionary.txt"), "BellaVel");
        string old = Path.Combine(legacy, "sent", "old.txt");
        File.WriteAllText(old, "sent a month ago");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-30));

        var settings = ClientSettings.Load(folder, legacy);

        Assert.Equal(("Ann", "chat.lan", folder), (settings.DisplayName, settings.Host, settings.ResolvedFileRoot));
        Assert.True(File.Exists(Path.Combine(folder, "dictionary.txt")));
        Assert.False(Directory.Exists(legacy));
        // Sent copies are kept a week by default.
        Assert.Equal(1, settings.PrepareFileFolders());
        Assert.True(Directory.Exists(settings.ReceivedDirectory));

        Assert.Throws<EnrollmentException>(() => ClientSettings.LoadProfile("relative"));
        Assert.Throws<EnrollmentException>(() => ClientSettings.LoadProfile(ClientSettings.DefaultSettingsFolder));
        string test = Path.Combine(_root, "Test");
        var profile = ClientSettings.LoadProfile(test);
        profile.DisplayName = "Ann (test)";
        profile.Save();
        Assert.Equal(("Ann (test)", Path.Combine(test, "history.db")), (ClientSettings.LoadProfile(test).DisplayName, profile.HistoryPath));
        Assert.Equal("Ann", ClientSettings.Load(folder, legacy).DisplayName);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
