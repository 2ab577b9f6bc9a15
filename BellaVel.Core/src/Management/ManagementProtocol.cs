/*
 * Frames admin messages as UTF-8 JSON behind a 4-byte little-endian length prefix, and PipeName
 * gives each server its own pipe name. Writer and reader must share this framing and the same size
 * limit.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace BellaVel.Core.Management;

public static class ManagementProtocol
{
    public const string IdentityFileName = "server-id.txt";
    /// <summary>
    /// 262,144 bytes, enforced both when writing and when reading.
    /// </summary>
    public const int MaximumFrameBytes = 256 * 1024;
    /// <summary>
    /// Derived from the stable server identifier, so concurrently running
    /// servers do not collide.
    /// </summary>
    public static string PipeName(Guid serverId) => "BellaVel.Management." + serverId.ToString("N");

    public static async Task WriteAsync<T>(Stream stream, T message,
        CancellationToken cancellationToken)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message);
        // Checked before anything is written, so an oversized message leaves the stream untouched.
        if (body.Length > MaximumFrameBytes) throw new InvalidDataException("Management message is too large.");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T> ReadAsync<T>(Stream stream,
        CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Also rejects negative lengths from a corrupt header and zero-length bodies.
        if (length is < 1 or > MaximumFrameBytes)
            throw new InvalidDataException("Invalid management message length.");
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        // A JSON null body deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(body)
            ?? throw new InvalidDataException("Invalid management message.");
    }
}
