/*
 * Shows the class setup wizard and closes it with whatever result the view model passes through
 * CloseRequested. The opener starts the view model's loading once the window has loaded.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Class Setup Wizard window.</summary>
public partial class ClassSetupWizardWindow : Window
{
    public ClassSetupWizardWindow(ClassSetupWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, result) => { DialogResult = result; Close(); };
    }
}
