/*
 * Report scope. IncomeExpenditure covers both sides in one report, and Income is the zero value.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

/// <summary>
/// Which side of the books the finance report covers — income, expenditure,
/// or both.
/// </summary>
public enum FinanceReportType
{
    Income,
    Expenditure,
    IncomeExpenditure,
}
