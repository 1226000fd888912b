/*
 * Keeps the sidebar toggle icon in step with the view model's IsSidebarExpanded flag. When the
 * DataContext becomes a MainWindowViewModel, the control subscribes to PropertyChanged and sets
 * the icon at once. After that, only changes to that one property redraw it: an arrow when
 * expanded, a menu glyph when collapsed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Controls;

public partial class SidebarControl : UserControl
{
    public SidebarControl()
    {
        InitializeComponent();
        DataContextChanged += SidebarControl_DataContextChanged;
    }

    private void SidebarControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Set immediately, because the subscription alone would leave the icon stale until the
            // flag next changed.
            UpdateToggleIcon(viewModel.IsSidebarExpanded);
        }
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Reads DataContext rather than the sender, so the icon follows the view model currently
        // attached.
        if (e.PropertyName == nameof(MainWindowViewModel.IsSidebarExpanded) &&
            DataContext is MainWindowViewModel viewModel)
        {
            UpdateToggleIcon(viewModel.IsSidebarExpanded);
        }
    }

    private void UpdateToggleIcon(bool isExpanded)
    {
        if (ToggleIcon != null)
        {
            ToggleIcon.Kind = isExpanded ? PackIconKind.ArrowLeft : PackIconKind.Menu;
        }
    }
}
