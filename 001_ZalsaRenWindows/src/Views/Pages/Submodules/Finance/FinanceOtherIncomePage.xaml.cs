/*
 * Code-behind for the other income page that only builds the XAML content and binds the injected
 * view model.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Finance
{
    /// <summary>其他收入頁面。</summary>
    public partial class FinanceOtherIncomePage : UserControl
    {
        public FinanceOtherIncomePage(FinanceOtherIncomePageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
