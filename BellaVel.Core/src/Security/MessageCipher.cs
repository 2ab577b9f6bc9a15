/*
 * AES-GCM for end-to-end payloads. A protected payload is one marker byte, a 12-byte nonce, the
 * ciphertext and a 16-byte tag; the associated data binds the route fields the caller chooses.
 * The marker is 0xC1, the one byte MessagePack never writes, so no plain MessagePack payload can
 * pass for a protected one.
 */
using System.Security.Cryptography;

namespace BellaVel.Core.Security;

public static class MessageCipher
{
    private const byte Marker = 0xC1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int Overhead = 1 + NonceBytes + TagBytes;

    public static byte[] Protect(byte[] key, byte[] plain, byte[] associatedData)
    {
        byte[] data = new byte[Overhead + plain.Length];
        data[0] = Marker;
        Span<byte> nonce = data.AsSpan(1, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plain, data.AsSpan(1 + NonceBytes, plain.Length), data.AsSpan(data.Length - TagBytes), associatedData);
        return data;
    }

    /// <summary>False, with an empty result, for anything that was not sealed with this key and associated data.</summary>
    public static bool TryUnprotect(byte[] key, byte[] data, byte[] associatedData, out byte[] plain)
    {
        plain = [];
        if (!IsProtected(data)) return false;
        byte[] result = new byte[data.Length - Overhead];
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(data.AsSpan(1, NonceBytes), data.AsSpan(1 + NonceBytes, result.Length),
                data.AsSpan(data.Length - TagBytes), result, associatedData);
        }
        catch (CryptographicException)
        {
            return false;
        }
        plain = result;
        return true;
    }

    public static bool IsProtected(byte[] data) => data.Length >= Overhead && data[0] == Marker;
}
