/*
 * Holds the operator's server settings with their defaults, turns the optional data folder into a
 * concrete path, and checks the passphrase and port. ResolveDataDirectory and Validate read only
 * this instance's properties, so call them after the values are filled in. Validate stops at the
 * first problem, raising an InvalidOperationException that names the setting.
 */
using BellaVel.Core.Protocol;

namespace BellaVel.Server.Configuration;

/// <summary>
/// Server-wide operator configuration. The shared secret ("Passphrase") is the
/// one value the operator has to keep identical on the server and every client.
/// </summary>
public sealed class ServerOptions
{
    /// <summary>
    /// The section name also becomes the folder name under the machine-wide data directory, so
    /// renaming it moves the default data location.
    /// </summary>
    public const string SectionName = "BellaVel";

    /// <summary>TCP port the Kestrel endpoint listens on.</summary>
    public int Port { get; set; } = 8443;

    /// <summary>The shared secret. Must be identical on the server and every client.</summary>
    public string Passphrase { get; set; } = string.Empty;

    /// <summary>
    /// Whether test licenses may be generated. Disabled by default, so it must be
    /// an explicit operator opt-in.
    /// </summary>
    public bool AllowTestLicenses { get; set; }

    /// <summary>
    /// Where the server keeps its data. Leave BLANK for the default — the
    /// machine-wide application data directory, under <c>BellaVel\Server</c>.
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>
    /// ICE/NAT-traversal servers (STUN/TURN) handed to clients. Empty by default.
    /// </summary>
    public List<IceServerSetting> IceServers { get; set; } = [];

    /// <summary>
    /// This server's own TURN relay, when it runs one. Configured with
    /// <c>BellaVel:Turn</c>.
    /// </summary>
    public TurnSettings? Turn { get; set; } = new();

    /// <summary>
    /// How long a freshly connected client gets to complete its handshake before
    /// the connection is dropped.
    /// </summary>
    public int HandshakeTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// The effective data directory: <see cref="DataDirectory"/> when set, else
    /// the machine-wide application data directory. Created unless
    /// <paramref name="create"/> is false.
    /// </summary>
    public string ResolveDataDirectory(bool create = true)
    {
        // A blank or whitespace-only setting selects CommonApplicationData\BellaVel\Server. A set
        // value is returned exactly as given, even a relative path.
        string dataDirectory = string.IsNullOrWhiteSpace(DataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SectionName, "Server")
            : DataDirectory;
        if (create)
        {
            // CreateDirectory also succeeds when the folder already exists, so repeated calls do
            // not fail.
            Directory.CreateDirectory(dataDirectory);
        }
        return dataDirectory;
    }

    /// <summary>Throws when the configuration cannot be used to run the server.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Passphrase))
        {
            throw new InvalidOperationException("No passphrase configured. Set BellaVel:Passphrase in appsettings.json, or the BellaVel__Passphrase environment variable, to the shared secret your clients will use.");
        }
        // Length is counted after trimming, so "  abc123  " counts 6 and is refused, although the
        // stored value keeps its spaces.
        if (Passphrase.Trim().Length < 8)
        {
            throw new InvalidOperationException("BellaVel:Passphrase must be at least 8 characters.");
        }
        // Only 1 through 65535 pass, so 0 is refused and cannot ask for an ephemeral port.
        if (Port < 1 || Port > 65535)
        {
            throw new InvalidOperationException($"BellaVel:Port {Port} is not a valid port number.");
        }
    }
}
