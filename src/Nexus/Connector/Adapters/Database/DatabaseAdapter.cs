/*
 * Reads products and families through a DatabaseSource as a CatalogMapping describes them, opening
 * a new connection on every call and selecting only the mapped columns. Read does the work for the
 * interface methods and Preview; ReadProducts and CategoriesOf are static so CsvExportAdapter can
 * apply the same row rules to a file's table.
 */
using System.Data;
using System.Globalization;
using Nexus.Connector.Api;

namespace Nexus.Connector.Adapters.Database;

/// <summary>
/// Category holds the family's name when the family table resolves the product's category id,
/// otherwise the raw category value.
/// </summary>
public sealed record PreviewRow(string ExternalId, string Name, string? CategoryName, long PriceCents, bool Active);

/// <summary>
/// Reads the catalogue from a till's database with plain single-table SELECTs; the family table,
/// when there is one, is read on its own and joined in memory. Writes nothing.
/// </summary>
public sealed class DatabaseAdapter : IPosAdapter
{
    /// <summary>
    /// Compared after lowercasing; any other value, empty text included, and a missing active
    /// column leave a product available.
    /// </summary>
    private static readonly string[] InactiveValues = { "0", "false", "non", "n", "no", "inactif" };
    private readonly DatabaseSource _source;
    private readonly CatalogMapping _mapping;

    public DatabaseAdapter(DatabaseSource source, CatalogMapping mapping)
    {
        _source = source;
        _mapping = mapping;
    }

    /// <summary>
    /// E.g. "sqlserver" or "sqlitefile".
    /// </summary>
    public string Code => _source.Kind.ToString().ToLowerInvariant();
    public PosCapability Capabilities => PosCapability.ReadCatalog;

    public Task<PosDetectionResult> DetectSoftwareAsync(CancellationToken ct) =>
        Task.FromResult(new PosDetectionResult(true, _source.Kind.ToString(), null, $"Catalogue lu dans la table {_mapping.ProductTable}."));

    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct) => Task.Run(() =>
    {
        try { using var connection = _source.Open(); return new ConnectionTestResult(true, "Base de la caisse accessible."); }
        catch (Exception ex) { return new ConnectionTestResult(false, ex.Message); }
    });

    /// <summary>
    /// Each call runs a full Read, so products and families are queried again rather than shared
    /// between calls.
    /// </summary>
    public Task<IReadOnlyList<PosCategory>> GetCategoriesAsync(CancellationToken ct) =>
        Task.Run<IReadOnlyList<PosCategory>>(() => Read(int.MaxValue).Categories);

    public Task<IReadOnlyList<PosProduct>> GetProductsAsync(CancellationToken ct) =>
        Task.Run<IReadOnlyList<PosProduct>>(() => Read(int.MaxValue).Products);

    public Task<SubmitOrderResult> SubmitOrderAsync(NexusOrder order, CancellationToken ct) => Task.FromResult(SubmitOrderResult.NotSupported);

    public IReadOnlyList<PreviewRow> Preview(int count)
    {
        var (products, categories) = Read(count);
        var names = categories.ToDictionary(c => c.ExternalId, c => c.Name);
        return products.Select(p => new PreviewRow(p.ExternalId, p.Name,
            p.CategoryExternalId is { } id && names.TryGetValue(id, out var name) ? name : p.CategoryExternalId,
            p.PriceCents, p.IsAvailable)).ToList();
    }

    private (List<PosProduct> Products, List<PosCategory> Categories) Read(int maxRows)
    {
        using var connection = _source.Open();
        List<PosProduct> products;
        // The first reader is disposed before the family query runs on the same connection, as
        // some drivers allow only one open reader per connection.
        using (var reader = _source.ReadTable(connection, _mapping.ProductTable,
                   _mapping.IdColumn, _mapping.NameColumn, _mapping.PriceColumn, _mapping.CategoryColumn, _mapping.ActiveColumn))
            products = ReadProducts(reader, _mapping, maxRows);
        // Families come from their own table only when all three of its names are mapped;
        // otherwise they are the distinct category values of the products read.
        if (_mapping is not { CategoryTable: { } table, CategoryTableIdColumn: { } idColumn, CategoryTableNameColumn: { } nameColumn })
            return (products, CategoriesOf(products));
        var categories = new List<PosCategory>();
        using (var reader = _source.ReadTable(connection, table, idColumn, nameColumn))
            while (reader.Read())
                if (SchemaInspector.Text(reader[idColumn]) is { Length: > 0 } id)
                    categories.Add(new PosCategory(id, SchemaInspector.Text(reader[nameColumn]) ?? id));
        return (products, categories);
    }

    /// <summary>Rows of a product table, read by column name, as products; rows with no name are left out.</summary>
    internal static List<PosProduct> ReadProducts(IDataReader reader, CatalogMapping mapping, int maxRows = int.MaxValue)
    {
        var products = new List<PosProduct>();
        // Rows without a name are skipped and do not count toward maxRows; the id falls back to
        // the name and an empty category becomes null.
        while (products.Count < maxRows && reader.Read())
        {
            var name = SchemaInspector.Text(reader[mapping.NameColumn]);
            if (string.IsNullOrEmpty(name)) continue;
            var active = mapping.ActiveColumn is null ? null : SchemaInspector.Text(reader[mapping.ActiveColumn])?.ToLowerInvariant();
            products.Add(new PosProduct(
                SchemaInspector.Text(reader[mapping.IdColumn]) ?? name,
                name,
                mapping.CategoryColumn is null ? null : SchemaInspector.Text(reader[mapping.CategoryColumn]) is { Length: > 0 } category ? category : null,
                Cents(reader[mapping.PriceColumn], mapping.PriceToCentsFactor),
                active is null || !InactiveValues.Contains(active),
                Array.Empty<PosVariant>()));
        }
        return products;
    }

    /// <summary>Families named by the products' category column itself.</summary>
    internal static List<PosCategory> CategoriesOf(IEnumerable<PosProduct> products) =>
        products.Select(p => p.CategoryExternalId).OfType<string>().Distinct().Select(c => new PosCategory(c, c)).ToList();

    /// <summary>A price times the factor, in whole cents; a decimal comma is read like a point.</summary>
    private static long Cents(object value, int factor)
    {
        // Spaces are removed and a comma read as a point, so "1 250,50" gives 1250.50; text that
        // still fails to parse, and DBNull, give 0.
        var price = value is string text
            ? decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m
            : value is DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        // With factor 100, 12.345 becomes 1234.5 and rounds away from zero to 1235 cents.
        return (long)Math.Round(price * factor, MidpointRounding.AwayFromZero);
    }
}
