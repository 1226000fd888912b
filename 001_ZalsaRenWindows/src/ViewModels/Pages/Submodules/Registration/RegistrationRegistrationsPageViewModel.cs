/*
 * A registrations page that only passes its title and subtitle keys, icon name and key to the
 * placeholder base, adding no behaviour of its own.
 */
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

public class RegistrationRegistrationsPageViewModel : PlaceholderSubmoduleViewModel
{
    public RegistrationRegistrationsPageViewModel(ILocalizationService localization) : base(
        localization,
        "Submodule_Registration_Registrations_Title",
        "Submodule_Registration_Registrations_Subtitle",
        "AccountPlus",
        "registration.records")
    {
    }
}
