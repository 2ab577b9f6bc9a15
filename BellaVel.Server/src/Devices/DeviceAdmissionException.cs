/*
 * Pairs a readable refusal message with a machine-readable reason code, so whoever catches it can
 * use both.
 */
using System.Collections.Concurrent;
using BellaVel.Core.Protocol;

namespace BellaVel.Server.Devices;

/// <summary>
/// Thrown when admission of a device is refused, so the client can be told an
/// actionable reason rather than seeing a bare connection drop. The message
/// is meant to be shown to a person, so keep it human ("station limit reached"
/// rather than "Full").
/// </summary>
public sealed class DeviceAdmissionException(string message, RejectReasonCode code) : Exception(message)
{
	/// <summary>
	/// Set once from the constructor argument and read-only afterwards.
	/// </summary>
	public RejectReasonCode Code { get; } = code;
}
