/*
 * Binds the time slot wizard view model and initialises it on load; when it raises Completed, the
 * window closes with DialogResult true, so the caller sees success.
 */
namespace ZalsaRen.Windows.Views.Forms;

using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;

public partial class TimeSlotWizardWindow : Window
{
    private readonly TimeSlotWizardViewModel _vm;

    public TimeSlotWizardWindow(TimeSlotWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _vm.Completed += (_, _) => { DialogResult = true; Close(); };
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }
}
