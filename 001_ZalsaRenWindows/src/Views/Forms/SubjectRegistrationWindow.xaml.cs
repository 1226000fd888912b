/*
 * Binds the subject registration view model, closes the window on its CloseRequested event, and
 * starts its asynchronous load once the window has loaded.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class SubjectRegistrationWindow : Window
{
    public SubjectRegistrationWindow(SubjectRegistrationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
