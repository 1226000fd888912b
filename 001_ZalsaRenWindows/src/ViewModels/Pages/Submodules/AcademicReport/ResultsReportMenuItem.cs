/*
 * Results-report menu entry pairing a code with its name; ToString returns Name, so controls that
 * display the item as text show its name.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

/// <summary>
/// One entry of the results-report menu.
/// </summary>
/// <param name="Code">CODE</param>
/// <param name="Name">NAME</param>
public sealed record ResultsReportMenuItem(string Code, string Name)
{
    public override string ToString() => Name;
}
