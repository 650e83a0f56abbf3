using System.Data;
using System.Globalization;

namespace Nexus.Connector.Adapters.Database;

/// <summary>A column with the values of the rows read, as invariant text, nulls left out.</summary>
public sealed record ColumnInfo(string Name, IReadOnlyList<string> Values);

public sealed record TableInfo(string Name, IReadOnlyList<ColumnInfo> Columns, int RowsRead);

public static class SchemaInspector
{
    /// <summary>Every table with its columns and the values of its first <paramref name="sampleRows"/> rows.</summary>
    public static IReadOnlyList<TableInfo> Inspect(DatabaseSource source, int sampleRows)
    {
        using var connection = source.Open();
        return source.TableNames(connection).Select(name =>
        {
            using var reader = source.ReadTable(connection, name);
            return Read(name, reader, sampleRows);
        }).ToList();
    }

    internal static TableInfo Read(string name, IDataReader reader, int maxRows)
    {
        var values = Enumerable.Range(0, reader.FieldCount).Select(_ => new List<string>()).ToList();
        var rows = 0;
        while (rows < maxRows && reader.Read())
        {
            rows++;
            for (var i = 0; i < values.Count; i++)
                if (Text(reader.GetValue(i)) is { } text) values[i].Add(text);
        }
        return new TableInfo(name, values.Select((v, i) => new ColumnInfo(reader.GetName(i), v)).ToList(), rows);
    }

    internal static string? Text(object? value) =>
        value is null or DBNull or byte[] ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
}
