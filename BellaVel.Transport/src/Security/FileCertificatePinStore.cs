/*
 * Keeps pinned server certificate fingerprints in one JSON file that maps "host:port" to the
 * fingerprint. Every read loads the file and every save rewrites it whole, under one lock shared by
 * all instances, so the setup window and the client see each other's pins.
 */
using System.Text.Json;

namespace BellaVel.Transport.Security;

/// <summary>An <see cref="ICertificatePinStore"/> backed by a JSON file such as server-pins.json.</summary>
public sealed class FileCertificatePinStore(string path) : ICertificatePinStore
{
    private static readonly Lock Gate = new();

    public string? GetPin(string serverKey)
    {
        using (Gate.EnterScope()) return Read().GetValueOrDefault(serverKey);
    }

    public void SavePin(string serverKey, string fingerprint)
    {
        using (Gate.EnterScope())
        {
            Dictionary<string, string> pins = Read();
            pins[serverKey] = fingerprint;
            // A bare file name has no folder to create.
            if (Path.GetDirectoryName(path) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonSerializer.Serialize(pins));
        }
    }

    /// <summary>A missing file holds no pins.</summary>
    private Dictionary<string, string> Read() => File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
        : [];
}
