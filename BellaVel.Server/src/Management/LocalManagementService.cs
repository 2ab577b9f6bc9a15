/*
 * Serves Server Manager on this machine through a named pipe whose name comes from the server id.
 * Each connection carries one ManagementRequest frame; the answer from DeviceAdministration goes
 * back as one ManagementResponse frame and the connection closes. Requests are handled one at a
 * time; the next pipe instance is listening before the connected one closes. On Windows only the
 * administrators and the account the service runs as may open the pipe; elsewhere only the
 * current user may.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using BellaVel.Core.Management;
using BellaVel.Server.Devices;

namespace BellaVel.Server.Management;

/// <summary>
/// The local end of <see cref="ManagementProtocol"/>. It listens until the host stops.
/// </summary>
public sealed class LocalManagementService : BackgroundService
{
    private readonly DeviceRegistry _registry;
    private readonly DeviceAdministration _administration;
    private readonly ILogger<LocalManagementService> _logger;

    public LocalManagementService(DeviceRegistry registry, DeviceAdministration administration, ILogger<LocalManagementService> logger)
    {
        _registry = registry;
        _administration = administration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var name = ManagementProtocol.PipeName(_registry.ServerId);
        var listening = CreatePipe(name);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await listening.WaitForConnectionAsync(stoppingToken);
                await using var pipe = listening;
                // The next instance listens before this one closes, so that a client right behind
                // this one finds the pipe.
                listening = CreatePipe(name);
                try
                {
                    var request = await ManagementProtocol.ReadAsync<ManagementRequest>(pipe, stoppingToken);
                    var response = await _administration.HandleAsync(request, stoppingToken);
                    await ManagementProtocol.WriteAsync(pipe, response, stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // Whatever fails while one connection is served (a client that hangs up early,
                    // a malformed frame, a request the handler cannot carry out) loses only that
                    // connection.
                    _logger.LogWarning("A management connection failed: {Error}", ex.Message);
                }
            }
        }
        finally
        {
            await listening.DisposeAsync();
        }
    }

    private static NamedPipeServerStream CreatePipe(string name) =>
        OperatingSystem.IsWindows()
            ? NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, WindowsRules())
            : new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    [SupportedOSPlatform("windows")]
    private static PipeSecurity WindowsRules()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
