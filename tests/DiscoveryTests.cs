/*
 * Tests how the engine finds and sets up a catalogue source: automatic search of folders, an
 * assignment sent by the service, and export files dropped in an import folder. Till creates a
 * SQLite till under roots/Caisse/Data, either with the FillTill catalogue or with only a tickets
 * table, and FolderOnlyProbe is given that roots folder. Results are checked on the engine's
 * adapter, the pos_origin_how setting and the service's state.
 */
using Microsoft.Data.Sqlite;
using Nexus.Connector.Adapters.Discovery;
using Xunit;

namespace Nexus.Connector.Tests;

[Collection("service")]
public sealed class DiscoveryTests
{
    private readonly NexusService _service;

    public DiscoveryTests(NexusService service) => _service = service;

    /// <summary>
    /// Returns the full path of caisse.db; CreateDirectory makes every missing folder on the way.
    /// </summary>
    private static string Till(string folder, bool withCatalogue = true)
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "roots", "Caisse", "Data")).FullName, "caisse.db");
        using var connection = new SqliteConnection($"Data Source={file}");
        connection.Open();
        if (withCatalogue) CatalogTests.FillTill(connection);
        else new SqliteCommand("CREATE TABLE tickets (numero INTEGER, montant REAL)", connection).ExecuteNonQuery();
        return file;
    }

    [Fact]
    public void The_automatic_search_configures_a_found_till_and_sends_its_catalogue()
    {
        using var shop = new Shop(_service);
        var file = Till(shop.Folder);
        // Replacing the probe limits the search to the roots folder made by Till.
        shop.Engine.Probe = new FolderOnlyProbe(Path.Combine(shop.Folder, "roots"));

        var report = shop.Engine.RunAutoDiscoveryAsync().Result;
        Assert.True(report.AutoConfigured);
        Assert.Contains("caisse.db", report.Summary);
        // The chosen origin is the very file Till created, and pos_origin_how records that it came
        // from the automatic search.
        Assert.Equal(file, Assert.IsType<OriginAdapter>(shop.Engine.Adapter).Origin.Location);
        Assert.Equal("auto", shop.Store.GetSetting("pos_origin_how"));
        // All three FillTill articles reached the service.
        Assert.Equal(3, _service.State.GetProperty("catalog").GetProperty("products").GetArrayLength());
    }

    [Fact]
    public void With_no_catalogue_found_the_search_reports_what_it_saw()
    {
        using var shop = new Shop(_service);
        Till(shop.Folder, withCatalogue: false);
        shop.Engine.Probe = new FolderOnlyProbe(Path.Combine(shop.Folder, "roots"));

        var report = shop.Engine.RunAutoDiscoveryAsync().Result;
        Assert.False(report.AutoConfigured);
        // The newest discovery report's first candidate is the file holding only tickets, and its
        // first table is listed by name.
        var candidate = _service.State.GetProperty("discovery").EnumerateArray().Last().GetProperty("candidates")[0];
        Assert.Equal("tickets", candidate.GetProperty("tables")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void An_assignment_from_the_service_is_applied_at_the_next_heartbeat()
    {
        using var shop = new Shop(_service);
        var file = Till(shop.Folder);
        // The assignment names the file and the same columns the mapper suggests for FillTill; it
        // takes effect at the next heartbeat, run by shop.Cycle.
        _service.Admin("assignment", new
        {
            kind = "SqliteFile", location = file, database = "", product_table = "articles", id_column = "code",
            name_column = "designation", price_column = "prix_vente", category_column = "id_famille",
            category_table = "familles", category_table_id_column = "id", category_table_name_column = "libelle"
        });
        shop.Cycle();

        Assert.IsType<OriginAdapter>(shop.Engine.Adapter);
        Assert.Equal("assignment", shop.Store.GetSetting("pos_origin_how"));
        var catalog = _service.State.GetProperty("catalog");
        // Family names arrive in the order of the familles rows.
        Assert.Equal(new[] { "Pizzas", "Desserts" }, catalog.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal(3, catalog.GetProperty("products").GetArrayLength());
    }

    [Fact]
    public void Exports_dropped_in_the_import_folder_are_sent_in_turn_and_a_foreign_file_is_reported()
    {
        using var shop = new Shop(_service);
        // Setting ImportFolder points the engine at this folder for the cycles below.
        var folder = shop.Engine.ImportFolder = Directory.CreateDirectory(Path.Combine(shop.Folder, "Nexus-Import")).FullName;
        var at = DateTime.UtcNow;
        // Each drop writes text or copies a file, stamps it one minute later than the previous
        // drop, then runs a cycle, so every file is newer than the last and is handled in its own
        // cycle.
        void Drop(string name, string? text = null, string? copy = null)
        {
            var path = Path.Combine(folder, name);
            if (copy is null) File.WriteAllText(path, text);
            else File.Copy(copy, path);
            // at is captured and advanced by each call, so write times rise strictly: start + 1, +
            // 2, + 3 minutes.
            File.SetLastWriteTimeUtc(path, at = at.AddMinutes(1));
            shop.Cycle();
        }
        string Names() => string.Join(",", _service.State.GetProperty("catalog").GetProperty("products").EnumerateArray().Select(p => p.GetProperty("name").GetString()));

        // Comma-separated with price 150; the catalogue becomes just Café.
        Drop("export.csv", "Code,Nom,Prix\nC1,Café,150\n");
        Assert.Equal("Café", Names());
        // An Excel export replaces the whole catalogue with the products of the test data file.
        Drop("export.xlsx", copy: Path.Combine(AppContext.BaseDirectory, "data", "articles.xlsx"));
        Assert.Equal("Burger maison,Frites", Names());
        // A CSV with unrecognised headers leaves the catalogue as it was and is reported to the
        // service as import_unrecognized.
        Drop("notes.csv", "date,remarque\n01/12,fermé\n");
        Assert.Equal("Burger maison,Frites", Names());
        Assert.Equal("import_unrecognized", _service.State.GetProperty("errors").EnumerateArray().Last().GetProperty("code").GetString());
    }
}
