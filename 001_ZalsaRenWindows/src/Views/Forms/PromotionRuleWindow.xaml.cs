/*
 * Promotion rule form whose view model decides when it closes. The CloseRequested argument becomes
 * the dialog result, so the window must be shown with ShowDialog.
 */
using ZalsaRen.Windows.Models.Forms;
using System.Windows;
using ZalsaRen.Windows.ViewModels.Forms;


namespace ZalsaRen.Windows.Views.Forms;

public partial class PromotionRuleWindow : Window
{
    public PromotionRuleWindow(PromotionRuleFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, saved) =>
        {
            DialogResult = saved;
            Close();
        };
    }
}
