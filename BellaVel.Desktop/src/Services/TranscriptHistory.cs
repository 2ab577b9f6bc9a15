/*
 * Keeps the chat lines of the transcript in the local history database (the transport's
 * MessageStore, at ClientSettings.HistoryPath, so each settings folder has its own), and brings
 * today's lines back at the next start. A line's attachments are kept as JSON with the path of
 * the file on this machine, so a reloaded line still opens its pictures and files; one whose file
 * never arrived, or is gone, comes back as failed.
 */
using System.Text.Json;
using BellaVel.Core.Messages;
using BellaVel.Desktop.ViewModels;
using BellaVel.Transport.History;

namespace BellaVel.Desktop.Services;

/// <summary>Today's transcript, kept across restarts.</summary>
public sealed class TranscriptHistory : IDisposable
{
    /// <summary>What is kept of one attachment.</summary>
    private sealed record SavedAttachment(Guid TransferId, string FileName, long SizeBytes, bool IsInlineImage, string? LocalPath);

    private readonly MessageStore _store;

    public TranscriptHistory(string databasePath) => _store = new MessageStore(databasePath);

    /// <summary>The last <paramref name="max"/> lines sent or received today, oldest first.</summary>
    public IReadOnlyList<MessageViewModel> LoadToday(int max)
    {
        var lines = new List<MessageViewModel>();
        foreach (var stored in _store.Between(new DateTimeOffset(DateTime.Today), DateTimeOffset.MaxValue).TakeLast(max))
        {
            var saved = stored.AttachmentsJson is null
                ? []
                : JsonSerializer.Deserialize<List<SavedAttachment>>(stored.AttachmentsJson) ?? [];
            var line = new MessageViewModel(
                stored.IsOutgoing ? MessageKind.Outgoing : MessageKind.Incoming,
                stored.SenderName,
                stored.SenderColor,
                stored.Text,
                stored.SentUtc,
                stored.Audience,
                saved.Select(a => new AttachmentRef
                {
                    TransferId = a.TransferId, FileName = a.FileName, SizeBytes = a.SizeBytes, IsInlineImage = a.IsInlineImage,
                }),
                stored.MessageId,
                stored.SenderId,
                stored.SenderColor,
                stored.FontFamily,
                stored.FontSize);
            foreach (var (attachment, kept) in line.Attachments.Zip(saved))
            {
                if (kept.LocalPath is { } path && File.Exists(path))
                {
                    attachment.Arrived(path);
                }
                else
                {
                    attachment.State = AttachmentState.Failed;
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Keeps a sent or received line.</summary>
    public void Remember(MessageViewModel line) => _store.Append(new StoredMessage
    {
        MessageId = line.MessageId,
        SenderId = line.SenderId,
        SenderName = line.Author,
        SenderColor = line.SenderColor,
        Text = line.Text,
        SentUtcTicks = line.SentLocal.UtcTicks,
        IsOutgoing = line.Kind == MessageKind.Outgoing,
        Audience = line.Audience,
        AttachmentsJson = AttachmentsJson(line),
        FontFamily = line.FontName,
        FontSize = line.FontPoints,
    });

    /// <summary>Drops a line, once its last attachment was taken off it.</summary>
    public void Forget(Guid messageId) => _store.Delete(messageId);

    /// <summary>Keeps the line's attachments as they are now: removed ones, and where files landed.</summary>
    public void UpdateAttachments(MessageViewModel line) => _store.UpdateAttachments(line.MessageId, AttachmentsJson(line));

    /// <summary>Deletes every kept line from disk.</summary>
    public void Clear() => _store.Clear();

    public void Dispose() => _store.Dispose();

    private static string? AttachmentsJson(MessageViewModel line) => line.Attachments.Count == 0
        ? null
        : JsonSerializer.Serialize(line.Attachments
            .Select(a => new SavedAttachment(a.TransferId, a.FileName, a.SizeBytes, a.IsInlineImage, a.LocalPath))
            .ToList());
}
