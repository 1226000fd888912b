/*
 * Tags each marks-table row, so one ordered list can hold category bands, subject rows and
 * subtotals together.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>
/// Whether a marks-table row is a category band, a subject row or a subtotal
/// band - the MODEL's card page draws each differently.
/// </summary>
public enum ReportCardLineKind
{
    Category,
    Subject,
    Subtotal,
}
