/*
 * Binds the student import view model and ends the dialog with a true result when the model asks,
 * with no check for unsaved data.
 */
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Student Import wizard. Closes itself when the ViewModel raises
/// <c>CloseRequested</c>.
/// </summary>
public partial class ImportStudentsWindow : Window
{
    public ImportStudentsWindow(ImportStudentsViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        vm.CloseRequested += (_, _) =>
        {
            DialogResult = true;
            Close();
        };

    }

}
