/*
 * Starts the built server as its own process, as the README does: a passphrase, a new temp data
 * folder and a free loopback port, then waits until /health answers. Dispose stops the process
 * and deletes the folder. Used directly (StartAsync, for extra settings) or as an xunit class
 * fixture (one server for the class, default settings).
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Management;
using BellaVel.Core.Protocol;
using BellaVel.Core.Security;
using BellaVel.ServerManager.Services;
using BellaVel.Transport.Security;
using BellaVel.Transport.Server;

namespace BellaVel.Tests.Support;

public sealed class ServerProcess : IAsyncLifetime, IAsyncDisposable
{
    public const string Passphrase = "loopback-test-passphrase";

    private readonly StringBuilder _output = new();
    private int _disposed;
    private string? _fingerprint;

    public ServerProcess() : this([]) { }

    private ServerProcess(string[] settings)
    {
        DataDirectory = Path.Combine(Path.GetTempPath(), "bellavel-test-" + Guid.NewGuid().ToString("N"));
        Port = FreePort();
        Process = Launch(DataDirectory, Port, _output, settings);
    }

    /// <summary>The built BellaVel.Server.dll that the test project builds first.</summary>
    public static string ServerAssembly => Path.GetFullPath(typeof(ServerProcess).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ServerAssembly").Value!);

    public string DataDirectory { get; }
    public int Port { get; }
    public Process Process { get; }
    public Uri BaseAddress => new($"https://127.0.0.1:{Port}/");
    public string Output { get { lock (_output) return _output.ToString(); } }
    public Guid ServerId => Guid.ParseExact(File.ReadAllText(Path.Combine(DataDirectory, ManagementProtocol.IdentityFileName)).Trim(), "N");
    /// <summary>The fingerprint of the certificate in the data folder, which clients pin; read once.</summary>
    public string Fingerprint
    {
        get
        {
            if (_fingerprint is not null) return _fingerprint;
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(DataDirectory, "bellavel-server.pfx"), null);
            return _fingerprint = CertificateFingerprint.Compute(certificate);
        }
    }

    /// <summary>Starts a server with extra settings such as "--BellaVel:HandshakeTimeoutSeconds=1".</summary>
    public static async Task<ServerProcess> StartAsync(params string[] settings)
    {
        var server = new ServerProcess(settings);
        await server.InitializeAsync();
        return server;
    }

    /// <summary>Runs the server dll with the README's settings; its output lines go to <paramref name="output"/>.</summary>
    public static Process Launch(string dataDirectory, int port, StringBuilder output, params string[] settings)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in (string[])[ServerAssembly, $"--BellaVel:Passphrase={Passphrase}",
                     $"--BellaVel:DataDirectory={dataDirectory}", $"--BellaVel:Port={port}", .. settings])
            start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        DataReceivedEventHandler append = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public async Task InitializeAsync()
    {
        using var client = CreateHttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            if (Process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The server did not start:\n" + Output);
            try
            {
                if ((await client.GetAsync("health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
        }
    }

    /// <summary>Sends a request on this server's management pipe as Server Manager does; a refusal throws with the server's message.</summary>
    public Task<ManagementResponse> ManageAsync(ManagementRequest request) =>
        LocalManagementClient.SendAsync(ServerAssembly, DataDirectory, Fingerprint, request);

    /// <summary>An HTTPS client for this server that trusts only the certificate in its data folder.</summary>
    public HttpClient CreateHttpClient() => new(CreateHandler()) { BaseAddress = BaseAddress };

    public HttpClientHandler CreateHandler() => new()
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => IsServerCertificate(certificate)
    };

    /// <summary>True for this server's own certificate, the one that clients pin.</summary>
    public bool IsServerCertificate(X509Certificate? certificate) => certificate is X509Certificate2 presented &&
        CertificateFingerprint.Matches(CertificateFingerprint.Compute(presented), Fingerprint);

    /// <summary>The certificate pins of the clients that tests connect to this server, kept in its data folder.</summary>
    public FileCertificatePinStore Pins => new(Path.Combine(DataDirectory, "client-pins.json"));

    /// <summary>
    /// Enrolls a device as the desktop client's setup does, through AutomaticEnrollmentClient,
    /// signed with <paramref name="key"/> unless <paramref name="sign"/> signs; a rejection throws
    /// EnrollmentException.
    /// </summary>
    public async Task<AutomaticEnrollmentResult> EnrollAsync(ECDsa key, Guid deviceId, string name,
        string joinCode = "", Func<byte[], byte[]>? sign = null)
    {
        using var client = new AutomaticEnrollmentClient("127.0.0.1", Port, Pins, Fingerprint);
        var challenge = await client.GetChallengeAsync();
        return await client.EnrollAsync(challenge, deviceId, key.ExportSubjectPublicKeyInfo(),
            sign ?? (data => key.SignData(data, HashAlgorithmName.SHA256)), name, ClientKind.Desktop, joinCode);
    }

    public async Task DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // A polite stop (SIGTERM here) lets the server remove its pipe; a kill is the fallback.
        if (!OperatingSystem.IsWindows() && !Process.HasExited) _ = Kill(Process.Id, 15);
        using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            try { await Process.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { Process.Kill(entireProcessTree: true); }
        }
        Process.Dispose();
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }

    ValueTask IAsyncDisposable.DisposeAsync() => new(DisposeAsync());

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);
}
