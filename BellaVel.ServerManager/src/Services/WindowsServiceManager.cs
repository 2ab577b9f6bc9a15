/*
 * Installs, controls, reads and removes the "BellaVel Server" Windows service through the service
 * control manager's command-line tool, sc.exe from the system folder. Read parses `sc qc` and
 * `sc query`; a service that does not exist (exit code 1060) reads as not installed. Install
 * registers the executable as an automatic LocalSystem service in the Production environment and
 * leaves it stopped. Control and Uninstall act only on a service that runs the given executable,
 * and wait until the service manager reports the state they asked for.
 */
using System.Diagnostics;
using BellaVel.Core.Localization;
using Microsoft.Win32;

namespace BellaVel.ServerManager.Services;

public static class WindowsServiceManager
{
    /// <summary>The name the server registers under (AddWindowsService in the server's start).</summary>
    public const string ServiceName = "BellaVel Server";
    /// <summary>sc.exe's exit code for a service that does not exist; an exit status outside Windows keeps its low byte.</summary>
    private static readonly int ServiceDoesNotExist = OperatingSystem.IsWindows() ? 1060 : 1060 & 0xFF;
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// True in an elevated process on Windows, and for root elsewhere.
    /// </summary>
    public static bool IsAdministrator => Environment.IsPrivilegedProcess;

    public static void RequireAdministrator()
    {
        if (!IsAdministrator)
            throw new InvalidOperationException(UiText.L("Run BellaVel Server Manager as administrator to change the service or its settings."));
    }

    /// <summary>
    /// Example: BINARY_PATH_NAME `"C:\BellaVel\BellaVel.Server.exe" --environment Production`
    /// gives the quoted path as ExecutablePath and `--environment Production` as Arguments.
    /// </summary>
    public static ServerServiceState Read()
    {
        var (code, output) = Run("qc", ServiceName, [ServiceDoesNotExist]);
        if (code == ServiceDoesNotExist) return new(false, "Not installed", "Not configured", "", "");
        var config = Fields(output);
        var state = Fields(Run("query", ServiceName))["STATE"];
        var binary = config["BINARY_PATH_NAME"];
        // An unquoted path ends after ".exe"; a quoted one at its closing quote.
        var end = binary.StartsWith('"') ? binary.IndexOf('"', 1) + 1 : binary.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
        if (end < 4) end = binary.Length;
        var startup = Word(config["START_TYPE"]) switch
        {
            "AUTO_START" => "Automatic",
            "DEMAND_START" => "Manual",
            "DISABLED" => "Disabled",
            var other => other
        };
        return new(true, Title(Word(state)), startup, binary[..end].Trim('"'), binary[end..].Trim(),
            config.GetValueOrDefault("SERVICE_START_NAME", ""));
    }

