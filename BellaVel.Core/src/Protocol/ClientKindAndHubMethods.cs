/*
 * Defines the client kind byte values and the hub path and method names used for messaging.
 */
using MessagePack;

namespace BellaVel.Core.Protocol;

public enum ClientKind : byte
{
    Unknown = 0,
    Desktop = 1,
    Mobile = 2
}

public static class HubMethods
{
    public const string Path = "/bellavel";
    public const string Send = nameof(Send);
    public const string Receive = nameof(Receive);
}
