/*
 * Keeps the connector's local state in one SQLite file: settings, protected secrets, an
 * append-only journal and the orders received with their print state. Every statement goes through
 * Execute or Query, which lock the one shared connection and bind parameters by name, so callers
 * on different threads take turns. Tables are created only if absent, so a new path starts empty
 * and an existing file is reused.
 */
using Microsoft.Data.Sqlite;

namespace Nexus.Connector.Storage;

/// <summary>Chiffre et déchiffre les secrets enregistrés (jeton, connexions).</summary>
public interface ISecretProtector
{
    string Protect(string plain);
    string Unprotect(string protectedValue);
}

/// <summary>
/// Stored as an integer, and QueueDepth counts states below Printed, so the order of these members
/// is part of the stored data.
/// </summary>
public enum LocalOrderState { Pending, ToPrint, Printing, Printed, Voided }

public sealed record LocalOrder(string Ulid, string Number, LocalOrderState State, string? PrintJobUlid, DateTimeOffset ReceivedAt);

/// <summary>
/// Base locale SQLite du connecteur : réglages, secrets, journal et commandes reçues. Une seule
/// connexion, partagée par la boucle et les fenêtres sous un verrou.
/// </summary>
public sealed class LocalStore : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly ISecretProtector _protector;

    public LocalStore(string path, ISecretProtector protector)
    {
        FilePath = path;
        _protector = protector;
        // Creates the parent folder first so that a new path can be opened.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _db.Open();
        Execute("""
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS journal (id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT NOT NULL, level TEXT NOT NULL, message TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS orders (ulid TEXT PRIMARY KEY, number TEXT NOT NULL, state INTEGER NOT NULL, print_job_ulid TEXT, received_at TEXT NOT NULL);
            """);
    }

    public string FilePath { get; }

    /// <summary>
    /// Returns the first matching value, or null when the key is absent.
    /// </summary>
    public string? GetSetting(string key) =>
        Query("SELECT value FROM settings WHERE key = $key", r => r.GetString(0), ("$key", key)).FirstOrDefault();

    /// <summary>Null removes the setting.</summary>
    public void SetSetting(string key, string? value)
    {
        // INSERT OR REPLACE keeps one row per key.
        if (value is null) Execute("DELETE FROM settings WHERE key = $key", ("$key", key));
        else Execute("INSERT OR REPLACE INTO settings (key, value) VALUES ($key, $value)", ("$key", key), ("$value", value));
    }

    /// <summary>
    /// Secrets share the settings table under a "secret:" prefix and are unprotected when read.
    /// </summary>
    public string? GetSecret(string key) => GetSetting("secret:" + key) is { } value ? _protector.Unprotect(value) : null;

    public void SetSecret(string key, string? value) => SetSetting("secret:" + key, value is null ? null : _protector.Protect(value));

    /// <summary>
    /// Timestamps are UTC round-trip strings.
    /// </summary>
    public void Log(string level, string message) =>
        Execute("INSERT INTO journal (at, level, message) VALUES ($at, $level, $message)",
            ("$at", DateTimeOffset.UtcNow.ToString("o")), ("$level", level), ("$message", message));

    /// <summary>Les lignes les plus récentes d'abord.</summary>
    public IReadOnlyList<(DateTimeOffset Time, string Level, string Message)> Journal(int count) =>
        Query("SELECT at, level, message FROM journal ORDER BY id DESC LIMIT $count",
            r => (DateTimeOffset.Parse(r.GetString(0)), r.GetString(1), r.GetString(2)), ("$count", count));

    /// <summary>
    /// Sorts by received_at as text; the UTC round-trip strings that AddOrder writes sort by time.
    /// </summary>
    public IReadOnlyList<LocalOrder> Recent(int count) =>
        Query("SELECT ulid, number, state, print_job_ulid, received_at FROM orders ORDER BY received_at DESC LIMIT $count",
            r => new LocalOrder(r.GetString(0), r.GetString(1), (LocalOrderState)r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3),
                DateTimeOffset.Parse(r.GetString(4))), ("$count", count));

    /// <summary>Records an order seen for the first time as Pending; false when it was already known.</summary>
    public bool AddOrder(string ulid, string number) =>
        Execute("INSERT OR IGNORE INTO orders (ulid, number, state, received_at) VALUES ($ulid, $number, $state, $at)",
            ("$ulid", ulid), ("$number", number), ("$state", (int)LocalOrderState.Pending), ("$at", DateTimeOffset.UtcNow.ToString("o"))) == 1;

    /// <summary>
    /// COALESCE keeps the stored print job ulid when none is given, and an unknown ulid updates no
    /// row.
    /// </summary>
    public void SetOrderState(string ulid, LocalOrderState state, string? printJobUlid = null) =>
        Execute("UPDATE orders SET state = $state, print_job_ulid = COALESCE($job, print_job_ulid) WHERE ulid = $ulid",
            ("$ulid", ulid), ("$state", (int)state), ("$job", (object?)printJobUlid ?? DBNull.Value));

    /// <summary>Orders received and not yet printed nor voided.</summary>
    public int QueueDepth() =>
        Query("SELECT COUNT(*) FROM orders WHERE state < $printed", r => r.GetInt32(0), ("$printed", (int)LocalOrderState.Printed))[0];

    public void Dispose()
    {
        // Takes the lock, so disposal waits for any statement in progress.
        lock (_db) _db.Dispose();
    }

    /// <summary>
    /// Returns the number of affected rows, which AddOrder uses to tell a new order from a known
    /// one.
    /// </summary>
    private int Execute(string sql, params (string Name, object Value)[] parameters)
    {
        lock (_db)
        {
            using var command = Command(sql, parameters);
            return command.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
    {
        lock (_db)
        {
            using var command = Command(sql, parameters);
            using var reader = command.ExecuteReader();
            // Rows are read into a list while the lock is held, so no reader is used outside it.
            var rows = new List<T>();
            while (reader.Read()) rows.Add(read(reader));
            return rows;
        }
    }

    private SqliteCommand Command(string sql, (string Name, object Value)[] parameters)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        // Parameter names include the $ used in the SQL text.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }
}
