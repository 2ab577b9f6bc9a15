/*
 * Presence states stored as one byte, with Offline as the default zero.
 */
namespace BellaVel.Core.Protocol;

public enum UserStatus : byte
{
    Offline,
    Available,
    Away,
    Busy,
    OnPhone
}
