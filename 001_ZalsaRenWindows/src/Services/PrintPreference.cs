/*
 * Holds one print setup: the printer name, the print ticket as XML, and two output mode flags.
 */
namespace ZalsaRen.Windows.Services;

public sealed class PrintPreference
{
    public string? PrinterName { get; set; }
    public string? PrintTicketXml { get; set; }
    public bool SendAsImages { get; set; }
    public bool CompatibilityMode { get; set; }
}
