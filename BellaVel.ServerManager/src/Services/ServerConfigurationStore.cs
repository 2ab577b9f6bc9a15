/*
 * Reads the server's appsettings.json and optional appsettings.Production.json from beside a
 * chosen executable into a snapshot, and writes changes only to the production file. Port,
 * Passphrase and DataDirectory are taken from a BellaVel__ environment override first, then the
 * production BellaVel section, then the base section, then a fallback. The snapshot keeps SHA-256
 * hashes of both files. Every save checks those hashes before building new JSON and again just
 * before the atomic replace, so it refuses edits made after Load. Any warning gathered into
 * ReadOnlyReason blocks both save methods.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BellaVel.Core.Localization;
using BellaVel.Core.Security;

namespace BellaVel.ServerManager.Services;

public sealed class ServerConfigurationStore
{
    /// <summary>
    /// Throws InvalidOperationException when appsettings.json is missing, when either file is not a
    /// JSON object, when BellaVel is not an object, or when the resolved port is out of range. A
    /// malformed remote connection entry does not throw; it only sets ClientEndpointError.
    /// </summary>
    public ServerConfigurationSnapshot Load(string executablePath, IReadOnlyDictionary<string, string>? overrides = null, string startupWarning = "")
    {
        string executable = Path.GetFullPath(executablePath);
        string directory = Path.GetDirectoryName(executable)!;
        string basePath = Path.Combine(directory, "appsettings.json");
        string productionPath = Path.Combine(directory, "appsettings.Production.json");
        if (!File.Exists(basePath)) throw new InvalidOperationException("Select a published server folder containing appsettings.json.");

        byte[] baseBytes = File.ReadAllBytes(basePath);
        byte[]? productionBytes = File.Exists(productionPath) ? File.ReadAllBytes(productionPath) : null;
        JsonObject baseRoot = Parse(baseBytes, basePath);
        JsonObject productionRoot = productionBytes is null ? new JsonObject() : Parse(productionBytes, productionPath);
        JsonObject? baseSection = Section(baseRoot);
        JsonObject? productionSection = Section(productionRoot);

        // The first override whose key equals "BellaVel__" plus the key, ignoring case, wins even
        // when blank. A missing key yields a default pair with a null Value, so lookup falls
        // through to the production value, then the base value. A production key set to JSON null
        // also falls through. Example: production Port 9443 and base Port 8443 with no override
        // gives "9443".
        string? Value(string key, string fallback)
        {
            string? environmentValue = overrides?.FirstOrDefault(p => p.Key.Equals("BellaVel__" + key, StringComparison.OrdinalIgnoreCase)).Value;
            return environmentValue ?? (productionSection?[key] ?? baseSection?[key])?.ToString() ?? fallback;
        }
        // Value captures this variable, so calls made after this line see the empty dictionary,
        // and the loops below can enumerate it without null checks.
        overrides ??= new Dictionary<string, string>();
        int port;
        // Parsing uses the invariant culture, and 8443 applies only when no source sets Port. A
        // value such as "70000", "abc" or an empty override aborts the load.
        if (!int.TryParse(Value("Port", "8443"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) throw new InvalidOperationException("The configured BellaVel port must be between 1 and 65535.");
        string passphrase = Value("Passphrase", "")!;
        string dataDirectory = Value("DataDirectory", "")!;
        // Every warning collected here is joined into ReadOnlyReason. A non-empty reason makes
        // Save, SaveClientEndpoint and the health check refuse to run.
        List<string> warning = [];
        if (!string.IsNullOrWhiteSpace(startupWarning)) warning.Add(startupWarning);
        if (!string.IsNullOrWhiteSpace(dataDirectory) && !Path.IsPathFullyQualified(dataDirectory)) warning.Add("The configured data folder is relative. Set an absolute BellaVel:DataDirectory before managing this configuration.");
        foreach (var key in new[] { "BellaVel__Port", "BellaVel__Passphrase", "BellaVel__DataDirectory" })
            if (overrides.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && p.Value is not null)) warning.Add(key + " is set in the Windows/service environment and overrides JSON settings.");
        // Only a non-blank value other than Production warns; an unset or blank variable is
        // treated as Production.
        foreach (var key in new[] { "DOTNET_ENVIRONMENT", "ASPNETCORE_ENVIRONMENT" })
            if (overrides.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Value) && !p.Value.Equals("Production", StringComparison.OrdinalIgnoreCase))) warning.Add(key + " selects a non-Production environment.");

        ClientEndpoint? endpoint = null;
        string endpointError = "";
        // Only JSON, invalid-operation and unsupported-type failures are caught. A broken remote
        // entry therefore still yields a usable snapshot with ClientEndpoint null and a localized
        // error.
        try { endpoint = ReadClientEndpoint(productionRoot); } catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        { endpointError = UiText.L("Remote connection settings need attention. Open Set up remote access to correct or remove them."); }
        return new()
        {
            ExecutablePath = executable, BasePath = basePath, ProductionPath = productionPath,
            BaseHash = SHA256.HashData(baseBytes), ProductionHash = productionBytes is null ? null : SHA256.HashData(productionBytes),
            Production = productionRoot, Port = port, Passphrase = passphrase, HasPassphrase = passphrase.Trim().Length >= 8,
            DataDirectory = string.IsNullOrWhiteSpace(dataDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BellaVel", "Server") : dataDirectory,
            ReadOnlyReason = string.Join(" ", warning),
            ClientEndpoint = endpoint, ClientEndpointError = endpointError,
        };
    }

    /// <summary>
    /// Input checks run before the hash check, so bad input is reported before a stale file is. An
    /// empty newPassphrase keeps the passphrase resolved at load.
    /// </summary>
    public void Save(ServerConfigurationSnapshot snapshot, int port, string newPassphrase)
    {
        if (snapshot.ReadOnlyReason.Length > 0) throw new InvalidOperationException(snapshot.ReadOnlyReason);
        if (port < 1 || port > 65535) throw new InvalidOperationException("Enter a port between 1 and 65535.");
        string passphrase = newPassphrase.Length == 0 ? snapshot.Passphrase : newPassphrase;
        if (passphrase.Trim().Length < 8) throw new InvalidOperationException("Set a shared passphrase of at least 8 characters. A generated phrase is recommended.");
        EnsureUnchanged(snapshot);
        // Edits a clone so the snapshot's tree stays as loaded. Other production entries,
        // including a saved client connection, are carried over unchanged.
        JsonObject root = (JsonObject)snapshot.Production.DeepClone();
        JsonObject section = Section(root) ?? (JsonObject)(root["BellaVel"] = new JsonObject());
        // Since any override makes the snapshot read-only, the values written here come only from
        // the JSON files or the defaults, never from the environment.
        section["Port"] = port;
        section["Passphrase"] = passphrase;
        section["DataDirectory"] = snapshot.DataDirectory;
        WriteProduction(snapshot, root);
    }

    /// <summary>Saves the client connection settings, or removes them when <c>null</c>.</summary>
    public void SaveClientEndpoint(ServerConfigurationSnapshot snapshot, ClientEndpoint? endpoint)
    {
        if (snapshot.ReadOnlyReason.Length > 0) throw new InvalidOperationException(snapshot.ReadOnlyReason);
        // Validation runs before the hash check; a null endpoint skips it and removes the entry
        // instead.
        endpoint?.Validate();
        EnsureUnchanged(snapshot);
        JsonObject root = (JsonObject)snapshot.Production.DeepClone();
        if (endpoint is null) root.Remove("BellaVelClientConnection");
        else root["BellaVelClientConnection"] = JsonSerializer.SerializeToNode(endpoint);

        // Repeat the already-validated base settings so saving remote access cannot leave that section empty.
        JsonObject section = Section(root) ?? (JsonObject)(root["BellaVel"] = new JsonObject());
        section["Port"] = snapshot.Port;
        section["Passphrase"] = snapshot.Passphrase;
        section["DataDirectory"] = snapshot.DataDirectory;
        WriteProduction(snapshot, root);
    }

    /// <summary>
    /// Returns null when the entry is absent or JSON null. Otherwise it deserializes and validates
    /// the entry, letting failures propagate to Load's filter.
    /// </summary>
    private static ClientEndpoint? ReadClientEndpoint(JsonObject root)
    {
        var node = root["BellaVelClientConnection"];
        if (node is null) return null;
        var endpoint = JsonSerializer.Deserialize<ClientEndpoint>(node)
            ?? throw new InvalidOperationException("Invalid client connection settings.");
        endpoint.Validate();
        return endpoint;
    }

    private static void WriteProduction(ServerConfigurationSnapshot snapshot, JsonObject root)
    {
        // A unique name in the same folder avoids clashing with a concurrent save and keeps the
        // final move within one directory.
        string temporary = snapshot.ProductionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails if the name already exists, and FileShare.None keeps the file
            // exclusive while it is written.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var security = new System.Security.AccessControl.FileSecurity();
                // Drops inherited entries and grants full control only to LocalSystem,
                // Administrators and the current user. The ACL is applied before the passphrase
                // bytes are written.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null!), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null!), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity.User!, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                new FileInfo(temporary).SetAccessControl(security);
                // Output is indented UTF-8 without a BOM, plus a trailing newline. Comments
                // skipped during parsing are not carried into the rewritten file.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(new() { WriteIndented = true }) + Environment.NewLine);
                // Flush(true) pushes the bytes to disk before the file replaces the production
                // file.
                stream.Write(bytes); stream.Flush(true);
            }
            // This second hash check narrows the gap between the first check and the replace. If
            // either file changed meanwhile, the exception leaves the temporary file for the
            // finally block to delete.
            EnsureUnchanged(snapshot);
            File.Move(temporary, snapshot.ProductionPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void EnsureUnchanged(ServerConfigurationSnapshot snapshot)
    {
        if (!Matches(snapshot.BasePath, snapshot.BaseHash) || !Matches(snapshot.ProductionPath, snapshot.ProductionHash))
            throw new InvalidOperationException("The server configuration changed outside Server Manager. Reload settings before saving.");
    }

    /// <summary>
    /// A null expected hash means the production file must still be absent, so a file created
    /// externally counts as a change. FixedTimeEquals also returns false when the lengths differ.
    /// </summary>
    private static bool Matches(string path, byte[]? expected) =>
        expected is null ? !File.Exists(path) : File.Exists(path) && CryptographicOperations.FixedTimeEquals(SHA256.HashData(File.ReadAllBytes(path)), expected);

    private static JsonObject Parse(byte[] bytes, string path)
    {
        try
        {
            // A leading BOM character is stripped, and comments and trailing commas are accepted.
            // Lookups are case-insensitive, so "bellavel" matches BellaVel.
            string text = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            // A valid array or scalar document is not a JsonObject, so it is turned into the same
            // error as malformed text.
            return JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
                ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        { throw new InvalidOperationException(Path.GetFileName(path) + " must contain a valid JSON object. The file has not been changed."); }
    }

    private static JsonObject? Section(JsonObject root)
    {
        // Returns null when the section is absent or JSON null, and throws when it is any other
        // non-object value.
        if (root["BellaVel"] is null) return null;
        return root["BellaVel"] as JsonObject ?? throw new InvalidOperationException("The BellaVel configuration section must be a JSON object. The file has not been changed.");
    }
}
