/*
 * Binds the employee management view to its view model. When the search toggle leaves the search
 * expanded, it moves focus into the employee search box with the caret after the existing text.
 */
using System.Windows;
using System.Windows.Controls;

using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Management;

public partial class ManagementEmployeesPage: UserControl {
    public ManagementEmployeesPage(ManagementEmployeesPageViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }

    /*──────────────── Search‑expand helper ────────────────*/
    private void ToggleSearch_OnClick(object sender, RoutedEventArgs e) {
        if(DataContext is not ManagementEmployeesPageViewModel vm
            || !vm.IsSearchExpanded)
            return;

        // Render priority defers focusing until higher-priority work, such as the layout of the
        // newly expanded box, has run.
        Dispatcher.InvokeAsync(() => {
            EmployeeSearchBox.Focus();
            EmployeeSearchBox.CaretIndex = EmployeeSearchBox.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Render);
    }
}
