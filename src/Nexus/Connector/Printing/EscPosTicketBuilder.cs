/*
 * Builds raw ESC/POS byte tickets for an order, its cancellation and a test print. Each public
 * method opens a Ticket for the paper width and writes lines to it; Finish then returns the bytes
 * gathered. Text is encoded as code page 1252, and amounts are formatted by Money.
 */
using System.Globalization;
using System.Text;
using Nexus.Connector.Api;

namespace Nexus.Connector.Printing;

/// <summary>
/// ESC/POS tickets: Font A gives 48 characters a line on 80 mm paper and 32 on 58 mm; text is sent
/// in code page 1252 (ESC t 16) so French accents print.
/// </summary>
public static class EscPosTicketBuilder
{
    private static readonly Encoding Text = Encoding.GetEncoding(1252);
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Whole cents shown as dinars: 80000 gives "800,00 DA".</summary>
    public static string Money(long cents) => (cents / 100m).ToString("N2", French).Replace('\u00A0', ' ').Replace('\u202F', ' ') + " DA";

    public static byte[] Order(NexusOrder order, int paperWidthMm)
    {
        var ticket = new Ticket(paperWidthMm);
        ticket.Big($"COMMANDE {order.Number}");
        ticket.Line(Time(order.CreatedAt));
        ticket.Rule();
        foreach (var line in order.Lines)
        {
            // The amount is quantity times unit price, so 2 x 45000 gives "900,00 DA".
            ticket.Columns($"{line.Quantity} x {line.Name}", Money(line.Quantity * line.UnitPriceCents));
            // Notes print indented under their line, and blank notes are skipped.
            if (!string.IsNullOrWhiteSpace(line.Note)) ticket.Line("   > " + line.Note);
        }
        ticket.Rule();
        if (!string.IsNullOrWhiteSpace(order.Note)) { ticket.Line("Note : " + order.Note); ticket.Rule(); }
        ticket.Columns("TOTAL", Money(order.TotalCents));
        return ticket.Finish();
    }

    public static byte[] Cancellation(NexusOrder order, int paperWidthMm)
    {
        var ticket = new Ticket(paperWidthMm);
        ticket.Big("ANNULÉE");
        ticket.Big($"COMMANDE {order.Number}");
        ticket.Line("NE PAS PRÉPARER");
        ticket.Line(Time(order.CreatedAt));
        return ticket.Finish();
    }

    public static byte[] Test(int paperWidthMm)
    {
        var ticket = new Ticket(paperWidthMm);
        ticket.Big("TICKET DE TEST");
        ticket.Line($"Nexus Connector - papier {paperWidthMm} mm");
        // The PC's local time at printing; order tickets show the creation time instead.
        ticket.Line(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
        ticket.Rule();
        ticket.Columns("1 x Article d'essai", Money(80000));
        ticket.Columns("TOTAL", Money(80000));
        return ticket.Finish();
    }

    /// <summary>
    /// A parsed time is shown in the PC's local time, and an unparsable value is printed as
    /// received.
    /// </summary>
    private static string Time(string createdAt) =>
        DateTimeOffset.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : createdAt;

    private sealed class Ticket
    {
        private readonly MemoryStream _bytes = new();
        private readonly int _width;

        public Ticket(int paperWidthMm)
        {
            // Characters per line: 32 for 58 mm paper and 48 for any other width.
            _width = paperWidthMm == 58 ? 32 : 48;
            // Each ticket starts with a fixed command sequence that includes the code page
            // selection.
            Raw(0x1B, 0x40, 0x1B, 0x74, 16);
        }

        public void Line(string text) => Write(text + "\n");

        /// <summary>Centred, double width and height: half as many characters fit.</summary>
        public void Big(string text)
        {
            Raw(0x1B, 0x61, 1, 0x1D, 0x21, 0x11);
            Line(text);
            // Restores normal size and left alignment for the lines that follow.
            Raw(0x1D, 0x21, 0, 0x1B, 0x61, 0);
        }

        public void Rule() => Line(new string('-', _width));

        /// <summary>Text on the left, amount on the right; a long text wraps above the amount.</summary>
        public void Columns(string left, string right)
        {
            // At 48 columns with "800,00 DA" (9 characters), room is 38, and the left text is
            // padded to 39 so the line is 48 wide; a longer left text prints in 38-character
            // pieces, each continuation starting with two spaces.
            var room = _width - right.Length - 1;
            while (left.Length > room) { Line(left.Substring(0, room)); left = "  " + left.Substring(room); }
            Line(left.PadRight(room + 1) + right);
        }

        public byte[] Finish()
        {
            // Appends the closing command bytes before returning everything written.
            Raw(0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0);
            return _bytes.ToArray();
        }

        private void Write(string text)
        {
            var bytes = Text.GetBytes(text);
            _bytes.Write(bytes, 0, bytes.Length);
        }

        private void Raw(params byte[] bytes) => _bytes.Write(bytes, 0, bytes.Length);
    }
}
