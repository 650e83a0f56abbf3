/*
 * Lists the printers known to the Windows spooler and sends a byte buffer to one of them as a
 * single RAW job, so the spooler passes the bytes through without a driver rendering them.
 * ListPrinters calls EnumPrinters twice, first to learn the buffer size and then to fill
 * PRINTER_INFO_2 records, and flags the one whose name matches GetDefaultPrinter. Print walks the
 * spooler's nested sequence: open, start document, start page, write, end page, end document,
 * close. Finally blocks end the document and close the handle whenever they were opened. Failures
 * come back as PrintOutcome values built from the thread's last Win32 error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Nexus.Connector.Printing;

namespace Nexus.Connector.Windows;

public sealed record InstalledPrinter(string Name, string Port, string Status, bool IsDefault);

/// <summary>The printers of the Windows spooler, and raw ESC/POS bytes sent to one (RAW datatype).</summary>
public sealed class WindowsPrinterService
{
    /// <summary>
    /// Win32 error code the spooler reports for an unknown printer name; Failure turns it into
    /// printer_not_found.
    /// </summary>
    private const int ErrorInvalidPrinterName = 1801;

    public IReadOnlyList<InstalledPrinter> ListPrinters()
    {
        // EnumPrinters flags for local printers plus printer connections, combined as 2 | 4 = 6.
        const int localAndConnections = 2 | 4;
        // Sizing call: given no buffer, the spooler writes the byte count that level 2 needs into
        // needed; the call's own result is not checked here.
        EnumPrinters(localAndConnections, null, 2, IntPtr.Zero, 0, out var needed, out _);
        // A size of zero or less returns an empty list without allocating.
        if (needed <= 0) return Array.Empty<InstalledPrinter>();
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // Second call fills the buffer with count records; if it fails, the list is empty
            // rather than an exception.
            if (!EnumPrinters(localAndConnections, null, 2, buffer, needed, out _, out var count)) return Array.Empty<InstalledPrinter>();
            // The capacity of 256 is passed in characters; if the name does not fit or there is no
            // default, the call fails, defaultName stays null and no printer is flagged default.
            var size = 256;
            var name = new StringBuilder(size);
            var defaultName = GetDefaultPrinter(name, ref size) ? name.ToString() : null;
            // Record i sits at buffer + i × sizeof(PrinterInfo2); PtrToStructure copies its
            // strings into managed strings, and ToList runs the whole query before the finally
            // frees the buffer, which a lazily returned query would read after it was freed.
            return Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStructure<PrinterInfo2>(buffer + i * Marshal.SizeOf<PrinterInfo2>()))
                .Select(p => new InstalledPrinter(p.PrinterName, p.PortName ?? "", Status(p.Status), p.PrinterName == defaultName))
                .ToList();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Sends data unchanged as one RAW document of one page; a write that reports fewer bytes than
    /// data.Length counts as a failure.
    /// </summary>
    public PrintOutcome Print(string printer, byte[] data, string documentName)
    {
        // No handle exists after a failed open, so this return is outside the try that closes it.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) return Failure(printer);
        try
        {
            var document = new DocInfo1 { DocName = documentName, Datatype = "RAW" };
            // Level 1 selects DocInfo1; a job id of 0 means no document was started, so
            // EndDocPrinter is not reached for it.
            if (StartDocPrinter(handle, 1, ref document) == 0) return Failure(printer);
            try
            {
                // Failure(printer) is evaluated before the finally blocks run, so
                // GetLastWin32Error still holds the error left by the failing call, not one from
                // EndDocPrinter or ClosePrinter.
                if (!StartPagePrinter(handle) || !WritePrinter(handle, data, data.Length, out var written) || written != data.Length
                    || !EndPagePrinter(handle)) return Failure(printer);
            }
            finally { EndDocPrinter(handle); }
            return PrintOutcome.Printed;
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Error 1801 becomes printer_not_found with a French message naming the printer; any other
    /// code n becomes win32_n, such as win32_5 for error 5, with the system text from
    /// Win32Exception.
    /// </summary>
    private static PrintOutcome Failure(string printer)
    {
        var error = Marshal.GetLastWin32Error();
        return error == ErrorInvalidPrinterName
            ? PrintOutcome.Failed("printer_not_found", $"Imprimante « {printer} » introuvable.")
            : PrintOutcome.Failed($"win32_{error}", $"Impression sur « {printer} » impossible : {new Win32Exception(error).Message}");
    }

    /// <summary>
    /// 0 is ready; otherwise bit 0x80 wins over 0x10, so 0x90 reads offline, 0x10 alone paper_out,
    /// and any other nonzero value, such as 0x02, error.
    /// </summary>
    private static string Status(uint status) =>
        status == 0 ? "ready" : (status & 0x80) != 0 ? "offline" : (status & 0x10) != 0 ? "paper_out" : "error";

    /// <summary>
    /// Field order and types must match the Win32 PRINTER_INFO_2 layout exactly, since records are
    /// read at fixed strides from the spooler buffer; strings marshal as ANSI pointers to agree
    /// with EnumPrintersA.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct PrinterInfo2
    {
        public string ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location;
        public IntPtr DevMode;
        public string SepFile, PrintProcessor, Datatype, Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
    }

    /// <summary>
    /// DOC_INFO_1 for StartDocPrinterA; OutputFile is left null and Datatype set to RAW by Print.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string Datatype;
    }

    /// <summary>
    /// The A entry points are bound by name so they agree with the ANSI structs; SetLastError keeps
    /// the error for Failure to read.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder buffer, ref int size);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
