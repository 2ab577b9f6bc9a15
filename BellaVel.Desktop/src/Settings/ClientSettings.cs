/*
 * Holds one machine's client settings, kept as indented JSON in a folder that every account on the
 * PC shares. Loading runs the legacy migration first, reads the file or falls back to defaults,
 * and then fills in the folder the file came from, since every derived path hangs off it. Saving
 * writes a temporary file and swaps it in under a per-instance lock, and ResetReleasedRegistration
 * uses the same lock. The enrollment token and passphrase are stored only as machine-scoped DPAPI
 * ciphertext in base64. ToTransportOptions turns the settings into connection options and, when
 * enrolled, hands back a callback that marks enrollment complete and saves.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BellaVel.Core.Protocol;
using BellaVel.Desktop.Services;
using BellaVel.Transport.Server;

namespace BellaVel.Desktop.Settings;

public sealed class ClientSettings
{
    // Per machine: every account on this PC reads and writes the same folder.
    public static string DefaultSettingsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BellaVel", "Desktop");

    /// <summary>Kept equal to <see cref="DefaultSettingsFolder"/>.</summary>
    public static string DefaultRoot => DefaultSettingsFolder;

    /// <summary>
    /// Must equal the file name that SettingsMigration checks for and moves, or a migrated file
    /// would not be found here.
    /// </summary>
    private const string SettingsFileName = "settings.json";

    public static ClientSettings Load()
    {
        // Migration runs inside the overload below, so a settings file carried over from the
        // legacy folder is the one that gets read.
        return Load(DefaultSettingsFolder, SettingsMigration.LegacyDefaultRoot);
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be parsed, and each caller then falls back
    /// to a fresh default instance.
    /// </summary>
    private static ClientSettings? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Properties missing from the JSON keep their initializer values, so a file without
            // ClientId still gets a newly generated Guid.
            return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Monitor locks are reentrant, so ResetReleasedRegistration can hold this gate and still call
    /// Save without deadlocking.
    /// </summary>
    private readonly object _saveGate = new();

    public void Save()
    {
        lock (_saveGate)
        {
            Directory.CreateDirectory(this.SettingsFolder);
            // The Guid suffix gives each write its own temporary name, so two processes writing
            // the shared folder at once never write the same temporary file.
            var temporary = this.SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
                if (File.Exists(this.SettingsPath))
                {
                    // File.Replace needs an existing destination, which is why the first save
                    // takes the File.Move branch instead.
                    File.Replace(temporary, this.SettingsPath, null);
                }
                else
                {
                    File.Move(temporary, this.SettingsPath);
                }
            }
            finally
            {
                // If either the write or the swap failed, the temporary file is left over, so it
                // is removed here while the exception still propagates; after a successful swap it
                // no longer exists.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }

    internal static ClientSettings Load(string folder, string legacyDefaultRoot)
    {
        SettingsMigration.Run(folder, legacyDefaultRoot);
        var settings = Read(Path.Combine(folder, SettingsFileName)) ?? new();
        // SettingsFolder is JsonIgnore and therefore never comes from the file, so it must be set
        // after deserializing.
        settings.SettingsFolder = folder;
        // A FileRoot that only spells the old default folder, such as a trailing-slash form of it,
        // is cleared. ResolvedFileRoot then falls back to the new settings folder, which is where
        // migration moved sent, received and emojis.
        if (SettingsMigration.IsLegacyDefault(settings.FileRoot, legacyDefaultRoot))
        {
            settings.FileRoot = string.Empty;
        }
        return settings;
    }

    public static ClientSettings LoadProfile(string folder)
    {
        // The full path is computed first, but a relative input is still rejected by the
        // qualification check. A match with the default folder, ignoring case and a trailing
        // backslash, is refused as well. No migration runs for a profile.
        var path = Path.GetFullPath(folder);
        if (!Path.IsPathFullyQualified(folder) ||
            path.TrimEnd('\\').Equals(DefaultSettingsFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            throw new BellaVel.Core.Enrollment.EnrollmentException("Choose a separate absolute folder for the test profile.");
        }
        var settings = Read(Path.Combine(path, SettingsFileName)) ?? new();
        settings.SettingsFolder = path;
        return settings;
    }

    public void ApplyInvitation(BellaVel.Core.Enrollment.ClientInvitation invitation, bool replaceDevice)
    {
        // Only in-memory values change here, so the caller must Save. Clearing
        // DeviceEnrollmentComplete makes the next ToTransportOptions enroll again with the new
        // token.
        this.ServerManagedCredentials = false;
        if (replaceDevice)
        {
            this.ClientId = Guid.NewGuid();
        }
        this.Host = invitation.Host;
        this.Port = invitation.Port;
        this.EnrollmentServerId = invitation.ServerId;
        this.EnrollmentFingerprint = invitation.Fingerprint;
        this.EnrollmentToken = invitation.Token;
        this.DeviceEnrollmentComplete = false;
    }

    /// <summary>Remove a PC's released invitation and device identity, preserving its personal
    /// preferences. Serialised with <see cref="Save"/>; if saving fails, the previous values are
    /// put back.</summary>
    internal void ResetReleasedRegistration()
    {
        // Holding the gate keeps a concurrent Save from writing the half-reset state, or from
        // running between the reset and the rollback.
        lock (_saveGate)
        {
            // Snapshots the five values that are about to change, so a failed save leaves memory
            // matching what is still on disk.
            var previous = (this.ClientId, this.DeviceEnrollmentComplete, this.ServerManagedCredentials, this.ProtectedEnrollmentToken, this.ProtectedPassphrase);
            this.ClientId = Guid.NewGuid();
            this.DeviceEnrollmentComplete = false;
            this.ServerManagedCredentials = false;
            this.ProtectedEnrollmentToken = this.ProtectedPassphrase = "";
            try { this.Save(); }
            catch
            {
                (this.ClientId, this.DeviceEnrollmentComplete, this.ServerManagedCredentials, this.ProtectedEnrollmentToken, this.ProtectedPassphrase) = previous;
                throw;
            }
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Not stored in the file; Load and LoadProfile set it to the folder they read from.
    /// </summary>
    [JsonIgnore]
    public string SettingsFolder { get; internal set; } = DefaultSettingsFolder;

    public string FileRoot { get; set; } = string.Empty;
    public int SentFileRetentionDays { get; set; } = 7;
    public int ReceivedFileRetentionDays { get; set; } = 30;
    public int HistoryToLoad { get; set; } = 200;
    public Guid ClientId { get; set; } = Guid.NewGuid();
    public Guid EnrollmentServerId { get; set; }
    public string EnrollmentFingerprint { get; set; } = "";
    public string ProtectedEnrollmentToken { get; set; } = "";
    public bool DeviceEnrollmentComplete { get; set; }
    /// <summary>True for a registration login: the server supplied and stores the client identity. A
    /// first-install PC leaves this false until <see cref="DeviceEnrollmentComplete"/> confirms the
    /// locally generated durable device key.</summary>
    public bool ServerManagedCredentials { get; set; }
    /// <summary>
    /// Not serialized itself: the getter decrypts ProtectedEnrollmentToken on each call, and the
    /// setter encrypts, turning null into empty.
    /// </summary>
    [JsonIgnore]
    public string EnrollmentToken
    {
        get => Unprotect(this.ProtectedEnrollmentToken);
        set => this.ProtectedEnrollmentToken = Protect(value ?? string.Empty);
    }
    public string DisplayName { get; set; } = Environment.UserName;
    /// <summary>Host or IP literal. Stored separately from <see cref="Port"/> so "hostname:port" strings
    /// ever reaching here cannot poison DNS resolution.</summary>
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 8443;
    public string ProtectedPassphrase { get; set; } = string.Empty;
    public uint Color { get; set; } = 6591981;
    public bool SendOnEnter { get; set; } = true;
    public bool CheckSpelling { get; set; } = true;
    public string FontFamily { get; set; } = "Consolas";
    public double FontSize { get; set; } = 13;
    public int SelectionTimeoutMinutes { get; set; } = 10;
    public bool EnableDirectLinks { get; set; } = true;
    public bool ShowConnectionDetails { get; set; }
    public bool ShowDesktopAlerts { get; set; } = true;
    public bool PlaySoundOnMessage { get; set; } = true;
    public bool PlaySoundOnNewConnection { get; set; }
    public bool RestoreOnMessage { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool ExitOnClose { get; set; } = true;
    public double WindowWidth { get; set; } = 940;
    public double WindowHeight { get; set; } = 620;
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double RosterWidth { get; set; } = 210;
    public double ComposeHeight { get; set; } = 150;

    public double EmojiWindowWidth { get; set; } = 720;
    public double EmojiWindowHeight { get; set; } = 540;
    public double? EmojiWindowLeft { get; set; }
    public double? EmojiWindowTop { get; set; }

    /// <summary>
    /// A blank FileRoot puts sent, received and emojis under the settings folder; otherwise the
    /// trimmed FileRoot is used.
    /// </summary>
    [JsonIgnore]
    public string ResolvedFileRoot => string.IsNullOrWhiteSpace(this.FileRoot)
        ? this.SettingsFolder
        : this.FileRoot.Trim();

    /// <summary>
    /// This checks only that a protected passphrase is stored, not that it still decrypts.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete => !string.IsNullOrWhiteSpace(this.Host) && !string.IsNullOrWhiteSpace(this.DisplayName) &&
        !string.IsNullOrWhiteSpace(this.ProtectedPassphrase);

    [JsonIgnore]
    public string SettingsPath => Path.Combine(this.SettingsFolder, SettingsFileName);

    /// <summary>Certificate fingerprints the user has explicitly accepted (TOFU; see ServerPinStore).</summary>
    [JsonIgnore]
    public string PinFilePath => Path.Combine(this.SettingsFolder, "server-pins.json");

    /// <summary>
    /// The server holds no message history; this file does.
    /// </summary>
    [JsonIgnore]
    public string HistoryPath => Path.Combine(this.SettingsFolder, "history.db");

    [JsonIgnore]
    public string SentDirectory => Path.Combine(this.ResolvedFileRoot, "sent");

    [JsonIgnore]
    public string ReceivedDirectory => Path.Combine(this.ResolvedFileRoot, "received");

    [JsonIgnore]
    public string EmojisDirectory => Path.Combine(this.ResolvedFileRoot, "emojis");

    /// <summary>
    /// Never actually null: Unprotect returns an empty string when nothing is stored or decryption
    /// fails.
    /// </summary>
    [JsonIgnore]
    public string? Passphrase
    {
        get => Unprotect(this.ProtectedPassphrase);
        set => this.ProtectedPassphrase = Protect(value ?? string.Empty);
    }

    public TransportOptions ToTransportOptions()
    {
        var options = new TransportOptions
        {
            Host = this.Host.Trim(), Port = this.Port, Passphrase = this.Passphrase,
            ClientId = this.ClientId,
            DisplayName = this.DisplayName.Trim(), ClientKind = ClientKind.Desktop,
            Color = this.Color, ClientVersion = BellaVel.Desktop.App.Version,
            EnableDirectLinks = this.EnableDirectLinks,
        };
        // An empty EnrollmentServerId means no enrollment, so the options carry no device key,
        // token or expected server identity.
        if (this.EnrollmentServerId != Guid.Empty)
        {
            // An unfinished enrollment without a token has nothing to present to the server, so
            // connecting is refused up front.
            if (!this.DeviceEnrollmentComplete && this.EnrollmentToken.Length == 0)
            {
                throw new BellaVel.Core.Enrollment.EnrollmentException(
                    "Import an enrollment invitation in Setup to register this PC.");
            }
            var key = WindowsDeviceKey.Load(this.SettingsFolder, this.EnrollmentServerId, this.ClientId,
                !this.DeviceEnrollmentComplete);
            options.DevicePublicKey = key.PublicKey;
            options.SignDeviceChallenge = key.Sign;
            options.EnrollmentToken = this.EnrollmentToken;
            options.ExpectedServerId = this.EnrollmentServerId;
            options.ExpectedCertificateFingerprint = this.EnrollmentFingerprint;
            // The callback captures these ids so it acts only if the settings still describe the
            // same server and device when the server accepts. After ApplyInvitation with
            // replaceDevice or ResetReleasedRegistration has changed ClientId, it does nothing.
            var serverId = this.EnrollmentServerId;
            var clientId = this.ClientId;
            options.DeviceEnrollmentAccepted = () =>
            {
                // It proceeds when enrollment is not yet marked complete, or when a token is still
                // stored and needs clearing. Otherwise there is nothing to write, so no save
                // happens.
                if (this.EnrollmentServerId == serverId && this.ClientId == clientId &&
                    (!this.DeviceEnrollmentComplete || this.ProtectedEnrollmentToken.Length > 0))
                {
                    this.DeviceEnrollmentComplete = true;
                    this.EnrollmentToken = "";
                    this.Save();
                }
                return Task.CompletedTask;
            };
        }
        return options;
    }

    private static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        var bytes = Encoding.UTF8.GetBytes(value);
        // LocalMachine scope lets any account on this PC decrypt the value, which matches the
        // shared per-machine folder; base64 makes the bytes storable in JSON.
        return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine));
    }

    private static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        // LocalMachine is tried first and then CurrentUser, so a value protected under user scope
        // stays readable by that user. If both fail, the secret reads as empty, as though it were
        // unset.
        return TryUnprotect(value, DataProtectionScope.LocalMachine) ??
               TryUnprotect(value, DataProtectionScope.CurrentUser) ?? string.Empty;
    }

    private static string? TryUnprotect(string value, DataProtectionScope scope)
    {
        try
        {
            // A non-base64 string raises FormatException, and ciphertext from another scope or
            // machine raises CryptographicException; both yield null.
            var bytes = Convert.FromBase64String(value);
            var plain = ProtectedData.Unprotect(bytes, null, scope);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public const int MaxRetentionDays = 3650;

    /// <summary>
    /// Make the file folders, then clear what the settings allow: outgoing copies made for an offer
    /// that was never accepted, which nothing else will ever reclaim, and anything in sent or
    /// received older than its period.
    /// </summary>
    public int PrepareFileFolders()
    {
        Directory.CreateDirectory(this.SentDirectory);
        Directory.CreateDirectory(this.ReceivedDirectory);
        // Every call deletes all outgoing-* files in the received folder, whatever their age;
        // files that cannot be deleted are skipped, and these deletions are not counted in the
        // result.
        foreach (var orphan in Directory.EnumerateFiles(this.ReceivedDirectory, "outgoing-*"))
        {
            try { File.Delete(orphan); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The result counts only the files the two age sweeps removed.
        return Sweep(this.SentDirectory, this.SentFileRetentionDays) +
            Sweep(this.ReceivedDirectory, this.ReceivedFileRetentionDays);
    }

    private static int Sweep(string folder, int days)
    {
        // A retention of zero or less turns sweeping off for that folder.
        if (days <= 0)
        {
            return 0;
        }
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var removed = 0;
        // Only the top level of the folder is enumerated, so files in subfolders are never swept.
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            try
            {
                // Files written at or after the cutoff are kept. With 30 days, a file last written
                // 31 days ago is deleted and one written 29 days ago stays; a file that cannot be
                // read or deleted is skipped.
                if (File.GetLastWriteTimeUtc(path) >= cutoff)
                {
                    continue;
                }
                File.Delete(path);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }
}
