/*
 * The two gradient shapes. Linear is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// How a gradient fill runs.
/// </summary>
public enum GradientKind
{
    Linear,
    Radial,
}
