/*
 * The project's own MessagePack resolver, placed ahead of the standard one. It holds the rule that
 * PayloadKind states for every wire enum: a value the enum does not define is rejected, not
 * guessed at. Every other type falls through to the next resolver.
 */
using MessagePack;
using MessagePack.Formatters;

namespace BellaVel.Core.Protocol;

public sealed class BellaVelResolver : IFormatterResolver
{
    public static readonly BellaVelResolver Instance = new();

    private BellaVelResolver() { }

    public IMessagePackFormatter<T>? GetFormatter<T>() => Cache<T>.Formatter;

    private static class Cache<T>
    {
        public static readonly IMessagePackFormatter<T>? Formatter = typeof(T).IsEnum
            ? (IMessagePackFormatter<T>)Activator.CreateInstance(typeof(DefinedEnumFormatter<>).MakeGenericType(typeof(T)))!
            : null;
    }

    /// <summary>Writes the enum as its number and refuses to read a number it does not name.</summary>
    private sealed class DefinedEnumFormatter<T> : IMessagePackFormatter<T> where T : struct, Enum
    {
        /// <summary>Every value the enum names, by its number, worked out once per enum type.</summary>
        private static readonly Dictionary<long, T> Defined =
            Enum.GetValues<T>().DistinctBy(v => Convert.ToInt64(v)).ToDictionary(v => Convert.ToInt64(v));

        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options) =>
            writer.Write(Convert.ToInt64(value));

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            long number = reader.ReadInt64();
            return Defined.TryGetValue(number, out T value)
                ? value
                : throw new MessagePackSerializationException($"{number} is not a defined {typeof(T).Name}.");
        }
    }
}
