/*
 * Immutable paper-source entry whose ToString gives Display for list controls.
 */
namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>One paper source a printer offers.</summary>
public sealed record PaperTray(string Name, string Display)
{
    public override string ToString() => Display;
}
