/*
 * Shows enrollment details for its view model and loads that data once the window is shown. Cancel
 * closes the window. Toggling the search panel open puts the keyboard focus in the search box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class EnrollmentDetailsWindow : Window
{
    public EnrollmentDetailsWindow(EnrollmentDetailsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // LoadAsync is awaited inside the Loaded handler, so the window appears first and its data
        // fills in afterwards.
        Loaded += async (_, _) => await vm.LoadAsync();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>When the search panel is expanded, moves focus into the
    /// search box after the panel has materialised so the user can start
    /// typing immediately, with the caret at the end of the existing term.</summary>
    private void ToggleSearch_OnClick(object sender, RoutedEventArgs e)
    {
        // When the panel is collapsing, or the data context is some other type, focus is left
        // where it is.
        if (DataContext is not EnrollmentDetailsViewModel vm || !vm.IsSearchExpanded)
        {
            return;
        }

        // Queuing the call at Input priority lets pending layout and render work run first, so
        // Focus targets a box that is already shown.
        Dispatcher.InvokeAsync(() =>
        {
            EnrolledSearchBox.Focus();
            EnrolledSearchBox.CaretIndex = EnrolledSearchBox.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
