/*
 * Stores the server's identity, registered devices, one-use invitations, self-enrollment requests,
 * channels and capacity licences in one SQLite database reached through a single connection. Every
 * public member takes `_gate` before touching that connection, and most writes run inside one
 * transaction so a failed step leaves nothing half-written. A device gets in through
 * `AuthenticateOrEnroll`, either with an invitation token or through `RequestAutomaticEnrollment`
 * and `ReviewEnrollment`, which call it with `automatic` set. Seat limits come from
 * `ReadCapacityLicense` and count only unreleased devices. Any change to a channel's active
 * members replaces that channel's 32-byte message key and raises its revision through
 * `RotateChannels`.
 */
namespace BellaVel.Server.Devices;

using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using BellaVel.Core.Enrollment;
using BellaVel.Core.Licensing;
using BellaVel.Core.Management;
using BellaVel.Core.Protocol;

/// <summary>
/// The constructor creates or migrates the schema, so an instance is usable only once it returns.
/// `Dispose` closes the shared connection.
/// </summary>
public sealed class DeviceRegistry : IDisposable
{
    /// <summary>
    /// Seat count used whenever no stored licence verifies, both when admitting devices and when
    /// creating invitations.
    /// </summary>
    public const int FreeCapacity = 3;

    /// <summary>
    /// Serializes every use of `_connection`, including transactions and the reads that rely on
    /// their uncommitted rows.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly SqliteConnection _connection;
    private readonly TimeProvider _time;
    private readonly string _verificationKey;
    /// <summary>
    /// When true, a stored test licence is also verified, and it wins if it grants more seats than
    /// the paid one.
    /// </summary>
    public bool AllowTestLicenses { get; }

    public Guid ServerId { get; }
    /// <summary>
    /// Seats of the effective licence from `ReadCapacityLicense`, or `FreeCapacity` when neither
    /// licence verifies.
    /// </summary>
    public int Capacity
    {
        get { lock (_gate) return ReadCapacityLicense().grant?.Seats ?? FreeCapacity; }
    }
    /// <summary>
    /// Returns the effective grant together with a reason. The reason is empty when a grant applies
    /// or nothing is stored, and holds the verification error when a stored paid licence fails and
    /// no test grant covers it.
    /// </summary>
    public (CapacityGrant? Grant, string Reason) License
    {
        get { lock (_gate) return ReadCapacityLicense(); }
    }
    /// <summary>
    /// Reads the stored paid revision counter only. It returns 0 before any paid licence has been
    /// imported.
    /// </summary>
    public long LicenseRevision { get { lock (_gate) return ReadLicenseRevision(null); } }

    /// <summary>
    /// Public entry point that supplies the built-in PEM public key used to verify capacity
    /// licences.
    /// </summary>
    public DeviceRegistry(string dataDirectory, TimeProvider? time = null,
                          bool allowTestLicenses = false)
        : this(dataDirectory, time,
               "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0SvwqvLHdVYJu5hFKVDefzX3QeWX\ngRr84Tz5YItLnXj2YE6PWHqly/ka8QnyuCk7Pp7bZnCZihIlOtnD/tbPAg==\n-----END PUBLIC KEY-----",
               allowTestLicenses) { }

