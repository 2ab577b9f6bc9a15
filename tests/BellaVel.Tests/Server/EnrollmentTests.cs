/*
 * Automatic enrollment on a new server through AutomaticEnrollmentClient, as the desktop client
 * enrolls, and the enrollment policies that Server Manager sets through the management pipe.
 */
using System.Security.Cryptography;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Management;
using BellaVel.Core.Security;
using BellaVel.Tests.Support;

namespace BellaVel.Tests.Server;

/// <summary>
/// Each test starts its own server through ServerProcess.StartAsync, so seat counts and the
/// enrollment policy start fresh and enrollments made in one test never reach the other.
/// </summary>
public class EnrollmentTests
{
    [Fact]
    public async Task DevicesEnrollOnANewServerUntilTheFreeSeatsAreTaken()
    {
        // A fresh server reports three seats on its free license (ManagementTests checks this),
        // which is why the fourth device below is the first one refused.
        await using var server = await ServerProcess.StartAsync();
        // One key signs for every device in this test, and the server accepts distinct device ids
        // that present the same public key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // A signature over other bytes than the challenge.
        var forged = await Rejected(server.EnrollAsync(key, Guid.NewGuid(), "Forged",
            sign: data => key.SignData([.. data[..^1], (byte)(data[^1] ^ 1)], HashAlgorithmName.SHA256)));
        // The forged attempt takes no seat: three enrollments still succeed after it, and only the
        // fourth is refused.
        Assert.Contains("proof is invalid", forged.Message);

        var first = await server.EnrollAsync(key, Guid.NewGuid(), "Ann");
        // A successful enrollment hands the device the passphrase the server was launched with and
        // the id from its data folder.
        Assert.Equal(("enrolled", ServerProcess.Passphrase, server.ServerId), (first.State, first.Passphrase, first.ServerId));
        // Matches is used rather than Equal, so the two fingerprints are compared by
        // CertificateFingerprint's own rule and not as exact strings.
        Assert.True(CertificateFingerprint.Matches(server.Fingerprint, first.Fingerprint));
        Assert.Equal("enrolled", (await server.EnrollAsync(key, Guid.NewGuid(), "Bob")).State);
        Assert.Equal("enrolled", (await server.EnrollAsync(key, Guid.NewGuid(), "Cy")).State);

        // Ann, Bob and Cy have filled the three seats, so Dee is refused.
        var fourth = await Rejected(server.EnrollAsync(key, Guid.NewGuid(), "Dee"));
        Assert.Contains("seats are allocated", fourth.Message);
        // Creating an invitation is checked against the same seat count, so the management pipe
        // refuses it with the same message.
        var invitation = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            server.ManageAsync(new() { Operation = "CreateInvitation", ChannelIds = [ChannelRules.GeneralId] }));
        Assert.Contains("seats are allocated", invitation.Message);
    }

    [Fact]
    public async Task EnrollmentFollowsThePolicyTheManagerSets()
    {
        await using var server = await ServerProcess.StartAsync();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // The policies change one after another on the same server, and each step relies on the
        // devices enrolled before it.
        await server.ManageAsync(new() { Operation = "SetEnrollmentPolicy", EnrollmentMode = EnrollmentMode.JoinCode, JoinCode = "join-code-42" });
        Assert.Contains("join code does not match", (await Rejected(server.EnrollAsync(key, Guid.NewGuid(), "Ann", "wrong-code"))).Message);
        // This device id is kept so that it can be released at the end.
        var coded = Guid.NewGuid();
        Assert.Equal("enrolled", (await server.EnrollAsync(key, coded, "Ann", "join-code-42")).State);

        await server.ManageAsync(new() { Operation = "SetEnrollmentPolicy", EnrollmentMode = EnrollmentMode.ManagerApproval });
        var waiting = Guid.NewGuid();
        // Under manager approval, enrollment does not throw: it returns pending with an empty
        // passphrase, so the device has nothing to sign in with yet.
        var pending = await server.EnrollAsync(key, waiting, "Bob");
        Assert.Equal(("pending", ""), (pending.State, pending.Passphrase));
        // Approval answers with the updated status, whose device list now holds the waiting id;
        // the same id then enrolls again and is enrolled.
        var approved = await server.ManageAsync(new() { Operation = "ApproveEnrollment", DeviceId = waiting });
        Assert.Contains(approved.Status!.Devices, d => d.DeviceId == waiting);
        Assert.Equal("enrolled", (await server.EnrollAsync(key, waiting, "Bob")).State);

        // With enrollment disabled, a new device id is refused outright.
        await server.ManageAsync(new() { Operation = "SetEnrollmentPolicy", EnrollmentMode = EnrollmentMode.Disabled });
        Assert.Contains("disabled", (await Rejected(server.EnrollAsync(key, Guid.NewGuid(), "Cy"))).Message);

        // The released device's next attempt is rejected with DeviceReleased set on the exception,
        // which is how the client can tell this case apart.
        await server.ManageAsync(new() { Operation = "ReleaseDevice", DeviceId = coded });
        Assert.True((await Rejected(server.EnrollAsync(key, coded, "Ann"))).DeviceReleased);
    }

    /// <summary>A rejected enrollment: the client throws with the server's message.</summary>
    private static Task<EnrollmentException> Rejected(Task enrollment) => Assert.ThrowsAsync<EnrollmentException>(() => enrollment);
}
