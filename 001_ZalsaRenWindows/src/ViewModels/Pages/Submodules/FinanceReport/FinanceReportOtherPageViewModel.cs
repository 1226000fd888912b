/*
 * Gives the placeholder page its fixed title and subtitle keys, icon name and permission string,
 * passing them to the base constructor without adding behaviour.
 */
using ZalsaRen.Windows.Services;
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;
public class FinanceReportOtherPageViewModel : PlaceholderSubmoduleViewModel
{
    /// <summary>
    /// Only the localization service comes from the caller; the other four base arguments are fixed
    /// constants.
    /// </summary>
    public FinanceReportOtherPageViewModel(ILocalizationService localization)
        : base(
            localization,
            "Submodule_FinanceReport_Other_Title",
            "Submodule_FinanceReport_Other_Subtitle",
            "DotsHorizontal",
            "finance-report.analysis")
    {
    }
}
