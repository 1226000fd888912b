/*
 * Shows the main window and runs its page navigation, sidebar animation and theme toggle icon. The
 * constructor points the navigation service at ContentHost before navigating to the view model's
 * selected page, and it binds the sync status bar. After that the window reacts to events: a
 * change to the view model's sidebar state plays a storyboard, and a theme change updates the
 * toggle icon.
 */
using ZalsaRen.Windows.Navigation;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.Updates;
using ZalsaRen.Windows.ViewModels;
using ZalsaRen.Windows.Views;

namespace ZalsaRen.Windows
{
    public partial class MainWindow : Window
    {
        private readonly INavigationService _navigationService;
        private readonly IThemeService _themeService;
        private readonly ZalsaRen.Library.Services.ISyncStatusService _syncStatusService;
        private readonly IReportOverlayService _reportOverlay;
        private readonly MainWindowViewModel _vm;
        /// <summary>
        /// Holds the last sidebar state an animation was played for, so a property change that
        /// leaves the state unchanged plays nothing.
        /// </summary>
        private bool _wasSidebarExpanded;

        public MainWindow(
            MainWindowViewModel viewModel,
            INavigationService navigationService,
            IThemeService themeService,
            ZalsaRen.Library.Services.ISyncStatusService syncStatusService,
            IReportOverlayService reportOverlay)
        {
            InitializeComponent();

            DataContext = viewModel;
            _vm = viewModel;
            _navigationService = navigationService;
            _themeService = themeService;
            _syncStatusService = syncStatusService;
            _reportOverlay = reportOverlay;
            _wasSidebarExpanded = _vm.IsSidebarExpanded;

            // Must come before NavigateTo below, which needs a host to place the page in.
            _navigationService.SetContentHost(ContentHost);

            if (_vm.SelectedItem != null)
            {
                // A failing initial navigation is ignored, and the window opens with whatever
                // content the host already has.
                try { _navigationService.NavigateTo(_vm.SelectedItem.PageName); }
                catch { }
            }

            SyncStatusBar.Bind(_syncStatusService);

            Loaded += MainWindow_Loaded;

            _themeService.ThemeChanged += ThemeService_ThemeChanged;
            _vm.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.IsSidebarExpanded))
            {
                PlaySidebarAnimation();
            }
        }

        /// <summary>
        /// Storyboards are looked up by key each time; a missing resource gives null and no
        /// animation, and any other error is swallowed.
        /// </summary>
        private void PlaySidebarAnimation()
        {
            try
            {
                if (_vm.IsSidebarExpanded && !_wasSidebarExpanded)
                {
                    // Play Expand Storyboard
                    Storyboard? expandSb = (Storyboard)Resources["SidebarExpandStoryboard"];
                    expandSb?.Begin(SidebarBorder);
                }
                else if (!_vm.IsSidebarExpanded && _wasSidebarExpanded)
                {
                    // Play Collapse Storyboard
                    Storyboard? collapseSb = (Storyboard)Resources["SidebarCollapseStoryboard"];
                    collapseSb?.Begin(SidebarBorder);
                }

                // Updated even when no storyboard played, so the stored state always follows the
                // view model.
                _wasSidebarExpanded = _vm.IsSidebarExpanded;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Re-applies any pending theme now that the window is loaded; the icon is updated even if
        /// that fails.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_themeService is ThemeService ts) ts.TryApplyPending();
                _themeService.SetTheme(_themeService.IsDarkMode);
            }
            catch { }
            UpdateThemeIcon(_themeService.IsDarkMode);
        }

        private void ThemeService_ThemeChanged(object? sender, EventArgs e)
        {
            // Invoke runs on the window's dispatcher, so the icon changes on its UI thread
            // whichever thread raises ThemeChanged.
            Dispatcher.Invoke(() =>
            {
                UpdateThemeIcon(_themeService.IsDarkMode);
            });
        }

        private void UpdateThemeIcon(bool isDark)
        {
            // Returns early when the named icon element is absent.
            if (ThemePackIcon == null)
                return;

            // Dark mode shows the sun icon and light mode the night icon.
            ThemePackIcon.Kind = isDark
                ? PackIconKind.WhiteBalanceSunny
                : PackIconKind.WeatherNight;
        }
    }
}
