/*
 * Shows the exam form bound to its view model, which closes the window by raising CloseRequested.
 */
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class ExamFormWindow : Window
{
    public ExamFormWindow(ExamFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += (_, _) =>
        {
            Close();
        };
    }
}
