/*
 * Displays student details bound to its view model, with no load step and no close request.
 * Callers can switch to the services tab through NavigateToServicesTab.
 */
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Student Details detail view window.</summary>
public partial class StudentDetailsWindow : Window
{
    public StudentDetailsWindow(StudentDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// Selects the second tab (index 1) of the top-level tab control.
    /// </summary>
    public void NavigateToServicesTab() => MainTabControl.SelectedIndex = 1;
}
