/*
 * Binds the subject registration view to its view model. Double-clicking a registered subject runs
 * ViewDetailsCommand with that entry, but only when the item carries an
 * EditableSubjectRegistration and the page carries its view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Registration;


/// <summary>Interaction logic for RegistrationSubjectsPage.xaml</summary>
public partial class RegistrationSubjectsPage: UserControl {
    public RegistrationSubjectsPage(RegistrationSubjectsPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }

    // Double-click registered subject ⇒ view details
    private void RegisteredSubjectListItem_DoubleClick(object sender, MouseButtonEventArgs e) {
        // Any other item type or page data context leaves the double-click without effect.
        if(sender is ListBoxItem item
            && item.DataContext is EditableSubjectRegistration row
            && DataContext is RegistrationSubjectsPageViewModel vm)
            vm.ViewDetailsCommand.Execute(row);
    }
}
