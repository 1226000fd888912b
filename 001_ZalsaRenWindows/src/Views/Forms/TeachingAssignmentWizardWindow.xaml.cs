/*
 * Binds the teaching assignment wizard view model; when it requests closing, its boolean becomes
 * the window's DialogResult, which a ShowDialog caller receives.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TeachingAssignmentWizardWindow : Window
{
    public TeachingAssignmentWizardWindow(TeachingAssignmentWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, applied) => { DialogResult = applied; Close(); };
    }
}
