/*
 * Shows the student add/edit form and loads its view model after the window loads. It closes with
 * whatever result the view model passes through CloseRequested.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Add / Edit Student window.</summary>
public partial class StudentFormWindow : Window
{
    /// <summary>Parameterless constructor required for XAML initialization.</summary>
    public StudentFormWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the ViewModel, loads it when the window is shown and
    /// handles the CloseRequested event to set DialogResult.
    /// </summary>
    public StudentFormWindow(StudentFormViewModel viewModel) : this()
    {
        DataContext = viewModel;

        viewModel.CloseRequested += OnCloseRequested;
        Loaded += async (_, _) => await viewModel.LoadAsync();
        // Unsubscribing on Closed stops the view model from holding or reaching the closed window.
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
    }

    private void OnCloseRequested(object sender, bool dialogResult)
    {
        // Requests raised while the window is not loaded are ignored, so DialogResult is never set
        // outside the shown window's lifetime.
        if (!IsLoaded)
        {
            return;
        }

        DialogResult = dialogResult;
        Close();
    }
}
