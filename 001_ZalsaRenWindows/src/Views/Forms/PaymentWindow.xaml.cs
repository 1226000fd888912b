/*
 * Hosts the payment form. The view model supplies the bindings and raises CloseRequested to shut
 * the window without setting DialogResult. The two amount-box handlers stop typed and pasted input
 * that contains anything but digits.
 */
using ZalsaRen.Windows.Models.Forms;
using ZalsaRen.Windows.ViewModels.Forms;
using System.Windows;
using System.Windows.Input;

namespace ZalsaRen.Windows.Views.Forms;

public partial class PaymentWindow : Window
{
    public PaymentWindow(RecordPaymentViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
    }

    /// <summary>
    /// Marking the event handled stops the text from reaching the box when any character is not a
    /// digit. char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    private void AmountBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    /// <summary>
    /// Pasting data with no string form is always cancelled. A string such as "12a" cancels the
    /// whole paste, not only the bad character.
    /// </summary>
    private void AmountBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var paste = (string)e.DataObject.GetData(typeof(string));
            if (!paste.All(char.IsDigit))
                e.CancelCommand();
        }
        else
        {
            e.CancelCommand();
        }
    }
}
