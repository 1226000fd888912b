/*
 * Period choices. Monthly is the unset, zero value, and only Custom takes dates from the user.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

/// <summary>
/// Period radiobuttons. Monthly/Annual/Weekly/Daily set the boundaries from
/// the academic year; Custom asks for a free period.
/// </summary>
public enum FinancePeriod
{
    Monthly,
    Annual,
    Weekly,
    Daily,
    Custom,
}
