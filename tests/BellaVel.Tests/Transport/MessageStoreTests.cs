/*
 * The history of today, kept as the desktop client's TranscriptHistory keeps it in the transport's
 * MessageStore: lines come back after a restart with their attachments as last updated, a line
 * stored twice stays one, and forgotten or cleared lines do not come back.
 */
using BellaVel.Transport.History;

namespace BellaVel.Tests.Transport;

public class MessageStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bellavel-history-").FullName;

    private static StoredMessage Line(string text, DateTimeOffset sent) => new()
    {
        MessageId = Guid.NewGuid(), SenderId = Guid.NewGuid(), SenderName = "Ann", SenderColor = 0x6495ED, Text = text, SentUtcTicks = sent.UtcTicks,
    };

    [Fact]
    public void TodaysLinesComeBackAfterARestartAsLastUpdated()
    {
        string path = Path.Combine(_folder, "history.db");
        StoredMessage hello = Line("hello", DateTimeOffset.Now), photo = Line("", DateTimeOffset.Now), gone = Line("oops", DateTimeOffset.Now);
        using (var store = new MessageStore(path))
        {
            foreach (var line in (StoredMessage[])[Line("yesterday", DateTimeOffset.Now.AddDays(-1)), hello, photo, gone, hello with { Text = "twice" }])
                store.Append(line);
            store.UpdateAttachments(photo.MessageId, """[{"FileName":"cat.png"}]""");
            store.Delete(gone.MessageId);
        }

        using var reopened = new MessageStore(path);
        var today = reopened.Between(new DateTimeOffset(DateTime.Today), DateTimeOffset.MaxValue);
        Assert.Equal(["hello", ""], today.Select(line => line.Text));
        Assert.Equal("""[{"FileName":"cat.png"}]""", today[1].AttachmentsJson);
        reopened.Clear();
        Assert.Empty(reopened.Between(new DateTimeOffset(DateTime.Today), DateTimeOffset.MaxValue));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
