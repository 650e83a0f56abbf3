/*
 * Tests the catalogue path from a till's own database or export to the Nexus service: schema
 * inspection and mapping suggestion, preview, reading through DatabaseAdapter and
 * CsvExportAdapter, and the engine's sync with change detection. FillTill builds the same small
 * till base for SQLite and MySQL, and DiscoveryTests reuse it. Prices in the base are in currency
 * units and come back in cents, so 800 becomes 80000 and 950.5 becomes 95050. Results sent by the
 * engine are read back from the service's state.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Nexus.Connector.Adapters;
using Nexus.Connector.Adapters.Database;
using Xunit;

namespace Nexus.Connector.Tests;

[Collection("service")]
public sealed class CatalogTests
{
    private readonly NexusService _service;

    public CatalogTests(NexusService service) => _service = service;

    /// <summary>A till's base: articles with a family key, the families, and a table of sales that is no catalogue.</summary>
    internal static void FillTill(DbConnection connection)
    {
        // The tickets table has numbers and amounts but no name, so the mapper must not take it
        // for the catalogue; D01 has actif 0 and P02 a NULL barcode, covering inactive and missing
        // values.
        foreach (var sql in new[]
        {
            "CREATE TABLE familles (id INTEGER PRIMARY KEY, libelle VARCHAR(40))",
            "CREATE TABLE articles (code VARCHAR(10), designation VARCHAR(40), prix_vente DECIMAL(10,2), id_famille INTEGER, code_barre VARCHAR(13), actif INTEGER)",
            "CREATE TABLE tickets (numero INTEGER, montant DECIMAL(10,2))",
            "INSERT INTO familles VALUES (1, 'Pizzas'), (2, 'Desserts')",
            "INSERT INTO articles VALUES ('P01', 'Pizza Reine', 800, 1, '6130000000011', 1), ('P02', 'Calzone', 950.5, 1, NULL, 1), ('D01', 'Tiramisu', 450, 2, NULL, 0)",
            "INSERT INTO tickets VALUES (1, 1600), (2, 450)"
        })
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    [Fact]
    public void A_sqlite_till_is_analysed_sent_once_and_resent_when_a_price_changes()
    {
        using var shop = new Shop(_service);
        var file = Path.Combine(shop.Folder, "caisse.db");
        // The connection closes at the end of this block, before the inspector reads the file.
        using (var connection = new SqliteConnection($"Data Source={file}")) { connection.Open(); FillTill(connection); }
        var source = DatabaseSource.SqliteFile(file);

        // Suggest may return null, hence the !; here every column of articles and the familles
        // lookup are found, which the test expects to score the full confidence of 100.
        var mapping = CatalogMapper.Suggest(SchemaInspector.Inspect(source, 400))!;
        Assert.Equal(("articles", "code", "designation", "prix_vente", "id_famille", "code_barre", "actif"),
            (mapping.ProductTable, mapping.IdColumn, mapping.NameColumn, mapping.PriceColumn, mapping.CategoryColumn, mapping.BarcodeColumn, mapping.ActiveColumn));
        Assert.Equal(("familles", "id", "libelle"), (mapping.CategoryTable, mapping.CategoryTableIdColumn, mapping.CategoryTableNameColumn));
        Assert.Equal(100, mapping.Confidence);
        var preview = new DatabaseAdapter(source, mapping).Preview(25);
        // Rows keep insertion order: index 1 is Calzone, 950.5 → 95050 cents, family 1 resolved to
        // Pizzas through familles, actif 1 → true; index 2 is Tiramisu with actif 0.
        Assert.Equal(("Calzone", "Pizzas", 95050L, true), (preview[1].Name, preview[1].CategoryName, preview[1].PriceCents, preview[1].Active));
        Assert.False(preview[2].Active);

        // Saving and reloading the source makes the engine work from what the store kept, not from
        // the in-memory mapping.
        PosSourceSettings.SaveDatabase(shop.Store, source, mapping);
        shop.Engine.Adapter = PosSourceSettings.Load(shop.Store);
        var sent = shop.Engine.SyncCatalogFromPosAsync().Result;
        // The first sync sends all 3 products, the inactive Tiramisu included, and both families.
        Assert.Equal((false, 3, 2), (sent.Unchanged, sent.Products, sent.Categories));
        Assert.Equal(80000, Product("P01").GetProperty("priceCents").GetInt64());
        // A second sync with nothing changed in the base reports Unchanged.
        Assert.True(shop.Engine.SyncCatalogFromPosAsync().Result.Unchanged);

        using (var connection = new SqliteConnection($"Data Source={file}"))
        {
            connection.Open();
            new SqliteCommand("UPDATE articles SET prix_vente = 850 WHERE code = 'P01'", connection).ExecuteNonQuery();
        }
        // Backdating the last sync by 16 minutes makes the cycle's catalogue sync due; the new
        // price 850 must reach the service as 85000.
        shop.Store.SetSetting("pos_last_sync_at", DateTimeOffset.UtcNow.AddMinutes(-16).ToString("o"));
        shop.Cycle();
        Assert.Equal(85000, Product("P01").GetProperty("priceCents").GetInt64());
    }

    [Fact]
    public void A_mysql_till_is_read_through_the_same_mapping()
    {
        // A fresh database name per run, caisse_ plus 8 hex digits, keeps runs apart on the MySQL
        // server at 127.0.0.1.
        var database = "caisse_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var connection = new MySqlConnection("Server=127.0.0.1;User ID=nexus;Password=nexus"))
        {
            connection.Open();
            new MySqlCommand($"CREATE DATABASE {database}", connection).ExecuteNonQuery();
            connection.ChangeDatabase(database);
            FillTill(connection);
        }
        var source = new DatabaseSource(PosDatabaseKind.MySql, $"Server=127.0.0.1;User ID=nexus;Password=nexus;Database={database}");

        var adapter = new DatabaseAdapter(source, CatalogMapper.Suggest(SchemaInspector.Inspect(source, 400))!);
        var products = adapter.GetProductsAsync(CancellationToken.None).Result;
        // GetProductsAsync returns all three rows, the inactive one too, in insertion order.
        Assert.Equal(new[] { 80000L, 95050L, 45000L }, products.Select(p => p.PriceCents));
        Assert.Equal(new[] { "Pizzas", "Desserts" }, adapter.GetCategoriesAsync(CancellationToken.None).Result.Select(c => c.Name));
    }

    [Fact]
    public void A_csv_export_is_read_by_its_header_and_a_foreign_file_fails_with_its_reason()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexus-test-" + Guid.NewGuid().ToString("N"))).FullName;
        var csv = Path.Combine(folder, "articles.csv");
        // Semicolon-separated with French headers: the quoted name doubles its quotes and holds a
        // semicolon, and 800,50 uses a decimal comma, read as 80050 cents.
        File.WriteAllText(csv, "Code;Désignation;Famille;Prix TTC\r\nP01;\"Pizza \"\"Reine\"\"; grande\";Pizzas;800,50\r\nD01;Tiramisu;Desserts;450\r\n");
        var products = new CsvExportAdapter(csv).GetProductsAsync(CancellationToken.None).Result;
        Assert.Equal(("P01", "Pizza \"Reine\"; grande", "Pizzas", 80050L), (products[0].ExternalId, products[0].Name, products[0].CategoryExternalId, products[0].PriceCents));

        var other = Path.Combine(folder, "notes.csv");
        File.WriteAllText(other, "date,remarque\r\n01/12,fermé\r\n");
        // Blocking on .Result wraps the adapter's exception in AggregateException; its inner
        // message must say the header is not recognised.
        var error = Assert.Throws<AggregateException>(() => new CsvExportAdapter(other).GetProductsAsync(CancellationToken.None).Result).InnerException!;
        Assert.Contains("non reconnu", error.Message);
        // The same text file handed to SQLite fails inside SchemaInspector with SQLite's
        // not-a-database message.
        Assert.Contains("not a database", Assert.ThrowsAny<Exception>(() => SchemaInspector.Inspect(DatabaseSource.SqliteFile(other), 400)).Message);
    }

    /// <summary>
    /// Finds one product of the service's catalogue by externalId; Single fails the test on zero or
    /// several matches.
    /// </summary>
    private JsonElement Product(string id) =>
        _service.State.GetProperty("catalog").GetProperty("products").EnumerateArray().Single(p => p.GetProperty("externalId").GetString() == id);
}
