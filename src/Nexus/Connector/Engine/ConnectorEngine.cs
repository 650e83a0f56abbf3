/*
 * Keeps a paired PC linked to the Nexus service through a repeated RunCycleAsync call, which runs
 * what is due: heartbeats, polling for orders and print jobs, daily token rotation, periodic
 * catalogue resync and reading the import folder. LocalStore keeps settings, the token, the
 * journal and order states across restarts. The due timestamps, the online flag and the print
 * attempt counts stay in memory and start from nothing on each run. Network steps share one try
 * that sets the online flag, while GuardAsync wraps catalogue steps so their failures are logged
 * and reported without stopping the cycle.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nexus.Connector.Adapters;
using Nexus.Connector.Adapters.Database;
using Nexus.Connector.Adapters.Discovery;
using Nexus.Connector.Api;
using Nexus.Connector.Printing;
using Nexus.Connector.Storage;
using Nexus.Connector.Windows;

namespace Nexus.Connector.Engine;

public sealed record CatalogSyncReport(bool Unchanged, int Products, int Categories);

public sealed record DiscoveryReport(bool AutoConfigured, string Summary);

/// <summary>
/// Keeps a paired PC in touch with Nexus: heartbeat, orders and their tickets, the till's
/// catalogue. <see cref="RunCycleAsync"/> is called every few seconds and does what is due.
/// </summary>
public sealed class ConnectorEngine
{
    public const string Version = "1.4.1";
    /// <summary>
    /// A failing print job is reported as retrying until its tenth attempt.
    /// </summary>
    private const int MaxPrintAttempts = 10;
    /// <summary>
    /// Lowest mapping confidence, in percent, at which discovery sets the catalogue source by
    /// itself.
    /// </summary>
    private const int AutoConfigureConfidence = 60;
    /// <summary>
    /// The catalogue hash is taken over this serialisation, so changing these options makes the
    /// next sync resend once.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ConnectorConfig DefaultConfig = new(30, 10, "stable");
    private readonly NexusApiClient _api;
    private readonly LocalStore _store;
    private readonly WindowsPrinterService _printers;
    /// <summary>
    /// Failed print attempts per print job ulid, in memory only: a restart counts from zero again,
    /// and a job that prints is removed.
    /// </summary>
    private readonly Dictionary<string, int> _attempts = new();
    /// <summary>
    /// Null means not done since start, so the first cycle treats each of these as due.
    /// </summary>
    private DateTimeOffset? _lastHeartbeat, _lastPoll, _lastCatalogAttempt;
    private StoreStatus? _storeStatus;
    /// <summary>
    /// Starts false with _lastError null, which SetOnline uses to log the first connection and
    /// alert on the first failure.
    /// </summary>
    private bool _online;
    private string? _lastError;

    public ConnectorEngine(NexusApiClient api, LocalStore store, WindowsPrinterService printers, IPosAdapter adapter)
    {
        _api = api;
        _store = store;
        _printers = printers;
        Adapter = adapter;
    }

    /// <summary>What the shop must see, shown as a balloon.</summary>
    public event Action<string>? Alert;

    /// <summary>A local order changed state; Pending means it has just arrived.</summary>
    public event Action<NexusOrder, LocalOrderState>? OrderChanged;

    public ISystemProbe? Probe { get; set; }
    public string? ImportFolder { get; set; }
    public IPosAdapter Adapter { get; set; }
    public bool DiscoveryRunning { get; private set; }
    public bool IsActivated => _store.GetSecret("token") is not null;

    public string? DefaultPrinter
    {
        get => _store.GetSetting("default_printer");
        set => _store.SetSetting("default_printer", value);
    }

    /// <summary>80 or 58.</summary>
    public int PaperWidthMm
    {
        // Any stored value other than "58", or none, reads as 80; the setter stores 58 only for
        // 58, so 76 is saved as 80.
        get => _store.GetSetting("paper_width_mm") == "58" ? 58 : 80;
        set => _store.SetSetting("paper_width_mm", value == 58 ? "58" : "80");
    }

    public EngineStatus Status =>
        new(IsActivated, _store.GetSetting("store_name")!, _online, _lastHeartbeat, _storeStatus!, _store.QueueDepth(), _lastError!);

    private NexusApiClient Api
    {
        // The token is reread from the store on every use, so a rotated or newly activated token
        // applies to the next call.
        get { _api.Token = _store.GetSecret("token"); return _api; }
    }

    /// <summary>
    /// Falls back to the built-in defaults when no config is stored or it deserialises to null.
    /// </summary>
    private ConnectorConfig Config =>
        _store.GetSetting("config") is { } json ? JsonSerializer.Deserialize<ConnectorConfig>(json) ?? DefaultConfig : DefaultConfig;

    public async Task<ActivationResponse> ActivateAsync(string code)
    {
        // The installation id is created once and reused, so reactivating the same PC sends the
        // same id.
        var installation = _store.GetSetting("installation_uuid") ?? Guid.NewGuid().ToString();
        _store.SetSetting("installation_uuid", installation);
        // Clears any earlier token on the client before the activation call.
        _api.Token = null;
        var response = await _api.ActivateAsync(new ActivationRequest(code, installation, Environment.MachineName,
            Environment.OSVersion.VersionString, Version));
        // Storing the rotation time here starts the daily rotation clock from activation.
        _store.SetSecret("token", response.Token);
        _store.SetSetting("token_rotated_at", Now());
        _store.SetSetting("store_name", response.Installation.Store.Name);
        _store.SetSetting("config", JsonSerializer.Serialize(response.Config));
        _store.Log("info", $"PC associé au magasin « {response.Installation.Store.Name} ».");
        return response;
    }

    public async Task RunCycleAsync(CancellationToken ct)
    {
        // Nothing runs before activation, since the service calls below use the stored token.
        if (!IsActivated) return;
        var config = Config;
        try
        {
            // Polls when the poll interval has passed, or earlier when the heartbeat reports
            // pending orders or print jobs.
            var poll = Due(_lastPoll, config.PollIntervalSeconds);
            if (Due(_lastHeartbeat, config.HeartbeatIntervalSeconds))
            {
                var beat = await HeartbeatAsync(ct);
                poll |= beat.PendingOrders > 0 || beat.PendingPrintJobs > 0;
                if (beat.PosAssignment is { } assignment) await ApplyAssignmentAsync(assignment, ct);
            }
            if (poll) await PollAsync(ct);
            // Rotates when no valid rotation time is stored or when 86400 seconds, one day, have
            // passed since the last rotation.
            if (!DateTimeOffset.TryParse(_store.GetSetting("token_rotated_at"), out var rotated) || Due(rotated, 86400))
            {
                _store.SetSecret("token", (await Api.RotateTokenAsync(ct)).Token);
                _store.SetSetting("token_rotated_at", Now());
                _store.Log("info", "Jeton de connexion renouvelé.");
            }
            // Reached only when every step above succeeded.
            SetOnline(null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any failure above marks the connector offline with its message; when the token is
            // cancelled the exception propagates instead.
            SetOnline(ex.Message);
        }
        // These run after the try, so a network failure above does not skip them; each checks the
        // online flag itself and wraps its work in GuardAsync.
        await ResyncCatalogAsync(ct);
        await ReadImportFolderAsync(ct);
    }

    /// <summary>
    /// Without an explicit printer the default is used; when neither is set, PrintAsync fails with
    /// no_printer.
    /// </summary>
    public Task<PrintOutcome> PrintTestTicketAsync(string? printer) =>
        PrintAsync(printer ?? DefaultPrinter, EscPosTicketBuilder.Test(PaperWidthMm), "Ticket de test Nexus");

    public async Task SyncPrintersAsync()
    {
        var printers = _printers.ListPrinters();
        var ticketPrinter = DefaultPrinter;
        // Each Windows printer is sent with a connection type taken from its port, and it is
        // flagged as the ticket printer when it matches the default.
        await Api.SendPrintersAsync(printers.Select(p => new PrinterInventoryItem(p.Name, Connection(p.Port), PaperWidthMm,
            p.Name == ticketPrinter, false, p.Status)).ToList());
        _store.Log("info", $"Liste des imprimantes envoyée à Nexus ({printers.Count}).");
    }

    public async Task MarkReadyAsync(string ulid)
    {
        await Api.MarkReadyAsync(ulid);
        // The journal shows the order number when the order is among the 200 most recent local
        // orders, and the ulid otherwise.
        _store.Log("info", $"Commande {_store.Recent(200).FirstOrDefault(o => o.Ulid == ulid)?.Number ?? ulid} signalée prête.");
    }

    /// <summary>Sends the current adapter's catalogue unless it equals what was last sent.</summary>
    public async Task<CatalogSyncReport> SyncCatalogFromPosAsync(CancellationToken ct = default)
    {
        var adapter = Adapter;
        // Without catalogue reading, the report says unchanged with zero counts, and nothing is
        // sent.
        if (!adapter.Capabilities.HasFlag(PosCapability.ReadCatalog)) return new CatalogSyncReport(true, 0, 0);
        var categories = await adapter.GetCategoriesAsync(ct);
        var products = await adapter.GetProductsAsync(ct);
        using var sha = SHA256.Create();
        // The hash covers categories and products only, not the adapter code, so identical data
        // from another source is not resent.
        var hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { categories, products }, Json))));
        var unchanged = hash == _store.GetSetting("pos_last_catalog_hash");
        if (!unchanged)
        {
            await Api.SendCatalogAsync(new { source = adapter.Code, categories, products }, ct);
            _store.SetSetting("pos_last_catalog_hash", hash);
            _store.Log("info", $"Catalogue envoyé à Nexus : {products.Count} produits, {categories.Count} familles.");
        }
        // The sync time is stored even when nothing changed, because ResyncCatalogAsync schedules
        // from it.
        _store.SetSetting("pos_last_sync_at", Now());
        return new CatalogSyncReport(unchanged, products.Count, categories.Count);
    }

    public async Task<DiscoveryReport> RunAutoDiscoveryAsync()
    {
        // The search runs on the thread pool, and the flag is cleared in finally even when it
        // throws.
        DiscoveryRunning = true;
        try { return await Task.Run(DiscoverAsync); }
        finally { DiscoveryRunning = false; }
    }

    private async Task<HeartbeatResponse> HeartbeatAsync(CancellationToken ct)
    {
        // Both checks run against the current adapter on every heartbeat, and their results are
        // sent as strings in the pos map.
        var detection = await Adapter.DetectSoftwareAsync(ct);
        var test = await Adapter.TestConnectionAsync(ct);
        var pos = new Dictionary<string, string>
        {
            ["adapter"] = Adapter.Code,
            ["detected"] = detection.Detected ? "true" : "false",
            ["software"] = detection.SoftwareName ?? "",
            ["version"] = detection.Version ?? "",
            ["detail"] = detection.Message,
            ["connection_ok"] = test.Ok ? "true" : "false",
            ["connection"] = test.Message
        };
        // origin_how is added only for a database origin source whose setting exists.
        if (_store.GetSetting("pos_source") == "origin" && _store.GetSetting("pos_origin_how") is { } how) pos["origin_how"] = how;
        var printer = DefaultPrinter;
        // Only the default printer is reported, with status "missing" when Windows no longer lists
        // it; with no default printer, the list is empty.
        var printers = printer is null ? new List<PrinterReport>()
            : new List<PrinterReport> { new(printer, _printers.ListPrinters().FirstOrDefault(p => p.Name == printer)?.Status ?? "missing") };
        var beat = await Api.HeartbeatAsync(new HeartbeatRequest(Version, _store.QueueDepth(), Now(), pos, printers), ct);
        // Set only after a successful call, so a failing heartbeat is retried on the next cycle.
        _lastHeartbeat = DateTimeOffset.UtcNow;
        _storeStatus = beat.StoreStatus;
        return beat;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        foreach (var order in (await Api.GetPendingOrdersAsync(ct)).Orders)
        {
            // AddOrder is true only for an order not yet stored, so the journal line and the
            // Pending event happen once per order.
            if (_store.AddOrder(order.Ulid, order.Number))
            {
                _store.Log("info", $"Commande {order.Number} reçue.");
                OrderChanged?.Invoke(order, LocalOrderState.Pending);
            }
            // Every listed order is acknowledged and set to ToPrint on each poll, including orders
            // already known.
            await Api.AcknowledgeOrderAsync(order.Ulid, ct);
            SetState(order, LocalOrderState.ToPrint);
        }
        foreach (var job in (await Api.GetPendingPrintJobsAsync(ct)).PrintJobs) await PrintJobAsync(job, ct);
        // A throw above leaves _lastPoll unchanged, so the next cycle polls again.
        _lastPoll = DateTimeOffset.UtcNow;
    }

    /// <summary>Prints a job's copies and reports the attempt; a failed one stays pending and is tried on a later cycle.</summary>
    private async Task PrintJobAsync(PendingPrintJob job, CancellationToken ct)
    {
        var order = job.Order;
        var cancellation = job.Kind == "cancellation";
        // Inserts the order if this PC has not seen it, so the state updates below have a row to
        // change.
        _store.AddOrder(order.Ulid, order.Number);
        if (!cancellation) SetState(order, LocalOrderState.Printing, job.Ulid);
        var printer = string.IsNullOrEmpty(job.PrinterName) ? DefaultPrinter : job.PrinterName;
        var ticket = cancellation ? EscPosTicketBuilder.Cancellation(order, PaperWidthMm) : EscPosTicketBuilder.Order(order, PaperWidthMm);
        var outcome = PrintOutcome.Printed;
        // Copies below 1 still print once, and the loop stops at the first failed copy: with 3
        // copies and the second failing, one prints and the job is reported failed.
        for (var copy = 0; copy < Math.Max(1, job.Copies) && outcome.Kind != PrintOutcomeKind.Failed; copy++)
            outcome = await PrintAsync(printer, ticket, $"Commande {order.Number}");
        var failed = outcome.Kind == PrintOutcomeKind.Failed;
        // Counts this attempt: a first failure gives 1 and the retry on a later cycle gives 2.
        var attempt = _attempts[job.Ulid] = (_attempts.TryGetValue(job.Ulid, out var before) ? before : 0) + 1;
        var retrying = failed && attempt < MaxPrintAttempts;
        // Each report gets a new id, and a missing printer or error is sent as an empty string.
        await Api.ReportPrintResultAsync(job.Ulid, new PrintResultRequest(Guid.NewGuid().ToString("N"), failed ? "failed" : "printed",
            printer ?? "", outcome.ErrorCode ?? "", outcome.ErrorMessage ?? "", Now(), retrying), ct);
        if (failed)
        {
            // A failed order returns to ToPrint; a cancellation ticket leaves the order state
            // unchanged until it prints.
            if (!cancellation) SetState(order, LocalOrderState.ToPrint);
            _store.Log("error", $"Impression de la commande {order.Number} impossible (essai {attempt}) : {outcome.ErrorMessage}");
            // The shop is alerted only on a job's first failure, not on each retry.
            if (attempt == 1) Alert?.Invoke($"La commande {order.Number} n'a pas pu être imprimée : {outcome.ErrorMessage}");
            return;
        }
        _attempts.Remove(job.Ulid);
        // Success clears the attempt count and records the job ulid with Printed, or with Voided
        // for a cancellation.
        SetState(order, cancellation ? LocalOrderState.Voided : LocalOrderState.Printed, job.Ulid);
        _store.Log("info", cancellation ? $"Commande {order.Number} annulée : ticket « ne pas préparer » imprimé." : $"Commande {order.Number} imprimée.");
    }

    /// <summary>
    /// With no printer, the outcome is a failure at once; otherwise the blocking print runs on the
    /// thread pool.
    /// </summary>
    private Task<PrintOutcome> PrintAsync(string? printer, byte[] ticket, string documentName) =>
        printer is null
            ? Task.FromResult(PrintOutcome.Failed("no_printer", "Aucune imprimante choisie : choisissez l'imprimante des tickets dans « Réglages et diagnostic »."))
            : Task.Run(() => _printers.Print(printer, ticket, documentName));

    /// <summary>
    /// The state is saved before the event, so handlers that reread the store see it.
    /// </summary>
    private void SetState(NexusOrder order, LocalOrderState state, string? printJobUlid = null)
    {
        _store.SetOrderState(order.Ulid, state, printJobUlid);
        OrderChanged?.Invoke(order, state);
    }

    private async Task ApplyAssignmentAsync(PosAssignment assignment, CancellationToken ct)
    {
        // An assignment applies only when no version is stored or its version is higher than the
        // stored one.
        if (int.TryParse(_store.GetSetting("pos_assignment_version"), out var applied) && assignment.Version <= applied) return;
        // The version is stored before applying, so a failing assignment is not retried until a
        // higher version arrives.
        _store.SetSetting("pos_assignment_version", assignment.Version.ToString());
        await GuardAsync("assignment_failed", "Configuration à distance du catalogue impossible", async () =>
        {
            // Kind is parsed ignoring case; an unknown kind throws, and GuardAsync reports it as
            // assignment_failed.
            var origin = new PosOrigin(Enum.Parse<PosDatabaseKind>(assignment.Kind, true), assignment.Location, assignment.Database);
            PosSourceSettings.SaveOrigin(_store, origin, new CatalogMapping
            {
                ProductTable = assignment.ProductTable, IdColumn = assignment.IdColumn, NameColumn = assignment.NameColumn,
                PriceColumn = assignment.PriceColumn, CategoryColumn = assignment.CategoryColumn, CategoryTable = assignment.CategoryTable,
                CategoryTableIdColumn = assignment.CategoryTableIdColumn, CategoryTableNameColumn = assignment.CategoryTableNameColumn,
                ActiveColumn = assignment.ActiveColumn, PriceToCentsFactor = assignment.PriceToCentsFactor, Confidence = 100
            }, "assignment");
            // The adapter is rebuilt from the settings just saved, and the catalogue is sent at
            // once.
            Adapter = PosSourceSettings.Load(_store);
            _store.Log("info", $"Catalogue configuré à distance par Nexus : {origin.Describe()}.");
            await SyncCatalogFromPosAsync(ct);
        }, ct);
    }

    /// <summary>Every catalog_sync_minutes (15 when unset) while a source is set and Nexus is reached.</summary>
    private async Task ResyncCatalogAsync(CancellationToken ct)
    {
        if (!_online || !Adapter.Capabilities.HasFlag(PosCapability.ReadCatalog)) return;
        // A missing, unparsable or non-positive catalog_sync_minutes gives 15 minutes, which is
        // 900 seconds.
        var seconds = 60 * (int.TryParse(_store.GetSetting("catalog_sync_minutes"), out var minutes) && minutes > 0 ? minutes : 15);
        DateTimeOffset? last = DateTimeOffset.TryParse(_store.GetSetting("pos_last_sync_at"), out var at) ? at : null;
        // Both the stored last sync and the in-memory last attempt must be older than the
        // interval; the attempt is recorded first, so a failing sync waits a full interval instead
        // of retrying each cycle.
        if (!Due(last, seconds) || !Due(_lastCatalogAttempt, seconds)) return;
        _lastCatalogAttempt = DateTimeOffset.UtcNow;
        await GuardAsync("catalog_sync_failed", "Lecture du catalogue de la caisse impossible", () => SyncCatalogFromPosAsync(ct), ct);
    }

    /// <summary>What LISEZ-MOI.txt promises: the newest export dropped in the folder is read and sent.</summary>
    private async Task ReadImportFolderAsync(CancellationToken ct)
    {
        if (ImportFolder is null || !_online || !Directory.Exists(ImportFolder)) return;
        // Picks the most recently written .csv or .xlsx, whatever the case of its extension,
        // skipping names that begin with ~$.
        var file = new DirectoryInfo(ImportFolder).EnumerateFiles()
            .Where(f => f.Extension.ToLowerInvariant() is ".csv" or ".xlsx" && !f.Name.StartsWith("~$"))
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        // The stamp joins path and write time, so rewriting the same file counts as a new export.
        var stamp = file is null ? null : $"{file.FullName}|{file.LastWriteTimeUtc.Ticks}";
        if (stamp is null || stamp == _store.GetSetting("import_last_file")) return;
        // Stored before importing, so a failing file is not retried until it changes or a newer
        // one appears.
        _store.SetSetting("import_last_file", stamp);
        await GuardAsync("import_unrecognized", $"Export « {file!.Name} »", async () =>
        {
            var adapter = new CsvExportAdapter(file.FullName);
            // Reading the products first makes an unreadable file throw before it becomes the
            // saved source.
            await adapter.GetProductsAsync(ct);
            PosSourceSettings.SaveCsv(_store, file.FullName);
            Adapter = adapter;
            var report = await SyncCatalogFromPosAsync(ct);
            _store.Log("info", $"Export « {file.Name} » importé : {report.Products} articles.");
        }, ct);
    }

    private async Task<DiscoveryReport> DiscoverAsync()
    {
        // Without a probe, only the default Windows folders are searched.
        var probe = Probe ?? new FolderOnlyProbe(DatabaseDiscovery.DefaultWindowsRoots().ToArray());
        var origins = DatabaseDiscovery.Find(probe.SearchRoots(), 5, 200).Select(c => new PosOrigin(c.Kind, c.Path)).ToList();
        foreach (var instance in probe.SqlServerInstances())
        {
            // An unreadable SQL Server instance is logged and skipped, and the other instances are
            // still listed.
            try { origins.AddRange(SqlServerDatabases(instance)); }
            catch (Exception ex) { _store.Log("warning", $"SQL Server {instance} illisible : {ex.Message}"); }
        }
        var candidates = origins.Select(origin =>
        {
            try
            {
                // Each origin is inspected on its own; a failure keeps it as a candidate with no
                // tables and its error message.
                var tables = SchemaInspector.Inspect(origin.Source(), 400);
                return (Origin: origin, Tables: tables, Mapping: CatalogMapper.Suggest(tables), Error: (string?)null);
            }
            catch (Exception ex) { return (origin, Array.Empty<TableInfo>(), null, ex.Message); }
        }).ToList();
        // With no mapped candidate, best is the default tuple, whose null Mapping the checks below
        // handle.
        var best = candidates.Where(c => c.Mapping is not null).OrderByDescending(c => c.Mapping!.Confidence).FirstOrDefault();
        // A best confidence of 72, for example, configures the source and syncs, while 55 only
        // sends a report.
        if (best.Mapping is { Confidence: >= AutoConfigureConfidence })
        {
            PosSourceSettings.SaveOrigin(_store, best.Origin, best.Mapping, "auto");
            Adapter = PosSourceSettings.Load(_store);
            var sync = await SyncCatalogFromPosAsync();
            _store.Log("info", $"Catalogue trouvé automatiquement : {best.Origin.Describe()}.");
            return new DiscoveryReport(true, $"Catalogue trouvé : {best.Origin.Describe()}. {sync.Products} produits envoyés à Nexus.");
        }
        // Otherwise the service receives the installed software, each candidate with its table and
        // column names, and the best suggestion if there is one.
        await Api.SendDiscoveryReportAsync(new
        {
            software = probe.InstalledSoftware(),
            candidates = candidates.Select(c => new
            {
                c.Origin, c.Error,
                Tables = c.Tables.Select(t => new { t.Name, Columns = t.Columns.Select(column => column.Name), t.RowsRead })
            }),
            best = best.Mapping is null ? null : new { best.Origin, best.Mapping }
        });
        return new DiscoveryReport(false, origins.Count == 0
            ? "Aucune base de données de caisse trouvée sur ce PC."
            : $"{origins.Count} base(s) examinée(s), sans catalogue reconnu avec certitude"
              + (best.Mapping is null ? "." : $" (piste : {best.Origin.Describe()}, confiance {best.Mapping.Confidence} %)."));
    }

    private static List<PosOrigin> SqlServerDatabases(string instance)
    {
        var master = new PosOrigin(PosDatabaseKind.SqlServer, instance, "master").Source();
        using var connection = master.Open();
        using var command = connection.CreateCommand();
        // A database_id above 4 leaves out SQL Server's system databases.
        command.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4";
        using var reader = command.ExecuteReader();
        var databases = new List<PosOrigin>();
        while (reader.Read()) databases.Add(new PosOrigin(PosDatabaseKind.SqlServer, instance, reader.GetString(0)));
        return databases;
    }

    /// <summary>Runs a step whose failure the service should know of: journal and error report, never a throw.</summary>
    private async Task GuardAsync(string code, string what, Func<Task> step, CancellationToken ct)
    {
        // Exceptions are logged and sent as an error report, and a failing report is ignored;
        // exceptions raised after cancellation propagate.
        try { await step(); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _store.Log("error", $"{what} : {ex.Message}");
            try { await Api.ReportErrorAsync(new ConnectorErrorReport(code, $"{what} : {ex.Message}", Now()), ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
    }

    private void SetOnline(string? error)
    {
        // Logs the connection only on moving from offline to online, which includes the first
        // success.
        if (error is null && !_online) _store.Log("info", "Connecté à Nexus.");
        // Alerts on going offline or on the very first failure; repeated failures while offline
        // stay silent.
        if (error is not null && (_online || _lastError is null))
        {
            _store.Log("error", "Hors ligne : " + error);
            Alert?.Invoke($"Connexion à Nexus perdue ({error}). Les commandes seront reçues dès son retour.");
        }
        _online = error is null;
        _lastError = error;
    }

    private static string Connection(string port) =>
        port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? "usb"
        : port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? "serial"
        : port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) ? "parallel"
        : port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) || port.Count(c => c == '.') == 3 ? "network"
        : "spooler";

    /// <summary>
    /// Due when never done or when at least the given seconds have passed: with 30 s, a step last
    /// done 25 s ago is not due.
    /// </summary>
    private static bool Due(DateTimeOffset? last, int seconds) => last is null || DateTimeOffset.UtcNow - last >= TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// UTC in round-trip ISO 8601 form.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("o");
}
