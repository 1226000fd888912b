/*
 * Supplies the academics landing page's identity to ModulePageViewModelBase: the resource keys for
 * its title and subtitle, and the module page name Academics.
 */
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages;

public class AcademicsPageViewModel : ModulePageViewModelBase
{
    public AcademicsPageViewModel(INavigationCatalog catalog, INavigationService navigationService, ILocalizationService localization)
        : base(catalog, navigationService, localization, "Module_Academics_Title", "Module_Academics_Subtitle")
    {
    }

    protected override string ModulePageName => "Academics";
}
