/*
 * Code-behind for the accounts page that only builds the XAML content and binds the injected view
 * model as the data context.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Finance
{
    /// <summary>財務 – 會計科目頁面。</summary>
    public partial class FinanceAccountManagementPage : UserControl
    {
        public FinanceAccountManagementPage(FinanceAccountManagementPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
