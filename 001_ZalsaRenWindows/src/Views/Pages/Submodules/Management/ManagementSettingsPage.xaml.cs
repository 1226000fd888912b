/*
 * Code-behind for the settings page: it takes its view model through the constructor, binds it as
 * the data context and starts that view model's asynchronous initialization.
 */
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Management
{
    /// <summary>管理 – 設定 頁面。每次頁面載入時呼叫 <see cref="ManagementSettingsPageViewModel.InitializeAsync"/>。</summary>
    public partial class ManagementSettingsPage : UserControl
    {
        public ManagementSettingsPage(ManagementSettingsPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // The handler is an async lambda, so an exception from InitializeAsync is raised on
            // the dispatcher, not in this constructor.
            Loaded += async (_, _) => await vm.InitializeAsync();
        }
    }
}
