/*
 * Drives one step of an install or upgrade: read-only queries (needs-configuration, inspect), then
 * administrator-only service installation and removal, and a staged transaction of prepare,
 * optional initialize, and then complete, with restore used to roll back. Prepare checks the
 * existing service and configuration, copies the program files named in a manifest into a rollback
 * folder, and writes an InstallState JSON file next to it. Initialize, complete and restore reload
 * that state file and refuse to run if it names another folder. Settings-file hashes taken at
 * prepare or initialize must still match at complete, so settings edited mid-setup stop the start.
 * UpgradeFiles keeps every copy and delete inside the chosen folders.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BellaVel.ServerManager.Services;

internal static class Program
{
    /// <summary>
    /// Returns 0 on success and 1 on any failure. The needs-configuration query can also return 10.
    /// Every failure is reported on standard error and, when a state file was given, also written
    /// to a log beside it.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            // The passphrase is read and cleared before the arguments are checked, so it leaves
            // the environment even when the run ends in a usage error.
            var passphrase = BellaVel.Setup.InstallerConfiguration.TakePassphraseFromEnvironment();
            if (args.Length < 2) throw new InvalidOperationException("Usage: BellaVel.Setup <inspect|prepare|complete|restore|uninstall> <application folder> [state file] [payload manifest]");
            var operation = args[0];
            var root = Path.GetFullPath(args[1]);
            // Resolve also checks the application folder itself: it throws for a drive root or for
            // a symbolic link or junction on the path, so every operation stops before doing any
            // work.
            var executable = BellaVel.Setup.UpgradeFiles.Resolve(root, "BellaVel.Server.exe");
            var stateFile = args.Length > 2 ? Path.GetFullPath(args[2]) : "";
            // The rollback copies live in a folder named after the state file with ".rollback"
            // appended, so prepare and restore find the same folder from the same argument.
            var staging = stateFile.Length == 0 ? "" : stateFile + ".rollback";
            // Exit code 10 when appsettings.json is missing or the loaded settings have no
            // passphrase, and 0 otherwise.
            if (operation == "needs-configuration")
            {
                if (!File.Exists(Path.Combine(root, "appsettings.json"))) return 10;
                return new ServerConfigurationStore().Load(executable, WindowsServiceManager.ReadEnvironment(), "").HasPassphrase ? 0 : 10;
            }
            // Inspect runs before the administrator check, so any user can query it; the settings
            // are loaded only when the server executable exists, and otherwise the config fields
            // serialize as null.
            if (operation == "inspect")
            {
                var current = WindowsServiceManager.Read();
                var config = File.Exists(executable) ? new ServerConfigurationStore().Load(executable, WindowsServiceManager.ReadEnvironment(), "") : null;
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    Service = new { current.Installed, current.Status, current.Startup, current.ExecutablePath, current.Account, current.UsesProduction },
                    ApplicationFolder = root,
                    Version = File.Exists(executable) ? FileVersionInfo.GetVersionInfo(executable).FileVersion : "Not installed",
                    config?.Port,
                    config?.DataDirectory,
                    config?.HasPassphrase,
                    Fingerprint = config is null ? "" : ServerDiagnostics.ReadFingerprint(config),
                    ConfigurationNote = config?.ReadOnlyReason
                }, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            // Everything below this point changes the service or program files, so all of it
            // requires administrator rights.
            WindowsServiceManager.RequireAdministrator();
            if (operation == "uninstall")
            {
                await WindowsServiceManager.UninstallAsync(executable);
                return 0;
            }
            if (operation == "install-service")
            {
                await WindowsServiceManager.InstallAsync(executable);
                await WindowsServiceManager.ControlAsync(executable, "Start");
                Console.WriteLine("Configured BellaVel as an automatic Windows service and started it.");
                return 0;
            }
            // Prepare, restore, initialize and complete all depend on the transaction file.
            if (stateFile.Length == 0) throw new InvalidOperationException("The installer transaction file is required.");
            if (operation == "prepare")
            {
                // Requires exactly four arguments and a state file that does not exist yet, so an
                // earlier transaction is never overwritten.
                if (args.Length != 4 || File.Exists(stateFile)) throw new InvalidOperationException("Choose a new installer transaction file and a payload manifest.");
                var current = WindowsServiceManager.Read();
                // An upgrade goes ahead only if the installed service points at this executable,
                // uses the production setting, and runs as LocalSystem; otherwise it throws before
                // anything changes.
                if (current.Installed && (!current.Matches(executable) || !current.UsesProduction || !current.Account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("The existing service uses another folder, startup mode or account. No files or service have been changed. Review the configuration before upgrading.");
                var config = File.Exists(executable) ? new ServerConfigurationStore().Load(executable, WindowsServiceManager.ReadEnvironment(), "") : null;
                var fingerprint = "";
                if (config is not null)
                {
                    // Relative data folders are rejected, whether detected from the path or
                    // reported in the read-only reason.
                    if (!Path.IsPathFullyQualified(config.DataDirectory) || config.ReadOnlyReason.Contains("relative", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Resolve the relative data-folder configuration before upgrading.");
                    var certificate = ServerDiagnostics.CertificatePath(config);
                    if (current.Installed && !File.Exists(certificate))
                        throw new InvalidOperationException("The existing service certificate is missing. Restore its identity before upgrading.");
                    if (File.Exists(certificate))
                    {
                        // The PFX is loaded with no password and an ephemeral key set, only to
                        // check that it has a private key and has not expired by local time; the
                        // fingerprint recorded for complete comes from ReadFingerprint.
                        using var item = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(certificate), null, X509KeyStorageFlags.EphemeralKeySet);
                        if (!item.HasPrivateKey || item.NotAfter <= DateTime.Now) throw new InvalidOperationException("The existing certificate needs attention. Setup will not silently replace the server identity.");
                        fingerprint = ServerDiagnostics.ReadFingerprint(config);
                    }
                    if (current.Installed && !config.HasPassphrase)
                        throw new InvalidOperationException("The installed service's configuration could not be verified. No changes were made.");
                }
                // With no service installed, a BellaVel.Server process running from this same
                // executable blocks the install; processes with the same name in other folders are
                // ignored.
                if (!current.Installed)
                {
                    foreach (var process in Process.GetProcessesByName("BellaVel.Server"))
                        using (process)
                            if (process.MainModule?.FileName?.Equals(executable, StringComparison.OrdinalIgnoreCase) == true)
                                throw new InvalidOperationException("Stop this folder's console/test server before installing. Setup does not terminate test processes.");
                }
                // The manifest is a JSON array of paths relative to the application folder.
                var manifest = JsonSerializer.Deserialize<string[]>(File.ReadAllText(args[3])) ?? throw new InvalidOperationException("Invalid payload manifest.");
                var files = BellaVel.Setup.UpgradeFiles.Stage(root, staging, manifest);
                // Port 8443 and an empty data folder are recorded when no settings could be
                // loaded. A null hash means that settings file was absent.
                var transaction = new InstallState(root, current.Installed, current.Status == "Running", config?.Port ?? 8443, config?.DataDirectory ?? "", fingerprint,
                    ComputeFileHash(root, "appsettings.json"), ComputeFileHash(root, "appsettings.Production.json"), files);
                // The state file is written before the service is stopped, so restore has the
                // staged list and the earlier running state even if stopping fails.
                File.WriteAllText(stateFile, JsonSerializer.Serialize(transaction));
                if (current.Installed && current.Status != "Stopped") await WindowsServiceManager.ControlAsync(executable, "Stop");
                Console.WriteLine("Preflight passed. Existing program files are staged temporarily; configuration and server identity stay in place.");
                return 0;
            }
            // The state file written by prepare must be present before restore, initialize or
            // complete will run.
            var saved = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(stateFile)) ?? throw new InvalidOperationException("Missing installer transaction.");
            if (!saved.Root.Equals(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The transaction belongs to another application folder.");
            if (operation == "restore")
            {
                // The service is changed only if the registered one points at this executable: a
                // service added by this transaction is removed, and an existing one is stopped
                // before its files are put back.
                if (WindowsServiceManager.Read().Matches(executable))
                {
                    if (!saved.ServiceInstalled) await WindowsServiceManager.UninstallAsync(executable);
                    else await WindowsServiceManager.ControlAsync(executable, "Stop");
                }
                BellaVel.Setup.UpgradeFiles.Restore(root, staging, saved.Files);
                // The service is restarted only if it was Running at prepare.
                if (saved.WasRunning) await WindowsServiceManager.ControlAsync(executable, "Start");
                Console.WriteLine("Restored the staged program files and previous service running state. Configuration/data were not replaced.");
                return 0;
            }
            if (operation == "initialize")
            {
                // First-run setup applies only when prepare found no service.
                if (saved.ServiceInstalled) throw new InvalidOperationException("An existing service's settings cannot be replaced by first-run setup.");
                var store = new ServerConfigurationStore();
                var config = store.Load(executable, WindowsServiceManager.ReadEnvironment(), "");
                // If a passphrase is already configured, this returns 0 without validating or
                // saving the one from the environment.
                if (config.HasPassphrase) return 0;
                BellaVel.Setup.InstallerConfiguration.ValidatePassphrase(passphrase);
                // Writing is refused if the production settings changed since prepare, including
                // being created or deleted: the null hashes compare as equal only when the file is
                // absent both times.
                if (ComputeFileHash(root, "appsettings.Production.json") != saved.ProductionHash)
                    throw new InvalidOperationException("Configuration changed during setup. Reload before configuring this server.");
                store.Save(config, config.Port, passphrase);
                // The saved settings change the production hash, so the new hash is kept for
                // complete to compare against in place of the one from prepare.
                saved = saved with { InitializedProductionHash = ComputeFileHash(root, "appsettings.Production.json") };
                File.WriteAllText(stateFile, JsonSerializer.Serialize(saved));
                Console.WriteLine("First-run configuration saved with protected file permissions.");
                return 0;
            }
            if (operation != "complete") throw new InvalidOperationException("Unknown installer operation.");
            // A null BaseHash means appsettings.json was absent at prepare, and it is then not
            // checked. The production file is compared with the hash from initialize when one
            // exists, and otherwise with the hash from prepare.
            if ((saved.BaseHash is not null && saved.BaseHash != ComputeFileHash(root, "appsettings.json")) || (saved.InitializedProductionHash ?? saved.ProductionHash) != ComputeFileHash(root, "appsettings.Production.json"))
                throw new InvalidOperationException("Configuration changed during setup. The server has not been started with unverified settings.");
            var settings = new ServerConfigurationStore().Load(executable, WindowsServiceManager.ReadEnvironment(), "");
            // An upgrade must keep the port, data folder (compared ignoring case) and certificate
            // fingerprint recorded at prepare.
            if (saved.ServiceInstalled && (settings.Port != saved.Port || !settings.DataDirectory.Equals(saved.DataDirectory, StringComparison.OrdinalIgnoreCase) || ServerDiagnostics.ReadFingerprint(settings) != saved.Fingerprint))
                throw new InvalidOperationException("Setup detected a change to the existing port/data/certificate. Restore the previous identity before starting.");
            if (!saved.ServiceInstalled)
            {
                if (!settings.HasPassphrase) throw new InvalidOperationException("A shared passphrase is required before installing the service.");
                await WindowsServiceManager.InstallAsync(executable);
            }
            // Runs for a fresh install or for an upgrade whose service was running; an upgrade of
            // a stopped service is left stopped.
            if (saved.WasRunning || !saved.ServiceInstalled)
            {
                await WindowsServiceManager.ControlAsync(executable, "Start");
                // The health check is given a copy of the loaded settings with ReadOnlyReason
                // cleared.
                var healthConfig = new ServerConfigurationSnapshot { ExecutablePath = settings.ExecutablePath, BasePath = settings.BasePath, ProductionPath = settings.ProductionPath, Port = settings.Port, DataDirectory = settings.DataDirectory, HasPassphrase = settings.HasPassphrase, ReadOnlyReason = "" };
                var watch = Stopwatch.StartNew();
                HealthResult health;
                // The do-while always runs at least one check, then polls every 500 ms until the
                // health check passes or 20 seconds have passed.
                do
                {
                    health = await ServerDiagnostics.CheckHealthAsync(healthConfig);
                    if (health.Healthy) break;
                    await Task.Delay(500);
                }
                while (watch.Elapsed < TimeSpan.FromSeconds(20));
                if (!health.Healthy) throw new InvalidOperationException("The upgraded service did not pass its certificate-verified health check. Setup will restore the staged program files.");
            }
            Console.WriteLine(saved.ServiceInstalled ? "Upgrade complete. Existing configuration, port and certificate were preserved." : "Server configured, installed as an automatic Windows service, started, and verified.");
            return 0;
        }
        catch (Exception ex)
        {
            // Only InvalidOperationException messages reach the user; any other exception is
            // replaced by a general message.
            var message = ex is InvalidOperationException ? ex.Message : "Setup could not complete. Check administrator access, existing service/configuration and locked program files.";
            Console.Error.WriteLine(message);
            if (args.Length > 2)
            {
                // Writing the log is best effort; if it fails, the exit code is still 1.
                try { File.WriteAllText(Path.GetFullPath(args[2]) + ".log", message); } catch { }
            }
            return 1;
        }
    }

    /// <summary>
    /// Returns the file's SHA-256 as uppercase hex, or null when the file does not exist.
    /// </summary>
    internal static string? ComputeFileHash(string root, string name) => File.Exists(Path.Combine(root, name))
        ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, name)))) : null;
}

/// <summary>
/// Written to the state file by prepare and read back by the later steps. Files lists each manifest
/// entry and whether a copy of it was staged.
/// </summary>
internal sealed record InstallState(string Root, bool ServiceInstalled, bool WasRunning, int Port, string DataDirectory,
    string Fingerprint, string? BaseHash, string? ProductionHash, BellaVel.Setup.StagedFile[] Files)
{
    /// <summary>
    /// Null until initialize saves first-run settings.
    /// </summary>
    public string? InitializedProductionHash { get; init; }
}

namespace BellaVel.Setup
{
    public static class InstallerConfiguration
    {
        /// <summary>Reads the value and removes it from this process's environment.</summary>
        public static string TakePassphraseFromEnvironment()
        {
            var value = Environment.GetEnvironmentVariable("BELLAVEL_SETUP_PASSPHRASE") ?? "";
            Environment.SetEnvironmentVariable("BELLAVEL_SETUP_PASSPHRASE", null);
            return value;
        }

        public static void ValidatePassphrase(string value)
        {
            // Rejects values with leading or trailing whitespace, fewer than 8 characters after
            // trimming, more than 1024 characters, or any carriage return, line feed or NUL. For
            // example, "pass word" (9 characters) passes, while " password" fails for its leading
            // space.
            if (value.Trim().Length < 8 || value.Length > 1024 || value != value.Trim() || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
                throw new InvalidOperationException("Enter a shared passphrase of 8 to 1024 characters without leading or trailing spaces.");
        }
    }
    /// <summary>Tracks which payload/rollback file pair belongs together and whether rollback should remove a new file.</summary>
    public sealed record StagedFile(string RelativePath, bool Existed);

    public static class UpgradeFiles
    {
        /// <summary>Validates a relative payload path and returns the target file, refusing paths outside the selected application folder.</summary>
        public static string Resolve(string root, string relative)
        {
            // Rejects rooted paths and paths with an empty, "." or ".." segment, so "a//b.dll" and
            // "bin/../x.dll" both fail.
            if (Path.IsPathRooted(relative) || relative.Split(['/', '\\']).Any(p => p is "" or "." or ".."))
                throw new InvalidOperationException("Unsafe installer payload path.");
            var baseDirectory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // A drive root is refused: for "C:\", baseDirectory becomes "C:", which equals the
            // trimmed path root.
            if (baseDirectory.Equals(Path.GetPathRoot(Path.GetFullPath(root))!.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Choose a dedicated application folder, not a drive root.");
            var full = Path.GetFullPath(Path.Combine(baseDirectory, relative));
            // Adding the separator to the prefix keeps "C:\App2\x.dll" from passing for the base
            // "C:\App".
            if (!full.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The installer payload leaves its application folder.");
            // Walks from the target up to the drive root, ancestors above the application folder
            // included, and throws if any part that exists is a reparse point;
            // Path.GetDirectoryName returns null at the root, which ends the loop.
            for (var current = full; current is not null; current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current)
                     & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Choose an application folder without symbolic links or junctions before upgrading.");
            }
            return full;
        }

        /// <summary>Allows replacing only build/runtime binary files, never bundled live settings or user data folders.</summary>
        public static bool IsProgramFile(string relative)
        {
            var name = Path.GetFileName(relative);
            // A path is refused if any segment is one of the listed data folder names, ignoring
            // case; otherwise only binaries, debug symbols and the listed build metadata JSON
            // files are accepted.
            return !relative.Split(['/', '\\']).Any(p => new[] { "Profile", "InstanceData", "device-keys", "received", "sent", "Keys", "Data", "App_Data" }.Contains(p, StringComparer.OrdinalIgnoreCase))
                && (Path.GetExtension(name).ToLowerInvariant() is ".exe" or ".dll" or ".pdb"
                    || name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".staticwebassets.endpoints.json", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Duplicate manifest entries are merged, ignoring case. Because ToArray runs the Select
        /// one entry at a time, a bad entry throws after earlier files have already been copied.
        /// </summary>
        public static StagedFile[] Stage(string appRoot, string stagingRoot, IEnumerable<string> manifest) =>
            manifest.Distinct(StringComparer.OrdinalIgnoreCase).Select(relative =>
            {
                if (!IsProgramFile(relative)) throw new InvalidOperationException("Only program payloads may be staged; configuration and user data are never replaced.");
                var source = Resolve(appRoot, relative);
                var target = Resolve(stagingRoot, relative);
                // Only files that already exist are copied into the rollback folder. New files are
                // recorded with Existed false so restore deletes them, and File.Copy without
                // overwrite throws if the rollback folder already holds that file.
                var existed = File.Exists(source);
                if (existed)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(source, target, false);
                }
                return new StagedFile(relative, existed);
            }).ToArray();

        /// <summary>
        /// Each entry is checked again with IsProgramFile and Resolve, so an edited state file
        /// cannot point restore outside either folder.
        /// </summary>
        public static void Restore(string appRoot, string stagingRoot, IEnumerable<StagedFile> files)
        {
            foreach (var item in files)
            {
                if (!IsProgramFile(item.RelativePath)) throw new InvalidOperationException("The staged file list contains non-program data.");
                var target = Resolve(appRoot, item.RelativePath);
                // Files that existed before are copied back over the current ones; files added by
                // the upgrade are deleted if they are still present.
                if (item.Existed)
                {
                    var source = Resolve(stagingRoot, item.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(source, target, true);
                }
                else if (File.Exists(target)) File.Delete(target);
            }
        }
    }
}
