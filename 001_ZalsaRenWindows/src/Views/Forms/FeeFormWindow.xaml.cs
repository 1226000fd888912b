/*
 * Hosts the form for one fee and closes when the view model asks, leaving DialogResult unset,
 * unlike the wizard windows.
 */
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Dialog for a single fee. The VM owns all state + save logic;
/// this window just hosts the form and closes when the VM raises
/// <c>CloseRequested</c>.
/// </summary>
public partial class FeeFormWindow : System.Windows.Window
{
    public FeeFormWindow(FeeFormViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
    }
}
