using ZalsaRen.Windows.Models.Forms;
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRen.Windows.Views.Forms;

public partial class QuickAddEmployeeFormWindow : Window
{
    public QuickAddEmployeeFormWindow(QuickAddEmployeeFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Closing without setting DialogResult means a ShowDialog caller always receives false, so
        // any outcome must be read from the view model.
        vm.CloseRequested += (_, _) => Close();
    }
}
