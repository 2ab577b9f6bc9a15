/*
 * Holds a single-slot semaphore that callers share so admission work runs one at a time.
 */
namespace BellaVel.Server.Management;

/// <summary>
/// Serialises the review, approval, and redemption paths.
/// </summary>
public sealed class DeviceAdmissionGate : IDisposable
{
    public SemaphoreSlim Semaphore { get; } = new(1, 1);

    public void Dispose() => Semaphore.Dispose();
}
