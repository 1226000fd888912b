/*
 * Hosts the registration view and binds the view model passed to its constructor as the data
 * context for the XAML bindings.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages;

namespace ZalsaRen.Windows.Views.Pages;

public partial class RegistrationPage: UserControl {
    public RegistrationPage(RegistrationPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }
}
