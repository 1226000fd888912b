/*
 * Supplies the finance-report landing page's identity to ModulePageViewModelBase: the resource
 * keys for its title and subtitle, and the module page name FinanceReport.
 */
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages;

public class FinanceReportPageViewModel : ModulePageViewModelBase
{
    public FinanceReportPageViewModel(INavigationCatalog catalog, INavigationService navigationService, ILocalizationService localization)
        : base(catalog, navigationService, localization, "Module_FinanceReport_Title", "Module_FinanceReport_Subtitle")
    {
    }

    protected override string ModulePageName => "FinanceReport";
}
