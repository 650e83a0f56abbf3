/*
 * Persists which catalog source is active in a LocalStore and rebuilds the matching IPosAdapter
 * from those settings. Each Save method writes the "pos_source" key and then its own keys. Load
 * dispatches on that key to a private loader. A loader returns null when one of its required keys
 * is missing, and Load then falls back to a StandaloneAdapter. It does the same for unknown
 * sources and for unreadable values.
 */
using System.IO;
using System.Text.Json;
using Nexus.Connector.Adapters.Database;
using Nexus.Connector.Adapters.Discovery;
using Nexus.Connector.Storage;

namespace Nexus.Connector.Adapters;

/// <summary>Enregistre/charge la source du catalogue (clés de paramètres locales).</summary>
public static class PosSourceSettings
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) apply both when saving and when
    /// loading, so stored mappings and origins round-trip through the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void SaveDatabase(LocalStore store, DatabaseSource source, CatalogMapping mapping)
    {
        // La connexion peut embarquer un mot de passe : stockée comme secret.
        store.SetSetting("pos_source", "database");
        store.SetSetting("pos_db_kind", source.Kind.ToString());
        store.SetSecret("pos_db_connection", source.ConnectionString);
        store.SetSetting("pos_mapping", JsonSerializer.Serialize(mapping, Json));
        store.SetSetting("pos_last_catalog_hash", null); // force un nouvel envoi
    }

    /// <summary>
    /// Switching to an origin source clears both the last catalog hash and the last sync time. The
    /// "how" text is stored exactly as given.
    /// </summary>
    public static void SaveOrigin(LocalStore store, PosOrigin origin, CatalogMapping mapping, string how)
    {
        store.SetSetting("pos_source", "origin");
        store.SetSetting("pos_origin", JsonSerializer.Serialize(origin, Json));
        store.SetSetting("pos_mapping", JsonSerializer.Serialize(mapping, Json));
        store.SetSetting("pos_origin_how", how);
        store.SetSetting("pos_last_catalog_hash", null);
        store.SetSetting("pos_last_sync_at", null);
    }

    /// <summary>Dossier de la copie locale de la source d'origine.</summary>
    public static string ShadowDirectory(LocalStore store) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(store.FilePath)) ?? ".", "shadow");

    public static void SaveCsv(LocalStore store, string path)
    {
        store.SetSetting("pos_source", "csv");
        store.SetSetting("pos_csv_path", path);
        store.SetSetting("pos_last_catalog_hash", null);
    }

    /// <summary>
    /// Only the source key changes, so keys left by an earlier database, origin or CSV source stay
    /// in the store, though Load ignores them in this mode.
    /// </summary>
    public static void SaveStandalone(LocalStore store) => store.SetSetting("pos_source", "standalone");

    public static IPosAdapter Load(LocalStore store)
    {
        try
        {
            // A missing "pos_source" or any value not listed below, including "standalone", goes
            // to the default branch.
            return store.GetSetting("pos_source") switch
            {
                "database" => LoadDatabase(store) ?? new StandaloneAdapter(),
                "csv" => LoadCsv(store) ?? new StandaloneAdapter(),
                "origin" => LoadOrigin(store) ?? new StandaloneAdapter(),
                _ => new StandaloneAdapter()
            };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException)
        {
            // Réglage corrompu : on retombe sur un mode sûr, sans planter le service.
            store.Log("error", "Configuration du catalogue illisible : retour au mode autonome. " + ex.Message);
            // Only JSON, argument and format errors are caught here, so any other exception from
            // the store or the loaders reaches the caller.
            return new StandaloneAdapter();
        }
    }

    private static IPosAdapter? LoadDatabase(LocalStore store)
    {
        var conn = store.GetSecret("pos_db_connection");
        var mapJson = store.GetSetting("pos_mapping");
        // The connection string is read back as a secret, matching SaveDatabase. Without it or the
        // mapping, the source counts as unconfigured.
        if (conn is null || mapJson is null) return null;
        // Enum.Parse throws an ArgumentException when the stored kind is null or not a
        // PosDatabaseKind name, and Load turns that into standalone mode.
        var kind = Enum.Parse<PosDatabaseKind>(store.GetSetting("pos_db_kind")!);
        var mapping = JsonSerializer.Deserialize<CatalogMapping>(mapJson, Json);
        return new DatabaseAdapter(new DatabaseSource(kind, conn), mapping);
    }

    private static IPosAdapter? LoadOrigin(LocalStore store)
    {
        var originJson = store.GetSetting("pos_origin");
        var mapJson = store.GetSetting("pos_mapping");
        if (originJson is null || mapJson is null) return null;
        var origin = JsonSerializer.Deserialize<PosOrigin>(originJson, Json);
        var mapping = JsonSerializer.Deserialize<CatalogMapping>(mapJson, Json);
        // The shadow directory is recomputed from the store's file path on every load, as a
        // "shadow" folder beside that file.
        return new OriginAdapter(origin, mapping, ShadowDirectory(store));
    }

    /// <summary>
    /// The CSV source needs only its path, and the file's existence is not checked here.
    /// </summary>
    private static IPosAdapter? LoadCsv(LocalStore store)
    {
        var path = store.GetSetting("pos_csv_path");
        return path is null ? null : new CsvExportAdapter(path);
    }
}
