/*
 * Code-behind for the analysis charts page: after binding the view model, it gives the monthly and
 * per-class charts the same draw margin and a bounce-out easing for their animations.
 */
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Measure;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport
{
    /// <summary>財務報表 – 分析圖表頁面。</summary>
    public partial class FinanceReportAnalysisPage : UserControl
    {
        public FinanceReportAnalysisPage(FinanceReportAnalysisPageViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            // Margin takes left, top, right and bottom, so the plot area is inset 70 on the left
            // and 40 at the bottom; both charts share one instance.
            var drawMargin = new Margin(70f, 20f, 15f, 40f);
            MonthlyChart.DrawMargin = drawMargin;
            MonthlyChart.EasingFunction = EasingFunctions.BounceOut;
            ClassFeeChart.DrawMargin = drawMargin;
            ClassFeeChart.EasingFunction = EasingFunctions.BounceOut;
        }
    }
}
