using System.Printing;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>What the print dialog hands back: a printer, its ticket and, optionally, a page range.</summary>
public sealed record PrintJob(
    string PrinterName,
    PrintTicket Ticket,
    int? FromPage,
    int? ToPage,
    bool AsImages = false,
    bool Compatibility = false);
