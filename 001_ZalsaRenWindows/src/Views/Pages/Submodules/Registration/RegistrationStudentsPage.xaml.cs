/*
 * Binds the student registration view to its view model and opens the edit dialog for a student
 * row on double-click. The student list scrolls in wheel steps one third the usual size, clamped
 * to the scrollable range. Double-clicks act only when the item holds a StudentRowViewModel and
 * the page holds its own view model type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Registration;

/// <summary>Interaction logic for RegistrationStudentsPage.xaml</summary>
public partial class RegistrationStudentsPage: UserControl {
    public RegistrationStudentsPage(RegistrationStudentsPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
        StudentsListBox.PreviewMouseWheel += OnStudentsListBoxPreviewMouseWheel;
    }

    // Double-click row ⇒ open edit dialog
    private void StudentListItem_DoubleClick(object sender, MouseButtonEventArgs e) {
        // Hands the clicked row's view model to EditStudentCommand; mismatched item or page data
        // contexts are ignored silently.
        if(sender is ListBoxItem item
            && item.DataContext is StudentRowViewModel row
            && DataContext is RegistrationStudentsPageViewModel vm)
            vm.EditStudentCommand.Execute(row);
    }

    /*──────── Vertical scrolling with 1/3 smoothing ────────*/
    private void OnStudentsListBoxPreviewMouseWheel(object? sender, MouseWheelEventArgs e) {
        var sv = FindDescendantScrollViewer(StudentsListBox);
        if(sv == null)
            return;

        // Floating division keeps fractions: Delta 120 gives 40 and Delta -120 gives -40, which
        // scrolls downward. For example, offset 0 with Delta -120 gives 40, which then passes the
        // clamp unless the scrollable range is shorter.
        double step = e.Delta / 3.0;                       // smoother
        double newOff = sv.VerticalOffset - step;
        newOff = Math.Max(0, Math.Min(newOff, sv.ExtentHeight - sv.ViewportHeight));
        sv.ScrollToVerticalOffset(newOff);
        e.Handled = true;
    }

    /// <summary>
    /// Walks the visual tree depth-first and returns the first ScrollViewer, or null if none is
    /// present yet.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root) {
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
