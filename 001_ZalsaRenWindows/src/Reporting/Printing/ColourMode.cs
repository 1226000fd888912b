/*
 * Immutable colour-mode entry whose ToString gives Display for list controls.
 */
namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>One colour mode a printer offers.</summary>
public sealed record ColourMode(string Name, string Display)
{
    public override string ToString() => Display;
}
