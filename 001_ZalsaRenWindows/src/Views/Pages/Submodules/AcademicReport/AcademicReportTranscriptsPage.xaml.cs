/*
 * Transcripts screen: loads the XAML layout and makes the injected view model the binding source
 * for every control on it.
 */
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;

namespace ZalsaRen.Windows.Views.Pages.Submodules.AcademicReport;

public partial class AcademicReportTranscriptsPage : UserControl
{
    public AcademicReportTranscriptsPage(AcademicReportTranscriptsPageViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
