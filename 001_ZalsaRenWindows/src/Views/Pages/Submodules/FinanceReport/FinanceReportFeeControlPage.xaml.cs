/*
 * Code-behind for the fee control report page that only builds the XAML content and binds the
 * injected view model as data context.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport
{
    /// <summary>財務報表 – 學費控制。</summary>
    public partial class FinanceReportFeeControlPage : UserControl
    {
        public FinanceReportFeeControlPage(FinanceReportFeeControlPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
