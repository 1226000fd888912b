/*
 * Runs the restore from the server. When the view model raises CloseRequested, the window closes
 * with Restored as its dialog result. Any close is refused while a restore is running.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Window that restores the local data from the server.
/// </summary>
public partial class RestoreFromServerWindow : Window
{
    /// <summary>
    /// Kept so that OnClosing can read IsRunning.
    /// </summary>
    private readonly RestoreFromServerViewModel _vm;

    public RestoreFromServerWindow(RestoreFromServerViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.CloseRequested += (_, _) =>
        {
            DialogResult = vm.Restored;
            Close();
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // This also blocks the close that follows CloseRequested if IsRunning is still true.
        if (_vm.IsRunning) e.Cancel = true;
        base.OnClosing(e);
    }
}
