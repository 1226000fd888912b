/*
 * Defines a view model that adds no behavior of its own and only passes fixed keys to its base
 * class.
 */
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics
{
    public class AcademicsOtherPageViewModel : PlaceholderSubmoduleViewModel
    {
        /// <summary>
        /// Arguments go to the base by position: the localization service, title key, subtitle key,
        /// icon name, then permission key.
        /// </summary>
        public AcademicsOtherPageViewModel(ILocalizationService localization) : base(
            localization,
            "Submodule_Academics_Other_Title",
            "Submodule_Academics_Other_Subtitle",
            "DotsHorizontal",
            "academics.marks")
        { }
    }
}
