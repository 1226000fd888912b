/*
 * Hosts the academic report view and binds the view model passed to its constructor as the data
 * context for the XAML bindings.
 */
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages;

namespace ZalsaRen.Windows.Views.Pages;

public partial class AcademicReportPage : UserControl {
    public AcademicReportPage(AcademicReportPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }
}
