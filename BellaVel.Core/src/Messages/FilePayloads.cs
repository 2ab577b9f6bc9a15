/*
 * Defines the file transfer exchange, in which every message of one transfer shares a TransferId.
 * A sender offers a file with its size and SHA-256 digest, and the receiver accepts or rejects it.
 * Data then arrives as numbered chunks, and FileComplete states how many were sent, while
 * FileCancel aborts a transfer with a reason. AttachmentRef lets a chat message point at such a
 * transfer.
 */
using BellaVel.Core.Protocol;
using MessagePack;

namespace BellaVel.Core.Messages;

[MessagePackObject]
public sealed class AttachmentRef
{
    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// MIME type, defaulting to the generic binary type when none is given.
    /// </summary>
    [Key(2)] public string ContentType { get; set; } = "application/octet-stream";
    [Key(3)] public long SizeBytes { get; set; }
    [Key(4)] public bool IsInlineImage { get; set; }
    [Key(5)] public int PixelWidth { get; set; }
    [Key(6)] public int PixelHeight { get; set; }
    /// <summary>Low-resolution inline preview, never required for a download.</summary>
    [Key(7)] public byte[]? Thumbnail { get; set; }
}

[MessagePackObject]
public sealed class FileOffer : IPayload
{
    public static PayloadKind Kind => PayloadKind.FileOffer;

    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public string FileName { get; set; } = string.Empty;
    [Key(2)] public string ContentType { get; set; } = "application/octet-stream";
    [Key(3)] public long SizeBytes { get; set; }
    /// <summary>
    /// SHA-256 digest of the whole file, 32 bytes when filled.
    /// </summary>
    [Key(4)] public byte[] Sha256 { get; set; } = [];
    [Key(5)] public bool IsInlineImage { get; set; }
}

[MessagePackObject]
public sealed class FileAccept : IPayload
{
    public static PayloadKind Kind => PayloadKind.FileAccept;
    [Key(0)] public Guid TransferId { get; set; }
}

[MessagePackObject]
public sealed class FileReject : IPayload
{
    public static PayloadKind Kind => PayloadKind.FileReject;
    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public string Reason { get; set; } = string.Empty;
}

[MessagePackObject]
public sealed class FileChunk : IPayload
{
    public static PayloadKind Kind => PayloadKind.FileChunk;
    [Key(0)] public Guid TransferId { get; set; }
    /// <summary>
    /// Position of this chunk in the transfer; FileComplete's TotalChunks says how many to expect.
    /// </summary>
    [Key(1)] public int Sequence { get; set; }
    [Key(2)] public byte[] Data { get; set; } = [];
}

[MessagePackObject]
public sealed class FileComplete : IPayload
{
    public static PayloadKind Kind => PayloadKind.FileComplete;
    [Key(0)] public Guid TransferId { get; set; }
    /// <summary>
    /// Count of chunks sent, so the receiver can compare it with the chunks it holds.
    /// </summary>
    [Key(1)] public int TotalChunks { get; set; }
}

[MessagePackObject]
public sealed class FileCancel : IPayload
{
    public static PayloadKind Kind => PayloadKind.FileCancel;
    [Key(0)] public Guid TransferId { get; set; }
    [Key(1)] public string Reason { get; set; } = string.Empty;
}
