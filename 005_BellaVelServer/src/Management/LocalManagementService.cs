/*
 * Serves Server Manager on this machine through a named pipe whose name comes from the server id.
 * Each connection carries one ManagementRequest frame; the answer from DeviceAdministration goes
 * back as one ManagementResponse frame and the connection closes. Requests are handled one at a
 * time. On Windows only the administrators and the account the service runs as may open the pipe;
 * elsewhere only the current user may.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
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
        while (!stoppingToken.IsCancellationRequested)
        {
            await using var pipe = CreatePipe(name);
            await pipe.WaitForConnectionAsync(stoppingToken);
            try
            {
                var request = await ManagementProtocol.ReadAsync<ManagementRequest>(pipe, stoppingToken);
                var response = await _administration.HandleAsync(request, stoppingToken);
                await ManagementProtocol.WriteAsync(pipe, response, stoppingToken);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
            {
                // A client that hangs up early or sends a malformed frame loses only its own
                // connection.
                _logger.LogWarning("A management connection failed: {Error}", ex.Message);
            }
        }
    }

    private static NamedPipeServerStream CreatePipe(string name) =>
        OperatingSystem.IsWindows()
            ? NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, WindowsRules())
            : new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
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
