/*
 * Defines the data exchanged on the local admin channel, plus the channel grants sent to devices.
 * ManagementRequest is one flat shape for every operation, with Operation choosing which fields
 * matter. ManagementResponse reports success or an error and may carry a status snapshot, a new
 * invitation or a commerce proof. Only ChannelGrant has MessagePack keys; the rest are plain
 * classes suited to the JSON frames of ManagementProtocol.
 */
using BellaVel.Core.Enrollment;
using BellaVel.Core.Licensing;
using MessagePack;

namespace BellaVel.Core.Management;

public sealed class ChannelInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public uint Color { get; set; }
    public int DeviceCount { get; set; }
}

[MessagePackObject]
public sealed class ChannelGrant
{
    [Key(0)] public Guid Id { get; set; }
    [Key(1)] public string Name { get; set; } = "";
    [Key(2)] public uint Color { get; set; }
    /// <summary>
    /// Revision the Key belongs to; envelopes record the same pair as ChannelId and
    /// ChannelRevision.
    /// </summary>
    [Key(3)] public long Revision { get; set; }
    /// <summary>
    /// The channel's shared key bytes, delivered to the device at login inside HelloAccepted.
    /// </summary>
    [Key(4)] public byte[] Key { get; set; } = [];
}

public sealed class ManagementRequest
{
    /// <summary>
    /// Defaults to a status query when no operation is named.
    /// </summary>
    public string Operation { get; set; } = "Status";
    public Guid DeviceId { get; set; }
    public Guid InvitationId { get; set; }
    /// <summary>
    /// Invitation lifetime; 1440 minutes is 24 hours.
    /// </summary>
    public int InvitationMinutes { get; set; } = 1440;
    public int AdditionalSeats { get; set; }
    public bool TestMode { get; set; }
    public string CapacityLicenseJson { get; set; } = "";
    public Guid CommerceRequestId { get; set; }
    public string CommercePurpose { get; set; } = "purchase";
    public Guid[] ChannelIds { get; set; } = [];
    public Guid ChannelId { get; set; }
    public string ChannelName { get; set; } = "";
    /// <summary>
    /// Default colour for a new channel, in the same uint form as other Color fields.
    /// </summary>
    public uint ChannelColor { get; set; } = 0x6495ED;
    public string JoinCode { get; set; } = "";
    public EnrollmentMode EnrollmentMode { get; set; }
}

public sealed class ManagementResponse
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public ServerManagementStatus? Status { get; set; }
    public EnrollmentInvitation? Invitation { get; set; }
    public CommerceProof? CommerceProof { get; set; }
}

public sealed class ServerManagementStatus
{
    public Guid ServerId { get; set; }
    public EnrollmentMode EnrollmentMode { get; set; }
    /// <summary>
    /// Reports only whether a join code is set, never the code itself.
    /// </summary>
    public bool HasJoinCode { get; set; }
    public int Capacity { get; set; }
    public int RegisteredCount { get; set; }
    public int ConnectedCount { get; set; }
    public string CertificateFingerprint { get; set; } = "";
    public long LicenseRevision { get; set; }
    public string LicenseKind { get; set; } = "free";
    public string Licensee { get; set; } = "";
    public bool TestLicensesAllowed { get; set; }
    public bool TestLicenseActive { get; set; }
    public DateTimeOffset? LicenseExpiresUtc { get; set; }
    public string LicenseError { get; set; } = "";
    public EnrollmentRequestInfo[] EnrollmentRequests { get; set; } = [];
    public RegisteredDeviceInfo[] Devices { get; set; } = [];
    public InvitationInfo[] Invitations { get; set; } = [];
    public ChannelInfo[] Channels { get; set; } = [];
}

public sealed class RegisteredDeviceInfo
{
    public Guid DeviceId { get; set; }
    public string DisplayName { get; set; } = "";
    public string ClientKind { get; set; } = "";
    public DateTimeOffset RegisteredUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    public bool Connected { get; set; }
    public Guid[] ChannelIds { get; set; } = [];
    public string[] ChannelNames { get; set; } = [];
    /// <summary>
    /// Joins names for display, so ["General", "Ops"] gives "General, Ops" and an empty list gives
    /// an empty string.
    /// </summary>
    public string ChannelsText => string.Join(", ", ChannelNames);
}

public sealed class InvitationInfo
{
    public Guid InvitationId { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
    public Guid[] ChannelIds { get; set; } = [];
}

public sealed class EnrollmentInvitation
{
    public Guid ServerId { get; set; }
    /// <summary>
    /// Enrollment token the invited device presents as HelloRequest.EnrollmentToken.
    /// </summary>
    public string Token { get; set; } = "";
    public Guid InvitationId { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
    public Guid[] ChannelIds { get; set; } = [];
    public string[] ChannelNames { get; set; } = [];
}
