/*
 * The manager's end of the server's local management pipe. SendAsync finds the server by the id it
 * saved in its data folder, sends one ManagementRequest frame on that server's pipe and reads the
 * one ManagementResponse frame that comes back. An answer from a server whose certificate is not
 * the expected one is refused, and an unsuccessful answer is thrown with the server's message.
 */
using System.IO.Pipes;
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using BellaVel.Core.Security;

namespace BellaVel.ServerManager.Services;

public static class LocalManagementClient
{
    private const int ConnectTimeoutMilliseconds = 5000;

    public static async Task<ManagementResponse> SendAsync(string serverExe, string dataDirectory, string expectedFingerprint, ManagementRequest request)
    {
        var identityFile = Path.Combine(dataDirectory, ManagementProtocol.IdentityFileName);
        if (!File.Exists(identityFile) || !Guid.TryParse(File.ReadAllText(identityFile).Trim(), out var serverId))
            throw new InvalidOperationException(UiText.F($"{Path.GetFileName(serverExe)} has not saved its identity in {dataDirectory} yet. Start the server first."));
        await using var pipe = new NamedPipeClientStream(".", ManagementProtocol.PipeName(serverId), PipeDirection.InOut, PipeOptions.Asynchronous);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try { await pipe.ConnectAsync(ConnectTimeoutMilliseconds, timeout.Token); }
        catch (TimeoutException) { throw new InvalidOperationException(UiText.L("The server's local management channel did not answer. Start the server, then try again.")); }
        await ManagementProtocol.WriteAsync(pipe, request, timeout.Token);
        var response = await ManagementProtocol.ReadAsync<ManagementResponse>(pipe, timeout.Token);
        if (!response.Success)
            throw new InvalidOperationException(response.Error.Length > 0 ? response.Error : UiText.L("The server refused the request."));
        if (response.Status is null || !CertificateFingerprint.Matches(expectedFingerprint, response.Status.CertificateFingerprint))
            throw new InvalidOperationException(UiText.L("The server on this management channel does not present the expected certificate. Reload the server settings."));
        return response;
    }
}
