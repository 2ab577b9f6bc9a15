/*
 * The test side of the server's management pipe: one ManagementRequest frame out, one
 * ManagementResponse frame back, over the pipe named after the server id.
 */
using System.IO.Pipes;
using BellaVel.Core.Management;

namespace BellaVel.Tests.Support;

public static class ManagementPipeClient
{
    public static async Task<ManagementResponse> SendAsync(Guid serverId, ManagementRequest request)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var pipe = new NamedPipeClientStream(".", ManagementProtocol.PipeName(serverId), PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(timeout.Token);
        await ManagementProtocol.WriteAsync(pipe, request, timeout.Token);
        return await ManagementProtocol.ReadAsync<ManagementResponse>(pipe, timeout.Token);
    }
}
