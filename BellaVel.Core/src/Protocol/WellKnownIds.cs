/*
 * Holds fixed identifiers; the server's ID equals default(Guid).
 */
namespace BellaVel.Core.Protocol;

public static class WellKnownIds
{
    /// <summary>Envelopes the server originates carry this sender ID.</summary>
    public static readonly Guid Server = Guid.Empty;
}
