/*
 * Bit flags, each a distinct power of two, so one value can allow several edits at once. None
 * allows no edits.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// The properties of an item the designer lets the user change.
/// </summary>
[Flags]
public enum EditableFields
{
    None = 0,
    Font = 1,
    Fill = 2,
    Stroke = 4,
    CornerRadius = 8,
    Colour = 16,
    Table = 32,
    Opacity = 64,
    Visibility = 128,
}
