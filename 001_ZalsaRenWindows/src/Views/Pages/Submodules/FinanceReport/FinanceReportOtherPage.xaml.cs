/*
 * Code-behind for the miscellaneous report page that only builds the XAML content and binds the
 * injected view model.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport
{
    /// <summary>財務報表 – 其它。</summary>
    public partial class FinanceReportOtherPage : UserControl
    {
        public FinanceReportOtherPage(FinanceReportOtherPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
