/*
 * Moves keyboard focus into the subject search box after the search toggle is clicked, but only
 * when the EmployeeDetailsSubjectsViewModel in the DataContext reports the search as expanded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalsaRen.Windows.ViewModels.Controls;

namespace ZalsaRen.Windows.Controls.EmployeeDetails;

public partial class EmployeeDetailsSubjectsControl : UserControl
{
    public EmployeeDetailsSubjectsControl()
    {
        InitializeComponent();
    }

    // When the search box has been expanded, focus it and park the cursor at the end.
    // This is queued on the Dispatcher so it runs after the click has been handled.
    private void ToggleSearch_OnClick(object sender, RoutedEventArgs e)
    {
        // Also returns when the DataContext is another type, or when the click left the search
        // collapsed.
        if (DataContext is not EmployeeDetailsSubjectsViewModel vm || !vm.IsSearchExpanded)
        {
            return;
        }

        Dispatcher.InvokeAsync(() =>
        {
            SubjectSearchBox.Focus();
            // A caret index equal to Text.Length puts the cursor after the last character, for
            // example index 5 for "maths".
            SubjectSearchBox.CaretIndex = SubjectSearchBox.Text.Length;
        }, DispatcherPriority.Input);
    }
}
