/*
 * Shows the quick student edit form bound to its view model and closes it with a true dialog
 * result when the view model raises RequestClose.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Quick Edit Students dialog window.</summary>
public partial class QuickEditStudentsWindow : Window
{
    /// <summary>Parameterless constructor required for XAML initialization.</summary>
    public QuickEditStudentsWindow()
    {
        InitializeComponent();
    }

    public QuickEditStudentsWindow(QuickEditStudentsWindowViewModel viewModel) : this()
    {
        DataContext = viewModel;
        if (viewModel != null)
        {
            // Setting DialogResult only works when the window was opened with ShowDialog.
            viewModel.RequestClose += delegate { DialogResult = true; Close(); };
        }
    }
}
