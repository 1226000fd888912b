/*
 * Text alignment across the box. Left is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// Horizontal alignment of text in its box.
/// </summary>
public enum HorizontalAlign
{
    Left,
    Center,
    Right,
    Justify,
}
