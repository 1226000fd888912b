/*
 * Shows a mark review window on its view model, closing when the view model asks and loading its
 * data once the window has loaded.
 */
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class MarkReviewWindow : Window
{
    public MarkReviewWindow(MarkReviewViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += (_, _) => Close();

        // Load once the window is shown so the Dispatcher is running.
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
