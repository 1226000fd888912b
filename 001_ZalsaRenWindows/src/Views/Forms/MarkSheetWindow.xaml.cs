/*
 * Shows a mark sheet window on its view model, closing on request and loading the sheet data once
 * the window has loaded.
 */
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class MarkSheetWindow : Window
{
    public MarkSheetWindow(MarkSheetViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += (_, _) => Close();

        // Load once the window is shown so the visual tree is ready.
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
