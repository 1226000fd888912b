/*
 * Code-behind for the extra service collection list: double-clicking a list item passes that
 * item's row to the view model's details command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Finance
{
    /// <summary>額外服務收費記錄頁面。</summary>
    public partial class FinanceServiceCollectionPage : UserControl
    {
        public FinanceServiceCollectionPage(FinanceServiceCollectionPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void ServiceListItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Takes the row from the clicked ListBoxItem rather than the current selection; exits
            // when the sender is not a ListBoxItem, its item is not a
            // ServiceCollectionRowViewModel, or the page's data context is another type.
            if (sender is not ListBoxItem lbi || lbi.DataContext is not ServiceCollectionRowViewModel row)
                return;
            if (DataContext is FinanceServiceCollectionPageViewModel vm)
                vm.ViewDetailsCommand.Execute(row);
        }
    }
}
