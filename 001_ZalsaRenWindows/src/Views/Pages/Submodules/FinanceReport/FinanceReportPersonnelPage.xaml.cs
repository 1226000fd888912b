/*
 * Code-behind for the personnel report page that only builds the XAML content and binds the
 * injected view model as data context.
 */
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport
{
    /// <summary>財務報表 – 人員。</summary>
    public partial class FinanceReportPersonnelPage : UserControl
    {
        public FinanceReportPersonnelPage(FinanceReportPersonnelPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
