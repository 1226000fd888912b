/*
 * Shows the student enrolment wizard and closes it on CloseRequested. The event's bool becomes the
 * dialog result, so false reaches the caller unchanged.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Student enrolment wizard window.</summary>
public partial class StudentEnrolmentWizardWindow : Window
{
    public StudentEnrolmentWizardWindow(StudentEnrolmentWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, registered) =>
        {
            DialogResult = registered;
            Close();
        };
    }
}
