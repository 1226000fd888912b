/*
 * Shows the mark approval register as a window. The view model is bound and closes the window on
 * request, and its data loads through its navigation entry point after the window has loaded.
 */
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// The mark-approval register, shown as a floating window. The
/// ViewModel asks the window to close when the writer is done, and
/// the data loads once the window has shown.
/// </summary>
public partial class MarkApprovalWindow : Window
{
    public MarkApprovalWindow(AcademicsMarkApprovalPageViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
        Loaded += async (_, _) => await vm.OnNavigatedToAsync(null);
    }
}
