/*
 * Wraps MessagePack with one shared options object, so every read and write uses the same
 * resolvers and limits.
 */
using MessagePack;
using MessagePack.Resolvers;

namespace BellaVel.Core.Protocol;

/// <summary>Binary serializer used for every payload, control message and envelope.</summary>
public static class BellaVelSerializer
{
    /// <summary>
    /// BellaVelResolver is consulted before the standard resolver, and UntrustedData turns on
    /// MessagePack's hardening for hostile input, such as depth limits.
    /// </summary>
    public static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(BellaVelResolver.Instance, StandardResolver.Instance))
            .WithSecurity(MessagePackSecurity.UntrustedData);

    public static byte[] Serialize<T>(T value) =>
        MessagePackSerializer.Serialize(value, Options);

    public static T Deserialize<T>(ReadOnlyMemory<byte> data) =>
        MessagePackSerializer.Deserialize<T>(data, Options);

    /// <summary>Returns false on malformed or hostile input.</summary>
    public static bool TryDeserialize<T>(ReadOnlyMemory<byte> data, out T? value)
    {
        try
        {
            value = Deserialize<T>(data);
            return true;
        }
        catch (MessagePackSerializationException)
        {
            // Only MessagePackSerializationException is caught; any other exception still
            // propagates to the caller.
            value = default;
            return false;
        }
    }
}
