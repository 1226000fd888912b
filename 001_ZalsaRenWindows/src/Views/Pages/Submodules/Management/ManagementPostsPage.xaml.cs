/*
 * Binds the posts management view to its view model and starts the view model's asynchronous load
 * on each Loaded event, which WPF can raise more than once.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Management;

public partial class ManagementPostsPage: UserControl {
    public ManagementPostsPage(ManagementPostsPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();   // initial fetch
    }
}
