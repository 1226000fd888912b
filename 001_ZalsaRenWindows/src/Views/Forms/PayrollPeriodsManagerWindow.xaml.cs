/*
 * Window for managing payroll periods. The view model loads them asynchronously after the window
 * appears, and the close button closes it with no dialog result.
 */
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

public partial class PayrollPeriodsManagerWindow : Window
{
    public PayrollPeriodsManagerWindow(PayrollPeriodsManagerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