    /// <summary>
    /// The machine's environment variables, overlaid with the variables set on the service itself
    /// (its registry "Environment" value), which is what the service process starts with.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadEnvironment()
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
            variables[(string)entry.Key] = (string?)entry.Value ?? "";
        if (OperatingSystem.IsWindows() &&
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + ServiceName, "Environment", null) is string[] own)
            foreach (var line in own)
                if (line.IndexOf('=') is > 0 and var split)
                    variables[line[..split]] = line[(split + 1)..];
        return variables;
    }

    /// <summary>
    /// Accepts only a full path to an existing file named BellaVel.Server.exe.
    /// </summary>
    public static void ValidateExecutable(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            !Path.GetFileName(path).Equals("BellaVel.Server.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new InvalidOperationException(UiText.L("Select the published BellaVel.Server.exe by its full path."));
    }

    /// <summary>
    /// Registers the service stopped, to start with Windows as LocalSystem in the Production
    /// environment.
    /// </summary>
    public static Task InstallAsync(string executable) => Task.Run(() =>
    {
        RequireAdministrator();
        ValidateExecutable(executable);
        if (Read().Installed) throw new InvalidOperationException(UiText.L("The BellaVel Server service is already installed."));
        Run("create", ServiceName, "binPath=", $"\"{Path.GetFullPath(executable)}\" --environment Production",
            "start=", "auto", "obj=", "LocalSystem", "DisplayName=", ServiceName);
    });

    /// <summary>
    /// Action is "Start", "Stop" or "Restart". A service already in the wanted state is left as it
    /// is.
    /// </summary>
    public static Task ControlAsync(string executable, string action) => Task.Run(() =>
    {
        RequireAdministrator();
        ValidateExecutable(executable);
        var service = Read();
        if (!service.Installed) throw new InvalidOperationException(UiText.L("Install the server service first."));
        if (!service.Matches(executable)) throw new InvalidOperationException(UiText.L("Another server folder is installed as the service. Browse to its executable to manage it."));
        if (action is not ("Start" or "Stop" or "Restart")) throw new ArgumentException("Unknown service action.", nameof(action));
        if (action != "Start") ChangeState("stop", "Stopped");
        if (action != "Stop") ChangeState("start", "Running");
    });

    /// <summary>
    /// Stops the service when it runs, then deletes it. Nothing installed is nothing to do.
    /// </summary>
    public static Task UninstallAsync(string executable) => Task.Run(() =>
    {
        RequireAdministrator();
        var service = Read();
        if (!service.Installed) return;
        if (!service.Matches(executable)) throw new InvalidOperationException(UiText.L("Another server folder is installed as the service. Browse to its executable to manage it."));
        ChangeState("stop", "Stopped");
        Run("delete", ServiceName);
        Wait(state => !state.Installed);
    });

    /// <summary>
    /// Waits while the service is "Start pending" or "Stop pending"; a service that settles in
    /// another state than the wanted one, such as a server that stops at start, is reported.
    /// </summary>
    private static void ChangeState(string command, string wanted)
    {
        if (Read().Status == wanted) return;
        Run(command, ServiceName);
        var status = Wait(state => !state.Status.EndsWith(" pending", StringComparison.Ordinal)).Status;
        if (status != wanted)
            throw new InvalidOperationException(UiText.F($"The service is {UiText.L(status)} instead of {UiText.L(wanted)}. Check Windows Event Viewer for server errors."));
    }

    private static ServerServiceState Wait(Func<ServerServiceState, bool> reached)
    {
        var watch = Stopwatch.StartNew();
        for (var state = Read(); ; state = Read())
        {
            if (reached(state)) return state;
            if (watch.Elapsed > StateTimeout)
                throw new InvalidOperationException(UiText.L("The service did not reach the requested state in time. Check Windows Event Viewer for server errors."));
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// "        STATE              : 4  RUNNING" gives STATE → "4  RUNNING"; lines without a
    /// "NAME : value" shape are skipped.
    /// </summary>
    private static Dictionary<string, string> Fields(string output)
    {
        var fields = new Dictionary<string, string>();
        foreach (var parts in output.Split('\n').Select(line => line.Split(':', 2)).Where(parts => parts.Length == 2))
            fields.TryAdd(parts[0].Trim(), parts[1].Trim());
        return fields;
    }

    /// <summary>"4  RUNNING" gives RUNNING; "2   AUTO_START  (DELAYED)" gives AUTO_START.</summary>
    private static string Word(string value) => value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? value;

    /// <summary>RUNNING gives "Running", STOP_PENDING gives "Stop pending".</summary>
    private static string Title(string word) => word.Length == 0 ? word : word[0] + word[1..].Replace('_', ' ').ToLowerInvariant();

    /// <summary>
    /// Runs the system folder's sc.exe on Windows (where there is no system folder, sc.exe on
    /// PATH) and returns its output. A failure is thrown with sc.exe's message, except the
    /// exit codes the caller accepts.
    /// </summary>
    private static string Run(string command, string service, params string[] arguments) =>
        Run(command, service, [], arguments).Output;

    private static (int Code, string Output) Run(string command, string service, int[] accepted, params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { command, service }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        if (process.ExitCode != 0 && !accepted.Contains(process.ExitCode))
            throw new InvalidOperationException(UiText.L("The service manager refused the request: ") +
                string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
        return (process.ExitCode, output);
    }
}
