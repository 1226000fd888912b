/*
 * Module page for the management area; the base class does all the listing, hosting and
 * localisation, using the keys and page name supplied here.
 */
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages;

public class ManagementPageViewModel : ModulePageViewModelBase
{
    public ManagementPageViewModel(
        INavigationCatalog catalog,
        INavigationService navigationService,
        ILocalizationService localization)
        : base(catalog, navigationService, localization, "Module_Management_Title", "Module_Management_Subtitle")
    {
    }

    /// <summary>
    /// The catalog key used to look up this page's sub-modules.
    /// </summary>
    protected override string ModulePageName => "Management";
}
