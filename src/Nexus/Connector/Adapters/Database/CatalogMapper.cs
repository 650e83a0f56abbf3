/*
 * Guesses a catalogue mapping from sampled tables: column names are normalized and scored against
 * word lists, roles are filled one at a time from a shared set of taken names, and content tests
 * on the sampled values can veto a pick. A table yielding both a name and a price becomes a
 * candidate with a confidence score; Suggest keeps the highest confidence, then the most rows
 * read.
 */
using System.Globalization;
using System.Text;

namespace Nexus.Connector.Adapters.Database;

/// <summary>
/// Finds the product table of a till and its columns by their names, in a till's French and
/// English words, and by their contents.
/// </summary>
public static class CatalogMapper
{
    /// <summary>
    /// All words are lowercase and unaccented because they are compared with Normalize output, e.g.
    /// "Catégorie" becomes "categorie".
    /// </summary>
    private static readonly string[] ProductTables = { "produit", "article", "product", "item", "plu", "menu", "carte", "stock" };
    private static readonly string[] CategoryWords = { "famille", "categorie", "category", "categ", "rayon", "groupe", "group", "family", "departement", "department", "section" };
    private static readonly string[] IdWords = { "id", "code", "ref", "reference", "codearticle", "codeproduit", "sku", "plu", "num", "numero" };
    private static readonly string[] NameWords = { "designation", "libelle", "nom", "name", "description", "label", "intitule", "article", "produit", "title" };
    private static readonly string[] PriceWords = { "prix", "prixvente", "pv", "pvttc", "prixttc", "price", "saleprice", "tarif", "montant", "pu", "prixunitaire", "unitprice", "ttc" };
    private static readonly string[] BarcodeWords = { "codebarre", "codebarres", "barcode", "ean", "ean13", "gencod", "cb" };
    private static readonly string[] ActiveWords = { "actif", "active", "enabled", "visible", "disponible", "available", "envente" };
    private static readonly string[] BooleanValues = { "0", "1", "true", "false", "oui", "non", "o", "n", "y", "yes", "no", "-1" };

    /// <summary>The most likely product table's mapping, or null when no table has a name and a price column.</summary>
    public static CatalogMapping? Suggest(IReadOnlyList<TableInfo> tables) =>
        tables.Select(t => Map(t, tables)).OfType<CatalogMapping>()
            .OrderByDescending(m => m.Confidence).ThenByDescending(m => tables.First(t => t.Name == m.ProductTable).RowsRead)
            .FirstOrDefault();

    private static CatalogMapping? Map(TableInfo table, IReadOnlyList<TableInfo> tables)
    {
        var taken = new HashSet<string>();
        // The order of picks matters: barcode goes first so that a "CodeBarre" column, which
        // scores 3 as a barcode but 2 as an id through the prefix "code", is taken before ids are
        // sought.
        var barcode = Pick(table, BarcodeWords, taken);
        var price = Pick(table, PriceWords, taken, c => Share(c, IsNumber) >= 0.8);
        var category = Pick(table, CategoryWords, taken);
        var active = Pick(table, ActiveWords, taken, c => Share(c, v => BooleanValues.Contains(v.ToLowerInvariant())) >= 0.9);
        var id = Pick(table, IdWords, taken, IsUnique);
        var name = Pick(table, NameWords, taken, c => Share(c, v => !IsNumber(v)) >= 0.8);
        if (price is null || name is null) return null;
        // Without a named unique id, the first unique column not yet taken serves, and failing
        // that the name column itself, which then forgoes the confidence bonus for an id.
        id ??= table.Columns.FirstOrDefault(c => !taken.Contains(c.Name) && IsUnique(c))?.Name ?? name;

        // A family table is linked only when the products have a category column, the other
        // table's name scores as a category word, and at least one sampled category value equals
        // one of its sampled id values.
        var link = tables.Where(t => category is not null && t != table && Score(t.Name, CategoryWords) > 0)
            .Select(t => (Table: t, Id: Pick(t, IdWords, new()), Name: Pick(t, NameWords, new(), c => Share(c, v => !IsNumber(v)) >= 0.8)))
            .FirstOrDefault(l => l.Id is not null && l.Name is not null
                && Column(table, category!).Values.Intersect(Column(l.Table, l.Id).Values).Any());

        // 40 as a base, 20 for a product-like table name, 10 when rows were read and 10 for each
        // of a distinct id, a category and a barcode: "Articles" with rows, an id and a category
        // scores 40+20+10+20=90.
        var confidence = 40 + (Score(table.Name, ProductTables) > 0 ? 20 : 0) + (table.RowsRead > 0 ? 10 : 0)
            + new[] { id != name, category is not null, barcode is not null }.Count(found => found) * 10;
        return new CatalogMapping
        {
            ProductTable = table.Name, IdColumn = id, NameColumn = name, PriceColumn = price,
            CategoryColumn = category, CategoryTable = link.Table?.Name, CategoryTableIdColumn = link.Id,
            CategoryTableNameColumn = link.Name, BarcodeColumn = barcode, ActiveColumn = active,
            PriceToCentsFactor = 100, Confidence = Math.Min(100, confidence)
        };

        static ColumnInfo Column(TableInfo table, string name) => table.Columns.First(c => c.Name == name);
    }

    /// <summary>The best-named column among those not taken yet whose contents fit; it is then taken.</summary>
    private static string? Pick(TableInfo table, string[] words, HashSet<string> taken, Func<ColumnInfo, bool>? fits = null)
    {
        // Columns with no sampled values skip the content test; ties keep column order, and with
        // no match the default tuple gives a null column.
        var best = table.Columns.Where(c => !taken.Contains(c.Name))
            .Select(c => (Column: c, Score: Score(c.Name, words)))
            .Where(x => x.Score > 0 && (fits is null || x.Column.Values.Count == 0 || fits(x.Column)))
            .OrderByDescending(x => x.Score).FirstOrDefault().Column;
        if (best is not null) taken.Add(best.Name);
        return best?.Name;
    }

    /// <summary>3 for the word itself, 2 when the name starts or ends with it, 1 when it holds a longer word.</summary>
    private static int Score(string name, string[] words)
    {
        var n = Normalize(name);
        // Short words such as "pu" or "cb" match only whole, at the start or at the end:
        // "NomProduit" scores 2 for "nom", "Rayons" scores 3 for "rayon".
        return words.Max(w => n == w || n == w + "s" ? 3 : n.StartsWith(w) || n.EndsWith(w) ? 2 : w.Length >= 4 && n.Contains(w) ? 1 : 0);
    }

    /// <summary>
    /// Decomposition splits accents into separate marks, which the letter-or-digit filter drops
    /// along with spaces and underscores: "Libellé_Article" becomes "libellearticle".
    /// </summary>
    internal static string Normalize(string text) =>
        new(text.Normalize(NormalizationForm.FormD).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static double Share(ColumnInfo column, Func<string, bool> test) =>
        column.Values.Count == 0 ? 0 : column.Values.Count(test) / (double)column.Values.Count;

    /// <summary>
    /// Only sampled non-null values count, so a column with none counts as unique.
    /// </summary>
    private static bool IsUnique(ColumnInfo column) => column.Values.Distinct().Count() == column.Values.Count;

    internal static bool IsNumber(string value) =>
        decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out _);
}
