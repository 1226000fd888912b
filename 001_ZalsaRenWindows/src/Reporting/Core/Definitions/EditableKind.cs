/*
 * The item kinds the designer tells apart. Other covers anything not listed.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// The kind of item the designer is editing.
/// </summary>
public enum EditableKind
{
    Text,
    Shape,
    Line,
    Image,
    Table,
    Barcode,
    Icon,
    Group,
    Other,
}
