/*
 * Shows the discount form for a DiscountFormViewModel, loads its data once the window appears, and
 * closes when the view model asks. Amount boxes refuse typed or pasted non-digit text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class DiscountFormWindow : Window
{
    public DiscountFormWindow(DiscountFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        vm.CloseRequested += (_, _) => Close();

        // Loading waits for Loaded, so the data is fetched only once the window is on screen.
        Loaded += async (_, _) => await vm.LoadAsync();
    }

    private void AmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void AmountTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string))!;
            // A pasted string with any non-digit, such as "10%", is refused whole.
            if (!text.All(char.IsDigit)) { e.CancelCommand(); }
        }
        else
        {
            e.CancelCommand();
        }
    }
}
