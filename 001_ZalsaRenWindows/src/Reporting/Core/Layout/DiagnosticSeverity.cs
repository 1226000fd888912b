/*
 * Two severity levels. Warning, the zero value, is the default.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

/// <summary>
/// How serious a layout diagnostic is.
/// </summary>
public enum DiagnosticSeverity
{
    Warning,
    Error,
}
