/*
 * Carries out local management requests against the device registry, one at a time under the
 * shared admission gate. HandleAsync dispatches on the operation name, applies the registry
 * change, and then returns a fresh status snapshot built from registry data and live authenticated
 * sessions. Edits that change channel assignments or release a device also drop every
 * authenticated session. Expected validation failures become unsuccessful responses.
 */
using BellaVel.Core.Licensing;
using BellaVel.Core.Management;
using BellaVel.Server.Devices;
using BellaVel.Server.Security;
using BellaVel.Server.Sessions;

namespace BellaVel.Server.Management;

/// <summary>
/// Local device administration. Every operation runs under the <see cref="DeviceAdmissionGate"/>.
/// </summary>
public sealed class DeviceAdministration
{
    private readonly DeviceRegistry _registry;
    private readonly SessionRegistry _sessions;
    private readonly ServerIdentity _identity;
    private readonly DeviceAdmissionGate _gate;

    public DeviceAdministration(DeviceRegistry registry, SessionRegistry sessions, ServerIdentity identity, DeviceAdmissionGate gate)
    {
        _registry = registry;
        _sessions = sessions;
        _identity = identity;
        _gate = gate;
    }

    /// <summary>
    /// This method does not take the gate itself. Within HandleAsync it runs while the gate is
    /// held.
    /// </summary>
    public ServerManagementStatus Status()
    {
        var (devices, invitations) = _registry.Read();
        var connected = _sessions.Authenticated().Select(s => s.ClientId).ToHashSet();
        foreach (var device in devices)
        {
            // A device counts as connected when an authenticated session's ClientId equals its
            // DeviceId.
            device.Connected = connected.Contains(device.DeviceId);
        }

        // With no license, the kind is reported as "free" and the licensee as empty.
        var (license, licenseError) = _registry.License;
        return new ServerManagementStatus
        {
            ServerId = _registry.ServerId,
            Capacity = _registry.Capacity,
            RegisteredCount = devices.Length,
            ConnectedCount = devices.Count(d => d.Connected),
            Devices = devices,
            Invitations = invitations,
            CertificateFingerprint = _identity.Fingerprint,
            Channels = _registry.ReadChannels(),
            EnrollmentMode = _registry.EnrollmentMode,
            HasJoinCode = _registry.HasJoinCode,
            EnrollmentRequests = _registry.ReadEnrollmentRequests(),
            LicenseKind = license?.Kind ?? "free",
            Licensee = license?.Licensee ?? "",
            LicenseRevision = _registry.LicenseRevision,
            LicenseError = licenseError,
            TestLicensesAllowed = _registry.AllowTestLicenses,
            TestLicenseActive = license?.TestMode == true,
            LicenseExpiresUtc = license?.ExpiresUtc
        };
    }

    public async Task<ManagementResponse> HandleAsync(ManagementRequest request, CancellationToken cancellationToken)
    {
        // If the wait is cancelled, it throws before the try block, so there is no Release for an
        // acquire that never happened.
        await _gate.Semaphore.WaitAsync(cancellationToken);
        try
        {
            EnrollmentInvitation? invitation = null;
            CommerceProof? commerceProof = null;
            switch (request.Operation)
            {
                case "SetEnrollmentPolicy":
                    _registry.SetEnrollmentPolicy(request.EnrollmentMode, request.JoinCode);
                    break;
                case "ApproveEnrollment":
                    _registry.ReviewEnrollment(request.DeviceId, approve: true);
                    break;
                case "DenyEnrollment":
                    _registry.ReviewEnrollment(request.DeviceId, approve: false);
                    break;
                case "CreateCommerceProof":
                    // A test-mode proof is refused unless this instance allows test licenses.
                    if (request.TestMode && !_registry.AllowTestLicenses)
                    {
                        throw new InvalidOperationException(
                            "Test purchases require AllowTestLicenses on this isolated server instance.");
                    }
                    var (currentLicense, currentRevision) = _registry.CommerceState(request.TestMode);
                    commerceProof = CommerceProtocol.Sign(new CommerceClaims
                    {
                        RequestId = request.CommerceRequestId == Guid.Empty ? Guid.NewGuid() : request.CommerceRequestId,
                        ServerId = _registry.ServerId,
                        AdditionalSeats = request.AdditionalSeats,
                        Purpose = request.CommercePurpose,
                        TestMode = request.TestMode,
                        IssuedUtc = DateTimeOffset.UtcNow,
                        CurrentRevision = currentRevision,
                        ExistingLicense = currentLicense
                    }, _identity.Certificate);
                    break;
                case "CreateInvitation":
                    // A null channel list is treated as empty.
                    invitation = _registry.CreateInvitation(request.InvitationMinutes, request.ChannelIds ?? []);
                    break;
                case "CreateChannel":
                    _registry.CreateChannel(request.ChannelName, request.ChannelColor);
                    break;
                case "EditChannel":
                    _registry.EditChannel(request.ChannelId, request.ChannelName, request.ChannelColor);
                    // Every authenticated session is dropped, not only the sessions that use this
                    // channel.
                    DisconnectSessions();
                    break;
                case "DeleteChannel":
                    _registry.DeleteChannel(request.ChannelId);
                    break;
                case "SetDeviceChannels":
                    _registry.SetDeviceChannels(request.DeviceId, request.ChannelIds);
                    DisconnectSessions();
                    break;
                case "ImportCapacityLicense":
                    _registry.ImportCapacityLicense(request.CapacityLicenseJson);
                    break;
                case "CancelInvitation":
                    _registry.CancelInvitation(request.InvitationId);
                    break;
                case "ReleaseDevice":
                    _registry.Release(request.DeviceId);
                    DisconnectSessions();
                    break;
                // Makes no change. It only returns the status snapshot below.
                case "Status":
                    break;
                default:
                    // An unknown operation returns without a status snapshot.
                    return new ManagementResponse { Success = false, Error = "Unsupported management operation." };
            }

            // The snapshot is taken after the change while the gate is still held, so it reflects
            // this operation.
            return new ManagementResponse
            {
                Success = true,
                Status = Status(),
                Invitation = invitation,
                CommerceProof = commerceProof
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or DeviceAdmissionException)
        {
            return new ManagementResponse { Success = false, Error = ex.Message };
        }
        finally
        {
            _gate.Semaphore.Release();
        }
    }

    private void DisconnectSessions()
    {
        // Authenticated returns a snapshot list, so removing sessions during the loop is allowed.
        // Each session is removed before it is aborted.
        foreach (var session in _sessions.Authenticated())
        {
            _sessions.Remove(session.ConnectionId);
            session.Abort();
        }
    }
}