    /// <summary>
    /// Opens or creates `server.db` and the tables, fixes the server identity, runs the channel and
    /// enrollment setup, and cross-checks the identity against `server-id.txt`. If any step throws,
    /// the connection is disposed and the exception passes on.
    /// </summary>
    internal DeviceRegistry(string dataDirectory, TimeProvider? time,
                            string verificationKey, bool allowTestLicenses = false)
    {
        _verificationKey = verificationKey;
        AllowTestLicenses = allowTestLicenses;
        _time = time ?? TimeProvider.System;
        // Creates the data directory if it is missing, because SQLite creates the database file
        // but not its parent folders.
        Directory.CreateDirectory(dataDirectory);
        // `DefaultTimeout` of 10 seconds bounds how long a command waits on a busy database before
        // it fails.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataDirectory, "server.db"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 10,
        }.ToString());
        try
        {
            _connection.Open();
            using var command = _connection.CreateCommand();
        // WAL journaling and `IF NOT EXISTS` let this run against both new and existing databases
        // without touching existing rows.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS metadata (name TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS devices (
                device_id TEXT PRIMARY KEY, public_key BLOB NOT NULL, display_name TEXT NOT NULL,
                client_kind INTEGER NOT NULL, registered_utc INTEGER NOT NULL, last_seen_utc INTEGER NOT NULL,
                released_utc INTEGER NULL);
            CREATE TABLE IF NOT EXISTS invitations (
                invitation_id TEXT PRIMARY KEY, token_hash BLOB NOT NULL UNIQUE,
                expires_utc INTEGER NOT NULL, used_utc INTEGER NULL, cancelled_utc INTEGER NULL);
            """;
        command.ExecuteNonQuery();
        // Seeds the enrollment mode and the server identity together, so a crash cannot leave one
        // without the other.
        using (var transaction = _connection.BeginTransaction())
        {
            command.Transaction = transaction;
            // Order matters here. `enrollment_mode` is inserted before `server_id`, so the
            // `EXISTS` test tells whether an identity was already present. A brand-new database
            // therefore starts `Open`, while an older database that only lacks the mode row starts
            // `Disabled`. `INSERT OR IGNORE` keeps any value already stored.
            command.CommandText = """
                INSERT OR IGNORE INTO metadata(name,value)
                    SELECT 'enrollment_mode', CASE WHEN EXISTS (SELECT 1 FROM metadata WHERE name='server_id')
                        THEN 'Disabled' ELSE 'Open' END;
                INSERT OR IGNORE INTO metadata(name,value) VALUES ('server_id',$id);
                """;
            // A fresh identity is generated on every start, but `INSERT OR IGNORE` keeps it only
            // when no `server_id` row exists yet.
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            command.ExecuteNonQuery();
            transaction.Commit();
        }
            command.Transaction = null;
            command.Parameters.Clear();
            command.CommandText = "SELECT value FROM metadata WHERE name='server_id'";
            // A missing, malformed or all-zero stored identity stops startup instead of being
            // regenerated, because licences and the marker file are tied to it.
            if (!Guid.TryParseExact((string?)command.ExecuteScalar(), "N", out var stored) || stored == Guid.Empty)
                throw new InvalidOperationException("The server identity in server.db is invalid. It has not been replaced.");
            ServerId = stored;
            InitializeChannels();
            InitializeAutomaticEnrollment();
            // The marker file beside the database lets a database swapped in from another server
            // be detected at startup.
            var marker = Path.Combine(dataDirectory, "server-id.txt");
            if (File.Exists(marker))
            {
                // Any mismatch between the marker and the database stops startup, and neither copy
                // is overwritten.
                if (!Guid.TryParse(File.ReadAllText(marker).Trim(), out var markerId) || markerId != stored)
                    throw new InvalidOperationException("The server identity marker and registry do not match. Neither has been replaced.");
            }
            else
            {
                // `FileMode.CreateNew` makes the write fail if another process created the marker
                // in the meantime, instead of overwriting it.
                using var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                stream.Write(System.Text.Encoding.UTF8.GetBytes(stored.ToString("N")));
            }
        }
        catch { _connection.Dispose(); throw; }
    }

    /// <summary>
    /// Issues a one-use token valid for `minutes` (1 to 1440) that enrolls one device into the
    /// chosen channels, or only the `ChannelRules.GeneralId` channel when `channelIds` is null.
    /// Only a SHA-256 hash of the token is stored, so the returned `Token` cannot be recovered
    /// later.
    /// </summary>
    public EnrollmentInvitation CreateInvitation(int minutes, Guid[]? channelIds = null)
    {
        if (minutes is < 1 or > 1440)
            throw new ArgumentOutOfRangeException(nameof(minutes),
                "Invitations must expire within 1 to 1440 minutes.");
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // Checks that the channels exist and holds no duplicates, and returns them sorted,
            // before any other write in the transaction.
            var selectedChannels = ValidateChannels(channelIds ?? [ChannelRules.GeneralId], transaction);
            var now = _time.GetUtcNow();
            // Refuses once active devices already fill the seats. For example, with the free 3
            // seats and 3 unreleased devices, 3 >= 3 and no invitation is created. Open
            // invitations themselves do not hold seats.
            if (Count(transaction) >= (ReadCapacityLicense(transaction).grant?.Seats ?? FreeCapacity))
                throw new InvalidOperationException(
                    "All registered-device seats are allocated. Release a device before inviting another.");
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Deletes invitations whose expiry is strictly before now. Their `channel_invitations`
            // rows go with them through `ON DELETE CASCADE`, since foreign keys are switched on at
            // startup.
            command.CommandText = "DELETE FROM invitations WHERE expires_utc < $now;";
            command.Parameters.AddWithValue("$now", now.UtcTicks);
            command.ExecuteNonQuery();
            // Used and cancelled invitations stay in the table but do not count toward the limit
            // of 32 open invitations.
            command.CommandText = "SELECT COUNT(*) FROM invitations WHERE used_utc IS NULL AND cancelled_utc IS NULL";
            if (Convert.ToInt32(command.ExecuteScalar()) >= 32)
                throw new InvalidOperationException("Cancel an existing invitation before creating more.");
            // The token is 32 random bytes in hex, which gives 64 characters.
            // `AuthenticateOrEnroll` relies on that length for non-automatic enrollment.
            var invitation = new EnrollmentInvitation
            {
                ServerId = ServerId, InvitationId = Guid.NewGuid(),
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                ExpiresUtc = now.AddMinutes(minutes), ChannelIds = selectedChannels,
                ChannelNames = ReadChannels(transaction).Where(c => selectedChannels.Contains(c.Id))
                    .Select(c => c.Name).ToArray()
            };
            command.Parameters.Clear();
            // The invitation row must exist before `WriteMembership`, because
            // `channel_invitations` references it by foreign key.
            command.CommandText = "INSERT INTO invitations(invitation_id,token_hash,expires_utc) VALUES($id,$hash,$expires)";
            command.Parameters.AddWithValue("$id", invitation.InvitationId.ToString("N"));
            command.Parameters.AddWithValue("$hash", HashToken(invitation.Token));
            command.Parameters.AddWithValue("$expires", invitation.ExpiresUtc.UtcTicks);
            command.ExecuteNonQuery();
            // Records the channels the enrolling device will join. `AuthenticateOrEnroll` reads
            // them back through `ReadMembership`.
            WriteMembership("channel_invitations", "invitation_id",
                            invitation.InvitationId, selectedChannels, transaction);
            transaction.Commit();
            return invitation;
        }
    }

    /// <summary>
    /// Public path for devices that present an invitation token. It always takes the non-automatic
    /// branch.
    /// </summary>
    public void AuthenticateOrEnroll(Guid deviceId, byte[] publicKey, string invitationToken,
                                     string displayName, ClientKind kind) =>
        AuthenticateOrEnroll(deviceId, publicKey, invitationToken, displayName, kind, automatic: false);

    /// <summary>
    /// Authenticates a known device, or enrolls a new one, inside one transaction. When `automatic`
    /// is true, no valid token is required and the new device joins only the
    /// `ChannelRules.GeneralId` channel. Callers must check enrollment mode and capacity policy
    /// before using that path.
    /// </summary>
    private void AuthenticateOrEnroll(Guid deviceId, byte[] publicKey, string invitationToken,
                                     string displayName, ClientKind kind, bool automatic)
    {
        // Input limits apply to every path. The key must be 32 to 256 bytes, the display name 1 to
        // 48 characters, and the kind either `Mobile` or `Desktop`.
        if (deviceId == Guid.Empty || publicKey is not { Length: >= 32 and <= 256 } ||
            displayName is not { Length: >= 1 and <= 48 } || kind is not (ClientKind.Mobile or ClientKind.Desktop))
            throw new DeviceAdmissionException("Invalid device registration.", RejectReasonCode.InvalidCredential);

        lock (_gate)
        {
            // The transaction commits only on success, so a thrown rejection rolls back
            // everything, including `UpdateSeen`.
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The `$id` parameter added here stays on the command and is reused by `UpdateSeen`
            // later.
            command.CommandText = "SELECT public_key,released_utc FROM devices WHERE device_id=$id";
            command.Parameters.AddWithValue("$id", deviceId.ToString("N"));
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // A released device keeps its row, so its id can never enroll again. It is
                    // rejected with `Released` before its key is checked.
                    if (!reader.IsDBNull(1)) throw new DeviceAdmissionException(
                        "This device activation was released. Contact the server administrator.",
                        RejectReasonCode.Released);
                    // Compares the stored and presented keys in constant time. Keys of different
                    // lengths never match.
                    if (!CryptographicOperations.FixedTimeEquals((byte[])reader[0], publicKey))
                        throw new DeviceAdmissionException("This device does not hold the registered credential.",
                                                           RejectReasonCode.InvalidCredential);
                    // Closes the reader before more commands run and before `UpdateSeen` reuses
                    // this command.
                    reader.Close();
                    // A device whose channel memberships were all removed is refused even though
                    // its credential is valid.
                    if (ReadGrants(deviceId, transaction).Length == 0)
                        throw new DeviceAdmissionException(
                            "This device has no authorized channels. Contact the server administrator.",
                            RejectReasonCode.InvalidCredential);
                    // Handles a licence that now grants fewer seats than there are active devices,
                    // for example after the licence expired. Only when the active count exceeds
                    // the seats does ranking apply.
                    var readAdmissionLicense = ReadCapacityLicense(transaction);
                    int admitCapacity = readAdmissionLicense.grant?.Seats ?? FreeCapacity;
                    // Ranking applies only when active devices exceed the seats (strictly
                    // greater). At exactly full, every active device is admitted.
                    var readLicenseRaiseCapacity = Count(transaction) > admitCapacity;
                    var readEffectiveAccepted = false;
                    if (readLicenseRaiseCapacity)
                    {
                        // Admits only devices among the first `admitCapacity` active ones, ordered
                        // by registration time and then by id. For example, with 3 seats and 5
                        // active devices, the two registered last are refused with `Full` until
                        // seats are restored or devices are released.
                        using var rankCommand = _connection.CreateCommand();
                        rankCommand.Transaction = transaction;
                        rankCommand.CommandText = """
                            SELECT 1 FROM (SELECT device_id FROM devices WHERE released_utc IS NULL
                                ORDER BY registered_utc,device_id LIMIT $capacity) WHERE device_id=$id
                            """;
                        rankCommand.Parameters.AddWithValue("$capacity", admitCapacity);
                        rankCommand.Parameters.AddWithValue("$id", deviceId.ToString("N"));
                        readEffectiveAccepted = rankCommand.ExecuteScalar() is not null;
                        if (!readEffectiveAccepted)
                            throw new DeviceAdmissionException(
                                "This device is outside the current licensed capacity. Ask the administrator to restore the license or release excess devices.",
                                RejectReasonCode.Full);
                    }
                    // Refreshes last-seen time, display name and kind on each successful
                    // authentication.
                    UpdateSeen(command, displayName, kind);
                    transaction.Commit();
                    return;
                }
            }

            // Only new devices reach this point. A token that is not 64 characters cannot be one
            // this registry issued, so it is refused before any lookup.
            if (!automatic && invitationToken.Length != 64)
                throw new DeviceAdmissionException("Ask your administrator for a one-use enrollment invitation.",
                                                   RejectReasonCode.EnrollmentRequired);
            command.Parameters.Clear();
            // A token is accepted only if its hash matches an invitation that is still in date,
            // not used and not cancelled.
            command.CommandText = """
                SELECT invitation_id FROM invitations WHERE token_hash=$hash AND expires_utc>$now
                 AND used_utc IS NULL AND cancelled_utc IS NULL
                """;
            command.Parameters.AddWithValue("$hash", HashToken(invitationToken));
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            var invitationId = command.ExecuteScalar() as string;
            // On the automatic path a missing invitation is expected, and enrollment goes on
            // without one.
            if (!automatic && invitationId is null)
                throw new DeviceAdmissionException("The invitation is invalid, expired, cancelled or already used.",
                                                   RejectReasonCode.EnrollmentRequired);
            // Seats are re-checked inside the transaction, even if the caller checked already.
            var admissionLicense = ReadCapacityLicense(transaction).grant;
            int capacity = admissionLicense?.Seats ?? FreeCapacity;
            // Released devices do not count, while offline but unreleased devices do.
            if (Count(transaction) >= capacity)
                throw new DeviceAdmissionException(
                    "All registered-device seats are allocated, including offline devices.", RejectReasonCode.Full);

            // `registered_utc` is set once here and decides a device's rank when capacity shrinks.
            command.Parameters.Clear();
            command.CommandText = """
                INSERT INTO devices(device_id,public_key,display_name,client_kind,registered_utc,last_seen_utc)
                VALUES($id,$key,$name,$kind,$now,$now)
                """;
            command.Parameters.AddWithValue("$id", deviceId.ToString("N"));
            command.Parameters.AddWithValue("$key", publicKey);
            command.Parameters.AddWithValue("$name", displayName);
            command.Parameters.AddWithValue("$kind", (int)kind);
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            command.ExecuteNonQuery();
            // Automatic enrollment always joins only the `ChannelRules.GeneralId` channel.
            // Invitation enrollment uses the channels stored with the invitation.
            Guid[] channelIds = automatic
                ? [ChannelRules.GeneralId] : ReadMembership("channel_invitations", "invitation_id",
                                                           Guid.ParseExact(invitationId!, "N"), transaction);
            // Re-validates the channel set. If the set is empty or a channel has since been
            // deleted, the exception rolls back the device insert.
            ValidateChannels(channelIds, transaction);
            WriteMembership("channel_devices", "device_id", deviceId, channelIds, transaction);
            // Marks the invitation used in the same transaction, so one token can enroll at most
            // one device.
            if (invitationId is not null)
            {
                command.Parameters.Clear();
                command.CommandText = "UPDATE invitations SET used_utc=$now WHERE invitation_id=$id";
                command.Parameters.AddWithValue("$id", invitationId);
                command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
                command.ExecuteNonQuery();
            }
            // New members do not trigger `RotateChannels`, so a new device receives the channels'
            // current keys.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Expects `command` to still carry the device's `$id` parameter from the earlier lookup.
    /// Without it the update matches no row.
    /// </summary>
    private void UpdateSeen(SqliteCommand command, string name, ClientKind kind)
    {
        command.CommandText = "UPDATE devices SET last_seen_utc=$now,display_name=$name,client_kind=$kind WHERE device_id=$id";
        command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$kind", (int)kind);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the device released instead of deleting it. The device stops counting toward seats and
    /// can no longer authenticate or re-enroll under the same id.
    /// </summary>
    public void Release(Guid deviceId)
    {
        if (deviceId == Guid.Empty)
            throw new ArgumentException("Select a registered device.");
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The `released_utc IS NULL` condition makes a second release of the same device
            // affect 0 rows and throw.
            command.CommandText = "UPDATE devices SET released_utc=$now WHERE device_id=$id AND released_utc IS NULL";
            command.Parameters.AddWithValue("$id", deviceId.ToString("N"));
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            if (command.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("This device is not registered or was already released.");
            // Rotates the keys of every channel the device belonged to, so it cannot read messages
            // sent after its release. Its membership rows stay but are ignored because of
            // `released_utc`.
            RotateChannels(ReadMembership("channel_devices", "device_id", deviceId, transaction), transaction);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Cancels an unused, uncancelled invitation. Cancelled rows stay until they expire and are
    /// purged by `CreateInvitation`.
    /// </summary>
    public void CancelInvitation(Guid id)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Unknown, already used or already cancelled invitations affect 0 rows and throw.
            command.CommandText = "UPDATE invitations SET cancelled_utc=$now WHERE invitation_id=$id AND used_utc IS NULL AND cancelled_utc IS NULL";
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            if (command.ExecuteNonQuery() == 0) throw new InvalidOperationException("This invitation is no longer available.");
        }
    }

    /// <summary>
    /// Builds the management view: active devices ordered by display name with their channels, and
    /// live invitations ordered by expiry with their channel ids.
    /// </summary>
    public (RegisteredDeviceInfo[] Devices, InvitationInfo[] Invitations) Read()
    {
        lock (_gate)
        {
            var devices = new List<RegisteredDeviceInfo>();
            using var command = _connection.CreateCommand();
            // Timestamps are stored as UTC ticks and rebuilt here with a zero offset.
            command.CommandText = "SELECT device_id,display_name,client_kind,registered_utc,last_seen_utc FROM devices WHERE released_utc IS NULL ORDER BY display_name";
            using (var reader = command.ExecuteReader())
                while (reader.Read()) devices.Add(new()
                {
                    DeviceId = Guid.ParseExact(reader.GetString(0), "N"), DisplayName = reader.GetString(1),
                    ClientKind = ((ClientKind)(byte)reader.GetInt32(2)).ToString(),
                    RegisteredUtc = new DateTimeOffset(reader.GetInt64(3), TimeSpan.Zero),
                    LastSeenUtc = new DateTimeOffset(reader.GetInt64(4), TimeSpan.Zero)
                });
            // Every membership row references an existing channel through a foreign key, so the
            // dictionary lookup below finds each id.
            var byId = ReadChannels(null).ToDictionary(c => c.Id);
            foreach (var device in devices)
            {
                // Runs one membership query per device. This is bounded by the licensed seat
                // count.
                device.ChannelIds = ReadMembership("channel_devices", "device_id", device.DeviceId, null);
                device.ChannelNames = device.ChannelIds.Select(id => byId[id].Name).ToArray();
            }
            // The `$now` filter hides expired invitations that have not yet been purged.
            var invitations = new List<InvitationInfo>();
            command.CommandText = "SELECT invitation_id,expires_utc FROM invitations WHERE expires_utc>$now AND used_utc IS NULL AND cancelled_utc IS NULL ORDER BY expires_utc";
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            using (var reader = command.ExecuteReader())
                while (reader.Read()) invitations.Add(new() { InvitationId = Guid.ParseExact(reader.GetString(0), "N"), ExpiresUtc = new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero) });
            foreach (var invitation in invitations)
                invitation.ChannelIds = ReadMembership("channel_invitations", "invitation_id", invitation.InvitationId, null);
            return (devices.ToArray(), invitations.ToArray());
        }
    }

    /// <summary>
    /// Creates the queue used by `ManagerApproval` mode. Requests are keyed by device id, so each
    /// device has at most one request.
    /// </summary>
    private void InitializeAutomaticEnrollment()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS enrollment_requests (
                device_id TEXT PRIMARY KEY, public_key BLOB NOT NULL, display_name TEXT NOT NULL,
                client_kind INTEGER NOT NULL, requested_utc INTEGER NOT NULL, denied INTEGER NOT NULL DEFAULT 0);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the stored metadata value, or an empty string when the row is absent.
    /// </summary>
    private string EnrollmentMetadata(string name)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT value FROM metadata WHERE name=$name";
        command.Parameters.AddWithValue("$name", name);
        // Callers treat an empty result as "not set".
        return command.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// An unknown or unparsable stored value reads as `Disabled`.
    /// </summary>
    public EnrollmentMode EnrollmentMode
    {
        get
        {
            lock (_gate)
                return Enum.TryParse<EnrollmentMode>(EnrollmentMetadata("enrollment_mode"), out var mode) && Enum.IsDefined(mode)
                    ? mode : EnrollmentMode.Disabled;
        }
    }

    /// <summary>
    /// True once a join-code hash has been stored. `SetEnrollmentPolicy` never removes the hash.
    /// </summary>
    public bool HasJoinCode
    {
        get { lock (_gate) return EnrollmentMetadata("enrollment_code_hash").Length > 0; }
    }

    /// <summary>
    /// Stores the mode and, when `joinCode` is non-empty, replaces the join-code hash. An empty
    /// `joinCode` keeps any existing code, so switching modes does not require re-entering it.
    /// </summary>
    public void SetEnrollmentPolicy(EnrollmentMode mode, string joinCode)
    {
        // Rejects undefined modes and join codes longer than 128 characters before taking the
        // lock.
        if (!Enum.IsDefined(mode) || joinCode.Length > 128)
            throw new ArgumentException("Invalid enrollment policy.");
        lock (_gate)
        {
            // At least 8 non-blank characters are needed. For example, "   abc   " trims to 3
            // characters and is refused.
            if (joinCode.Length > 0 && joinCode.Trim().Length < 8)
                throw new ArgumentException("The join code must contain at least 8 characters.");
            // `JoinCode` mode can be chosen without a new code only if a code is already stored.
            if (mode == EnrollmentMode.JoinCode && joinCode.Length == 0 && !HasJoinCode)
                throw new InvalidOperationException("Set a join code before enabling enrollment by code.");
            // The stored value is a 16-byte random salt followed by a 32-byte PBKDF2-SHA256 hash
            // with 100000 iterations, Base64-encoded. `RequestAutomaticEnrollment` checks for
            // exactly that 48-byte layout.
            var codeHash = "";
            if (joinCode.Length > 0)
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                codeHash = Convert.ToBase64String(salt.Concat(
                    Rfc2898DeriveBytes.Pbkdf2(joinCode, salt, 100000, HashAlgorithmName.SHA256, 32)).ToArray());
            }
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT OR REPLACE INTO metadata(name,value) VALUES ('enrollment_mode',$mode)";
            command.Parameters.AddWithValue("$mode", mode.ToString());
            command.ExecuteNonQuery();
            // The hash row is written only when a new code was given. Otherwise the previous code
            // stays valid.
            if (codeHash.Length > 0)
            {
                command.Parameters.Clear();
                command.CommandText = "INSERT OR REPLACE INTO metadata(name,value) VALUES ('enrollment_code_hash',$hash)";
                command.Parameters.AddWithValue("$hash", codeHash);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Deletes requests made more than one day ago, including denied ones. A denied device can
    /// therefore ask again after a day.
    /// </summary>
    private void PruneEnrollmentRequests()
    {
        using var command = _connection.CreateCommand();
        // `requested_utc` is compared with now minus one day, in ticks.
        command.CommandText = "DELETE FROM enrollment_requests WHERE requested_utc<$cutoff";
        command.Parameters.AddWithValue("$cutoff", _time.GetUtcNow().AddDays(-1).UtcTicks);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists pending, undenied requests, oldest first, after pruning stale ones.
    /// </summary>
    public EnrollmentRequestInfo[] ReadEnrollmentRequests()
    {
        lock (_gate)
        {
            // Pruning here keeps requests older than one day out of the list.
            PruneEnrollmentRequests();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT device_id,display_name,client_kind,requested_utc FROM enrollment_requests WHERE denied=0 ORDER BY requested_utc";
            using var reader = command.ExecuteReader();
            var requests = new List<EnrollmentRequestInfo>();
            while (reader.Read()) requests.Add(new()
            {
                DeviceId = Guid.ParseExact(reader.GetString(0), "N"), DisplayName = reader.GetString(1),
                ClientKind = ((ClientKind)(byte)reader.GetInt32(2)).ToString(),
                RequestedUtc = new DateTimeOffset(reader.GetInt64(3), TimeSpan.Zero)
            });
            return requests.ToArray();
        }
    }

    /// <summary>
    /// Self-enrollment entry point. It returns "enrolled" when the device is admitted now and
    /// "pending" when it waits for manager approval, and throws otherwise. A device already in the
    /// registry, released or not, is sent through normal authentication regardless of the current
    /// mode.
    /// </summary>
    public string RequestAutomaticEnrollment(AutomaticEnrollmentRequest request)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Any row matches here, even a released one. `AuthenticateOrEnroll` then rejects a
            // released device with `Released`.
            command.CommandText = "SELECT 1 FROM devices WHERE device_id=$id";
            command.Parameters.AddWithValue("$id", request.DeviceId.ToString("N"));
            // Known devices return through the existing-device branch of `AuthenticateOrEnroll`,
            // so the empty token is never checked.
            if (command.ExecuteScalar() is not null)
            {
                AuthenticateOrEnroll(request.DeviceId, request.PublicKey, "", request.DisplayName, request.ClientKind);
                return "enrolled";
            }
            // Read once, so all later checks in this call use the same mode.
            var mode = EnrollmentMode;
            if (mode == EnrollmentMode.Disabled)
                throw new InvalidOperationException("Automatic enrollment is disabled. Ask your administrator for an invitation.");
            // Only `JoinCode` mode checks the code. `Open` and `ManagerApproval` skip it.
            if (mode == EnrollmentMode.JoinCode)
            {
                // Splits the stored value into the 16-byte salt and the 32-byte expected hash.
                var codeHash = Convert.FromBase64String(EnrollmentMetadata("enrollment_code_hash"));
                // A stored value that is not exactly 48 bytes never matches. The presented code is
                // re-derived with the stored salt and compared in constant time.
                if (codeHash.Length != 48 || !CryptographicOperations.FixedTimeEquals(codeHash.AsSpan(16),
                        Rfc2898DeriveBytes.Pbkdf2(request.JoinCode, codeHash[..16], 100000, HashAlgorithmName.SHA256, 32)))
                    throw new InvalidOperationException("The join code does not match this server.");
            }
            // Checked before queuing, so no new approval request is accepted while all seats are
            // taken.
            if (Count(null) >= Capacity)
                throw new DeviceAdmissionException(
                    "All registered-device seats are allocated, including offline devices.", RejectReasonCode.Full);
            // `Open` and `JoinCode` enroll immediately through the automatic path, which assigns
            // only the `ChannelRules.GeneralId` channel.
            if (mode != EnrollmentMode.ManagerApproval)
            {
                AuthenticateOrEnroll(request.DeviceId, request.PublicKey, "", request.DisplayName, request.ClientKind,
                                     automatic: true);
                return "enrolled";
            }
            // Pruning first lets a request older than one day be replaced by a fresh one below.
            PruneEnrollmentRequests();
            // Reuses the command, whose `$id` parameter is still set.
            command.CommandText = "SELECT public_key,denied FROM enrollment_requests WHERE device_id=$id";
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // A repeat request with the same key stays "pending". A different key, or an
                    // earlier denial, is refused until pruning removes the old row.
                    if (!CryptographicOperations.FixedTimeEquals((byte[])reader[0], request.PublicKey) || reader.GetInt32(1) != 0)
                        throw new InvalidOperationException(
                            "The enrollment request was denied or its device credential changed. Contact your administrator.");
                    return "pending";
                }
            }
            // Denied requests also count toward the limit of 128 until pruning removes them.
            command.Parameters.Clear();
            command.CommandText = "SELECT COUNT(*) FROM enrollment_requests";
            if (Convert.ToInt32(command.ExecuteScalar()) >= 128)
                throw new InvalidOperationException("The enrollment request queue is full. Contact your administrator.");
            // `denied` takes its default of 0 from the table definition.
            command.CommandText = """
                INSERT INTO enrollment_requests(device_id,public_key,display_name,client_kind,requested_utc)
                VALUES($id,$key,$name,$kind,$now)
                """;
            command.Parameters.AddWithValue("$id", request.DeviceId.ToString("N"));
            command.Parameters.AddWithValue("$key", request.PublicKey);
            command.Parameters.AddWithValue("$name", request.DisplayName);
            command.Parameters.AddWithValue("$kind", (int)request.ClientKind);
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            command.ExecuteNonQuery();
            return "pending";
        }
    }

    /// <summary>
    /// Approving enrolls the queued device with its stored key, name and kind, then removes the
    /// request. Denying keeps the row with `denied=1` until pruning, which blocks repeat requests
    /// for a day.
    /// </summary>
    public void ReviewEnrollment(Guid deviceId, bool approve)
    {
        lock (_gate)
        {
            PruneEnrollmentRequests();
            using var command = _connection.CreateCommand();
            // Only undenied requests can be reviewed, so a second review of the same device
            // throws.
            command.CommandText = "SELECT public_key,display_name,client_kind FROM enrollment_requests WHERE device_id=$id AND denied=0";
            command.Parameters.AddWithValue("$id", deviceId.ToString("N"));
            byte[] publicKey;
            string displayName;
            ClientKind kind;
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    throw new InvalidOperationException("This enrollment request expired or was already reviewed.");
                publicKey = (byte[])reader[0];
                displayName = reader.GetString(1);
                kind = (ClientKind)(byte)reader.GetInt32(2);
            }
            // If enrollment throws, for example because seats are full, the request stays queued
            // for another review.
            if (approve)
            {
                // Approval is refused if the mode was switched away from `ManagerApproval` after
                // the request was queued.
                if (EnrollmentMode != EnrollmentMode.ManagerApproval)
                    throw new InvalidOperationException("Enable manager approval before accepting requests.");
                // Takes the automatic path, so an approved device joins only the
                // `ChannelRules.GeneralId` channel.
                AuthenticateOrEnroll(deviceId, publicKey, "", displayName, kind, automatic: true);
            }
            // The command still carries the `$id` parameter, so the same binding serves both
            // statements.
            command.CommandText = approve
                ? "DELETE FROM enrollment_requests WHERE device_id=$id"
                : "UPDATE enrollment_requests SET denied=1 WHERE device_id=$id";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Creates the channel tables and, once per database, seeds the default channel from existing
    /// devices and invitations. It then refuses to start if stored keys or the default channel look
    /// wrong.
    /// </summary>
    private void InitializeChannels()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            PRAGMA foreign_keys=ON;
            CREATE TABLE IF NOT EXISTS channels (
                channel_id TEXT PRIMARY KEY, name TEXT NOT NULL COLLATE NOCASE UNIQUE,
                color INTEGER NOT NULL, message_key BLOB NOT NULL, revision INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS channel_devices (
                device_id TEXT NOT NULL REFERENCES devices(device_id) ON DELETE CASCADE,
                channel_id TEXT NOT NULL REFERENCES channels(channel_id),
                PRIMARY KEY(device_id,channel_id));
            CREATE TABLE IF NOT EXISTS channel_invitations (
                invitation_id TEXT NOT NULL REFERENCES invitations(invitation_id) ON DELETE CASCADE,
                channel_id TEXT NOT NULL REFERENCES channels(channel_id),
                PRIMARY KEY(invitation_id,channel_id));
            """;
        command.ExecuteNonQuery();
        // The seeding and the checks share one transaction, so a failed check also undoes a fresh
        // seeding.
        using var transaction = _connection.BeginTransaction();
        command.Transaction = transaction;
        // The `channels_v1` metadata row records that seeding has run, so it runs only once per
        // database.
        command.CommandText = "SELECT value FROM metadata WHERE name='channels_v1'";
        if (command.ExecuteScalar() is null)
        {
            // Creates the default channel with revision 1 and a random 32-byte key. Every
            // unreleased device and every unused, uncancelled invitation joins it.
            command.CommandText = """
                INSERT INTO channels(channel_id,name,color,message_key,revision) VALUES($id,'General',6591981,$key,1);
                INSERT INTO channel_devices(device_id,channel_id) SELECT device_id,$id FROM devices WHERE released_utc IS NULL;
                INSERT INTO channel_invitations(invitation_id,channel_id)
                    SELECT invitation_id,$id FROM invitations WHERE used_utc IS NULL AND cancelled_utc IS NULL;
                INSERT INTO metadata(name,value) VALUES('channels_v1','1');
                """;
            command.Parameters.AddWithValue("$id", ChannelRules.GeneralId.ToString("N"));
            command.Parameters.AddWithValue("$key", RandomNumberGenerator.GetBytes(32));
            command.ExecuteNonQuery();
        }
        // Clears the seeding parameters before reusing the command.
        command.Parameters.Clear();
        // Any key that is not 32 bytes, or any revision below 1, counts as damage. As with a
        // missing default channel, startup stops instead of replacing keys.
        command.CommandText = "SELECT COUNT(*) FROM channels WHERE length(message_key)<>32 OR revision<1";
        if (Convert.ToInt32(command.ExecuteScalar()) != 0 ||
            !ReadChannels(transaction).Any(c => c.Id == ChannelRules.GeneralId))
            throw new InvalidOperationException(
                "The saved channel keys or default channel need attention. They have not been replaced.");
        transaction.Commit();
    }

    /// <summary>
    /// Lists channels ordered by name, each with its count of unreleased members.
    /// </summary>
    public ChannelInfo[] ReadChannels()
    {
        lock (_gate) return ReadChannels(null);
    }

    /// <summary>
    /// Shared by the public overload and by methods that must see rows written earlier in their own
    /// transaction.
    /// </summary>
    private ChannelInfo[] ReadChannels(SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // `DeviceCount` counts unreleased devices only, so released members with leftover rows are
        // excluded.
        command.CommandText = """
            SELECT c.channel_id,c.name,c.color,
                (SELECT COUNT(*) FROM channel_devices m JOIN devices d ON d.device_id=m.device_id
                 WHERE m.channel_id=c.channel_id AND d.released_utc IS NULL)
            FROM channels c ORDER BY c.name;
            """;
        var channels = new List<ChannelInfo>();
        using var reader = command.ExecuteReader();
        // The `checked` cast throws if a stored color cannot fit in a `uint`.
        while (reader.Read()) channels.Add(new()
        {
            Id = Guid.ParseExact(reader.GetString(0), "N"), Name = reader.GetString(1),
            Color = checked((uint)reader.GetInt64(2)), DeviceCount = reader.GetInt32(3)
        });
        return channels.ToArray();
    }

    /// <summary>
    /// Adds a channel with no members, revision 1 and a fresh random key. At most 32 channels can
    /// exist.
    /// </summary>
    public Guid CreateChannel(string name, uint color)
    {
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            var existing = ReadChannels(transaction);
            // The limit of 32 matches the maximum that `ValidateChannels` accepts per device or
            // invitation.
            if (existing.Length >= ChannelRules.MaximumChannels)
                throw new InvalidOperationException("A server supports up to 32 channels.");
            // Returns the trimmed and normalized name, and throws on a bad name, a bad color or a
            // case-insensitive duplicate.
            name = ValidateChannelName(name, color, existing, Guid.Empty);
            var id = Guid.NewGuid();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // This `INSERT` has no column list, so its values must follow the column order of
            // `channels`.
            command.CommandText = "INSERT INTO channels VALUES($id,$name,$color,$key,1)";
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$color", (long)color);
            command.Parameters.AddWithValue("$key", RandomNumberGenerator.GetBytes(32));
            command.ExecuteNonQuery();
            transaction.Commit();
            return id;
        }
    }

    /// <summary>
    /// Renames or recolors a channel. Membership, key and revision are unchanged, so no rotation
    /// happens.
    /// </summary>
    public void EditChannel(Guid id, string name, uint color)
    {
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            var existing = ReadChannels(transaction);
            // Checks existence within the transaction before validating the name.
            if (!existing.Any(c => c.Id == id))
                throw new InvalidOperationException("Select an existing channel.");
            // Passing `id` as the exception lets a channel keep its own name, for example when
            // only the color changes.
            name = ValidateChannelName(name, color, existing, id);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE channels SET name=$name,color=$color WHERE channel_id=$id";
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$color", (long)color);
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Deletes a channel that no active device or live invitation uses. The default channel can
    /// never be deleted.
    /// </summary>
    public void DeleteChannel(Guid id)
    {
        if (id == ChannelRules.GeneralId)
            throw new InvalidOperationException("The default channel cannot be deleted. You can rename it.");
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Counts unreleased member devices plus invitations that are unused, uncancelled and
            // still in date. Any non-zero total blocks deletion.
            command.CommandText = """
                SELECT (SELECT COUNT(*) FROM channel_devices m JOIN devices d ON d.device_id=m.device_id
                    WHERE m.channel_id=$id AND d.released_utc IS NULL)
                  +(SELECT COUNT(*) FROM channel_invitations m JOIN invitations i ON i.invitation_id=m.invitation_id
                    WHERE m.channel_id=$id AND i.used_utc IS NULL AND i.cancelled_utc IS NULL AND i.expires_utc>$now);
                """;
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            command.Parameters.AddWithValue("$now", _time.GetUtcNow().UtcTicks);
            // One active member or one live invitation is enough to block deletion.
            if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                throw new InvalidOperationException(
                    "Move the channel's devices and cancel its pending invitations before deleting it.");
            // Leftover membership rows for released devices and dead invitations are removed
            // first. With foreign keys on, deleting the channel while they still reference it
            // would fail.
            command.CommandText = "DELETE FROM channel_devices WHERE channel_id=$id; DELETE FROM channel_invitations WHERE channel_id=$id; DELETE FROM channels WHERE channel_id=$id";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Replaces an active device's channel set. Keys rotate only when the set really changes.
    /// </summary>
    public void SetDeviceChannels(Guid deviceId, Guid[] ids)
    {
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // Validates and sorts the new set before checking the device.
            var selected = ValidateChannels(ids, transaction);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The device must exist and be unreleased. A released device counts 0 and is refused.
            command.CommandText = "SELECT COUNT(*) FROM devices WHERE device_id=$id AND released_utc IS NULL";
            command.Parameters.AddWithValue("$id", deviceId.ToString("N"));
            if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                throw new InvalidOperationException("Select a registered device.");
            // The old set is needed both for the equality test and for deciding which channels to
            // rotate.
            var current = ReadMembership("channel_devices", "device_id", deviceId, transaction);
            // Compares the sets regardless of order. An identical set commits with no rotation.
            if (!current.ToHashSet().SetEquals(selected))
            {
                WriteMembership("channel_devices", "device_id", deviceId, selected, transaction);
                // Rotates every channel whose membership changed, joined or left. For example,
                // moving from {A,B} to {B,C} rotates A, B and C.
                RotateChannels(current.Union(selected), transaction);
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Public read of the channels an active device may use, with their current keys and revisions.
    /// </summary>
    public ChannelGrant[] ReadGrants(Guid deviceId)
    {
        lock (_gate) return ReadGrants(deviceId, null);
    }

    /// <summary>
    /// Returns an empty array for unknown or released devices, because the join requires
    /// `released_utc IS NULL`.
    /// </summary>
    private ChannelGrant[] ReadGrants(Guid deviceId, SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Ordered by channel id so repeated calls return grants in a stable order.
        command.CommandText = """
            SELECT c.channel_id,c.name,c.color,c.revision,c.message_key FROM channels c
            JOIN channel_devices m ON m.channel_id=c.channel_id JOIN devices d ON d.device_id=m.device_id
            WHERE d.device_id=$id AND d.released_utc IS NULL ORDER BY c.channel_id;
            """;
        command.Parameters.AddWithValue("$id", deviceId.ToString("N"));
        var grants = new List<ChannelGrant>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) grants.Add(new()
        {
            Id = Guid.ParseExact(reader.GetString(0), "N"), Name = reader.GetString(1),
            Color = checked((uint)reader.GetInt64(2)), Revision = reader.GetInt64(3), Key = (byte[])reader[4]
        });
        return grants.ToArray();
    }

    /// <summary>
    /// Accepts 1 to 32 distinct ids that all exist, and returns them sorted. Any other input throws
    /// the same message.
    /// </summary>
    private Guid[] ValidateChannels(Guid[]? ids, SqliteTransaction? transaction)
    {
        // Reads the channel list once per id. This is bounded by the limit of 32.
        if (ids is not { Length: >= 1 and <= ChannelRules.MaximumChannels } || ids.Distinct().Count() != ids.Length ||
            ids.Any(id => !ReadChannels(transaction).Any(c => c.Id == id)))
            throw new InvalidOperationException("Choose at least one existing channel, without duplicates.");
        // Sorting gives a canonical order for the ids that callers store and return.
        return ids.Order().ToArray();
    }

    /// <summary>
    /// Cleans up and checks a channel name. A null name becomes empty and is then rejected.
    /// `except` is the channel being edited, or `Guid.Empty` when creating.
    /// </summary>
    private static string ValidateChannelName(string name, uint color, ChannelInfo[] existing, Guid except)
    {
        // NFKC normalization folds compatibility forms, such as full-width letters, so names that
        // look alike compare equal.
        name = (name ?? "").Trim().Normalize(System.Text.NormalizationForm.FormKC);
        // Colors are limited to 24 bits, up to 0xFFFFFF. Control characters are rejected anywhere
        // in the name.
        if (name.Length is < 1 or > 48 || name.Any(char.IsControl) || color > 0xFFFFFF)
            throw new InvalidOperationException("Use a channel name of 1 to 48 characters and a valid color.");
        // The case-insensitive check matches the `COLLATE NOCASE UNIQUE` column, so the database
        // constraint is never the first to refuse.
        if (existing.Any(c => c.Id != except && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("A channel with that name already exists.");
        return name;
    }

    /// <summary>
    /// Returns the channel ids linked to `owner` in `channel_devices` or `channel_invitations`,
    /// ordered by id.
    /// </summary>
    private Guid[] ReadMembership(string table, string column, Guid owner, SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // `table` and `column` are spliced into the SQL text, so callers pass only the fixed table
        // and column names used in this class.
        command.CommandText = $"SELECT channel_id FROM {table} WHERE {column}=$id ORDER BY channel_id";
        command.Parameters.AddWithValue("$id", owner.ToString("N"));
        var ids = new List<Guid>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) ids.Add(Guid.ParseExact(reader.GetString(0), "N"));
        return ids.ToArray();
    }

    /// <summary>
    /// Replaces all membership rows for `owner`: deletes them, then inserts one row per id. An
    /// empty `ids` leaves no membership.
    /// </summary>
    private void WriteMembership(string table, string column, Guid owner, Guid[] ids, SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // As in `ReadMembership`, the table and column names are spliced into the SQL text, so
        // only fixed names used in this class may be passed.
        command.CommandText = $"DELETE FROM {table} WHERE {column}=$id";
        command.Parameters.AddWithValue("$id", owner.ToString("N"));
        command.ExecuteNonQuery();
        // Reuses one prepared `INSERT` and changes only the `$channel` value for each id.
        command.CommandText = $"INSERT INTO {table}({column},channel_id) VALUES($id,$channel)";
        var channel = command.Parameters.Add("$channel", SqliteType.Text);
        foreach (var id in ids)
        {
            channel.Value = id.ToString("N");
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Gives each listed channel a new random 32-byte key and adds 1 to its revision. Duplicate ids
    /// are rotated only once.
    /// </summary>
    private void RotateChannels(IEnumerable<Guid> ids, SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE channels SET message_key=$key,revision=revision+1 WHERE channel_id=$id";
        var idParameter = command.Parameters.Add("$id", SqliteType.Text);
        var keyParameter = command.Parameters.Add("$key", SqliteType.Blob);
        // `Distinct` stops a channel from being rotated twice, which would skip a revision, when
        // callers pass overlapping sets.
        foreach (var id in ids.Distinct())
        {
            idParameter.Value = id.ToString("N");
            keyParameter.Value = RandomNumberGenerator.GetBytes(32);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Works out the effective grant. A paid licence that verifies is used unless a verified test
    /// grant has more seats. If the paid licence fails, the test grant is used, and the error text
    /// is returned only when no test grant exists.
    /// </summary>
    private (CapacityGrant? grant, string reason) ReadCapacityLicense(SqliteTransaction? transaction = null)
    {
        CapacityGrant? testGrant = null;
        // Test licences are read only when the registry was built with test licences allowed.
        // Otherwise a stored test licence is ignored.
        if (AllowTestLicenses)
        {
            var text = LicenseText(true, transaction);
            if (text.Length > 0)
            {
                try { testGrant = CapacityLicense.Verify(text, ServerId, _time.GetUtcNow(), _verificationKey,
                                                        allowTestMode: true); }
                catch (InvalidOperationException) { }
            }
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM metadata WHERE name='capacity_license'";
        // With no paid licence stored, the result is the test grant, or null, and an empty reason.
        if (command.ExecuteScalar() is not string stored) return (testGrant, "");
        // For example, with a paid grant of 10 seats and a test grant of 25, the test grant wins.
        // With a paid grant of 10 and a test grant of 5, the paid grant wins.
        try
        {
            var paid = CapacityLicense.Verify(stored, ServerId, _time.GetUtcNow(), _verificationKey);
            return testGrant is { } test && test.Seats > paid.Seats
                ? (test, "") : (paid, "");
        }
        catch (InvalidOperationException ex) { return (testGrant, testGrant is null ? ex.Message : ""); }
    }

    /// <summary>
    /// Verifies and stores a licence, paid or test depending on the grant's `TestMode`, but only if
    /// it is newer than the installed one and covers the devices already active.
    /// </summary>
    public void ImportCapacityLicense(string text)
    {
        lock (_gate)
        {
            // Verification happens before any transaction, so a licence that fails verification
            // leaves nothing changed.
            var capacity = CapacityLicense.Verify(text, ServerId, _time.GetUtcNow(),
                                                  _verificationKey, AllowTestLicenses);
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Reads the installed licence of the same kind, paid or test, as the one being
            // imported.
            var currentText = LicenseText(capacity.TestMode, transaction);
            CapacityGrant? currentGrant = null;
            // An installed licence that no longer verifies, for example because it expired, counts
            // as absent here. The stored revision counter still applies below.
            try { if (currentText.Length > 0) currentGrant = CapacityLicense.Verify(
                currentText, ServerId, _time.GetUtcNow(), _verificationKey, capacity.TestMode); }
            catch (InvalidOperationException) { }
            // The stored counter keeps its value even when the installed text no longer verifies,
            // so an older revision cannot be reinstalled.
            var currentRevision = Math.Max(ReadLicenseRevision(transaction, capacity.TestMode),
                                           currentGrant?.Revision ?? 0);
            // For example, with revision 4 installed, importing revision 3 throws, importing a
            // different licence at revision 4 throws, and importing the identical revision 4 falls
            // through to the no-op below.
            if (capacity.Revision < currentRevision ||
                (capacity.Revision == currentRevision && capacity != currentGrant))
                throw new InvalidOperationException(
                    "This license revision is older than, or conflicts with, the installed license. It has not been replaced.");
            // Re-importing the same licence changes nothing and succeeds.
            if (capacity.Revision == currentRevision)
            {
                transaction.Commit();
                return;
            }
            // A new licence with fewer seats than the active devices is refused. For example, 4
            // seats with 5 active devices throws.
            if (capacity.Seats < Count(transaction))
                throw new InvalidOperationException("Release excess registered devices before importing a lower-capacity license.");
            // The upsert writes the licence text and its revision counter together in one
            // statement.
            command.CommandText = """
                INSERT INTO metadata(name,value) VALUES($licenseName,$license),($revisionName,$revision)
                ON CONFLICT(name) DO UPDATE SET value=excluded.value
                """;
            // Paid and test licences have separate text rows and separate revision counters.
            command.Parameters.AddWithValue("$licenseName", capacity.TestMode ? "capacity_test_license" : "capacity_license");
            command.Parameters.AddWithValue("$revisionName", capacity.TestMode ? "capacity_test_revision" : "capacity_revision");
            command.Parameters.AddWithValue("$license", text);
            command.Parameters.AddWithValue("$revision", capacity.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns 0 when no counter is stored.
    /// </summary>
    private long ReadLicenseRevision(SqliteTransaction? transaction, bool testMode = false)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM metadata WHERE name=$name";
        command.Parameters.AddWithValue("$name", testMode ? "capacity_test_revision" : "capacity_revision");
        // A missing counter means nothing of that kind has been imported yet.
        if (command.ExecuteScalar() is not string text) return 0;
        // A stored counter that is unreadable or below 1 throws instead of being reset, because
        // resetting it would allow older revisions to be imported again.
        if (!long.TryParse(text, out var revision) || revision < 1)
            throw new InvalidOperationException("The stored license revision needs support attention; it has not been reset.");
        return revision;
    }

    /// <summary>
    /// Returns the paid licence text, or an empty string, together with the paid or test revision
    /// counter chosen by `testMode`.
    /// </summary>
    public (string Paid, long Revision) CommerceState(bool testMode)
    {
        lock (_gate) return (LicenseText(false, null), ReadLicenseRevision(null, testMode));
    }

    /// <summary>
    /// Returns the stored licence text of the chosen kind, or an empty string when none is stored.
    /// </summary>
    private string LicenseText(bool testMode, SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM metadata WHERE name=$name";
        command.Parameters.AddWithValue("$name", testMode ? "capacity_test_license" : "capacity_license");
        return command.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Counts unreleased devices. This is the number that holds seats everywhere in the registry.
    /// </summary>
    private int Count(SqliteTransaction? transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM devices WHERE released_utc IS NULL";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Invitation tokens are stored and looked up only as SHA-256 hashes of their UTF-8 bytes.
    /// </summary>
    private static byte[] HashToken(string token) =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token));

    /// <summary>
    /// Closes the shared connection. Later calls on this instance use a disposed connection.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
