/*
 * Shell for the payroll settings form. All behaviour comes from the bound view model through the
 * XAML bindings.
 */
using ZalsaRen.Windows.Models.Forms;
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class PayrollSettingsWindow : Window
{
    public PayrollSettingsWindow(PayrollSettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
