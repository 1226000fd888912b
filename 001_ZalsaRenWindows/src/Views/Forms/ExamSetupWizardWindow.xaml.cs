/*
 * Binds the exam setup wizard view model to the window and ends the dialog when the model asks to
 * close.
 */
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Hosts the exam setup wizard; closes itself once the VM raises
/// <c>CloseRequested</c>.
/// </summary>
public partial class ExamSetupWizardWindow : Window
{
    public ExamSetupWizardWindow(ExamSetupWizardViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        vm.CloseRequested += (_, _) =>
        {
            // Setting DialogResult throws unless the window was shown modally, and ShowDialog then
            // returns true.
            DialogResult = true;
            Close();
        };
    }
}
