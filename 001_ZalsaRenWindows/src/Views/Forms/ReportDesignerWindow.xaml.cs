/*
 * Hosts the report designer and calls the view model's Close whenever the window closes, whatever
 * closed it.
 */
using ZalsaRen.Windows.ViewModels.Settings;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Report designer window.
/// </summary>
public partial class ReportDesignerWindow : Window
{
    public ReportDesignerWindow(ReportDesignerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Closed += (_, _) => viewModel.Close();
    }

    /// <summary>
    /// Closing fires the Closed handler above, which also closes the view model.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
