/*
 * Creates the server's data folder and closes it to everyone but those who run the server. On
 * Windows the folder stops inheriting permissions and grants full control to the administrators and
 * to the account the service runs as; elsewhere it is readable and writable by its owner alone.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BellaVel.Server.Security;

/// <summary>
/// The data folder holds the certificate's private key and the device registry, so it is
/// protected before anything is written into it.
/// </summary>
public static class LocalDataSecurity
{
    /// <summary>Creates <paramref name="directory"/> if it is missing and restricts it.</summary>
    public static void ProtectDirectory(string directory)
    {
        var info = Directory.CreateDirectory(directory);
        if (OperatingSystem.IsWindows())
        {
            info.SetAccessControl(WindowsRules());
        }
        else
        {
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    [SupportedOSPlatform("windows")]
    private static DirectorySecurity WindowsRules()
    {
        var security = new DirectorySecurity();
        // Inherited entries, such as Users on a shared parent folder, are dropped.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[]
                 {
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                     WindowsIdentity.GetCurrent().User!
                 })
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inheritance,
                PropagationFlags.None, AccessControlType.Allow));
        }
        return security;
    }
}
