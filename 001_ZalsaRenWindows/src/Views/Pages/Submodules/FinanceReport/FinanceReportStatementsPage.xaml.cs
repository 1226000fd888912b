/*
 * Code-behind for the statements report page that only builds the XAML content and binds the
 * injected view model as data context.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport
{
    /// <summary>財務報表 – 報表統計。</summary>
    public partial class FinanceReportStatementsPage : UserControl
    {
        public FinanceReportStatementsPage(FinanceReportStatementsPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
