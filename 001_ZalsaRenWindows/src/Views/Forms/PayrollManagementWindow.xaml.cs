/*
 * Payroll management window. It binds its view model and asks it to load the pay periods once the
 * window has loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;
using System.Windows;

namespace ZalsaRen.Windows.Views.Forms;

public partial class PayrollManagementWindow : Window
{
    private readonly IReportOverlayService _reportOverlay;
    public PayrollManagementWindow(PayrollManagementViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadPeriodsAsync();
        // GetService returns null for an unregistered service, and the null-forgiving operator
        // only silences the warning, so the field is then null.
        _reportOverlay = App.Services.GetService<IReportOverlayService>()!;
    }
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }
}
