/*
 * Binds the class registration view to its view model and adds two behaviours. When the search
 * toggle leaves the search expanded, keyboard focus moves into the class search box. Mouse-wheel
 * scrolling on the class list moves in steps one third as large as usual. On every wheel event,
 * the handler finds the ListBox's first ScrollViewer with a depth-first walk of the visual tree,
 * then clamps the new offset to the scrollable range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Registration;

public partial class RegistrationClassesPage : UserControl{
    public RegistrationClassesPage(RegistrationClassesPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;

        // Smoothed wheel scrolling on the ListBox's inner ScrollViewer
        ClassesListBox.PreviewMouseWheel += OnClassesListBoxPreviewMouseWheel;
    }

    /*──────────────── Expand / collapse helper ────────────────*/
    private void ToggleSearch_OnClick(object sender, RoutedEventArgs e) {
        // Reads IsSearchExpanded when the click arrives; a collapsed search or a data context of
        // another type leaves focus where it is.
        if(DataContext is not RegistrationClassesPageViewModel vm
            || !vm.IsSearchExpanded)
            return;

        // Queued at Render priority so focusing runs after higher-priority dispatcher work, such
        // as the layout that follows expansion; the caret is then placed after any text already
        // typed.
        Dispatcher.InvokeAsync(() => {
            ClassSearchBox.Focus();
            ClassSearchBox.CaretIndex = ClassSearchBox.Text.Length;   // caret to end
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Performs vertical scrolling with 1/3 smoothing.
    /// Instead of jumping the default wheel delta, we scroll by Delta/3.
    /// </summary>
    private void OnClassesListBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
        var scrollViewer = FindDescendantScrollViewer(ClassesListBox);
        if(scrollViewer == null)
            return;

        // Calculate smaller step (Delta/3)
        double step = (double)e.Delta / 3;
        // Wheel-up gives a positive Delta, so subtracting scrolls upward; a 120-unit notch becomes
        // a 40-unit step. For example, offset 10 with Delta 120 gives -30, which the clamp below
        // raises to 0; if the content is shorter than the viewport, the upper bound is negative
        // and the result is also 0.
        double newOffset = scrollViewer.VerticalOffset - step;

        // Clamp to valid range [0, ExtentHeight - ViewportHeight]
        newOffset = Math.Max(0, Math.Min(newOffset, scrollViewer.ExtentHeight - scrollViewer.ViewportHeight));
        scrollViewer.ScrollToVerticalOffset(newOffset);
        // Marks the event handled so the ListBox does not also apply its own full-size wheel
        // scroll.
        e.Handled = true;
    }

    /// <summary>
    /// Recursively search for a ScrollViewer within the visual tree.
    /// </summary>
    private ScrollViewer FindDescendantScrollViewer(DependencyObject root) {
        // Depth-first, so the first ScrollViewer in child order at any depth wins, and nested ones
        // are never reached. Returns null when the tree holds none, for example before the visual
        // tree is built.
        if(root == null)
            return null;
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for(int i = 0; i < childCount; i++) {
            var child = VisualTreeHelper.GetChild(root, i);
            if(child is ScrollViewer sv)
                return sv;

            var result = FindDescendantScrollViewer(child);
            if(result != null)
                return result;
        }
        return null;
    }
}
