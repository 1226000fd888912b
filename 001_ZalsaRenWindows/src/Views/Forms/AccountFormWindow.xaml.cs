/*
 * Shows the account add/edit form and closes it with a true dialog result whenever the view model
 * raises CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Add / Edit Account dialog window.</summary>
public partial class AccountFormWindow : Window
{
    public AccountFormWindow(AccountFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => { DialogResult = true; Close(); };
    }
}
