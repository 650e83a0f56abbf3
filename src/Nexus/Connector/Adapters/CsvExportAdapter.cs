/*
 * Turns the export file into an in-memory DataTable whose first row names the columns, then treats
 * it like a database table: SchemaInspector samples every row, CatalogMapper guesses which columns
 * hold the name, price and the rest, and DatabaseAdapter.ReadProducts reads the products with that
 * guess. The file is read and the mapping guessed again on each call, so only the path is kept
 * between calls; categories are derived from the products read.
 */
using System.Data;
using System.Text;
using ExcelDataReader;
using Nexus.Connector.Adapters.Database;
using Nexus.Connector.Api;

namespace Nexus.Connector.Adapters;

/// <summary>
/// The till's export of its articles: CSV (comma, semicolon or tab, decimal comma or point) or
/// Excel (.xlsx). The header row's names say which column is which, as for a database table.
/// </summary>
public sealed class CsvExportAdapter : IPosAdapter
{
    private readonly string _path;

    public CsvExportAdapter(string path) => _path = path;

    public string Code => "csv";
    public PosCapability Capabilities => PosCapability.ReadCatalog;

    public Task<PosDetectionResult> DetectSoftwareAsync(CancellationToken ct) =>
        Task.FromResult(new PosDetectionResult(File.Exists(_path), "Export", null, $"Export lu dans {_path}."));

    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct) =>
        Task.FromResult(File.Exists(_path) ? new ConnectionTestResult(true, "Fichier d'export présent.") : new ConnectionTestResult(false, $"Fichier introuvable : {_path}"));

    public async Task<IReadOnlyList<PosCategory>> GetCategoriesAsync(CancellationToken ct) =>
        DatabaseAdapter.CategoriesOf(await GetProductsAsync(ct));

    public Task<IReadOnlyList<PosProduct>> GetProductsAsync(CancellationToken ct) => Task.Run<IReadOnlyList<PosProduct>>(() =>
    {
        var table = Load();
        // Every row is sampled, so content tests such as the 80% numeric share for the price see
        // the whole file; an empty file yields a table with no columns, hence no mapping and this
        // exception.
        var mapping = CatalogMapper.Suggest(new[] { SchemaInspector.Read(table.TableName, table.CreateDataReader(), int.MaxValue) })
            ?? throw new InvalidDataException("fichier non reconnu : l'en-tête doit nommer au moins la désignation et le prix des articles.");
        // A second reader over the same table is needed because the inspection read the first one
        // to its end.
        return DatabaseAdapter.ReadProducts(table.CreateDataReader(), mapping);
    });

    public Task<SubmitOrderResult> SubmitOrderAsync(NexusOrder order, CancellationToken ct) => Task.FromResult(SubmitOrderResult.NotSupported);

    private DataTable Load()
    {
        var rows = Path.GetExtension(_path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? ReadExcel() : ReadCsv();
        var table = new DataTable(Path.GetFileNameWithoutExtension(_path));
        if (rows.Count == 0) return table;
        for (var i = 0; i < rows[0].Length; i++)
        {
            var name = Convert.ToString(rows[0][i])?.Trim();
            // Columns are typed object so Excel cells keep their numeric type and CSV cells stay
            // strings; a blank or repeated header becomes ColonneN, e.g. a second "Prix" at index
            // 5 becomes Colonne6.
            table.Columns.Add(string.IsNullOrEmpty(name) || table.Columns.Contains(name) ? $"Colonne{i + 1}" : name, typeof(object));
        }
        // Cells beyond the header's width are cut off.
        foreach (var row in rows.Skip(1)) table.Rows.Add(row.Take(table.Columns.Count).ToArray());
        return table;
    }

    private List<object[]> ReadExcel()
    {
        using var stream = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) ?? DBNull.Value).ToArray();
            // Empty rows before the first non-empty one are dropped, so that row becomes the
            // header; empty rows after it are kept.
            if (rows.Count > 0 || row.Any(v => v is not DBNull)) rows.Add(row);
        }
        return rows;
    }

    private List<object[]> ReadCsv()
    {
        var bytes = File.ReadAllBytes(_path);
        string text;
        // The decoder throws on invalid bytes, so a file that is not UTF-8 falls back to code page
        // 1252; a leading byte order mark is removed.
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(1252).GetString(bytes); }
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return new List<object[]>();
        // The separator is whichever of semicolon, comma or tab occurs most in the header line,
        // ties going to the earlier one: "Nom;Prix,TTC;Code" gives ';', and a header with none of
        // them also gives ';'.
        var separator = new[] { ';', ',', '\t' }.OrderByDescending(s => lines[0].Count(c => c == s)).First();
        return lines.Select(line => Split(line, separator)).ToList();
    }

    private static object[] Split(string line, char separator)
    {
        var fields = new List<object>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            // Inside quotes a doubled quote yields one quote and separators are kept; other quotes
            // only toggle quoting and are dropped, so "a;b";"x ""y""" gives the fields a;b and x
            // "y".
            if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') field.Append(line[++i]);
            else if (line[i] == '"') quoted = !quoted;
            else if (line[i] == separator && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(line[i]);
        }
        fields.Add(field.ToString());
        return fields.ToArray();
    }
}
