/*
 * Code-behind for the staff page: after the search toggle is clicked, it moves keyboard focus into
 * the search box, but only when the view model reports the search as expanded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Management
{
    /// <summary>管理 – 人員管理頁面。</summary>
    public partial class ManagementUsersPage : UserControl
    {
        public ManagementUsersPage(ManagementUsersPageViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void ToggleSearch_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ManagementUsersPageViewModel vm || !vm.IsSearchExpanded)
                return;
            // Queued at Input priority so focus is set after the click finishes; the caret is
            // placed after any existing text.
            _ = Dispatcher.InvokeAsync(() =>
            {
                UserSearchBox.Focus();
                UserSearchBox.CaretIndex = UserSearchBox.Text.Length;
            }, DispatcherPriority.Input);
        }
    }
}
