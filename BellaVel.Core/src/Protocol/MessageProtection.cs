/*
 * Message protection mode, none or AES-GCM, stored as one byte.
 */
namespace BellaVel.Core.Protocol;

public enum MessageProtection : byte
{
    None,
    AesGcm
}
