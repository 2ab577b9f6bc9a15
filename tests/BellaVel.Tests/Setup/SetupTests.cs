/*
 * The setup helper as the installer runs it: the built BellaVel.Setup.dll as a process, with the
 * stand-in for sc.exe (stubs/ServiceControl) first on its PATH and a services folder of the test's
 * own, one test per operation. The application folder is the built server copied into a temp
 * folder, with an empty BellaVel.Server.exe for the Windows launcher, which the stand-in does not
 * run (it runs the BellaVel.Server.dll beside it), and settings for a free loopback port and a
 * data folder in the temp folder. Dispose stops a service that a test left running.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using BellaVel.Tests.Support;

namespace BellaVel.Tests.Setup;

/// <summary>
/// xunit makes a new instance for each test, so every test gets its own temp, application and
/// services folders, which Dispose removes.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bellavel-setup-").FullName;
    /// <summary>
    /// Not created here: each test creates it itself, or InstallAsync creates it while copying the
    /// build.
    /// </summary>
    private string Application => Path.Combine(_folder, "app");

    /// <summary>
    /// Paths stored in the test assembly as AssemblyMetadata attributes; Single throws if a key is
    /// missing or appears twice.
    /// </summary>
    private static string Metadata(string key) => Path.GetFullPath(typeof(SetupTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!);

    /// <summary>Runs a program with the stand-in first on PATH and this test's services folder.</summary>
    private (int Code, string Output) Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["PATH"] = Metadata("ServiceControlStandIn") + Path.PathSeparator + start.Environment["PATH"];
        start.Environment["SC_SERVICES_DIR"] = Path.Combine(_folder, "services");
        using var process = Process.Start(start)!;
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and block the child.
        var error = process.StandardError.ReadToEndAsync();
        // The output is all of stdout followed by all of stderr, not interleaved.
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private (int Code, string Output) Setup(params string[] arguments) => Run("dotnet", [Metadata("SetupAssembly"), .. arguments]);

    /// <summary>
    /// Output also carries stderr, so any stderr text after the JSON would make Parse throw.
    /// </summary>
    private JsonElement Inspect() => JsonDocument.Parse(Setup("inspect", Application).Output).RootElement;

    /// <summary>
    /// The data folder sits under the temp folder, so Dispose deletes it along with everything
    /// else.
    /// </summary>
    private void WriteSettings(int port, string passphrase) => File.WriteAllText(Path.Combine(Application, "appsettings.json"),
        JsonSerializer.Serialize(new { BellaVel = new { Passphrase = passphrase, Port = port, DataDirectory = Path.Combine(_folder, "data") } }));

    /// <summary>Installs the built server as the service, started, and waits for its /health.</summary>
    private async Task<int> InstallAsync()
    {
        // The server's build output is copied whole, subfolders included.
        var built = Path.GetDirectoryName(ServerProcess.ServerAssembly)!;
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Application, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // File.Copy does not overwrite and throws on an existing file, so InstallAsync can run
            // only once per test.
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(Application, "BellaVel.Server.exe"), "");
        var port = ServerProcess.FreePort();
        WriteSettings(port, ServerProcess.Passphrase);
        var install = Setup("install-service", Application);
        Assert.True(install.Code == 0, install.Output);
        // Polls /health every 200 ms; the assert inside the loop fails the test once 60 seconds
        // have passed without an answer.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); await Health(port) is null; await Task.Delay(200))
            Assert.True(DateTime.UtcNow < deadline, "The service's server did not answer.");
        return port;
    }

    /// <summary>The body of /health on 127.0.0.1, or null when nothing answers there.</summary>
    private static async Task<string?> Health(int port)
    {
        // Any certificate is accepted because the service's server creates its own certificate in
        // its data folder, which this test never reads.
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
        // A refused connection surfaces as HttpRequestException and becomes null.
        try { return await client.GetStringAsync($"https://127.0.0.1:{port}/health"); }
        catch (HttpRequestException) { return null; }
    }

    [Fact]
    public void InspectOnAnEmptyFolderReportsTheServiceNotInstalled()
    {
        Directory.CreateDirectory(Application);
        var inspect = Inspect();
        Assert.False(inspect.GetProperty("Service").GetProperty("Installed").GetBoolean());
        Assert.Equal("Not installed", inspect.GetProperty("Service").GetProperty("Status").GetString());
        Assert.Equal("Not installed", inspect.GetProperty("Version").GetString());
    }

    [Fact]
    public void NeedsConfigurationAnswers10WithoutSettingsOrPassphraseAnd0WithThem()
    {
        Directory.CreateDirectory(Application);
        // Exit code 10 without a settings file, and again with settings whose passphrase is empty;
        // 0 only once a passphrase is set.
        Assert.Equal(10, Setup("needs-configuration", Application).Code);
        WriteSettings(8443, "");
        Assert.Equal(10, Setup("needs-configuration", Application).Code);
        WriteSettings(8443, ServerProcess.Passphrase);
        Assert.Equal(0, Setup("needs-configuration", Application).Code);
    }

    [Fact]
    public async Task InstallServiceInstallsAndStartsTheServerThatInspectReports()
    {
        var port = await InstallAsync();
        Assert.Equal("""{"status":"ok","protocol":2}""", await Health(port));
        var service = Inspect().GetProperty("Service");
        Assert.True(service.GetProperty("Installed").GetBoolean());
        // Status, startup type, account and UsesProduction as inspect reports them for the
        // installed service.
        Assert.Equal(("Running", "Automatic", "LocalSystem", true), (service.GetProperty("Status").GetString(),
            service.GetProperty("Startup").GetString(), service.GetProperty("Account").GetString(), service.GetProperty("UsesProduction").GetBoolean()));
        Assert.Equal(Path.Combine(Application, "BellaVel.Server.exe"), service.GetProperty("ExecutablePath").GetString());
    }

    [Fact]
    public void PrepareStagesTheManifestsFilesAndRestorePutsThemBack()
    {
        Directory.CreateDirectory(Application);
        File.WriteAllText(Path.Combine(Application, "BellaVel.Server.dll"), "installed");
        var manifest = Path.Combine(_folder, "payload.json");
        File.WriteAllText(manifest, """["BellaVel.Server.dll", "Added.dll"]""");
        // prepare keeps its rollback copies in a folder named after this path with ".rollback"
        // appended.
        var state = Path.Combine(_folder, "install-state.json");

        var prepare = Setup("prepare", Application, state, manifest);
        Assert.True(prepare.Code == 0, prepare.Output);
        // The rollback folder holds the file as it was before prepare.
        Assert.Equal("installed", File.ReadAllText(Path.Combine(state + ".rollback", "BellaVel.Server.dll")));
        // These writes play the part of an upgrade: one listed file is overwritten and one is
        // added.
        File.WriteAllText(Path.Combine(Application, "BellaVel.Server.dll"), "upgraded");
        File.WriteAllText(Path.Combine(Application, "Added.dll"), "upgraded");

        var restore = Setup("restore", Application, state);
        Assert.True(restore.Code == 0, restore.Output);
        Assert.Equal("installed", File.ReadAllText(Path.Combine(Application, "BellaVel.Server.dll")));
        // Added.dll did not exist at prepare, so restore removes it.
        Assert.False(File.Exists(Path.Combine(Application, "Added.dll")));
    }

    [Fact]
    public async Task UninstallRemovesTheServiceAndStopsTheServer()
    {
        var port = await InstallAsync();
        var uninstall = Setup("uninstall", Application);
        Assert.True(uninstall.Code == 0, uninstall.Output);
        Assert.False(Inspect().GetProperty("Service").GetProperty("Installed").GetBoolean());
        // Once uninstalled, nothing answers on the service's port.
        Assert.Null(await Health(port));
    }

    public void Dispose()
    {
        Run(Path.Combine(Metadata("ServiceControlStandIn"), "sc.exe"), "stop", "BellaVel Server");
        // An IOException, such as a file still in use, is swallowed so that cleanup never fails
        // the test.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}
