/*
 * What a multi-up sheet repeats: cards, slips or receipts.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// What a multi-up sheet carries.
/// </summary>
public enum SheetItems
{
    Cards,
    Slips,
    Receipts,
}
