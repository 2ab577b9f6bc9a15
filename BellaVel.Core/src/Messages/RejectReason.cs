/*
 * Lists the byte-valued reasons a connection can be rejected, with zero kept for an unknown
 * reason.
 */
using BellaVel.Core.Enrollment;
using BellaVel.Core.Licensing;
using MessagePack;

namespace BellaVel.Core.Messages;

public enum RejectReason : byte
{
    Unknown = 0,
    BadPassphrase = 1,
    UnsupportedProtocolVersion = 2,
    DisplayNameInUse = 3,
    ServerFull = 4,
    DeviceEnrollmentRequired = 5,
    DeviceAuthenticationFailed = 6,
    DeviceReleased = 7,
    /// <summary>The claimed identity cannot be used as given, such as a display name out of range.</summary>
    UnknownIdentity = 8
}
