/*
 * Payload types expose their PayloadKind statically, so no instance is needed, and shared
 * constants bound message, chunk, text, name, font and thumbnail sizes.
 */
using MessagePack;

namespace BellaVel.Core.Protocol;

public interface IPayload
{
    static abstract PayloadKind Kind { get; }
}

public static class Limits
{
    public const int MaxTransportMessageBytes = 65_536;
    /// <summary>
    /// 49,152 bytes, which is 16,384 below MaxTransportMessageBytes.
    /// </summary>
    public const int FileChunkBytes = 48 * 1024;
    public const int MaxChatTextLength = 8_192;
    public const int MaxDisplayNameLength = 48;
    public const int MaxFontNameLength = 64;
    public const double MinFontSize = 6;
    public const double MaxFontSize = 72;
    public const int MaxThumbnailBytes = 16 * 1024;
    public const int AuthNonceBytes = 32;
}
