/*
 * Binds the employee registration view to its view model and opens the edit dialog for a row on
 * double-click. It also scrolls the employee list in steps one third the normal wheel delta. A
 * double-click acts only when the clicked item carries an EmployeeRowViewModel and the page
 * carries its own view model. The wheel handler finds the list's ScrollViewer through a
 * depth-first visual-tree search on each event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Registration;

/// <summary>Interaction logic for RegistrationEmployeesPage.xaml</summary>
public partial class RegistrationEmployeesPage: UserControl {
    public RegistrationEmployeesPage(RegistrationEmployeesPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;

        // Override mouse wheel on the ListBox for smoothed vertical scrolling.
        EmployeeListBox.PreviewMouseWheel += OnEmployeeListBoxPreviewMouseWheel;
    }

    // Double-click row ⇒ open edit dialog
    private void EmployeeListItem_DoubleClick(object sender, MouseButtonEventArgs e) {
        // Passes the row's own view model as the command parameter; items bound to any other type,
        // or a changed page data context, make the click do nothing.
        if(sender is ListBoxItem item
            && item.DataContext is EmployeeRowViewModel row
            && DataContext is RegistrationEmployeesPageViewModel vm)
            vm.EditEmployeeCommand.Execute(row);
    }

    /// <summary>Performs vertical scrolling with 1/3 smoothing.</summary>
    private void OnEmployeeListBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
        var sv = FindDescendantScrollViewer(EmployeeListBox);
        if(sv == null)
            return;

        // A 120-unit notch scrolls 40 units. The result is clamped between 0 and ExtentHeight
        // minus ViewportHeight, and the event is marked handled so the default scroll does not
        // also run.
        double step = (double)e.Delta / 3;   // smoother
        double offset = sv.VerticalOffset - step;
        offset = Math.Max(0, Math.Min(offset, sv.ExtentHeight - sv.ViewportHeight));
        sv.ScrollToVerticalOffset(offset);
        e.Handled = true;
    }

    /// <summary>
    /// Returns the first ScrollViewer found depth-first among the descendants, or null when there
    /// is none; the root itself is never returned.
    /// </summary>
    private static ScrollViewer FindDescendantScrollViewer(DependencyObject root) {
        if(root is null)
            return null;
        for(int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = VisualTreeHelper.GetChild(root, i);
            if(child is ScrollViewer sv)
                return sv;
            if(FindDescendantScrollViewer(child) is ScrollViewer found)
                return found;
        }
        return null;
    }
}
