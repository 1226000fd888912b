/*
 * Hosts student registration in two tabs. The new-student form loads when the window opens, and
 * the returning-student list loads on the first visit to the second tab. The window closes on
 * CloseRequested.
 */
using ZalsaRen.Windows.ViewModels;
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>Student Registration window.</summary>
public partial class StudentRegistrationWindow : Window
{
    private readonly StudentRegistrationViewModel _vm;
    /// <summary>
    /// Never reset, so returning students load at most once per window.
    /// </summary>
    private bool _returningStudentsLoaded;

    public StudentRegistrationWindow(StudentRegistrationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;

        vm.CloseRequested += (_, _) => Close();
        Loaded += async (_, _) => await vm.StudentFormVM.LoadAsync();
    }

    private async void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returning students are loaded on the first switch to the second tab so the window opens
        // promptly and the data fetch only happens when the user actually visits that tab.
        if (MainTabControl.SelectedIndex == 1 && !_returningStudentsLoaded)
        {
            // Set before the awaits, so a selection change during the load cannot start a second
            // one.
            _returningStudentsLoaded = true;
            // Lets the newly selected tab render before the fetch begins.
            await Dispatcher.Yield(DispatcherPriority.Render);
            await _vm.RegisterOldVM.LoadAsync();
        }
    }
}
