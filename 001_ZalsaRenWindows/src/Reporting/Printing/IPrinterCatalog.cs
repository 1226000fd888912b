/*
 * Queries over installed printers: list them all, read one printer's capabilities, find the
 * default, or check that a name is installed.
 */
namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>
/// The installed printers and what they can do. All entry points are
/// expected to be called from a single thread; printing is main-thread.
/// </summary>
public interface IPrinterCatalog
{
    /// <summary>All installed printers.</summary>
    IReadOnlyList<PrinterInfo> List();

    PrinterCapabilities Capabilities(string printerName);

    /// <summary>
    /// Null when no default printer is reported.
    /// </summary>
    string? DefaultPrinterName();

    /// <summary>True when a printer of that name is installed.</summary>
    bool Exists(string printerName);
}
