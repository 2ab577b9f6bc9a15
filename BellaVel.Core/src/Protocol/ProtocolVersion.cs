/*
 * Defines which protocol versions are accepted.
 */
namespace BellaVel.Core.Protocol;

public static class ProtocolVersion
{
    public const ushort Current = 2;
    public const ushort MinimumSupported = 2;

    /// <summary>
    /// Both bounds are 2, so only version 2 passes.
    /// </summary>
    public static bool IsSupported(ushort version) =>
        version >= MinimumSupported && version <= Current;
}
