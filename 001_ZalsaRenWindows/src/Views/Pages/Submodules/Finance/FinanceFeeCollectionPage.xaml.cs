/*
 * Code-behind for the fee collection list: a double-click on a list item runs the view model's
 * details command for that item's row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Finance
{
    /// <summary>收費記錄頁面。</summary>
    public partial class FinanceFeeCollectionPage : UserControl
    {
        public FinanceFeeCollectionPage(FinanceFeeCollectionPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void CollectionListItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The row comes from the clicked ListBoxItem's own DataContext, so the command gets
            // the item under the mouse whatever the selection is; other senders or item types are
            // ignored.
            if (sender is not ListBoxItem lbi || lbi.DataContext is not CollectionRowViewModel row)
                return;
            if (DataContext is FinanceFeeCollectionPageViewModel vm)
                vm.ViewDetailsCommand.Execute(row);
        }
    }
}
