/*
 * Shows the print settings window as a modal dialog over an optional owner and returns the view
 * model's result only when the view model reports that it was accepted.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Reporting.Printing;

/// <summary>The panel that lets you choose how a report will be printed.</summary>
public partial class PrintSettingsWindow : Window
{
    public PrintSettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Asks the operator to choose, and returns the job they confirmed, or <c>null</c> when they
    /// cancelled; the panel closes with whichever answer it has.
    /// </summary>
    public static PrintJob Choose(Window? owner, PrintSettingsViewModel viewModel)
    {
        var window = new PrintSettingsWindow { DataContext = viewModel, Owner = owner };
        // The view model decides when the dialog ends. Raising a change for Accepted or for
        // Cancelled closes the window, so no button handler or DialogResult is involved.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PrintSettingsViewModel.Accepted) or nameof(PrintSettingsViewModel.Cancelled))
                window.Close();
        };

        window.ShowDialog();
        // When the window is shut any other way, the answer depends only on what Accepted holds at
        // that moment.
        return viewModel.Accepted ? viewModel.Result : null;
    }
}
