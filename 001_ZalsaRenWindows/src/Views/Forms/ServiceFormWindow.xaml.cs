/*
 * Shows the service add/edit form and closes it on CloseRequested, without setting a dialog
 * result.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Add / Edit Service standalone window.</summary>
public partial class ServiceFormWindow : Window
{
    public ServiceFormWindow(ServiceFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += (_, _) => Close();
    }
}
