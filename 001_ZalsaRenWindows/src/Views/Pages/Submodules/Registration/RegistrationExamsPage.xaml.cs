/*
 * Hosts the exam registration view and binds the view model passed to its constructor as its data
 * context.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Registration;

public partial class RegistrationExamsPage: UserControl {
    public RegistrationExamsPage(RegistrationExamsPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }
}
