/*
 * Hosts the employee import view model and guards every way of closing. A close the view model
 * asks for ends the dialog with a true result and skips the check. Any other close, such as the
 * title bar, first asks whether temporary passwords are still unsaved, and then needs a Yes from a
 * warning box.
 */
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Hosting window for the Employee File-Upload Import wizard.
/// Closes itself via <see cref="ImportEmployeesViewModel.CloseRequested"/>.
/// </summary>
public partial class ImportEmployeesWindow : Window
{
    private readonly ImportEmployeesViewModel _vm;
    /// <summary>
    /// Set just before the view model's own close, so Window_Closing lets that close through
    /// without asking.
    /// </summary>
    private bool _closeApproved;

    public ImportEmployeesWindow(ImportEmployeesViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;
        vm.CloseRequested += (_, _) =>
        {
            _closeApproved = true;
            DialogResult = true;
            Close();
        };

        // Unsaved temporary passwords cannot be recovered once the
        // window is gone, so closing asks for confirmation first.
        Closing += Window_Closing;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeApproved || !_vm.HasUnsavedCredentials)
        {
            return;
        }

        if (System.Windows.MessageBox.Show(this,
                (string)(TryFindResource("EmployeeImport_Confirm_DiscardCredentials")
                    ?? "The temporary passwords have not been saved. They cannot be recovered once this window closes. Close anyway?"),
                (string)(TryFindResource("Common_Warning") ?? "Warning"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            // Any answer except Yes, including dismissing the box, cancels the close and keeps the
            // window open.
            e.Cancel = true;
        }
    }

}
