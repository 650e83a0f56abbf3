/*
 * Pairs a database kind with a connection string; the kind chooses the ADO.NET driver in Open, the
 * identifier quoting in Quote and the catalogue query in TableNames. ReadTable and TableNames run
 * on a connection the caller owns, so it must stay open until each reader is done and disposed.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace Nexus.Connector.Adapters.Database;

/// <summary>Stored by name in the settings: keep the names.</summary>
public enum PosDatabaseKind { Access, SqliteFile, SqlServer, MySql }

/// <summary>A till database, opened read-only where the driver allows it.</summary>
public sealed record DatabaseSource(PosDatabaseKind Kind, string ConnectionString)
{
    /// <summary>
    /// The SQLite file is opened in read-only mode.
    /// </summary>
    public static DatabaseSource SqliteFile(string path) =>
        new(PosDatabaseKind.SqliteFile, new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());

    /// <summary>Through the ODBC driver that Microsoft's Access Database Engine installs.</summary>
    public static DatabaseSource AccessFile(string path, string? password)
    {
        var builder = new OdbcConnectionStringBuilder { Driver = "Microsoft Access Driver (*.mdb, *.accdb)" };
        builder["Dbq"] = path;
        builder["ReadOnly"] = "1";
        // A null password leaves Pwd out of the string.
        if (password is not null) builder["Pwd"] = password;
        return new(PosDatabaseKind.Access, builder.ConnectionString);
    }

    public DbConnection Open()
    {
        // The default branch serves MySql and any value outside the enum.
        DbConnection connection = Kind switch
        {
            PosDatabaseKind.SqliteFile => new SqliteConnection(ConnectionString),
            PosDatabaseKind.Access => new OdbcConnection(ConnectionString),
            PosDatabaseKind.SqlServer => new SqlConnection(ConnectionString),
            _ => new MySqlConnection(ConnectionString)
        };
        // A connection that fails to open is disposed before the error is rethrown, so the caller
        // gets either an open connection or an exception.
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// The closing quote is doubled inside the name: for MySQL a`b becomes `a``b`, and for Access
    /// and SQL Server Prix] becomes [Prix]]].
    /// </summary>
    public string Quote(string identifier) => Kind switch
    {
        PosDatabaseKind.MySql => "`" + identifier.Replace("`", "``") + "`",
        PosDatabaseKind.SqliteFile => "\"" + identifier.Replace("\"", "\"\"") + "\"",
        _ => "[" + identifier.Replace("]", "]]") + "]"
    };

    internal IReadOnlyList<string> TableNames(DbConnection connection)
    {
        // Access tables come from the driver's schema, keeping only rows of type TABLE, so views
        // and system tables are left out.
        if (Kind == PosDatabaseKind.Access)
            return connection.GetSchema("Tables").Rows.Cast<DataRow>()
                .Where(r => r["TABLE_TYPE"] as string == "TABLE").Select(r => (string)r["TABLE_NAME"]).ToList();
        var names = new List<string>();
        using var reader = Select(connection, Kind switch
        {
            PosDatabaseKind.SqliteFile => "SELECT name FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'",
            PosDatabaseKind.MySql => "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE()",
            _ => "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES"
        });
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>A plain single-table SELECT of the given columns (all when none).</summary>
    internal DbDataReader ReadTable(DbConnection connection, string table, params string?[] columns)
    {
        // Null columns are dropped and repeats merged, so (Id, Nom, Nom, null) on Access gives
        // SELECT [Id], [Nom] FROM [table].
        var list = columns.OfType<string>().Distinct().Select(Quote).ToList();
        return Select(connection, $"SELECT {(list.Count == 0 ? "*" : string.Join(", ", list))} FROM {Quote(table)}");
    }

    private static DbDataReader Select(DbConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteReader();
    }
}
