/*
 * Binds the teacher setup wizard view model; when it requests closing, its boolean becomes the
 * window's DialogResult, which a ShowDialog caller receives.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TeacherSetupWizardWindow : Window
{
    public TeacherSetupWizardWindow(TeacherSetupWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, applied) => { DialogResult = applied; Close(); };
    }
}
