/*
 * Hosts the enrolment registration view and binds the view model passed to its constructor as the
 * data context for its bindings.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Registration;

public partial class RegistrationRegistrationsPage: UserControl {
    public RegistrationRegistrationsPage(RegistrationRegistrationsPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }
}
