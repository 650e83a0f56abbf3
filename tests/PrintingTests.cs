/*
 * Tests ticket printing end to end: orders and cancellations created on the service are printed by
 * a cycle, a missing printer is retried, the test ticket fits the paper width, and the printer
 * list is sent to the service. Printers are spool folders made by Shop.Printer, and tickets are
 * read back from their .prn files.
 */
using Nexus.Connector.Printing;
using Nexus.Connector.Storage;
using Xunit;

namespace Nexus.Connector.Tests;

[Collection("service")]
public sealed class PrintingTests
{
    private readonly NexusService _service;

    public PrintingTests(NexusService service) => _service = service;

    [Fact]
    public void An_order_prints_its_ticket_and_a_cancellation_prints_do_not_prepare()
    {
        using var shop = new Shop(_service);
        shop.Engine.DefaultPrinter = shop.Printer("Cuisine");
        // Two items at 80000 cents (800,00 DA) with two copies: the total is 2 × 80000 = 160000
        // cents, printed as 1 600,00 DA with a space between thousands.
        var order = _service.Admin("orders", new
        {
            lines = new[] { new { name = "Pizza Reine", quantity = 2, unit_price_cents = 80000, note = "sans olives" } },
            copies = 2
        });
        shop.Cycle();

        var tickets = shop.Tickets("Cuisine");
        // copies = 2 yields two ticket files for the one order.
        Assert.Equal(2, tickets.Count);
        Assert.Contains($"COMMANDE {order.GetProperty("number").GetString()}", tickets[0]);
        Assert.Contains("2 x Pizza Reine", tickets[0]);
        Assert.Contains("> sans olives", tickets[0]);
        // Spaces pad between TOTAL and the amount up to the ticket width.
        Assert.Contains("TOTAL                                1 600,00 DA", tickets[0]);
        var ulid = order.GetProperty("ulid").GetString()!;
        Assert.Equal(LocalOrderState.Printed, shop.Store.Recent(5).Single(o => o.Ulid == ulid).State);
        // Nothing is left in the local print queue.
        Assert.Equal(0, shop.Engine.Status.LocalQueueDepth);

        // Cancelling on the service makes the next cycle print a void ticket and mark the local
        // order Voided.
        _service.Admin($"orders/{ulid}/cancel");
        shop.Cycle();
        Assert.Contains("NE PAS PRÉPARER", shop.Tickets("Cuisine").Last());
        Assert.Equal(LocalOrderState.Voided, shop.Store.Recent(5).Single(o => o.Ulid == ulid).State);

        // Marking ready is still sent for a voided order and reaches the service's ready list.
        shop.Engine.MarkReadyAsync(ulid).Wait();
        Assert.Contains(ulid, _service.State.GetProperty("ready").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void A_missing_printer_fails_with_retrying_and_prints_once_it_exists()
    {
        using var shop = new Shop(_service);
        // No spool folder named Bar exists yet, so printing fails as printer_not_found.
        var order = _service.Admin("orders", new { printer_name = "Bar" });
        shop.Cycle();

        var ulid = order.GetProperty("ulid").GetString()!;
        var result = _service.State.GetProperty("print_results").EnumerateArray().Last();
        Assert.Equal("failed", result.GetProperty("status").GetString());
        Assert.Equal("printer_not_found", result.GetProperty("error_code").GetString());
        // The result tells the service a retry will follow, and the order stays ToPrint in a queue
        // of depth 1.
        Assert.True(result.GetProperty("retrying").GetBoolean());
        Assert.Equal(LocalOrderState.ToPrint, shop.Store.Recent(5).Single(o => o.Ulid == ulid).State);
        Assert.Equal(1, shop.Engine.Status.LocalQueueDepth);

        // Creating the folder is enough for the next cycle's retry to print it, exactly once.
        shop.Printer("Bar");
        shop.Cycle();
        Assert.Single(shop.Tickets("Bar"));
        Assert.Equal(LocalOrderState.Printed, shop.Store.Recent(5).Single(o => o.Ulid == ulid).State);
    }

    [Fact]
    public void The_test_ticket_fits_the_paper_and_fails_with_no_printer_chosen()
    {
        // Left unactivated: the test ticket needs no pairing.
        using var shop = new Shop(_service, activate: false);
        var failed = shop.Engine.PrintTestTicketAsync(null).Result;
        Assert.Equal(PrintOutcomeKind.Failed, failed.Kind);
        Assert.Equal("no_printer", failed.ErrorCode);

        // At 58 mm the test expects a TOTAL line of exactly 32 characters ending in the 800,00 DA
        // amount.
        shop.Engine.PaperWidthMm = 58;
        Assert.Equal(PrintOutcomeKind.Printed, shop.Engine.PrintTestTicketAsync(shop.Printer("Caisse")).Result.Kind);
        var lines = shop.Tickets("Caisse").Single().Split('\n');
        Assert.Contains(lines, l => l.StartsWith("TOTAL") && l.Length == 32 && l.EndsWith("800,00 DA"));
    }

    [Fact]
    public void The_printer_list_reaches_the_service_with_the_ticket_printer_as_default()
    {
        using var shop = new Shop(_service);
        // Cuisine is the engine's ticket printer; Bureau is a second spool folder.
        shop.Engine.DefaultPrinter = shop.Printer("Cuisine");
        shop.Printer("Bureau");
        shop.Engine.SyncPrintersAsync().Wait();

        var printers = _service.State.GetProperty("printers").GetProperty("printers").EnumerateArray().ToList();
        // Names are sorted before comparing, since the list order is not asserted.
        Assert.Equal(new[] { "Bureau", "Cuisine" }, printers.Select(p => p.GetProperty("name").GetString()).OrderBy(n => n));
        Assert.True(printers.Single(p => p.GetProperty("name").GetString() == "Cuisine").GetProperty("is_default").GetBoolean());
        // Every spool printer is reported with status ready.
        Assert.All(printers, p => Assert.Equal("ready", p.GetProperty("status").GetString()));
    }
}
