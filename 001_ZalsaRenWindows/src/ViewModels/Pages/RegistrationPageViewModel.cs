/*
 * Module page for the registration area; the base class lists and hosts its sub-modules using the
 * keys and page name supplied here.
 */
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages;

public class RegistrationPageViewModel : ModulePageViewModelBase
{
    public RegistrationPageViewModel(
        INavigationCatalog catalog,
        INavigationService navigationService,
        ILocalizationService localization)
        : base(catalog, navigationService, localization, "Module_Registration_Title", "Module_Registration_Subtitle")
    {
    }

    /// <summary>
    /// The catalog key used to look up this page's sub-modules.
    /// </summary>
    protected override string ModulePageName => "Registration";
}
