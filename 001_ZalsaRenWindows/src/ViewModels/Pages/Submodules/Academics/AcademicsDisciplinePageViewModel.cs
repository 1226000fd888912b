/*
 * Declares the discipline page as a bare placeholder. It passes only its title and subtitle keys,
 * the Gavel icon and the academics.discipline permission to the base class.
 */
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

/// <summary>Discipline hub. Stub today.</summary>
public class AcademicsDisciplinePageViewModel : PlaceholderSubmoduleViewModel
{
    public AcademicsDisciplinePageViewModel(ILocalizationService localization)
        : base(localization,
               titleKey: "Submodule_Academics_Discipline_Title",
               subtitleKey: "Submodule_Academics_Discipline_Subtitle",
               iconKind: "Gavel",
               helpAnchor: "academics.discipline") { }
}
