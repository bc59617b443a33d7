/*
 * Holds a tenant's offline data in one SQLite file: JSON values under string keys, a queue of sync
 * commands with attempt counts and results, and ranges of receipt numbers handed out one at a
 * time. Commands are enqueued, read back oldest first, counted while pending, then stamped with
 * attempts and the server's result. Number blocks are added, counted and consumed oldest first.
 * Every statement runs on the one open connection while holding the same lock, so calls from
 * different threads run one after another, and JSON goes both ways with the ApiClient.Json
 * options.
 */
using System.Globalization;
using Bramemex.Core.Api;
using Microsoft.Data.Sqlite;

namespace Bramemex.Core.Offline;

/// <summary>
/// One row of the outbox, as read back for display.
/// </summary>
public sealed class OutboxEntry
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Json { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public int Attempts { get; set; }
    public string Status { get; set; } = "pending";
    public string? Number { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Local storage: a SQLite file per tenant, WAL + synchronous=FULL so queued work
/// survives a power cut, a key/value table for snapshots, an outbox of commands, and
/// blocks of pre-issued receipt numbers. One connection behind a lock.
/// </summary>
public sealed class OfflineStore : IDisposable
{
    /// <summary>
    /// Runs once, before any instance opens a connection, so the SQLite native library is set up
    /// first.
    /// </summary>
    static OfflineStore() => SQLitePCL.Batteries_V2.Init();
    /// <summary>
    /// Guards _db: every query below takes this lock for its whole command and reader.
    /// </summary>
    private readonly object _lock = new();
    private readonly SqliteConnection _db;

    public OfflineStore(string folder, string tenantId)
    {
        Directory.CreateDirectory(folder);
        Path = System.IO.Path.Combine(folder, "offline-" + tenantId + ".db");
        _db = new SqliteConnection("Data Source=" + Path);
        _db.Open();
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
        // IF NOT EXISTS lets each launch open an existing file without touching its data; the
        // index matches the status filter and created_at order used by Outbox and PendingCount.
        Exec("""
            CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS outbox (
              id TEXT PRIMARY KEY, type TEXT NOT NULL, json TEXT NOT NULL, created_at TEXT NOT NULL,
              attempts INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT 'pending',
              number TEXT, message TEXT);
            CREATE INDEX IF NOT EXISTS outbox_status ON outbox(status, created_at);
            CREATE TABLE IF NOT EXISTS number_blocks (
              id TEXT PRIMARY KEY, prefix TEXT NOT NULL, next INTEGER NOT NULL, last INTEGER NOT NULL, digits INTEGER NOT NULL);
            """);
    }

    public string Path { get; }

    public void Dispose() => _db.Dispose();

    private void Exec(string sql, params (string name, object? value)[] args)
    {
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            c.CommandText = sql;
            // A null value is bound as DBNull.Value, so it is stored as SQL NULL; MarkResult
            // relies on this for a missing number or message.
            foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
            c.ExecuteNonQuery();
        }
    }

    // ---- kv: the snapshot -------------------------------------------------

    public T? Get<T>(string key) where T : class
    {
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT value FROM kv WHERE key = $k";
            c.Parameters.AddWithValue("$k", key);
            // ExecuteScalar gives null when the key has no row, which fails the string pattern, so
            // a missing key returns null rather than throwing.
            return c.ExecuteScalar() is string s ? System.Text.Json.JsonSerializer.Deserialize<T>(s, ApiClient.Json) : null;
        }
    }

    /// <summary>
    /// An upsert: a second Set on the same key replaces the stored JSON.
    /// </summary>
    public void Set<T>(string key, T value) => Exec(
        "INSERT INTO kv(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("$k", key), ("$v", System.Text.Json.JsonSerializer.Serialize(value, ApiClient.Json)));

    // ---- outbox -----------------------------------------------------------

    public void Enqueue(SyncCommand command) => Exec(
        "INSERT OR IGNORE INTO outbox(id, type, json, created_at) VALUES($id, $t, $j, $c)",
        ("$id", command.Id), ("$t", command.Type),
        ("$j", System.Text.Json.JsonSerializer.Serialize(command, ApiClient.Json)), ("$c", command.CreatedAt));

    /// <summary>
    /// With status null every row is returned; ties on created_at are broken by id so the order is
    /// stable. At most limit rows, 100 by default.
    /// </summary>
    public List<OutboxEntry> Outbox(string? status = null, int limit = 100)
    {
        var rows = new List<OutboxEntry>();
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT id, type, json, created_at, attempts, status, number, message FROM outbox"
                + (status != null ? " WHERE status = $s" : "") + " ORDER BY created_at, id LIMIT $l";
            if (status != null) c.Parameters.AddWithValue("$s", status);
            c.Parameters.AddWithValue("$l", limit);
            using var r = c.ExecuteReader();
            while (r.Read())
                rows.Add(new OutboxEntry
                {
                    Id = r.GetString(0), Type = r.GetString(1), Json = r.GetString(2), CreatedAt = r.GetString(3),
                    Attempts = r.GetInt32(4), Status = r.GetString(5),
                    Number = r.IsDBNull(6) ? null : r.GetString(6),
                    Message = r.IsDBNull(7) ? null : r.GetString(7),
                });
        }
        return rows;
    }

    public int PendingCount()
    {
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT COUNT(*) FROM outbox WHERE status = 'pending'";
            // COUNT(*) comes back as a 64-bit integer, hence the conversion.
            return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Only bumps the counter; the row stays in its current status until MarkResult.
    /// </summary>
    public void MarkAttempt(string id) => Exec("UPDATE outbox SET attempts = attempts + 1 WHERE id = $id", ("$id", id));

    /// <summary>
    /// COALESCE keeps a number already stored when the result carries none, while message is always
    /// overwritten, even with null.
    /// </summary>
    public void MarkResult(SyncCommandResult r) => Exec(
        "UPDATE outbox SET status = $s, number = COALESCE($n, number), message = $m WHERE id = $id",
        ("$s", r.Status), ("$n", r.Number), ("$m", r.Message), ("$id", r.Id));

    // ---- receipt numbers --------------------------------------------------

    public void AddBlock(NumberBlock b) => Exec(
        "INSERT OR IGNORE INTO number_blocks(id, prefix, next, last, digits) VALUES($id, $p, $n, $l, $d)",
        ("$id", b.Id), ("$p", b.Prefix), ("$n", b.From), ("$l", b.To), ("$d", b.Digits));

    /// <summary>
    /// Remaining numbers across all blocks, counting both ends: a block with next 5 and last 9 has
    /// 5 left. Spent blocks (next past last) are left out, and COALESCE turns the empty sum into 0.
    /// </summary>
    public long NumbersLeft()
    {
        lock (_lock)
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT COALESCE(SUM(last - next + 1), 0) FROM number_blocks WHERE next <= last";
            return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Takes the next number, oldest block first; null when every block is spent.</summary>
    public string? TakeNumber()
    {
        lock (_lock)
        {
            // The read and the increment commit together, so no number is handed out twice.
            using var tx = _db.BeginTransaction();
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            // rowid follows insertion order, so blocks added first are used first.
            c.CommandText = "SELECT id, prefix, next, digits FROM number_blocks WHERE next <= last ORDER BY rowid LIMIT 1";

            string id, prefix;
            long next;
            int digits;
            // The reader is closed before the same command is reused for the UPDATE.
            using (var r = c.ExecuteReader())
            {
                // Returning here disposes the transaction without committing; nothing was changed.
                if (!r.Read()) return null;
                id = r.GetString(0);
                prefix = r.GetString(1);
                next = r.GetInt64(2);
                digits = r.GetInt32(3);
            }

            c.CommandText = "UPDATE number_blocks SET next = next + 1 WHERE id = $id";
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
            tx.Commit();
            // PadLeft only adds zeros: prefix "R-", next 42, digits 6 gives "R-000042"; a number
            // longer than digits is kept whole.
            return prefix + next.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }
    }
}
