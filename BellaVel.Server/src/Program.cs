/*
 * Builds and runs the server as a Windows service: it reads and validates the "BellaVel" options,
 * prepares the data directory, holds a lock file there, and loads or creates the TLS identity
 * before any service is registered. The options, identity, registries, admission gate and
 * administration are registered as singletons, so the hub, the management service and the reaper
 * all share one instance of each. Kestrel serves HTTPS on the configured port with that
 * certificate, and SignalR carries MessagePack using the shared serializer options.
 */
using BellaVel.Core.Protocol;
using BellaVel.Server.Configuration;
using BellaVel.Server.Devices;
using BellaVel.Server.Enrollment;
using BellaVel.Server.Hubs;
using BellaVel.Server.Management;
using BellaVel.Server.Sessions;
using BellaVel.Server.Security;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

builder.Services.AddWindowsService(o => o.ServiceName = "BellaVel Server");

// A missing "BellaVel" section falls back to default options. Validate runs before any of the values
// are used.
var options = builder.Configuration.GetSection("BellaVel").Get<ServerOptions>() ?? new ServerOptions();
options.Validate();

var dataDirectory = options.ResolveDataDirectory(false);
// The directory is protected before the lock file and the certificate are written into it.
LocalDataSecurity.ProtectDirectory(dataDirectory);

// FileShare.None means a second process using the same data directory fails here. The `using`
// keeps the lock open until Run returns.
using var instanceLock = new FileStream(
    Path.Combine(dataDirectory, "server.lock"),
    FileMode.OpenOrCreate,
    FileAccess.ReadWrite,
    FileShare.None);

using var identity = new ServerIdentity(ServerCertificate.LoadOrCreate(dataDirectory), options);

builder.Services.AddSingleton(options);
builder.Services.AddSingleton(identity);
builder.Services.AddSingleton<SessionRegistry>();
builder.Services.AddSingleton(_ => new DeviceRegistry(dataDirectory, null,
    allowTestLicenses: options.AllowTestLicenses));
builder.Services.AddSingleton<DeviceAdmissionGate>();
builder.Services.AddSingleton<DeviceAdministration>();
builder.Services.AddAutomaticEnrollment();
builder.Services.AddHostedService<LocalManagementService>();
builder.Services.AddHostedService<HandshakeReaper>();

builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenAnyIP(options.Port, listen =>
    {
        listen.UseHttps(identity.Certificate);
    });
});

// MessagePack on the wire, configured once for every hub.
builder.Services.AddSignalR(o =>
{
    // Any single hub message larger than 128 KiB (131072 bytes) is rejected.
    o.MaximumReceiveMessageSize = 128 * 1024;
    o.EnableDetailedErrors = builder.Environment.IsDevelopment();
}).AddMessagePackProtocol(o => o.SerializerOptions = BellaVelSerializer.Options);

var app = builder.Build();

app.MapAutomaticEnrollment();
// Resolving the singleton here constructs the registry at startup rather than on the first request
// that needs it.
app.Services.GetRequiredService<DeviceRegistry>();

app.MapHub<BellaVelHub>("/bellavel");

app.MapGet("/health", () => Results.Ok(new { status = "ok", protocol = ProtocolVersion.Current }));

var logger = app.Services.GetRequiredService<ILogger<Program>>();
logger.LogInformation("BellaVel server listening on port {Port}.", options.Port);
// This is the same value ServerIdentity uses when it verifies client proofs.
logger.LogInformation("Certificate fingerprint: {Fingerprint}", identity.Fingerprint);
logger.LogInformation("Clients pin that fingerprint on first connect. If a client ever warns that it changed, compare it against this line before accepting.");

app.Run();
