/*
 * Holds channel constants and an overlap test.
 */
namespace BellaVel.Core.Management;

public static class ChannelRules
{
    public static readonly Guid GeneralId = Guid.Parse("794639af-cf66-43ee-b254-76568cd0714d");
    public const int MaximumChannels = 32;

    /// <summary>
    /// True when the lists share any id; if either list is empty, the result is false.
    /// </summary>
    public static bool Share(IEnumerable<Guid> first, IEnumerable<Guid> second) =>
        first.Intersect(second).Any();
}
