/*
 * Sheet orientation. Portrait is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// The orientation of a multi-up sheet.
/// </summary>
public enum SheetOrientation
{
    Portrait,
    Landscape,
}
