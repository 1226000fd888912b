/*
 * Shows the old-student registration form. It loads the view model's data once the window has
 * loaded and closes on CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Register Old Students window.</summary>
public partial class RegisterOldStudentsWindow : Window
{
    /// <summary>Parameterless constructor required for XAML initialization.</summary>
    public RegisterOldStudentsWindow()
    {
        InitializeComponent();
    }

    public RegisterOldStudentsWindow(RegisterOldStudentsViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // No DialogResult is set here, so ShowDialog never reports true for this window.
        viewModel.CloseRequested += delegate { Close(); };
        Loaded += async delegate { await viewModel.LoadAsync(); };
    }
}
