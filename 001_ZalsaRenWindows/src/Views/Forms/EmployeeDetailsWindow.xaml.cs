/*
 * Displays employee details by binding the given view model as the data context.
 */
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class EmployeeDetailsWindow : Window
{
    public EmployeeDetailsWindow(EmployeeDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
