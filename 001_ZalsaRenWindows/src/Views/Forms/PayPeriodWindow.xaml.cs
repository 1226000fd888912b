/*
 * Modal dialog for choosing a pay period. The view model loads its data after the window appears,
 * and the window returns true only once the view model has accepted the choice.
 */
using ZalsaRen.Windows.Models.Forms;
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;


namespace ZalsaRen.Windows.Views.Forms;

public partial class PayPeriodWindow : Window
{
    private readonly PayPeriodViewModel _vm;

    public PayPeriodWindow(PayPeriodViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += async (_, _) => await _vm.LoadAsync();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        _vm.Confirm();
        // If Confirm leaves Confirmed false, the dialog stays open and DialogResult stays unset.
        if (!_vm.Confirmed) return;

        DialogResult = true;
        Close();
    }
}
