using Nexus.Connector.Adapters.Database;

namespace Nexus.Connector.Adapters.Discovery;

/// <summary>
/// Where the till keeps its catalogue, as a PosAssignment names it: a file path, or a server (a
/// SQL Server instance, or a MySQL connection string without its database) and a database.
/// </summary>
public sealed record PosOrigin(PosDatabaseKind Kind, string Location, string? Database = null)
{
    public bool IsFile => Kind is PosDatabaseKind.SqliteFile or PosDatabaseKind.Access;

    /// <summary>The source for this origin; a file origin may be read from a copy at <paramref name="file"/>.</summary>
    public DatabaseSource Source(string? file = null) => Kind switch
    {
        PosDatabaseKind.SqliteFile => DatabaseSource.SqliteFile(file ?? Location),
        PosDatabaseKind.Access => DatabaseSource.AccessFile(file ?? Location, null),
        PosDatabaseKind.SqlServer => new DatabaseSource(Kind,
            $"Server={Location};Database={Database};Integrated Security=True;TrustServerCertificate=True;ApplicationIntent=ReadOnly"),
        _ => new DatabaseSource(Kind, $"{Location.TrimEnd(';')};Database={Database}")
    };

    public string Describe() => Kind switch
    {
        PosDatabaseKind.SqliteFile => $"base SQLite « {Path.GetFileName(Location)} » ({Location})",
        PosDatabaseKind.Access => $"base Access « {Path.GetFileName(Location)} » ({Location})",
        PosDatabaseKind.SqlServer => $"base SQL Server « {Database} » sur {Location}",
        _ => $"base MySQL « {Database} »"
    };
}
