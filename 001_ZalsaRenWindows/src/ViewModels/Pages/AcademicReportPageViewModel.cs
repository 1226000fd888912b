/*
 * Supplies the academic-report landing page's identity to ModulePageViewModelBase: the resource
 * keys for its title and subtitle, and the module page name AcademicReport.
 */
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages;

public class AcademicReportPageViewModel : ModulePageViewModelBase
{
    public AcademicReportPageViewModel(INavigationCatalog catalog, INavigationService navigationService, ILocalizationService localization)
        : base(catalog, navigationService, localization, "Module_AcademicReport_Title", "Module_AcademicReport_Subtitle")
    {
    }

    protected override string ModulePageName => "AcademicReport";
}
