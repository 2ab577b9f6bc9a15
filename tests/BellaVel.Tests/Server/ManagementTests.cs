/*
 * Server Manager's side of the server: requests over the local management pipe, sent by Server
 * Manager's LocalManagementClient, and raw frames where a test needs a malformed one.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Management;
using BellaVel.Core.Security;
using BellaVel.Tests.Support;

namespace BellaVel.Tests.Server;

/// <summary>
/// One server serves every test in the class through the fixture, so state one test leaves behind,
/// such as the channel, invitation and join-code policy, stays there for the others; the assertions
/// here do not depend on that order.
/// </summary>
public class ManagementTests(ServerProcess server) : IClassFixture<ServerProcess>
{
    private Task<ManagementResponse> Send(ManagementRequest request) => server.ManageAsync(request);

    /// <summary>A refused request: the management client throws with the server's message.</summary>
    private Task<InvalidOperationException> Refused(ManagementRequest request) => Assert.ThrowsAsync<InvalidOperationException>(() => Send(request));

    [Fact]
    public async Task PipeClientGetsStatusCreatesChannelAndInvitationSetsPolicyAndAnUnsignedLicenseIsRefused()
    {
        // A request left at its defaults asks for status; a fresh server reports three seats and a
        // free license.
        var status = (await Send(new())).Status!;
        Assert.Equal((server.ServerId, 3, "free"), (status.ServerId, status.Capacity, status.LicenseKind));
        Assert.True(CertificateFingerprint.Matches(server.Fingerprint, status.CertificateFingerprint));

        // CreateChannel answers with the full status, so the new channel's id is found there by
        // its name.
        var ops = (await Send(new() { Operation = "CreateChannel", ChannelName = "Ops" })).Status!.Channels.Single(c => c.Name == "Ops").Id;
        var invited = await Send(new() { Operation = "CreateInvitation", InvitationMinutes = 60, ChannelIds = [ops] });
        // The token is checked only by its length of 64 characters.
        Assert.Equal(64, invited.Invitation!.Token.Length);
        Assert.Equal([ops], invited.Status!.Invitations.Single(i => i.InvitationId == invited.Invitation.InvitationId).ChannelIds);

        status = (await Send(new() { Operation = "SetEnrollmentPolicy", EnrollmentMode = EnrollmentMode.JoinCode, JoinCode = "join-code-42" })).Status!;
        // Status says only whether a join code is set, never the code itself.
        Assert.Equal((EnrollmentMode.JoinCode, true), (status.EnrollmentMode, status.HasJoinCode));

        // Claims shaped as a purchased 100-seat license for this server, wrapped below with an
        // empty signature.
        var claims = JsonSerializer.SerializeToUtf8Bytes(new { product = "BellaVel", schemaVersion = 1, serverId = server.ServerId,
            seats = 100, revision = 1, testMode = false, kind = "purchased", licensee = "Nobody", issuedUtc = DateTimeOffset.UtcNow });
        var unsigned = JsonSerializer.Serialize(new { payload = Convert.ToBase64String(claims), signature = "" });
        var refused = await Refused(new() { Operation = "ImportCapacityLicense", CapacityLicenseJson = unsigned });
        Assert.Contains("signature does not verify", refused.Message);
        // A fresh status request shows the refused import left capacity at the free three seats.
        Assert.Equal(3, (await Send(new())).Status!.Capacity);
    }

    [Fact]
    public async Task UnknownOperationsProtectedChannelsAndMalformedFramesAreRefused()
    {
        // An unknown operation is refused with this exact message.
        Assert.Equal("Unsupported management operation.", (await Refused(new() { Operation = "Shutdown" })).Message);
        // The general channel, ChannelRules.GeneralId, is refused for deletion.
        Assert.Contains("cannot be deleted", (await Refused(new() { Operation = "DeleteChannel", ChannelId = ChannelRules.GeneralId })).Message);

        var header = new byte[4];
        // The header announces one byte more than MaximumFrameBytes and no body follows; the
        // server closes the pipe on the header alone, and SendRawAsync waits for that close.
        BinaryPrimitives.WriteInt32LittleEndian(header, ManagementProtocol.MaximumFrameBytes + 1);
        await SendRawAsync(header);
        // A normal request on a new connection shows the server keeps serving after dropping the
        // bad frame.
        Assert.True((await Send(new())).Success);
    }

    [Fact]
    public async Task ARequestThatFailsInTheHandlerLosesOnlyItsOwnConnection()
    {
        // Join-code mode with a null JoinCode, sent raw; the test expects the handler to fail on
        // this request.
        var body = """{"Operation":"SetEnrollmentPolicy","EnrollmentMode":1,"JoinCode":null}"""u8.ToArray();
        var header = new byte[4];
        // A little-endian length prefix followed by the JSON body is the frame layout the pipe
        // reads.
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await SendRawAsync([.. header, .. body]);
        // Only the failing connection is closed; the next client is still served.
        Assert.True((await Send(new())).Success);
    }

    /// <summary>Writes bytes on the pipe as they are and waits until the server closes it.</summary>
    private async Task SendRawAsync(byte[] frame)
    {
        // The pipe is named after this server's id, so each server process has its own pipe;
        // CurrentUserOnly connects only to a pipe owned by the current user.
        await using var pipe = new NamedPipeClientStream(".", ManagementProtocol.PipeName(server.ServerId), PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        // Connect timeout in milliseconds: 30 seconds.
        await pipe.ConnectAsync(30_000);
        await pipe.WriteAsync(frame);
        // The server closes the pipe: an end of stream, or a reset where the socket is torn down first.
        try { Assert.Equal(0, await pipe.ReadAsync(new byte[1])); } catch (IOException) { }
    }
}
