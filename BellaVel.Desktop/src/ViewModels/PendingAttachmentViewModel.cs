/*
 * Holds one item queued in the composer until ToOutgoing hands it to sending. Each factory fills
 * either SourceBytes (pasted PNG, fetched GIF, typed text) or SourcePath (a file on disk), plus a
 * size, a content type and, for images, a thumbnail. The constructor builds the preview from that
 * thumbnail. Every value is fixed at creation and nothing changes afterwards.
 */
using System.IO;
using System.Text;
using BellaVel.Desktop.Services;

namespace BellaVel.Desktop.ViewModels;

/// <summary>An attachment the user has queued in the composer, not yet sent.</summary>
public sealed class PendingAttachmentViewModel
{
    public string FileName { get; }
    /// <summary>
    /// Stays application/octet-stream for files, since FromFile sets no type; the in-memory
    /// factories each set an exact one.
    /// </summary>
    public string ContentType { get; private init; } = "application/octet-stream";
    public long SizeBytes { get; }
    public bool IsImage { get; }
    public byte[]? Thumbnail { get; }
    public global::System.Windows.Media.ImageSource? Preview { get; }
    public string? SourcePath { get; private init; }
    public byte[]? SourceBytes { get; private init; }
    public string SizeText => ImageTools.FormatSize(SizeBytes);

    /// <summary>
    /// Preview is built from the thumbnail, so items without one, such as text or an unreadable
    /// image, pass null to ImageTools.Load.
    /// </summary>
    private PendingAttachmentViewModel(string fileName, long size, bool isImage, byte[]? thumbnail)
    {
        FileName = fileName;
        SizeBytes = size;
        IsImage = isImage;
        Thumbnail = thumbnail;
        Preview = ImageTools.Load(thumbnail);
    }

    /// <summary>
    /// Passes both source fields; for any item built by these factories exactly one of them is
    /// non-null.
    /// </summary>
    public OutgoingAttachment ToOutgoing() =>
        new(FileName, ContentType, IsImage, Thumbnail, SourcePath, SourceBytes);

    /// <summary>Build from a clipboard image (PNG bytes).</summary>
    public static PendingAttachmentViewModel FromPastedImage(byte[] png)
    {
        // The name uses local time to the second, so two pastes within the same second get the
        // same file name.
        var name = "pasted-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png";
        return new PendingAttachmentViewModel(name, png.Length, true,
            ImageTools.MakeThumbnail(png))
            { SourceBytes = png, ContentType = "image/png" };
    }

    public static PendingAttachmentViewModel FromDownloadedGif(GifLinkFetcher.Fetched gif) =>
        new(gif.FileName, gif.Bytes.Length, true, ImageTools.MakeThumbnail(gif.Bytes))
        { SourceBytes = gif.Bytes, ContentType = "image/gif" };

    /// <summary>Build from typed message text, sent as a small text attachment.</summary>
    public static PendingAttachmentViewModel FromText(string text)
    {
        var name = "message-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
        // Size is the UTF-8 byte count, not the character count, so non-ASCII text reports more
        // bytes than characters.
        var bytes = Encoding.UTF8.GetBytes(text);
        return new PendingAttachmentViewModel(name, bytes.Length, false, null)
            { SourceBytes = bytes, ContentType = "text/plain" };
    }

    /// <summary>Build from a file path (picker or drop). Returns null if the file does not exist.</summary>
    public static PendingAttachmentViewModel? FromFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return null;
        }
        // Image detection goes by the file name alone, so deciding the type never opens the file.
        var isImage = ImageTools.LooksLikeImage(info.Name);
        byte[]? thumb = null;
        if (isImage)
        {
            try
            {
                // The whole file is read into memory only to make the thumbnail; the item keeps
                // just the path and the length FileInfo reported at this moment. Only IOException
                // is caught here; any other exception type propagates to the caller.
                thumb = ImageTools.MakeThumbnail(File.ReadAllBytes(path));
            }
            catch (IOException)
            {
                // Unreadable image — still queue it as a plain file.
            }
        }
        return new PendingAttachmentViewModel(info.Name, info.Length, isImage, thumb)
            { SourcePath = path };
    }
}
