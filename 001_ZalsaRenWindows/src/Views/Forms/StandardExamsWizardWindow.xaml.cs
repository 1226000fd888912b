/*
 * Shows the standard exams wizard and closes it with a true dialog result whenever the view model
 * raises CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

public partial class StandardExamsWizardWindow : Window
{
    public StandardExamsWizardWindow(StandardExamsWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => { DialogResult = true; Close(); };
    }
}
