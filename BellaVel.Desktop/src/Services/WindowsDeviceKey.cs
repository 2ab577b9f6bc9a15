/*
 * The device's own key for one server: an ECDSA P-256 key pair, the kind Core's DeviceProof
 * verifies, made the first time the device enrolls and then kept. Each settings folder keeps one
 * key file per server and device id under device-keys, its private key encrypted with Windows
 * data protection for this machine (every account on the PC shares the settings folder, as it
 * shares the protected passphrase). The public half travels as SubjectPublicKeyInfo; signatures
 * are the 64-byte r||s form.
 */
using System.Security.Cryptography;
using BellaVel.Core.Enrollment;

namespace BellaVel.Desktop.Services;

/// <summary>The key this device proves itself with to one server.</summary>
public sealed class WindowsDeviceKey
{
    private readonly ECDsa _key;

    private WindowsDeviceKey(ECDsa key)
    {
        _key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>The public key, as SubjectPublicKeyInfo.</summary>
    public byte[] PublicKey { get; }

    /// <summary>
    /// Loads the key kept for this server and device, making and keeping a new one when there is
    /// none and <paramref name="allowCreation"/> is set. A missing key that may not be made, or
    /// one that cannot be read, ends in <see cref="EnrollmentException"/>.
    /// </summary>
    public static WindowsDeviceKey Load(string folder, Guid serverId, Guid clientId, bool allowCreation)
    {
        var path = Path.Combine(folder, "device-keys", $"{serverId:N}-{clientId:N}.key");
        byte[] entropy = [.. serverId.ToByteArray(), .. clientId.ToByteArray()];
        bool exists = File.Exists(path);
        if (!exists && !allowCreation)
        {
            throw new EnrollmentException("This PC's device key is missing. Apply a new invitation in Setup to enroll this PC again.");
        }
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (exists)
        {
            try
            {
                key.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.LocalMachine), out _);
            }
            catch (CryptographicException)
            {
                key.Dispose();
                throw new EnrollmentException("This PC's device key cannot be read. Apply a new invitation in Setup to enroll this PC again.");
            }
            return new WindowsDeviceKey(key);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, ProtectedData.Protect(key.ExportPkcs8PrivateKey(), entropy, DataProtectionScope.LocalMachine));
        File.Move(temporary, path, overwrite: true);
        return new WindowsDeviceKey(key);
    }

    /// <summary>Signs a device challenge (SHA-256, 64-byte signature).</summary>
    public byte[] Sign(byte[] challenge) => _key.SignData(challenge, HashAlgorithmName.SHA256);
}
