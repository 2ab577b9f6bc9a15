/*
 * Describes the running copy of the desktop app or the server and decides whether it counts as a
 * registered installation. A copy keeps its InstallRoot only when the install location recorded in
 * the 64-bit machine uninstall key holds exactly the executable that is running, and for the
 * server also the selected server file. Otherwise InstallRoot is null and the update window only
 * downloads. StillInstalled rebuilds this from disk just before InstallerStart passes the root to
 * the installer.
 */
using BellaVel.Core.Localization;
using static BellaVel.Core.Localization.UiText;
using System.Diagnostics;
using Microsoft.Win32;

namespace BellaVel.Updates;

public sealed record UpdateInstallation(string Product, Version Version,
    Version? ManagerVersion, string? InstallRoot)
{
    public static UpdateInstallation Desktop(Version version)
    {
        var root = RegisteredRoot("3EBFCE0E-7456-4DB1-B95C-A8F8BD2A1A1B");
        // A --profile argument, or running from any path other than the registered executable,
        // clears the root.
        if (Environment.GetCommandLineArgs().Any(a => a.StartsWith("--profile", StringComparison.OrdinalIgnoreCase)) ||
            !SamePath(Environment.ProcessPath, root is null ? null : Path.Combine(root, "BellaVel.Desktop.exe")))
            root = null;
        return new UpdateInstallation("desktop", ThreeParts(version), null, root);
    }

    public static UpdateInstallation Server(string? selectedServer, Version managerVersion)
    {
        var root = RegisteredRoot("AC955D8E-DCA0-4968-A07F-86BEFB738734");
        if (!SamePath(Environment.ProcessPath, root is null ? null : Path.Combine(root, "Manager", "BellaVel.ServerManager.exe")) ||
            !SamePath(selectedServer, root is null ? null : Path.Combine(root, "BellaVel.Server.exe")))
            root = null;
        // This is the fallback when no selected server file exists. Otherwise the first three
        // parts of the file's version are used.
        var serverVersion = new Version(7, 3, 0);
        if (selectedServer is not null && File.Exists(selectedServer))
        {
            var version = FileVersionInfo.GetVersionInfo(selectedServer);
            serverVersion = new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart);
        }
        return new UpdateInstallation("server", serverVersion, ThreeParts(managerVersion), root);
    }

    /// <summary>
    /// Returns false if either path is null. Full paths are compared without trailing backslashes
    /// and without regard to case, so C:\App\ and c:\app match.
    /// </summary>
    internal static bool SamePath(string? first, string? second) => first is not null && second is not null &&
        Path.GetFullPath(first).TrimEnd('\\').Equals(Path.GetFullPath(second).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    private static string? RegisteredRoot(string id)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{" + id + "}_is1");
        var value = key?.GetValue("InstallLocation") as string;
        // A recorded location that no longer exists on disk counts as not registered.
        return value is not null && Directory.Exists(value) ? Path.GetFullPath(value) : null;
    }

    public bool StillInstalled()
    {
        if (InstallRoot is null) return false;
        var current = Product == "desktop" ? Desktop(Version) : Server(Path.Combine(InstallRoot, "BellaVel.Server.exe"), ManagerVersion!);
        var executable = Product == "desktop" ? Path.Combine(InstallRoot, "BellaVel.Desktop.exe") : Path.Combine(InstallRoot, "Manager", "BellaVel.ServerManager.exe");
        var file = FileVersionInfo.GetVersionInfo(executable);
        var fileVersion = new Version(file.FileMajorPart, file.FileMinorPart, file.FileBuildPart);
        // Returns true only if the registration still points at the same root, the recomputed
        // version matches, and the executable on disk carries the recorded desktop or manager
        // version.
        return SamePath(InstallRoot, current.InstallRoot) && current.Version == Version && fileVersion == (Product == "desktop" ? Version : ManagerVersion!);
    }

    public ProcessStartInfo InstallerStart(string path)
    {
        if (!StillInstalled()) throw new InvalidOperationException("The installation has changed. Close this window and check for updates again.");
        return new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)!,
            ArgumentList = { "/DIR=" + InstallRoot!, "/NORESTART", "/GCOMMUPDATE=1" },
        };
    }
}
