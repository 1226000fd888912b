/*
 * Code-behind for the cash payment list that binds the injected view model and routes a
 * double-click on a list item to the view model's details command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Finance
{
    /// <summary>財務 – 現金付款記錄頁面。</summary>
    public partial class FinanceCashPaymentPage : UserControl
    {
        public FinanceCashPaymentPage(FinanceCashPaymentPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Uses the view model's SelectedRow, not the clicked element, and does nothing when no row
        /// is selected or the data context is another type.
        /// </summary>
        private void PaymentListItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not FinanceCashPaymentPageViewModel vm)
                return;
            if (vm.SelectedRow is not null)
                vm.ViewDetailsCommand.Execute(vm.SelectedRow);
        }
    }
}
