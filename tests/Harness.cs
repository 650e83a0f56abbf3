/*
 * NexusService runs a Python script as the Nexus service on a loopback port and exposes its admin
 * endpoints. ServiceCollection shares that one process across every class in the service
 * collection. Shop builds one connector engine with its own folder, store and spool. Tests call
 * Admin to set up the service and read State to check what the engine sent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Nexus.Connector.Adapters;
using Nexus.Connector.Api;
using Nexus.Connector.Engine;
using Nexus.Connector.Storage;
using Nexus.Connector.Windows;
using Xunit;

namespace Nexus.Connector.Tests;

/// <summary>The Nexus service stand-in of stubs/, started once for all tests.</summary>
public sealed class NexusService : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public NexusService()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped so the script
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}/";
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/nexus_service.py"));
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocks until the script writes its first line to standard output, taken as the sign that
        // it is listening.
        _process.StandardOutput.ReadLine();
        _http.BaseAddress = new Uri(Url + "admin/");
    }

    public string Url { get; }

    public JsonElement Admin(string path, object? body = null)
    {
        // Only a bodyless state call is a GET; every other call is a POST with the body as JSON,
        // or {} when there is none, so Admin("codes") posts {}.
        var response = body is null && path == "state" ? _http.GetAsync(path).Result
            : _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json")).Result;
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    /// <summary>
    /// Fetched anew on each read, so it shows what the engine has sent so far.
    /// </summary>
    public JsonElement State => Admin("state");

    /// <summary>
    /// Kills the script once the collection is done.
    /// </summary>
    public void Dispose() => _process.Kill();
}

/// <summary>
/// xUnit creates one NexusService for all classes tagged [Collection("service")] and runs those
/// classes one after another.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<NexusService> { }

/// <summary>A paired engine as ConnectorHost builds it, on its own store and spool folder.</summary>
public sealed class Shop : IDisposable
{
    public Shop(NexusService service, bool activate = true)
    {
        Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexus-test-" + Guid.NewGuid().ToString("N"))).FullName;
        Spool = Directory.CreateDirectory(Path.Combine(Folder, "spool")).FullName;
        // The variable is process-wide and each new Shop repoints it, which holds only because
        // tests of the collection do not run at once.
        Environment.SetEnvironmentVariable("NEXUS_SPOOL_DIR", Spool);
        Store = new LocalStore(Path.Combine(Folder, "data", "connector.db"), new DpapiProtector());
        Engine = new ConnectorEngine(new NexusApiClient(new HttpClient { BaseAddress = new Uri(service.Url) }), Store,
            new WindowsPrinterService(), PosSourceSettings.Load(Store));
        // With activate false the engine stays unpaired, for tests of activation and of printing
        // without pairing.
        if (!activate) return;
        Engine.ActivateAsync(service.Admin("codes", new { store = StoreName }).GetProperty("code").GetString()!).Wait();
        // Every interval due at each cycle.
        Store.SetSetting("config", """{"heartbeat_interval_s":0,"poll_interval_s":0,"channel":"stable"}""");
    }

    public string StoreName { get; } = "Pizzeria " + Guid.NewGuid().ToString("N").Substring(0, 6);
    public string Folder { get; }
    public string Spool { get; }
    public LocalStore Store { get; }
    public ConnectorEngine Engine { get; }

    public void Cycle() => Engine.RunCycleAsync(CancellationToken.None).Wait();

    /// <summary>
    /// Creating the folder under the spool makes the printer exist for the tests; the name is
    /// returned for use inline.
    /// </summary>
    public string Printer(string name)
    {
        Directory.CreateDirectory(Path.Combine(Spool, name));
        return name;
    }

    /// <summary>The tickets printed on a printer, oldest first, read as the printer's code page.</summary>
    public List<string> Tickets(string printer) =>
        Directory.GetFiles(Path.Combine(Spool, printer), "*.prn").OrderBy(f => f)
            .Select(f => Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(f))).ToList();

    /// <summary>
    /// Only the store is disposed; the folder stays on disk.
    /// </summary>
    public void Dispose() => Store.Dispose();
}
