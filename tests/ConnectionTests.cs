/*
 * Tests pairing with the service, heartbeats, offline handling, and the local store that keeps
 * settings, secrets and the journal across restarts. Each test builds its own Shop against the
 * shared service, except the store test, which opens a LocalStore twice on a fresh path.
 */
using System.Net.Http;
using Nexus.Connector.Storage;
using Nexus.Connector.Windows;
using Xunit;

namespace Nexus.Connector.Tests;

[Collection("service")]
public sealed class ConnectionTests
{
    private readonly NexusService _service;

    public ConnectionTests(NexusService service) => _service = service;

    [Fact]
    public void Activation_pairs_the_pc_and_the_heartbeat_shows_the_store()
    {
        using var shop = new Shop(_service);
        // The Shop constructor already activated the engine with a code issued for StoreName.
        Assert.True(shop.Engine.IsActivated);
        _service.Admin("store", new { open = false, reasons = new[] { "Fermé le lundi" } });
        shop.Cycle();
        // The store is reopened on the service after the cycle, yet the status must still read
        // Fermé, because it reflects the last heartbeat and no cycle runs after reopening.
        _service.Admin("store", new { open = true });

        var status = shop.Engine.Status;
        Assert.True(status.Online);
        Assert.Equal(shop.StoreName, status.StoreName);
        Assert.Equal("Fermé", status.StoreStatus.DisplayState);
        Assert.Equal(new[] { "Fermé le lundi" }, status.StoreStatus.Reasons);
        Assert.NotNull(status.LastHeartbeat);
    }

    [Fact]
    public void A_code_is_refused_with_the_service_message_when_wrong_empty_or_used()
    {
        using var shop = new Shop(_service, activate: false);
        var code = _service.Admin("codes").GetProperty("code").GetString()!;
        // Using the issued code once turns it into the already-used case of the loop below.
        shop.Engine.ActivateAsync(code).Wait();

        // An unknown code, an empty one and a used one must each fail with HttpRequestException
        // carrying the service's French message, wrapped in AggregateException by Wait.
        foreach (var wrong in new[] { "NX-0000-0000", "", code })
        {
            var error = Assert.Throws<AggregateException>(() => shop.Engine.ActivateAsync(wrong).Wait()).InnerException;
            Assert.IsType<HttpRequestException>(error);
            Assert.Equal("Code d'activation inconnu ou déjà utilisé.", error!.Message);
        }
    }

    [Fact]
    public void A_lost_service_leaves_the_pc_offline_with_the_error_until_a_heartbeat_succeeds()
    {
        using var shop = new Shop(_service);
        shop.Cycle();
        // A second engine on the same store, pointed at port 9 of loopback where no service is
        // expected to answer; its journal lines land in shop.Store.
        var lost = new Nexus.Connector.Engine.ConnectorEngine(
            new Nexus.Connector.Api.NexusApiClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }),
            shop.Store, new WindowsPrinterService(), new Nexus.Connector.Adapters.StandaloneAdapter());
        lost.RunCycleAsync(CancellationToken.None).Wait();

        Assert.False(lost.Status.Online);
        Assert.NotNull(lost.Status.LastError);
        // Journal(5) lists newest first, so this cycle's offline error is among the last five
        // lines.
        Assert.Contains(shop.Store.Journal(5), line => line.Level == "error" && line.Message.StartsWith("Hors ligne"));
    }

    [Fact]
    public void The_store_keeps_settings_and_secrets_across_restarts_and_null_removes()
    {
        // The parent folders of the path do not exist yet; the store must create them to open.
        var path = Path.Combine(Path.GetTempPath(), "nexus-test-" + Guid.NewGuid().ToString("N"), "new", "connector.db");
        using (var store = new LocalStore(path, new DpapiProtector()))
        {
            store.SetSetting("server", "http://a");
            store.SetSetting("gone", "x");
            // Setting null removes the key, as checked after reopening.
            store.SetSetting("gone", null);
            store.SetSecret("token", "s3cret");
            store.Log("info", "premier");
            store.Log("error", "second");
        }
        using (var store = new LocalStore(path, new DpapiProtector()))
        {
            Assert.Equal("http://a", store.GetSetting("server"));
            Assert.Null(store.GetSetting("gone"));
            Assert.Equal("s3cret", store.GetSecret("token"));
            // Whatever the setting key secret:token holds must not contain the plain secret.
            Assert.DoesNotContain("s3cret", store.GetSetting("secret:token"));
            // The journal lists newest first.
            Assert.Equal(new[] { "second", "premier" }, store.Journal(10).Select(l => l.Message));
        }
    }
}
