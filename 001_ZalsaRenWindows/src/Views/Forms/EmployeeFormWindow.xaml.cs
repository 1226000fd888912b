/*
 * Shows the employee form, loads the view model when the window appears, and closes with the
 * DialogResult the view model supplies.
 */
using System;
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class EmployeeFormWindow : Window
{
    public EmployeeFormWindow()
    {
        InitializeComponent();
    }

    public EmployeeFormWindow(EmployeeFormViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;

        Loaded += async (_, _) => await viewModel.LoadAsync();
        // Unsubscribing on Closed means the view model stops holding a reference to this window.
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, bool dialogResult)
    {
        // Ignore close requests that arrive before the window has loaded.
        if (!IsLoaded) return;

        // DialogResult can only be set on a window opened with ShowDialog. Setting it also ends
        // the modal loop.
        DialogResult = dialogResult;
        Close();
    }
}
