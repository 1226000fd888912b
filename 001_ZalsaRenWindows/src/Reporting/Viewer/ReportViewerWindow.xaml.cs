/*
 * Hosts the report preview, converting toolbar clicks, Ctrl+wheel and monitor DPI changes into
 * calls on the view model that owns zoom and pages. Attach hooks the view model's change
 * notifications, which trigger one automatic fit when the first page arrives and a refit on every
 * sheet change. The fit sizes come from the scroller's viewport minus PagePadding.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalsaRen.Windows.Reporting.Viewer;

/// <summary>The report viewer: a toolbar over a scrollable band of zoomed pages. The
/// state lives in ReportViewerViewModel.</summary>
public partial class ReportViewerWindow : Window
{
    private const double PagePadding = 64;

    /// <summary>
    /// Set once the automatic fit has been queued, so later page changes keep the user's zoom.
    /// </summary>
    private bool _fittedOnce;

    public ReportViewerWindow()
    {
        InitializeComponent();
        // Both events call Attach because the DataContext may be set before or after the window
        // loads.
        DataContextChanged += (_, _) => Attach();
        Loaded += (_, _) => Attach();
        // Disposes the view model when the window closes, if it is disposable.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private ReportViewerViewModel? ViewModel => DataContext as ReportViewerViewModel;

    private void Attach()
    {
        if (ViewModel is not { } vm) return;
        vm.DeviceScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Removing before adding keeps exactly one handler even though Attach runs more than once.
        vm.PropertyChanged -= OnViewModelPropertyChanged;
        vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A report's first page has just arrived → fit it once. A sheet-mode change → refit.
        if ((e.PropertyName == nameof(ReportViewerViewModel.SelectedPage) && !_fittedOnce
             && ViewModel?.SelectedPage is not null)
            || e.PropertyName is nameof(ReportViewerViewModel.UseSheets)
                              or nameof(ReportViewerViewModel.IsLandscapeSheet))
        {
            _fittedOnce = true;
            // Queued on the dispatcher instead of running inside the property-change handler.
            Dispatcher.BeginInvoke(() => FitPage_Click(this, new RoutedEventArgs()));
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        if (ViewModel is { } vm) vm.DeviceScale = newDpi.DpiScaleX;
    }

    private void FitWidth_Click(object sender, RoutedEventArgs e) =>
        ViewModel?.FitTo(PageScroller.ViewportWidth - PagePadding);

    private void FitPage_Click(object sender, RoutedEventArgs e) =>
        ViewModel?.FitTo(PageScroller.ViewportWidth - PagePadding, PageScroller.ViewportHeight - PagePadding);

    // Ctrl + wheel zooms by 10 % per notch — plain wheel scrolls.
    private void PageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the event stays unhandled, so the ScrollViewer scrolls as usual.
        if (ViewModel is not { } vm || Keyboard.Modifiers != ModifierKeys.Control) return;
        // Zooming in and then out returns to the same value, for example 1.0 → 1.1 → 1.0.
        vm.Zoom = e.Delta > 0 ? vm.Zoom * 1.10 : vm.Zoom / 1.10;
        e.Handled = true;
    }
}
