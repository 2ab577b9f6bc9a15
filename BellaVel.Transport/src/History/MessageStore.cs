/*
 * Keeps chat messages in one SQLite table and reads them back as StoredMessage records. The
 * constructor opens the database file, sets it up and adds any missing columns. After that, every
 * public method takes the same lock before running its own SQL on the one shared connection.
 * Writes turn guids into 32-digit "N" text and the recipient list into one comma-joined string,
 * and Read turns rows back into records. Clear and DeleteBefore also vacuum the file and truncate
 * the write-ahead log, so removed text does not stay on disk.
 */
using System.Linq;
using Microsoft.Data.Sqlite;

namespace BellaVel.Transport.History;

/// <summary>
/// One conversation line as stored locally: who sent it to whom, when, and what it said.
/// </summary>
public sealed record StoredMessage
{
    /// <summary>Local insertion order.</summary>
    public long Id { get; init; }

    /// <summary>Chat-message id; unique within the store.</summary>
    public required Guid MessageId { get; init; }

    public required Guid SenderId { get; init; }
    public required string SenderName { get; init; }
    public required uint SenderColor { get; init; }

    public required string Text { get; init; }

    /// <summary>UTC ticks of <see cref="SentUtc"/>, kept as a number for cheap range queries.</summary>
    public required long SentUtcTicks { get; init; }

    /// <summary>Who it was addressed to; empty means everyone in the group.</summary>
    public Guid[] AddressedTo { get; init; } = [];

    /// <summary>True when the local operator typed it on this machine, false when a peer did.</summary>
    public bool IsOutgoing { get; init; }

    /// <summary>
    /// Who the message was meant to be readable by, or <c>null</c> when not known.
    /// </summary>
    public string? Audience { get; init; }

    /// <summary>
    /// JSON listing the files carried with the message, or <c>null</c> if it has none.
    /// </summary>
    public string? AttachmentsJson { get; init; }

    /// <summary>Font the message was written in; <c>null</c> means the app's default family.</summary>
    public string? FontFamily { get; init; }

    /// <summary>Font size; <c>0</c> means the app default.</summary>
    public double FontSize { get; init; }

    /// <summary>
    /// Rebuilds the send time from the stored ticks with a zero offset, so the value is always UTC,
    /// whatever offset the sender's clock had.
    /// </summary>
    public DateTimeOffset SentUtc => new(SentUtcTicks, TimeSpan.Zero);
}

/// <summary>
/// Local message history, stored in SQLite.
///
/// A single connection guarded by a lock, so concurrent calls cannot race each other.
/// </summary>
public sealed class MessageStore : IDisposable
{
    /// <summary>
    /// Held by every public method except Dispose for its whole SQL run, because all of them share
    /// one connection. Private helpers such as CompactDeletedContent take no lock, so callers must
    /// already hold it.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly SqliteConnection _connection;

    /// <summary>
    /// Creates the parent folder first. For a bare file name GetDirectoryName gives an empty
    /// string, so nothing is created and the file opens in the working directory.
    /// </summary>
    public MessageStore(string databasePath)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // With pooling off, closing the connection really releases the file instead of returning
        // the handle to a pool. ReadWriteCreate creates the file if it does not exist.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        _connection.Open();

