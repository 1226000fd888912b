/*
 * Binds the fee collection details view model to the window, starts its data load once the window
 * has loaded, and closes when the model asks.
 */
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Per-student fee-collection detail window. Loads its data once
/// the window has shown and closes when the VM raises
/// <c>CloseRequested</c>.
/// </summary>
public partial class FeeCollectionDetailsWindow : Window
{
    public FeeCollectionDetailsWindow(FeeCollectionDetailsViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
        // The async lambda runs as an async void handler, so an exception from LoadAsync surfaces
        // on the dispatcher.
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
