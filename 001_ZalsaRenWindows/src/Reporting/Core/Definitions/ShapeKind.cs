/*
 * Outline kinds for a shape item. Rectangle is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// The outline a shape item draws.
/// </summary>
public enum ShapeKind
{
    Rectangle,
    Ellipse,
    Path,
}
