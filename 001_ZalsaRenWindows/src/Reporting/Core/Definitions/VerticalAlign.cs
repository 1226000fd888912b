/*
 * Text placement down the box. Top is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// Vertical alignment of text in its box.
/// </summary>
public enum VerticalAlign
{
    Top,
    Middle,
    Bottom,
}
