/*
 * Immutable record for one printer entry as PrinterCatalog.List builds it; ToString returns Name,
 * so a list control bound to these records shows the queue name.
 */
namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>One printer, as the designer's picklist shows it.</summary>
/// <param name="Status">
/// Null for a printer that is ready; otherwise a short description of what
/// is wrong, such as "Offline" or "Out of paper".
/// </param>
/// <param name="WritesAFile">
/// True for a virtual printer that writes a file rather than printing on paper.
/// </param>
public sealed record PrinterInfo(string Name, bool IsDefault, string? Status, bool WritesAFile = false)
{
    public override string ToString() => Name;
}
