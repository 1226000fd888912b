/*
 * Supplies the finance landing page's identity to ModulePageViewModelBase: the resource keys for
 * its title and subtitle, and the module page name Finance.
 */
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages;

public class FinancePageViewModel : ModulePageViewModelBase
{
    public FinancePageViewModel(INavigationCatalog catalog, INavigationService navigationService, ILocalizationService localization)
        : base(catalog, navigationService, localization, "Module_Finance_Title", "Module_Finance_Subtitle")
    {
    }

    protected override string ModulePageName => "Finance";
}
