/*
 * Shows the standard chart of accounts import, loads its view model once the window has loaded,
 * and closes with a true dialog result when at least one account was imported, so the accounts
 * list behind it reloads.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Import Standard Accounts window.</summary>
public partial class AccountImportWindow : Window
{
    private bool _imported;

    public AccountImportWindow(AccountImportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
        vm.Imported += (_, _) => _imported = true;
        Closing += (_, _) => { if (_imported) DialogResult = true; };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