        // Runs before the constructor returns, so the table and columns exist before any other
        // method can touch the connection.
        Initialise();
    }

    private void Initialise()
    {
        using var command = _connection.CreateCommand();
        // WAL lets readers and one writer work at the same time. secure_delete makes SQLite
        // overwrite deleted content with zeros. The unique index on message_id is the conflict
        // target that Append's upsert needs, and the sent_utc_ticks index serves the ordering and
        // range queries.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA secure_delete = ON;

            CREATE TABLE IF NOT EXISTS messages (
                id             INTEGER PRIMARY KEY AUTOINCREMENT,
                message_id     TEXT    NOT NULL,
                sender_id      TEXT    NOT NULL,
                sender_name    TEXT    NOT NULL,
                sender_color   INTEGER NOT NULL,
                text           TEXT    NOT NULL,
                sent_utc_ticks INTEGER NOT NULL,
                addressed_to   TEXT    NOT NULL,
                is_outgoing    INTEGER NOT NULL,
                attachments    TEXT    NULL,
                audience       TEXT    NULL,
                font_family    TEXT    NULL,
                font_size      REAL    NULL
            );

            CREATE UNIQUE INDEX IF NOT EXISTS ux_messages_message_id ON messages(message_id);
            CREATE INDEX IF NOT EXISTS ix_messages_sent ON messages(sent_utc_ticks);
            """;
        command.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS leaves an existing messages table unchanged, so these three
        // calls add the later columns to a table that lacks them. On a table that already has
        // them, each call is a single count query.
        AddColumnIfMissing("audience", "TEXT NULL");
        AddColumnIfMissing("font_family", "TEXT NULL");
        AddColumnIfMissing("font_size", "REAL NULL");
    }

    /// <summary>
    /// Adds a column to a pre-existing table when it is missing.
    ///
    /// SQLite has no <c>IF NOT EXISTS</c> for <c>ALTER TABLE ... ADD COLUMN</c>, so the column
    /// list is checked through <c>pragma_table_info</c> first.
    /// </summary>
    private void AddColumnIfMissing(string column, string definition)
    {
        using var check = _connection.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('messages') WHERE name = $name;";
        check.Parameters.AddWithValue("$name", column);

        if (Convert.ToInt32(check.ExecuteScalar()) > 0)
            return;

        using var alter = _connection.CreateCommand();
        // The column name and definition are pasted into the SQL because ALTER TABLE cannot take
        // them as parameters. The only callers are the fixed names in Initialise.
        alter.CommandText = $"ALTER TABLE messages ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores a message. If a row with the same message id already exists, only its attachment
    /// list is replaced.
    /// </summary>
    public void Append(StoredMessage message)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT INTO messages
                (message_id, sender_id, sender_name, sender_color, text,
                 sent_utc_ticks, addressed_to, is_outgoing, attachments, audience,
                 font_family, font_size)
            VALUES
                ($messageId, $senderId, $senderName, $senderColor, $text,
                 $sentUtcTicks, $addressedTo, $isOutgoing, $attachments, $audience,
                 $fontFamily, $fontSize)
            ON CONFLICT(message_id) DO UPDATE SET attachments = excluded.attachments;
            """;
        // Ids are stored as 32 hex digits with no dashes, and Delete and UpdateAttachments must
        // format ids the same way to match rows.
        command.Parameters.AddWithValue("$messageId", message.MessageId.ToString("N"));
        command.Parameters.AddWithValue("$senderId", message.SenderId.ToString("N"));
        command.Parameters.AddWithValue("$senderName", message.SenderName);
        // Widened to long so uint values above int.MaxValue are stored as positive integers. Read
        // casts them back to uint without loss.
        command.Parameters.AddWithValue("$senderColor", (long)message.SenderColor);
        command.Parameters.AddWithValue("$text", message.Text);
        command.Parameters.AddWithValue("$sentUtcTicks", message.SentUtcTicks);
        command.Parameters.AddWithValue("$addressedTo", Pack(message.AddressedTo));
        command.Parameters.AddWithValue("$isOutgoing", message.IsOutgoing ? 1 : 0);
        command.Parameters.AddWithValue("$attachments", (object?)message.AttachmentsJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$audience", (object?)message.Audience ?? DBNull.Value);
        command.Parameters.AddWithValue("$fontFamily", (object?)message.FontFamily ?? DBNull.Value);
        // Always written as a number, so a default of 0 is stored as 0.0 and not as NULL.
        command.Parameters.AddWithValue("$fontSize", message.FontSize);
        // For a duplicate message_id, every other field of the new message is thrown away. The
        // existing row keeps its Id, text, time and sender.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The most recent messages, oldest first — the tail end of the conversation, which is
    /// what a history view shows first.
    /// </summary>
    public IReadOnlyList<StoredMessage> Recent(int count)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        // The inner query takes the newest rows, with id breaking ties between equal times, and
        // the outer query puts them back in time order. Example: count 3 with times 1, 2, 5, 7
        // gives 7, 5, 2 inside and then 2, 5, 7. In SQLite a negative LIMIT means no limit, so a
        // negative count returns every row.
        command.CommandText = """
            SELECT * FROM (
                SELECT * FROM messages ORDER BY sent_utc_ticks DESC, id DESC LIMIT $count
            ) ORDER BY sent_utc_ticks ASC, id ASC;
            """;
        command.Parameters.AddWithValue("$count", count);

        return Read(command);
    }

    /// <summary>Messages whose send time falls between <paramref name="from"/> and <paramref name="to"/>, inclusive, oldest first.</summary>
    public IReadOnlyList<StoredMessage> Between(DateTimeOffset from, DateTimeOffset to)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT * FROM messages
            WHERE sent_utc_ticks >= $from AND sent_utc_ticks <= $to
            ORDER BY sent_utc_ticks ASC, id ASC;
            """;
        // UtcTicks turns both bounds into UTC, so 10:00 at +02:00 matches rows stored at 08:00
        // UTC.
        command.Parameters.AddWithValue("$from", from.UtcTicks);
        command.Parameters.AddWithValue("$to", to.UtcTicks);

        return Read(command);
    }

    /// <summary>
    /// Messages whose text contains <paramref name="term"/>, newest first, capped at
    /// <paramref name="limit"/>.
    ///
    /// The term is matched case-insensitively as a plain substring — the LIKE wildcards in the
    /// user's own text are escaped so searching for "50%" or "a_b" means what it looks like.
    /// </summary>
    public IReadOnlyList<StoredMessage> Search(string term, int limit = 200)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT * FROM messages
            WHERE text LIKE $term ESCAPE '\'
            ORDER BY sent_utc_ticks DESC, id DESC
            LIMIT $limit;
            """;

        // Backslashes are doubled first, so the escape backslashes added for % and _ are not
        // doubled again. Example: "50%" becomes the pattern "%50\%%". SQLite's LIKE ignores case
        // only for ASCII letters by default.
        var escaped = term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        command.Parameters.AddWithValue("$term", $"%{escaped}%");
        command.Parameters.AddWithValue("$limit", limit);

        return Read(command);
    }

    /// <summary>Total number of stored messages.</summary>
    public int Count()
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM messages;";
        // Counts every row, whatever its direction, audience or age.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Removes a single message from the local history.
    /// </summary>
    public bool Delete(Guid messageId)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = "DELETE FROM messages WHERE message_id = $id;";
        command.Parameters.AddWithValue("$id", messageId.ToString("N"));
        // Returns false when no row has that id. Unlike Clear and DeleteBefore, it does not
        // compact the file.
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Rewrites the attachment list of a stored message.
    /// </summary>
    public bool UpdateAttachments(Guid messageId, string? attachmentsJson)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = "UPDATE messages SET attachments = $attachments WHERE message_id = $id;";
        command.Parameters.AddWithValue("$id", messageId.ToString("N"));
        command.Parameters.AddWithValue("$attachments", (object?)attachmentsJson ?? DBNull.Value);
        // Sets the column to NULL when attachmentsJson is null. Returns false when the id is not
        // stored, and no row is inserted in that case.
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Removes all stored messages.
    /// </summary>
    public void Clear()
    {
        using (var _ = _gate.EnterScope())
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM messages;";
                command.ExecuteNonQuery();
            }

            // Called while the lock is still held, so no other command can run between the delete
            // and the compaction.
            CompactDeletedContent();
        }
    }

    /// <summary>
    /// Removes every message that was sent before <paramref name="cutoff"/>, returning how many.
    /// </summary>
    public int DeleteBefore(DateTimeOffset cutoff)
    {
        using (var _ = _gate.EnterScope())
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM messages WHERE sent_utc_ticks < $cutoff;";
            command.Parameters.AddWithValue("$cutoff", cutoff.UtcTicks);

            var removed = command.ExecuteNonQuery();
            // Skips the full-file rebuild when nothing was removed, since VACUUM rewrites the
            // whole database.
            if (removed > 0)
                CompactDeletedContent();
            // The cutoff is exclusive: a message sent exactly at cutoff is kept.
            return removed;
        }
    }

    private void CompactDeletedContent()
    {
        using var command = _connection.CreateCommand();
        // VACUUM rebuilds the main file without the freed pages. The TRUNCATE checkpoint copies
        // the log into the file and cuts the log to zero bytes. Together they leave no deleted
        // rows in either file.
        command.CommandText = "VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes messages older than <paramref name="olderThan"/>, returning how many. Keeps the
    /// database from growing without bound.
    /// </summary>
    public int Prune(TimeSpan olderThan)
    {
        using var _ = _gate.EnterScope();

        using var command = _connection.CreateCommand();
        command.CommandText = "DELETE FROM messages WHERE sent_utc_ticks < $cutoff;";
        // The cutoff is taken from the clock at call time. Example: 30 days keeps only messages
        // sent within the last 30 days. No VACUUM follows here, so freed pages stay in the file.
        command.Parameters.AddWithValue("$cutoff", (DateTimeOffset.UtcNow - olderThan).UtcTicks);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Expects the command to return all columns of messages by name, as SELECT * does. It runs
    /// inside the caller's lock, and the list is fully built before the reader is disposed.
    /// </summary>
    private static List<StoredMessage> Read(SqliteCommand command)
    {
        var result = new List<StoredMessage>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new StoredMessage
            {
                Id = reader.GetInt64(reader.GetOrdinal("id")),
                MessageId = Guid.ParseExact(reader.GetString(reader.GetOrdinal("message_id")), "N"),
                SenderId = Guid.ParseExact(reader.GetString(reader.GetOrdinal("sender_id")), "N"),
                SenderName = reader.GetString(reader.GetOrdinal("sender_name")),
                SenderColor = (uint)reader.GetInt64(reader.GetOrdinal("sender_color")),
                Text = reader.GetString(reader.GetOrdinal("text")),
                SentUtcTicks = reader.GetInt64(reader.GetOrdinal("sent_utc_ticks")),
                AddressedTo = Unpack(reader.GetString(reader.GetOrdinal("addressed_to"))),
                IsOutgoing = reader.GetInt64(reader.GetOrdinal("is_outgoing")) != 0,
                AttachmentsJson = reader.IsDBNull(reader.GetOrdinal("attachments"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("attachments")),
                Audience = reader.IsDBNull(reader.GetOrdinal("audience"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("audience")),
                FontFamily = reader.IsDBNull(reader.GetOrdinal("font_family"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("font_family")),
                FontSize = reader.IsDBNull(reader.GetOrdinal("font_size"))
                    ? 0
                    : reader.GetDouble(reader.GetOrdinal("font_size")),
            });
        }

        return result;
    }

    // Comma-joined, 'N'-formatted guids.
    private static string Pack(Guid[] ids) => string.Join(',', ids.Select(id => id.ToString("N")));

    /// <summary>
    /// Pack turns an empty array into an empty string, and that maps straight back to an empty
    /// array. Otherwise each comma-separated piece must be a 32-digit "N" guid, or ParseExact
    /// throws.
    /// </summary>
    private static Guid[] Unpack(string packed) => packed.Length == 0
        ? []
        : packed.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => Guid.ParseExact(s, "N")).ToArray();

    public void Dispose()
    {
        // Runs without taking the lock, so it must not overlap other calls on this store.
        _connection.Close();
        _connection.Dispose();
    }
}
