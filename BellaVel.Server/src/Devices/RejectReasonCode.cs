/*
 * Lists refusal reasons, each with an explicit number from 0 to 3.
 */
namespace BellaVel.Server.Devices;

/// <summary>Why a device was refused admission.</summary>
public enum RejectReasonCode
{
	EnrollmentRequired = 0,
	InvalidCredential = 1,
	Released = 2,
	Full = 3,
}
