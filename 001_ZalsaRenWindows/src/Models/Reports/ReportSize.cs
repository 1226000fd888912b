/*
 * Page size and orientation choices, pinned to the values 0, 1 and 2.
 */
namespace ZalsaRen.Windows.Models.Reports;

/// <summary>
/// Printable layout sizes / orientations for report generation.
/// </summary>
public enum ReportSize
{
    A4Portrait = 0,
    A4Landscape = 1,
    A5Portrait = 2
}
