/*
 * Shows the payroll-period form for its view model. The Cancel button just closes the window.
 */
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class CreatePayrollPeriodWindow : Window
{
    public CreatePayrollPeriodWindow(CreatePayrollPeriodViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
